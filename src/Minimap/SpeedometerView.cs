/*
 * Draws five green dots that orbit the minimap edge, moving faster and glowing brighter with
 * vehicle speed. ShowForVehicle and HideForVehicle set a target alpha, and Update fades toward it,
 * switching the dot container off when a fade-out ends. ToggleVisibility sets showSpeedometer,
 * which stops both speed sampling and dot movement while off. Initialize must run first; Update
 * returns until the container and dot arrays exist. Speed comes from the per-frame distance moved
 * by the vehicle or the player, averaged over up to eight samples, and GetCurrentSpeed returns
 * that average.
 */
using System;
using Il2CppInterop.Runtime.Attributes;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;


namespace DradeNor.Minimap;

[RegisterTypeInIl2Cpp]
public class SpeedometerView : MonoBehaviour
{
    private bool showSpeedometer = false;

    // Speed sampling state (gated behind isInVehicle)
    private bool isInVehicle = false;
    private Vector3 lastPosition;
    private bool hasLastPosition = false;
    /// <summary>
    /// Ring buffer of the last eight instantaneous speeds in mph.
    /// </summary>
    private float[] speedBuffer = new float[8];
    /// <summary>
    /// Counts every sample without wrapping: modulo 8 it picks the slot, and capped at 8 it gives
    /// the number of filled slots.
    /// </summary>
    private int bufferIndex = 0;
    private float displaySpeed = 0f;

    // Orbiting glow dots
    private GameObject? glowContainer;
    private Image[]? dotImages;
    private RectTransform[]? dotRTs;
    private const int DotCount = 5;
    private static readonly Color AccentGreen = new Color(0.40f, 0.73f, 0.42f, 1f);
    /// <summary>
    /// Angle of the lead dot in degrees, kept in the range 0 to 360.
    /// </summary>
    private float orbitAngle = 0f;
    private float currentGlowAlpha = 0f;
    private float targetGlowAlpha = 0f;

    /// <summary>
    /// Converts metres per second to mph, so 10 m/s reads as about 22.4 mph.
    /// </summary>
    private const float MpsToMph = 2.23694f;
    private const float MaxOrbitSpeed = 360.0f; // degrees per second at max
    private const float SpeedForMaxOrbit = 35.0f; // mph to reach max orbit speed
    private const float IdlePulseSpeed = 1.5f; // gentle pulse when idle
    private const float FadeSpeed = 3.0f;
    private const float DotSize = 10f;
    private const float TrailAngleStep = 12f;

    public SpeedometerView(IntPtr ptr) : base(ptr) { }

    public void ToggleVisibility(bool isVisible)
    {
        showSpeedometer = isVisible;
        // Hiding takes effect at once with no fade; showing turns the container back on only while
        // in a vehicle.
        if (!isVisible && glowContainer != null)
        {
            glowContainer.SetActive(false);
        }
        else if (isVisible && isInVehicle && glowContainer != null)
        {
            glowContainer.SetActive(true);
        }
    }

    public void ShowForVehicle()
    {
        isInVehicle = true;
        targetGlowAlpha = 1f;
        // Clearing the last position keeps the first frame in a vehicle from measuring a jump from
        // a stale position.
        hasLastPosition = false;
        bufferIndex = 0;
        displaySpeed = 0f;
        // Clearing the buffer restarts the average from fresh samples.
        for (int i = 0; i < speedBuffer.Length; i++) speedBuffer[i] = 0f;

        if (showSpeedometer && glowContainer != null)
        {
            glowContainer.SetActive(true);
        }
    }

    public void HideForVehicle()
    {
        isInVehicle = false;
        // Only the target changes here; Update fades alpha to zero and then turns the container
        // off.
        targetGlowAlpha = 0f;
        // Glow stays active for fade-out animation, hidden when alpha reaches 0 in Update
    }

    [HideFromIl2Cpp]
    public float GetCurrentSpeed() => displaySpeed;

    // ──────────────────────────────────────────
    //  Initialize the orbiting glow dot system
    // ──────────────────────────────────────────
    [HideFromIl2Cpp]
    public void Initialize(RectTransform parent, bool initialShow)
    {
        showSpeedometer = initialShow;

        // Container that fills the widget area
        glowContainer = new GameObject("SpeedGlow");
        glowContainer.transform.SetParent(parent, false);
        var containerRT = glowContainer.AddComponent<RectTransform>();
        containerRT.anchorMin = Vector2.zero;
        containerRT.anchorMax = Vector2.one;
        containerRT.offsetMin = Vector2.zero;
        containerRT.offsetMax = Vector2.zero;

        dotImages = new Image[DotCount];
        dotRTs = new RectTransform[DotCount];

        for (int i = 0; i < DotCount; i++)
        {
            var dotGo = new GameObject($"GlowDot_{i}");
            dotGo.transform.SetParent(glowContainer.transform, false);
            var dotRT = dotGo.AddComponent<RectTransform>();
            dotRT.anchorMin = new Vector2(0.5f, 0.5f);
            dotRT.anchorMax = new Vector2(0.5f, 0.5f);
            dotRT.pivot = new Vector2(0.5f, 0.5f);

            // Lead dot slightly larger, trail dots progressively smaller
            float size = DotSize * (1f - i * 0.15f);
            dotRT.sizeDelta = new Vector2(size, size);

            var img = dotGo.AddComponent<Image>();
            int subCurviness = i == 0 ? 3 : 4;
            img.sprite = MinimapUtils.CreateCircleSprite(16, Color.white, 2, subCurviness, true);
            // Dots start fully transparent; Update sets their alpha each frame.
            img.color = new Color(AccentGreen.r, AccentGreen.g, AccentGreen.b, 0f);

            dotImages[i] = img;
            dotRTs[i] = dotRT;
        }

        // The container stays off until ShowForVehicle runs with the speedometer shown.
        glowContainer.SetActive(false);
    }

    // ──────────────────────────────────────────
    //  Main update
    // ──────────────────────────────────────────
    private void Update()
    {
        if (glowContainer == null || dotImages == null) return;

        // Fade alpha animation
        if (Mathf.Abs(currentGlowAlpha - targetGlowAlpha) > 0.01f)
        {
            // At 3 alpha units per second, a full fade in or out takes about a third of a second.
            currentGlowAlpha = Mathf.MoveTowards(currentGlowAlpha, targetGlowAlpha, FadeSpeed * Time.deltaTime);
            // Once a fade-out gets within 0.01 of zero, the dots are switched off and this frame's
            // positioning is skipped.
            if (currentGlowAlpha <= 0.01f && targetGlowAlpha <= 0f)
            {
                glowContainer.SetActive(false);
                return;
            }
        }

        if (!showSpeedometer) return;

        // ── Speed sampling (only in vehicles) ───────────────────────
        if (isInVehicle && Player.Local != null)
        {
            try
            {
                Transform trackingTransform;
                // Tracks the vehicle's transform when the player is in one, and otherwise the
                // player's own.
                if (Player.Local.IsInVehicle && Player.Local.CurrentVehicle != null)
                    trackingTransform = Player.Local.CurrentVehicle.transform;
                else
                    trackingTransform = Player.Local.transform;

                Vector3 currentPos = trackingTransform.position;
                if (hasLastPosition && Time.deltaTime > 0f)
                {
                    float distance = Vector3.Distance(currentPos, lastPosition);
                    // Distance per frame is treated as metres per second, so 0.5 units in 0.02 s
                    // is 25 m/s, about 55.9 mph.
                    float instantSpeedMph = (distance / Time.deltaTime) * MpsToMph;

                    speedBuffer[bufferIndex % speedBuffer.Length] = instantSpeedMph;
                    bufferIndex++;

                    float sum = 0f;
                    // Until eight samples exist, only the filled slots are averaged: after three
                    // samples the sum is divided by 3.
                    int count = Mathf.Min(bufferIndex, speedBuffer.Length);
                    for (int i = 0; i < count; i++) sum += speedBuffer[i];
                    displaySpeed = sum / count;
                }

                lastPosition = currentPos;
                hasLastPosition = true;
            }
            catch { }
        }

        // ── Compute orbit speed ─────────────────────────────────────
        // Map actual speed (mph) to dot orbit speed (degrees/sec)
        float speedNormalized = Mathf.Clamp01(displaySpeed / SpeedForMaxOrbit);
        // Linear map capped at 35 mph: 17.5 mph gives 180 degrees per second, and 35 mph or more
        // gives 360.
        float targetOrbitSpeed = Mathf.Lerp(0f, MaxOrbitSpeed, speedNormalized);

        // Gentle idle pulse so the dots don't look dead when parked
        float idlePulse = 0.5f + 0.5f * Mathf.Sin(Time.time * IdlePulseSpeed * Mathf.PI * 2f);

        // If moving, drive orbit from speed.
        if (targetOrbitSpeed > 1f)
        {
            orbitAngle += targetOrbitSpeed * Time.deltaTime;
            if (orbitAngle >= 360f) orbitAngle -= 360f;
        }

        // ── Compute brightness based on speed + alpha ───────────────
        float speedBrightness = speedNormalized > 0.05f
            ? Mathf.Lerp(0.4f, 1.0f, speedNormalized)
            : Mathf.Lerp(0.15f, 0.35f, idlePulse); // dim pulsing when stopped

        // ── Position dots on the minimap perimeter ──────────────────
        float panelRadius = (float)MinimapState.MinimapRadius + 1f;
        bool isCircleMode = MinimapState.IsCircleMode;

        for (int i = 0; i < DotCount; i++)
        {
            if (dotRTs![i] == null) continue;

            // Each trailing dot sits 12 degrees behind the one before it, so the trail spans 48
            // degrees.
            float angle = orbitAngle - (i * TrailAngleStep);
            if (angle < 0f) angle += 360f;

            Vector2 pos;
            if (isCircleMode)
            {
                pos = GetCirclePosition(angle, panelRadius);
            }
            else
            {
                pos = GetSquarePosition(angle, panelRadius);
            }

            dotRTs[i].anchoredPosition = pos;

            // Trail fade drops by 0.15 per dot: 1, 0.85, 0.7, 0.55 and 0.4.
            float trailFade = 1.0f - (i / (float)DotCount) * 0.75f;
            // Final alpha is the product of speed brightness, trail fade and the fade-in level, so
            // all dots are invisible while currentGlowAlpha is 0.
            float finalAlpha = speedBrightness * trailFade * currentGlowAlpha;

            dotImages[i].color = new Color(AccentGreen.r, AccentGreen.g, AccentGreen.b, finalAlpha);
        }
    }

    // ──────────────────────────────────────────
    //  Position helpers
    // ──────────────────────────────────────────
    private static Vector2 GetCirclePosition(float angleDegrees, float radius)
    {
        float rad = angleDegrees * Mathf.Deg2Rad;
        // Angle 0 is to the right of centre; with UI y pointing up, a rising angle moves
        // counterclockwise.
        return new Vector2(Mathf.Cos(rad) * radius, Mathf.Sin(rad) * radius);
    }

    private static Vector2 GetSquarePosition(float angleDegrees, float halfSize)
    {
        // Normalize to 0–1
        float t = (angleDegrees % 360f) / 360f;

        // Square perimeter: angle 0 = top-left going clockwise
        if (t < 0.25f)
        {
            // Top edge: left to right
            float h = t / 0.25f;
            return new Vector2(Mathf.Lerp(-halfSize, halfSize, h), halfSize);
        }
        else if (t < 0.5f)
        {
            // Right edge: top to bottom
            float v = (t - 0.25f) / 0.25f;
            return new Vector2(halfSize, Mathf.Lerp(halfSize, -halfSize, v));
        }
        else if (t < 0.75f)
        {
            // Bottom edge: right to left
            float h = (t - 0.5f) / 0.25f;
            return new Vector2(Mathf.Lerp(halfSize, -halfSize, h), -halfSize);
        }
        else
        {
            // Left edge: bottom to top
            float v = (t - 0.75f) / 0.25f;
            return new Vector2(-halfSize, Mathf.Lerp(-halfSize, halfSize, v));
        }
    }
}

/*
 * Builds and drives a horizontal compass bar that sits just above a parent RectTransform, with a
 * masked strip of moving heading labels and ticks under a fixed green center marker. Initialize
 * must run first: it creates the whole GameObject tree once and stores the RectTransforms, Images,
 * Texts and Outlines that Update later moves and recolours. Each frame Update reads the yaw of the
 * local player, or of the vehicle while they are in one, and turns each mark's angular offset from
 * that heading into a horizontal pixel offset. It also fades marks as they near the bar's ends.
 * UpdateScale and ToggleVisibility change the shared barWidth and showCompass state between
 * frames.
 */
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.UI.Compass;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Money;

namespace DradeNor.Minimap;

/// <summary>
/// Registers the class with the IL2CPP runtime so it can be added as a component to game objects.
/// </summary>
[MelonLoader.RegisterTypeInIl2Cpp]
public class CompassView : MonoBehaviour
{
    private GameObject compassGo;
    private RectTransform compassRT;
    private RectTransform stripRT;
    /// <summary>
    /// Gates Update; set by Initialize and ToggleVisibility.
    /// </summary>
    private bool showCompass;
    /// <summary>
    /// Pixel width that maps to 180 degrees of heading, 150 times the scale factor; both the strip
    /// width and the degree-to-pixel conversion in Update derive from it.
    /// </summary>
    private float barWidth;
    private float currentScaleFactor = 1f;

    /// <summary>
    /// Indexed like MarkerLabels and MarkerDegrees: slot m sits at m*45 degrees, and even slots are
    /// N, E, S, W.
    /// </summary>
    private Text[] markerTexts;
    private Outline[] markerOutlines;
    private static readonly string[] MarkerLabels = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
    private static readonly float[] MarkerDegrees = { 0f, 45f, 90f, 135f, 180f, 225f, 270f, 315f };

    /// <summary>
    /// Indexed like TickDegrees; slots at multiples of 45 degrees stay null because a label
    /// occupies that angle, so 16 of the 24 slots are filled.
    /// </summary>
    private Image[] tickImages;
    private RectTransform[] tickRTs;
    /// <summary>
    /// Filled by the static constructor with 0, 15, 30 ... 345.
    /// </summary>
    private static readonly float[] TickDegrees = new float[24];

    private Image centerGlowImg;
    private Image centerTickBottomImg;
    private Image centerTickTopImg;
    /// <summary>
    /// Accumulated seconds that drive the sine pulse of the center glow, the center ticks and the
    /// north label.
    /// </summary>
    private float pulseTime;

    static CompassView()
    {
        for (int i = 0; i < 24; i++) TickDegrees[i] = i * 15f;
    }

    /// <summary>
    /// Bar height in pixels; BarGap is the space between the bar and the parent's top edge.
    /// </summary>
    private const float BarHeight = 22f;
    private const float BarGap = 3f;
    private static readonly Color AccentGreen = new Color(0.40f, 0.73f, 0.42f, 1f);
    private static readonly Color AccentGreenDim = new Color(0.40f, 0.73f, 0.42f, 0.5f);
    private static readonly Color NorthRed = new Color(1f, 0.30f, 0.30f, 1f);
    private static readonly Color CardinalWhite = new Color(0.95f, 0.95f, 0.95f, 1f);
    private static readonly Color IntercardinalGrey = new Color(0.6f, 0.6f, 0.6f, 1f);
    private static readonly Color TickColor = new Color(0.5f, 0.5f, 0.5f, 0.5f);
    private static readonly Color BgColor = new Color(0.06f, 0.06f, 0.10f, 0.8f);
    private static readonly Color BorderColor = new Color(0.40f, 0.73f, 0.42f, 0.35f);

    /// <summary>
    /// Pointer constructor Il2CppInterop uses to wrap the native object when Unity creates the
    /// component.
    /// </summary>
    public CompassView(System.IntPtr ptr) : base(ptr) { }

    /// <summary>
    /// Before Initialize only the flag is stored, and Initialize then overwrites it with its own
    /// argument.
    /// </summary>
    public void ToggleVisibility(bool isVisible)
    {
        showCompass = isVisible;
        if (compassGo != null)
        {
            compassGo.SetActive(isVisible);
        }
    }

    /// <summary>
    /// Scale compass bar width proportionally to minimap size.
    /// </summary>
    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    public void UpdateScale(float scaleFactor)
    {
        currentScaleFactor = scaleFactor;
        barWidth = 150f * scaleFactor;
        if (stripRT != null)
        {
            // The strip spans four bar widths, wider than the ±180 degree range, which covers two
            // bar widths.
            stripRT.sizeDelta = new Vector2(barWidth * 4, 0f);
        }
    }


    /// <summary>
    /// Kept out of IL2CPP registration, so only managed code can call it.
    /// </summary>
    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    public void Initialize(RectTransform parent, bool initialShowCompass, float scaleFactor)
    {
        // Builds the hierarchy once; calling it again would add a second CompassBar under parent
        // and repoint every field to the new one.
        showCompass = initialShowCompass;
        currentScaleFactor = scaleFactor;
        barWidth = 150f * scaleFactor;

        // -- Main Container (Compass Bar) --
        compassGo = new GameObject("CompassBar");
        compassGo.transform.SetParent(parent, false);
        compassRT = compassGo.AddComponent<RectTransform>();
        // Stretches across the parent's full width with its pivot on the bottom edge, so the
        // positive y offset lifts it BarGap (3 px) above the parent's top, 22 px tall.
        compassRT.anchorMin = new Vector2(0f, 1f);
        compassRT.anchorMax = new Vector2(1f, 1f);
        compassRT.pivot = new Vector2(0.5f, 0f);
        compassRT.anchoredPosition = new Vector2(0f, BarGap);
        compassRT.sizeDelta = new Vector2(0f, BarHeight);

        var bgI = compassGo.AddComponent<Image>();
        bgI.sprite = MinimapUtils.CreateRoundedRectSprite((int)barWidth, (int)BarHeight,
            5f, BgColor, 2);
        // Sliced so the rounded corners keep their shape while the image stretches to the parent's
        // width.
        bgI.type = Image.Type.Sliced;
        bgI.color = BgColor;

        // Top & Bottom glowing borders
        var topBorderGo = new GameObject("TopBorder");
        topBorderGo.transform.SetParent(compassGo.transform, false);
        var topBorderRT = topBorderGo.AddComponent<RectTransform>();
        topBorderRT.anchorMin = new Vector2(0f, 1f);
        topBorderRT.anchorMax = new Vector2(1f, 1f);
        topBorderRT.pivot = new Vector2(0.5f, 1f);
        topBorderRT.anchoredPosition = Vector2.zero;
        topBorderRT.sizeDelta = new Vector2(0f, 1f);
        topBorderGo.AddComponent<Image>().color = BorderColor;

        var bottomBorderGo = new GameObject("BottomBorder");
        bottomBorderGo.transform.SetParent(compassGo.transform, false);
        var bottomBorderRT = bottomBorderGo.AddComponent<RectTransform>();
        bottomBorderRT.anchorMin = new Vector2(0f, 0f);
        bottomBorderRT.anchorMax = new Vector2(1f, 0f);
        bottomBorderRT.pivot = new Vector2(0.5f, 0f);
        bottomBorderRT.anchoredPosition = Vector2.zero;
        bottomBorderRT.sizeDelta = new Vector2(0f, 1f);
        bottomBorderGo.AddComponent<Image>().color = BorderColor;

        // -- Masked Area (inset from edges) --
        var maskGo = new GameObject("CompassMask");
        maskGo.transform.SetParent(compassGo.transform, false);
        var maskRT = maskGo.AddComponent<RectTransform>();
        maskRT.anchorMin = Vector2.zero;
        maskRT.anchorMax = Vector2.one;
        // Marks are clipped 4 px inside each end of the bar.
        maskRT.offsetMin = new Vector2(4f, 0f);
        maskRT.offsetMax = new Vector2(-4f, 0f);

        // Mask needs a Graphic on the same object to define its shape; this nearly transparent
        // image supplies it, and showMaskGraphic hides it.
        maskGo.AddComponent<Image>().color = new Color(1,1,1,0.01f);
        var mask = maskGo.AddComponent<Mask>();
        mask.showMaskGraphic = false;

        // -- Strip (Moving elements) --
        var stripGo = new GameObject("CompassStrip");
        stripGo.transform.SetParent(maskGo.transform, false);
        stripRT = stripGo.AddComponent<RectTransform>();
        // Anchored at the horizontal center of the mask, so a child with anchoredPosition.x 0 is
        // straight ahead.
        stripRT.anchorMin = new Vector2(0.5f, 0f);
        stripRT.anchorMax = new Vector2(0.5f, 1f);
        stripRT.pivot = new Vector2(0.5f, 0.5f);
        stripRT.sizeDelta = new Vector2(barWidth * 4f, 0f);
        stripRT.anchoredPosition = Vector2.zero;

        // -- Vertical Ticks every 15 degrees --
        tickImages = new Image[24];
        tickRTs = new RectTransform[24];
        for (int i = 0; i < 24; i++)
        {
            // Indices divisible by 3 fall on multiples of 45 degrees, where a label is drawn
            // instead.
            if (i % 3 == 0) continue; // markers used where cardinal/intercardinal

            var tickGo = new GameObject("Tick_" + (i * 15));
            tickGo.transform.SetParent(stripRT, false);
            var tickRT = tickGo.AddComponent<RectTransform>();
            tickRT.anchorMin = new Vector2(0.5f, 0.5f);
            tickRT.anchorMax = new Vector2(0.5f, 0.5f);
            tickRT.pivot = new Vector2(0.5f, 0.5f);

            // Even indices are multiples of 30 degrees (30, 60, 120 ...) and get taller 8 px,
            // brighter ticks; odd ones (15, 75 ...) get 5 px ticks.
            bool isSemiMajor = (i % 2 == 0);
            float tickH = isSemiMajor ? 8f : 5f;
            tickRT.sizeDelta = new Vector2(1f, tickH);
            tickRT.anchoredPosition = Vector2.zero;

            var tickImg = tickGo.AddComponent<Image>();
            tickImg.color = isSemiMajor ? new Color(0.5f, 0.5f, 0.5f, 0.6f) : TickColor;
            tickImages[i] = tickImg;
            tickRTs[i] = tickRT;
        }

        // -- Cardinal & Intercardinal Labels (every 45 degrees) --
        markerTexts = new Text[8];
        markerOutlines = new Outline[8];
        for (int m = 0; m < 8; m++)
        {
            var txtGo = new GameObject("Marker_" + MarkerLabels[m]);
            txtGo.transform.SetParent(stripRT, false);
            var txtRT = txtGo.AddComponent<RectTransform>();
            txtRT.anchorMin = new Vector2(0.5f, 0f);
            txtRT.anchorMax = new Vector2(0.5f, 1f);
            txtRT.pivot = new Vector2(0.5f, 0.5f);
            txtRT.sizeDelta = new Vector2(30f, 0f);
            txtRT.anchoredPosition = Vector2.zero;

            var txt = txtGo.AddComponent<Text>();
            txt.text = MarkerLabels[m];
            txt.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            txt.alignment = TextAnchor.MiddleCenter;
            // Overflow lets labels wider than the 30 px rect draw without being cut.
            txt.horizontalOverflow = HorizontalWrapMode.Overflow;
            txt.verticalOverflow = VerticalWrapMode.Overflow;

            var outline = txtGo.AddComponent<Outline>();
            outline.effectColor = new Color(0, 0, 0, 0.8f);
            outline.effectDistance = new Vector2(1, -1);
            markerOutlines[m] = outline;

            // Even m are N, E, S, W in bold 13 pt with north red; odd m are the intercardinals in
            // grey 10 pt. Update overwrites these colours every frame.
            bool isCardinal = (m % 2 == 0);
            if (isCardinal)
            {
                txt.fontSize = 13;
                txt.fontStyle = FontStyle.Bold;
                switch (m)
                {
                    case 0: txt.color = NorthRed; break;
                    case 2: case 4: case 6: txt.color = CardinalWhite; break;
                }
            }
            else
            {
                txt.fontSize = 10;
                txt.fontStyle = FontStyle.Normal;
                txt.color = IntercardinalGrey;
            }

            markerTexts[m] = txt;
        }

        // -- Center Glow (single slim vertical pill, subtle breathing animation) --
        var glowPillGo = new GameObject("CenterGlow");
        // Parented to compassGo, not the strip, so the glow stays fixed at the center while the
        // strip's children move.
        glowPillGo.transform.SetParent(compassGo.transform, false);
        var glowPillRT = glowPillGo.AddComponent<RectTransform>();
        glowPillRT.anchorMin = new Vector2(0.5f, 0f);
        glowPillRT.anchorMax = new Vector2(0.5f, 1f);
        glowPillRT.pivot = new Vector2(0.5f, 0.5f);
        glowPillRT.anchoredPosition = Vector2.zero;
        glowPillRT.sizeDelta = new Vector2(8f, 0f);

        centerGlowImg = glowPillGo.AddComponent<Image>();
        centerGlowImg.color = new Color(0.40f, 0.73f, 0.42f, 0.15f);

        // -- Center Tick Bottom --
        var centerBottomGo = new GameObject("CenterTickBot");
        centerBottomGo.transform.SetParent(compassGo.transform, false);
        var centerBottomRT = centerBottomGo.AddComponent<RectTransform>();
        centerBottomRT.anchorMin = new Vector2(0.5f, 0f);
        centerBottomRT.anchorMax = new Vector2(0.5f, 0f);
        centerBottomRT.pivot = new Vector2(0.5f, 0f);
        centerBottomRT.anchoredPosition = Vector2.zero;
        centerBottomRT.sizeDelta = new Vector2(2f, 6f);

        centerTickBottomImg = centerBottomGo.AddComponent<Image>();
        centerTickBottomImg.color = AccentGreen;

        // -- Center Tick Top --
        var centerTopGo = new GameObject("CenterTickTop");
        centerTopGo.transform.SetParent(compassGo.transform, false);
        var centerTopRT = centerTopGo.AddComponent<RectTransform>();
        centerTopRT.anchorMin = new Vector2(0.5f, 1f);
        centerTopRT.anchorMax = new Vector2(0.5f, 1f);
        centerTopRT.pivot = new Vector2(0.5f, 1f);
        centerTopRT.anchoredPosition = Vector2.zero;
        centerTopRT.sizeDelta = new Vector2(2f, 6f);

        centerTickTopImg = centerTopGo.AddComponent<Image>();
        centerTickTopImg.color = AccentGreen;

        // The tree is built active and only then hidden, so it exists in full even when the
        // compass starts off.
        compassGo.SetActive(showCompass);
    }

    private void Update()
    {
        // Does nothing until Initialize has created the strip, and while hidden or before a local
        // player exists.
        if (!showCompass || stripRT == null) return;
        if (Player.Local == null) return;

        // Any exception in the frame is discarded, and the marks keep their last positions and
        // colours.
        try
        {
            // Read heading from vehicle first if in one, else player
            Transform facingTransform;
            if (Player.Local.IsInVehicle && Player.Local.CurrentVehicle != null)
            {
                facingTransform = Player.Local.CurrentVehicle.transform;
            }
            else
            {
                facingTransform = Player.Local.transform;
            }

            // Only yaw is used; eulerAngles.y lies in 0 to 360.
            float heading = facingTransform.rotation.eulerAngles.y;

            // Degrees-per-pixel linear mapping: -180° to +180° across twice barWidth pixels
            float degPerPx = 180f / barWidth;
            // At scale 1 barWidth is 150, so degPerPx is 1.2 and a mark 90 degrees off lands at 75
            // px, exactly halfW; a mark directly behind reaches ±150 px.
            float halfW = barWidth * 0.5f;

            // -- Center Glow Animation (subtle breathing pulse — single slim pill) --
            pulseTime += Time.deltaTime;
            // pulse swings between 0 and 1 with a period of 2π/2.5, about 2.5 seconds.
            float pulse = 0.5f + 0.5f * Mathf.Sin(pulseTime * 2.5f);

            if (centerGlowImg != null)
            {
                // Glow alpha breathes between 0.08 and 0.22.
                float glowAlpha = Mathf.Lerp(0.08f, 0.22f, pulse);
                centerGlowImg.color = new Color(0.40f, 0.73f, 0.42f, glowAlpha);
            }

            if (centerTickBottomImg != null)
            {
                // Scales the green to 85–100 % brightness while alpha stays at 1.
                float brightness = Mathf.Lerp(0.85f, 1.0f, pulse);
                centerTickBottomImg.color = new Color(
                    AccentGreen.r * brightness,
                    AccentGreen.g * brightness,
                    AccentGreen.b * brightness,
                    1f);
            }

            if (centerTickTopImg != null)
            {
                float brightness = Mathf.Lerp(0.85f, 1.0f, pulse);
                centerTickTopImg.color = new Color(
                    AccentGreen.r * brightness,
                    AccentGreen.g * brightness,
                    AccentGreen.b * brightness,
                    1f);
            }

            // -- Markers (cardinal, intercardinal) --
            for (int i = 0; i < 8; i++)
            {
                // Wraps the offset into -180..180 so a mark takes the short way round: N at
                // heading 350 gives -350, wrapped to +10, which is 8.3 px right of center at scale
                // 1.
                float delta = MarkerDegrees[i] - heading;
                while (delta > 180f) delta -= 360f;
                while (delta < -180f) delta += 360f;

                float px = delta / degPerPx;

                markerTexts[i].rectTransform.anchoredPosition = new Vector2(px, 0f);

                // Full opacity within 55 % of halfW from center, fading linearly to zero at 95 %;
                // at scale 1 that is 41.25 px to 71.25 px, so E at heading 0 (75 px) is invisible.
                float proximity = 1f - Mathf.Clamp01((Mathf.Abs(px) - halfW * 0.55f) / (halfW * 0.4f));

                Color txtCol;
                if (i == 0)
                {
                    float pulseBright = Mathf.Lerp(0.85f, 1.0f, pulse);
                    // Only the red channel pulses for north; the alpha is then scaled by proximity
                    // below.
                    txtCol = new Color(NorthRed.r * pulseBright, NorthRed.g, NorthRed.b, 1f);
                }
                else if (i % 2 == 0)
                {
                    txtCol = CardinalWhite;
                }
                else
                {
                    txtCol = IntercardinalGrey;
                }
                markerTexts[i].color = new Color(txtCol.r, txtCol.g, txtCol.b, txtCol.a * proximity);

                if (markerOutlines[i] != null)
                {
                    // The outline fades with its label, so no dark edge stays behind where the
                    // text has faded.
                    markerOutlines[i].effectColor = new Color(0, 0, 0, 0.8f * proximity);
                }
            }

            // -- Semi-Major Ticks --
            for (int t = 0; t < 24; t++)
            {
                // Skips the null slots at multiples of 45 degrees.
                if (tickRTs[t] == null) continue;
                float delta = TickDegrees[t] - heading;
                while (delta > 180f) delta -= 360f;
                while (delta < -180f) delta += 360f;

                float px = delta / degPerPx;
                tickRTs[t].anchoredPosition = new Vector2(px, 0f);

                float proximity = 1f - Mathf.Clamp01((Mathf.Abs(px) - halfW * 0.55f) / (halfW * 0.4f));
                var origColor = tickImages[t] != null ? TickColor : TickColor;
                // Alpha 0.6 for 30-degree ticks and 0.5 for the rest, as set in Initialize, then
                // scaled by the same edge fade as the labels.
                float alpha = (t % 2 == 0) ? 0.6f : 0.5f;
                if (tickImages[t] != null)
                {
                    tickImages[t].color = new Color(origColor.r, origColor.g, origColor.b, alpha * proximity);
                }
            }
        }
        catch { }
    }
}

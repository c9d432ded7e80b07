/*
 * Builds and animates two screen overlays, a top-centre weather banner and a left-edge weight
 * warning, and slows the player as the vault's carried weight rises. It also tracks weather
 * achievements from recorded weather history and counters, and spawns line-renderer rain around
 * the camera. Each Update* method counts a shared timer down by Time.deltaTime and derives opacity
 * or position from the time left, so it must be called once per frame. Canvases are created lazily
 * on first need, kept across scene loads and reused after that. Speed changes store the first
 * multiplier they see so it can be put back later.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Net.Http;
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using TMPro;
using Il2CppInterop.Runtime.Attributes;
using Il2CppFishNet.Managing;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

#pragma warning disable CS0618

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        /// <summary>
        /// Builds the weather banner once; the early return on an existing canvas keeps repeated
        /// calls from stacking duplicate overlays. Every graphic starts fully transparent, so
        /// nothing shows until UpdateWeatherAlert has a positive timer to work with. Any exception
        /// is logged and leaves the fields set as far as construction got.
        /// </summary>
        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private void CreateWeatherAlertCanvas()
        {
            if (_weatherAlertCanvas != null) return;

            try
            {
                _weatherAlertCanvas = new GameObject("DopeBankWeatherAlert");
                // Keeps the overlay alive across scene changes, so the null check above stays
                // valid for the whole session.
                UnityEngine.Object.DontDestroyOnLoad(_weatherAlertCanvas);

                Canvas canvas = _weatherAlertCanvas.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // Sorting order 10001 places the banner above ordinary canvases and one step below
                // the weight alert's 10002.
                canvas.sortingOrder = 10001;

                UnityEngine.UI.CanvasScaler scaler = _weatherAlertCanvas.AddComponent<UnityEngine.UI.CanvasScaler>();
                scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920, 1080);
                // A match value of 1 scales the UI by screen height alone, so the banner keeps its
                // 1080-reference proportions on wider screens.
                scaler.matchWidthOrHeight = 1f;

                // Alert box at top center
                GameObject alertBox = new GameObject("AlertBox");
                alertBox.transform.SetParent(_weatherAlertCanvas.transform, false);

                RectTransform boxRect = alertBox.AddComponent<RectTransform>();
                // Anchors alone size the box, spanning the middle 40% of the width and the band
                // from 85% to 95% of the height; the zero offsets add no extra margin.
                boxRect.anchorMin = new Vector2(0.3f, 0.85f);
                boxRect.anchorMax = new Vector2(0.7f, 0.95f);
                boxRect.offsetMin = Vector2.zero;
                boxRect.offsetMax = Vector2.zero;

                _weatherAlertBg = alertBox.AddComponent<UnityEngine.UI.Image>();
                // The background alpha starts at 0 and is raised only by the fade in
                // UpdateWeatherAlert.
                _weatherAlertBg.color = new Color(0.8f, 0.2f, 0.2f, 0f);

                // Title text
                GameObject titleObj = new GameObject("Title");
                titleObj.transform.SetParent(alertBox.transform, false);

                _weatherAlertTitle = titleObj.AddComponent<UnityEngine.UI.Text>();
                _weatherAlertTitle.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
                _weatherAlertTitle.fontSize = 22;
                _weatherAlertTitle.fontStyle = FontStyle.Bold;
                _weatherAlertTitle.alignment = TextAnchor.MiddleCenter;
                _weatherAlertTitle.color = Color.white;

                RectTransform titleRect = titleObj.GetComponent<RectTransform>();
                // The title fills the upper half of the box and the message fills the lower half,
                // each with 10 units of side padding.
                titleRect.anchorMin = new Vector2(0f, 0.5f);
                titleRect.anchorMax = new Vector2(1f, 1f);
                titleRect.offsetMin = new Vector2(10, 0);
                titleRect.offsetMax = new Vector2(-10, -5);

                // Message text
                GameObject msgObj = new GameObject("Message");
                msgObj.transform.SetParent(alertBox.transform, false);

                _weatherAlertMessage = msgObj.AddComponent<UnityEngine.UI.Text>();
                _weatherAlertMessage.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
                // The font size comes from LocalSaltBytes as it stands, unlike the literal sizes
                // used for the other labels.
                _weatherAlertMessage.fontSize = LocalSaltBytes;
                _weatherAlertMessage.alignment = TextAnchor.MiddleCenter;
                _weatherAlertMessage.color = new Color(1f, 0.9f, 0.9f);

                RectTransform msgRect = msgObj.GetComponent<RectTransform>();
                msgRect.anchorMin = new Vector2(0f, 0f);
                msgRect.anchorMax = new Vector2(1f, 0.5f);
                msgRect.offsetMin = new Vector2(10, 5);
                msgRect.offsetMax = new Vector2(-10, 0);

                DabLogger.Info(DabLogger.LogModule.WEATHER, "Weather alert canvas created");
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.WEATHER, "CreateWeatherAlertCanvas error: " + ex.Message);
            }
        }

        /// <summary>
        /// Fades the weather banner from the time left on _weatherAlertTimer. Alpha climbs over the
        /// first half second, measured against a 5-second scale, holds at 1 and falls over the
        /// final half second. For example, 4.8 s left gives (5 - 4.8) * 2 = 0.4, and 0.2 s left
        /// also gives 0.4.
        /// </summary>
        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private void UpdateWeatherAlert()
        {
            if (_weatherAlertTimer > 0)
            {
                // The timer can pass below zero on the last frame, and the branch below then
                // forces every alpha to 0.
                _weatherAlertTimer -= Time.deltaTime;

                if (_weatherAlertBg != null)
                {
                    float alpha = 0f;
                    if (_weatherAlertTimer > 4.5f)
                        alpha = (5f - _weatherAlertTimer) * 2f;
                    else if (_weatherAlertTimer < 0.5f)
                        alpha = _weatherAlertTimer * 2f;
                    else
                        alpha = 1f;

                    Color bgColor = _weatherAlertBg.color;
                    // Only the alpha is replaced, so the background keeps its red tint. The 0.9
                    // factor keeps a little transparency even at full strength.
                    _weatherAlertBg.color = new Color(bgColor.r, bgColor.g, bgColor.b, alpha * 0.9f);

                    if (_weatherAlertTitle != null)
                        _weatherAlertTitle.color = new Color(1, 1, 1, alpha);

                    if (_weatherAlertMessage != null)
                        _weatherAlertMessage.color = new Color(1, 0.9f, 0.9f, alpha);
                }
            }
            else if (_weatherAlertBg != null && _weatherAlertBg.color.a > 0)
            {
                // This branch runs when the timer has expired but the background is still partly
                // visible. Once alpha reaches 0 the condition fails, so the colours are rewritten
                // on that frame only.
                Color bgColor = _weatherAlertBg.color;
                _weatherAlertBg.color = new Color(bgColor.r, bgColor.g, bgColor.b, 0f);

                if (_weatherAlertTitle != null)
                    _weatherAlertTitle.color = new Color(1, 1, 1, 0f);

                if (_weatherAlertMessage != null)
                    _weatherAlertMessage.color = new Color(1, 0.9f, 0.9f, 0f);
            }
        }

        // ==================== WEIGHT ALERT & SPEED SYSTEM ====================

        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private void UpdateWeightBasedSpeed()
        {
            if (!WeightAffectsSpeed)
            {
                // With the feature off, speed is restored only if a reduction below 1 was last
                // applied, so a disabled feature costs nothing on each frame.
                if (_lastAppliedSpeedMultiplier < 1f)
                    RestorePlayerSpeed();
                return;
            }

            _weightCheckTimer -= Time.deltaTime;
            if (_weightCheckTimer > 0) return;
            // The check is throttled to four times a second; the timer is reloaded only once it
            // runs out.
            _weightCheckTimer = 0.25f;

            try
            {
                var playerMovement = PlayerSingleton<PlayerMovement>.Instance;
                if (playerMovement == null) return;

                // A negative _originalMoveSpeed means no baseline has been captured yet. A zero or
                // negative live multiplier falls back to 1 so the later products cannot freeze the
                // player.
                if (_originalMoveSpeed < 0)
                {
                    _originalMoveSpeed = playerMovement.MoveSpeedMultiplier;
                    if (_originalMoveSpeed <= 0) _originalMoveSpeed = 1f;
                }

                float currentWeight = StorageVaultManager.CurrentWeight;
                float maxWeight = StorageVaultManager.MaxWeight;

                // A zero or negative capacity would make the division meaningless, so the speed
                // stays untouched in that case.
                if (maxWeight <= 0) return;

                float weightPercent = currentWeight / maxWeight;
                _lastWeightPercentage = weightPercent;

                float baseSpeedMultiplier;
                // The curve is piecewise linear and continuous up to full load: 1.0 at empty, 0.9
                // at 25%, 0.7 at 50%, 0.45 at 75% and 0.30 at 100%. Anything above 100% drops to a
                // flat 0.20. For example, 60% gives 0.7 - 0.10 * 1.0 = 0.60.
                if (weightPercent <= 0.25f)
                    baseSpeedMultiplier = 1.0f - (weightPercent * 0.4f);
                else if (weightPercent <= 0.50f)
                    baseSpeedMultiplier = 0.9f - ((weightPercent - 0.25f) * 0.8f);
                else if (weightPercent <= 0.75f)
                    baseSpeedMultiplier = 0.7f - ((weightPercent - 0.50f) * 1.0f);
                else if (weightPercent <= 1.0f)
                    baseSpeedMultiplier = 0.45f - ((weightPercent - 0.75f) * 0.6f);
                else
                    baseSpeedMultiplier = 0.20f;

                // The speed is written only when the target moves more than 0.01 from the last
                // applied value, which avoids rewriting the component four times a second for tiny
                // weight changes.
                if (Math.Abs(baseSpeedMultiplier - _lastAppliedSpeedMultiplier) > 0.01f)
                {
                    playerMovement.MoveSpeedMultiplier = _originalMoveSpeed * baseSpeedMultiplier;
                    _lastAppliedSpeedMultiplier = baseSpeedMultiplier;
                }

                // The player counts as encumbered from half capacity upward, which matches the
                // third band of the curve.
                bool isEncumbered = weightPercent >= 0.50f;
                bool isMoving = IsPlayerMoving();

                // The latch lets the alert fire only once per encumbered stretch, and only after
                // the player presses a movement key.
                if (isEncumbered && isMoving && !_hasShownEncumberedAlert)
                {
                    _hasShownEncumberedAlert = true;
                    string title = weightPercent >= 1.0f ? "OVERLOADED" : "HEAVY LOAD";
                    // At 120 of 100 lbs this builds "OVERLOADED" and "120/100 lbs - 20% speed". At
                    // 60% it builds "HEAVY LOAD" and "60% full - 60% speed".
                    string subtitle = weightPercent >= 1.0f ? $"{currentWeight:F0}/{maxWeight:F0} lbs - {baseSpeedMultiplier*100:F0}% speed" : $"{weightPercent*100:F0}% full - {baseSpeedMultiplier*100:F0}% speed";
                    SendWeightAlert(title, subtitle, weightPercent >= 1.0f);
                }

                // The latch clears only on the check where the load falls back below 50% after
                // being at or above it, so the next heavy stretch can alert again.
                if (!isEncumbered && _wasEncumberedLastFrame)
                    _hasShownEncumberedAlert = false;

                _wasEncumberedLastFrame = isEncumbered;
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.VAULT, "UpdateWeightBasedSpeed error: " + ex.Message);
            }
        }

        /// <summary>
        /// Treats the player as moving while W, A, S, D or Left Shift is held. It reads raw keys,
        /// so Shift alone counts, and input from other devices is not seen.
        /// </summary>
        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private bool IsPlayerMoving()
        {            return Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.A) ||
                   Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.D) ||
                   Input.GetKey(KeyCode.LeftShift);
        }

        /// <summary>
        /// Puts back the baseline captured by UpdateWeightBasedSpeed and resets the last applied
        /// factor to 1. It does nothing until a positive baseline has been recorded.
        /// </summary>
        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private void RestorePlayerSpeed()
        {
            try
            {
                var playerMovement = PlayerSingleton<PlayerMovement>.Instance;
                if (playerMovement != null && _originalMoveSpeed > 0)
                {
                    playerMovement.MoveSpeedMultiplier = _originalMoveSpeed;
                    _lastAppliedSpeedMultiplier = 1f;
                    DabLogger.Info(DabLogger.LogModule.VAULT, "Player speed restored to normal");
                }
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.VAULT, "RestorePlayerSpeed error: " + ex.Message);
            }
        }

        /// <summary>
        /// Fills the weight alert's texts and icon tint, then starts its 4-second timer. The canvas
        /// is created here on first use, so callers do not need to prepare it. The timer value must
        /// stay in step with the 4-second slide-in maths in UpdateWeightAlert.
        /// </summary>
        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private void SendWeightAlert(string title, string message, bool isCritical)
        {
            try
            {
                DabLogger.Info(DabLogger.LogModule.VAULT, "WEIGHT ALERT: " + title + " - " + message);
                // This call returns at once after the first time, so repeated alerts reuse the
                // same objects.
                CreateWeightAlertCanvas();

                if (_weightAlertTitle != null) _weightAlertTitle.text = title;
                if (_weightAlertMessage != null) _weightAlertMessage.text = message;

                if (_weightAlertIcon != null)
                    _weightAlertIcon.color = isCritical ? new Color(0.9f, 0.3f, 0.2f, 1f) : new Color(0.9f, 0.7f, 0.3f, 1f);

                // Each new alert restarts the animation from the beginning, even if an earlier one
                // is still on screen.
                _weightAlertTimer = 4f;
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.VAULT, "SendWeightAlert error: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the compact weight alert once and keeps it across scene loads. The box is named
        /// WeightAlertBox, and UpdateWeightAlert looks it up by that exact name each frame, so
        /// renaming it here stops the animation. Text and icon references are stored in fields for
        /// SendWeightAlert and UpdateWeightAlert to use.
        /// </summary>
        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private void CreateWeightAlertCanvas()
        {
            if (_weightAlertCanvas != null) return;

            try
            {
                _weightAlertCanvas = new GameObject("DopeBankWeightAlert");
                UnityEngine.Object.DontDestroyOnLoad(_weightAlertCanvas);

                Canvas canvas = _weightAlertCanvas.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // Order 10002 draws this alert above the weather banner at 10001.
                canvas.sortingOrder = 10002;

                UnityEngine.UI.CanvasScaler scaler = _weightAlertCanvas.AddComponent<UnityEngine.UI.CanvasScaler>();
                scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920, 1080);
                scaler.matchWidthOrHeight = 1f;

                // Compact alert bar at the left edge with metallic/industrial aesthetic
                GameObject alertBox = new GameObject("WeightAlertBox");
                alertBox.transform.SetParent(_weightAlertCanvas.transform, false);

                // Anchor to the left edge, vertically centered
                RectTransform boxRect = alertBox.AddComponent<RectTransform>();
                boxRect.anchorMin = new Vector2(0f, 0.45f);
                boxRect.anchorMax = new Vector2(0.18f, 0.55f);
                // The left edge starts 300 units to the left of its anchor. UpdateWeightAlert
                // moves only this offset, between -300 and 10, while the right edge stays at the
                // 18% anchor.
                boxRect.offsetMin = new Vector2(-300, 0);  // Start off-screen
                boxRect.offsetMax = new Vector2(0, 0);

                // Dark industrial background
                _weightAlertBg = alertBox.AddComponent<UnityEngine.UI.Image>();
                _weightAlertBg.color = new Color(0.15f, 0.12f, 0.08f, 0.95f);  // Dark bronze/gold tint

                // Glowing amber accent bar on left edge
                GameObject accentBar = new GameObject("AccentBar");
                accentBar.transform.SetParent(alertBox.transform, false);

                RectTransform accentRect = accentBar.AddComponent<RectTransform>();
                accentRect.anchorMin = new Vector2(0f, 0f);
                accentRect.anchorMax = new Vector2(0.02f, 1f);
                accentRect.offsetMin = Vector2.zero;
                accentRect.offsetMax = Vector2.zero;

                var accentImg = accentBar.AddComponent<UnityEngine.UI.Image>();
                accentImg.color = new Color(0.9f, 0.6f, 0.2f, 1f);  // Amber/gold glow

                // Icon with gold background
                GameObject iconObj = new GameObject("Icon");
                iconObj.transform.SetParent(alertBox.transform, false);
                _weightAlertIcon = iconObj.AddComponent<UnityEngine.UI.Image>();
                _weightAlertIcon.color = new Color(0.9f, 0.7f, 0.3f, 1f);  // Bright gold

                RectTransform iconRect = iconObj.GetComponent<RectTransform>();
                // The icon fills the strip from 5% to 18% of the box width, and the texts begin at
                // 20%, so the two never overlap.
                iconRect.anchorMin = new Vector2(0.05f, 0.2f);   // Inside the accent bar area
                iconRect.anchorMax = new Vector2(0.18f, 0.8f);
                iconRect.offsetMin = Vector2.zero;
                iconRect.offsetMax = Vector2.zero;

                // Add "W" text to icon
                GameObject dollarObj = new GameObject("IconText");
                dollarObj.transform.SetParent(iconObj.transform, false);
                UnityEngine.UI.Text dollarText = dollarObj.AddComponent<UnityEngine.UI.Text>();
                dollarText.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
                dollarText.fontSize = 16;
                dollarText.text = "W";  // W for weight warning
                dollarText.alignment = TextAnchor.MiddleCenter;
                dollarText.color = new Color(0.1f, 0.08f, 0.05f, 1f);  // Dark text for contrast

                RectTransform dollarRect = dollarObj.GetComponent<RectTransform>();
                dollarRect.anchorMin = Vector2.zero;
                dollarRect.anchorMax = Vector2.one;
                dollarRect.offsetMin = Vector2.zero;
                dollarRect.offsetMax = Vector2.zero;

                GameObject titleObj = new GameObject("Title");
                titleObj.transform.SetParent(alertBox.transform, false);
                _weightAlertTitle = titleObj.AddComponent<UnityEngine.UI.Text>();
                _weightAlertTitle.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
                _weightAlertTitle.fontSize = 13;
                _weightAlertTitle.fontStyle = FontStyle.Bold;
                _weightAlertTitle.alignment = TextAnchor.MiddleLeft;
                _weightAlertTitle.color = new Color(1f, 0.85f, 0.4f);  // Warm amber
                RectTransform titleRect = titleObj.GetComponent<RectTransform>();
                titleRect.anchorMin = new Vector2(0.2f, 0.55f);
                titleRect.anchorMax = new Vector2(0.98f, 0.95f);
                titleRect.offsetMin = Vector2.zero;
                titleRect.offsetMax = Vector2.zero;

                GameObject msgObj = new GameObject("Message");
                msgObj.transform.SetParent(alertBox.transform, false);
                _weightAlertMessage = msgObj.AddComponent<UnityEngine.UI.Text>();
                _weightAlertMessage.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
                _weightAlertMessage.fontSize = 10;
                _weightAlertMessage.alignment = TextAnchor.MiddleLeft;
                _weightAlertMessage.color = new Color(0.85f, 0.8f, 0.7f);  // Muted tan
                RectTransform msgRect = msgObj.GetComponent<RectTransform>();
                msgRect.anchorMin = new Vector2(0.2f, 0.05f);
                msgRect.anchorMax = new Vector2(0.98f, 0.55f);
                msgRect.offsetMin = Vector2.zero;
                msgRect.offsetMax = Vector2.zero;

                // Subtext is not used
                _weightAlertSubtext = null;

                // The log line is written only when every step above has succeeded, since any
                // exception jumps to the catch.
                DabLogger.Info(DabLogger.LogModule.VAULT, "Weight alert canvas created (compact)");
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.VAULT, "CreateWeightAlertCanvas error: " + ex.Message);
            }
        }

        /// <summary>
        /// Animates the weight alert from _weightAlertTimer. During the first half second the box's
        /// left edge moves from -300 to 10 and everything fades in, it then holds, and in the last
        /// half second it reverses. For example, 3.75 s left gives progress (4 - 3.75) * 2 = 0.5,
        /// an offset of Lerp(-300, 10, 0.5) = -145 and alpha 0.5.
        /// </summary>
        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private void UpdateWeightAlert()
        {
            // Nothing runs until SendWeightAlert has created the canvas.
            if (_weightAlertCanvas == null) return;

            // The box is found by name on every call, which relies on the hierarchy built in
            // CreateWeightAlertCanvas.
            Transform alertBoxTransform = _weightAlertCanvas.transform.Find("WeightAlertBox");
            if (alertBoxTransform == null) return;

            RectTransform boxRect = alertBoxTransform.GetComponent<RectTransform>();
            if (boxRect == null) return;

            if (_weightAlertTimer > 0)
            {
                _weightAlertTimer -= Time.deltaTime;

                // Calculate slide-in position (from left)
                float targetOffsetMin = 10f;
                float hiddenOffsetMin = -300f;

                float slideProgress = 0f;
                // The in and out ramps reach 1 at 3.5 s and 0.5 s left, so they meet the flat
                // middle section without a jump.
                if (_weightAlertTimer > 3.5f)
                    slideProgress = (4f - _weightAlertTimer) * 2f;  // Sliding in
                else if (_weightAlertTimer < 0.5f)
                    slideProgress = _weightAlertTimer * 2f;  // Sliding out
                else
                    slideProgress = 1f;  // Fully visible

                float currentOffset = Mathf.Lerp(hiddenOffsetMin, targetOffsetMin, slideProgress);
                // Only offsetMin is set, so the right edge stays where the anchors put it.
                boxRect.offsetMin = new Vector2(currentOffset, 0);

                // Fade effects
                float fadeAlpha = Mathf.Clamp01(slideProgress);

                // The colours are rebuilt from fixed values on every frame, so any tint set
                // elsewhere is replaced while the alert is visible.
                if (_weightAlertBg != null)
                    _weightAlertBg.color = new Color(0.15f, 0.12f, 0.08f, fadeAlpha * 0.95f);

                if (_weightAlertTitle != null)
                    _weightAlertTitle.color = new Color(1, 0.85f, 0.4f, fadeAlpha);  // Amber title

                if (_weightAlertMessage != null)
                    _weightAlertMessage.color = new Color(0.85f, 0.8f, 0.7f, fadeAlpha);

                if (_weightAlertIcon != null)
                    _weightAlertIcon.color = new Color(0.9f, 0.7f, 0.3f, fadeAlpha);  // Gold icon
            }
            else
            {
                // Hide off-screen
                boxRect.offsetMin = new Vector2(-300f, 0);

                // After expiry this branch re-hides the box every frame, not just once.
                if (_weightAlertBg != null)
                    _weightAlertBg.color = new Color(0.15f, 0.12f, 0.08f, 0f);

                if (_weightAlertTitle != null)
                    _weightAlertTitle.color = new Color(1, 0.85f, 0.4f, 0f);

                _weightAlertMessage.color = new Color(0.85f, 0.8f, 0.7f, 0f);

                if (_weightAlertIcon != null)
                    _weightAlertIcon.color = new Color(0.9f, 0.7f, 0.3f, 0f);
            }
        }

        /// <summary>
        /// Creates the fixed list of weather achievements on the first call only. The flag is set
        /// before the list is built, so a second call returns without rebuilding even if
        /// construction throws. Every entry starts with zero progress and locked.
        /// </summary>
        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private void InitializeAchievements()
        {
            if (_achievementsInitialized) return;
            _achievementsInitialized = true;

            // UpdateWeatherAchievements matches each Id string exactly, so an Id changed here
            // loses its progress rule.
            _weatherAchievements = new List<WeatherAchievement>
            {
                new WeatherAchievement { Id = "storms_10", Name = "Storm Chaser", Description = "Experience 10 thunderstorms", Target = 10, Progress = 0, Unlocked = false },
                new WeatherAchievement { Id = "storms_50", Name = "Tempest Veteran", Description = "Experience 50 thunderstorms", Target = 50, Progress = 0, Unlocked = false },
                new WeatherAchievement { Id = "rainbows_5", Name = "Rainbow Spotter", Description = "See 5 rainbows", Target = 5, Progress = 0, Unlocked = false },
                new WeatherAchievement { Id = "rainbows_20", Name = "Pot of Gold", Description = "See 20 rainbows", Target = 20, Progress = 0, Unlocked = false },
                new WeatherAchievement { Id = "lightning_25", Name = "Electric Experience", Description = "Witness 25 lightning strikes", Target = 25, Progress = 0, Unlocked = false },
                new WeatherAchievement { Id = "lightning_100", Name = "Zeus's Witness", Description = "Witness 100 lightning strikes", Target = 100, Progress = 0, Unlocked = false },
                new WeatherAchievement { Id = "snow_30min", Name = "Winter Wonderland", Description = "Spend 30 minutes in snow", Target = 1800, Progress = 0, Unlocked = false },
                new WeatherAchievement { Id = "heatwave_survive", Name = "Heat Stroke Survivor", Description = "Survive 3 heat waves", Target = 3, Progress = 0, Unlocked = false },
                new WeatherAchievement { Id = "all_weather", Name = "Weather Expert", Description = "Experience all weather types", Target = 8, Progress = 0, Unlocked = false },
                new WeatherAchievement { Id = "sleet_survivor", Name = "Ice Road Trucker", Description = "Experience 5 sleet storms", Target = 5, Progress = 0, Unlocked = false }
            };
        }

        /// <summary>
        /// Refreshes each locked achievement from current counters and weather history, then
        /// unlocks and logs any that reach their target. Progress is recomputed from scratch each
        /// time, not added to. Unlocked entries are skipped, so their progress stays as it was. Any
        /// exception is swallowed silently, which ends the pass early.
        /// </summary>
        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private void UpdateWeatherAchievements()
        {
            // This lazy initialisation means the method works no matter which one runs first.
            if (!_achievementsInitialized) InitializeAchievements();

            try
            {
                foreach (var achievement in _weatherAchievements)
                {
                    if (achievement.Unlocked) continue;

                    // Paired tiers share a source, so one count can unlock both, as with 10 and 50
                    // storms.
                    switch (achievement.Id)
                    {
                        case "storms_10":
                        case "storms_50":
                            achievement.Progress = CountWeatherOccurrences(WeatherType.Storm);
                            break;
                        case "rainbows_5":
                        case "rainbows_20":
                            achievement.Progress = _rainbowsSeenCount;
                            break;
                        case "lightning_25":
                        case "lightning_100":
                            achievement.Progress = _lightningStrikesCount;
                            break;
                        case "snow_30min":
                            // The rounded snow time is checked against the target of 1800, which
                            // equals 30 minutes when counted in seconds.
                            achievement.Progress = Mathf.RoundToInt(_totalSnowTime);
                            break;
                        case "heatwave_survive":
                            achievement.Progress = CountWeatherOccurrences(WeatherType.HeatWave);
                            break;
                        case "sleet_survivor":
                            achievement.Progress = CountWeatherOccurrences(WeatherType.Sleet);
                            break;
                        case "all_weather":
                            // The number of distinct types seen in history is compared with the
                            // target of 8 for the all-types entry.
                            achievement.Progress = CountUniqueWeatherTypes();
                            break;
                    }

                    // Unlocking is one way. Nothing here ever relocks an entry, even if the source
                    // count drops.
                    if (achievement.Progress >= achievement.Target && !achievement.Unlocked)
                    {
                        achievement.Unlocked = true;
                        DabLogger.Info(DabLogger.LogModule.WEATHER, "ACHIEVEMENT UNLOCKED: " + achievement.Name + " - " + achievement.Description);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Counts the history entries of the given type and halves the result with integer
        /// division. For example, 5 matching entries gives 2, and a single entry gives 0.
        /// </summary>
        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private int CountWeatherOccurrences(WeatherType type)
        {
            int count = 0;
            foreach (var entry in _weatherHistory)
                if (entry.Type == type) count++;
            return count / 2;
        }

        /// <summary>
        /// A hash set collapses repeated entries, so the result is the number of different weather
        /// types in the history, not the number of entries.
        /// </summary>
        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private int CountUniqueWeatherTypes()
        {
            HashSet<WeatherType> uniqueTypes = new HashSet<WeatherType>();
            foreach (var entry in _weatherHistory)
                uniqueTypes.Add(entry.Type);
            return uniqueTypes.Count;
        }

        /// <summary>
        /// Spawns a fixed cloud of rain streaks around the camera's position at the time of the
        /// call. Drop count, width and opacity depend on _currentWeatherType, and every drop shares
        /// one material. The method returns early while rain is active, so a second call cannot
        /// spawn a second container. On success it sets the active flag and starts the rain audio.
        /// </summary>
        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private void StartCustomRainVisual()
        {
            try
            {
                if (_customRainActive) return;

                // Camera.main finds only a camera tagged MainCamera, so the fallback takes the
                // first active and enabled camera that FindObjectsOfType returns.
                _rainCamera = Camera.main;
                if (_rainCamera == null)
                {
                    Camera[] cameras = UnityEngine.Object.FindObjectsOfType<Camera>();
                    foreach (var cam in cameras)
                    {
                        if (cam.isActiveAndEnabled)
                        {
                            _rainCamera = cam;
                            break;
                        }
                    }
                }

                if (_rainCamera == null)
                {
                    DabLogger.Minor(DabLogger.LogModule.WEATHER, "StartCustomRainVisual: No camera found!");
                    return;
                }

                // The container lives across scene loads and parents every drop, so removing it
                // removes the whole rain.
                _rainContainer = new GameObject("DopeBankRainContainer");
                UnityEngine.Object.DontDestroyOnLoad(_rainContainer);

                // The list is cleared before refilling so it holds only the drops made by this
                // call.
                _rainDrops.Clear();

                // Weather type differentiation
                int dropCount;
                float widthMultiplier;
                float alphaMultiplier;

                // Light rain uses 80 drops at 0.6 width and 0.5 alpha. Storms use 500 drops at 1.3
                // width and 1.2 alpha. Rain and every other type use 250 drops at the base values.
                switch (_currentWeatherType)
                {
                    case WeatherType.LightRain:
                        dropCount = 80;           // Fewer drops (dispersed)
                        widthMultiplier = 0.6f;   // Thinner lines
                        alphaMultiplier = 0.5f;   // More transparent
                        break;
                    case WeatherType.Storm:
                        dropCount = 500;          // More drops (intense)
                        widthMultiplier = 1.3f;   // Thicker lines
                        alphaMultiplier = 1.2f;   // More opaque
                        break;
                    case WeatherType.Rain:
                    default:
                        dropCount = 250;
                        widthMultiplier = 1f;
                        alphaMultiplier = 1f;
                        break;
                }

                // Get shader
                Shader sharedShader = Shader.Find("Sprites/Default");
                // Each shader name is tried in turn. If none is found, the material stays null and
                // the lines keep their default material.
                if (sharedShader == null) sharedShader = Shader.Find("UI/Default");
                if (sharedShader == null) sharedShader = Shader.Find("Unlit/Color");

                // Shared material
                Material sharedMaterial = null;
                // One material is shared by every drop instead of a new material being made for
                // each line.
                if (sharedShader != null)
                    sharedMaterial = new Material(sharedShader);

                // Positions are taken once, in world space, so the drops do not follow the camera
                // after they spawn.
                Vector3 playerPos = _rainCamera.transform.position;

                for (int i = 0; i < dropCount; i++)
                {
                    GameObject dropObj = new GameObject($"RainDrop_{i}");
                    dropObj.transform.SetParent(_rainContainer.transform);

                    LineRenderer line = dropObj.AddComponent<LineRenderer>();
                    line.positionCount = 2;
                    line.useWorldSpace = true;
                    line.shadowCastingMode = ShadowCastingMode.Off;
                    line.receiveShadows = false;

                    // Width varies by weather type
                    float width = UnityEngine.Random.Range(0.5f, 1.2f) * widthMultiplier;
                    // Each streak tapers from 0.008 to 0.025 times its width factor. For plain
                    // rain with a random factor of 1.0, that runs from 0.008 to 0.025.
                    line.startWidth = 0.008f * width;
                    line.endWidth = 0.025f * width;

                    if (sharedMaterial != null)
                        line.material = sharedMaterial;

                    // Alpha varies by weather type
                    float alpha = UnityEngine.Random.Range(0.3f, 0.6f) * alphaMultiplier;
                    // The result is clamped so alpha cannot leave the 0 to 1 range.
                    alpha = Mathf.Clamp01(alpha);
                    // Blue is raised by 0.1 and green by 0.05 above the random grey, giving a cool
                    // tint. The tail keeps only 20% of the head's alpha, so each streak fades
                    // along its length.
                    float grayVariation = UnityEngine.Random.Range(0.75f, 0.95f);
                    Color dropColor = new Color(grayVariation, grayVariation + 0.05f, grayVariation + 0.1f, alpha);
                    Color endColor = new Color(grayVariation, grayVariation + 0.05f, grayVariation + 0.1f, alpha * 0.2f);

                    line.startColor = dropColor;
                    line.endColor = endColor;

                    // Drops fill a box reaching _rainAreaSize on each side horizontally and from 0
                    // to _rainHeight above the camera.
                    float x = UnityEngine.Random.Range(-_rainAreaSize, _rainAreaSize);
                    float z = UnityEngine.Random.Range(-_rainAreaSize, _rainAreaSize);
                    float y = UnityEngine.Random.Range(0f, _rainHeight);

                    Vector3 startPos = playerPos + new Vector3(x, y, z);
                    // Storms also stretch the streaks through widthMultiplier. For example, a 1.3
                    // multiplier and a random 1.0 give 1.3 times _dropLength.
                    float dropSize = _dropLength * UnityEngine.Random.Range(0.6f, 1.4f) * widthMultiplier;
                    Vector3 endPos = startPos + new Vector3(0, -dropSize, 0);

                    line.SetPosition(0, startPos);
                    line.SetPosition(1, endPos);

                    // The list keeps the renderers so other code can move or remove the drops
                    // later.
                    _rainDrops.Add(line);
                }

                // The flag is set only once every drop exists, so a failure earlier in the loop
                // lets a later call try again.
                _customRainActive = true;
                StartRainAudio();
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.WEATHER, "StartCustomRainVisual error: " + ex.Message);
            }
        }
    }
}

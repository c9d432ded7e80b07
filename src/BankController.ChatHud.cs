/*
 * Saves and loads each user's chat preferences as key=value lines, builds a screen-overlay card
 * that shows the newest chat message, and runs a keyboard mode for moving and resizing that card.
 * StartChatHudPositioning takes a snapshot of the card's settings, shows the card in place and
 * hides the phone UI. While the static _chatHudIsPositioning flag is set, UpdateChatHudPositioning
 * must be called every frame: it routes arrow and page keys into _chatSettings and re-applies the
 * anchors. StopChatHudPositioning then either saves or restores the snapshot, returns the card to
 * its hidden rest state and reopens the phone UI. Sending and polling run on Task.Run, and polled
 * batches go into _pendingChatMessages instead of touching Unity objects from the task.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Il2CppInterop.Runtime.Attributes;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        /// <summary>
        /// Static, so there is only one positioning session at a time across all instances;
        /// _chatHudPositioningController points to the instance being edited, and the static input
        /// handlers reach its fields through it.
        /// </summary>
        private static bool _chatHudIsPositioning;

        // ===== Chat Preferences Save/Load =====

        [HideFromIl2Cpp]
        private void SaveChatPreferences()
        {
            // Any exception from building the path or writing the file is logged as minor and not
            // rethrown, so a failed save leaves the settings in memory unchanged.
            try
            {
                // With no logged-in user there is no user directory, so nothing is written.
                if (string.IsNullOrEmpty(_currentUser)) return;
                string filePath = AccountPaths.ChatPrefs(AccountPaths.UserDir(_currentUser));
                // The booleans use the default ToString ("True"/"False"), which
                // LoadChatPreferences compares case-insensitively. The floats use the invariant
                // culture so the decimal point is always '.', whatever the locale; for example
                // 0.35 is written as "HudWidth=0.35" and not "0,35".
                string[] lines = new string[]
                {
                    $"ChatEnabled={_chatSettings.ChatEnabled}",
                    $"ShowTimestamps={_chatSettings.ShowTimestamps}",
                    $"HudOverlayEnabled={_chatSettings.HudOverlayEnabled}",
                    $"NotifySoundEnabled={_chatSettings.NotifySoundEnabled}",
                    $"HudAnchorX={_chatSettings.HudAnchorX.ToString(CultureInfo.InvariantCulture)}",
                    $"HudAnchorY={_chatSettings.HudAnchorY.ToString(CultureInfo.InvariantCulture)}",
                    $"HudWidth={_chatSettings.HudWidth.ToString(CultureInfo.InvariantCulture)}",
                    $"HudHeight={_chatSettings.HudHeight.ToString(CultureInfo.InvariantCulture)}",
                };
                // WriteAllLines replaces the whole file, so a key left out of this array would be
                // lost from disk on the next save.
                File.WriteAllLines(filePath, lines);
                DabLogger.Info(DabLogger.LogModule.SETTINGS, $"Chat preferences saved for {_currentUser}");
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.SETTINGS, $"Failed to save chat preferences: {ex.Message}");
            }
        }

        /// <summary>
        /// Starts from a fresh ChatSettings, so a missing file, a missing key or a value that fails
        /// to parse leaves that setting at its default instead of a value from the previous user.
        /// </summary>
        [HideFromIl2Cpp]
        private void LoadChatPreferences()
        {
            // Defaults
            _chatSettings = new ChatSettings();
            try
            {
                // With no user the defaults stay in place, and the finally block still applies
                // their position to the card.
                if (string.IsNullOrEmpty(_currentUser)) return;
                string filePath = AccountPaths.ChatPrefs(AccountPaths.UserDir(_currentUser));
                if (!File.Exists(filePath)) return;

                string[] lines = File.ReadAllLines(filePath);
                foreach (var line in lines)
                {
                    int eqIndex = line.IndexOf('=');
                    // eqIndex of -1 (no '=') or 0 (an empty key, such as "=0.5") skips the line.
                    if (eqIndex <= 0) continue;
                    string key = line.Substring(0, eqIndex).Trim();
                    // The value is everything after the first '=', trimmed, so "HudAnchorX = 0.6 "
                    // yields key "HudAnchorX" and value "0.6".
                    string val = line.Substring(eqIndex + 1).Trim();

                    // Unknown keys are ignored, and if a key appears twice the later line wins.
                    switch (key)
                    {
                        case "ChatEnabled":
                            // Any value other than "True" in any casing, such as "1" or "yes",
                            // turns the flag off.
                            _chatSettings.ChatEnabled = val.Equals("True", StringComparison.OrdinalIgnoreCase);
                            break;
                        case "ShowTimestamps":
                            _chatSettings.ShowTimestamps = val.Equals("True", StringComparison.OrdinalIgnoreCase);
                            break;
                        case "HudOverlayEnabled":
                            _chatSettings.HudOverlayEnabled = val.Equals("True", StringComparison.OrdinalIgnoreCase);
                            break;
                        case "NotifySoundEnabled":
                            _chatSettings.NotifySoundEnabled = val.Equals("True", StringComparison.OrdinalIgnoreCase);
                            break;
                        case "HudAnchorX":
                            // If parsing fails, the earlier value (the default or a previous
                            // line's value) is kept. Values are not range-checked here, and a sum
                            // of anchor plus size above 1 puts part of the card off screen.
                            if (float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out float ax))
                                _chatSettings.HudAnchorX = ax;
                            break;
                        case "HudAnchorY":
                            if (float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out float ay))
                                _chatSettings.HudAnchorY = ay;
                            break;
                        case "HudWidth":
                            if (float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out float w))
                                _chatSettings.HudWidth = w;
                            break;
                        case "HudHeight":
                            if (float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out float h))
                                _chatSettings.HudHeight = h;
                            break;
                    }
                }
                DabLogger.Info(DabLogger.LogModule.SETTINGS, $"Chat preferences loaded for {_currentUser}");
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.SETTINGS, $"Failed to load chat preferences: {ex.Message}");
            }
            // The card is built with the app, before any login, so the loaded place (or the
            // default, for a user with none saved) is applied here.
            finally { ApplyChatHudPosition(); }
        }

        // ===== Chat HUD Overlay =====

        [HideFromIl2Cpp]
        private void BuildChatHudOverlay(Transform canvasTransform)
        {
            // Root HUD canvas (persists across scene loads)
            GameObject hudCanvasObj = new GameObject("ChatHudCanvas");

            // Screen Space - Overlay ensures it renders above everything
            Canvas hudCanvas = hudCanvasObj.AddComponent<Canvas>();
            // Builds the card on its own overlay canvas and not under canvasTransform. Each text
            // component is kept in a field so that UpdateChatHud and StartChatHudPositioning can
            // fill it in later.
            hudCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // 10003 is above the positioning canvas's 9999, so if the two overlap, the card draws
            // over the instructions panel.
            hudCanvas.sortingOrder = 10003;
            CanvasScaler hudScaler = hudCanvasObj.AddComponent<CanvasScaler>();
            // With a 1920x1080 reference and match set to 1, the scale follows screen height
            // alone. On a 2160-pixel-tall screen the factor is 2, so the -400 offset below becomes
            // 800 pixels.
            hudScaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            hudScaler.referenceResolution = new Vector2(1920, 1080);
            hudScaler.matchWidthOrHeight = 1f;
            hudCanvasObj.AddComponent<GraphicRaycaster>();
            // Keeps the canvas, and the card under it, alive across scene loads.
            GameObject.DontDestroyOnLoad(hudCanvasObj);
            _chatHudCanvas = hudCanvasObj;

            // ─── HUD Card ──────────────────────────────────────────────
            _chatHudCard = new GameObject("ChatHudCard");
            _chatHudCard.transform.SetParent(hudCanvasObj.transform, false);
            RectTransform cardRT = _chatHudCard.AddComponent<RectTransform>();
            // Anchors are fractions of the screen. With HudAnchorX 0.6 and HudWidth 0.3, the card
            // spans 60% to 90% of the width; Y and height work the same way from the bottom.
            cardRT.anchorMin = new Vector2(_chatSettings.HudAnchorX, _chatSettings.HudAnchorY);
            cardRT.anchorMax = new Vector2(_chatSettings.HudAnchorX + _chatSettings.HudWidth,
                                           _chatSettings.HudAnchorY + _chatSettings.HudHeight);
            // The rest offset moves the card's left edge 400 reference units left of anchorMin,
            // while the right and top edges stay on the anchor box. ApplyChatHudPosition and
            // StopChatHudPositioning restore this same pair of values.
            cardRT.offsetMin = new Vector2(-400, 0);
            cardRT.offsetMax = Vector2.zero;

            _chatHudCanvasGroup = _chatHudCard.AddComponent<CanvasGroup>();
            // Fully transparent and not blocking or taking input, so clicks pass through the
            // hidden card.
            _chatHudCanvasGroup.alpha = 0;
            _chatHudCanvasGroup.blocksRaycasts = false;
            _chatHudCanvasGroup.interactable = false;

            // Card background
            _chatHudCardBg = _chatHudCard.AddComponent<Image>();
            _chatHudCardBg.color = new Color(0.031f, 0.063f, 0.118f, 0.96f);

            // Card glow border
            Outline hudCardGlow = _chatHudCard.AddComponent<Outline>();
            hudCardGlow.effectColor = new Color(0.114f, 0.914f, 0.714f, 0.12f);
            hudCardGlow.effectDistance = new Vector2(2f, -2f);

            // ─── LEFT ACCENT BORDER ───
            GameObject accentBar = new GameObject("AccentBar");
            accentBar.transform.SetParent(_chatHudCard.transform, false);
            RectTransform accentRT = accentBar.AddComponent<RectTransform>();
            // The accent bar takes the leftmost 1.5% of the card's width over its full height.
            accentRT.anchorMin = new Vector2(0f, 0f);
            accentRT.anchorMax = new Vector2(0.015f, 1f);
            accentRT.offsetMin = Vector2.zero;
            accentRT.offsetMax = Vector2.zero;
            Image accentImg = accentBar.AddComponent<Image>();
            accentImg.color = new Color(0.114f, 0.914f, 0.714f, 0.9f); // #1DE9B6
            Outline accentGlow = accentBar.AddComponent<Outline>();
            accentGlow.effectColor = new Color(0.114f, 0.914f, 0.714f, 0.25f);
            accentGlow.effectDistance = new Vector2(1f, -1f);

            // ─── TOP ROW: Source Badge + Username + Timestamp ───
            GameObject topRow = new GameObject("TopRow");
            topRow.transform.SetParent(_chatHudCard.transform, false);
            RectTransform topRowRT = topRow.AddComponent<RectTransform>();
            // The top row uses the band from 55% to 95% of the card's height and the message area
            // the band from 5% to 55%; both keep 3% margins on each side.
            topRowRT.anchorMin = new Vector2(0.03f, 0.55f);
            topRowRT.anchorMax = new Vector2(0.97f, 0.95f);
            topRowRT.offsetMin = Vector2.zero;
            topRowRT.offsetMax = Vector2.zero;

            // Source badge
            GameObject _srcBadge = new GameObject("SourceBadge");
            _srcBadge.transform.SetParent(topRow.transform, false);
            RectTransform _srcRT = _srcBadge.AddComponent<RectTransform>();
            _srcRT.anchorMin = new Vector2(0f, 0f);
            // The top row is split by width: 0–22% for the badge, 22–70% for the name, and 70–100%
            // for the time.
            _srcRT.anchorMax = new Vector2(0.22f, 1f);
            _srcRT.offsetMin = Vector2.zero;
            _srcRT.offsetMax = Vector2.zero;
            _chatHudSourceBadge = _srcBadge.AddComponent<Text>();
            _chatHudSourceBadge.font = _font;
            _chatHudSourceBadge.fontSize = 11;
            _chatHudSourceBadge.fontStyle = FontStyle.Bold;
            _chatHudSourceBadge.color = new Color(0.114f, 0.914f, 0.714f); // #1DE9B6
            _chatHudSourceBadge.alignment = TextAnchor.MiddleLeft;
            _chatHudSourceBadge.text = "GAME";

            // Username
            GameObject _hudName = new GameObject("Username");
            _hudName.transform.SetParent(topRow.transform, false);
            RectTransform _hudNameRT = _hudName.AddComponent<RectTransform>();
            _hudNameRT.anchorMin = new Vector2(0.22f, 0f);
            _hudNameRT.anchorMax = new Vector2(0.70f, 1f);
            _hudNameRT.offsetMin = Vector2.zero;
            _hudNameRT.offsetMax = Vector2.zero;
            _chatHudUsername = _hudName.AddComponent<Text>();
            _chatHudUsername.font = _font;
            _chatHudUsername.fontSize = 12;
            _chatHudUsername.fontStyle = FontStyle.Bold;
            _chatHudUsername.color = new Color(1f, 0.843f, 0.251f); // Gold #FFD740
            _chatHudUsername.alignment = TextAnchor.MiddleLeft;
            // Overflow mode draws a long name on one line past its cell instead of wrapping it
            // onto a second line in the short row.
            _chatHudUsername.horizontalOverflow = HorizontalWrapMode.Overflow;
            _chatHudUsername.text = "";

            // Timestamp
            GameObject _hudTime = new GameObject("Timestamp");
            _hudTime.transform.SetParent(topRow.transform, false);
            RectTransform _hudTimeRT = _hudTime.AddComponent<RectTransform>();
            _hudTimeRT.anchorMin = new Vector2(0.70f, 0f);
            _hudTimeRT.anchorMax = new Vector2(1f, 1f);
            _hudTimeRT.offsetMin = Vector2.zero;
            _hudTimeRT.offsetMax = Vector2.zero;
            _chatHudTimestamp = _hudTime.AddComponent<Text>();
            _chatHudTimestamp.font = _font;
            _chatHudTimestamp.fontSize = 10;
            _chatHudTimestamp.color = new Color(0.329f, 0.431f, 0.478f); // #546E7A
            _chatHudTimestamp.alignment = TextAnchor.MiddleRight;
            _chatHudTimestamp.text = "";

            // ─── MESSAGE AREA ───
            GameObject _hudMsg = new GameObject("Message");
            _hudMsg.transform.SetParent(_chatHudCard.transform, false);
            RectTransform _hudMsgRT = _hudMsg.AddComponent<RectTransform>();
            _hudMsgRT.anchorMin = new Vector2(0.03f, 0.05f);
            _hudMsgRT.anchorMax = new Vector2(0.97f, 0.55f);
            _hudMsgRT.offsetMin = Vector2.zero;
            _hudMsgRT.offsetMax = Vector2.zero;
            _chatHudMessage = _hudMsg.AddComponent<Text>();
            _chatHudMessage.font = _font;
            _chatHudMessage.fontSize = 12;
            _chatHudMessage.color = new Color(0.69f, 0.745f, 0.773f); // #B0BEC5
            _chatHudMessage.alignment = TextAnchor.UpperLeft;
            // Text wraps to the width, and lines that do not fit the area's height are cut off.
            // Rich text is on, so the incoming name and message are passed through EscapeRichText
            // before they are shown.
            _chatHudMessage.horizontalOverflow = HorizontalWrapMode.Wrap;
            _chatHudMessage.verticalOverflow = VerticalWrapMode.Truncate;
            _chatHudMessage.supportRichText = true;
            _chatHudMessage.text = "";

            // Start hidden
            _chatHudIsVisible = false;
            // These flags and a slide progress of 0 are the same hidden state that
            // StopChatHudPositioning restores.
            _chatHudIsAnimatingIn = false;
            _chatHudIsAnimatingOut = false;
            _chatHudSlideProgress = 0f;
        }

        [HideFromIl2Cpp]
        private void ApplyChatHudPosition()
        {
            // Returns early when the card is not built or the settings are missing;
            // LoadChatPreferences calls this from its finally block either way.
            if (_chatHudCard == null || _chatSettings == null) return;
            RectTransform rt = _chatHudCard.GetComponent<RectTransform>();
            if (rt == null) return;
            // Anchors are rebuilt from the settings on every call. HandleChatHudPositioningInput
            // calls this every frame, so moves and resizes show up at once.
            rt.anchorMin = new Vector2(_chatSettings.HudAnchorX, _chatSettings.HudAnchorY);
            rt.anchorMax = new Vector2(_chatSettings.HudAnchorX + _chatSettings.HudWidth,
                                       _chatSettings.HudAnchorY + _chatSettings.HudHeight);
            // Offsets are reset only when no slide is running, the card is hidden and not being
            // positioned. Otherwise this would yank a card that is mid-animation or on screen back
            // to its rest offset.
            if (!_chatHudIsAnimatingIn && !_chatHudIsAnimatingOut && !_chatHudIsVisible && !_chatHudIsPositioning)
            {
                rt.offsetMin = new Vector2(-400, 0);
                rt.offsetMax = Vector2.zero;
            }
        }

        // ===== HUD Positioning Mode =====

        [HideFromIl2Cpp]
        private void StartChatHudPositioning()
        {
            // A second call while a session is running does nothing, so the snapshot taken at the
            // start is never overwritten.
            if (_chatHudIsPositioning) return;

            _chatHudIsPositioning = true;
            _chatHudPositioningController = this;

            // Save original values for Escape cancel
            _chatHudOrigAnchorX = _chatSettings.HudAnchorX;
            // This snapshot is what StopChatHudPositioning(false) copies back on Escape.
            _chatHudOrigAnchorY = _chatSettings.HudAnchorY;
            _chatHudOrigWidth = _chatSettings.HudWidth;
            _chatHudOrigHeight = _chatSettings.HudHeight;

            // ─── Force-show HUD card for editing ──────────────
            if (_chatHudCard != null)
            {
                // Zero offsets make the card fill its anchor box exactly, without the -400 rest
                // offset. Because _chatHudIsPositioning is already set, ApplyChatHudPosition
                // leaves these offsets alone for the rest of the session.
                RectTransform rt = _chatHudCard.GetComponent<RectTransform>();
                if (rt != null)
                {
                    // Snap to final position (not off-screen)
                    rt.offsetMin = Vector2.zero;
                    rt.offsetMax = Vector2.zero;
                }
                if (_chatHudCanvasGroup != null)
                {
                    // 0.85 is applied directly to the CanvasGroup, with no slide involved.
                    _chatHudCanvasGroup.alpha = 0.85f; // Slightly faded while editing
                }
                // Ensure content is filled for visual reference
                if (_chatHudSourceBadge != null) _chatHudSourceBadge.text = "GAME";
                if (_chatHudUsername != null) _chatHudUsername.text = "Player1";
                if (_chatHudMessage != null) _chatHudMessage.text = "Hey everyone! This is a sample message.";
                if (_chatHudTimestamp != null) _chatHudTimestamp.text = DateTime.Now.ToString("HH:mm");

                // With the slide flags cleared and _chatHudIsVisible false, the card is not
                // treated as showing a message; its placement rests only on the offsets set above.
                _chatHudIsAnimatingIn = false;
                _chatHudIsAnimatingOut = false;
                _chatHudIsVisible = false;
                _chatHudSlideProgress = 1f;
            }

            // Close the phone UI so we can see the HUD
            Toggle();

            // ─── Create screen-space-overlay instructions panel ─────────
            GameObject canvasObj = new GameObject("ChatHudPositioningCanvas");
            Canvas canvas = canvasObj.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 9999;
            CanvasScaler scaler = canvasObj.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 1f;
            canvasObj.AddComponent<GraphicRaycaster>();
            GameObject.DontDestroyOnLoad(canvasObj);

            _chatHudPositioningOverlay = new GameObject("Instructions");
            _chatHudPositioningOverlay.transform.SetParent(canvasObj.transform, false);

            RectTransform panelRT = _chatHudPositioningOverlay.AddComponent<RectTransform>();
            // The panel is anchored at top-center with a top pivot, so it hangs 40 units below the
            // top edge and is 440 by 150 units.
            panelRT.anchorMin = new Vector2(0.5f, 1f);
            panelRT.anchorMax = new Vector2(0.5f, 1f);
            panelRT.pivot = new Vector2(0.5f, 1f);
            panelRT.anchoredPosition = new Vector2(0, -40);
            panelRT.sizeDelta = new Vector2(440, 150);

            // Background panel
            Image panelBg = _chatHudPositioningOverlay.AddComponent<Image>();
            panelBg.color = new Color(0.02f, 0.02f, 0.08f, 0.95f);

            // Mint glow border
            Outline panelGlow = _chatHudPositioningOverlay.AddComponent<Outline>();
            panelGlow.effectColor = new Color(0.11f, 0.91f, 0.71f); // #1DE9B6 mint
            panelGlow.effectDistance = new Vector2(2, -2);

            // Text content
            GameObject textObj = new GameObject("Text");
            textObj.transform.SetParent(_chatHudPositioningOverlay.transform, false);

            RectTransform textRT = textObj.AddComponent<RectTransform>();
            textRT.anchorMin = Vector2.zero;
            textRT.anchorMax = Vector2.one;
            textRT.offsetMin = new Vector2(15, 10);
            textRT.offsetMax = new Vector2(-15, -10);

            Text textComp = textObj.AddComponent<Text>();
            // Uses the built-in Arial font and not _font, so the panel does not depend on the
            // app's font being loaded.
            textComp.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            textComp.text = "CHAT HUD POSITIONING\n\nArrow Keys: Move HUD\nPage Up / Page Down: Resize\nENTER: Save Position & Size\nESC: Cancel";
            textComp.fontSize = 14;
            textComp.fontStyle = FontStyle.Bold;
            textComp.color = Color.white;
            textComp.alignment = TextAnchor.MiddleCenter;

            DabLogger.Info(DabLogger.LogModule.SETTINGS, "Chat HUD positioning mode started");
        }

        /// <summary>
        /// Runs once per frame while positioning is active. GetKey is true for every frame a key is
        /// held, so holding a key moves the card continuously.
        /// </summary>
        private static void HandleChatHudPositioningInput()
        {
            if (_chatHudPositioningController == null) return;
            var controller = _chatHudPositioningController;
            var settings = controller._chatSettings;

            if (settings == null) return;

            // Position movement (arrow keys)
            if (Input.GetKey(KeyCode.LeftArrow)) { settings.HudAnchorX -= 0.003f; }
            // Each held frame moves the anchor by 0.003 of the screen; at 60 frames per second
            // that is 0.18 of the screen per second.
            if (Input.GetKey(KeyCode.RightArrow)) { settings.HudAnchorX += 0.003f; }
            if (Input.GetKey(KeyCode.UpArrow)) { settings.HudAnchorY += 0.003f; }
            if (Input.GetKey(KeyCode.DownArrow)) { settings.HudAnchorY -= 0.003f; }

            // Clamping to [0, 1 - size] keeps the whole card on screen. With HudWidth 0.3,
            // HudAnchorX cannot pass 0.7.
            settings.HudAnchorX = Mathf.Clamp(settings.HudAnchorX, 0f, 1f - settings.HudWidth);
            settings.HudAnchorY = Mathf.Clamp(settings.HudAnchorY, 0f, 1f - settings.HudHeight);

            // Size controls
            if (Input.GetKey(KeyCode.PageUp))
            {
                // PageUp grows width and height together up to caps of 0.4 and 0.15; PageDown
                // below shrinks them down to floors of 0.15 and 0.06.
                settings.HudWidth = Mathf.Min(settings.HudWidth + 0.002f, 0.4f);
                settings.HudHeight = Mathf.Min(settings.HudHeight + 0.0012f, 0.15f);
            }
            if (Input.GetKey(KeyCode.PageDown))
            {
                settings.HudWidth = Mathf.Max(settings.HudWidth - 0.002f, 0.15f);
                settings.HudHeight = Mathf.Max(settings.HudHeight - 0.0012f, 0.06f);
            }

            // The anchors are clamped again because growing the card lowers the allowed maximum.
            // With X at 0.7 and the width growing from 0.3 to 0.302, X is pulled back to 0.698.
            settings.HudAnchorX = Mathf.Clamp(settings.HudAnchorX, 0f, 1f - settings.HudWidth);
            settings.HudAnchorY = Mathf.Clamp(settings.HudAnchorY, 0f, 1f - settings.HudHeight);

            // The settings now hold the new values, so Enter only has to write them to disk.
            controller.ApplyChatHudPosition();

            // Confirm save
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                // If Enter and Escape are pressed in the same frame, the save runs first and
                // clears the flag, so the cancel call returns at its guard.
                StopChatHudPositioning(true);
            }
            // Cancel
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                StopChatHudPositioning(false);
            }
        }

        /// <summary>
        /// Ends the session. Everything it touches goes through _chatHudPositioningController,
        /// which is cleared only at the very end.
        /// </summary>
        private static void StopChatHudPositioning(bool save)
        {
            if (!_chatHudIsPositioning) return;

            // The flag is cleared first, so the ApplyChatHudPosition call in the cancel branch
            // also resets the offsets to the rest values.
            _chatHudIsPositioning = false;

            if (save)
            {
                if (_chatHudPositioningController != null)
                {
                    // Writes the values already applied during editing, for the user who owns the
                    // controller.
                    _chatHudPositioningController.SaveChatPreferences();
                    DabLogger.Info(DabLogger.LogModule.SETTINGS, "Chat HUD position & size saved");
                }
            }
            else
            {
                if (_chatHudPositioningController != null)
                {
                    var settings = _chatHudPositioningController._chatSettings;
                    // Copies back the snapshot taken in StartChatHudPositioning and re-applies it,
                    // so the card returns to where it was before editing.
                    settings.HudAnchorX = _chatHudOrigAnchorX;
                    settings.HudAnchorY = _chatHudOrigAnchorY;
                    settings.HudWidth = _chatHudOrigWidth;
                    settings.HudHeight = _chatHudOrigHeight;
                    _chatHudPositioningController.ApplyChatHudPosition();
                }
            }

            // Reset HUD card to hidden state + UI back in order
            if (_chatHudPositioningController != null)
            {
                // The card goes back to the hidden state set up in BuildChatHudOverlay: rest
                // offset, alpha 0, no slide and progress 0. Toggle then reopens the phone UI
                // hidden at the start.
                var c = _chatHudPositioningController;
                if (c._chatHudCard != null)
                {
                    RectTransform rt = c._chatHudCard.GetComponent<RectTransform>();
                    if (rt != null)
                    {
                        rt.offsetMin = new Vector2(-400, 0);
                        rt.offsetMax = Vector2.zero;
                    }
                    if (c._chatHudCanvasGroup != null)
                    {
                        c._chatHudCanvasGroup.alpha = 0f;
                    }
                    c._chatHudIsAnimatingIn = false;
                    c._chatHudIsAnimatingOut = false;
                    c._chatHudIsVisible = false;
                    c._chatHudSlideProgress = 0f;
                }
                // Reopen the phone UI
                c.Toggle();
                if (c._chatSettingsPage != null)
                {
                    // The settings page and the dim behind it are reactivated so the user lands
                    // back where positioning was started.
                    c._modalDim.SetActive(true);
                    c._chatSettingsPage.SetActive(true);
                    c.UpdateUrl("/settings/chat");
                }
            }

            // Destroy the overlay
            if (_chatHudPositioningOverlay != null)
            {
                // If the panel is still under the canvas created for it, the whole canvas is
                // destroyed with it; otherwise only the panel is removed.
                GameObject parentCanvas = _chatHudPositioningOverlay.transform.parent?.gameObject;
                if (parentCanvas != null && parentCanvas.name == "ChatHudPositioningCanvas")
                {
                    UnityEngine.Object.Destroy(parentCanvas);
                }
                else
                {
                    UnityEngine.Object.Destroy(_chatHudPositioningOverlay);
                }
                _chatHudPositioningOverlay = null;
            }

            // Cleared last, because every step above reads the controller.
            _chatHudPositioningController = null;
        }

        /// <summary>
        /// The public per-frame entry point. It does nothing unless a positioning session is
        /// active.
        /// </summary>
        public static void UpdateChatHudPositioning()
        {
            if (_chatHudIsPositioning)
            {
                HandleChatHudPositioningInput();
            }
        }

        // ===== Chat Sending / Polling =====

        [HideFromIl2Cpp]
        private void SendChatMessageFromInput()
        {
            // The text is trimmed first. Empty text, or text over 200 characters, is dropped
            // without clearing the input field.
            if (_chatInputField == null) return;
            string text = _chatInputField.text?.Trim();
            if (string.IsNullOrEmpty(text) || text.Length > 200) return;

            // While _chatRateLimitTimer is above zero, the send is refused and the text stays in
            // the field.
            if (_chatRateLimitTimer > 0f)
            {
                DabLogger.Minor(DabLogger.LogModule.UI, "[Chat] Rate limited - wait a moment");
                return;
            }

            // The limit is set before the network call, so a send that fails still blocks the next
            // one.
            _chatRateLimitTimer = 2f;
            _chatInputField.text = "";
            // Refocuses the cleared field so the user can type the next message at once.
            _chatInputField.ActivateInputField();

            // Capture values for the background task
            string msgText = text;
            // The user and id are copied into locals, so the task sends with the values from the
            // moment Enter was pressed.
            string username = _currentUser;
            int userId = _webApiUserId;
            // The request runs off the main thread so the frame is not blocked. Its result is only
            // logged, and nothing is added to the chat list from here.
            Task.Run(() =>
            {
                try
                {
                    var response = WebApiClient.SendChatMessage(userId, username, msgText);
                    if (!response.Success)
                    {
                        DabLogger.Minor(DabLogger.LogModule.UI, $"[Chat] Send failed: {response.Error}");
                    }
                }
                catch (Exception ex)
                {
                    DabLogger.Minor(DabLogger.LogModule.UI, $"[Chat] Send error: {ex.Message}");
                }
            });
        }

        [HideFromIl2Cpp]
        private void PollChatMessages()
        {
            int userId = _webApiUserId;
            // _chatLastId acts as a cursor: the server is asked only for messages after this id.
            long sinceId = _chatLastId;
            Task.Run(() =>
            {
                try
                {
                    var response = WebApiClient.GetChatMessages(userId, sinceId);
                    // Only a successful, non-empty reply moves the cursor. A failure or an
                    // exception leaves it as it was, so the next poll asks for the same range
                    // again.
                    if (response != null && response.Success && response.Messages != null && response.Messages.Count > 0)
                    {
                        // The last message's Id becomes the new cursor, so a batch whose last id
                        // is 57 makes the next request start after 57.
                        _chatLastId = response.Messages[response.Messages.Count - 1].Id;
                        // The whole batch is queued and not applied here, so no Unity objects are
                        // touched from the task.
                        _pendingChatMessages.Enqueue(response.Messages);
                    }
                }
                catch
                {
                }
            });
        }

        [HideFromIl2Cpp]
        private void AddChatMessageToUI(WebApiClient.ChatMessageData m)
        {
            // Without the message container there is nowhere to add a row, so the message is
            // skipped.
            if (_chatMessageContainer == null) return;

            // Remove the empty-state placeholder
            if (_chatMessageContainer.childCount == 1)
            {
                // The placeholder is removed only when it is the single child, which is the case
                // for the first real message; after that the check no longer matches.
                Transform first = _chatMessageContainer.GetChild(0);
                if (first != null && first.name == "EmptyMsg")
                {
                    UnityEngine.Object.Destroy(first.gameObject);
                }
            }

            // Each row is named after its message id.
            GameObject msgObj = new GameObject("Msg_" + m.Id.ToString());
            msgObj.transform.SetParent(_chatMessageContainer, false);
            Text msgText = msgObj.AddComponent<Text>();
            msgText.font = _font;
            msgText.fontSize = 13;
            msgText.supportRichText = true;
            msgText.horizontalOverflow = HorizontalWrapMode.Wrap;
            msgText.verticalOverflow = VerticalWrapMode.Overflow;

            // Only the exact string "game" counts as an in-game message; any other source gets the
            // web tag and color.
            bool isGame = m.Source == "game";
            string sourceTag = isGame ? "<color=#1DE9B6>[G]</color>" : "<color=#00E5FF>[W]</color>";
            string nameColor = isGame ? "#1DE9B6" : "#00E5FF";
            string timePart = "";
            if (_chatSettings != null && _chatSettings.ShowTimestamps)
            {
                try
                {
                    // Appending "Z" makes CreatedAt parse as UTC before it is converted to local
                    // time; a stored 14:05 shows as 16:05 on a UTC+2 clock. If parsing fails, the
                    // timestamp is left out of the row.
                    DateTime local = DateTime.Parse(m.CreatedAt + "Z").ToLocalTime();
                    timePart = $" <color=#546E7A><size=10>{local:HH:mm}</size></color>";
                }
                catch
                {
                }
            }

            // The color, bold and size tags are built here as markup, while the username and
            // message from the server pass through EscapeRichText first.
            msgText.text = $"{sourceTag} <color={nameColor}><b>{EscapeRichText(m.Username)}</b></color>{timePart}: {EscapeRichText(m.Message)}";

            // minHeight of 20 keeps every row at least 20 units tall in the container's layout.
            LayoutElement layout = msgObj.AddComponent<LayoutElement>();
            layout.minHeight = 20f;

            ScrollChatToBottom();
        }

        [HideFromIl2Cpp]
        private void UpdateChatHud(List<WebApiClient.ChatMessageData> newMessages)
        {
            // Does nothing if the card is not built or the batch is null or empty.
            if (_chatHudCard == null || newMessages == null || newMessages.Count == 0) return;

            // Show only the newest message
            WebApiClient.ChatMessageData latest = newMessages[newMessages.Count - 1];
            // Only the newest message in the batch is shown. If its id matches the one already
            // shown, nothing changes and no new slide starts.
            if (latest.Id == _chatHudLastShownId) return;
            _chatHudLastShownId = latest.Id;

            if (_chatHudSourceBadge != null)
            {
                bool isGame = latest.Source == "game";
                _chatHudSourceBadge.text = isGame ? "GAME" : "WEB";
                // Switches both the badge label and its color between the game and web styles,
                // based on the same "game" check used in the list.
                _chatHudSourceBadge.color = isGame ? new Color(0.114f, 0.914f, 0.714f) : new Color(0f, 0.898f, 1f); // #1DE9B6 / #00E5FF
            }
            if (_chatHudUsername != null) _chatHudUsername.text = EscapeRichText(latest.Username);
            if (_chatHudMessage != null) _chatHudMessage.text = EscapeRichText(latest.Message);
            if (_chatHudTimestamp != null)
            {
                try
                {
                    // The same UTC-to-local parse as in the chat list; if it fails, the current
                    // local time is shown instead.
                    DateTime local = DateTime.Parse(latest.CreatedAt + "Z").ToLocalTime();
                    _chatHudTimestamp.text = local.ToString("HH:mm");
                }
                catch
                {
                    _chatHudTimestamp.text = DateTime.Now.ToString("HH:mm");
                }
            }

            // The timer is reset to 3 for every new message, even when the card is already
            // showing.
            _chatHudTimer = 3f;
            // A new slide-in starts from 0 only when the card is not flagged visible and is not
            // already sliding in. If a slide-out is running, it is cancelled and the slide
            // restarts; if the card is visible, only its text changes.
            if (!_chatHudIsVisible && !_chatHudIsAnimatingIn)
            {
                _chatHudIsAnimatingIn = true;
                _chatHudIsAnimatingOut = false;
                _chatHudSlideProgress = 0f;
            }
        }
    }
}

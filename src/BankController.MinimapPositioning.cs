/*
 * Lets the player move and resize the minimap from the keyboard while the phone UI is hidden.
 * StartMinimapPositioning records the current position and scale, closes the phone through Toggle
 * and builds an overlay canvas that shows the key instructions. While the static flag is set, each
 * UpdateMinimapPositioning call runs HandleMinimapPositioningInput, which pushes any change to
 * MinimapManager at once. Enter or Escape calls StopMinimapPositioning, which saves the settings
 * or restores the recorded values, reopens the phone on the minimap settings page and destroys the
 * overlay. The state is static so the static per-frame entry can work without an instance, and the
 * stored controller gives it the instance members it needs.
 */
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;
using UnityEngine.UI;
using DradeNor.Minimap;

namespace DradeNor
{
    /// <summary>
    /// BankController partial class with the minimap positioning mode started from the MINIMAP
    /// SETTINGS page, in the pattern of the chat HUD positioning mode.
    /// </summary>
    public partial class BankController
    {
        /// <summary>
        /// Set by StartMinimapPositioning and cleared first thing in StopMinimapPositioning, so a
        /// second stop in the same frame returns at once.
        /// </summary>
        private static bool _minimapIsPositioning;

        [HideFromIl2Cpp]
        private void StartMinimapPositioning()
        {
            // Nothing to move until the minimap exists; a second start would overwrite the saved
            // originals and create a second overlay.
            if (_minimapIsPositioning || !MinimapManager.IsInitialized) return;
            var settings = MinimapManager.Instance.GetSettings();
            // Without settings there are no values to record for a cancel, so the mode does not
            // start and no flag or overlay is left behind.
            if (settings == null) return;

            _minimapIsPositioning = true;
            _minimapPositioningController = this;

            // Save original values for Escape cancel
            _minimapOrigX = settings.PositionX;
            _minimapOrigY = settings.PositionY;
            _minimapOrigScale = settings.ScaleFactor;

            // Close the phone UI so we can see the minimap
            Toggle();

            GameObject canvasObj = new GameObject("MinimapPositioningCanvas");
            Canvas canvas = canvasObj.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // The high sorting order draws this overlay canvas above the game's other overlay
            // canvases, and DontDestroyOnLoad keeps it through scene loads until
            // StopMinimapPositioning destroys it.
            canvas.sortingOrder = 9999;
            CanvasScaler scaler = canvasObj.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // With a match value of 1 the scaling follows screen height only: at 2560x1440 the
            // factor is 1440/1080, about 1.33, so the 440x150 panel covers about 587x200 pixels.
            scaler.matchWidthOrHeight = 1f;
            GameObject.DontDestroyOnLoad(canvasObj);

            // The field holds the panel, not the canvas, and StopMinimapPositioning reaches the
            // canvas through this panel's parent.
            _minimapPositioningOverlay = new GameObject("Instructions");
            _minimapPositioningOverlay.transform.SetParent(canvasObj.transform, false);

            RectTransform panelRT = _minimapPositioningOverlay.AddComponent<RectTransform>();
            panelRT.anchorMin = new Vector2(0.5f, 1f);
            panelRT.anchorMax = new Vector2(0.5f, 1f);
            panelRT.pivot = new Vector2(0.5f, 1f);
            // Anchor and pivot at the top centre place the panel 40 units below the top edge of
            // the screen.
            panelRT.anchoredPosition = new Vector2(0, -40);
            panelRT.sizeDelta = new Vector2(440, 150);

            Image panelBg = _minimapPositioningOverlay.AddComponent<Image>();
            panelBg.color = new Color(0.02f, 0.02f, 0.08f, 0.95f);

            Outline panelGlow = _minimapPositioningOverlay.AddComponent<Outline>();
            panelGlow.effectColor = new Color(0.4f, 0.73f, 0.42f);
            panelGlow.effectDistance = new Vector2(2, -2);

            GameObject textObj = new GameObject("Text");
            textObj.transform.SetParent(_minimapPositioningOverlay.transform, false);

            RectTransform textRT = textObj.AddComponent<RectTransform>();
            textRT.anchorMin = Vector2.zero;
            textRT.anchorMax = Vector2.one;
            textRT.offsetMin = new Vector2(15, 10);
            // The text fills the panel with a 15-unit inset at the sides and 10 at the top and
            // bottom.
            textRT.offsetMax = new Vector2(-15, -10);

            Text textComp = textObj.AddComponent<Text>();
            textComp.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            textComp.text = "MINIMAP POSITIONING\n\nArrow Keys: Move Minimap\nPage Up / Page Down: Resize\nENTER: Save Position & Size\nESC: Cancel";
            textComp.fontSize = 14;
            textComp.fontStyle = FontStyle.Bold;
            textComp.color = Color.white;
            textComp.alignment = TextAnchor.MiddleCenter;

            DabLogger.Info(DabLogger.LogModule.MINIMAP, "Minimap positioning mode started");
        }

        private static void HandleMinimapPositioningInput()
        {
            if (_minimapPositioningController == null || !MinimapManager.IsInitialized) return;
            var mgr = MinimapManager.Instance;
            var settings = mgr.GetSettings();
            if (settings == null) return;

            // The position is the offset of the minimap's top-right corner from the screen's, so
            // both values stay at or below 0.
            float x = settings.PositionX;
            float y = settings.PositionY;
            // The step is 2 units for each frame a key is held, so speed depends on frame rate: at
            // 60 fps the minimap moves 120 units a second. Up adds to y because y is an offset
            // from the top edge.
            if (Input.GetKey(KeyCode.LeftArrow)) x -= 2f;
            if (Input.GetKey(KeyCode.RightArrow)) x += 2f;
            if (Input.GetKey(KeyCode.UpArrow)) y += 2f;
            if (Input.GetKey(KeyCode.DownArrow)) y -= 2f;

            float scale = settings.ScaleFactor;
            // Scale changes by 0.01 per frame and stays between 0.5 and 2; holding both keys adds
            // and then removes the step.
            if (Input.GetKey(KeyCode.PageUp)) scale = Mathf.Min(scale + 0.01f, 2f);
            if (Input.GetKey(KeyCode.PageDown)) scale = Mathf.Max(scale - 0.01f, 0.5f);

            // The 1920x1080 reference canvas keeps the whole minimap on screen.
            float size = 150f * scale;
            // With scale 1.2 the size is 180, so x stays within -1740 to 0 and y within -900 to 0.
            x = Mathf.Clamp(x, -(1920f - size), 0f);
            y = Mathf.Clamp(y, -(1080f - size), 0f);

            // Applied every frame so the minimap follows the keys live; nothing is saved until
            // Enter is pressed.
            if (scale != settings.ScaleFactor) mgr.SetScaleFactor(scale);
            // Only changed values reach the manager. The clamp can still push a stored value back
            // into range even when no key is held.
            if (x != settings.PositionX || y != settings.PositionY) mgr.SetPosition(x, y);

            // Enter is checked first, so if Enter and Escape arrive in the same frame the save
            // wins and the later stop returns early.
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                StopMinimapPositioning(true);
            }
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                StopMinimapPositioning(false);
            }
        }

        /// <summary>
        /// With save true, the settings now in effect are written for the controller's user. With
        /// save false, the values recorded at start are applied again.
        /// </summary>
        private static void StopMinimapPositioning(bool save)
        {
            if (!_minimapIsPositioning) return;
            _minimapIsPositioning = false;

            var c = _minimapPositioningController;
            if (MinimapManager.IsInitialized)
            {
                var mgr = MinimapManager.Instance;
                if (save)
                {
                    // The user key comes from the controller that started the mode.
                    if (c != null) mgr.GetSettings()?.Save(c._currentUser);
                    DabLogger.Info(DabLogger.LogModule.MINIMAP, "Minimap position & size saved");
                }
                else
                {
                    mgr.SetPosition(_minimapOrigX, _minimapOrigY);
                    mgr.SetScaleFactor(_minimapOrigScale);
                }
            }

            if (c != null)
            {
                // Reopen the phone UI on the page positioning was started from
                c.Toggle();
                // Showing the dim and the settings page brings the phone back to the page the mode
                // was started from.
                if (c._modalDim != null) c._modalDim.SetActive(true);
                if (c._minimapSettingsPage != null) c._minimapSettingsPage.SetActive(true);
            }

            if (_minimapPositioningOverlay != null)
            {
                // When the panel still sits under the canvas built at start, the whole canvas is
                // destroyed and the panel and text go with it. Otherwise only the panel is
                // destroyed.
                GameObject parentCanvas = _minimapPositioningOverlay.transform.parent?.gameObject;
                if (parentCanvas != null && parentCanvas.name == "MinimapPositioningCanvas")
                {
                    UnityEngine.Object.Destroy(parentCanvas);
                }
                else
                {
                    UnityEngine.Object.Destroy(_minimapPositioningOverlay);
                }
                _minimapPositioningOverlay = null;
            }

            // Cleared last, because the save and the reopen above both need the controller.
            _minimapPositioningController = null;
        }

        /// <summary>
        /// Does nothing unless the positioning mode is active, so it can be called every frame.
        /// </summary>
        public static void UpdateMinimapPositioning()
        {
            if (_minimapIsPositioning)
            {
                HandleMinimapPositioningInput();
            }
        }
    }
}

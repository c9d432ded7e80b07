/*
 * Builds and runs the minimap settings page of the bank app. The page is a scrollable column of
 * toggle rows, and each row's listener pushes its change straight to MinimapManager so the map
 * updates while the player edits. Opening the page copies the manager's settings into the toggles
 * and into snapshot fields. Closing replays that snapshot to undo unsaved edits, while saving
 * writes the manager's settings under the current user. The page must be built before any handler
 * runs, because every handler dereferences its fields. The security camera and projector entries
 * hand off to SecurityCameraUI, ProjectorStore, ProjectorUI and ProjectorManager.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Il2CppInterop.Runtime.Attributes;
using DradeNor.Minimap;
using DradeNor.Services.SecurityCameras;

namespace DradeNor
{
    /// <summary>
    /// BankController partial class containing the minimap settings page, the security camera page and the projector entry.
    /// </summary>
    public partial class BankController
    {
        /// <summary>
        /// HideFromIl2Cpp keeps this method out of the members exposed to the IL2CPP runtime, so
        /// only managed code calls it; the same holds for every method here. Rows are laid out by
        /// hand: a running y offset moves down from the content's top edge, and the content height
        /// is set from the final offset.
        /// </summary>
        [HideFromIl2Cpp]
        private void BuildMinimapSettingsPage(Transform parent)
        {
            // The anchors span 70% of the parent's width and 84% of its height, centred, with no
            // pixel offsets, so the page scales with the parent.
            _minimapSettingsPage = CreateBox(parent, new Vector2(0.15f, 0.08f), new Vector2(0.85f, 0.92f));
            _minimapSettingsPage.name = "MinimapSettingsPage";
            var pageImg = _minimapSettingsPage.GetComponent<Image>();
            // The colour is applied only when CreateBox produced an Image.
            if (pageImg != null) pageImg.color = BankTheme.PanelBg;

            var title = CreateText(_minimapSettingsPage.transform, "MINIMAP SETTINGS", 24, FontStyle.Bold, TextAnchor.UpperCenter, new Color(0.4f, 0.73f, 0.42f));
            title.rectTransform.anchorMin = new Vector2(0, 1);
            title.rectTransform.anchorMax = new Vector2(1, 1);
            title.rectTransform.pivot = new Vector2(0.5f, 1);
            title.rectTransform.sizeDelta = new Vector2(0, 50);
            // The title is anchored to the top edge and stretched horizontally with a top pivot,
            // so it sits 10 px below the top in a 50 px band; the subtitle below uses the same
            // scheme at -42.
            title.rectTransform.anchoredPosition = new Vector2(0, -10);

            var subtitle = CreateText(_minimapSettingsPage.transform, "Configure the corner minimap display", 12, FontStyle.Italic, TextAnchor.UpperCenter, new Color(0.6f, 0.6f, 0.6f));
            subtitle.rectTransform.anchorMin = new Vector2(0, 1);
            subtitle.rectTransform.anchorMax = new Vector2(1, 1);
            subtitle.rectTransform.pivot = new Vector2(0.5f, 1);
            subtitle.rectTransform.sizeDelta = new Vector2(0, 25);
            subtitle.rectTransform.anchoredPosition = new Vector2(0, -42);

            // The close button runs OnMinimapSettingsClose, which reverts unsaved changes; it is
            // not a plain hide.
            var closeBtn = UiBuilders.CreateButtonTopRight(_minimapSettingsPage.transform, "✕", 40, 40, new Vector2(-10, -10), OnMinimapSettingsClose, _font);
            var closeImg = closeBtn.GetComponent<Image>();
            if (closeImg != null) closeImg.color = new Color(0.8f, 0.2f, 0.2f);

            // ScrollRect container
            var scrollContainer = new GameObject("MinimapScrollView");
            scrollContainer.transform.SetParent(_minimapSettingsPage.transform, false);
            var scrollContainerRect = scrollContainer.AddComponent<RectTransform>();
            // The scroll area fills 3%–97% of the width and 12%–88% of the height, leaving the
            // bottom 12% free for the save button that sits outside the scroll view.
            scrollContainerRect.anchorMin = new Vector2(0.03f, 0.12f);
            scrollContainerRect.anchorMax = new Vector2(0.97f, 0.88f);
            scrollContainerRect.offsetMin = Vector2.zero;
            scrollContainerRect.offsetMax = Vector2.zero;

            var scrollRect = scrollContainer.AddComponent<ScrollRect>();
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            // Clamped movement stops the content from being dragged past its ends, and a
            // sensitivity of 40 sets how far one mouse-wheel step moves it.
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.scrollSensitivity = 40;

            var viewport = new GameObject("Viewport");
            viewport.transform.SetParent(scrollContainer.transform, false);
            var viewportRect = viewport.AddComponent<RectTransform>();
            viewportRect.anchorMin = Vector2.zero;
            viewportRect.anchorMax = Vector2.one;
            viewportRect.offsetMin = Vector2.zero;
            viewportRect.offsetMax = Vector2.zero;
            // Mask clips the content to the viewport using the Image added next as its shape, and
            // showMaskGraphic = false keeps that Image from being drawn.
            viewport.AddComponent<Mask>().showMaskGraphic = false;
            // The near-transparent Image also covers the whole viewport as a raycast target, so
            // wheel and drag input over gaps between rows still reaches the ScrollRect.
            viewport.AddComponent<Image>().color = new Color(1, 1, 1, 0.01f);

            var content = new GameObject("Content");
            content.transform.SetParent(viewport.transform, false);
            var contentRect = content.AddComponent<RectTransform>();
            contentRect.anchorMin = new Vector2(0, 1);
            contentRect.anchorMax = new Vector2(1, 1);
            contentRect.pivot = new Vector2(0.5f, 1);
            // 700 is only a starting height; the real height is set once every row has been
            // placed.
            contentRect.sizeDelta = new Vector2(0, 700);

            scrollRect.viewport = viewportRect;
            scrollRect.content = contentRect;

            // y is a negative offset from the content's top edge. Each helper places its row at y
            // and then lowers it, so call order decides the vertical order.
            float y = -5f;
            float rowHeight = 50f;
            float sectionSpacing = 15f;

            // Toggles
            CreateMinimapSectionHeader(content.transform, "DISPLAY", ref y);
            _minimapEnabledToggle = CreateMinimapToggle(content.transform, "Enable Minimap", "Show or hide the corner minimap", "<color=#66BB6A>M</color>", ref y, rowHeight);
            // The explicit Action<bool> cast gives the anonymous method a concrete delegate type
            // that can be converted to the listener type AddListener expects. The listener is
            // attached after CreateMinimapToggle has set isOn = true, so building the row does not
            // call the manager.
            _minimapEnabledToggle.onValueChanged.AddListener((Action<bool>)delegate(bool val)
            {
                // While the manager is not initialized, a toggle change only moves the UI and is
                // dropped; later rows use the same guard.
                if (MinimapManager.IsInitialized)
                    MinimapManager.Instance.SetEnabled(val);
            });

            _minimapShowTimeToggle = CreateMinimapToggle(content.transform, "Show Game Time", "Display current day and time below map", "<color=#5BA4CF>T</color>", ref y, rowHeight);
            _minimapShowTimeToggle.onValueChanged.AddListener((Action<bool>)delegate(bool val) { if (MinimapManager.IsInitialized) MinimapManager.Instance.SetShowGameTime(val); });

            _minimapSquareShapeToggle = CreateMinimapToggle(content.transform, "Square Shape", "Use square shape instead of circle", "<color=#9B72CF>[ ]</color>", ref y, rowHeight);
            _minimapSquareShapeToggle.onValueChanged.AddListener((Action<bool>)delegate(bool val) { if (MinimapManager.IsInitialized) MinimapManager.Instance.SetSquareShape(val); });

            _minimapShowCompassToggle = CreateMinimapToggle(content.transform, "Show Compass", "Display compass rose on the minimap", "<color=#FF6B6B>C</color>", ref y, rowHeight);
            _minimapShowCompassToggle.onValueChanged.AddListener((Action<bool>)delegate(bool val) { if (MinimapManager.IsInitialized) MinimapManager.Instance.SetShowCompass(val); });

            _minimapShowGpsToggle = CreateMinimapToggle(content.transform, "Show GPS", "Show distance and direction to nearest contract", "<color=#4ECDC4>G</color>", ref y, rowHeight);
            _minimapShowGpsToggle.onValueChanged.AddListener((Action<bool>)delegate(bool val) { if (MinimapManager.IsInitialized) MinimapManager.Instance.SetShowGps(val); });

            _minimapDayNightToggle = CreateMinimapToggle(content.transform, "Day/Night Tint", "Tint map based on time of day", "<color=#FFA726>☀</color>", ref y, rowHeight);
            _minimapDayNightToggle.onValueChanged.AddListener((Action<bool>)delegate(bool val) { if (MinimapManager.IsInitialized) MinimapManager.Instance.SetDayNightTint(val); });

            _minimapSpeedometerToggle = CreateMinimapToggle(content.transform, "Speedometer", "Show vehicle speed when driving", "<color=#FF6B6B>⚡</color>", ref y, rowHeight);
            _minimapSpeedometerToggle.onValueChanged.AddListener((Action<bool>)delegate(bool val) { if (MinimapManager.IsInitialized) MinimapManager.Instance.SetShowSpeedometer(val); });

            // Adds a 15 px gap before the next section header.
            y -= sectionSpacing;
            CreateMinimapSectionHeader(content.transform, "TRACKING", ref y);
            _minimapTrackContractsToggle = CreateMinimapToggle(content.transform, "Track Contracts", "Show active contract markers on map", "<color=#FF6B6B>!</color>", ref y, rowHeight);
            _minimapTrackContractsToggle.onValueChanged.AddListener((Action<bool>)delegate(bool val) { if (MinimapManager.IsInitialized) MinimapManager.Instance.SetTrackContracts(val); });

            _minimapTrackPropertiesToggle = CreateMinimapToggle(content.transform, "Track Properties", "Show owned property markers on map", "<color=#4ECDC4>H</color>", ref y, rowHeight);
            _minimapTrackPropertiesToggle.onValueChanged.AddListener((Action<bool>)delegate(bool val) { if (MinimapManager.IsInitialized) MinimapManager.Instance.SetTrackProperties(val); });

            _minimapTrackVehiclesToggle = CreateMinimapToggle(content.transform, "Track Vehicles", "Show owned vehicle markers on map", "<color=#FFD93D>V</color>", ref y, rowHeight);
            _minimapTrackVehiclesToggle.onValueChanged.AddListener((Action<bool>)delegate(bool val) { if (MinimapManager.IsInitialized) MinimapManager.Instance.SetTrackVehicles(val); });

            _minimapTrackDealersToggle = CreateMinimapToggle(content.transform, "Track Dealers", "Show dealer locations with cash level indicators", "<color=#66BB6A>$</color>", ref y, rowHeight);
            _minimapTrackDealersToggle.onValueChanged.AddListener((Action<bool>)delegate(bool val) { if (MinimapManager.IsInitialized) MinimapManager.Instance.SetTrackDealers(val); });

            y -= sectionSpacing;
            CreateMinimapSectionHeader(content.transform, "POSITION & SIZE", ref y);

            var positionButtonContainer = new GameObject("PositionButtonContainer");
            positionButtonContainer.transform.SetParent(content.transform, false);
            var posRect = positionButtonContainer.AddComponent<RectTransform>();
            posRect.anchorMin = new Vector2(0, 1);
            posRect.anchorMax = new Vector2(1, 1);
            posRect.pivot = new Vector2(0.5f, 1);
            posRect.anchoredPosition = new Vector2(0, y);
            // A sizeDelta x of -20 on a horizontally stretched rect with a centred pivot makes the
            // box 20 px narrower than the content, leaving 10 px on each side. Its 110 px height
            // holds the button at the top and the hint text in the lower 45%.
            posRect.sizeDelta = new Vector2(-20, 110);
            positionButtonContainer.AddComponent<Image>().color = new Color(0.18f, 0.18f, 0.22f, 1f);

            // StartMinimapPositioning runs on click. The anchors set below move the button to the
            // box's top centre, 10 px down.
            var positionBtn = UiBuilders.CreateButton(positionButtonContainer.transform, "POSITION MINIMAP", 0, 220, 38, StartMinimapPositioning, _font);
            var posBtnRect = positionBtn.GetComponent<RectTransform>();
            posBtnRect.anchorMin = new Vector2(0.5f, 1);
            posBtnRect.anchorMax = new Vector2(0.5f, 1);
            posBtnRect.pivot = new Vector2(0.5f, 1);
            posBtnRect.anchoredPosition = new Vector2(0, -10);
            var posBtnImg = positionBtn.GetComponent<Image>();
            if (posBtnImg != null) posBtnImg.color = new Color(0.4f, 0.73f, 0.42f, 1f);

            var posHintTxt = CreateText(positionButtonContainer.transform, "Arrow Keys: Move  •  Page Up/Down: Resize\nEnter: Save  •  Esc: Cancel", 11, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.6f, 0.6f, 0.6f));
            posHintTxt.rectTransform.anchorMin = new Vector2(0.05f, 0);
            posHintTxt.rectTransform.anchorMax = new Vector2(0.95f, 0.45f);
            posHintTxt.rectTransform.offsetMin = Vector2.zero;
            posHintTxt.rectTransform.offsetMax = Vector2.zero;

            // Moves y past the 110 px position box plus a 5 px gap.
            y -= 115f;
            // Worked trace: y starts at -5. The DISPLAY header brings it to -35 and seven 50 px
            // toggles to -385. The gap gives -400, the TRACKING header -430, four toggles -630.
            // The next gap gives -645 and the POSITION header -675, where the box is placed. This
            // line subtracts 115 to reach -790, so the content becomes 790 + 20 = 810 px tall,
            // which sets how far the ScrollRect can scroll.
            contentRect.sizeDelta = new Vector2(0, Mathf.Abs(y) + 20);

            // The save button is parented to the page, not to the scroll content, so it stays
            // fixed 12 px above the bottom edge whatever the scroll position.
            var saveBtn = UiBuilders.CreateButton(_minimapSettingsPage.transform, "SAVE SETTINGS", 0, 260, 45, OnMinimapSettingsSave, _font);
            var saveBtnRect = saveBtn.GetComponent<RectTransform>();
            saveBtnRect.anchorMin = new Vector2(0.5f, 0);
            saveBtnRect.anchorMax = new Vector2(0.5f, 0);
            saveBtnRect.pivot = new Vector2(0.5f, 0);
            saveBtnRect.anchoredPosition = new Vector2(0, 12);

            // The page is built hidden; OnMinimapSettingsClicked shows it.
            _minimapSettingsPage.SetActive(false);
        }

        /// <summary>
        /// Adds a 28 px header strip at yPos, 20 px narrower than the parent. yPos then moves down
        /// 30 px, so a 2 px gap is left under the header.
        /// </summary>
        [HideFromIl2Cpp]
        private void CreateMinimapSectionHeader(Transform parent, string text, ref float yPos)
        {
            var headerContainer = new GameObject(text + "Header");
            headerContainer.transform.SetParent(parent, false);
            var rect = headerContainer.AddComponent<RectTransform>();
            rect.anchorMin = new Vector2(0, 1);
            rect.anchorMax = new Vector2(1, 1);
            rect.pivot = new Vector2(0.5f, 1);
            rect.anchoredPosition = new Vector2(0, yPos);
            rect.sizeDelta = new Vector2(-20, 28);

            var headerTxt = CreateText(headerContainer.transform, text, 12, FontStyle.Bold, TextAnchor.MiddleLeft, new Color(0.4f, 0.73f, 0.42f, 0.8f));
            headerTxt.rectTransform.anchorMin = Vector2.zero;
            headerTxt.rectTransform.anchorMax = Vector2.one;
            // The left offset of 10 px indents the header text inside its strip.
            headerTxt.rectTransform.offsetMin = new Vector2(10, 0);
            headerTxt.rectTransform.offsetMax = Vector2.zero;

            yPos -= 30f;
        }

        /// <summary>
        /// Builds one settings row at yPos and returns its Toggle so the caller can attach the
        /// listener. The row is drawn height - 5 px tall but yPos moves down by the full height, so
        /// 50 px rows leave 5 px gaps. The horizontal split is icon 0–12%, text 14–75% with the
        /// title in the top half and the description in the bottom half, and the toggle 78–98%.
        /// </summary>
        [HideFromIl2Cpp]
        private Toggle CreateMinimapToggle(Transform parent, string title, string description, string icon, ref float yPos, float height)
        {
            var row = new GameObject(title + "Container");
            row.transform.SetParent(parent, false);
            var rect = row.AddComponent<RectTransform>();
            rect.anchorMin = new Vector2(0, 1);
            rect.anchorMax = new Vector2(1, 1);
            rect.pivot = new Vector2(0.5f, 1);
            rect.anchoredPosition = new Vector2(0, yPos);
            rect.sizeDelta = new Vector2(-20, height - 5);

            var rowImg = row.AddComponent<Image>();
            rowImg.color = new Color(0.18f, 0.18f, 0.22f, 1f);

            // Icon
            var iconTxt = CreateText(row.transform, icon, 22, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            iconTxt.rectTransform.anchorMin = new Vector2(0, 0);
            iconTxt.rectTransform.anchorMax = new Vector2(0.12f, 1);
            iconTxt.rectTransform.offsetMin = Vector2.zero;
            iconTxt.rectTransform.offsetMax = Vector2.zero;
            // Rich text is switched on so the colour markup in the icon strings is rendered rather
            // than shown as text.
            iconTxt.supportRichText = true;

            // Title
            var titleTxt = CreateText(row.transform, title, 15, FontStyle.Bold, TextAnchor.MiddleLeft, new Color(1f, 1f, 1f));
            titleTxt.rectTransform.anchorMin = new Vector2(0.14f, 0.5f);
            titleTxt.rectTransform.anchorMax = new Vector2(0.75f, 1);
            titleTxt.rectTransform.offsetMin = Vector2.zero;
            titleTxt.rectTransform.offsetMax = Vector2.zero;

            // Description
            var descTxt = CreateText(row.transform, description, 11, FontStyle.Normal, TextAnchor.MiddleLeft, new Color(0.6f, 0.6f, 0.6f));
            descTxt.rectTransform.anchorMin = new Vector2(0.14f, 0);
            descTxt.rectTransform.anchorMax = new Vector2(0.75f, 0.5f);
            descTxt.rectTransform.offsetMin = Vector2.zero;
            descTxt.rectTransform.offsetMax = Vector2.zero;

            // Toggle
            var toggle = CreateToggle(row.transform, "", new Vector2(0.78f, 0.15f), new Vector2(0.98f, 0.85f));
            // Every toggle starts on. Real values are filled in each time the page opens, provided
            // the manager has settings.
            toggle.isOn = true;

            yPos -= height;
            return toggle;
        }

        [HideFromIl2Cpp]
        private void OnMinimapSettingsClicked()
        {
            // Syncs the toggles from the manager's current settings, records the same values as
            // the revert snapshot, then shows the page.
            UpdateUrl("/settings/minimap");

            if (MinimapManager.IsInitialized)
            {
                var s = MinimapManager.Instance.GetSettings();
                if (s != null)
                {
                    // Setting isOn fires onValueChanged only when the value actually changes. The
                    // listener then sends the manager the value it already holds, so syncing does
                    // not alter the map.
                    _minimapEnabledToggle.isOn = s.Enabled;
                    _minimapShowTimeToggle.isOn = s.ShowGameTime;
                    _minimapSquareShapeToggle.isOn = s.SquareShape;
                    _minimapShowCompassToggle.isOn = s.ShowCompass;
                    _minimapShowGpsToggle.isOn = s.ShowGps;
                    _minimapDayNightToggle.isOn = s.EnableDayNightTint;
                    _minimapSpeedometerToggle.isOn = s.ShowSpeedometer;
                    _minimapTrackContractsToggle.isOn = s.TrackContracts;
                    _minimapTrackPropertiesToggle.isOn = s.TrackProperties;
                    _minimapTrackVehiclesToggle.isOn = s.TrackVehicles;
                    _minimapTrackDealersToggle.isOn = s.TrackDealers;

                    // Capture snapshot for revert on back
                    _minimapSnapEnabled = s.Enabled;
                    _minimapSnapShowTime = s.ShowGameTime;
                    _minimapSnapSquare = s.SquareShape;
                    _minimapSnapShowCompass = s.ShowCompass;
                    _minimapSnapShowGps = s.ShowGps;
                    _minimapSnapDayNight = s.EnableDayNightTint;
                    _minimapSnapSpeedometer = s.ShowSpeedometer;
                    _minimapSnapTrackContracts = s.TrackContracts;
                    _minimapSnapTrackProperties = s.TrackProperties;
                    _minimapSnapTrackVehicles = s.TrackVehicles;
                    _minimapSnapTrackDealers = s.TrackDealers;
                }
            }

            _minimapSettingsPage.SetActive(true);
        }

        [HideFromIl2Cpp]
        private void OnMinimapSettingsClose()
        {
            // Revert unsaved toggle changes
            if (MinimapManager.IsInitialized)
            {
                // Replays all eleven snapshot values, changed or not, which undoes the live edits
                // the toggle listeners made. The toggles themselves are not reset here; they are
                // resynced the next time the page opens.
                var mgr = MinimapManager.Instance;
                mgr.SetEnabled(_minimapSnapEnabled);
                mgr.SetShowGameTime(_minimapSnapShowTime);
                mgr.SetSquareShape(_minimapSnapSquare);
                mgr.SetShowCompass(_minimapSnapShowCompass);
                mgr.SetShowGps(_minimapSnapShowGps);
                mgr.SetDayNightTint(_minimapSnapDayNight);
                mgr.SetShowSpeedometer(_minimapSnapSpeedometer);
                mgr.SetTrackContracts(_minimapSnapTrackContracts);
                mgr.SetTrackProperties(_minimapSnapTrackProperties);
                mgr.SetTrackVehicles(_minimapSnapTrackVehicles);
                mgr.SetTrackDealers(_minimapSnapTrackDealers);
            }
            _minimapSettingsPage.SetActive(false);
            // Leaving the page brings back the bank settings modal and its URL; the save path ends
            // the same way.
            _bankSettingsModal.SetActive(true);
            UpdateUrl("/settings");
        }

        [HideFromIl2Cpp]
        private void OnMinimapSettingsSave()
        {
            // With no manager or no signed-in user, the page returns to settings without saving.
            // Unlike close, this does not revert, so any live toggle changes stay applied to the
            // manager.
            if (!MinimapManager.IsInitialized || string.IsNullOrEmpty(_currentUser))
            {
                _minimapSettingsPage.SetActive(false);
                _bankSettingsModal.SetActive(true);
                UpdateUrl("/settings");
                return;
            }

            // The listeners have already pushed every toggle to the manager, so saving the
            // manager's settings object saves the toggle state. The ?. skips Save when GetSettings
            // returns null.
            var settings = MinimapManager.Instance.GetSettings();
            settings?.Save(_currentUser);
            DabLogger.Info(DabLogger.LogModule.MINIMAP, $"Minimap settings saved for {_currentUser}");

            _minimapSettingsPage.SetActive(false);
            _bankSettingsModal.SetActive(true);
            UpdateUrl("/settings");
        }

        [HideFromIl2Cpp]
        private void BuildSecurityCamerasPage(Transform parent)
        {
            // SecurityCameraUI builds its page with the same CreateBox and CreateText helpers as
            // this page. The lambda adapts the CreateText call to the Func signature it expects.
            // The first callback reopens the bank settings modal at "/settings", and the second
            // closes the app.
            SecurityCameraUI.Build(parent, _font,
                CreateBox,    // Func<Transform, Vector2, Vector2, GameObject>
                (p, t, size, style, anchor, color) => CreateText(p, t, size, style, anchor, color),   // Func<Transform, string, int, FontStyle, TextAnchor, Color, Text>
                () => { _bankSettingsModal.SetActive(true); UpdateUrl("/settings"); },
                () => Close(),
                this);
        }

        [HideFromIl2Cpp]
        private void OnSecurityCamerasClicked()
        {
            // The URL is updated before SecurityCameraUI.Show is called.
            UpdateUrl("/settings/security-cameras");
            SecurityCameraUI.Show();
        }

        [HideFromIl2Cpp]
        private void OnProjectorClicked()
        {
            // Whether a projector is owned decides between opening the projector UI and starting
            // placement of a new one.
            if (ProjectorStore.HasProjector)
            {
                // Projector already owned - open the projector UI
                UpdateUrl("/settings/projector");
                ProjectorUI.Show();
            }
            else
            {
                // No projector - close app and enter placement mode
                Close();
                // Because of ?., if no ProjectorManager instance exists the app still closes but
                // placement mode is not entered.
                ProjectorManager.Instance?.EnterPlacementMode();
            }
        }
    }
}

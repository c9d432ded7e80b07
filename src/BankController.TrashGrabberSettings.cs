/*
 * Builds the trash grabber settings page inside the bank UI and moves values between its controls
 * and the shared `TrashGrabberSettings.Current` object. `BuildTrashGrabberSettingsPage` creates
 * the page once and leaves it hidden: it holds seven toggles, a 1–25 radius slider, a row of
 * colour preset buttons, and sell and save buttons, and it also builds the sell modal.
 * `OnTrashGrabberSettingsClicked` loads the current settings into those controls, records a
 * snapshot of every value and shows the page. Save copies the control state back into the
 * settings, applies the circle colour and persists it for `_currentUser`, while Close writes the
 * snapshot back instead. The build must run before the other methods, because they use the control
 * fields without null checks.
 */
using System;
using MelonLoader;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TrashGrabberModule = DradeNor.TrashGrabber;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        /// <summary>
        /// Builds the whole page under `parent` and stores the controls that the load and save
        /// methods read later in fields. Rows are stacked down a scrollable content area using a
        /// running y cursor.
        /// </summary>
        [HideFromIl2Cpp]
        private void BuildTrashGrabberSettingsPage(Transform parent)
        {
            // Anchors 0.15–0.85 and 0.08–0.92 make the page a centred box covering 70% of the
            // parent's width and 84% of its height.
            _trashGrabberSettingsPage = CreateBox(parent, new Vector2(0.15f, 0.08f), new Vector2(0.85f, 0.92f));
            _trashGrabberSettingsPage.name = "TrashGrabberSettingsPage";
            var pageBg = _trashGrabberSettingsPage.GetComponent<Image>();
            if (pageBg != null) pageBg.color = BankTheme.PanelBg;

            // Header
            var titleText = CreateText(_trashGrabberSettingsPage.transform, "TRASH GRABBER SETTINGS", 24, FontStyle.Bold, TextAnchor.UpperCenter, new Color(0.48f, 0.78f, 0.49f));
            // Stretches across the top edge with a top pivot, so the 50-pixel-high title hangs 10
            // pixels below the page's top.
            titleText.rectTransform.anchorMin = new Vector2(0f, 1f);
            titleText.rectTransform.anchorMax = new Vector2(1f, 1f);
            titleText.rectTransform.pivot     = new Vector2(0.5f, 1f);
            titleText.rectTransform.sizeDelta = new Vector2(0f, 50f);
            titleText.rectTransform.anchoredPosition = new Vector2(0f, -10f);

            // Subheader
            var subText = CreateText(_trashGrabberSettingsPage.transform, "Configure area trash pickup", 12, FontStyle.Italic, TextAnchor.UpperCenter, new Color(0.6f, 0.6f, 0.6f));
            // Uses the same top-stretch layout as the title, placed 42 pixels down with a height
            // of 25.
            subText.rectTransform.anchorMin = new Vector2(0f, 1f);
            subText.rectTransform.anchorMax = new Vector2(1f, 1f);
            subText.rectTransform.pivot     = new Vector2(0.5f, 1f);
            subText.rectTransform.sizeDelta = new Vector2(0f, 25f);
            subText.rectTransform.anchoredPosition = new Vector2(0f, -42f);

            // Close button
            var closeBtn = UiBuilders.CreateButtonTopRight(
                _trashGrabberSettingsPage.transform, "✕", 40, 40,
                new Vector2(-10f, -10f),
                () => OnTrashGrabberSettingsClose(), _font);
            // Tints the close button red. Clicking it runs `OnTrashGrabberSettingsClose`, which
            // discards edits by restoring the snapshot.
            var closeImg = closeBtn.GetComponent<Image>();
            if (closeImg != null) closeImg.color = new Color(0.8f, 0.2f, 0.2f);

            // Scroll view
            var scrollGo = new GameObject("TrashGrabberScrollView");
            // Passing `false` to `SetParent` keeps local layout values, so the anchors set next
            // are relative to the page.
            scrollGo.transform.SetParent(_trashGrabberSettingsPage.transform, false);
            var scrollRect = scrollGo.AddComponent<RectTransform>();
            // The scroll area spans 3%–97% across and 20%–88% up. This leaves the bottom fifth for
            // the sell and save buttons, which sit outside the scroll area, and the top for the
            // headers.
            scrollRect.anchorMin = new Vector2(0.03f, 0.2f);
            scrollRect.anchorMax = new Vector2(0.97f, 0.88f);
            scrollRect.offsetMin = Vector2.zero;
            scrollRect.offsetMax = Vector2.zero;
            // Scrolls vertically only. The Clamped movement type stops the content from being
            // dragged past its ends.
            var sr = scrollGo.AddComponent<ScrollRect>();
            sr.horizontal = false;
            sr.vertical = true;
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.scrollSensitivity = 40f;

            // The viewport fills the scroll view, and its Mask clips the rows to that rectangle.
            var viewportGo = new GameObject("Viewport");
            viewportGo.transform.SetParent(scrollGo.transform, false);
            var viewportRt = viewportGo.AddComponent<RectTransform>();
            viewportRt.anchorMin = Vector2.zero;
            viewportRt.anchorMax = Vector2.one;
            viewportRt.offsetMin = Vector2.zero;
            viewportRt.offsetMax = Vector2.zero;
            var mask = viewportGo.AddComponent<Mask>();
            mask.showMaskGraphic = false;
            // The Mask needs a Graphic to define the clip shape. This nearly transparent image
            // provides one, and `showMaskGraphic = false` keeps it from being drawn.
            var maskImg = viewportGo.AddComponent<Image>();
            maskImg.color = new Color(1f, 1f, 1f, 0.01f);

            // Content is anchored across the top with a top pivot, so rows placed at negative y
            // values run downward from the top. The 500 height is a placeholder that is replaced
            // once all rows are built.
            var contentGo = new GameObject("Content");
            contentGo.transform.SetParent(viewportGo.transform, false);
            var contentRt = contentGo.AddComponent<RectTransform>();
            contentRt.anchorMin = new Vector2(0f, 1f);
            contentRt.anchorMax = new Vector2(1f, 1f);
            contentRt.pivot     = new Vector2(0.5f, 1f);
            contentRt.sizeDelta = new Vector2(0f, 500f);

            // Links the viewport and content so the ScrollRect knows what to move and what clips
            // it.
            sr.viewport = viewportRt;
            sr.content  = contentRt;

            // Scroll content layout
            float cy = -5f;
            // `cy` is the downward (negative) y position of the next row. The section-header and
            // toggle helpers take it by `ref` and move it past whatever they add. `rowH` is the
            // height given to each toggle row.
            float rowH = 50f;
            float sectionGap = 15f;

            // ── General Toggles ──
            CreateMinimapSectionHeader(contentGo.transform, "GENERAL", ref cy);
            // The toggles are kept in fields so the load method can set them from the settings and
            // the save method can read them back.
            _trashGrabberEnabledToggle = CreateMinimapToggle(
                contentGo.transform, "Enable Trash Grabber",
                "Pick up all nearby trash in an area when using the trash grabber",
                "<color=#7BC67E>♻</color>", ref cy, rowH);
            _trashGrabberOverfillToggle = CreateMinimapToggle(
                contentGo.transform, "Allow Overfilling",
                "Pick up trash past the 100% bin capacity limit",
                "<color=#FFD93D>!</color>", ref cy, rowH);
            _trashGrabberShowValueToggle = CreateMinimapToggle(
                contentGo.transform, "Show Trash Value",
                "Display the total $ value of collected trash in the inventory UI",
                "<color=#85BB65>$</color>", ref cy, rowH);
            // Adds a 15-pixel gap before the next section.
            cy -= sectionGap;

            // ── Automation Toggles ──
            CreateMinimapSectionHeader(contentGo.transform, "AUTOMATION", ref cy);
            _trashGrabberAutoPickupToggle = CreateMinimapToggle(
                contentGo.transform, "Auto-Pickup on Walk",
                "Automatically pick up nearby trash while walking with the grabber equipped",
                "<color=#5DADE2>➤</color>", ref cy, rowH);
            _trashGrabberAutoBagToggle = CreateMinimapToggle(
                contentGo.transform, "Auto-Bag into Containers",
                "Automatically dump grabber contents into nearby trash containers",
                "<color=#AF7AC5>⚑</color>", ref cy, rowH);
            _trashGrabberQuickDumpToggle = CreateMinimapToggle(
                contentGo.transform, "Quick-Dump All",
                "Eject all trash at once instead of one at a time when holding drop",
                "<color=#F39C12>⚡</color>", ref cy, rowH);
            _trashGrabberMuteSoundToggle = CreateMinimapToggle(
                contentGo.transform, "Mute Drop Sound",
                "Silence the trash drop sound effect while using the grabber",
                "<color=#BDC3C7>♫</color>", ref cy, rowH);
            cy -= sectionGap;

            // ── Pickup Radius Slider ──
            CreateMinimapSectionHeader(contentGo.transform, "PICKUP RADIUS", ref cy);

            // Places the radius row at the current cursor position. A `sizeDelta` width of -20
            // with a centred pivot makes it 10 pixels narrower on each side than the content. The
            // row is 65 pixels tall.
            var radiusRow = new GameObject("RadiusSliderContainer");
            radiusRow.transform.SetParent(contentGo.transform, false);
            var radiusRt = radiusRow.AddComponent<RectTransform>();
            radiusRt.anchorMin = new Vector2(0f, 1f);
            radiusRt.anchorMax = new Vector2(1f, 1f);
            radiusRt.pivot     = new Vector2(0.5f, 1f);
            radiusRt.anchoredPosition = new Vector2(0f, cy);
            radiusRt.sizeDelta = new Vector2(-20f, 65f);
            var radiusBg = radiusRow.AddComponent<Image>();
            radiusBg.color = new Color(0.18f, 0.18f, 0.22f, 1f);

            var radiusLabel = CreateText(radiusRow.transform, "Drag to adjust pickup radius (1 - 25)",
                11, FontStyle.Normal, TextAnchor.MiddleLeft, new Color(0.6f, 0.6f, 0.6f));
            radiusLabel.rectTransform.anchorMin = new Vector2(0.04f, 0.6f);
            radiusLabel.rectTransform.anchorMax = new Vector2(0.7f, 1f);
            radiusLabel.rectTransform.offsetMin = Vector2.zero;
            radiusLabel.rectTransform.offsetMax = Vector2.zero;

            // Starts at "1" to match the slider's initial value. The slider's value-change
            // listener keeps it up to date afterward.
            _trashGrabberRadiusValueLabel = CreateText(radiusRow.transform, "1",
                18, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(1f, 0.72f, 0.36f));
            _trashGrabberRadiusValueLabel.rectTransform.anchorMin = new Vector2(0.85f, 0.6f);
            _trashGrabberRadiusValueLabel.rectTransform.anchorMax = new Vector2(0.98f, 1f);
            _trashGrabberRadiusValueLabel.rectTransform.offsetMin = Vector2.zero;
            _trashGrabberRadiusValueLabel.rectTransform.offsetMax = Vector2.zero;

            // Slider control
            var sliderGo = new GameObject("RadiusSlider");
            // The slider fills the lower half of the row, from 4% to 82% across, leaving the right
            // side for the value label.
            sliderGo.transform.SetParent(radiusRow.transform, false);
            var sliderRt = sliderGo.AddComponent<RectTransform>();
            sliderRt.anchorMin = new Vector2(0.04f, 0.05f);
            sliderRt.anchorMax = new Vector2(0.82f, 0.55f);
            sliderRt.offsetMin = Vector2.zero;
            sliderRt.offsetMax = Vector2.zero;

            // The background track is a thin band through the middle 30% of the slider's height.
            var background = new GameObject("Background");
            background.transform.SetParent(sliderGo.transform, false);
            var bgRt = background.AddComponent<RectTransform>();
            bgRt.anchorMin = new Vector2(0f, 0.35f);
            bgRt.anchorMax = new Vector2(1f, 0.65f);
            bgRt.offsetMin = Vector2.zero;
            bgRt.offsetMax = Vector2.zero;
            var bgImage = background.AddComponent<Image>();
            bgImage.color = new Color(0.12f, 0.12f, 0.15f, 1f);

            var fillArea = new GameObject("Fill Area");
            fillArea.transform.SetParent(sliderGo.transform, false);
            var fillAreaRt = fillArea.AddComponent<RectTransform>();
            fillAreaRt.anchorMin = new Vector2(0f, 0.35f);
            fillAreaRt.anchorMax = new Vector2(1f, 0.65f);
            fillAreaRt.offsetMin = Vector2.zero;
            fillAreaRt.offsetMax = Vector2.zero;

            // The fill starts with zero width. The Slider resizes `fillRect` by moving its right
            // anchor to the normalised value.
            var fill = new GameObject("Fill");
            fill.transform.SetParent(fillArea.transform, false);
            var fillRt = fill.AddComponent<RectTransform>();
            fillRt.anchorMin = Vector2.zero;
            fillRt.anchorMax = new Vector2(0f, 1f);
            fillRt.offsetMin = Vector2.zero;
            fillRt.offsetMax = Vector2.zero;
            var fillImg = fill.AddComponent<Image>();
            fillImg.color = new Color(1f, 0.72f, 0.36f, 1f);

            var handleArea = new GameObject("Handle Slide Area");
            handleArea.transform.SetParent(sliderGo.transform, false);
            var handleAreaRt = handleArea.AddComponent<RectTransform>();
            handleAreaRt.anchorMin = Vector2.zero;
            handleAreaRt.anchorMax = Vector2.one;
            // Inset by 10 pixels on each side, half the 20-pixel handle, so the handle stays
            // within the track at both the minimum and the maximum.
            handleAreaRt.offsetMin = new Vector2(10f, 0f);
            handleAreaRt.offsetMax = new Vector2(-10f, 0f);

            var handle = new GameObject("Handle");
            handle.transform.SetParent(handleArea.transform, false);
            var handleRt = handle.AddComponent<RectTransform>();
            handleRt.sizeDelta = new Vector2(20f, 20f);
            var handleImg = handle.AddComponent<Image>();
            handleImg.color = new Color(1f, 0.72f, 0.36f, 1f);

            // The component is added after its child objects exist so that the fill and handle
            // rects can be assigned. With `wholeNumbers` on, a drag to 12.4 snaps to 12.
            _trashGrabberRadiusSlider = sliderGo.AddComponent<Slider>();
            _trashGrabberRadiusSlider.fillRect   = fillRt;
            _trashGrabberRadiusSlider.handleRect = handleRt;
            _trashGrabberRadiusSlider.targetGraphic = handleImg;
            _trashGrabberRadiusSlider.direction = Slider.Direction.LeftToRight;
            _trashGrabberRadiusSlider.minValue  = 1f;
            _trashGrabberRadiusSlider.maxValue  = 25f;
            _trashGrabberRadiusSlider.wholeNumbers = true;
            // The value is set before the listener is attached, so this assignment cannot change
            // the label. The label already shows "1".
            _trashGrabberRadiusSlider.value = 1f;
            _trashGrabberRadiusSlider.onValueChanged.AddListener((Action<float>)((float val) =>
            {
                // Shows the snapped value as an integer. For example, 12 displays as "12".
                if (_trashGrabberRadiusValueLabel != null)
                    _trashGrabberRadiusValueLabel.text = Mathf.RoundToInt(val).ToString();
            }));

            // Moves the cursor past the 65-pixel row plus a 5-pixel margin, then adds the section
            // gap.
            cy -= 70f;
            cy -= sectionGap;

            // ── Circle Color Presets ──
            CreateMinimapSectionHeader(contentGo.transform, "CIRCLE COLOR", ref cy);

            // Uses the same geometry as the radius row: full width minus 20 pixels and 65 pixels
            // tall, placed at the cursor.
            var colorRow = new GameObject("ColorPresetsContainer");
            colorRow.transform.SetParent(contentGo.transform, false);
            var crRt = colorRow.AddComponent<RectTransform>();
            crRt.anchorMin = new Vector2(0f, 1f);
            crRt.anchorMax = new Vector2(1f, 1f);
            crRt.pivot     = new Vector2(0.5f, 1f);
            crRt.anchoredPosition = new Vector2(0f, cy);
            crRt.sizeDelta = new Vector2(-20f, 65f);
            var crBg = colorRow.AddComponent<Image>();
            crBg.color = new Color(0.18f, 0.18f, 0.22f, 1f);

            var colorLabel = CreateText(colorRow.transform, "Select the color for the pickup area circle",
                11, FontStyle.Normal, TextAnchor.MiddleLeft, new Color(0.6f, 0.6f, 0.6f));
            colorLabel.rectTransform.anchorMin = new Vector2(0.04f, 0.6f);
            colorLabel.rectTransform.anchorMax = new Vector2(0.96f, 1f);
            colorLabel.rectTransform.offsetMin = Vector2.zero;
            colorLabel.rectTransform.offsetMax = Vector2.zero;

            // Keeps one Image per preset so that `SelectTrashGrabberColor` can reach each button's
            // outline. The buttons share 92% of the row width, starting at 4%. For example, with 4
            // presets each button is 0.23 wide, and the button at index 2 spans 0.50 to 0.725.
            _trashGrabberColorButtons = new Image[_trashGrabberColorPresets.Length];
            float colorBtnW = (0.92f) / _trashGrabberColorPresets.Length;
            float colorBtnStartX = 0.04f;

            for (int ci = 0; ci < _trashGrabberColorPresets.Length; ci++)
            {
                // Copies the loop index so that each click closure captures its own value rather
                // than the shared loop variable.
                int colorIdx = ci;
                var (name, color) = _trashGrabberColorPresets[ci];
                var btn = new GameObject("ColorBtn_" + name);
                btn.transform.SetParent(colorRow.transform, false);
                var btnRt = btn.AddComponent<RectTransform>();

                float xMin = colorBtnStartX + ci * colorBtnW;
                // Trimming 0.005 from each button's right edge leaves a thin gap between
                // neighbouring buttons.
                float xMax = xMin + colorBtnW - 0.005f;
                btnRt.anchorMin = new Vector2(xMin, 0.08f);
                btnRt.anchorMax = new Vector2(xMax, 0.55f);
                btnRt.offsetMin = Vector2.zero;
                btnRt.offsetMax = Vector2.zero;

                var btnImg = btn.AddComponent<Image>();
                btnImg.color = color;
                _trashGrabberColorButtons[ci] = btnImg;

                var outline = btn.AddComponent<Outline>();
                // Only index 0 starts with an opaque outline, matching the default selected index.
                // The other outlines start at alpha 0.
                outline.effectColor = new Color(1f, 0.72f, 0.36f, ci == 0 ? 1f : 0f);
                outline.effectDistance = new Vector2(2f, -2f);

                var btnComp = btn.AddComponent<Button>();
                btnComp.targetGraphic = btnImg;

                // Registers the click closure with `ButtonActionProxy` and stores the returned id
                // on the proxy. The proxy's `Invoke` is then converted to a `UnityAction` and
                // attached to `onClick`.
                var bap = btn.AddComponent<ButtonActionProxy>();
                bap.SetId(ButtonActionProxy.Register(() => SelectTrashGrabberColor(colorIdx)));
                btnComp.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityAction>((Action)bap.Invoke));
            }

            // Moves the cursor past the colour row.
            cy -= 70f;

            // Update content height
            var totalH = Mathf.Abs(cy) + 20f;
            // Sets the content height to the distance the cursor has travelled plus 20 pixels of
            // padding. For example, a cursor at -600 gives 620. The ScrollRect uses this height to
            // limit how far the content can scroll.
            contentRt.sizeDelta = new Vector2(0, totalH);

            // ── Action Buttons ──
            var sellBtn = UiBuilders.CreateButton(
                _trashGrabberSettingsPage.transform, "SELL TRASH",
                0f, 260f, 45f,
                () => OnSellTrashClicked(), _font);
            // Anchored at the bottom centre, 62 pixels up. The save button is 12 pixels up, and
            // both are 45 pixels tall, which leaves a 5-pixel gap between them below the scroll
            // area.
            var sellRt = sellBtn.GetComponent<RectTransform>();
            sellRt.anchorMin = new Vector2(0.5f, 0f);
            sellRt.anchorMax = new Vector2(0.5f, 0f);
            sellRt.pivot     = new Vector2(0.5f, 0f);
            sellRt.anchoredPosition = new Vector2(0f, 62f);
            var sellImg = sellBtn.GetComponent<Image>();
            if (sellImg != null) sellImg.color = new Color(0.33f, 0.65f, 0.33f);

            // This is the only path that commits control values to the settings object and saves
            // them.
            var trashSaveBtn = UiBuilders.CreateButton(
                _trashGrabberSettingsPage.transform, "SAVE SETTINGS",
                0f, 260f, 45f,
                () => OnTrashGrabberSettingsSave(), _font);
            var trashSaveRt = trashSaveBtn.GetComponent<RectTransform>();
            trashSaveRt.anchorMin = new Vector2(0.5f, 0f);
            trashSaveRt.anchorMax = new Vector2(0.5f, 0f);
            trashSaveRt.pivot     = new Vector2(0.5f, 0f);
            trashSaveRt.anchoredPosition = new Vector2(0f, 12f);

            // The page starts hidden and is shown by `OnTrashGrabberSettingsClicked`.
            _trashGrabberSettingsPage.SetActive(false);

            // Sell trash confirmation modal
            BuildSellTrashModal(parent);
        }

        /// <summary>
        /// Records the chosen preset index for Save and makes only that button's outline opaque.
        /// The index comes either from a button closure or from the preset search in the load
        /// method, so it is always within the presets array. The buttons array must already exist.
        /// </summary>
        [HideFromIl2Cpp]
        private void SelectTrashGrabberColor(int colorIndex)
        {
            _trashGrabberSelectedColorIndex = colorIndex;
            for (int i = 0; i < _trashGrabberColorButtons.Length; i++)
            {
                // Each outline sits on the same GameObject as its stored Image. Buttons without an
                // outline are skipped.
                var outline = _trashGrabberColorButtons[i].GetComponent<Outline>();
                if (outline != null)
                    outline.effectColor = new Color(1f, 0.72f, 0.36f, i == colorIndex ? 1f : 0f);
            }
        }

        /// <summary>
        /// Opens the page: it loads the live settings into the controls, selects the matching
        /// colour, takes the snapshot used by Close and then shows the page.
        /// </summary>
        [HideFromIl2Cpp]
        private void OnTrashGrabberSettingsClicked()
        {
            // Switches the bank UI's route to the trash grabber settings page.
            UpdateUrl("/settings/trashgrabber");

            var settings = TrashGrabberModule.TrashGrabberSettings.Current;

            // Sync toggles with current settings
            _trashGrabberEnabledToggle.isOn  = settings.Enabled;
            // Only control state changes here. The settings object is not touched until Save or
            // Close.
            _trashGrabberOverfillToggle.isOn = settings.AllowOverfilling;
            _trashGrabberAutoPickupToggle.isOn = settings.AutoPickup;
            _trashGrabberQuickDumpToggle.isOn  = settings.QuickDump;
            _trashGrabberMuteSoundToggle.isOn  = settings.MuteSound;
            _trashGrabberAutoBagToggle.isOn    = settings.AutoBag;
            _trashGrabberShowValueToggle.isOn  = settings.ShowTrashValue;

            // Sync radius slider
            _trashGrabberRadiusSlider.value = settings.PickupRadius;
            // The label is set directly because assigning `Slider.value` notifies listeners only
            // when the value actually changes.
            if (_trashGrabberRadiusValueLabel != null)
                _trashGrabberRadiusValueLabel.text = Mathf.RoundToInt(settings.PickupRadius).ToString();

            // Sync color selection
            _trashGrabberSelectedColorIndex = 0;
            // Chooses the first preset whose red, green and blue each differ from the stored
            // colour by less than 0.05; alpha is ignored. For example, a stored red of 0.98
            // matches a preset red of 1.0. If nothing matches, the selection stays at index 0.
            for (int i = 0; i < _trashGrabberColorPresets.Length; i++)
            {
                var preset = _trashGrabberColorPresets[i].color;
                if (Mathf.Abs(preset.r - settings.CircleColorR) < 0.05f &&
                    Mathf.Abs(preset.g - settings.CircleColorG) < 0.05f &&
                    Mathf.Abs(preset.b - settings.CircleColorB) < 0.05f)
                {
                    _trashGrabberSelectedColorIndex = i;
                    break;
                }
            }
            // Redraws the outlines so the selected preset is highlighted.
            SelectTrashGrabberColor(_trashGrabberSelectedColorIndex);

            // Snapshot for close/revert
            _trashGrabberSnapEnabled   = settings.Enabled;
            // Snapshots every field that Close writes back. These values are valid only after this
            // method has run.
            _trashGrabberSnapOverfill  = settings.AllowOverfilling;
            _trashGrabberSnapAutoPickup = settings.AutoPickup;
            _trashGrabberSnapQuickDump = settings.QuickDump;
            _trashGrabberSnapMuteSound = settings.MuteSound;
            _trashGrabberSnapAutoBag   = settings.AutoBag;
            _trashGrabberSnapShowValue = settings.ShowTrashValue;
            _trashGrabberSnapRadius    = settings.PickupRadius;
            _trashGrabberSnapColorR    = settings.CircleColorR;
            _trashGrabberSnapColorG    = settings.CircleColorG;
            _trashGrabberSnapColorB    = settings.CircleColorB;

            // Shows the page only after all controls and the snapshot are in place.
            _trashGrabberSettingsPage.SetActive(true);
        }

        /// <summary>
        /// Discards the page's edits by writing the snapshot from the last open back into the live
        /// settings. It does not save or apply the colour.
        /// </summary>
        [HideFromIl2Cpp]
        private void OnTrashGrabberSettingsClose()
        {
            // Revert to snapshot
            var settings = TrashGrabberModule.TrashGrabberSettings.Current;
            // Any change made to `Current` while the page was open is overwritten here.
            settings.Enabled         = _trashGrabberSnapEnabled;
            settings.AllowOverfilling = _trashGrabberSnapOverfill;
            settings.AutoPickup      = _trashGrabberSnapAutoPickup;
            settings.QuickDump       = _trashGrabberSnapQuickDump;
            settings.MuteSound       = _trashGrabberSnapMuteSound;
            settings.AutoBag         = _trashGrabberSnapAutoBag;
            settings.ShowTrashValue  = _trashGrabberSnapShowValue;
            settings.PickupRadius    = _trashGrabberSnapRadius;
            settings.CircleColorR    = _trashGrabberSnapColorR;
            settings.CircleColorG    = _trashGrabberSnapColorG;
            settings.CircleColorB    = _trashGrabberSnapColorB;

            // Hides this page, reopens the bank settings modal and restores the matching route.
            _trashGrabberSettingsPage.SetActive(false);
            _bankSettingsModal.SetActive(true);
            UpdateUrl("/settings");
        }

        /// <summary>
        /// Commits the control values to the live settings, applies the circle colour and saves to
        /// disk when a user is known.
        /// </summary>
        [HideFromIl2Cpp]
        private void OnTrashGrabberSettingsSave()
        {
            var settings = TrashGrabberModule.TrashGrabberSettings.Current;

            // Copies each toggle into its matching setting.
            settings.Enabled          = _trashGrabberEnabledToggle.isOn;
            settings.AllowOverfilling = _trashGrabberOverfillToggle.isOn;
            settings.AutoPickup       = _trashGrabberAutoPickupToggle.isOn;
            settings.QuickDump        = _trashGrabberQuickDumpToggle.isOn;
            settings.MuteSound        = _trashGrabberMuteSoundToggle.isOn;
            settings.AutoBag          = _trashGrabberAutoBagToggle.isOn;
            settings.ShowTrashValue   = _trashGrabberShowValueToggle.isOn;
            // Because of the slider's range and `wholeNumbers`, the radius stored here is always a
            // whole number from 1 to 25.
            settings.PickupRadius     = _trashGrabberRadiusSlider.value;

            // Save selected color
            var preset = _trashGrabberColorPresets[_trashGrabberSelectedColorIndex].color;
            // Stores only the preset's red, green and blue at the selected index. Alpha is not
            // saved, just as the load method's matching ignores it.
            settings.CircleColorR = preset.r;
            settings.CircleColorG = preset.g;
            settings.CircleColorB = preset.b;

            // Apply the new circle color
            TrashGrabberModule.TrashGrabberState.ApplyCircleColor(settings.CircleColor);

            // Persist
            if (!string.IsNullOrEmpty(_currentUser))
            {
                // Persists under the current user's name. With no user set, the changes stay only
                // in `Current` in memory.
                settings.Save(_currentUser);
                // Logs the save under the SETTINGS module.
                DabLogger.Info(DabLogger.LogModule.SETTINGS, $"Trash grabber settings saved for {_currentUser}");
            }

            // Navigates back the same way Close does, but keeps the new values instead of
            // reverting them.
            _trashGrabberSettingsPage.SetActive(false);
            _bankSettingsModal.SetActive(true);
            UpdateUrl("/settings");
        }
    }
}

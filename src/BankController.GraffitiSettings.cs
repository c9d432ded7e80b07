/*
 * Builds and shows the graffiti settings page inside the bank UI. The page is built once, on first
 * open, and OnGraffitiSettingsClicked then syncs its toggles from the backing fields and refreshes
 * its text and gallery on every open. BuildGraffitiSettingsPage lays out a vertical scroll view
 * and stacks its rows from the top down using a running y offset. It passes that offset by ref to
 * CreateGraffitiSectionHeader and CreateGraffitiToggle; each places one row at the offset and then
 * lowers it. Each toggle listener and stepper button writes its backing field, calls
 * SaveGraffitiSettings, then calls UpdateGraffitiSettingsText. The back and close buttons hide the
 * page and show _bankSettingsModal again.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        [Il2CppInterop.Runtime.Attributes.HideFromIl2CppAttribute]
        private void OnGraffitiSettingsClicked()
        {
            UpdateUrl("/settings/graffiti");
            // The page is built only while the field is null, and BuildGraffitiSettingsPage
            // assigns it. Later opens therefore reuse the same objects, and their listeners and
            // layout persist between opens. The page is parented under the modal dim's transform.
            if (_graffitiSettingsPage == null)
            {
                // Build on first open (like Crypto does)
                BuildGraffitiSettingsPage(_modalDim.transform);
            }

            // Always sync toggles to current state
            if (_graffitiEnabledToggle != null) _graffitiEnabledToggle.isOn = _graffitiToolkitEnabled;
            // In Unity, assigning Toggle.isOn raises onValueChanged when the value actually
            // changes. So this sync can run the listeners wired in BuildGraffitiSettingsPage,
            // which write the same value back and save it. This sync is also what makes a false
            // field show as off, because CreateGraffitiToggle leaves every toggle on.
            if (_graffitiOverrideResolutionToggle != null) _graffitiOverrideResolutionToggle.isOn = _graffitiOverrideResolution;
            if (_graffitiOverridePaintCapToggle != null) _graffitiOverridePaintCapToggle.isOn = _graffitiOverridePaintCap;
            if (_graffitiEnableMipmapsToggle != null) _graffitiEnableMipmapsToggle.isOn = _graffitiEnableMipmaps;
            if (_graffitiAllowAnywhereToggle != null) _graffitiAllowAnywhereToggle.isOn = _graffitiAllowAnywhere;
            if (_graffitiPlacementPreviewToggle != null) _graffitiPlacementPreviewToggle.isOn = _graffitiShowPlacementPreview;

            // Always refresh dynamic content
            UpdateGraffitiSettingsText();
            // The gallery is rescanned on every open, so images added while the page was hidden
            // show up. On the first open, the build has just done the same refresh once already.
            RefreshGraffitiGallery();

            _graffitiSettingsPage.transform.SetAsLastSibling(); // Render graffiti on top of banking modal
            _graffitiSettingsPage.SetActive(true);
        }

        [Il2CppInterop.Runtime.Attributes.HideFromIl2CppAttribute]
        private void BuildGraffitiSettingsPage(Transform parent)
        {
            // The orange is used for the title, the section headers, the resolution value and the
            // Copy Folder Path button. The blue colors only the paint cap value, which sets it
            // apart from the resolution value in the row above.
            Color graffitiOrange = new Color(0.94f, 0.49f, 0.14f);
            Color resolutionBlue = new Color(0.17f, 0.67f, 0.95f);

            // This path tears down an existing page before building a new one. Unity's Destroy
            // takes effect at the end of the frame, so the field is nulled at once and everything
            // below creates fresh objects. When called from OnGraffitiSettingsClicked the field is
            // already null and this branch is skipped.
            if (_graffitiSettingsPage != null)
            {
                UnityEngine.Object.Destroy(_graffitiSettingsPage);
                _graffitiSettingsPage = null;
            }
            // The thumbnails and the selected image path refer to the old gallery, so both are
            // reset before the new one is created.
            _graffitiThumbnails.Clear(); // Clear thumbnails list on rebuild

            _selectedGraffitiImagePath = null;

            // The anchors make the page cover the middle 70% of the parent's width (0.15 to 0.85)
            // and 84% of its height (0.08 to 0.92), whatever the parent's size.
            _graffitiSettingsPage = CreateBox(parent, new Vector2(0.15f, 0.08f), new Vector2(0.85f, 0.92f));
            _graffitiSettingsPage.name = "GraffitiSettingsPage";
            var pageBg = _graffitiSettingsPage.GetComponent<Image>();
            if (pageBg != null) pageBg.color = BankTheme.PanelBg;
            // The lambda reads _graffitiSettingsPage when it is clicked, not when it is created,
            // so it always hides the current page. The following lines pin the button to the
            // top-left corner, 12 px in and 8 px down.
            var backBtn = UiBuilders.CreateButton(_graffitiSettingsPage.transform, "< Back", 0f, 96f, 30f, () => {
                _graffitiSettingsPage.SetActive(false);
                _bankSettingsModal.SetActive(true);
                UpdateUrl("/settings");
            }, _font);
            var backBtnRect = backBtn.GetComponent<RectTransform>();
            backBtnRect.anchorMin = new Vector2(0f, 1f);
            backBtnRect.anchorMax = new Vector2(0f, 1f);
            backBtnRect.pivot = new Vector2(0f, 1f);
            backBtnRect.anchoredPosition = new Vector2(12f, -8f);

            // The close button does exactly what Back does: it returns to the settings modal
            // rather than closing the whole UI. Only its red background sets it apart.
            var graffitiCloseBtn = UiBuilders.CreateButtonTopRight(_graffitiSettingsPage.transform, "✕", 40f, 40f, new Vector2(-10f, -8f), () => {
                _graffitiSettingsPage.SetActive(false);
                _bankSettingsModal.SetActive(true);
                UpdateUrl("/settings");
            }, _font);
            var graffitiCloseBg = graffitiCloseBtn.GetComponent<Image>();
            if (graffitiCloseBg != null) graffitiCloseBg.color = new Color(0.8f, 0.2f, 0.2f);

            // The divider is a strip 0.4% of the page's height tall (0.933 to 0.937). It sits
            // where the title band (0.935 to 0.99) meets the subtitle band (0.9 to 0.935).
            var gDivider = CreateBox(_graffitiSettingsPage.transform, new Vector2(0.03f, 0.933f), new Vector2(0.97f, 0.937f));
            var gDividerImg = gDivider.GetComponent<Image>();
            if (gDividerImg != null) gDividerImg.color = new Color(0.94f, 0.49f, 0.14f, 0.9f);
            var graffitiTitle = CreateText(_graffitiSettingsPage.transform, "GRAFFITI LAB", 24, FontStyle.Bold, TextAnchor.UpperCenter, graffitiOrange);
            graffitiTitle.rectTransform.anchorMin = new Vector2(0.15f, 0.935f);
            graffitiTitle.rectTransform.anchorMax = new Vector2(0.85f, 0.99f);
            graffitiTitle.rectTransform.offsetMin = Vector2.zero;
            graffitiTitle.rectTransform.offsetMax = Vector2.zero;
            var graffitiSub = CreateText(_graffitiSettingsPage.transform, "Texture prep and runtime patch controls", 12, FontStyle.Italic, TextAnchor.UpperCenter, BankTheme.TextDim);
            graffitiSub.rectTransform.anchorMin = new Vector2(0.15f, 0.9f);
            graffitiSub.rectTransform.anchorMax = new Vector2(0.85f, 0.935f);
            graffitiSub.rectTransform.offsetMin = Vector2.zero;
            graffitiSub.rectTransform.offsetMax = Vector2.zero;
            // The scroll view fills 0.06 to 0.895 of the page's height. That leaves the top for
            // the title and the bottom strip for the status text.
            var scrollViewGo = new GameObject("GraffitiScrollView");
            scrollViewGo.transform.SetParent(_graffitiSettingsPage.transform, false);
            var scrollRT = scrollViewGo.AddComponent<RectTransform>();
            scrollRT.anchorMin = new Vector2(0.03f, 0.06f);
            scrollRT.anchorMax = new Vector2(0.97f, 0.895f);
            scrollRT.offsetMin = Vector2.zero;
            scrollRT.offsetMax = Vector2.zero;
            var scrollRect = scrollViewGo.AddComponent<ScrollRect>();
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            // Clamped movement stops the content at its edges, with no elastic overscroll. Only
            // vertical scrolling is enabled.
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.scrollSensitivity = 40f;
            var viewportGo = new GameObject("Viewport");
            viewportGo.transform.SetParent(scrollViewGo.transform, false);
            var viewportRT = viewportGo.AddComponent<RectTransform>();
            viewportRT.anchorMin = Vector2.zero;
            viewportRT.anchorMax = Vector2.one;
            viewportRT.offsetMin = Vector2.zero;
            viewportRT.offsetMax = Vector2.zero;
            // The Mask clips the content to the viewport, using the Image added next as its shape.
            // showMaskGraphic hides that Image, so its near-zero alpha only matters if the graphic
            // is shown.
            var viewportMask = viewportGo.AddComponent<Mask>();
            viewportMask.showMaskGraphic = false;
            var maskImg = viewportGo.AddComponent<Image>();
            maskImg.color = new Color(1f, 1f, 1f, 0.01f);
            var contentGo = new GameObject("Content");
            contentGo.transform.SetParent(viewportGo.transform, false);
            // The content is anchored to the top edge and stretched horizontally, with its pivot
            // at the top. Rows therefore use negative y values measured down from the top. Its
            // height is fixed at 800 here; the rows below end about 597 px down.
            _graffitiContentRT = contentGo.AddComponent<RectTransform>();
            _graffitiContentRT.anchorMin = new Vector2(0f, 1f);
            _graffitiContentRT.anchorMax = new Vector2(1f, 1f);
            _graffitiContentRT.pivot = new Vector2(0.5f, 1f);
            _graffitiContentRT.sizeDelta = new Vector2(0f, 800f);
            scrollRect.viewport = viewportRT;
            scrollRect.content = _graffitiContentRT;

            // Worked layout: the SETTINGS header sits at -5, and the three toggles at -35, -85 and
            // -135. After the spacing, the CANVAS header is at -200, the resolution toggle at
            // -230, its row at -280, the paint cap toggle at -320, its row at -370 and the mipmaps
            // toggle at -410. The gallery header is at -475, its buttons at -505 and the container
            // at -547.
            float currentY = -5f;
            float rowHeight = 50f;
            float spacing = 15f;
            CreateGraffitiSectionHeader(contentGo.transform, "SETTINGS", graffitiOrange, ref currentY);
            _graffitiEnabledToggle = CreateGraffitiToggle(contentGo.transform, "Enable Graffiti Toolkit", "Toggle all graffiti features on/off", "<color=#F07D23>✦</color>", ref currentY, rowHeight);
            // ConvertDelegate wraps the managed Action in a UnityAction that the Il2Cpp
            // onValueChanged event can hold. The field is set before saving, so
            // SaveGraffitiSettings sees the new value and the text update then reflects it.
            _graffitiEnabledToggle.onValueChanged.AddListener(Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction<bool>>(new System.Action<bool>((bool val) => { _graffitiToolkitEnabled = val; SaveGraffitiSettings(); UpdateGraffitiSettingsText(); })));
            _graffitiAllowAnywhereToggle = CreateGraffitiToggle(contentGo.transform, "Allow Anywhere Placement (F6)", "Place graffiti on any wall surface", "<color=#F07D23>⌂</color>", ref currentY, rowHeight);
            _graffitiAllowAnywhereToggle.onValueChanged.AddListener(Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction<bool>>(new System.Action<bool>((bool val) => { _graffitiAllowAnywhere = val; SaveGraffitiSettings(); UpdateGraffitiSettingsText(); })));
            _graffitiPlacementPreviewToggle = CreateGraffitiToggle(contentGo.transform, "Show Placement Preview Box", "Display wireframe box when aiming at walls", "<color=#F07D23>□</color>", ref currentY, rowHeight);
            _graffitiPlacementPreviewToggle.onValueChanged.AddListener(Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction<bool>>(new System.Action<bool>((bool val) => { _graffitiShowPlacementPreview = val; SaveGraffitiSettings(); UpdateGraffitiSettingsText(); })));
            currentY -= spacing;
            CreateGraffitiSectionHeader(contentGo.transform, "CANVAS", graffitiOrange, ref currentY);
            _graffitiOverrideResolutionToggle = CreateGraffitiToggle(contentGo.transform, "Override Canvas Resolution", "Set custom pixel resolution for graffiti canvases", "<color=#F07D23>⊚</color>", ref currentY, rowHeight);
            _graffitiOverrideResolutionToggle.onValueChanged.AddListener(Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction<bool>>(new System.Action<bool>((bool val) => { _graffitiOverrideResolution = val; SaveGraffitiSettings(); UpdateGraffitiSettingsText(); })));
            var resRowGo = new GameObject("ResolutionRow");
            resRowGo.transform.SetParent(contentGo.transform, false);
            var resRowRT = resRowGo.AddComponent<RectTransform>();
            resRowRT.anchorMin = new Vector2(0f, 1f);
            resRowRT.anchorMax = new Vector2(1f, 1f);
            resRowRT.pivot = new Vector2(0.5f, 1f);
            resRowRT.anchoredPosition = new Vector2(0f, currentY);
            resRowRT.sizeDelta = new Vector2(-20f, 35f);
            var resRowBg = resRowGo.AddComponent<Image>();
            resRowBg.color = new Color(BankTheme.CardBg.r, BankTheme.CardBg.g, BankTheme.CardBg.b, 0.5f);
            var resLabel = CreateText(resRowGo.transform, "Resolution", 13, FontStyle.Normal, TextAnchor.MiddleLeft, BankTheme.TextSecondary);
            resLabel.rectTransform.anchorMin = new Vector2(0.14f, 0f);
            resLabel.rectTransform.anchorMax = new Vector2(0.45f, 1f);
            resLabel.rectTransform.offsetMin = Vector2.zero;
            resLabel.rectTransform.offsetMax = Vector2.zero;
            // The resolution value text starts out empty. UpdateGraffitiSettingsText fills it, and
            // it runs at the end of the build and after every change.
            _graffitiResolutionText = CreateText(resRowGo.transform, "", 14, FontStyle.Bold, TextAnchor.MiddleCenter, graffitiOrange);
            _graffitiResolutionText.rectTransform.anchorMin = new Vector2(0.45f, 0f);
            _graffitiResolutionText.rectTransform.anchorMax = new Vector2(0.72f, 1f);
            _graffitiResolutionText.rectTransform.offsetMin = Vector2.zero;
            _graffitiResolutionText.rectTransform.offsetMax = Vector2.zero;
            var resMinusBtn = UiBuilders.CreateButton(resRowGo.transform, "-", 0f, 32f, 28f, () => {
                // The resolution changes in steps of 64 and is kept within 252 to 2048. For
                // example, 512 becomes 448, and at the top 2000 + 64 = 2064 is clamped to 2048.
                _graffitiResolution = Mathf.Clamp(_graffitiResolution - 64, 252, 2048);
                SaveGraffitiSettings();
                UpdateGraffitiSettingsText();
            }, _font);
            var resMinusRT = resMinusBtn.GetComponent<RectTransform>();
            resMinusRT.anchorMin = new Vector2(0.74f, 0.1f);
            resMinusRT.anchorMax = new Vector2(0.84f, 0.9f);
            resMinusRT.offsetMin = Vector2.zero;
            resMinusRT.offsetMax = Vector2.zero;
            var resPlusBtn = UiBuilders.CreateButton(resRowGo.transform, "+", 0f, 32f, 28f, () => {
                _graffitiResolution = Mathf.Clamp(_graffitiResolution + 64, 252, 2048);
                SaveGraffitiSettings();
                UpdateGraffitiSettingsText();
            }, _font);
            var resPlusRT = resPlusBtn.GetComponent<RectTransform>();
            resPlusRT.anchorMin = new Vector2(0.86f, 0.1f);
            resPlusRT.anchorMax = new Vector2(0.96f, 0.9f);
            resPlusRT.offsetMin = Vector2.zero;
            resPlusRT.offsetMax = Vector2.zero;
            // Value rows are built by hand rather than through a helper, so the offset is lowered
            // by hand. The 40 px step is the row's 35 px height plus a 5 px gap, the same gap the
            // toggle rows leave.
            currentY -= 40f;
            _graffitiOverridePaintCapToggle = CreateGraffitiToggle(contentGo.transform, "Override Paint Pixel Cap", "Increase maximum painted pixels per canvas", "<color=#F07D23>█</color>", ref currentY, rowHeight);
            _graffitiOverridePaintCapToggle.onValueChanged.AddListener(Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction<bool>>(new System.Action<bool>((bool val) => { _graffitiOverridePaintCap = val; SaveGraffitiSettings(); UpdateGraffitiSettingsText(); })));
            var capRowGo = new GameObject("PaintCapRow");
            capRowGo.transform.SetParent(contentGo.transform, false);
            var capRowRT = capRowGo.AddComponent<RectTransform>();
            capRowRT.anchorMin = new Vector2(0f, 1f);
            capRowRT.anchorMax = new Vector2(1f, 1f);
            capRowRT.pivot = new Vector2(0.5f, 1f);
            capRowRT.anchoredPosition = new Vector2(0f, currentY);
            capRowRT.sizeDelta = new Vector2(-20f, 35f);
            var capRowBg = capRowGo.AddComponent<Image>();
            capRowBg.color = new Color(BankTheme.CardBg.r, BankTheme.CardBg.g, BankTheme.CardBg.b, 0.5f);
            var capLabel = CreateText(capRowGo.transform, "Paint Cap", 13, FontStyle.Normal, TextAnchor.MiddleLeft, BankTheme.TextSecondary);
            capLabel.rectTransform.anchorMin = new Vector2(0.14f, 0f);
            capLabel.rectTransform.anchorMax = new Vector2(0.45f, 1f);
            capLabel.rectTransform.offsetMin = Vector2.zero;
            capLabel.rectTransform.offsetMax = Vector2.zero;
            _graffitiPaintCapText = CreateText(capRowGo.transform, "", 14, FontStyle.Bold, TextAnchor.MiddleCenter, resolutionBlue);
            _graffitiPaintCapText.rectTransform.anchorMin = new Vector2(0.45f, 0f);
            _graffitiPaintCapText.rectTransform.anchorMax = new Vector2(0.72f, 1f);
            _graffitiPaintCapText.rectTransform.offsetMin = Vector2.zero;
            _graffitiPaintCapText.rectTransform.offsetMax = Vector2.zero;
            var capMinusBtn = UiBuilders.CreateButton(capRowGo.transform, "-", 0f, 32f, 28f, () => {
                // The paint cap changes in steps of 2500 and is kept within 25000 to 200000. For
                // example, 27000 - 2500 = 24500 is clamped up to 25000, and 199000 + 2500 is
                // clamped down to 200000.
                _graffitiPaintCap = Mathf.Clamp(_graffitiPaintCap - 2500, 25000, 200000);
                SaveGraffitiSettings();
                UpdateGraffitiSettingsText();
            }, _font);
            var capMinusRT = capMinusBtn.GetComponent<RectTransform>();
            capMinusRT.anchorMin = new Vector2(0.74f, 0.1f);
            capMinusRT.anchorMax = new Vector2(0.84f, 0.9f);
            capMinusRT.offsetMin = Vector2.zero;
            capMinusRT.offsetMax = Vector2.zero;
            var capPlusBtn = UiBuilders.CreateButton(capRowGo.transform, "+", 0f, 32f, 28f, () => {
                _graffitiPaintCap = Mathf.Clamp(_graffitiPaintCap + 2500, 25000, 200000);
                SaveGraffitiSettings();
                UpdateGraffitiSettingsText();
            }, _font);
            var capPlusRT = capPlusBtn.GetComponent<RectTransform>();
            capPlusRT.anchorMin = new Vector2(0.86f, 0.1f);
            capPlusRT.anchorMax = new Vector2(0.96f, 0.9f);
            capPlusRT.offsetMin = Vector2.zero;
            capPlusRT.offsetMax = Vector2.zero;
            currentY -= 40f;
            _graffitiEnableMipmapsToggle = CreateGraffitiToggle(contentGo.transform, "Generate Mipmaps For Imports", "Improve visual quality at distance (slight perf cost)", "<color=#F07D23>M</color>", ref currentY, rowHeight);
            _graffitiEnableMipmapsToggle.onValueChanged.AddListener(Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction<bool>>(new System.Action<bool>((bool val) => { _graffitiEnableMipmaps = val; SaveGraffitiSettings(); UpdateGraffitiSettingsText(); })));
            currentY -= spacing;
            CreateGraffitiSectionHeader(contentGo.transform, "IMAGE GALLERY", graffitiOrange, ref currentY);
            var galleryButtonsGo = new GameObject("GalleryButtons");
            galleryButtonsGo.transform.SetParent(contentGo.transform, false);
            var galleryButtonsRT = galleryButtonsGo.AddComponent<RectTransform>();
            galleryButtonsRT.anchorMin = new Vector2(0f, 1f);
            galleryButtonsRT.anchorMax = new Vector2(1f, 1f);
            galleryButtonsRT.pivot = new Vector2(0.5f, 1f);
            galleryButtonsRT.anchoredPosition = new Vector2(0f, currentY);
            galleryButtonsRT.sizeDelta = new Vector2(-20f, 35f);
            // The label variable is declared before the button so the click lambda can capture it.
            // It is assigned once the button exists, and the lambda reads it only when clicked, by
            // which time it holds the button's Text.
            Text _copyPathGraffitiLabel = null;
            var copyPathBtn = UiBuilders.CreateButton(galleryButtonsGo.transform, "Copy Folder Path", 0f, 140f, 30f, () => {
                try
                {
                    // GetFullPath turns a relative import folder into an absolute path, resolved
                    // against the process's working directory. CreateDirectory makes the folder if
                    // it is missing and does nothing if it exists, so the copied path is valid to
                    // paste. Any exception is only logged, and the label then keeps its text. Once
                    // set to "Copied!", the label is not reset here.
                    var folderPath = System.IO.Path.GetFullPath(Main.GetGraffitiImportFolder());
                    System.IO.Directory.CreateDirectory(folderPath);
                    GUIUtility.systemCopyBuffer = folderPath;
                    if (_copyPathGraffitiLabel != null) _copyPathGraffitiLabel.text = "Copied!";
                }
                catch (System.Exception ex)
                {
                    DabLogger.Minor(DabLogger.LogModule.SETTINGS, $"Failed to copy path: {ex.Message}", null);
                }
            }, _font);
            _copyPathGraffitiLabel = copyPathBtn.GetComponentInChildren<Text>();
            var copyPathRT = copyPathBtn.GetComponent<RectTransform>();
            // Both gallery buttons are anchored to the row's left edge and stretched to its full
            // height. Copy Folder Path is 140 px wide at x 0 and Refresh is 100 px wide at x 150,
            // leaving a 10 px gap. The hint text fills the right 55% of the row.
            copyPathRT.anchorMin = new Vector2(0f, 0f);
            copyPathRT.anchorMax = new Vector2(0f, 1f);
            copyPathRT.pivot = new Vector2(0f, 0.5f);
            copyPathRT.anchoredPosition = new Vector2(0f, 0f);
            copyPathRT.sizeDelta = new Vector2(140f, 0f);
            var copyPathImg = copyPathBtn.GetComponent<Image>();
            if (copyPathImg != null) copyPathImg.color = graffitiOrange;
            var refreshBtn = UiBuilders.CreateButton(galleryButtonsGo.transform, "Refresh", 0f, 100f, 30f, () => { RefreshGraffitiGallery(); }, _font);
            var refreshBtnRT = refreshBtn.GetComponent<RectTransform>();
            refreshBtnRT.anchorMin = new Vector2(0f, 0f);
            refreshBtnRT.anchorMax = new Vector2(0f, 1f);
            refreshBtnRT.pivot = new Vector2(0f, 0.5f);
            refreshBtnRT.anchoredPosition = new Vector2(150f, 0f);
            refreshBtnRT.sizeDelta = new Vector2(100f, 0f);
            var galleryHint = CreateText(galleryButtonsGo.transform, "Add PNGs to the folder, then click Refresh", 11, FontStyle.Italic, TextAnchor.MiddleRight, BankTheme.TextDim);
            galleryHint.rectTransform.anchorMin = new Vector2(0.45f, 0f);
            galleryHint.rectTransform.anchorMax = new Vector2(1f, 1f);
            galleryHint.rectTransform.offsetMin = Vector2.zero;
            galleryHint.rectTransform.offsetMax = Vector2.zero;
            // This step is the button row's 35 px height plus a 7 px gap.
            currentY -= 42f;
            // The container starts 50 px tall and is kept in _graffitiGalleryContainer, together
            // with the empty-state text inside it, for the gallery code to work with.
            var galleryContainerGo = new GameObject("GalleryContainer");
            galleryContainerGo.transform.SetParent(contentGo.transform, false);
            var galleryContainerRT = galleryContainerGo.AddComponent<RectTransform>();
            galleryContainerRT.anchorMin = new Vector2(0f, 1f);
            galleryContainerRT.anchorMax = new Vector2(1f, 1f);
            galleryContainerRT.pivot = new Vector2(0.5f, 1f);
            galleryContainerRT.anchoredPosition = new Vector2(0f, currentY);
            galleryContainerRT.sizeDelta = new Vector2(-20f, 50f);
            _graffitiGalleryContainer = galleryContainerGo;
            var emptyTextGo = new GameObject("EmptyText");
            emptyTextGo.transform.SetParent(galleryContainerGo.transform, false);
            // Adding a Text component also adds a RectTransform, since UI graphics require one.
            // That is why GetComponent<RectTransform> below finds one on this plain GameObject.
            _graffitiGalleryEmptyText = emptyTextGo.AddComponent<Text>();
            _graffitiGalleryEmptyText.font = _font;
            _graffitiGalleryEmptyText.fontSize = 13;
            _graffitiGalleryEmptyText.fontStyle = FontStyle.Italic;
            _graffitiGalleryEmptyText.color = BankTheme.TextDim;
            _graffitiGalleryEmptyText.alignment = TextAnchor.MiddleCenter;
            _graffitiGalleryEmptyText.text = "No images found. Copy the folder path and add PNGs there.";
            var emptyRT = emptyTextGo.GetComponent<RectTransform>();
            emptyRT.anchorMin = Vector2.zero;
            emptyRT.anchorMax = Vector2.one;
            emptyRT.offsetMin = Vector2.zero;
            emptyRT.offsetMax = Vector2.zero;
            // The status text is parented to the page, not to the scroll content. It stays fixed
            // in the strip from 0.01 to 0.055 of the page's height, just below the scroll view,
            // and never scrolls out of sight.
            _graffitiStatusText = CreateText(_graffitiSettingsPage.transform, "", 10, FontStyle.Italic, TextAnchor.MiddleCenter, BankTheme.TextDim);
            _graffitiStatusText.rectTransform.anchorMin = new Vector2(0.03f, 0.01f);
            _graffitiStatusText.rectTransform.anchorMax = new Vector2(0.97f, 0.055f);
            _graffitiStatusText.rectTransform.offsetMin = Vector2.zero;
            _graffitiStatusText.rectTransform.offsetMax = Vector2.zero;
            // The build leaves the page hidden, and the caller activates it after syncing the
            // toggles. The text and gallery are still filled here, so every created field holds
            // content even before the first show.
            _graffitiSettingsPage.SetActive(false);
            UpdateGraffitiSettingsText();
            RefreshGraffitiGallery();
        }
        [Il2CppInterop.Runtime.Attributes.HideFromIl2CppAttribute]
        private void CreateGraffitiSectionHeader(Transform parent, string text, Color color, ref float yPos)
        {
            // The header stretches across the content with 10 px margins on each side, because the
            // -20 width applies to stretched anchors. It is 28 px tall, and its text is inset a
            // further 10 px from the left at 80% opacity.
            var headerGo = new GameObject(text + "Header");
            headerGo.transform.SetParent(parent, false);
            var headerRT = headerGo.AddComponent<RectTransform>();
            headerRT.anchorMin = new Vector2(0f, 1f);
            headerRT.anchorMax = new Vector2(1f, 1f);
            headerRT.pivot = new Vector2(0.5f, 1f);
            headerRT.anchoredPosition = new Vector2(0f, yPos);
            headerRT.sizeDelta = new Vector2(-20f, 28f);
            var headerText = CreateText(headerGo.transform, text, 12, FontStyle.Bold, TextAnchor.MiddleLeft, new Color(color.r, color.g, color.b, 0.8f));
            headerText.rectTransform.anchorMin = Vector2.zero;
            headerText.rectTransform.anchorMax = Vector2.one;
            headerText.rectTransform.offsetMin = new Vector2(10f, 0f);
            headerText.rectTransform.offsetMax = Vector2.zero;
            // Lowering the offset by 30 leaves a 2 px gap below the 28 px header before the next
            // row.
            yPos -= 30f;
        }

        [Il2CppInterop.Runtime.Attributes.HideFromIl2CppAttribute]
        private Toggle CreateGraffitiToggle(Transform parent, string title, string description, string icon, ref float yPos, float height)
        {
            // Each toggle row is a card height - 5 pixels tall, so the default 50 gives a 45 px
            // card with a 5 px gap below. The icon fills the left 12%, the title and description
            // split the 14% to 75% band into upper and lower halves, and the toggle sits at 78% to
            // 98%.
            var containerGo = new GameObject(title + "Container");
            containerGo.transform.SetParent(parent, false);
            var containerRT = containerGo.AddComponent<RectTransform>();
            containerRT.anchorMin = new Vector2(0f, 1f);
            containerRT.anchorMax = new Vector2(1f, 1f);
            containerRT.pivot = new Vector2(0.5f, 1f);
            containerRT.anchoredPosition = new Vector2(0f, yPos);
            containerRT.sizeDelta = new Vector2(-20f, height - 5f);
            var containerBg = containerGo.AddComponent<Image>();
            containerBg.color = BankTheme.CardBg;
            var iconText = CreateText(containerGo.transform, icon, 22, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            iconText.rectTransform.anchorMin = new Vector2(0f, 0f);
            iconText.rectTransform.anchorMax = new Vector2(0.12f, 1f);
            iconText.rectTransform.offsetMin = Vector2.zero;
            iconText.rectTransform.offsetMax = Vector2.zero;
            // Rich text must be on for the icon, because callers pass icons wrapped in color tags.
            iconText.supportRichText = true;
            var titleText = CreateText(containerGo.transform, title, 15, FontStyle.Bold, TextAnchor.MiddleLeft, BankTheme.TextPrimary);
            titleText.rectTransform.anchorMin = new Vector2(0.14f, 0.5f);
            titleText.rectTransform.anchorMax = new Vector2(0.75f, 1f);
            titleText.rectTransform.offsetMin = Vector2.zero;
            titleText.rectTransform.offsetMax = Vector2.zero;
            var descText = CreateText(containerGo.transform, description, 11, FontStyle.Normal, TextAnchor.MiddleLeft, BankTheme.TextDim);
            descText.rectTransform.anchorMin = new Vector2(0.14f, 0f);
            descText.rectTransform.anchorMax = new Vector2(0.75f, 0.5f);
            descText.rectTransform.offsetMin = Vector2.zero;
            descText.rectTransform.offsetMax = Vector2.zero;
            var toggle = CreateToggle(containerGo.transform, "", new Vector2(0.78f, 0.15f), new Vector2(0.98f, 0.85f));
            // isOn is set before the caller attaches any listener, so no callback runs here. Every
            // toggle starts on until OnGraffitiSettingsClicked syncs it to its backing field.
            toggle.isOn = true;
            // The offset is lowered by the full height, not height - 5, which is what creates the
            // 5 px gap between rows.
            yPos -= height;
            return toggle;
        }
    }
}

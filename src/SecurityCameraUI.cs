/*
 * Builds and runs a security-camera screen made of three panels: a scrollable camera list, a
 * live-feed viewer and a per-camera settings form. Build creates all three once under one parent,
 * and the class then shows or hides them by toggling their GameObjects. Camera data lives in
 * SecurityCameraStore: this class reads it to draw rows, writes form edits back on save, and hands
 * the store's render texture to the viewer's RawImage. Buying a camera happens in two steps.
 * OnPlaceCameraClicked checks the chosen bank account and enters placement mode, then
 * OnPlacementSucceeded charges that account or removes the camera, and OnPlacementCancelled drops
 * the pending charge. All state is static, so Build must run before the public methods have any
 * visible effect, and Cleanup drops every reference again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace DradeNor
{
    /// <summary>
    /// 2D UI for the Security Cameras app page.
    /// Camera list with management controls, placement cost display,
    /// model missing banner, and navigation.
    /// </summary>
    public static class SecurityCameraUI
    {
        // ── UI References ──
        private static GameObject _page;
        /// <summary>
        /// Content object inside the scroll view's viewport. RefreshCameraList destroys all of its
        /// children and sets its height on every refresh, so anything else parented here would be
        /// wiped.
        /// </summary>
        private static GameObject _cameraListContent;
        private static Text _cameraCountText;
        private static Text _errorText;
        /// <summary>
        /// Whether this banner is visible is decided once in BuildListPage, and that choice also
        /// fixes the top edge of the scroll view.
        /// </summary>
        private static GameObject _modelMissingBanner;
        private static GameObject _placeButton;
        /// <summary>
        /// Holds the Button and Image that UpdateAccountSelectorUi disables and greys out when no
        /// eligible account exists.
        /// </summary>
        private static GameObject _accountCycleButton;
        private static Text _accountCycleText;

        // ── Shared resources ──
        private static Font _font;
        /// <summary>
        /// The back callback runs after the list's close button hides the page. The close-app
        /// callback runs just before placement mode starts.
        /// </summary>
        private static Action _onBackToSettings;
        private static Action _onCloseApp;
        private static BankController _bankController;
        /// <summary>
        /// Rebuilt from scratch by every RefreshEligiblePaymentAccounts call. Because the field is
        /// readonly, the same list instance is cleared and refilled rather than replaced.
        /// </summary>
        private static readonly List<BankSubAccount> _eligiblePaymentAccounts = new();
        /// <summary>
        /// The selection is kept by account number rather than by object reference, so it survives
        /// the list being refilled with fresh account objects. It is null when no eligible account
        /// exists.
        /// </summary>
        private static string _selectedPaymentAccountNumber;

        // ── Purchase flow guard ──
        private const float CAMERA_PRICE = 1000f;
        /// <summary>
        /// Armed only after placement mode has actually started, and paired with the account number
        /// below. OnPlacementSucceeded charges nothing while this is false, and it clears the pair
        /// before charging, so a repeated success call cannot charge twice.
        /// </summary>
        private static bool _pendingPlacementPurchase = false;
        private static string _pendingPlacementAccountNumber = null;

        /// <summary>
        /// Only the list page counts here. ShowViewer hides the page, so this reads false while the
        /// viewer is open.
        /// </summary>
        public static bool IsActive => _page != null && _page.activeSelf;

        // ── Viewer state ──
        private static GameObject _viewerModal;
        private static RawImage _viewerFeedImage;
        private static Text _viewerCameraName;
        private static Text _viewerInfoText;
        private static Text _viewerStatusText;
        private static Text _viewerZoomText;
        private static Text _viewerPanText;
        private static Text _viewerTiltText;
        /// <summary>
        /// Set to -1 whenever no camera is being viewed. It is mirrored into
        /// SecurityCameraStore.ActiveViewIndex by ShowViewer, CycleViewer and HideViewer.
        /// </summary>
        private static int _viewerIndex = -1;

        // ── Settings modal state ──
        private static GameObject _settingsModal;
        private static InputField _settingsNameInput;
        private static InputField _settingsFovInput;
        private static InputField _settingsDistInput;
        private static Text _settingsActiveText;
        private static GameObject _settingsActiveBtn;
        /// <summary>
        /// Set to -1 whenever the form is closed. OnSaveSettings does nothing while it is -1.
        /// </summary>
        private static int _settingsIndex = -1;
        /// <summary>
        /// Working copies that the form's toggle and arrow buttons edit. Only OnSaveSettings writes
        /// them to the store, so closing with CANCEL or the X discards them.
        /// </summary>
        private static bool _settingsActiveValue;
        private static int _settingsQualityValue;
        private static Text _settingsQualityText;

        // ── UI helper delegates ──
        private static Func<Transform, Vector2, Vector2, GameObject> _createBox;
        private static Func<Transform, string, int, FontStyle, TextAnchor, Color, Text> _createText;

        // ─────────────────────────────────────
        //  Build — creates the list page and modals
        // ─────────────────────────────────────
        public static void Build(
            Transform parent,
            Font font,
            Func<Transform, Vector2, Vector2, GameObject> createBox,
            Func<Transform, string, int, FontStyle, TextAnchor, Color, Text> createText,
            Action onBackToSettings,
            Action onCloseApp,
            BankController bankController
        )
        {
            // Shared resources are stored before any panel is built, because every builder below
            // reads _font, _createBox and _createText.
            _font = font;
            _createBox = createBox;
            _createText = createText;
            _onBackToSettings = onBackToSettings;
            _onCloseApp = onCloseApp;
            _bankController = bankController;

            // All three panels are siblings under the same parent, so later ones draw over earlier
            // ones. The settings modal, built last, appears above the viewer when both are active.
            BuildListPage(parent);
            BuildViewerModal(parent);
            BuildSettingsModal(parent);
        }

        // ═══════════════════════════════════
        //  LIST PAGE BUILD
        // ═══════════════════════════════════

        private static void BuildListPage(Transform parent)
        {
            // Main page background
            _page = _createBox(parent, new Vector2(0.15f, 0.08f), new Vector2(0.85f, 0.92f));
            // The box from _createBox spans 15–85% of the parent's width and 8–92% of its height.
            // The viewer modal uses the same anchors, so switching between them keeps one
            // footprint.
            _page.name = "SecurityCamerasPage";

            // Colour is applied only when the returned box carries an Image.
            Image bgImg = _page.GetComponent<Image>();
            if (bgImg != null) bgImg.color = BankTheme.PanelBg;

            // Header
            var titleObj = _createText(_page.transform, "SECURITY CAMERAS", 22, FontStyle.Bold, TextAnchor.UpperCenter, new Color(0.31f, 0.76f, 0.97f));
            // Anchoring to the top edge with a top pivot makes anchoredPosition y = -10 mean 10
            // units below the top and sizeDelta y = 50 a fixed height. The subtitle (-42) and the
            // count (-65) stack below it the same way.
            titleObj.rectTransform.anchorMin = new Vector2(0, 1f);
            titleObj.rectTransform.anchorMax = new Vector2(1f, 1f);
            titleObj.rectTransform.pivot = new Vector2(0.5f, 1f);
            titleObj.rectTransform.sizeDelta = new Vector2(0, 50);
            titleObj.rectTransform.anchoredPosition = new Vector2(0, -10);

            // Subtitle
            var subObj = _createText(_page.transform, "Place and manage surveillance cameras", 12, FontStyle.Italic, TextAnchor.UpperCenter, new Color(0.6f, 0.6f, 0.6f));
            subObj.rectTransform.anchorMin = new Vector2(0, 1f);
            subObj.rectTransform.anchorMax = new Vector2(1f, 1f);
            subObj.rectTransform.pivot = new Vector2(0.5f, 1f);
            subObj.rectTransform.sizeDelta = new Vector2(0, 25);
            subObj.rectTransform.anchoredPosition = new Vector2(0, -42);

            // Camera count display
            _cameraCountText = _createText(_page.transform, "Cameras: 0/20", 14, FontStyle.Bold, TextAnchor.UpperCenter, new Color(0.8f, 0.8f, 0.8f));
            // The initial text is overwritten by UpdateCameraCount on every RefreshCameraList with
            // the store's count and maximum.
            _cameraCountText.rectTransform.anchorMin = new Vector2(0, 1f);
            _cameraCountText.rectTransform.anchorMax = new Vector2(1f, 1f);
            _cameraCountText.rectTransform.pivot = new Vector2(0.5f, 1f);
            _cameraCountText.rectTransform.sizeDelta = new Vector2(0, 25);
            _cameraCountText.rectTransform.anchoredPosition = new Vector2(0, -65);

            // Close (X) button
            var closeBtn = UiBuilders.CreateButtonTopRight(_page.transform, "✕", 40, 40, new Vector2(-10, -10), () =>
            {
                // Hide runs first, so the page and both modals are closed before the back callback
                // shows whatever comes next.
                Hide();
                _onBackToSettings?.Invoke();
            }, _font);
            var closeBtnImg = closeBtn.GetComponent<Image>();
            if (closeBtnImg != null) closeBtnImg.color = new Color(0.8f, 0.2f, 0.2f);

            // ── Model Missing Banner ──
            _modelMissingBanner = new GameObject("ModelMissingBanner");
            // Passing false for worldPositionStays keeps the local layout values instead of
            // converting from a world position, which is what UI elements created in code need.
            _modelMissingBanner.transform.SetParent(_page.transform, false);
            var bannerRT = _modelMissingBanner.AddComponent<RectTransform>();
            // The banner fills the band from 74% to 82% of the page height, just under the header
            // texts.
            bannerRT.anchorMin = new Vector2(0.04f, 0.74f);
            bannerRT.anchorMax = new Vector2(0.96f, 0.82f);
            bannerRT.offsetMin = Vector2.zero;
            bannerRT.offsetMax = Vector2.zero;

            var bannerBg = _modelMissingBanner.AddComponent<Image>();
            bannerBg.color = new Color(0.25f, 0.15f, 0.08f, 0.95f);

            var bannerText = _createText(_modelMissingBanner.transform,
                "Custom camera model not found — using basic model.\nDownload from mod-downloads.example > Profile > Extra Files",
                10, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(1f, 0.76f, 0.42f));
            bannerText.rectTransform.anchorMin = Vector2.zero;
            bannerText.rectTransform.anchorMax = Vector2.one;
            bannerText.rectTransform.offsetMin = new Vector2(8f, 0f);
            bannerText.rectTransform.offsetMax = new Vector2(-8f, 0f);

            // The banner is shown only when the model builder reports no custom model file.
            // Because this check runs once at build time, a file added later does not hide the
            // banner until the page is built again.
            _modelMissingBanner.SetActive(!SecurityCameraModelBuilder.HasCustomModelFile());
            // Adjust scroll view top when banner is visible
            float scrollTop = _modelMissingBanner.activeSelf ? 0.73f : 0.82f;

            // ── Scrollable Camera List ──
            GameObject scrollGo = new GameObject("CameraScrollView");
            // The scroll view runs from 25% up to scrollTop. A value of 0.73 stops just under the
            // banner's 0.74 bottom edge, while 0.82 takes over the banner's band when the banner
            // is hidden.
            scrollGo.transform.SetParent(_page.transform, false);
            var scrollRT = scrollGo.AddComponent<RectTransform>();
            scrollRT.anchorMin = new Vector2(0.04f, 0.25f);
            scrollRT.anchorMax = new Vector2(0.96f, scrollTop);
            scrollRT.offsetMin = Vector2.zero;
            scrollRT.offsetMax = Vector2.zero;

            // Vertical scrolling only, and Clamped stops the content from being dragged past its
            // ends. Sensitivity 40 sets how far one mouse-wheel step moves the list.
            var scrollRect = scrollGo.AddComponent<ScrollRect>();
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.scrollSensitivity = 40f;

            GameObject vpGo = new GameObject("Viewport");
            vpGo.transform.SetParent(scrollGo.transform, false);
            var vpRT = vpGo.AddComponent<RectTransform>();
            vpRT.anchorMin = Vector2.zero;
            vpRT.anchorMax = Vector2.one;
            vpRT.offsetMin = Vector2.zero;
            vpRT.offsetMax = Vector2.zero;
            // RectMask2D clips rows to the viewport's rectangle, so rows scrolled out of range are
            // not drawn over the header or the buttons below.
            vpGo.AddComponent<RectMask2D>();
            scrollRect.viewport = vpRT;

            _cameraListContent = new GameObject("Content");
            _cameraListContent.transform.SetParent(vpGo.transform, false);
            var contentRT = _cameraListContent.AddComponent<RectTransform>();
            // The content is stretched across the top with a top pivot and starts at height zero.
            // RefreshCameraList later sets its height to fit the rows, and ScrollRect uses that
            // height to decide how far the list can scroll.
            contentRT.anchorMin = new Vector2(0f, 1f);
            contentRT.anchorMax = new Vector2(1f, 1f);
            contentRT.pivot = new Vector2(0.5f, 1f);
            contentRT.anchoredPosition = Vector2.zero;
            contentRT.sizeDelta = new Vector2(0, 0);
            scrollRect.content = contentRT;

            // ── Error text ──
            _errorText = _createText(_page.transform, "", 12, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(1f, 0.35f, 0.35f));
            // Band from 19% to 24% height. The placement and account checks write messages here,
            // and Show and a successful account change clear it.
            _errorText.rectTransform.anchorMin = new Vector2(0.05f, 0.19f);
            _errorText.rectTransform.anchorMax = new Vector2(0.95f, 0.24f);
            _errorText.rectTransform.offsetMin = Vector2.zero;
            _errorText.rectTransform.offsetMax = Vector2.zero;

            // ── Cost display ──
            var costDisplay = _createText(_page.transform, "Camera Cost: $1,000  |  Payment Account", 12, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.78f, 0.84f, 0.9f));
            // The price in this label and in the place button's label is literal text, separate
            // from CAMERA_PRICE, which drives the balance checks and the actual charge.
            costDisplay.rectTransform.anchorMin = new Vector2(0.05f, 0.14f);
            costDisplay.rectTransform.anchorMax = new Vector2(0.95f, 0.18f);
            costDisplay.rectTransform.offsetMin = Vector2.zero;
            costDisplay.rectTransform.offsetMax = Vector2.zero;

            // ── Account selector ──
            _accountCycleButton = new GameObject("AccountCycleButton");
            _accountCycleButton.transform.SetParent(_page.transform, false);
            var accountCycleRT = _accountCycleButton.AddComponent<RectTransform>();
            // A full-width clickable strip that cycles the payment account and shows the current
            // choice with its balance.
            accountCycleRT.anchorMin = new Vector2(0.1f, 0.08f);
            accountCycleRT.anchorMax = new Vector2(0.9f, 0.13f);
            accountCycleRT.offsetMin = Vector2.zero;
            accountCycleRT.offsetMax = Vector2.zero;

            var accountCycleImg = _accountCycleButton.AddComponent<Image>();
            accountCycleImg.color = new Color(0.18f, 0.22f, 0.3f, 1f);

            var accountCycleBtn = _accountCycleButton.AddComponent<Button>();
            accountCycleBtn.targetGraphic = accountCycleImg;
            // The click goes through a ButtonActionProxy that stores the id returned by Register,
            // and onClick calls the proxy's Invoke. All three button helpers below use the same
            // wiring.
            var accountCycleProxy = _accountCycleButton.AddComponent<ButtonActionProxy>();
            accountCycleProxy.SetId(ButtonActionProxy.Register(CyclePaymentAccount));
            accountCycleBtn.onClick.AddListener((Action)accountCycleProxy.Invoke);

            // Placeholder label, rewritten by UpdateAccountSelectorUi on every account refresh.
            _accountCycleText = _createText(_accountCycleButton.transform, "Select payment account", 12, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            _accountCycleText.rectTransform.anchorMin = Vector2.zero;
            _accountCycleText.rectTransform.anchorMax = Vector2.one;
            _accountCycleText.rectTransform.offsetMin = Vector2.zero;
            _accountCycleText.rectTransform.offsetMax = Vector2.zero;

            // ── Place button (bottom) ──
            _placeButton = CreateBottomButton(_page.transform, "BUY + PLACE CAMERA ($1,000)",
                new Color(0.2f, 0.55f, 0.75f),
                OnPlaceCameraClicked);

            // The page starts hidden; Show reveals it after refreshing accounts and rows.
            _page.SetActive(false);
        }

        // ═══════════════════════════════════
        //  VIEWER MODAL BUILD
        // ═══════════════════════════════════

        private static void BuildViewerModal(Transform parent)
        {
            // Same anchors as the list page. ShowViewer hides the list and activates this modal in
            // its place.
            _viewerModal = _createBox(parent, new Vector2(0.15f, 0.08f), new Vector2(0.85f, 0.92f));
            _viewerModal.name = "CameraViewerModal";

            var viewerBg = _viewerModal.GetComponent<Image>();
            if (viewerBg != null) viewerBg.color = new Color(0.06f, 0.06f, 0.1f);

            // Title
            _viewerCameraName = _createText(_viewerModal.transform, "Camera 1", 20, FontStyle.Bold, TextAnchor.UpperCenter, new Color(0.31f, 0.76f, 0.97f));
            _viewerCameraName.rectTransform.anchorMin = new Vector2(0, 1f);
            _viewerCameraName.rectTransform.anchorMax = new Vector2(1f, 1f);
            _viewerCameraName.rectTransform.pivot = new Vector2(0.5f, 1f);
            _viewerCameraName.rectTransform.sizeDelta = new Vector2(0, 40);
            _viewerCameraName.rectTransform.anchoredPosition = new Vector2(0, -8);

            // Close (X) button
            var closeBtn = UiBuilders.CreateButtonTopRight(_viewerModal.transform, "✕", 40, 40, new Vector2(-10, -10), () => HideViewer(), _font);
            var closeImg = closeBtn.GetComponent<Image>();
            if (closeImg != null) closeImg.color = new Color(0.8f, 0.2f, 0.2f);

            // ── Back button (top-left) ──
            CreateAnchoredButton(_viewerModal.transform, "◄ BACK",
                new Color(0.25f, 0.25f, 0.3f),
                new Vector2(0.02f, 0.92f), new Vector2(0.2f, 0.98f),
                () => Show());

            // ── Feed display area ──
            GameObject feedBg = new GameObject("FeedBg");
            // A dark frame behind the feed. The feed image below is inset 2% on every side, so a
            // thin border of this colour stays visible.
            feedBg.transform.SetParent(_viewerModal.transform, false);
            var feedBgRT = feedBg.AddComponent<RectTransform>();
            feedBgRT.anchorMin = new Vector2(0.05f, 0.32f);
            feedBgRT.anchorMax = new Vector2(0.95f, 0.88f);
            feedBgRT.offsetMin = Vector2.zero;
            feedBgRT.offsetMax = Vector2.zero;
            var feedBgImg = feedBg.AddComponent<Image>();
            feedBgImg.color = new Color(0.02f, 0.02f, 0.04f);

            GameObject feedGo = new GameObject("CameraFeed");
            feedGo.transform.SetParent(feedBg.transform, false);
            var feedRT = feedGo.AddComponent<RectTransform>();
            feedRT.anchorMin = new Vector2(0.02f, 0.02f);
            feedRT.anchorMax = new Vector2(0.98f, 0.98f);
            feedRT.offsetMin = Vector2.zero;
            feedRT.offsetMax = Vector2.zero;
            // RawImage can display any Texture, such as a RenderTexture, without a Sprite.
            // ShowViewer, CycleViewer and UpdateViewerFeed assign its texture.
            _viewerFeedImage = feedGo.AddComponent<RawImage>();
            _viewerFeedImage.color = Color.white;

            // Status text on feed
            _viewerStatusText = _createText(feedBg.transform, "● LIVE", 14, FontStyle.Bold, TextAnchor.UpperLeft, new Color(0.3f, 0.95f, 0.4f));
            // This text is parented to the frame and created after the CameraFeed child, so it
            // draws on top of the feed image.
            _viewerStatusText.rectTransform.anchorMin = new Vector2(0.03f, 0.88f);
            _viewerStatusText.rectTransform.anchorMax = new Vector2(0.3f, 0.98f);
            _viewerStatusText.rectTransform.offsetMin = Vector2.zero;
            _viewerStatusText.rectTransform.offsetMax = Vector2.zero;

            // ── Keyboard hints (above values display) ──
            var keyHints = _createText(_viewerModal.transform,
                "←→ Pan Left/Right   ↑↓ Tilt Up/Down   PgUp/PgDn Zoom   R Reset",
                12, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.6f, 0.8f, 1f));
            // These hints describe the keys read by HandleKeyboardInput, so they need changing
            // together with any new key bindings.
            keyHints.rectTransform.anchorMin = new Vector2(0.05f, 0.24f);
            keyHints.rectTransform.anchorMax = new Vector2(0.95f, 0.29f);
            keyHints.rectTransform.offsetMin = Vector2.zero;
            keyHints.rectTransform.offsetMax = Vector2.zero;

            // ── Zoom / Pan / Tilt display ──
            GameObject valuesBg = new GameObject("ValuesDisplay");
            valuesBg.transform.SetParent(_viewerModal.transform, false);
            var valuesRT = valuesBg.AddComponent<RectTransform>();
            valuesRT.anchorMin = new Vector2(0.05f, 0.19f);
            valuesRT.anchorMax = new Vector2(0.95f, 0.24f);
            valuesRT.offsetMin = Vector2.zero;
            valuesRT.offsetMax = Vector2.zero;

            // The values row is split into three columns (2–35%, 35–65%, 65–98%).
            // RefreshViewerControls rewrites all three texts.
            _viewerZoomText = _createText(valuesBg.transform, "Zoom: 1.0x", 11, FontStyle.Bold, TextAnchor.MiddleLeft, new Color(0.31f, 0.76f, 0.97f));
            _viewerZoomText.rectTransform.anchorMin = new Vector2(0.02f, 0f);
            _viewerZoomText.rectTransform.anchorMax = new Vector2(0.35f, 1f);
            _viewerZoomText.rectTransform.offsetMin = Vector2.zero;
            _viewerZoomText.rectTransform.offsetMax = Vector2.zero;

            _viewerPanText = _createText(valuesBg.transform, "Pan: 0°", 11, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.31f, 0.76f, 0.97f));
            _viewerPanText.rectTransform.anchorMin = new Vector2(0.35f, 0f);
            _viewerPanText.rectTransform.anchorMax = new Vector2(0.65f, 1f);
            _viewerPanText.rectTransform.offsetMin = Vector2.zero;
            _viewerPanText.rectTransform.offsetMax = Vector2.zero;

            _viewerTiltText = _createText(valuesBg.transform, "Tilt: 0°", 11, FontStyle.Bold, TextAnchor.MiddleRight, new Color(0.31f, 0.76f, 0.97f));
            _viewerTiltText.rectTransform.anchorMin = new Vector2(0.65f, 0f);
            _viewerTiltText.rectTransform.anchorMax = new Vector2(0.98f, 1f);
            _viewerTiltText.rectTransform.offsetMin = Vector2.zero;
            _viewerTiltText.rectTransform.offsetMax = Vector2.zero;

            // ── Info text ──
            _viewerInfoText = _createText(_viewerModal.transform, "FOV: 60°  |  Dist: 30m", 11, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.7f, 0.7f, 0.7f));
            // Initial text only; RefreshViewerUI replaces it with the live FOV, the stored render
            // distance and the quality name.
            _viewerInfoText.rectTransform.anchorMin = new Vector2(0.25f, 0.10f);
            _viewerInfoText.rectTransform.anchorMax = new Vector2(0.75f, 0.17f);
            _viewerInfoText.rectTransform.offsetMin = Vector2.zero;
            _viewerInfoText.rectTransform.offsetMax = Vector2.zero;

            // ── Prev Camera button ──
            CreateAnchoredButton(_viewerModal.transform, "◄ PREV",
                new Color(0.2f, 0.35f, 0.55f),
                new Vector2(0.05f, 0.10f), new Vector2(0.24f, 0.17f),
                () => CycleViewer(-1));

            // ── Next Camera button ──
            CreateAnchoredButton(_viewerModal.transform, "NEXT ►",
                new Color(0.2f, 0.35f, 0.55f),
                new Vector2(0.76f, 0.10f), new Vector2(0.95f, 0.17f),
                () => CycleViewer(1));

            // ── Settings button (bottom center) ──
            CreateAnchoredButton(_viewerModal.transform, "⚙ SETTINGS",
                new Color(0.3f, 0.3f, 0.35f),
                new Vector2(0.3f, 0.03f), new Vector2(0.7f, 0.09f),
                () => ShowSettings(_viewerIndex));

            // The viewer starts hidden. Its SETTINGS button lambda reads _viewerIndex at click
            // time, not build time, and ShowSettings ignores the click when that index is -1.
            _viewerModal.SetActive(false);
        }

        // ═══════════════════════════════════
        //  SETTINGS MODAL BUILD
        // ═══════════════════════════════════

        private static void BuildSettingsModal(Transform parent)
        {
            // Smaller than the other two panels (20–80% wide, 15–85% high). It is built last, so
            // it draws over the list or viewer it opens from.
            _settingsModal = _createBox(parent, new Vector2(0.2f, 0.15f), new Vector2(0.8f, 0.85f));
            _settingsModal.name = "CameraSettingsModal";

            var settingsBg = _settingsModal.GetComponent<Image>();
            if (settingsBg != null) settingsBg.color = new Color(0.08f, 0.08f, 0.12f);

            // Title
            var titleObj = _createText(_settingsModal.transform, "CAMERA SETTINGS", 20, FontStyle.Bold, TextAnchor.UpperCenter, new Color(1f, 0.72f, 0.36f));
            titleObj.rectTransform.anchorMin = new Vector2(0, 1f);
            titleObj.rectTransform.anchorMax = new Vector2(1f, 1f);
            titleObj.rectTransform.pivot = new Vector2(0.5f, 1f);
            titleObj.rectTransform.sizeDelta = new Vector2(0, 40);
            titleObj.rectTransform.anchoredPosition = new Vector2(0, -10);

            // Close (X) button
            var closeBtn = UiBuilders.CreateButtonTopRight(_settingsModal.transform, "✕", 36, 36, new Vector2(-8, -8), () => HideSettings(), _font);
            var closeImg = closeBtn.GetComponent<Image>();
            if (closeImg != null) closeImg.color = new Color(0.8f, 0.2f, 0.2f);

            // Name input
            var nameLabel = _createText(_settingsModal.transform, "Name:", 14, FontStyle.Bold, TextAnchor.MiddleLeft, new Color(0.8f, 0.8f, 0.8f));
            nameLabel.rectTransform.anchorMin = new Vector2(0.06f, 0.78f);
            nameLabel.rectTransform.anchorMax = new Vector2(0.25f, 0.86f);
            nameLabel.rectTransform.offsetMin = Vector2.zero;
            nameLabel.rectTransform.offsetMax = Vector2.zero;

            // The placeholder shows only while the field is empty. CreateInputField starts it
            // empty, and ShowSettings fills in the stored name.
            _settingsNameInput = CreateInputField(_settingsModal.transform, "Camera 1",
                new Vector2(0.28f, 0.78f), new Vector2(0.92f, 0.86f));

            // FOV input
            var fovLabel = _createText(_settingsModal.transform, "FOV (°):", 14, FontStyle.Bold, TextAnchor.MiddleLeft, new Color(0.8f, 0.8f, 0.8f));
            fovLabel.rectTransform.anchorMin = new Vector2(0.06f, 0.64f);
            fovLabel.rectTransform.anchorMax = new Vector2(0.25f, 0.72f);
            fovLabel.rectTransform.offsetMin = Vector2.zero;
            fovLabel.rectTransform.offsetMax = Vector2.zero;

            // The range labels next to these fields are plain text. OnSaveSettings passes any
            // number that parses to the store without range checks of its own.
            _settingsFovInput = CreateInputField(_settingsModal.transform, "60",
                new Vector2(0.28f, 0.64f), new Vector2(0.55f, 0.72f));
            var fovRangeLabel = _createText(_settingsModal.transform, "(30–120)", 11, FontStyle.Italic, TextAnchor.MiddleLeft, new Color(0.5f, 0.5f, 0.5f));
            fovRangeLabel.rectTransform.anchorMin = new Vector2(0.57f, 0.64f);
            fovRangeLabel.rectTransform.anchorMax = new Vector2(0.75f, 0.72f);
            fovRangeLabel.rectTransform.offsetMin = Vector2.zero;
            fovRangeLabel.rectTransform.offsetMax = Vector2.zero;

            // Distance input
            var distLabel = _createText(_settingsModal.transform, "Distance (m):", 14, FontStyle.Bold, TextAnchor.MiddleLeft, new Color(0.8f, 0.8f, 0.8f));
            distLabel.rectTransform.anchorMin = new Vector2(0.06f, 0.50f);
            distLabel.rectTransform.anchorMax = new Vector2(0.28f, 0.58f);
            distLabel.rectTransform.offsetMin = Vector2.zero;
            distLabel.rectTransform.offsetMax = Vector2.zero;

            _settingsDistInput = CreateInputField(_settingsModal.transform, "30",
                new Vector2(0.28f, 0.50f), new Vector2(0.55f, 0.58f));
            var distRangeLabel = _createText(_settingsModal.transform, "(10–100)", 11, FontStyle.Italic, TextAnchor.MiddleLeft, new Color(0.5f, 0.5f, 0.5f));
            distRangeLabel.rectTransform.anchorMin = new Vector2(0.57f, 0.50f);
            distRangeLabel.rectTransform.anchorMax = new Vector2(0.75f, 0.58f);
            distRangeLabel.rectTransform.offsetMin = Vector2.zero;
            distRangeLabel.rectTransform.offsetMax = Vector2.zero;

            // Active toggle
            var activeLabel = _createText(_settingsModal.transform, "Status:", 14, FontStyle.Bold, TextAnchor.MiddleLeft, new Color(0.8f, 0.8f, 0.8f));
            activeLabel.rectTransform.anchorMin = new Vector2(0.06f, 0.40f);
            activeLabel.rectTransform.anchorMax = new Vector2(0.25f, 0.48f);
            activeLabel.rectTransform.offsetMin = Vector2.zero;
            activeLabel.rectTransform.offsetMax = Vector2.zero;

            // CreateAnchoredButton returns the button's GameObject, so UpdateSettingsActiveButton
            // can later recolour its Image and relabel its text.
            _settingsActiveBtn = CreateAnchoredButton(_settingsModal.transform, "ACTIVE",
                new Color(0.2f, 0.7f, 0.3f),
                new Vector2(0.28f, 0.40f), new Vector2(0.55f, 0.48f),
                () => ToggleSettingsActive());
            // The helper gives the button exactly one child Text, its label, so this lookup finds
            // that label.
            _settingsActiveText = _settingsActiveBtn.GetComponentInChildren<Text>();

            // Quality selector
            var qualityLabel = _createText(_settingsModal.transform, "Quality:", 14, FontStyle.Bold, TextAnchor.MiddleLeft, new Color(0.8f, 0.8f, 0.8f));
            qualityLabel.rectTransform.anchorMin = new Vector2(0.06f, 0.27f);
            qualityLabel.rectTransform.anchorMax = new Vector2(0.25f, 0.35f);
            qualityLabel.rectTransform.offsetMin = Vector2.zero;
            qualityLabel.rectTransform.offsetMax = Vector2.zero;

            // Both arrows go through CycleSettingsQuality, which wraps past either end.
            CreateAnchoredButton(_settingsModal.transform, "◄",
                new Color(0.25f, 0.25f, 0.3f),
                new Vector2(0.28f, 0.27f), new Vector2(0.36f, 0.35f),
                () => CycleSettingsQuality(-1));

            // UpdateSettingsQualityText rewrites both the text and its colour from the working
            // quality value.
            _settingsQualityText = _createText(_settingsModal.transform, "Medium", 14, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.31f, 0.76f, 0.97f));
            _settingsQualityText.rectTransform.anchorMin = new Vector2(0.36f, 0.27f);
            _settingsQualityText.rectTransform.anchorMax = new Vector2(0.58f, 0.35f);
            _settingsQualityText.rectTransform.offsetMin = Vector2.zero;
            _settingsQualityText.rectTransform.offsetMax = Vector2.zero;

            CreateAnchoredButton(_settingsModal.transform, "►",
                new Color(0.25f, 0.25f, 0.3f),
                new Vector2(0.58f, 0.27f), new Vector2(0.66f, 0.35f),
                () => CycleSettingsQuality(1));

            var qualityNote = _createText(_settingsModal.transform, "(affects resolution)", 10, FontStyle.Italic, TextAnchor.MiddleLeft, new Color(0.5f, 0.5f, 0.5f));
            qualityNote.rectTransform.anchorMin = new Vector2(0.68f, 0.27f);
            qualityNote.rectTransform.anchorMax = new Vector2(0.95f, 0.35f);
            qualityNote.rectTransform.offsetMin = Vector2.zero;
            qualityNote.rectTransform.offsetMax = Vector2.zero;

            // Save / Cancel buttons
            CreateAnchoredButton(_settingsModal.transform, "SAVE",
                new Color(0.2f, 0.6f, 0.3f),
                new Vector2(0.1f, 0.08f), new Vector2(0.48f, 0.18f),
                () => OnSaveSettings());

            CreateAnchoredButton(_settingsModal.transform, "CANCEL",
                new Color(0.5f, 0.3f, 0.3f),
                new Vector2(0.52f, 0.08f), new Vector2(0.9f, 0.18f),
                () => HideSettings());

            // Hidden until ShowSettings fills in a camera's values and activates it.
            _settingsModal.SetActive(false);
        }

        // ═══════════════════════════════════
        //  PUBLIC API
        // ═══════════════════════════════════

        public static void Show()
        {
            // Returns early when Build has not run or after Cleanup. Otherwise it clears any old
            // error, closes the viewer and settings so only the list is visible, and refreshes
            // accounts and rows before activating the page.
            if (_page == null) return;
            _errorText.text = "";

            HideViewer();
            HideSettings();
            RefreshEligiblePaymentAccounts();
            RefreshCameraList();

            _page.SetActive(true);
        }

        /// <summary>
        /// Going through HideViewer also resets the store's viewer state, so hiding the page never
        /// leaves a viewer marked as open.
        /// </summary>
        public static void Hide()
        {
            if (_page != null) _page.SetActive(false);
            HideViewer();
            HideSettings();
        }

        /// <summary>
        /// The modals are closed first, while their references still exist. Everything is then
        /// nulled so later Show calls return early. Clearing the pending purchase means a placement
        /// that finishes after cleanup is neither charged nor removed by OnPlacementSucceeded.
        /// </summary>
        public static void Cleanup()
        {
            HideViewer();
            HideSettings();
            _page = null;
            _cameraListContent = null;
            _cameraCountText = null;
            _errorText = null;
            _modelMissingBanner = null;
            _placeButton = null;
            _accountCycleButton = null;
            _accountCycleText = null;
            _viewerModal = null;
            _viewerFeedImage = null;
            _viewerCameraName = null;
            _viewerInfoText = null;
            _viewerStatusText = null;
            _viewerZoomText = null;
            _viewerPanText = null;
            _viewerTiltText = null;
            _settingsModal = null;
            _settingsNameInput = null;
            _settingsFovInput = null;
            _settingsDistInput = null;
            _settingsQualityText = null;
            _bankController = null;
            _eligiblePaymentAccounts.Clear();
            _selectedPaymentAccountNumber = null;
            ClearPendingPlacementPurchase();
        }

        // ═══════════════════════════════════
        //  CAMERA LIST REFRESH
        // ═══════════════════════════════════

        public static void RefreshCameraList()
        {
            // Nothing to rebuild before Build or after Cleanup.
            if (_cameraListContent == null) return;
            RefreshEligiblePaymentAccounts();

            // DestroyImmediate removes each child at once, which shifts later indices down.
            // Walking from the last index to the first avoids skipping children and empties the
            // content before new rows are added in this same call.
            for (int i = _cameraListContent.transform.childCount - 1; i >= 0; i--)
            {
                var child = _cameraListContent.transform.GetChild(i);
                if (child != null) UnityEngine.Object.DestroyImmediate(child.gameObject);
            }

            // Before the store is initialized, the page shows 0 over the store's MaxCameras,
            // disables the place button and draws no rows.
            if (!SecurityCameraStore.IsInitialized)
            {
                UpdateCameraCount(0, SecurityCameraStore.MaxCameras);
                UpdatePlaceButton(false);
                return;
            }

            int count = SecurityCameraStore.GetCameraCount();
            int max = SecurityCameraStore.GetMaxCameras();
            UpdateCameraCount(count, max);

            // With no cameras, a single hint message replaces the rows and the method returns
            // before the row loop and the height calculation.
            if (count == 0)
            {
                var emptyGo = new GameObject("EmptyState");
                emptyGo.transform.SetParent(_cameraListContent.transform, false);
                emptyGo.AddComponent<RectTransform>();
                var le = emptyGo.AddComponent<LayoutElement>();
                le.preferredHeight = 60f;
                le.minHeight = 60f;
                var emptyT = _createText(emptyGo.transform, "No cameras placed yet.\nUse the button below to place your first camera.", 13, FontStyle.Italic,
                    TextAnchor.MiddleCenter, new Color(0.5f, 0.5f, 0.5f));
                emptyT.rectTransform.anchorMin = Vector2.zero;
                emptyT.rectTransform.anchorMax = Vector2.one;
                emptyT.rectTransform.offsetMin = Vector2.zero;
                emptyT.rectTransform.offsetMax = Vector2.zero;

                // The place button is enabled only when a payment account is selected and the
                // camera count is below the maximum. The balance is not checked here;
                // OnPlaceCameraClicked checks it.
                UpdatePlaceButton(GetSelectedPaymentAccount() != null && count < max);
                return;
            }

            // Each row is 55 tall with 6 between rows, starting 4 from the top. With three cameras
            // the rows start at 4, 65 and 126, and the loop leaves yPos at 4 + 3 × 61 = 187.
            float rowH = 55f;
            float rowGap = 6f;
            float yPos = 4f;

            for (int i = 0; i < count; i++)
            {
                string camId = SecurityCameraStore.GetCameraId(i);
                string camName = SecurityCameraStore.GetCameraName(i);
                bool isActive = SecurityCameraStore.IsCameraActive(i);
                // A for loop has one shared loop variable, so lambdas capturing i would all see
                // its final value. Copying it into this local and passing it as an argument ties
                // each row to its own index.
                int capturedIdx = i;

                BuildCameraRow(camId, camName, isActive, yPos, rowH, capturedIdx);
                yPos += rowH + rowGap;
            }

            // Content height is the final yPos plus 4 more, so 191 for three rows. The ScrollRect
            // scrolls only when this exceeds the viewport's height.
            var contentRT = _cameraListContent.GetComponent<RectTransform>();
            if (contentRT != null)
                contentRT.sizeDelta = new Vector2(0, yPos + 4f);

            UpdatePlaceButton(GetSelectedPaymentAccount() != null && count < max);
        }

        private static void BuildCameraRow(string camId, string camName, bool isActive, float yPos, float rowH, int index)
        {
            // Rows are named after the camera id, which makes them identifiable in the scene
            // hierarchy.
            GameObject rowGo = new GameObject("CamRow_" + camId);
            rowGo.transform.SetParent(_cameraListContent.transform, false);

            var rowRT = rowGo.AddComponent<RectTransform>();
            rowRT.anchorMin = new Vector2(0, 1f);
            rowRT.anchorMax = new Vector2(1f, 1f);
            rowRT.pivot = new Vector2(0.5f, 1f);
            // With stretched anchors and a centre pivot on x, a width delta of -8 narrows the row
            // by 4 on each side. A y position of -yPos places its top edge yPos below the
            // content's top.
            rowRT.sizeDelta = new Vector2(-8f, rowH);
            rowRT.anchoredPosition = new Vector2(0f, -yPos);

            var rowImg = rowGo.AddComponent<Image>();
            rowImg.color = new Color(0.12f, 0.14f, 0.18f, 0.95f);
            rowImg.raycastTarget = true;

            // Camera name
            var nameObj = _createText(rowGo.transform, camName ?? "Camera", 14, FontStyle.Bold, TextAnchor.MiddleLeft, Color.white);
            // A null stored name is shown as "Camera".
            nameObj.rectTransform.anchorMin = new Vector2(0.04f, 0f);
            nameObj.rectTransform.anchorMax = new Vector2(0.35f, 1f);
            nameObj.rectTransform.offsetMin = Vector2.zero;
            nameObj.rectTransform.offsetMax = Vector2.zero;

            // Status indicator
            var statusColor = isActive ? new Color(0.2f, 0.7f, 0.3f) : new Color(0.5f, 0.5f, 0.5f);
            // The badge reads ACTIVE in green or OFF in grey, from the store's active flag at
            // refresh time; it is not updated until the list is rebuilt.
            var statusText = isActive ? "ACTIVE" : "OFF";
            var statusObj = _createText(rowGo.transform, statusText, 10, FontStyle.Bold, TextAnchor.MiddleCenter, statusColor);
            statusObj.rectTransform.anchorMin = new Vector2(0.35f, 0.15f);
            statusObj.rectTransform.anchorMax = new Vector2(0.48f, 0.85f);
            statusObj.rectTransform.offsetMin = Vector2.zero;
            statusObj.rectTransform.offsetMax = Vector2.zero;

            // VIEW and SETTINGS both capture this row index. The index is only valid until the
            // list changes, which is why every change rebuilds the rows.
            int capturedIdx = index;

            // VIEW button
            CreateRowButton(rowGo.transform, "VIEW",
                new Color(0.2f, 0.45f, 0.7f),
                new Vector2(0.49f, 0.12f), new Vector2(0.64f, 0.88f),
                () => ShowViewer(capturedIdx));

            // SETTINGS button
            CreateRowButton(rowGo.transform, "⚙",
                new Color(0.3f, 0.3f, 0.35f),
                new Vector2(0.65f, 0.12f), new Vector2(0.76f, 0.88f),
                () => ShowSettings(capturedIdx));

            // REMOVE button
            string capturedId = camId;
            // Removal goes by camera id rather than index, since removing a camera shifts the
            // indices of later ones. OnRemoveCameraClicked then rebuilds the list.
            CreateRowButton(rowGo.transform, "REMOVE",
                new Color(0.7f, 0.25f, 0.25f),
                new Vector2(0.77f, 0.12f), new Vector2(0.96f, 0.88f),
                () => OnRemoveCameraClicked(capturedId));
        }

        // ═══════════════════════════════════
        //  VIEWER MODAL LOGIC
        // ═══════════════════════════════════

        public static void ShowViewer(int index)
        {
            // Out-of-range indices, including -1, leave the viewer untouched.
            if (index < 0 || index >= SecurityCameraStore.GetCameraCount()) return;

            _viewerIndex = index;
            // The index is published to the store before ResetLiveControls and RenderActiveCamera
            // run, since both work on the store's active view.
            SecurityCameraStore.ActiveViewIndex = index;
            SecurityCameraStore.IsViewerOpen = true;
            SecurityCameraStore.ResetLiveControls();

            // Hide list, show viewer
            if (_page != null) _page.SetActive(false);
            // The list is hidden while the viewer is up; BACK calls Show to restore it.
            if (_viewerModal != null) _viewerModal.SetActive(true);

            // Texts are refreshed before the first render, so the title and values match the
            // camera even if rendering returns nothing.
            RefreshViewerUI();
            RefreshViewerControls();

            // Trigger first render and display it
            var target = SecurityCameraStore.RenderActiveCamera();
            // The texture is replaced only when rendering returns one. Otherwise the image keeps
            // its current texture, which is null after HideViewer.
            if (_viewerFeedImage != null && target != null)
                _viewerFeedImage.texture = target;
        }

        public static void HideViewer()
        {
            // Live pan, tilt and zoom are reset and the store is told the viewer is closed. This
            // runs from Show, Hide and Cleanup too, so calling it while already closed is
            // harmless.
            SecurityCameraStore.ResetLiveControls();
            SecurityCameraStore.IsViewerOpen = false;
            SecurityCameraStore.ActiveViewIndex = -1;
            _viewerIndex = -1;

            // Dropping the texture means a later ShowViewer never briefly shows the previous
            // camera's last frame.
            if (_viewerModal != null) _viewerModal.SetActive(false);

            // Clear the feed texture to avoid stale display
            if (_viewerFeedImage != null)
                _viewerFeedImage.texture = null;
        }

        /// <summary>
        /// Steps through cameras with wraparound. With 3 cameras, NEXT from index 2 gives 3, which
        /// wraps to 0; PREV from index 0 gives -1, which wraps to 2. With no cameras it does
        /// nothing.
        /// </summary>
        private static void CycleViewer(int direction)
        {
            int count = SecurityCameraStore.GetCameraCount();
            if (count == 0) return;

            _viewerIndex += direction;
            if (_viewerIndex >= count) _viewerIndex = 0;
            if (_viewerIndex < 0) _viewerIndex = count - 1;

            // IsViewerOpen is not set here because cycling happens only from the already open
            // viewer. The live controls reset so each camera starts unpanned and unzoomed.
            SecurityCameraStore.ActiveViewIndex = _viewerIndex;
            SecurityCameraStore.ResetLiveControls();
            RefreshViewerUI();
            RefreshViewerControls();

            // Render and display new selected camera feed
            var target = SecurityCameraStore.RenderActiveCamera();
            if (_viewerFeedImage != null && target != null)
                _viewerFeedImage.texture = target;
        }

        private static void RefreshViewerUI()
        {
            // No camera is selected, so the title and info texts keep whatever they showed last.
            if (_viewerIndex < 0) return;

            string name = SecurityCameraStore.GetCameraName(_viewerIndex) ?? "Camera";
            bool isActive = SecurityCameraStore.IsCameraActive(_viewerIndex);
            // The FOV shown is the store's live effective value, which changes with zooming. The
            // distance is the camera's stored setting.
            float fov = SecurityCameraStore.LiveEffectiveFOV;
            float dist = SecurityCameraStore.GetCameraRenderDistance(_viewerIndex);
            // The title counter is 1-based, so index 0 of 3 reads "(1/3)".
            int displayNum = (_viewerIndex) + 1;
            int total = SecurityCameraStore.GetCameraCount();

            if (_viewerCameraName != null)
                _viewerCameraName.text = $"{name}  ({displayNum}/{total})";

            if (_viewerInfoText != null)
            {
                // Clamping keeps a stored quality outside the name table from indexing past it.
                // For example, with four names a stored 7 shows the fourth name and -1 shows the
                // first.
                int quality = SecurityCameraStore.GetCameraQuality(_viewerIndex);
                string qualityName = SecurityCameraStore.QualityNames[
                    Mathf.Clamp(quality, 0, SecurityCameraStore.QualityCount - 1)];
                _viewerInfoText.text = $"FOV: {fov:F0}°  |  Dist: {dist:F0}m  |  {qualityName}";
            }

            if (_viewerStatusText != null)
            {
                // The LIVE or INACTIVE badge follows the camera's active flag, not whether a frame
                // was rendered.
                if (isActive)
                {
                    _viewerStatusText.text = "● LIVE";
                    _viewerStatusText.color = new Color(0.3f, 0.95f, 0.4f);
                }
                else
                {
                    _viewerStatusText.text = "○ INACTIVE";
                    _viewerStatusText.color = new Color(0.6f, 0.6f, 0.6f);
                }
            }
        }

        /// <summary>
        /// Assigns the active camera's RenderTexture to the feed image while the viewer is open.
        /// </summary>
        public static void UpdateViewerFeed()
        {
            // Does nothing unless the store reports the viewer as open. When it is open, the image
            // is pointed at the store's current render texture, so a replaced texture is picked up
            // on the next call.
            if (_viewerFeedImage == null || !SecurityCameraStore.IsViewerOpen) return;

            var rt = SecurityCameraStore.GetActiveRenderTexture();
            // A null texture leaves the previous frame on screen instead of blanking it.
            if (rt != null)
            {
                _viewerFeedImage.texture = rt;
            }
        }

        // ── Gizmo Controls ──

        private static void OnViewerZoom(float delta)
        {
            // Each live-control handler changes the store's offset and then redraws the value
            // texts. HandleKeyboardInput calls them once per call for each held key.
            SecurityCameraStore.AdjustLiveZoom(delta);
            RefreshViewerControls();
        }

        private static void OnViewerPan(float delta)
        {
            SecurityCameraStore.AdjustLiveYaw(delta);
            RefreshViewerControls();
        }

        private static void OnViewerTilt(float delta)
        {
            SecurityCameraStore.AdjustLivePitch(delta);
            RefreshViewerControls();
        }

        private static void OnViewerReset()
        {
            SecurityCameraStore.ResetLiveControls();
            RefreshViewerControls();
        }

        /// <summary>
        /// Rebuilds the zoom, pan and tilt readouts from the store's live values, then calls
        /// RefreshViewerUI so the info line's FOV follows zooming too.
        /// </summary>
        private static void RefreshViewerControls()
        {
            // Update zoom display
            if (_viewerZoomText != null)
            {
                // Zoom is the stored FOV divided by the live FOV. A stored 60 with a live 30 shows
                // "Zoom: 2.0x". Mathf.Max keeps the divisor at 1 or more, so a live FOV of 0
                // cannot divide by zero.
                float fov = SecurityCameraStore.LiveEffectiveFOV;
                // Without a viewed camera, 60 is used as the base FOV.
                float baseFOV = _viewerIndex >= 0 ? SecurityCameraStore.GetCameraFOV(_viewerIndex) : 60f;
                float zoomLevel = baseFOV / Mathf.Max(fov, 1f);
                _viewerZoomText.text = $"Zoom: {zoomLevel:F1}x";
            }

            // Update pan display
            if (_viewerPanText != null)
            {
                // Offsets are shown in whole degrees using the F0 format.
                float pan = SecurityCameraStore.LiveYawOffset;
                _viewerPanText.text = $"Pan: {pan:F0}°";
            }

            // Update tilt display
            if (_viewerTiltText != null)
            {
                float tilt = SecurityCameraStore.LivePitchOffset;
                _viewerTiltText.text = $"Tilt: {tilt:F0}°";
            }

            // Update the viewer title/info
            RefreshViewerUI();
        }

        // ── Keyboard handling for viewer ──

        public static void HandleKeyboardInput()
        {
            // Returns at once unless the store marks the viewer as open. The arrow and page keys
            // use GetKey, so each call while a key is held applies one more step of ±1. Reset uses
            // GetKeyDown, so it fires once per press of R.
            if (!SecurityCameraStore.IsViewerOpen) return;

            // Pan left/right
            if (UnityEngine.Input.GetKey(KeyCode.LeftArrow)) OnViewerPan(-1f);
            // Each key is checked on its own, so holding both arrows applies -1 and then +1 in the
            // same call.
            if (UnityEngine.Input.GetKey(KeyCode.RightArrow)) OnViewerPan(1f);

            // Tilt up/down
            if (UnityEngine.Input.GetKey(KeyCode.UpArrow)) OnViewerTilt(-1f);
            if (UnityEngine.Input.GetKey(KeyCode.DownArrow)) OnViewerTilt(1f);

            // Zoom in/out
            if (UnityEngine.Input.GetKey(KeyCode.PageUp)) OnViewerZoom(-1f);
            // PageUp passes -1 and PageDown +1 to AdjustLiveZoom; the zoom readout is then
            // computed from the resulting live FOV.
            if (UnityEngine.Input.GetKey(KeyCode.PageDown)) OnViewerZoom(1f);

            // Reset with R key
            if (UnityEngine.Input.GetKeyDown(KeyCode.R)) OnViewerReset();
        }

        // ═══════════════════════════════════
        //  SETTINGS MODAL LOGIC
        // ═══════════════════════════════════

        public static void ShowSettings(int index)
        {
            // Out-of-range indices, including a -1 passed from a closed viewer, leave the form
            // closed.
            if (index < 0 || index >= SecurityCameraStore.GetCameraCount()) return;

            _settingsIndex = index;

            // The form is filled from the store each time it opens, so edits left unsaved in an
            // earlier session never carry over.
            string name = SecurityCameraStore.GetCameraName(index) ?? "Camera";
            float fov = SecurityCameraStore.GetCameraFOV(index);
            float dist = SecurityCameraStore.GetCameraRenderDistance(index);
            bool isActive = SecurityCameraStore.IsCameraActive(index);

            if (_settingsNameInput != null) _settingsNameInput.text = name;
            if (_settingsFovInput != null) _settingsFovInput.text = fov.ToString("F0");
            if (_settingsDistInput != null) _settingsDistInput.text = dist.ToString("F0");

            // The active flag goes into the working copy, and the button shows it right away.
            _settingsActiveValue = isActive;
            UpdateSettingsActiveButton();

            // The raw stored quality becomes the working value. UpdateSettingsQualityText clamps
            // only what it displays, so cycling starts from the raw number.
            int quality = SecurityCameraStore.GetCameraQuality(index);
            _settingsQualityValue = quality;
            UpdateSettingsQualityText();

            // The form opens on top without hiding the list or the viewer beneath it.
            if (_settingsModal != null) _settingsModal.SetActive(true);
        }

        public static void HideSettings()
        {
            // Resetting the index makes a SAVE that arrives after closing do nothing.
            _settingsIndex = -1;
            if (_settingsModal != null) _settingsModal.SetActive(false);
        }

        /// <summary>
        /// Flips only the working copy; the store is untouched until SAVE.
        /// </summary>
        private static void ToggleSettingsActive()
        {
            _settingsActiveValue = !_settingsActiveValue;
            UpdateSettingsActiveButton();
        }

        /// <summary>
        /// Quality wraps at both ends. For example, if QualityCount were 4, then ► from 3 gives 0
        /// and ◄ from 0 gives 3.
        /// </summary>
        private static void CycleSettingsQuality(int direction)
        {
            int count = SecurityCameraStore.QualityCount;
            _settingsQualityValue += direction;
            if (_settingsQualityValue < 0) _settingsQualityValue = count - 1;
            if (_settingsQualityValue >= count) _settingsQualityValue = 0;
            UpdateSettingsQualityText();
        }

        private static void UpdateSettingsQualityText()
        {
            if (_settingsQualityText == null) return;

            // The index is clamped so the name lookup stays inside the table even for a raw value
            // outside it.
            int q = Mathf.Clamp(_settingsQualityValue, 0, SecurityCameraStore.QualityCount - 1);
            _settingsQualityText.text = SecurityCameraStore.QualityNames[q];

            // Colours exist only for indices 0 to 3; any other index keeps the text's previous
            // colour.
            switch (q)
            {
                case 0: _settingsQualityText.color = new Color(1f, 0.65f, 0.3f); break;      // Low - orange
                case 1: _settingsQualityText.color = new Color(0.31f, 0.76f, 0.97f); break;    // Medium - blue
                case 2: _settingsQualityText.color = new Color(0.3f, 0.95f, 0.4f); break;      // High - green
                case 3: _settingsQualityText.color = new Color(0.85f, 0.45f, 1f); break;       // Ultra - purple
            }
        }

        /// <summary>
        /// The button's label and colour mirror the working flag: green ACTIVE, or reddish OFF.
        /// </summary>
        private static void UpdateSettingsActiveButton()
        {
            if (_settingsActiveText != null)
            {
                _settingsActiveText.text = _settingsActiveValue ? "ACTIVE" : "OFF";
            }

            if (_settingsActiveBtn != null)
            {
                var img = _settingsActiveBtn.GetComponent<Image>();
                if (img != null)
                    img.color = _settingsActiveValue ? new Color(0.2f, 0.7f, 0.3f) : new Color(0.5f, 0.3f, 0.3f);
            }
        }

        private static void OnSaveSettings()
        {
            // No form is open, so there is nothing to save.
            if (_settingsIndex < 0) return;

            // Name
            string newName = _settingsNameInput != null ? _settingsNameInput.text : null;
            // An empty name field keeps the camera's current name.
            if (!string.IsNullOrEmpty(newName))
                SecurityCameraStore.SetCameraName(_settingsIndex, newName);

            // FOV
            if (_settingsFovInput != null &&
                float.TryParse(_settingsFovInput.text, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float newFov))
            {
                // Parsing with the invariant culture reads "45.5" the same on every system locale,
                // while "45,5" fails to parse and leaves the stored FOV unchanged.
                SecurityCameraStore.SetCameraFOV(_settingsIndex, newFov);
            }

            // Distance
            if (_settingsDistInput != null &&
                float.TryParse(_settingsDistInput.text, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float newDist))
            {
                // The distance field follows the same rule: text that does not parse leaves the
                // stored distance alone.
                SecurityCameraStore.SetCameraRenderDistance(_settingsIndex, newDist);
            }

            // Active
            SecurityCameraStore.SetCameraActive(_settingsIndex, _settingsActiveValue);

            // Quality
            SecurityCameraStore.SetCameraQuality(_settingsIndex, _settingsQualityValue);

            // The active flag and quality are written on every save. HideSettings runs only after
            // all the writes because it resets _settingsIndex to -1.
            HideSettings();

            // Refresh viewer info if it's open
            if (SecurityCameraStore.IsViewerOpen)
            {
                // The viewer's title and info line reflect the new name, distance and quality at
                // once.
                RefreshViewerUI();
            }

            // Refresh the list
            if (_page != null && _page.activeSelf)
            {
                // The list is rebuilt only when it is visible; otherwise the next Show rebuilds it
                // anyway.
                RefreshCameraList();
            }
        }

        // ═══════════════════════════════════
        //  PLACEMENT
        // ═══════════════════════════════════

        private static void OnPlaceCameraClicked()
        {
            // Validate eligible account and funds before entering placement mode
            if (!SecurityCameraStore.IsInitialized)
            {
                // The checks run in order and stop at the first failure, showing its message:
                // store initialized, below the camera maximum, eligible account selected, enough
                // balance, manager present.
                if (_errorText != null) _errorText.text = "Camera system not initialized.";
                return;
            }

            // The cap is checked here as well as on the button's enabled state, since the button
            // state can be out of date.
            if (SecurityCameraStore.GetCameraCount() >= SecurityCameraStore.GetMaxCameras())
            {
                if (_errorText != null) _errorText.text = "Maximum cameras reached!";
                return;
            }

            // Accounts are refreshed just before the checks, so the balance test sees current
            // account data.
            RefreshEligiblePaymentAccounts();
            var selectedAccount = GetSelectedPaymentAccount();
            if (selectedAccount == null)
            {
                if (_errorText != null) _errorText.text = "No eligible account. Game Funds and Paper Trading cannot be used.";
                return;
            }

            // The selected account must hold at least CAMERA_PRICE now, although nothing is
            // charged until the camera is placed.
            if (selectedAccount.Balance < CAMERA_PRICE)
            {
                // An account with a blank friendly name is called "selected account" in the
                // message.
                string insufficientAccountName = string.IsNullOrWhiteSpace(selectedAccount.FriendlyName) ? "selected account" : selectedAccount.FriendlyName;
                if (_errorText != null) _errorText.text = $"Insufficient funds in {insufficientAccountName}. Need ${CAMERA_PRICE:N0}.";
                return;
            }

            // The manager instance is what actually starts placement; without it the same
            // not-initialized message is shown.
            var manager = SecurityCameraManager.Instance;
            if (manager == null)
            {
                if (_errorText != null) _errorText.text = "Camera system not initialized.";
                return;
            }

            // The page and the app are closed before placement starts. The purchase is armed only
            // if the store then reports placement mode as active, so a placement that never
            // started leaves nothing pending.
            Hide();
            _onCloseApp?.Invoke();
            manager.EnterPlacementMode();

            if (SecurityCameraStore.IsPlacementMode)
            {
                // Only the account number is kept; OnPlacementSucceeded looks the account up again
                // before charging it.
                ArmPendingPlacementPurchase(selectedAccount.AccountNumber);
            }
            else
            {
                ClearPendingPlacementPurchase();
            }
        }

        private static void OnRemoveCameraClicked(string id)
        {
            // Removal is by id, and the full rebuild that follows also re-evaluates the place
            // button against the new count.
            SecurityCameraStore.RemoveCamera(id);
            RefreshCameraList();
        }

        /// <summary>
        /// Placement ended without a camera, so no charge may follow.
        /// </summary>
        public static void OnPlacementCancelled()
        {
            ClearPendingPlacementPurchase();
        }

        public static void OnPlacementSucceeded(string placedCameraId)
        {
            // Only placements armed by OnPlaceCameraClicked are charged; any other successful
            // placement returns here untouched.
            if (!_pendingPlacementPurchase)
                return;

            string accountNumber = _pendingPlacementAccountNumber;
            // The pending state is cleared before any charge is attempted, so a repeated call
            // returns at the guard above.
            ClearPendingPlacementPurchase();

            // Without a stored account number or a bank controller, the just-placed camera is
            // removed and a failure alert is sent.
            if (string.IsNullOrEmpty(accountNumber) || _bankController == null)
            {
                if (!string.IsNullOrEmpty(placedCameraId))
                    SecurityCameraStore.RemoveCamera(placedCameraId);
                BankContact.NotifyPurchaseAlert(
                    "❌ Camera Purchase Failed\nUnable to resolve payment account.\nCamera was removed.");
                return;
            }

            // The account is fetched fresh by number, because its balance may have changed while
            // the player was placing the camera.
            var selectedAccount = _bankController.GetAccountByNumber(accountNumber);
            string accountLabel = selectedAccount != null && !string.IsNullOrWhiteSpace(selectedAccount.FriendlyName)
                ? selectedAccount.FriendlyName
                : "Account";

            // Short-circuit order matters: the withdrawal is attempted only after the account
            // exists, is still eligible and still holds the price. Its description includes the
            // account label.
            bool success = selectedAccount != null
                && IsEligiblePaymentAccount(selectedAccount)
                && selectedAccount.Balance >= CAMERA_PRICE
                && _bankController.TryWithdrawFromAccount(accountNumber, CAMERA_PRICE, "Security Camera Purchase (" + accountLabel + ")");

            if (!success)
            {
                if (!string.IsNullOrEmpty(placedCameraId))
                    SecurityCameraStore.RemoveCamera(placedCameraId);

                // The alert reports a balance of 0 when the account could no longer be found.
                float availableBalance = selectedAccount != null ? selectedAccount.Balance : 0f;
                BankContact.NotifyPurchaseAlert(
                    $"❌ Camera Purchase Failed\nNeed ${CAMERA_PRICE:N0}\nAvailable: ${availableBalance:N2}\nCamera was removed.");
                return;
            }

            // Reached only after TryWithdrawFromAccount reported success.
            BankContact.NotifyPurchase($"📷 Security Camera Purchased\nCharged ${CAMERA_PRICE:N0} from {accountLabel}");
        }

        private static void ArmPendingPlacementPurchase(string accountNumber)
        {
            // An empty account number leaves the purchase disarmed, so OnPlacementSucceeded will
            // not try to charge.
            _pendingPlacementPurchase = !string.IsNullOrEmpty(accountNumber);
            _pendingPlacementAccountNumber = _pendingPlacementPurchase ? accountNumber : null;
        }

        private static void ClearPendingPlacementPurchase()
        {
            _pendingPlacementPurchase = false;
            _pendingPlacementAccountNumber = null;
        }

        /// <summary>
        /// Each click moves the selection to the next eligible account, wrapping around. An empty
        /// list shows the no-account error instead.
        /// </summary>
        private static void CyclePaymentAccount()
        {
            RefreshEligiblePaymentAccounts();

            if (_eligiblePaymentAccounts.Count == 0)
            {
                if (_errorText != null) _errorText.text = "No eligible account. Game Funds and Paper Trading cannot be used.";
                return;
            }

            int currentIndex = _eligiblePaymentAccounts.FindIndex(a => a.AccountNumber == _selectedPaymentAccountNumber);
            // FindIndex returns -1 when the current selection is missing, so (-1 + 1) % n selects
            // the first account. With three accounts, index 2 goes to (2 + 1) % 3 = 0.
            int nextIndex = (currentIndex + 1) % _eligiblePaymentAccounts.Count;
            _selectedPaymentAccountNumber = _eligiblePaymentAccounts[nextIndex].AccountNumber;

            UpdateAccountSelectorUi();
            // A successful change clears any earlier error, such as an insufficient-funds message.
            if (_errorText != null)
                _errorText.text = "";
        }

        private static void RefreshEligiblePaymentAccounts()
        {
            // The eligible list is rebuilt from all bank accounts, so accounts added, removed or
            // renamed since the last refresh are reflected.
            _eligiblePaymentAccounts.Clear();
            var allAccounts = _bankController?.GetAllAccounts();
            if (allAccounts != null)
            {
                for (int i = 0; i < allAccounts.Count; i++)
                {
                    var account = allAccounts[i];
                    if (IsEligiblePaymentAccount(account))
                        _eligiblePaymentAccounts.Add(account);
                }
            }

            // A previous selection is kept only if its account number is still in the eligible
            // list.
            bool previousSelectionValid = !string.IsNullOrEmpty(_selectedPaymentAccountNumber) &&
                                          _eligiblePaymentAccounts.Exists(a => a.AccountNumber == _selectedPaymentAccountNumber);

            if (!previousSelectionValid)
            {
                if (_eligiblePaymentAccounts.Count > 0)
                {
                    // The fallback prefers the first account that can afford a camera, then the
                    // first eligible one. With accounts A at $500 and B at $2,000, B is chosen.
                    var fallbackAccount = _eligiblePaymentAccounts.Find(a => a.Balance >= CAMERA_PRICE)
                                          ?? _eligiblePaymentAccounts[0];
                    _selectedPaymentAccountNumber = fallbackAccount.AccountNumber;
                }
                else
                {
                    _selectedPaymentAccountNumber = null;
                }
            }

            // The selector's text, colour and enabled state are updated on every refresh, whether
            // or not the selection changed.
            UpdateAccountSelectorUi();
        }

        private static BankSubAccount GetSelectedPaymentAccount()
        {
            // Returns the selected eligible account, or null when the eligible list is empty.
            if (_eligiblePaymentAccounts.Count == 0)
                return null;

            if (!string.IsNullOrEmpty(_selectedPaymentAccountNumber))
            {
                var selected = _eligiblePaymentAccounts.Find(a => a.AccountNumber == _selectedPaymentAccountNumber);
                if (selected != null)
                    return selected;
            }

            // If the stored number is not in the list, the first eligible account is used and
            // written back as the selection, so this getter can change the selection.
            var fallback = _eligiblePaymentAccounts[0];
            _selectedPaymentAccountNumber = fallback.AccountNumber;
            return fallback;
        }

        private static bool IsEligiblePaymentAccount(BankSubAccount account)
        {
            // An account is rejected when it is null, has no number, matches one fixed account
            // number ignoring case, is named exactly "Game Funds" ignoring case, or has "Paper
            // Trading" anywhere in its name.
            if (account == null || string.IsNullOrEmpty(account.AccountNumber))
                return false;

            // Explicitly exclude legacy/game paper sources from camera funding.
            if (string.Equals(account.AccountNumber, "PAPER00000000", StringComparison.OrdinalIgnoreCase))
                return false;

            if (string.Equals(account.FriendlyName, "Game Funds", StringComparison.OrdinalIgnoreCase))
                return false;

            // This is a substring test, so a name such as "My paper trading 2" is also excluded.
            if (!string.IsNullOrEmpty(account.FriendlyName) &&
                account.FriendlyName.IndexOf("Paper Trading", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }

            return true;
        }

        private static void UpdateAccountSelectorUi()
        {
            bool hasEligibleAccounts = _eligiblePaymentAccounts.Count > 0;
            // This call can itself reset the selection to the first eligible account.
            var selected = GetSelectedPaymentAccount();

            if (_accountCycleText != null)
            {
                if (selected == null)
                {
                    _accountCycleText.text = "No eligible account (Game Funds / Paper Trading excluded)";
                    _accountCycleText.color = new Color(1f, 0.55f, 0.42f);
                }
                else
                {
                    string name = string.IsNullOrWhiteSpace(selected.FriendlyName) ? "Account" : selected.FriendlyName;
                    // Only the last four characters are shown: "1234567890" becomes "****7890". A
                    // number of four characters or fewer is shown in full after the stars.
                    string acct = selected.AccountNumber.Length > 4
                        ? selected.AccountNumber.Substring(selected.AccountNumber.Length - 4)
                        : selected.AccountNumber;
                    _accountCycleText.text = $"{name} (****{acct})  |  ${selected.Balance:N2}  |  CLICK TO CHANGE";
                    // The text turns amber when the selected account cannot cover CAMERA_PRICE,
                    // while still allowing that account to be chosen.
                    _accountCycleText.color = selected.Balance >= CAMERA_PRICE
                        ? Color.white
                        : new Color(1f, 0.76f, 0.45f);
                }
            }

            if (_accountCycleButton != null)
            {
                // With no eligible accounts the selector is disabled and greyed, so
                // CyclePaymentAccount cannot be reached through it.
                var btn = _accountCycleButton.GetComponent<Button>();
                if (btn != null)
                    btn.interactable = hasEligibleAccounts;

                var img = _accountCycleButton.GetComponent<Image>();
                if (img != null)
                    img.color = hasEligibleAccounts ? new Color(0.18f, 0.22f, 0.3f, 1f) : new Color(0.26f, 0.26f, 0.26f, 1f);
            }
        }

        // ═══════════════════════════════════
        //  UI HELPERS
        // ═══════════════════════════════════

        private static void UpdateCameraCount(int current, int max)
        {
            if (_cameraCountText != null)
                _cameraCountText.text = $"Cameras: {current}/{max}";
        }

        /// <summary>
        /// Enables or disables the place button and swaps its colour between blue and grey to
        /// match.
        /// </summary>
        private static void UpdatePlaceButton(bool canPlace)
        {
            if (_placeButton == null) return;
            var btn = _placeButton.GetComponent<Button>();
            if (btn != null) btn.interactable = canPlace;
            var img = _placeButton.GetComponent<Image>();
            if (img != null)
                img.color = canPlace ? new Color(0.2f, 0.55f, 0.75f) : new Color(0.3f, 0.3f, 0.3f);
        }

        private static GameObject CreateBottomButton(Transform parent, string label, Color bgColor, Action onClick)
        {
            // Adding the Image first also gives the object a RectTransform, since UI graphics
            // require one. That is why the GetComponent below finds it.
            GameObject go = new GameObject("PlaceBtn");
            go.AddComponent<Image>().color = bgColor;
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.15f, 0.02f);
            rt.anchorMax = new Vector2(0.85f, 0.07f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            // A Button with no explicit targetGraphic; clicks go through the proxy's registered id
            // to onClick.
            var btn = go.AddComponent<Button>();
            var proxy = go.AddComponent<ButtonActionProxy>();
            proxy.SetId(ButtonActionProxy.Register(onClick));
            btn.onClick.AddListener((Action)proxy.Invoke);

            var labelObj = _createText(go.transform, label, 15, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            labelObj.rectTransform.anchorMin = Vector2.zero;
            labelObj.rectTransform.anchorMax = Vector2.one;
            labelObj.rectTransform.offsetMin = Vector2.zero;
            labelObj.rectTransform.offsetMax = Vector2.zero;

            return go;
        }

        private static GameObject CreateRowButton(Transform parent, string label, Color bgColor, Vector2 anchorMin, Vector2 anchorMax, Action onClick)
        {
            // Same wiring as the bottom button, but the caller supplies the anchors, and the label
            // is 11 point to fit inside a 55-tall row.
            GameObject go = new GameObject("Btn_" + label);
            go.AddComponent<Image>().color = bgColor;
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            var btn = go.AddComponent<Button>();
            var proxy = go.AddComponent<ButtonActionProxy>();
            proxy.SetId(ButtonActionProxy.Register(onClick));
            btn.onClick.AddListener((Action)proxy.Invoke);

            var labelObj = _createText(go.transform, label, 11, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            labelObj.rectTransform.anchorMin = Vector2.zero;
            labelObj.rectTransform.anchorMax = Vector2.one;
            labelObj.rectTransform.offsetMin = Vector2.zero;
            labelObj.rectTransform.offsetMax = Vector2.zero;

            return go;
        }

        /// <summary>
        /// Identical to CreateRowButton except for the 13-point label; the modals use it for their
        /// larger buttons.
        /// </summary>
        private static GameObject CreateAnchoredButton(Transform parent, string label, Color bgColor, Vector2 anchorMin, Vector2 anchorMax, Action onClick)
        {
            GameObject go = new GameObject("Btn_" + label);
            go.AddComponent<Image>().color = bgColor;
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            var btn = go.AddComponent<Button>();
            var proxy = go.AddComponent<ButtonActionProxy>();
            proxy.SetId(ButtonActionProxy.Register(onClick));
            btn.onClick.AddListener((Action)proxy.Invoke);

            var labelObj = _createText(go.transform, label, 13, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            labelObj.rectTransform.anchorMin = Vector2.zero;
            labelObj.rectTransform.anchorMax = Vector2.one;
            labelObj.rectTransform.offsetMin = Vector2.zero;
            labelObj.rectTransform.offsetMax = Vector2.zero;

            return go;
        }

        private static InputField CreateInputField(Transform parent, string placeholder, Vector2 anchorMin, Vector2 anchorMax)
        {
            // Builds an InputField from parts: a background Image, a Text for the typed value and
            // an italic grey placeholder. Both texts are inset 5% from each side.
            GameObject go = new GameObject("InputField");
            go.AddComponent<Image>().color = new Color(0.15f, 0.15f, 0.2f);
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            var textObj = new GameObject("Text");
            textObj.transform.SetParent(go.transform, false);
            var text = textObj.AddComponent<Text>();
            text.font = _font;
            text.fontSize = 14;
            text.color = Color.white;
            text.alignment = TextAnchor.MiddleLeft;
            // Rich text is off, so tags typed into a name are shown literally instead of being
            // interpreted.
            text.supportRichText = false;
            var textRT = textObj.GetComponent<RectTransform>();
            textRT.anchorMin = new Vector2(0.05f, 0);
            textRT.anchorMax = new Vector2(0.95f, 1);
            textRT.offsetMin = Vector2.zero;
            textRT.offsetMax = Vector2.zero;

            var placeholderObj = new GameObject("Placeholder");
            placeholderObj.transform.SetParent(go.transform, false);
            var placeholderText = placeholderObj.AddComponent<Text>();
            placeholderText.font = _font;
            placeholderText.fontSize = 14;
            placeholderText.color = new Color(0.4f, 0.4f, 0.4f);
            placeholderText.alignment = TextAnchor.MiddleLeft;
            placeholderText.text = placeholder;
            placeholderText.fontStyle = FontStyle.Italic;
            var placeholderRT = placeholderObj.GetComponent<RectTransform>();
            placeholderRT.anchorMin = new Vector2(0.05f, 0);
            placeholderRT.anchorMax = new Vector2(0.95f, 1);
            placeholderRT.offsetMin = Vector2.zero;
            placeholderRT.offsetMax = Vector2.zero;

            // The InputField is added after both child texts exist, so they can be assigned as its
            // text component and placeholder right away.
            var input = go.AddComponent<InputField>();
            input.textComponent = text;
            input.placeholder = placeholderText;
            // Starting empty shows the placeholder until ShowSettings fills in real values.
            input.text = "";
            // Typing stops at 20 characters.
            input.characterLimit = 20;

            return input;
        }
    }
}

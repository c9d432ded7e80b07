/*
 * Builds the uGUI parts of the bank interface that sit behind the settings modal: reusable game
 * tile buttons, the loan management page and the game purchase settings page, plus a dispatcher
 * that ticks whichever mini-games have an open modal. Each page builder creates its root under the
 * given parent, stores it in a field and leaves it inactive. The close button on each page hides
 * that page, reactivates _bankSettingsModal and sets the URL back to /settings. The game purchase
 * controls come back from ShopPaymentUI through out parameters into fields that
 * OnGamePurchaseSettingsClicked reads, so BuildGamePurchaseSettingsPage must run before that
 * handler. Game tile clicks go through ButtonActionProxy, which holds an id registered for the
 * callback rather than the delegate itself.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using Il2CppInterop.Runtime.Attributes;


namespace DradeNor;

public partial class BankController : MonoBehaviour
{
    // ==================== UI BUILDERS ====================

    [HideFromIl2Cpp]
    private void CreateGameButton(Transform parent, string title, string description, float yPosition, System.Action onClick, bool disabled = false, Color? bgColor = null)
    {
        GameObject btnObj = new GameObject(title + "Btn");
        btnObj.transform.SetParent(parent, false);
        // The Image is added before the RectTransform is read below, because adding a UI graphic
        // gives the object its RectTransform.
        var btnImage = btnObj.AddComponent<UnityEngine.UI.Image>();
        
        // Colour precedence: disabled wins over any bgColor, then a supplied bgColor is used,
        // otherwise the default dark green.
        if (disabled)
        {
            btnImage.color = new Color(0.15f, 0.15f, 0.15f, 0.5f);
        }
        else if (bgColor.HasValue)
        {
            btnImage.color = bgColor.Value;
        }
        else
        {
            btnImage.color = new Color(0.18f, 0.22f, 0.18f, 1f);
        }
        
        var btnRect = btnObj.GetComponent<RectTransform>();
        // Anchors are fractions of the parent, so the tile spans 90% of the width and a band 0.1
        // of the height starting at yPosition; for example, yPosition 0.3 covers 0.3 to 0.4.
        // Zeroed offsets make the tile follow the parent's size exactly.
        btnRect.anchorMin = new Vector2(0.05f, yPosition);
        btnRect.anchorMax = new Vector2(0.95f, yPosition + 0.1f);
        btnRect.offsetMin = Vector2.zero;
        btnRect.offsetMax = Vector2.zero;

        // A disabled tile, or one with no callback, gets no Button component at all, so it shows
        // its text but never reacts to clicks.
        if (!disabled && onClick != null)
        {
            // The callback is registered with ButtonActionProxy and only the returned id is stored
            // on the proxy; the Button's listener calls proxy.Invoke, which runs the registered
            // action.
            var btn = btnObj.AddComponent<UnityEngine.UI.Button>();
            var proxy = btnObj.AddComponent<ButtonActionProxy>();
            proxy.SetId(ButtonActionProxy.Register(onClick));
            btn.onClick.AddListener((UnityAction)proxy.Invoke);
        }

        // A tile counts as destructive when its custom colour is redder than it is green; for
        // example, (0.8, 0.2, 0.2) gives 0.8 > 0.2 and the title turns amber. Without bgColor a
        // tile is never destructive. Unlike the scrollable variant, blue is not compared.
        bool isDestructive = bgColor.HasValue && bgColor.Value.r > bgColor.Value.g;
        var descColor = disabled ? new Color(0.35f, 0.35f, 0.35f) : 
                       new Color(0.6f, 0.6f, 0.6f);
        
        // Title colour order: grey when disabled, amber when destructive, otherwise green.
        var titleText = disabled ? new Color(0.4f, 0.4f, 0.4f) : 
                       isDestructive ? new Color(1f, 0.8f, 0.3f) : 
                       new Color(0.4f, 0.9f, 0.4f);

        // The title fills the top part of the tile (0.5 to 0.95 of its height) and the description
        // the lower part (0.08 to 0.5), both inset 4% on each side.
        var textObj = CreateText(btnObj.transform, title, 16, FontStyle.Bold, TextAnchor.MiddleLeft, titleText);
        textObj.rectTransform.anchorMin = new Vector2(0.04f, 0.5f);
        textObj.rectTransform.anchorMax = new Vector2(0.96f, 0.95f);
        textObj.rectTransform.offsetMin = Vector2.zero;
        textObj.rectTransform.offsetMax = Vector2.zero;

        var descObj = CreateText(btnObj.transform, description, 10, FontStyle.Normal, TextAnchor.MiddleLeft, descColor);
        descObj.rectTransform.anchorMin = new Vector2(0.04f, 0.08f);
        descObj.rectTransform.anchorMax = new Vector2(0.96f, 0.5f);
        descObj.rectTransform.offsetMin = Vector2.zero;
        descObj.rectTransform.offsetMax = Vector2.zero;
    }


    /// <summary>
    /// This variant is for scrolling lists. It is placed in pixels from the parent's top edge
    /// instead of by anchor fractions, has no disabled state, and builds its text objects directly
    /// rather than through CreateText.
    /// </summary>
    private void CreateScrollableGameButton(Transform parent, string title, string description, float yPos, float height, System.Action onClick, Color bgColor)
    {
        GameObject btnObj = new GameObject(title + "Btn");
        btnObj.transform.SetParent(parent, false);
        var btnImage = btnObj.AddComponent<UnityEngine.UI.Image>();
        btnImage.color = bgColor;
        
        var btnRect = btnObj.GetComponent<RectTransform>();
        // This fallback covers the case where adding the Image did not bring a RectTransform with
        // it; the layout below needs one.
        if (btnRect == null) btnRect = btnObj.AddComponent<RectTransform>();
        // Anchors stretch across the parent's top edge and the pivot is the top centre, so yPos is
        // a pixel offset from the top (negative moves down) and height is in pixels. A sizeDelta x
        // of -10 makes the tile 10 pixels narrower than the parent, 5 on each side.
        btnRect.anchorMin = new Vector2(0f, 1f);
        btnRect.anchorMax = new Vector2(1f, 1f);
        btnRect.pivot = new Vector2(0.5f, 1f);
        btnRect.anchoredPosition = new Vector2(0f, yPos);
        btnRect.sizeDelta = new Vector2(-10f, height);

        // With a null callback the tile is shown without a Button.
        if (onClick != null)
        {
            var btn = btnObj.AddComponent<UnityEngine.UI.Button>();
            var proxy = btnObj.AddComponent<ButtonActionProxy>();
            proxy.SetId(ButtonActionProxy.Register(onClick));
            btn.onClick.AddListener((UnityAction)proxy.Invoke);
        }

        // Destructive here means red exceeds both green and blue; for example, (0.6, 0.3, 0.7) is
        // not destructive because blue is larger, so the title stays green.
        bool isDestructive = bgColor.r > bgColor.g && bgColor.r > bgColor.b;
        var titleColor = isDestructive ? new Color(1f, 0.8f, 0.3f) : new Color(0.4f, 0.9f, 0.4f);
        
        GameObject titleObj = new GameObject("Title");
        titleObj.transform.SetParent(btnObj.transform, false);
        var titleRect = titleObj.AddComponent<RectTransform>();
        titleRect.anchorMin = new Vector2(0.03f, 0.5f);
        titleRect.anchorMax = new Vector2(0.97f, 0.95f);
        titleRect.offsetMin = Vector2.zero;
        titleRect.offsetMax = Vector2.zero;
        
        // Both texts use the shared _font. The description here is size 11, against size 10 in
        // CreateGameButton.
        var titleText = titleObj.AddComponent<UnityEngine.UI.Text>();
        titleText.text = title;
        titleText.font = _font;
        titleText.fontSize = 16;
        titleText.fontStyle = FontStyle.Bold;
        titleText.alignment = TextAnchor.MiddleLeft;
        titleText.color = titleColor;
        
        GameObject descObj = new GameObject("Description");
        descObj.transform.SetParent(btnObj.transform, false);
        var descRect = descObj.AddComponent<RectTransform>();
        descRect.anchorMin = new Vector2(0.03f, 0.08f);
        descRect.anchorMax = new Vector2(0.97f, 0.5f);
        descRect.offsetMin = Vector2.zero;
        descRect.offsetMax = Vector2.zero;
        
        var descText = descObj.AddComponent<UnityEngine.UI.Text>();
        descText.text = description;
        descText.font = _font;
        descText.fontSize = 11;
        descText.fontStyle = FontStyle.Normal;
        descText.alignment = TextAnchor.MiddleLeft;
        descText.color = new Color(0.65f, 0.65f, 0.65f);
    }

    // ==================== GAMES ====================

    private void UpdateGames()
    { if (SnakeGame.IsModalActive) SnakeGame.Update();
            // Each game is checked on its own, so every modal that reports active is updated in
            // one call, in the fixed order listed, and inactive ones are skipped. Snake is checked
            // on the line above.
            if (global::DradeNor.Games.MinesweeperGame.IsModalActive) global::DradeNor.Games.MinesweeperGame.Update();
            if (StackerGame.IsModalActive) StackerGame.Update();
            if (WheelOfFortuneGame.IsModalActive) WheelOfFortuneGame.Update();
            if (PlinkoGame.IsModalActive) PlinkoGame.Update();
            if (CrashGame.IsModalActive) CrashGame.Update();
            if (CoinFlipGame.IsModalActive) CoinFlipGame.Update();
            if (DiceRollGame.IsModalActive) DiceRollGame.Update();
            if (HigherLowerGame.IsModalActive) HigherLowerGame.Update();
            if (TetrisGame.IsModalActive) TetrisGame.Update();
            if (MemoryMatchGame.IsModalActive) MemoryMatchGame.Update();
            if (ReactionTimeGame.IsModalActive) ReactionTimeGame.Update();
            if (BrickBreakerGame.IsModalActive) BrickBreakerGame.Update();
            if (FlappyBirdGame.IsModalActive) FlappyBirdGame.Update();
    }


    /// <summary>
    /// Builds the loan page: a modal shell with title and help text, a close button, a scrollable
    /// loan list card, and request and refresh buttons along the bottom.
    /// </summary>
    private void BuildLoanManagementPage(Transform parent)
    {
        DabLogger.Info(DabLogger.LogModule.LOAN, "BuildLoanManagementPage called");
        // The page box covers the middle 56% of the parent's width (0.22 to 0.78) and 68% of its
        // height (0.16 to 0.84).
        _loanManagementPage = CreateBox(parent, new Vector2(0.22f, 0.16f), new Vector2(0.78f, 0.84f));
        _loanManagementPage.name = "LoanManagementPage";
        ApplyModernModalShell(_loanManagementPage);

        var titleObj = CreateText(_loanManagementPage.transform, "LOAN MANAGEMENT", 22, FontStyle.Bold, TextAnchor.UpperCenter, new Color(1f, 0.72f, 0.36f));
        titleObj.rectTransform.anchorMin = new Vector2(0, 1);
        titleObj.rectTransform.anchorMax = new Vector2(1, 1);
        titleObj.rectTransform.pivot = new Vector2(0.5f, 1f);
        // The title has a fixed 48-pixel height and sits 8 pixels below the page's top edge,
        // whatever the page's size.
        titleObj.rectTransform.sizeDelta = new Vector2(0f, 48f);
        titleObj.rectTransform.anchoredPosition = new Vector2(0f, -8f);

        var helpObj = CreateText(_loanManagementPage.transform,
            "Review active loans, payment timers, and request new financing.",
            11, FontStyle.Italic, TextAnchor.UpperCenter, BankTheme.TextDim);
        helpObj.rectTransform.anchorMin = new Vector2(0.08f, 0.84f);
        helpObj.rectTransform.anchorMax = new Vector2(0.92f, 0.88f);
        helpObj.rectTransform.offsetMin = Vector2.zero;
        helpObj.rectTransform.offsetMax = Vector2.zero;

        // Closing hides this page, shows the settings modal and keeps the URL in step with the
        // visible page; _bankSettingsModal must exist by the time the button is clicked.
        var xBtnObj = UiBuilders.CreateButtonTopRight(_loanManagementPage.transform, "?", 40, 40, new Vector2(-10, -10), () => {
            _loanManagementPage.SetActive(false);
            _bankSettingsModal.SetActive(true);
            UpdateUrl("/settings");
        }, font: _font);
        var xBtnImg = xBtnObj.GetComponent<UnityEngine.UI.Image>();
        if (xBtnImg != null) xBtnImg.color = new Color(0.8f, 0.2f, 0.2f);

        // The list card takes the band from 0.19 to 0.74 of the page height, leaving room above
        // for the title and help text and below for the action buttons.
        GameObject loanListCard = CreateBox(_loanManagementPage.transform, new Vector2(0.05f, 0.19f), new Vector2(0.95f, 0.74f));
        loanListCard.name = "LoanListCard";
        var loanListImage = loanListCard.GetComponent<UnityEngine.UI.Image>();
        if (loanListImage != null) loanListImage.color = BankTheme.CardBg;
        var loanListOutline = loanListCard.AddComponent<Outline>();
        loanListOutline.effectColor = BankTheme.IsDark
            ? new Color(0.34f, 0.34f, 0.4f, 1f)
            : new Color(0.72f, 0.72f, 0.78f, 1f);
        loanListOutline.effectDistance = new Vector2(1f, -1f);

        var scrollObj = new GameObject("LoanScrollView");
        scrollObj.transform.SetParent(loanListCard.transform, false);
        var scrollRt = scrollObj.AddComponent<RectTransform>();
        scrollRt.anchorMin = new Vector2(0.02f, 0.02f);
        scrollRt.anchorMax = new Vector2(0.98f, 0.98f);
        scrollRt.offsetMin = Vector2.zero;
        scrollRt.offsetMax = Vector2.zero;
        // Only vertical scrolling is enabled.
        var scroll = scrollObj.AddComponent<ScrollRect>();
        scroll.horizontal = false;
        scroll.vertical = true;

        var viewportObj = new GameObject("Viewport");
        viewportObj.transform.SetParent(scrollObj.transform, false);
        var viewportRt = viewportObj.AddComponent<RectTransform>();
        viewportRt.anchorMin = Vector2.zero;
        viewportRt.anchorMax = Vector2.one;
        viewportRt.offsetMin = Vector2.zero;
        viewportRt.offsetMax = Vector2.zero;
        // RectMask2D clips rows to the viewport's rectangle. The nearly transparent Image (alpha
        // 0.01) has raycastTarget off, so it does not catch pointer events.
        viewportObj.AddComponent<RectMask2D>();
        var viewportImg = viewportObj.AddComponent<UnityEngine.UI.Image>();
        viewportImg.color = new Color(0, 0, 0, 0.01f);
        viewportImg.raycastTarget = false;

        var contentObj = new GameObject("Content");
        contentObj.transform.SetParent(viewportObj.transform, false);
        contentObj.name = "LoanListContent";
        DabLogger.Info(DabLogger.LogModule.LOAN, $"Loan list content created: {contentObj != null}");
        var contentRt = contentObj.AddComponent<RectTransform>();
        // Content hangs from the viewport's top edge with a top pivot, so any growth in height
        // extends it downward; 300 is only its starting height.
        contentRt.anchorMin = new Vector2(0f, 1f);
        contentRt.anchorMax = new Vector2(1f, 1f);
        contentRt.pivot = new Vector2(0.5f, 1f);
        contentRt.sizeDelta = new Vector2(0f, 300f);
        // The layout group sets each row's width but not its height, so every row added here must
        // set its own height. The ContentSizeFitter then resizes Content to the preferred total,
        // which gives the ScrollRect its range; for example, two 80-pixel rows give 10 + 80 + 10 +
        // 80 + 10 = 190.
        var layout = contentObj.AddComponent<VerticalLayoutGroup>();
        layout.childControlHeight = false;
        layout.childControlWidth = true;
        layout.childForceExpandHeight = false;
        layout.childForceExpandWidth = true;
        layout.spacing = 10f;
        layout.padding = new RectOffset(10, 10, 10, 10);
        contentObj.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        // The ScrollRect is pointed at Content as the part that moves and at Viewport as the
        // visible bounds.
        scroll.content = contentRt;
        scroll.viewport = viewportRt;

        // The request button is built by hand, not through CreateGameButton, and its GameObject
        // name is passed again to StyleButtonInRoot below.
        var requestLoanBtnObj = new GameObject("RequestNewLoanButton");
        requestLoanBtnObj.transform.SetParent(_loanManagementPage.transform, false);
        var requestLoanRt = requestLoanBtnObj.AddComponent<RectTransform>();
        requestLoanRt.anchorMin = new Vector2(0.08f, 0.05f);
        requestLoanRt.anchorMax = new Vector2(0.62f, 0.14f);
        requestLoanRt.offsetMin = Vector2.zero;
        requestLoanRt.offsetMax = Vector2.zero;
        var requestLoanImg = requestLoanBtnObj.AddComponent<UnityEngine.UI.Image>();
        requestLoanImg.color = new Color(1f, 0.72f, 0.36f);
        var requestLoanBtn = requestLoanBtnObj.AddComponent<Button>();
        // targetGraphic is set so the Button's colour transitions act on this Image.
        requestLoanBtn.targetGraphic = requestLoanImg;
        requestLoanBtn.onClick.AddListener((System.Action)(() => OnRequestLoanClicked()));
        var requestLoanTextObj = new GameObject("Text");
        requestLoanTextObj.transform.SetParent(requestLoanBtnObj.transform, false);
        var requestLoanTextRt = requestLoanTextObj.AddComponent<RectTransform>();
        requestLoanTextRt.anchorMin = Vector2.zero; requestLoanTextRt.anchorMax = Vector2.one; requestLoanTextRt.offsetMin = Vector2.zero; requestLoanTextRt.offsetMax = Vector2.zero;
        var requestLoanText = requestLoanTextObj.AddComponent<Text>();
        requestLoanText.text = "REQUEST NEW LOAN"; requestLoanText.font = _font; requestLoanText.fontSize = 16; requestLoanText.fontStyle = FontStyle.Bold; requestLoanText.alignment = TextAnchor.MiddleCenter; requestLoanText.color = Color.black;

        var refreshLoansBtnObj = new GameObject("RefreshLoansButton");
        refreshLoansBtnObj.transform.SetParent(_loanManagementPage.transform, false);
        var refreshLoansRt = refreshLoansBtnObj.AddComponent<RectTransform>();
        refreshLoansRt.anchorMin = new Vector2(0.66f, 0.05f);
        refreshLoansRt.anchorMax = new Vector2(0.92f, 0.14f);
        refreshLoansRt.offsetMin = Vector2.zero;
        refreshLoansRt.offsetMax = Vector2.zero;
        var refreshLoansImg = refreshLoansBtnObj.AddComponent<UnityEngine.UI.Image>();
        refreshLoansImg.color = BankTheme.CardBg;
        var refreshLoansBtn = refreshLoansBtnObj.AddComponent<Button>();
        refreshLoansBtn.targetGraphic = refreshLoansImg;
        // Refresh reloads the loan data first and then rebuilds the list, so the rows reflect what
        // LoadUserLoans just loaded.
        refreshLoansBtn.onClick.AddListener((System.Action)(() =>
        {
            LoadUserLoans();
            RebuildLoansList();
        }));
        var refreshTextObj = new GameObject("Text");
        refreshTextObj.transform.SetParent(refreshLoansBtnObj.transform, false);
        var refreshTextRt = refreshTextObj.AddComponent<RectTransform>();
        refreshTextRt.anchorMin = Vector2.zero; refreshTextRt.anchorMax = Vector2.one; refreshTextRt.offsetMin = Vector2.zero; refreshTextRt.offsetMax = Vector2.zero;
        var refreshText = refreshTextObj.AddComponent<Text>();
        refreshText.text = "REFRESH"; refreshText.font = _font; refreshText.fontSize = 14; refreshText.fontStyle = FontStyle.Bold; refreshText.alignment = TextAnchor.MiddleCenter; refreshText.color = BankTheme.TextPrimary;

        _loanManagementExternalButton = requestLoanBtnObj;
        // These strings must match the names given to the two button GameObjects above.
        StyleButtonInRoot(_loanManagementPage, "RequestNewLoanButton", true, false, true);
        StyleButtonInRoot(_loanManagementPage, "RefreshLoansButton", false, false, true);

        // The page starts hidden; nothing in this builder shows it.
        _loanManagementPage.SetActive(false);
    }

    private void BuildGamePurchaseSettingsPage(Transform parent)
    {
        // The page box spans the middle half of the parent's width (0.25 to 0.75) and 0.2 to 0.8
        // of its height. It uses the ModalBg theme colour when the box has an Image.
        _gamePurchaseSettingsPage = CreateBox(parent, new Vector2(0.25f, 0.20f), new Vector2(0.75f, 0.80f));
        _gamePurchaseSettingsPage.name = "GamePurchaseSettingsPage";
        var bgImage = _gamePurchaseSettingsPage.GetComponent<UnityEngine.UI.Image>();
        if (bgImage != null) bgImage.color = BankTheme.ModalBg;

        // Header
        var headerObj = CreateText(_gamePurchaseSettingsPage.transform, "🎯 GAME PURCHASE INTEGRATION", 22, FontStyle.Bold, TextAnchor.UpperCenter, new Color(0.13f, 0.83f, 0.39f));
        headerObj.rectTransform.anchorMin = new Vector2(0, 1);
        headerObj.rectTransform.anchorMax = new Vector2(1, 1);
        headerObj.rectTransform.pivot = new Vector2(0.5f, 1f);
        headerObj.rectTransform.sizeDelta = new Vector2(0f, 50f);
        // The header is 50 pixels tall and sits 20 pixels below the top edge.
        headerObj.rectTransform.anchoredPosition = new Vector2(0f, -20f);

        // The close behaviour matches the loan page: hide this page, show the settings modal and
        // reset the URL to /settings.
        var xBtnObj = UiBuilders.CreateButtonTopRight(_gamePurchaseSettingsPage.transform, "X", 40, 40, new Vector2(-10, -10), () => {
            _gamePurchaseSettingsPage.SetActive(false);
            _bankSettingsModal.SetActive(true);
            UpdateUrl("/settings");
        }, font: _font);
        var xBtnImg = xBtnObj.GetComponent<UnityEngine.UI.Image>();
        if (xBtnImg != null) xBtnImg.color = new Color(0.8f, 0.2f, 0.2f);

        // Content container with dropdowns
        GameObject contentObj = new GameObject("Content");
        contentObj.transform.SetParent(_gamePurchaseSettingsPage.transform, false);
        var contentRect = contentObj.AddComponent<RectTransform>();
        contentRect.anchorMin = new Vector2(0f, 1f);
        contentRect.anchorMax = new Vector2(1f, 1f);
        contentRect.pivot = new Vector2(0.5f, 1f);
        // Content starts 70 pixels below the page top, under the header. It is 40 pixels narrower
        // than the page (20 on each side) and has a fixed height of 500 pixels.
        contentRect.anchoredPosition = new Vector2(0f, -70f);
        contentRect.sizeDelta = new Vector2(-40f, 500f);

        // Build enhanced UI with account dropdown
        ShopPaymentUI.BuildGamePurchaseSettings(_gamePurchaseSettingsPage, contentRect, this,
            out _gamePurchaseEnableToggle, out _gamePurchaseAccountDropdown, out _gamePurchaseStatusText);

        // ShopPaymentUI fills the toggle, dropdown and status-text fields through the out
        // parameters, and OnGamePurchaseSettingsClicked reads them later. The page then starts
        // hidden.
        _gamePurchaseSettingsPage.SetActive(false);
    }

    // ==================== PAGE: GAME PURCHASE SETTINGS ====================

    [HideFromIl2Cpp]
    private void OnGamePurchaseSettingsClicked()
    {
        // The URL is set first, then the page is activated, and only then are its controls brought
        // up to date, on every open.
        UpdateUrl("/settings/game-purchase");
        _gamePurchaseSettingsPage.SetActive(true);

        // Load current enable state
        if (_gamePurchaseEnableToggle != null)
        {
            // The toggle is reset from ShopPaymentIntegration.EnableBankPayments on each open, so
            // it shows the current value rather than the last one the page displayed.
            _gamePurchaseEnableToggle.isOn = ShopPaymentIntegration.EnableBankPayments;
        }

        // Refresh account dropdown if created
        if (_gamePurchaseAccountDropdown != null && _gamePurchaseStatusText != null)
        {
            // The dropdown is refreshed only when both it and the status text exist, since
            // RefreshAccountDropdown is given both; if either is null, nothing is refreshed here.
            ShopPaymentUI.RefreshAccountDropdown(_gamePurchaseAccountDropdown, _gamePurchaseStatusText, this);
        }
    }

}

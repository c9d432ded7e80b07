/*
 * Builds and runs a furniture purchase page inside the bank UI, where the player picks a paying
 * account and buys catalog items with bank funds. BuildFurnitureShopPage creates the layout once
 * and leaves it hidden. It stores the account label, the status text and the scroll content
 * RectTransform in fields that the other methods fill later. RefreshFurnitureAccounts filters
 * _subAccounts into _furnitureEligibleAccounts, and the arrow buttons step
 * _furnitureSelectedAccountIndex through that list. RefreshFurnitureShopItems rebuilds one card
 * per catalog entry. Each card's Purchase button calls PurchaseFurnitureItem, which validates,
 * withdraws from the selected account, then adds the item to the player's inventory.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.ItemFramework;

namespace DradeNor
{
    public partial class BankController
    {
        #region FurnitureShopPage Construction
        /// <summary>
        /// Builds the page once under parent and ends with it hidden. If the dependency check
        /// fails, it returns after drawing the warning panel, so this call creates no account row,
        /// status text or scroll view. Their fields stay as they were, and
        /// RefreshFurnitureShopItems and UpdateFurnitureAccountLabel return early while they are
        /// null. HideFromIl2Cpp keeps these managed-only methods out of IL2CPP type registration.
        /// </summary>
        [HideFromIl2Cpp]
        private void BuildFurnitureShopPage(Transform parent)
        {
            // Anchors are fractions of the parent, so the page covers the middle 70% of the width
            // and 84% of the height.
            _furnitureShopPage = CreateBox(parent, new Vector2(0.15f, 0.08f),
                                                   new Vector2(0.85f, 0.92f));
            _furnitureShopPage.name = "FurnitureShopPage";

            // CreateBox is expected to add an Image, and the null check lets the build continue
            // without tinting if it does not.
            var bgImage = _furnitureShopPage.GetComponent<Image>();
            if (bgImage != null) bgImage.color = BankTheme.PanelBg;

            // Back button
            var backBtn = UiBuilders.CreateButton(_furnitureShopPage.transform, "< Back", 0f, 96f, 30f, () =>
            {
                // Back hides this page, reopens the settings modal and sets the path to
                // "/settings". The close button below does exactly the same, so both lead to the
                // same place.
                _furnitureShopPage.SetActive(false);
                _bankSettingsModal.SetActive(true);
                UpdateUrl("/settings");
            }, _font);
            var backBtnRT = backBtn.GetComponent<RectTransform>();
            backBtnRT.anchorMin = new Vector2(0f, 1f);
            backBtnRT.anchorMax = new Vector2(0f, 1f);
            backBtnRT.pivot = new Vector2(0f, 1f);
            // With anchors and pivot both at the top-left corner, (12, -8) puts the button 12
            // units right of and 8 units below that corner.
            backBtnRT.anchoredPosition = new Vector2(12f, -8f);

            // Close button
            var furnitureCloseBtn = UiBuilders.CreateButtonTopRight(_furnitureShopPage.transform, "✕", 40f, 40f, new Vector2(-10f, -8f),
                () =>
                {
                    _furnitureShopPage.SetActive(false);
                    _bankSettingsModal.SetActive(true);
                    UpdateUrl("/settings");
                }, _font);
            var furnitureCloseBtnImg = furnitureCloseBtn.GetComponent<Image>();
            if (furnitureCloseBtnImg != null) furnitureCloseBtnImg.color = new Color(0.8f, 0.2f, 0.2f);

            // Divider
            var furnitureDivider = CreateBox(_furnitureShopPage.transform, new Vector2(0.03f, 0.933f), new Vector2(0.97f, 0.937f));
            var furnitureDividerImg = furnitureDivider.GetComponent<Image>();
            // The divider reuses FurnitureBlue's RGB at 0.9 alpha, so it matches the title colour
            // slightly faded.
            if (furnitureDividerImg != null) furnitureDividerImg.color = new Color(FurnitureBlue.r, FurnitureBlue.g, FurnitureBlue.b, 0.9f);

            // Title
            var furnitureTitle = CreateText(_furnitureShopPage.transform, "FURNITURE SHOP", 24, FontStyle.Bold, TextAnchor.UpperCenter, FurnitureBlue);
            furnitureTitle.rectTransform.anchorMin = new Vector2(0.15f, 0.935f);
            furnitureTitle.rectTransform.anchorMax = new Vector2(0.85f, 0.99f);
            // Zero offsets make the text rect match its anchor band exactly (0.935–0.99 of the
            // page height). The subtitle below uses the same pattern in the 0.900–0.935 band.
            furnitureTitle.rectTransform.offsetMin = Vector2.zero;
            furnitureTitle.rectTransform.offsetMax = Vector2.zero;

            // Subtitle
            var furnitureSubtitle = CreateText(_furnitureShopPage.transform, "Purchase custom shelves for your properties", 12, FontStyle.Italic, TextAnchor.UpperCenter, BankTheme.TextDim);
            furnitureSubtitle.rectTransform.anchorMin = new Vector2(0.15f, 0.900f);
            furnitureSubtitle.rectTransform.anchorMax = new Vector2(0.85f, 0.935f);
            furnitureSubtitle.rectTransform.offsetMin = Vector2.zero;
            furnitureSubtitle.rectTransform.offsetMax = Vector2.zero;

            // Check if S1MAPI is available, show message if not
            bool s1mAPIAvailable = CustomFurnitureManager.IsS1MAPIAvailable();
            
            // Only look for model files if S1MAPI is available
            bool hasModels = false;
            // The scan stops at the first catalog entry with a model file, so hasModels is true if
            // any entry has one. With an empty catalog it stays false.
            if (s1mAPIAvailable)
            {
                var catalog = CustomFurnitureManager.Catalog;
                foreach (var entry in catalog)
                {
                    if (CustomFurnitureManager.HasModelFile(entry))
                    {
                        hasModels = true;
                        break;
                    }
                }
            }
            
            // There are three outcomes. Without the dependency, a warning shows and the build
            // stops. With the dependency but no models, a banner shows and the normal UI is still
            // built. Otherwise only the normal UI is built.
            if (!s1mAPIAvailable)
            {
                // S1MAPI is missing - show message
                var missingAPI = CreateBox(_furnitureShopPage.transform, new Vector2(0.08f, 0.25f), new Vector2(0.92f, 0.78f));
                var missingAPIImg = missingAPI.GetComponent<Image>();
                if (missingAPIImg != null) missingAPIImg.color = new Color(0.1f, 0.06f, 0.06f, 0.98f);

                var missingAPITitle = CreateText(missingAPI.transform, "⚠  MISSING DEPENDENCY", 18, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(1f, 0.35f, 0.35f));
                missingAPITitle.rectTransform.anchorMin = new Vector2(0.05f, 0.7f);
                missingAPITitle.rectTransform.anchorMax = new Vector2(0.95f, 0.9f);
                missingAPITitle.rectTransform.offsetMin = Vector2.zero;
                missingAPITitle.rectTransform.offsetMax = Vector2.zero;

                var missingAPIDesc = CreateText(missingAPI.transform, "The S1MAPI library is required\nto use custom furniture.\n\nDownload it from:\nmodfiles.example\nProfile  →  Extra Files", 14, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.75f, 0.75f, 0.75f));
                missingAPIDesc.rectTransform.anchorMin = new Vector2(0.05f, 0.1f);
                missingAPIDesc.rectTransform.anchorMax = new Vector2(0.95f, 0.68f);
                missingAPIDesc.rectTransform.offsetMin = Vector2.zero;
                missingAPIDesc.rectTransform.offsetMax = Vector2.zero;
                
                // Hide the shop for S1MAPI
                _furnitureShopPage.SetActive(false);
                // Returning here skips the account row, status text and scroll view entirely, so
                // the warning panel is the page's only content.
                return; // Exit early - don't build normal UI when S1MAPI is missing
            }
            else if (!hasModels)
            {
                // S1MAPI is available but models are missing
                var missingPanel = CreateBox(_furnitureShopPage.transform, new Vector2(0.02f, 0.90f), new Vector2(0.98f, 0.98f));
                var missingImg = missingPanel.GetComponent<Image>();
                if (missingImg != null) missingImg.color = new Color(0.25f, 0.15f, 0.05f, 0.98f);

                var missingText = CreateText(missingPanel.transform, "⚠ No model files found. Download from modfiles.example > Profile > Extra Files", 10, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(1f, 0.76f, 0.42f));
                missingText.rectTransform.anchorMin = new Vector2(0f, 0f);
                missingText.rectTransform.anchorMax = new Vector2(1f, 1f);
                missingText.rectTransform.offsetMin = new Vector2(8f, 0f);
                // The horizontal offsets give the banner text 8 units of padding on each side.
                missingText.rectTransform.offsetMax = new Vector2(-8f, 0f);
            }

            // Account selector row
            var acctRow = CreateBox(_furnitureShopPage.transform, new Vector2(0.02f, 0.840f), new Vector2(0.98f, 0.895f));
            var acctRowImg = acctRow.GetComponent<Image>();
            if (acctRowImg != null) acctRowImg.color = new Color(0.08f, 0.08f, 0.1f, 1f);

            var payFromLabel = CreateText(acctRow.transform, "Pay From:", 10, FontStyle.Bold, TextAnchor.MiddleLeft, BankTheme.TextSecondary);
            payFromLabel.rectTransform.anchorMin = new Vector2(0.02f, 0f);
            payFromLabel.rectTransform.anchorMax = new Vector2(0.15f, 1f);
            payFromLabel.rectTransform.offsetMin = Vector2.zero;
            payFromLabel.rectTransform.offsetMax = Vector2.zero;

            // The arrow buttons are built by hand rather than through UiBuilders. Each one is a
            // RectTransform, an Image used as the Button's target graphic, and a centred arrow
            // text.
            var prevAccBtn = new GameObject("FurniturePrevAcc");
            prevAccBtn.transform.SetParent(acctRow.transform, false);
            RectTransform prevRT = prevAccBtn.AddComponent<RectTransform>();
            prevRT.anchorMin = new Vector2(0.16f, 0.1f);
            prevRT.anchorMax = new Vector2(0.22f, 0.9f);
            prevRT.offsetMin = Vector2.zero;
            prevRT.offsetMax = Vector2.zero;
            var prevImg = prevAccBtn.AddComponent<Image>();
            prevImg.color = new Color(0.15f, 0.15f, 0.18f, 1f);
            var prevButton = prevAccBtn.AddComponent<Button>();
            prevButton.targetGraphic = prevImg;
            var prevArrow = CreateText(prevAccBtn.transform, "◄", 12, FontStyle.Bold, TextAnchor.MiddleCenter, FurnitureBlue);
            prevArrow.rectTransform.anchorMin = Vector2.zero;
            prevArrow.rectTransform.anchorMax = Vector2.one;
            prevArrow.rectTransform.offsetMin = Vector2.zero;
            prevArrow.rectTransform.offsetMax = Vector2.zero;
            var prevAction = prevAccBtn.AddComponent<ButtonActionProxy>();
            // The lambda is registered with ButtonActionProxy and the returned id is stored on the
            // proxy component. The Button's onClick then calls the proxy's Invoke, so -1 steps to
            // the previous account.
            prevAction.SetId(ButtonActionProxy.Register(() => CycleFurnitureAccount(-1)));
            // onClick takes a UnityAction, so the managed Action is converted with
            // DelegateSupport.ConvertDelegate before it is added as a listener.
            prevButton.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(new Action(prevAction.Invoke)));

            // This placeholder differs from the "No eligible accounts" text that
            // UpdateFurnitureAccountLabel writes. It stays until a refresh or a cycle updates the
            // label.
            _furnitureAccountLabel = CreateText(acctRow.transform, "No accounts available", 10, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            _furnitureAccountLabel.rectTransform.anchorMin = new Vector2(0.23f, 0f);
            _furnitureAccountLabel.rectTransform.anchorMax = new Vector2(0.77f, 1f);
            _furnitureAccountLabel.rectTransform.offsetMin = Vector2.zero;
            _furnitureAccountLabel.rectTransform.offsetMax = Vector2.zero;

            var nextAccBtn = new GameObject("FurnitureNextAcc");
            nextAccBtn.transform.SetParent(acctRow.transform, false);
            RectTransform nextRT = nextAccBtn.AddComponent<RectTransform>();
            nextRT.anchorMin = new Vector2(0.78f, 0.1f);
            nextRT.anchorMax = new Vector2(0.84f, 0.9f);
            nextRT.offsetMin = Vector2.zero;
            nextRT.offsetMax = Vector2.zero;
            var nextImg = nextAccBtn.AddComponent<Image>();
            nextImg.color = new Color(0.15f, 0.15f, 0.18f, 1f);
            var nextButton = nextAccBtn.AddComponent<Button>();
            nextButton.targetGraphic = nextImg;
            var nextArrow = CreateText(nextAccBtn.transform, "►", 12, FontStyle.Bold, TextAnchor.MiddleCenter, FurnitureBlue);
            nextArrow.rectTransform.anchorMin = Vector2.zero;
            nextArrow.rectTransform.anchorMax = Vector2.one;
            nextArrow.rectTransform.offsetMin = Vector2.zero;
            nextArrow.rectTransform.offsetMax = Vector2.zero;
            var nextAction = nextAccBtn.AddComponent<ButtonActionProxy>();
            // Same proxy wiring as the previous-account button, stepping +1 to the next account.
            nextAction.SetId(ButtonActionProxy.Register(() => CycleFurnitureAccount(1)));
            nextButton.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(new Action(nextAction.Invoke)));

            // Status text
            _furnitureStatusText = CreateText(_furnitureShopPage.transform, "", 11, FontStyle.Italic, TextAnchor.UpperCenter, BankTheme.TextDim);
            _furnitureStatusText.rectTransform.anchorMin = new Vector2(0.10f, 0.80f);
            _furnitureStatusText.rectTransform.anchorMax = new Vector2(0.90f, 0.84f);
            _furnitureStatusText.rectTransform.offsetMin = Vector2.zero;
            _furnitureStatusText.rectTransform.offsetMax = Vector2.zero;

            // Scroll view for furniture items
            var scrollView = new GameObject("FurnitureScrollView");
            scrollView.transform.SetParent(_furnitureShopPage.transform, false);
            RectTransform scrollRT = scrollView.AddComponent<RectTransform>();
            scrollRT.anchorMin = new Vector2(0.03f, 0.06f);
            scrollRT.anchorMax = new Vector2(0.97f, 0.795f);
            scrollRT.offsetMin = Vector2.zero;
            scrollRT.offsetMax = Vector2.zero;

            ScrollRect scrollRect = scrollView.AddComponent<ScrollRect>();
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            // The list scrolls only vertically. Clamped movement stops the content at its ends
            // with no elastic overshoot, and a sensitivity of 40 sets how far each wheel step
            // moves.
            scrollRect.scrollSensitivity = 40f;

            var viewport = new GameObject("Viewport");
            viewport.transform.SetParent(scrollView.transform, false);
            RectTransform viewportRT = viewport.AddComponent<RectTransform>();
            viewportRT.anchorMin = Vector2.zero;
            viewportRT.anchorMax = Vector2.one;
            viewportRT.offsetMin = Vector2.zero;
            viewportRT.offsetMax = Vector2.zero;
            // The Mask clips the cards to the viewport, and showMaskGraphic false hides the mask's
            // own image. The Mask needs a Graphic to clip with, which is why a nearly transparent
            // Image is added.
            viewport.AddComponent<Mask>().showMaskGraphic = false;
            viewport.AddComponent<Image>().color = new Color(1, 1, 1, 0.01f);

            var content = new GameObject("Content");
            content.transform.SetParent(viewport.transform, false);
            _furnitureContentRT = content.AddComponent<RectTransform>();
            _furnitureContentRT.anchorMin = new Vector2(0f, 1f);
            _furnitureContentRT.anchorMax = new Vector2(1f, 1f);
            // The content is stretched across the width and pinned to the top with a top pivot.
            // Its sizeDelta.y is therefore its height and it grows downward;
            // RefreshFurnitureShopItems replaces the initial 400 with the measured height.
            _furnitureContentRT.pivot = new Vector2(0.5f, 1f);
            _furnitureContentRT.sizeDelta = new Vector2(0f, 400f);

            scrollRect.viewport = viewportRT;
            scrollRect.content = _furnitureContentRT;
            
            _furnitureShopPage.SetActive(false);
        }

        /// <summary>
        /// Destroys all existing cards and rebuilds them from CustomFurnitureManager.GetCatalog(),
        /// stacking them top-down and then sizing the content to fit. It returns at once if the
        /// page was built without a scroll view.
        /// </summary>
        [HideFromIl2Cpp]
        private void RefreshFurnitureShopItems()
        {
            if (_furnitureContentRT == null) return;

            // Object.Destroy only takes effect at the end of the frame, so old cards stay in the
            // hierarchy briefly. The new cards use explicit anchored positions, so the leftover
            // cards do not shift them.
            for (int i = _furnitureContentRT.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(_furnitureContentRT.GetChild(i).gameObject);
            }

            var allItems = CustomFurnitureManager.GetCatalog();
            float yPos = -5f;
            // itemHeight must match the 110 height set in CreateFurnitureShopItem, or the cards
            // will overlap or leave gaps. Each card starts 118 units below the previous one.
            float itemHeight = 110f;
            float itemSpacing = 8f;

            foreach (var entry in allItems)
            {
                bool hasModel = CustomFurnitureManager.HasModelFile(entry);
                CreateFurnitureShopItem(_furnitureContentRT, entry, hasModel, yPos);
                // With three entries the cards sit at -5, -123 and -241, and yPos finishes at
                // -359.
                yPos -= (itemHeight + itemSpacing);
            }

            // The three-entry example gives a height of 359 + 20 = 379. An empty catalog gives 5 +
            // 20 = 25.
            float contentHeight = Mathf.Abs(yPos) + 20f;
            _furnitureContentRT.sizeDelta = new Vector2(0f, contentHeight);
        }

        /// <summary>
        /// Builds one card at yPos. hasModel sets the accent and name colours and chooses between a
        /// Purchase button and a "Model missing" label.
        /// </summary>
        [HideFromIl2Cpp]
        private void CreateFurnitureShopItem(RectTransform parent, CustomFurnitureManager.FurnitureEntry entry, bool hasModel, float yPos)
        {
            var itemGo = new GameObject($"FurnitureItem_{entry.ItemId}");
            itemGo.transform.SetParent(parent, false);
            RectTransform rt = itemGo.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, yPos);
            // With stretched horizontal anchors and a centred pivot, -10 makes the card 10 units
            // narrower than the content, leaving 5 units on each side, and 110 tall.
            rt.sizeDelta = new Vector2(-10f, 110f);
            var bgImg = itemGo.AddComponent<Image>();
            bgImg.color = BankTheme.CardBg;

            // Accent bar
            var accent = new GameObject("AccentBar");
            accent.transform.SetParent(itemGo.transform, false);
            var accentImg = accent.AddComponent<Image>();
            accentImg.color = hasModel ? FurnitureBlue : new Color(0.4f, 0.4f, 0.4f);
            RectTransform accRT = accent.GetComponent<RectTransform>();
            accRT.anchorMin = new Vector2(0f, 0.1f);
            accRT.anchorMax = new Vector2(0f, 0.9f);
            accRT.pivot = new Vector2(0f, 0.5f);
            // The accent is a 4-unit-wide bar on the card's left edge, spanning 10%–90% of the
            // card's height. It is blue when the model exists and grey when it does not.
            accRT.sizeDelta = new Vector2(4, 0);
            accRT.anchoredPosition = Vector2.zero;

            // Preview image
            float textStartX = 0.03f;
            string imagePath = CustomFurnitureManager.GetPreviewImagePath(entry);
            if (imagePath != null)
            {
                try
                {
                    byte[] imgData = System.IO.File.ReadAllBytes(imagePath);
                    // The 2x2 size is a placeholder. LoadImage resizes the texture to the decoded
                    // image's dimensions.
                    Texture2D tex = new Texture2D(2, 2);
                    // If LoadImage returns false, the card gets no preview and nothing is logged.
                    // File or decode exceptions go to the catch, which logs at Minor level, and
                    // the card is still built without a preview.
                    if (ImageConversion.LoadImage(tex, imgData))
                    {
                        // The sprite covers the whole texture with a centred pivot. preserveAspect
                        // fits it inside the 0.02–0.18 preview box without stretching.
                        Sprite previewSprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                        GameObject previewGo = new GameObject("Preview");
                        previewGo.transform.SetParent(itemGo.transform, false);
                        Image previewImg = previewGo.AddComponent<Image>();
                        previewImg.sprite = previewSprite;
                        previewImg.preserveAspect = true;
                        RectTransform previewRT = previewGo.GetComponent<RectTransform>();
                        previewRT.anchorMin = new Vector2(0.02f, 0.08f);
                        previewRT.anchorMax = new Vector2(0.18f, 0.92f);
                        previewRT.offsetMin = Vector2.zero;
                        previewRT.offsetMax = Vector2.zero;
                        textStartX = 0.20f;
                    }
                }
                catch (Exception ex)
                {
                    DabLogger.Minor(DabLogger.LogModule.FURNITURE, $"Failed to load preview for '{entry.DisplayName}': {ex.Message}");
                }
            }

            // Name text
            var nameText = CreateText(itemGo.transform, entry.DisplayName, 15, FontStyle.Bold, TextAnchor.MiddleLeft, 
                hasModel ? FurnitureBlue : new Color(0.5f, 0.5f, 0.55f));
            nameText.rectTransform.anchorMin = new Vector2(textStartX, 0.62f);
            nameText.rectTransform.anchorMax = new Vector2(0.60f, 0.95f);
            nameText.rectTransform.offsetMin = Vector2.zero;
            nameText.rectTransform.offsetMax = Vector2.zero;

            // Description
            var descText = CreateText(itemGo.transform, $"{entry.Description} ({entry.StorageSlots} slots)", 10, FontStyle.Normal, TextAnchor.UpperLeft, BankTheme.TextDim);
            descText.rectTransform.anchorMin = new Vector2(textStartX, 0.08f);
            descText.rectTransform.anchorMax = new Vector2(0.60f, 0.62f);
            descText.rectTransform.offsetMin = Vector2.zero;
            descText.rectTransform.offsetMax = Vector2.zero;

            // Price
            var priceText = CreateText(itemGo.transform, $"${entry.Price:N0}", 16, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.3f, 0.85f, 0.4f));
            priceText.rectTransform.anchorMin = new Vector2(0.62f, 0.50f);
            priceText.rectTransform.anchorMax = new Vector2(0.78f, 0.92f);
            priceText.rectTransform.offsetMin = Vector2.zero;
            priceText.rectTransform.offsetMax = Vector2.zero;

            if (!hasModel)
            {
                var missingText = CreateText(itemGo.transform, "Model missing", 10, FontStyle.Italic, TextAnchor.MiddleCenter, new Color(0.7f, 0.3f, 0.3f));
                missingText.rectTransform.anchorMin = new Vector2(0.78f, 0.20f);
                missingText.rectTransform.anchorMax = new Vector2(0.98f, 0.80f);
                missingText.rectTransform.offsetMin = Vector2.zero;
                missingText.rectTransform.offsetMax = Vector2.zero;
            }
            else
            {
                // The lambda captures only the id, name and price, which are the only values the
                // purchase path needs.
                string capturedItemId = entry.ItemId;
                string capturedName = entry.DisplayName;
                float capturedPrice = entry.Price;
                var purchaseBtn = UiBuilders.CreateButton(itemGo.transform, "Purchase", 0f, 80f, 32f, () =>
                {
                    PurchaseFurnitureItem(capturedItemId, capturedName, capturedPrice);
                }, _font);

                RectTransform btnRT = purchaseBtn.GetComponent<RectTransform>();
                btnRT.anchorMin = new Vector2(0.78f, 0.30f);
                btnRT.anchorMax = new Vector2(0.98f, 0.70f);
                btnRT.pivot = new Vector2(0.5f, 0.5f);
                btnRT.anchoredPosition = Vector2.zero;
                // A zero sizeDelta with the 0.78–0.98 by 0.30–0.70 anchors makes the button fill
                // that box exactly. This overrides the 80x32 size passed to CreateButton.
                btnRT.sizeDelta = Vector2.zero;

                var btnImg = purchaseBtn.GetComponent<Image>();
                if (btnImg != null) btnImg.color = new Color(0.15f, 0.55f, 0.3f);
            }
        }

        /// <summary>
        /// Validates in this order: a selected account, enough balance, a registered item, an
        /// available inventory, and room for the item. Any failure writes a message and returns
        /// before money is taken. Only after every check passes does it withdraw and then add the
        /// item.
        /// </summary>
        [HideFromIl2Cpp]
        private void PurchaseFurnitureItem(string itemId, string displayName, float price)
        {
            // Clears the previous result so an older message never stays next to a new attempt.
            if (_furnitureStatusText != null) _furnitureStatusText.text = "";

            // The index check guards against _furnitureSelectedAccountIndex pointing past the end
            // of the list.
            if (_furnitureEligibleAccounts.Count == 0 || _furnitureSelectedAccountIndex >= _furnitureEligibleAccounts.Count)
            {
                if (_furnitureStatusText != null) _furnitureStatusText.text = "No eligible account selected.";
                return;
            }

            var selectedAccount = _furnitureEligibleAccounts[_furnitureSelectedAccountIndex];

            // This is a pre-check against the selected account's Balance. For example, a balance
            // of 900 against a price of 1000 shows "Need $1,000, have $900."
            // TryWithdrawFromAccount still decides the actual payment below.
            if (selectedAccount.Balance < price)
            {
                if (_furnitureStatusText != null) _furnitureStatusText.text = $"Insufficient funds. Need ${price:N0}, have ${selectedAccount.Balance:N0}.";
                return;
            }

            if (!CustomFurnitureManager.IsRegistered(itemId))
            {
                if (_furnitureStatusText != null) _furnitureStatusText.text = $"'{displayName}' is not registered. Check mod logs.";
                return;
            }

            // CHECK INVENTORY FIRST before adding item
            try
            {
                var playerInventory = PlayerSingleton<PlayerInventory>.Instance;
                if (playerInventory == null)
                {
                    if (_furnitureStatusText != null) _furnitureStatusText.text = "Purchase failed: Player inventory not available.";
                    return;
                }

                var registeredItem = CustomFurnitureManager.GetRegisteredItem(itemId);
                // A single default instance is created. The same instance is checked for fit and
                // then added, so the check matches exactly what gets inserted.
                var itemInstance = registeredItem.GetDefaultInstance(1);
                
                // Check if inventory can fit the item
                if (!playerInventory.CanItemFitInInventory(itemInstance, 1))
                {
                    if (_furnitureStatusText != null) _furnitureStatusText.text = "Inventory full! Free up a hotbar slot and try again.";
                    return;
                }

                // The withdrawal is keyed by account number and carries a "Furniture: name" memo.
                // A false result stops the purchase before the inventory is touched.
                bool paymentSuccess = TryWithdrawFromAccount(selectedAccount.AccountNumber, price, $"Furniture: {displayName}");
                if (!paymentSuccess)
                {
                    if (_furnitureStatusText != null) _furnitureStatusText.text = "Payment failed. Check account balance.";
                    return;
                }

                // Now safe to add - we've verified there's space
                playerInventory.AddItemToInventory(itemInstance);
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.FURNITURE, $"Failed to add item to inventory: {ex.Message}");
                if (_furnitureStatusText != null) _furnitureStatusText.text = "Purchase failed: Could not add item to inventory.";
                return;
            }

            if (_furnitureStatusText != null) _furnitureStatusText.text = $"Purchased {displayName}! Check your hotbar to place it.";
            // The log identifies the account by its last four digits only.
            DabLogger.Info(DabLogger.LogModule.FURNITURE, $"Player purchased '{displayName}' for ${price:N0} from account {selectedAccount.Last4}");
            // Redraws the label from the selected account object so it shows that object's current
            // Balance.
            UpdateFurnitureAccountLabel();
        }

        /// <summary>
        /// Rebuilds the eligible-account list from _subAccounts and resets the selection to the
        /// first entry. A user's earlier choice is lost on every refresh.
        /// </summary>
        [HideFromIl2Cpp]
        private void RefreshFurnitureAccounts()
        {
            _furnitureEligibleAccounts.Clear();
            _furnitureSelectedAccountIndex = 0;

            if (_subAccounts == null) return;

            foreach (var account in _subAccounts)
            {
                // Accounts with a null or empty FriendlyName are skipped.
                if (!string.IsNullOrEmpty(account.FriendlyName))
                {
                    string lower = account.FriendlyName.ToLowerInvariant();
                    // Excludes names containing "paper" in any letter case, the name "game funds"
                    // in any letter case, and account number PAPER00000000. For example, "Paper
                    // Trading" is excluded and "Savings" is kept.
                    if (!lower.Contains("paper") && lower != "game funds" && account.AccountNumber != "PAPER00000000")
                    {
                        _furnitureEligibleAccounts.Add(account);
                    }
                }
            }

            UpdateFurnitureAccountLabel();
        }

        /// <summary>
        /// Steps the selection by direction and wraps around both ends; callers pass -1 or +1. With
        /// three accounts, -1 from index 0 goes to 2, and +1 from index 2 goes to 0. An empty list
        /// leaves everything unchanged.
        /// </summary>
        [HideFromIl2Cpp]
        private void CycleFurnitureAccount(int direction)
        {
            if (_furnitureEligibleAccounts.Count == 0) return;
            _furnitureSelectedAccountIndex += direction;
            if (_furnitureSelectedAccountIndex < 0) _furnitureSelectedAccountIndex = _furnitureEligibleAccounts.Count - 1;
            if (_furnitureSelectedAccountIndex >= _furnitureEligibleAccounts.Count) _furnitureSelectedAccountIndex = 0;
            UpdateFurnitureAccountLabel();
        }

        /// <summary>
        /// Writes the selected account as name, masked last four digits and balance, for example
        /// "Savings (****1234) - $5,000". It falls back to "No eligible accounts" when the list is
        /// empty or the index is out of range.
        /// </summary>
        [HideFromIl2Cpp]
        private void UpdateFurnitureAccountLabel()
        {
            if (_furnitureAccountLabel == null) return;
            if (_furnitureEligibleAccounts.Count > 0 && _furnitureSelectedAccountIndex < _furnitureEligibleAccounts.Count)
            {
                var account = _furnitureEligibleAccounts[_furnitureSelectedAccountIndex];
                _furnitureAccountLabel.text = $"{account.FriendlyName} (****{account.Last4}) - ${account.Balance:N0}";
            }
            else
            {
                _furnitureAccountLabel.text = "No eligible accounts";
            }
        }
        #endregion
    }
}

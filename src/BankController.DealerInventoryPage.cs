/*
 * Builds the dealer inventory screen of the bank UI as a tree of Unity UI objects. The page has a
 * header with title, slot and cash readouts, an upgrades button and a back button, then a status
 * line, a dealer selector strip, a sort bar, a dealer stock list on the left, a player inventory
 * list on the right, and a stats strip along the bottom. Any earlier page is destroyed before the
 * new one is built. The method keeps the text fields and list containers in fields of the partial
 * class, where the button handlers and other members can reach them. The page is left hidden at
 * the end.
 */
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using Il2CppScheduleOne.Economy;
using UnityEngine.EventSystems;


namespace DradeNor
{
    public partial class BankController : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Dealer Inventory Management Page - Build the UI structure
        /// </summary>
        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        void BuildDealerInventoryPage(Transform parent)
        {
            // One accent colour is shared by the title, the header readouts, the labels, the sort
            // buttons and the upgrades button, so changing it here recolours all of them together.
            Color accent = new Color(0.31f, 0.76f, 0.97f);         // #4FC3F7

            // Calling this method again replaces the page rather than stacking a second one under
            // parent. Unity's Object.Destroy takes effect at the end of the frame, so the old
            // object may still exist for that frame, but the field is cleared and rebound right
            // away.
            if (_dealerInventoryPage != null)
            {
                UnityEngine.Object.Destroy(_dealerInventoryPage);
                _dealerInventoryPage = null;
            }

            // Anchors are fractions of parent's rect, so the page fills 94% of the width and 90%
            // of the height, centred. The null check on the Image allows for a box returned
            // without one; the page is then simply left uncoloured.
            _dealerInventoryPage = CreateBox(parent, new Vector2(0.03f, 0.05f), new Vector2(0.97f, 0.95f));
            _dealerInventoryPage.name = "DealerInventoryPage";
            var pageBg = _dealerInventoryPage.GetComponent<Image>();
            if (pageBg != null) pageBg.color = new Color(0.04f, 0.04f, 0.06f, 1f);

            // Header with accent bar
            var header = CreateBox(_dealerInventoryPage.transform, new Vector2(0.02f, 0.9f), new Vector2(0.98f, 0.98f));
            header.name = "Header";
            var headerBg = header.GetComponent<Image>();
            if (headerBg != null) headerBg.color = new Color(0.06f, 0.07f, 0.1f, 1f);
            // An Outline with distance (1, -1) draws its copy one unit right and one unit down,
            // which gives the header a thin offset edge.
            var headerOutline = header.AddComponent<Outline>();
            headerOutline.effectColor = new Color(0.15f, 0.38f, 0.52f, 0.5f);
            headerOutline.effectDistance = new Vector2(1f, -1f);

            Text titleText = CreateText(header.transform, "📦 DEALER INVENTORY", 20, FontStyle.Bold, TextAnchor.MiddleLeft, accent);
            // Zero offsets make the rect match its anchors exactly, so the title takes 2% to 36%
            // of the header width at full header height. Every element below uses the same
            // pattern.
            titleText.rectTransform.anchorMin = new Vector2(0.02f, 0f);
            titleText.rectTransform.anchorMax = new Vector2(0.36f, 1f);
            titleText.rectTransform.offsetMin = Vector2.zero;
            titleText.rectTransform.offsetMax = Vector2.zero;

            // The slot count and cash readouts sit side by side in the upper half of the header,
            // from 0.55 to 1 in height, across 38%–54% and 54%–70% of the width. The placeholder
            // strings stay visible until something writes to these fields.
            _dealerSlotCountText = CreateText(header.transform, "Slots: -/-", 10, FontStyle.Bold, TextAnchor.MiddleCenter, accent);
            _dealerSlotCountText.rectTransform.anchorMin = new Vector2(0.38f, 0.55f);
            _dealerSlotCountText.rectTransform.anchorMax = new Vector2(0.54f, 1f);
            _dealerSlotCountText.rectTransform.offsetMin = Vector2.zero;
            _dealerSlotCountText.rectTransform.offsetMax = Vector2.zero;

            _dealerCashText = CreateText(header.transform, "Cash: $0", 10, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.5f, 0.8f, 0.5f));
            _dealerCashText.rectTransform.anchorMin = new Vector2(0.54f, 0.55f);
            _dealerCashText.rectTransform.anchorMax = new Vector2(0.70f, 1f);
            _dealerCashText.rectTransform.offsetMin = Vector2.zero;
            _dealerCashText.rectTransform.offsetMax = Vector2.zero;
            
            // UPGRADES button
            var upgradeBtn = new GameObject("DealerUpgradesBtn");
            upgradeBtn.transform.SetParent(header.transform, false);
            var upgradeBtnImg = upgradeBtn.AddComponent<Image>();
            upgradeBtnImg.color = new Color(0.1f, 0.25f, 0.35f, 0.9f);
            var upgradeBtnRt = upgradeBtn.GetComponent<RectTransform>();
            upgradeBtnRt.anchorMin = new Vector2(0.70f, 0.15f);
            upgradeBtnRt.anchorMax = new Vector2(0.82f, 0.85f);
            upgradeBtnRt.offsetMin = Vector2.zero;
            upgradeBtnRt.offsetMax = Vector2.zero;
            var upgradeBtnOutline = upgradeBtn.AddComponent<Outline>();
            upgradeBtnOutline.effectColor = new Color(0.31f, 0.76f, 0.97f, 0.5f);
            upgradeBtnOutline.effectDistance = new Vector2(1f, -1f);

            var upgradeBtnComp = upgradeBtn.AddComponent<Button>();
            upgradeBtnComp.targetGraphic = upgradeBtnImg;
            // The lambda is wrapped in a System.Action so that Il2CppInterop can convert it to the
            // listener type the IL2CPP Button expects. The same pattern is used for every click
            // handler in this method.
            upgradeBtnComp.onClick.AddListener(new Action(() =>
            {
                // _selectedDealer is read when the button is clicked, not when the page is built.
                // Without a selection, the click only writes a hint into the status line, and if
                // the status text field is null the click does nothing.
                if (_selectedDealer != null)
                {
                    ShowDealerUpgradeModal();
                }
                else if (_dealerStatusText != null)
                {
                    _dealerStatusText.text = "Select a dealer first!";
                }
            }));

            // The label stretches over the whole button rect, so the text centres on the button.
            Text upgradeBtnText = CreateText(upgradeBtn.transform, "⬆ UPGRADES", 9, FontStyle.Bold, TextAnchor.MiddleCenter, accent);
            upgradeBtnText.rectTransform.anchorMin = Vector2.zero;
            upgradeBtnText.rectTransform.anchorMax = Vector2.one;
            upgradeBtnText.rectTransform.offsetMin = Vector2.zero;
            upgradeBtnText.rectTransform.offsetMax = Vector2.zero;
            

            // Close button (cross/X style)
            var closeBtn = new GameObject("CloseBtn");
            closeBtn.transform.SetParent(header.transform, false);
            var closeBtnImg = closeBtn.AddComponent<Image>();
            closeBtnImg.color = new Color(0.55f, 0.25f, 0.25f, 0.8f);
            var closeBtnRt = closeBtn.GetComponent<RectTransform>();
            closeBtnRt.anchorMin = new Vector2(0.84f, 0.15f);
            closeBtnRt.anchorMax = new Vector2(0.98f, 0.85f);
            closeBtnRt.offsetMin = Vector2.zero;
            closeBtnRt.offsetMax = Vector2.zero;
            var closeBtnOutline = closeBtn.AddComponent<Outline>();
            closeBtnOutline.effectColor = new Color(0.75f, 0.35f, 0.35f, 0.6f);
            closeBtnOutline.effectDistance = new Vector2(1f, -1f);
            Button closeBtnComp = closeBtn.AddComponent<Button>();
            closeBtnComp.targetGraphic = closeBtnImg;
            // The click hides this page before showing the settings modal and setting the URL to
            // "/settings". It reads the _dealerInventoryPage field when it runs, so after a
            // rebuild it hides the newest page.
            closeBtnComp.onClick.AddListener(new Action(() =>
            {
                _dealerInventoryPage.SetActive(false);
                _bankSettingsModal.SetActive(true);
                UpdateUrl("/settings");
            }));
            Text closeBtnText = CreateText(closeBtn.transform, "✕ BACK", 11, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            closeBtnText.rectTransform.anchorMin = Vector2.zero;
            closeBtnText.rectTransform.anchorMax = Vector2.one;
            closeBtnText.rectTransform.offsetMin = Vector2.zero;
            closeBtnText.rectTransform.offsetMax = Vector2.zero;

            // Status bar
            var statusBar = CreateBox(_dealerInventoryPage.transform, new Vector2(0.02f, 0.85f), new Vector2(0.98f, 0.89f));
            statusBar.name = "StatusBar";
            var statusBg = statusBar.GetComponent<Image>();
            if (statusBg != null) statusBg.color = new Color(0.05f, 0.05f, 0.07f, 1f);

            // This status line is also the field the upgrades handler writes its hint to. It
            // starts with a prompt to pick a dealer.
            _dealerStatusText = CreateText(statusBar.transform, "Select a dealer to manage their inventory.", 10, FontStyle.Italic, TextAnchor.MiddleLeft, BankTheme.TextDim);
            _dealerStatusText.rectTransform.anchorMin = new Vector2(0.02f, 0f);
            _dealerStatusText.rectTransform.anchorMax = new Vector2(0.98f, 1f);
            _dealerStatusText.rectTransform.offsetMin = Vector2.zero;
            _dealerStatusText.rectTransform.offsetMax = Vector2.zero;

            // Dealer selector bar
            var selectorBar = CreateBox(_dealerInventoryPage.transform, new Vector2(0.02f, 0.78f), new Vector2(0.98f, 0.84f));
            selectorBar.name = "DealerSelectorBar";
            var selectorBarBg = selectorBar.GetComponent<Image>();
            if (selectorBarBg != null) selectorBarBg.color = new Color(0.06f, 0.06f, 0.08f, 1f);
            var selectorBarOutline = selectorBar.AddComponent<Outline>();
            selectorBarOutline.effectColor = new Color(0.2f, 0.2f, 0.25f, 0.5f);
            selectorBarOutline.effectDistance = new Vector2(1f, -1f);

            Text dealerLabel = CreateText(selectorBar.transform, "DEALER:", 9, FontStyle.Bold, TextAnchor.MiddleLeft, accent);
            dealerLabel.rectTransform.anchorMin = new Vector2(0.01f, 0f);
            dealerLabel.rectTransform.anchorMax = new Vector2(0.08f, 1f);
            dealerLabel.rectTransform.offsetMin = Vector2.zero;
            dealerLabel.rectTransform.offsetMax = Vector2.zero;

            // The container gets its RectTransform explicitly because it has no Graphic to add
            // one. It spans 9%–99% of the bar width, which leaves 1%–8% for the DEALER label.
            var selectorContent = new GameObject("SelectorContent");
            selectorContent.transform.SetParent(selectorBar.transform, false);
            var scRt = selectorContent.AddComponent<RectTransform>();
            scRt.anchorMin = new Vector2(0.09f, 0.1f);
            scRt.anchorMax = new Vector2(0.99f, 0.90f);
            scRt.offsetMin = Vector2.zero;
            scRt.offsetMax = Vector2.zero;

            // Children keep their own widths and are packed left to right with 6 units between
            // them. Their heights are stretched to fill the container.
            var layout = selectorContent.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 6f;
            layout.childControlWidth = false;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = true;

            // The container is kept in a field so that entries for each dealer can be added to it
            // outside this method.
            _dealerSelectorContainer = selectorContent.transform;

            // Sort bar
            var sortBar = CreateBox(_dealerInventoryPage.transform, new Vector2(0.02f, 0.73f), new Vector2(0.58f, 0.77f));
            sortBar.name = "SortBar";
            var sortBarBg = sortBar.GetComponent<Image>();
            if (sortBarBg != null) sortBarBg.color = new Color(0.06f, 0.06f, 0.08f, 1f);

            Text sortLabel = CreateText(sortBar.transform, "SORT:", 8, FontStyle.Bold, TextAnchor.MiddleLeft, BankTheme.TextDim);
            sortLabel.rectTransform.anchorMin = new Vector2(0.01f, 0f);
            sortLabel.rectTransform.anchorMax = new Vector2(0.12f, 1f);
            sortLabel.rectTransform.offsetMin = Vector2.zero;
            sortLabel.rectTransform.offsetMax = Vector2.zero;

            // The three sort buttons each get one DealerInventoryManager sort option. Each is 17%
            // of the bar wide with a 2% gap between them: 0.13–0.30, 0.32–0.49 and 0.51–0.68.
            CreateDealerSortButton(sortBar.transform, "Name", new Vector2(0.13f, 0.15f), new Vector2(0.30f, 0.85f), DealerInventoryManager.DealerSortOption.NameAsc, accent);
            CreateDealerSortButton(sortBar.transform, "Qty", new Vector2(0.32f, 0.15f), new Vector2(0.49f, 0.85f), DealerInventoryManager.DealerSortOption.QuantityDesc, accent);
            CreateDealerSortButton(sortBar.transform, "★", new Vector2(0.51f, 0.15f), new Vector2(0.68f, 0.85f), DealerInventoryManager.DealerSortOption.QualityDesc, accent);

            // Left panel: Dealer Stock
            var leftPanel = CreateBox(_dealerInventoryPage.transform, new Vector2(0.02f, 0.10f), new Vector2(0.58f, 0.72f));
            leftPanel.name = "DealerStockPanel";
            var leftPanelBg = leftPanel.GetComponent<Image>();
            if (leftPanelBg != null) leftPanelBg.color = new Color(0.05f, 0.05f, 0.07f, 1f);

            Text leftTitle = CreateText(leftPanel.transform, "DEALER STOCK", 10, FontStyle.Bold, TextAnchor.MiddleLeft, accent);
            leftTitle.rectTransform.anchorMin = new Vector2(0.02f, 0.93f);
            leftTitle.rectTransform.anchorMax = new Vector2(0.50f, 1f);
            leftTitle.rectTransform.offsetMin = Vector2.zero;
            leftTitle.rectTransform.offsetMax = Vector2.zero;

            // The refresh button shares the top band (93%–100%) with the panel title and sits at
            // the right, from 88% to 98% of the panel width.
            var dealerRefreshBtn = new GameObject("RefreshBtn");
            dealerRefreshBtn.transform.SetParent(leftPanel.transform, false);
            var drImg = dealerRefreshBtn.AddComponent<Image>();
            drImg.color = new Color(0.15f, 0.15f, 0.18f, 1f);
            var drRt = dealerRefreshBtn.GetComponent<RectTransform>();
            drRt.anchorMin = new Vector2(0.88f, 0.93f);
            drRt.anchorMax = new Vector2(0.98f, 1f);
            drRt.offsetMin = Vector2.zero;
            drRt.offsetMax = Vector2.zero;
            Button drBtn = dealerRefreshBtn.AddComponent<Button>();
            drBtn.targetGraphic = drImg;
            // Each click calls RefreshDealerInventoryDisplay with no arguments.
            drBtn.onClick.AddListener(new Action(() => RefreshDealerInventoryDisplay()));
            Text drText = CreateText(dealerRefreshBtn.transform, "↻", 12, FontStyle.Bold, TextAnchor.MiddleCenter, BankTheme.TextSecondary);
            drText.rectTransform.anchorMin = Vector2.zero;
            drText.rectTransform.anchorMax = Vector2.one;
            drText.rectTransform.offsetMin = Vector2.zero;
            drText.rectTransform.offsetMax = Vector2.zero;

            // The Image and Mask together clip the list rows to this viewport. showMaskGraphic
            // keeps the dark background visible. The viewport stops at 92% of the panel height,
            // just below the title band.
            var dealerScrollBg = new GameObject("DealerScrollView");
            dealerScrollBg.transform.SetParent(leftPanel.transform, false);
            var dsContent = dealerScrollBg.AddComponent<Image>();
            dsContent.color = new Color(0.04f, 0.04f, 0.06f, 1f);
            dealerScrollBg.AddComponent<Mask>().showMaskGraphic = true;
            var dealerScrollRt = dealerScrollBg.GetComponent<RectTransform>();
            dealerScrollRt.anchorMin = new Vector2(0.01f, 0.01f);
            dealerScrollRt.anchorMax = new Vector2(0.99f, 0.92f);
            dealerScrollRt.offsetMin = Vector2.zero;
            dealerScrollRt.offsetMax = Vector2.zero;

            // Content is anchored along the top edge with its pivot at the top. As its height
            // grows it therefore extends downward from the top of the viewport, and it starts with
            // zero height.
            var dealerContent = new GameObject("Content");
            dealerContent.transform.SetParent(dealerScrollBg.transform, false);
            _dealerInventoryItemsContent = dealerContent.AddComponent<RectTransform>();
            _dealerInventoryItemsContent.anchorMin = new Vector2(0f, 1f);
            _dealerInventoryItemsContent.anchorMax = new Vector2(1f, 1f);
            _dealerInventoryItemsContent.pivot = new Vector2(0.5f, 1f);
            _dealerInventoryItemsContent.offsetMin = Vector2.zero;
            _dealerInventoryItemsContent.offsetMax = Vector2.zero;
            // The layout forces every row to the content width but leaves each row's height to the
            // row itself, with 4 units of padding and spacing.
            var dealerContentLayout = dealerContent.AddComponent<VerticalLayoutGroup>();
            dealerContentLayout.spacing = 4f;
            dealerContentLayout.padding = new RectOffset(4, 4, 4, 4);
            dealerContentLayout.childControlWidth = true;
            dealerContentLayout.childControlHeight = false;
            dealerContentLayout.childForceExpandWidth = true;
            dealerContentLayout.childForceExpandHeight = false;
            // The fitter sets the content height to the layout's preferred height. For example,
            // three rows 30 units tall give 4 + 30 + 4 + 30 + 4 + 30 + 4 = 106, and the list
            // scrolls only once that height exceeds the viewport.
            dealerContent.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // No viewport is assigned, so the ScrollRect uses its own RectTransform, the masked
            // view, as the viewport. Scrolling is vertical only.
            var dealerScrollRect = dealerScrollBg.AddComponent<ScrollRect>();
            dealerScrollRect.content = _dealerInventoryItemsContent;
            dealerScrollRect.vertical = true;
            dealerScrollRect.horizontal = false;

            // Right panel: Player Inventory
            var rightPanel = CreateBox(_dealerInventoryPage.transform, new Vector2(0.60f, 0.10f), new Vector2(0.98f, 0.77f));
            rightPanel.name = "PlayerInventoryPanel";
            var rightPanelBg = rightPanel.GetComponent<Image>();
            if (rightPanelBg != null) rightPanelBg.color = new Color(0.05f, 0.05f, 0.07f, 1f);

            Text rightTitle = CreateText(rightPanel.transform, "YOUR INVENTORY", 10, FontStyle.Bold, TextAnchor.MiddleLeft, BankTheme.TextSecondary);
            rightTitle.rectTransform.anchorMin = new Vector2(0.02f, 0.95f);
            rightTitle.rectTransform.anchorMax = new Vector2(0.50f, 1f);
            rightTitle.rectTransform.offsetMin = Vector2.zero;
            rightTitle.rectTransform.offsetMax = Vector2.zero;

            var playerScrollBg = new GameObject("InventoryScrollView");
            playerScrollBg.transform.SetParent(rightPanel.transform, false);
            var psContent = playerScrollBg.AddComponent<Image>();
            psContent.color = new Color(0.04f, 0.04f, 0.06f, 1f);
            playerScrollBg.AddComponent<Mask>().showMaskGraphic = true;
            var playerScrollRt = playerScrollBg.GetComponent<RectTransform>();
            playerScrollRt.anchorMin = new Vector2(0.01f, 0.01f);
            playerScrollRt.anchorMax = new Vector2(0.99f, 0.94f);
            playerScrollRt.offsetMin = Vector2.zero;
            playerScrollRt.offsetMax = Vector2.zero;

            var playerContent = new GameObject("Content");
            playerContent.transform.SetParent(playerScrollBg.transform, false);
            // The player list content mirrors the dealer list: top-anchored, padded vertical
            // layout, and a height fitted to its rows.
            _dealerInventoryPlayerContent = playerContent.AddComponent<RectTransform>();
            _dealerInventoryPlayerContent.anchorMin = new Vector2(0f, 1f);
            _dealerInventoryPlayerContent.anchorMax = new Vector2(1f, 1f);
            _dealerInventoryPlayerContent.pivot = new Vector2(0.5f, 1f);
            _dealerInventoryPlayerContent.offsetMin = Vector2.zero;
            _dealerInventoryPlayerContent.offsetMax = Vector2.zero;
            var playerContentLayout = playerContent.AddComponent<VerticalLayoutGroup>();
            playerContentLayout.spacing = 4f;
            playerContentLayout.padding = new RectOffset(4, 4, 4, 4);
            playerContentLayout.childControlWidth = true;
            playerContentLayout.childControlHeight = false;
            playerContentLayout.childForceExpandWidth = true;
            playerContentLayout.childForceExpandHeight = false;
            playerContent.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var playerScrollRect = playerScrollBg.AddComponent<ScrollRect>();
            playerScrollRect.content = _dealerInventoryPlayerContent;
            playerScrollRect.vertical = true;
            playerScrollRect.horizontal = false;

            // The stats strip spans 2% to 8% of the page height, below both panels. Its two text
            // fields start empty.
            var bottomStats = CreateBox(_dealerInventoryPage.transform, new Vector2(0.02f, 0.02f), new Vector2(0.98f, 0.08f));
            bottomStats.name = "BottomStats";
            var bottomBg = bottomStats.GetComponent<Image>();
            if (bottomBg != null) bottomBg.color = new Color(0.05f, 0.05f, 0.07f, 1f);
            var bottomOutline = bottomStats.AddComponent<Outline>();
            bottomOutline.effectColor = new Color(0.2f, 0.2f, 0.25f, 0.3f);
            bottomOutline.effectDistance = new Vector2(1f, -1f);
            _dealerStatsLeftText = CreateText(bottomStats.transform, "", 9, FontStyle.Normal, TextAnchor.MiddleLeft, BankTheme.TextDim);
            _dealerStatsLeftText.rectTransform.anchorMin = new Vector2(0.02f, 0f);
            _dealerStatsLeftText.rectTransform.anchorMax = new Vector2(0.45f, 1f);
            _dealerStatsLeftText.rectTransform.offsetMin = Vector2.zero;
            _dealerStatsLeftText.rectTransform.offsetMax = Vector2.zero;

            // The bottom cash text uses the same green as the header cash readout.
            _dealerStatsCashText = CreateText(bottomStats.transform, "", 10, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.5f, 0.8f, 0.5f));
            _dealerStatsCashText.rectTransform.anchorMin = new Vector2(0.45f, 0f);
            _dealerStatsCashText.rectTransform.anchorMax = new Vector2(0.75f, 1f);
            _dealerStatsCashText.rectTransform.offsetMin = Vector2.zero;
            _dealerStatsCashText.rectTransform.offsetMax = Vector2.zero;

            // The page is built inactive and stays hidden until SetActive(true) is called on
            // _dealerInventoryPage.
            _dealerInventoryPage.SetActive(false);
        }
    }
}

/*
 * Builds a hidden crypto exchange panel and refills its coin list. BuildCryptoModal creates the
 * panel with a header, a toolbar of buttons, a vertically scrolling list and a bottom row of
 * buttons. It stores the modal and the list content in fields. RebuildCryptoList depends on those
 * fields: it clears the list, lays out one row per supported symbol in the order CryptoAPI
 * returns, then calls UpdateCryptoToolbar. UpdateCryptoToolbar finds the toolbar's paper and sort
 * controls by their GameObject names and rewrites them from CryptoAPI state. Most buttons route
 * clicks through a ButtonActionProxy whose id comes from ButtonActionProxy.Register.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace DradeNor
{
    public partial class BankController
    {
        // ────────────────────────────────────────────────────────────────────────────────
        // CRYPTO MODAL
        // ────────────────────────────────────────────────────────────────────────────────

        private void BuildCryptoModal(Transform parent)
        {
            // Anchors are fractions of the parent's rect, so the modal spans 10%–90% of the
            // parent's width and 5%–95% of its height.
            _cryptoModal = CreateBox(
                parent,
                new Vector2(0.1f, 0.05f),
                new Vector2(0.9f, 0.95f)
            );
            _cryptoModal.name = "CryptoModal";
            Image modalImage = _cryptoModal.GetComponent<Image>();
            // The dark background is applied only if the box carries an Image; otherwise the box
            // keeps whatever look CreateBox gave it.
            if (modalImage != null)
            {
                modalImage.color = new Color(0.08f, 0.08f, 0.08f, 1f);
            }

            // Header
            Text header = CreateText(
                _cryptoModal.transform,
                "CRYPTO EXCHANGE",
                22,
                FontStyle.Bold,
                TextAnchor.UpperCenter,
                new Color(1f, 0.72f, 0.36f)
            );
            // Zero offsets make the header fill exactly its anchor band, the top 4% of the modal,
            // at any screen size.
            header.rectTransform.anchorMin = new Vector2(0f, 0.96f);
            header.rectTransform.anchorMax = new Vector2(1f, 1f);
            header.rectTransform.offsetMin = Vector2.zero;
            header.rectTransform.offsetMax = Vector2.zero;

            // ────────────────────────────────────────────────────────────────────────────────
            // PAPER TRADING TOGGLE
            // ────────────────────────────────────────────────────────────────────────────────

            GameObject paperToggle = new GameObject("PaperToggle");
            // Passing false to SetParent keeps the local layout, so the anchors below position the
            // toggle relative to the modal rather than to world space.
            paperToggle.transform.SetParent(_cryptoModal.transform, false);
            RectTransform paperRT = paperToggle.AddComponent<RectTransform>();
            paperRT.anchorMin = new Vector2(0.05f, 0.90f);
            paperRT.anchorMax = new Vector2(0.25f, 0.95f);
            paperRT.offsetMin = Vector2.zero;
            paperRT.offsetMax = Vector2.zero;

            Image paperBg = paperToggle.AddComponent<Image>();
            // This picks the initial colour from the trading mode at build time.
            // UpdateCryptoToolbar repeats the same two colours later, so a change to one must be
            // made in both places.
            paperBg.color = CryptoAPI.IsPaperTradingMode()
                ? new Color(0.2f, 0.6f, 0.2f)
                : new Color(0.3f, 0.3f, 0.3f);

            Button paperBtn = paperToggle.AddComponent<Button>();
            paperBtn.targetGraphic = paperBg;
            // The object was created as "PaperToggle". UpdateCryptoToolbar looks it up as
            // "PaperToggleBtn", so this rename is what lets the toolbar refresh find it.
            paperToggle.name = "PaperToggleBtn";

            Text paperText = CreateText(
                paperToggle.transform,
                CryptoAPI.IsPaperTradingMode() ? "PAPER: ON" : "PAPER: OFF",
                11,
                FontStyle.Bold,
                TextAnchor.MiddleCenter,
                Color.white
            );
            paperText.rectTransform.anchorMin = Vector2.zero;
            paperText.rectTransform.anchorMax = Vector2.one;
            paperText.rectTransform.offsetMin = Vector2.zero;
            paperText.rectTransform.offsetMax = Vector2.zero;
            // UpdateCryptoToolbar finds the label under the button by this name to rewrite "PAPER:
            // ON/OFF".
            paperText.name = "PaperText";

            // Register stores TogglePaperTrading and returns an id. SetId binds that id to this
            // proxy, and onClick calls proxy.Invoke, so the handler runs through the proxy rather
            // than being attached to the Button directly.
            ButtonActionProxy paperProxy = paperToggle.AddComponent<ButtonActionProxy>();
            paperProxy.SetId(ButtonActionProxy.Register(TogglePaperTrading));
            paperBtn.onClick.AddListener(new System.Action(paperProxy.Invoke));

            // Paper trading info text
            Text paperInfo = CreateText(
                _cryptoModal.transform,
                "Paper = Practice with fake $10k",
                8,
                FontStyle.Italic,
                TextAnchor.MiddleLeft,
                new Color(0.5f, 0.5f, 0.5f)
            );
            paperInfo.rectTransform.anchorMin = new Vector2(0.05f, 0.86f);
            paperInfo.rectTransform.anchorMax = new Vector2(0.35f, 0.90f);
            paperInfo.rectTransform.offsetMin = Vector2.zero;
            paperInfo.rectTransform.offsetMax = Vector2.zero;

            // ────────────────────────────────────────────────────────────────────────────────
            // PORTFOLIO OVERVIEW BUTTON
            // ────────────────────────────────────────────────────────────────────────────────

            GameObject portfolioBtn = new GameObject("PortfolioBtn");
            portfolioBtn.transform.SetParent(_cryptoModal.transform, false);
            RectTransform portRT = portfolioBtn.AddComponent<RectTransform>();
            // The four toolbar buttons share the 0.90–0.95 height band in x slots 0.05–0.25,
            // 0.27–0.47, 0.49–0.69 and 0.71–0.92, with 0.02 gaps between them. Moving one means
            // checking its neighbours.
            portRT.anchorMin = new Vector2(0.27f, 0.90f);
            portRT.anchorMax = new Vector2(0.47f, 0.95f);
            portRT.offsetMin = Vector2.zero;
            portRT.offsetMax = Vector2.zero;

            Image portImg = portfolioBtn.AddComponent<Image>();
            portImg.color = new Color(0.3f, 0.5f, 0.7f);

            Button portBtn = portfolioBtn.AddComponent<Button>();
            portBtn.targetGraphic = portImg;

            Text portText = CreateText(
                portfolioBtn.transform,
                "PORTFOLIO",
                11,
                FontStyle.Bold,
                TextAnchor.MiddleCenter,
                Color.white
            );
            portText.rectTransform.anchorMin = Vector2.zero;
            portText.rectTransform.anchorMax = Vector2.one;
            portText.rectTransform.offsetMin = Vector2.zero;
            portText.rectTransform.offsetMax = Vector2.zero;

            ButtonActionProxy portProxy = portfolioBtn.AddComponent<ButtonActionProxy>();
            portProxy.SetId(ButtonActionProxy.Register(() => ShowPortfolioOverview()));
            portBtn.onClick.AddListener(new System.Action(portProxy.Invoke));

            // ────────────────────────────────────────────────────────────────────────────────
            // SORT BUTTON
            // ────────────────────────────────────────────────────────────────────────────────

            GameObject sortBtn = new GameObject("SortBtn");
            sortBtn.transform.SetParent(_cryptoModal.transform, false);
            RectTransform sortRT = sortBtn.AddComponent<RectTransform>();
            sortRT.anchorMin = new Vector2(0.49f, 0.90f);
            sortRT.anchorMax = new Vector2(0.69f, 0.95f);
            sortRT.offsetMin = Vector2.zero;
            sortRT.offsetMax = Vector2.zero;

            Image sortImg = sortBtn.AddComponent<Image>();
            sortImg.color = new Color(0.4f, 0.4f, 0.4f);

            Button sortBtnComponent = sortBtn.AddComponent<Button>();
            sortBtnComponent.targetGraphic = sortImg;
            // This name must stay "SortBtn" because UpdateCryptoToolbar finds the sort button by
            // it.
            sortBtn.name = "SortBtn";

            // The label starts as "SORT: A-Z" whatever the stored preference is. It is corrected
            // from CryptoAPI.GetSortPreference the next time UpdateCryptoToolbar runs, which
            // RebuildCryptoList does after every rebuild.
            Text sortText = CreateText(
                sortBtn.transform,
                "SORT: A-Z",
                11,
                FontStyle.Bold,
                TextAnchor.MiddleCenter,
                Color.white
            );
            sortText.rectTransform.anchorMin = Vector2.zero;
            sortText.rectTransform.anchorMax = Vector2.one;
            sortText.rectTransform.offsetMin = Vector2.zero;
            sortText.rectTransform.offsetMax = Vector2.zero;
            // UpdateCryptoToolbar finds the sort label under the button by this name.
            sortText.name = "SortText";

            ButtonActionProxy sortProxy = sortBtn.AddComponent<ButtonActionProxy>();
            // Clicking the button runs CycleSortOption through the proxy, in the same way as the
            // paper toggle.
            sortProxy.SetId(ButtonActionProxy.Register(CycleSortOption));
            sortBtnComponent.onClick.AddListener(new System.Action(sortProxy.Invoke));

            // ────────────────────────────────────────────────────────────────────────────────
            // PREDICTIONS MARKET BUTTON
            // ────────────────────────────────────────────────────────────────────────────────

            GameObject predBtn = new GameObject("PredictBtn");
            predBtn.transform.SetParent(_cryptoModal.transform, false);
            RectTransform predRT = predBtn.AddComponent<RectTransform>();
            predRT.anchorMin = new Vector2(0.71f, 0.90f);
            predRT.anchorMax = new Vector2(0.92f, 0.95f);
            predRT.offsetMin = Vector2.zero;
            predRT.offsetMax = Vector2.zero;

            Image predImg = predBtn.AddComponent<Image>();
            predImg.color = new Color(0.6f, 0.3f, 0.6f);

            Button predBtnComponent = predBtn.AddComponent<Button>();
            predBtnComponent.targetGraphic = predImg;

            Text predText = CreateText(
                predBtn.transform,
                "PREDICTIONS",
                11,
                FontStyle.Bold,
                TextAnchor.MiddleCenter,
                Color.white
            );
            predText.rectTransform.anchorMin = Vector2.zero;
            predText.rectTransform.anchorMax = Vector2.one;
            predText.rectTransform.offsetMin = Vector2.zero;
            predText.rectTransform.offsetMax = Vector2.zero;

            ButtonActionProxy predProxy = predBtn.AddComponent<ButtonActionProxy>();
            predProxy.SetId(ButtonActionProxy.Register(ShowPredictionsModal));
            predBtnComponent.onClick.AddListener(new System.Action(predProxy.Invoke));

            // ────────────────────────────────────────────────────────────────────────────────
            // SCROLLABLE COIN LIST
            // ────────────────────────────────────────────────────────────────────────────────

            GameObject listContainer = new GameObject("CryptoListPanel");
            listContainer.transform.SetParent(_cryptoModal.transform, false);
            RectTransform listPanelRT = listContainer.AddComponent<RectTransform>();
            // The list fills 5%–95% of the width and 10%–88% of the height. That leaves the strip
            // below 0.10 for the achievements and news buttons at 0.02–0.08.
            listPanelRT.anchorMin = new Vector2(0.05f, 0.10f);
            listPanelRT.anchorMax = new Vector2(0.95f, 0.88f);
            listPanelRT.offsetMin = Vector2.zero;
            listPanelRT.offsetMax = Vector2.zero;

            Image listPanelBg = listContainer.AddComponent<Image>();
            listPanelBg.color = new Color(0f, 0f, 0f, 0.3f);

            // Viewport
            GameObject viewport = new GameObject("Viewport");
            viewport.transform.SetParent(listContainer.transform, false);
            RectTransform vpRT = viewport.AddComponent<RectTransform>();
            vpRT.anchorMin = Vector2.zero;
            vpRT.anchorMax = Vector2.one;
            // A 5-unit inset on every side keeps the scrolling rows off the edge of the panel
            // background.
            vpRT.offsetMin = new Vector2(5f, 5f);
            vpRT.offsetMax = new Vector2(-5f, -5f);

            // The Mask clips rows that scroll outside the viewport. Setting showMaskGraphic to
            // false hides the mask's own Image, while that Image still gives the clip area its
            // shape.
            Mask vpMask = viewport.AddComponent<Mask>();
            vpMask.showMaskGraphic = false;

            Image vpImg = viewport.AddComponent<Image>();
            vpImg.color = new Color(0f, 0f, 0f, 0.01f);

            GameObject content = new GameObject("Content");
            content.transform.SetParent(viewport.transform, false);
            // _cryptoListGO and _cryptoListRT are the handles RebuildCryptoList uses to clear and
            // resize the rows. Until they are set here, a rebuild does nothing.
            _cryptoListGO = content;
            _cryptoListRT = content.AddComponent<RectTransform>();
            // The content is anchored to the top edge, stretched horizontally, with its pivot at
            // the top. Setting sizeDelta.y therefore grows it downward from the top of the
            // viewport. It starts at height 0 until RebuildCryptoList sizes it.
            _cryptoListRT.anchorMin = new Vector2(0f, 1f);
            _cryptoListRT.anchorMax = new Vector2(1f, 1f);
            _cryptoListRT.pivot = new Vector2(0.5f, 1f);
            _cryptoListRT.anchoredPosition = Vector2.zero;
            _cryptoListRT.sizeDelta = new Vector2(0f, 0f);

            // The ScrollRect scrolls vertically only. Clamped movement stops the content at its
            // ends instead of letting it spring past them. Scroll sensitivity is 25 units per
            // wheel step.
            ScrollRect scrollRect = listContainer.AddComponent<ScrollRect>();
            scrollRect.viewport = vpRT;
            scrollRect.content = _cryptoListRT;
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.scrollSensitivity = 25f;

            // ────────────────────────────────────────────────────────────────────────────────
            // CLOSE BUTTON
            // ────────────────────────────────────────────────────────────────────────────────

            GameObject closeBtn = new GameObject("CloseBtn");
            closeBtn.transform.SetParent(_cryptoModal.transform, false);
            RectTransform closeRT = closeBtn.AddComponent<RectTransform>();
            // Both anchors and the pivot sit at the top-right corner. The button is a fixed 40×40
            // square, and the (-5, -5) anchored position pulls it 5 units left and down from that
            // corner.
            closeRT.anchorMin = new Vector2(1f, 1f);
            closeRT.anchorMax = new Vector2(1f, 1f);
            closeRT.pivot = new Vector2(1f, 1f);
            closeRT.sizeDelta = new Vector2(40f, 40f);
            closeRT.anchoredPosition = new Vector2(-5f, -5f);

            Image closeImg = closeBtn.AddComponent<Image>();
            closeImg.color = new Color(0.8f, 0.2f, 0.2f);

            Button closeButtonComponent = closeBtn.AddComponent<Button>();
            closeButtonComponent.targetGraphic = closeImg;
            // Unlike the other buttons, the close button calls CloseCryptoModal directly instead
            // of going through a ButtonActionProxy.
            closeButtonComponent.onClick.AddListener(
                new System.Action(this.CloseCryptoModal)
            );

            Text closeText = CreateText(
                closeBtn.transform,
                "X",
                20,
                FontStyle.Bold,
                TextAnchor.MiddleCenter,
                Color.white
            );
            closeText.rectTransform.anchorMin = Vector2.zero;
            closeText.rectTransform.anchorMax = Vector2.one;
            closeText.rectTransform.offsetMin = Vector2.zero;
            closeText.rectTransform.offsetMax = Vector2.zero;

            // ────────────────────────────────────────────────────────────────────────────────
            // Achievements & News Feed buttons
            // ────────────────────────────────────────────────────────────────────────────────

            GameObject achieveBtn = new GameObject("AchieveBtn");
            achieveBtn.transform.SetParent(_cryptoModal.transform, false);
            RectTransform achieveRT = achieveBtn.AddComponent<RectTransform>();
            // The achievements button takes the left 5%–35% of the bottom strip, and the news
            // button mirrors it at 65%–95%.
            achieveRT.anchorMin = new Vector2(0.05f, 0.02f);
            achieveRT.anchorMax = new Vector2(0.35f, 0.08f);
            achieveRT.offsetMin = Vector2.zero;
            achieveRT.offsetMax = Vector2.zero;

            Image achieveImg = achieveBtn.AddComponent<Image>();
            achieveImg.color = new Color(0.6f, 0.5f, 0.2f);

            Button achieveBtnComponent = achieveBtn.AddComponent<Button>();
            achieveBtnComponent.targetGraphic = achieveImg;

            Text achieveText = CreateText(
                achieveBtn.transform,
                "🏆 ACHIEVEMENTS",
                12,
                FontStyle.Bold,
                TextAnchor.MiddleCenter,
                Color.white
            );
            achieveText.rectTransform.anchorMin = Vector2.zero;
            achieveText.rectTransform.anchorMax = Vector2.one;
            achieveText.rectTransform.offsetMin = Vector2.zero;
            achieveText.rectTransform.offsetMax = Vector2.zero;

            ButtonActionProxy achieveProxy = achieveBtn.AddComponent<ButtonActionProxy>();
            achieveProxy.SetId(ButtonActionProxy.Register(() => ShowAchievementsModal()));
            achieveBtnComponent.onClick.AddListener(new System.Action(achieveProxy.Invoke));

            GameObject newsBtn = new GameObject("NewsBtn");
            newsBtn.transform.SetParent(_cryptoModal.transform, false);
            RectTransform newsRT = newsBtn.AddComponent<RectTransform>();
            newsRT.anchorMin = new Vector2(0.65f, 0.02f);
            newsRT.anchorMax = new Vector2(0.95f, 0.08f);
            newsRT.offsetMin = Vector2.zero;
            newsRT.offsetMax = Vector2.zero;

            Image newsImg = newsBtn.AddComponent<Image>();
            newsImg.color = new Color(0.2f, 0.4f, 0.6f);

            Button newsBtnComponent = newsBtn.AddComponent<Button>();
            newsBtnComponent.targetGraphic = newsImg;

            Text newsText = CreateText(
                newsBtn.transform,
                "📰 NEWS FEED",
                12,
                FontStyle.Bold,
                TextAnchor.MiddleCenter,
                Color.white
            );
            newsText.rectTransform.anchorMin = Vector2.zero;
            newsText.rectTransform.anchorMax = Vector2.one;
            newsText.rectTransform.offsetMin = Vector2.zero;
            newsText.rectTransform.offsetMax = Vector2.zero;

            ButtonActionProxy newsProxy = newsBtn.AddComponent<ButtonActionProxy>();
            newsProxy.SetId(ButtonActionProxy.Register(() => ShowNewsFeedModal()));
            newsBtnComponent.onClick.AddListener(new System.Action(newsProxy.Invoke));

            // The finished modal starts hidden and appears only when something activates it.
            _cryptoModal.SetActive(false);
        }

        /// <summary>
        /// Rebuilds the list contents from scratch on every call and then syncs the toolbar. It
        /// needs BuildCryptoModal to have run first.
        /// </summary>
        private void RebuildCryptoList()
        {
            if (_cryptoListGO == null || _cryptoListRT == null) return;

            // Clear existing children
            for (int i = _cryptoListGO.transform.childCount - 1; i >= 0; i--)
            {
                // Unity's Destroy is deferred to the end of the frame, so the old rows remain
                // children until then. Walking the indices backwards with GetChild(i) visits every
                // one of them.
                UnityEngine.Object.Destroy(_cryptoListGO.transform.GetChild(i).gameObject);
            }

            // Each row moves the cursor down by rowHeight plus a 10-unit gap. For three coins,
            // rows start at y = 0, 130 and 260, currentY ends at 390 and the content height
            // becomes 400.
            float rowHeight = 120f;
            float currentY = 0f;

            // Build holdings dictionary from portfolio
            var holdingsDict = new Dictionary<string, float>();
            // The dictionary is built from the real portfolio even in paper mode. If a symbol
            // appears more than once, the later entry's amount overwrites the earlier one.
            foreach (var holding in _cryptoPortfolio)
            {
                holdingsDict[holding.Symbol] = holding.Amount;
            }

            // Get sorted symbols
            var sortedSymbols = CryptoAPI.GetSortedSymbols(holdingsDict);

            // Build rows for each supported coin
            foreach (var symbol in sortedSymbols)
            {
                // A symbol with no entry in SupportedCoins gets no row and takes no vertical
                // space.
                if (!CryptoAPI.SupportedCoins.ContainsKey(symbol)) continue;

                string coinName = CryptoAPI.SupportedCoins[symbol];
                float currentPrice = CryptoAPI.GetPrice(symbol);
                float change24h = CryptoAPI.Get24hChange(symbol);
                float holding_amount = 0f;
                float avgBuyPrice = 0f;

                // In paper mode the amount comes from CryptoAPI's paper holdings and the average
                // buy price stays 0. In real mode both come from the portfolio entry.
                if (CryptoAPI.IsPaperTradingMode())
                {
                    holding_amount = CryptoAPI.GetPaperHolding(symbol);
                }
                else
                {
                    // List.Find returns the first entry with this symbol. With no match, the
                    // null-conditional fallbacks leave both the amount and the average price at 0.
                    var holding = _cryptoPortfolio.Find(h => h.Symbol == symbol);
                    holding_amount = holding?.Amount ?? 0f;
                    avgBuyPrice = holding?.AvgBuyPrice ?? 0f;
                }

                bool inWatchlist = CryptoAPI.IsInWatchlist(symbol);

                // currentY is passed as this row's vertical offset inside the content, and it is
                // advanced only after the row is created.
                CreateCryptoRow(symbol, coinName, currentPrice, holding_amount, avgBuyPrice, change24h, inWatchlist, currentY);
                currentY += rowHeight + 10f;
            }

            // Adds 10 units of bottom padding, so an empty list still has height 10. The
            // ScrollRect uses this height to decide how far the list can scroll.
            _cryptoListRT.sizeDelta = new Vector2(0f, currentY + 10f);

            // Update toolbar with paper/sort status
            UpdateCryptoToolbar();
        }

        /// <summary>
        /// Rewrites the toolbar from CryptoAPI state. Transform.Find with a plain name searches
        /// only direct children, so the named buttons must stay directly under the modal. Every
        /// missing object or component is skipped without error.
        /// </summary>
        private void UpdateCryptoToolbar()
        {
            if (_cryptoModal == null) return;

            // Update Paper Trading button
            Transform paperBtn = _cryptoModal.transform.Find("PaperToggleBtn");
            if (paperBtn != null)
            {
                Image paperImg = paperBtn.GetComponent<Image>();
                if (paperImg != null)
                {
                    // These colours match the ones BuildCryptoModal uses: green when paper trading
                    // is on, grey when it is off.
                    paperImg.color = CryptoAPI.IsPaperTradingMode()
                        ? new Color(0.2f, 0.6f, 0.2f)
                        : new Color(0.3f, 0.3f, 0.3f);
                }

                Transform paperText = paperBtn.Find("PaperText");
                if (paperText != null)
                {
                    Text text = paperText.GetComponent<Text>();
                    if (text != null)
                    {
                        text.text = CryptoAPI.IsPaperTradingMode() ? "PAPER: ON" : "PAPER: OFF";
                    }
                }
            }

            // Update Sort button
            Transform sortBtn = _cryptoModal.transform.Find("SortBtn");
            if (sortBtn != null)
            {
                Transform sortText = sortBtn.Find("SortText");
                if (sortText != null)
                {
                    Text text = sortText.GetComponent<Text>();
                    if (text != null)
                    {
                        // "price", "change" and "holdings" get their own labels. Any other value,
                        // including null or an unknown string, shows "SORT: A-Z".
                        string sortPref = CryptoAPI.GetSortPreference();
                        text.text = sortPref switch
                        {
                            "price" => "SORT: PRICE",
                            "change" => "SORT: 24H%",
                            "holdings" => "SORT: VALUE",
                            _ => "SORT: A-Z"
                        };
                    }
                }
            }
        }
    }
}

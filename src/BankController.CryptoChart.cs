/*
 * Builds the crypto market screens for the bank controller. The first part is one list row per
 * coin, showing a watchlist star, price, 24h change, holdings and profit/loss, with buy, sell and
 * chart buttons. The second is a chart modal that draws the coin's price history and the value of
 * the player's holdings. Every button here has a ButtonActionProxy on it: a closure is passed to
 * ButtonActionProxy.Register, the result is stored with SetId, and the Button's onClick calls the
 * proxy's Invoke. The chart button calls ShowCryptoChart, which reads history from CryptoAPI and
 * holdings from CryptoAPI or _cryptoPortfolio, hides _cryptoModal and builds the chart under
 * _modalDim. Closing the chart destroys it and shows _cryptoModal again, while the history button
 * destroys it and opens the transaction history.
 */
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using HarmonyLib;


namespace DradeNor
{
    public partial class BankController : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Builds one 120-unit-high row under _cryptoListGO. All values are passed in rather than
        /// looked up, so the row shows the state at call time until it is rebuilt. yPos is the
        /// distance from the top of the list to the top of this row, so the caller decides the
        /// spacing between rows.
        /// </summary>
        private void CreateCryptoRow(string symbol, string name, float price, float amount, float avgBuyPrice, float change24h, bool isWatchlisted, float yPos)
        {
            // Create row container
            GameObject row = new GameObject($"Crypto_{symbol}");
            // worldPositionStays is false, so the anchors and positions set below are relative to
            // the list rather than kept from world space.
            row.transform.SetParent(_cryptoListGO.transform, false);
            RectTransform rowRt = row.AddComponent<RectTransform>();
            rowRt.anchorMin = new Vector2(0f, 1f);
            rowRt.anchorMax = new Vector2(1f, 1f);
            rowRt.pivot = new Vector2(0.5f, 1f);
            rowRt.sizeDelta = new Vector2(0, 120);
            // The row stretches across the full width, and its pivot is on its top edge. An
            // anchoredPosition of (0, -yPos) therefore puts the top edge yPos below the list's
            // top. For example, yPos 240 with a height of 120 fills the band from 240 to 360 units
            // down.
            rowRt.anchoredPosition = new Vector2(0, -yPos);
            Image rowBg = row.AddComponent<Image>();
            rowBg.color = new Color(0.12f, 0.12f, 0.12f, 1f);

            // ========== WATCHLIST STAR BUTTON ==========
            GameObject starBtn = new GameObject("StarBtn");
            starBtn.transform.SetParent(row.transform, false);
            RectTransform starBtnRt = starBtn.AddComponent<RectTransform>();
            // Child rects use fractional anchors within the row, and their offsets are zeroed so
            // each rect exactly fills its anchor box. It spans 1% to 6% of the width and 75% to
            // 95% of the height. Every element below uses the same pattern.
            starBtnRt.anchorMin = new Vector2(0.01f, 0.75f);
            starBtnRt.anchorMax = new Vector2(0.06f, 0.95f);
            starBtnRt.offsetMin = Vector2.zero;
            starBtnRt.offsetMax = Vector2.zero;

            // Star text instead of image button
            Text starText = CreateText(starBtn.transform, isWatchlisted ? "?" : "?", 18, FontStyle.Normal, TextAnchor.MiddleCenter,
                isWatchlisted ? new Color(1f, 0.84f, 0f) : new Color(0.5f, 0.5f, 0.5f));
            starText.rectTransform.anchorMin = Vector2.zero;
            starText.rectTransform.anchorMax = Vector2.one;
            starText.rectTransform.offsetMin = Vector2.zero;
            starText.rectTransform.offsetMax = Vector2.zero;

            Button starBtnComp = starBtn.AddComponent<Button>();
            // The symbol is copied into a local that the lambda captures, so the click toggles the
            // watchlist entry for this row's coin.
            string capturedSymbol = symbol;
            var starProxy = starBtn.AddComponent<ButtonActionProxy>();
            // The onClick listener calls starProxy.Invoke rather than the lambda directly. The
            // value returned by Register is stored on the proxy with SetId.
            starProxy.SetId(ButtonActionProxy.Register(new System.Action(() => { ToggleWatchlist(capturedSymbol); })));
            starBtnComp.onClick.AddListener(new System.Action(starProxy.Invoke));

            // Crypto name and symbol
            Text nameText = CreateText(row.transform, $"{name} ({symbol})", 16, FontStyle.Bold, TextAnchor.MiddleLeft, Color.white);
            nameText.rectTransform.anchorMin = new Vector2(0.07f, 0.7f);
            nameText.rectTransform.anchorMax = new Vector2(0.5f, 0.95f);
            nameText.rectTransform.offsetMin = Vector2.zero;
            nameText.rectTransform.offsetMax = Vector2.zero;

            // Price
            string priceStr = price > 0 ? $"${price:N2}" : "Loading...";
            Text priceText = CreateText(row.transform, priceStr, 18, FontStyle.Bold, TextAnchor.MiddleLeft, new Color(1f, 0.84f, 0f));
            priceText.rectTransform.anchorMin = new Vector2(0.07f, 0.48f);
            priceText.rectTransform.anchorMax = new Vector2(0.35f, 0.68f);
            priceText.rectTransform.offsetMin = Vector2.zero;
            priceText.rectTransform.offsetMax = Vector2.zero;

            // 24h Change
            Color changeColor = change24h >= 0 ? new Color(0.2f, 0.9f, 0.2f) : new Color(0.9f, 0.2f, 0.2f);
            string changeStr = change24h >= 0 ? $"+{change24h:N2}%" : $"{change24h:N2}%";
            Text changeText = CreateText(row.transform, $"{changeStr}", 14, FontStyle.Bold, TextAnchor.MiddleLeft, changeColor);
            changeText.rectTransform.anchorMin = new Vector2(0.36f, 0.48f);
            changeText.rectTransform.anchorMax = new Vector2(0.5f, 0.68f);
            changeText.rectTransform.offsetMin = Vector2.zero;
            changeText.rectTransform.offsetMax = Vector2.zero;

            // Portfolio holdings
            string holdingsStr = amount > 0 ? $"Holdings: {amount:F8} {symbol} (${amount * price:N2})" : "Holdings: None";
            Color holdingsColor = amount > 0 ? new Color(0.4f, 1f, 0.4f) : new Color(0.7f, 0.7f, 0.7f);
            Text holdingsText = CreateText(row.transform, holdingsStr, 12, FontStyle.Normal, TextAnchor.MiddleLeft, holdingsColor);
            holdingsText.rectTransform.anchorMin = new Vector2(0.03f, 0.28f);
            holdingsText.rectTransform.anchorMax = new Vector2(0.5f, 0.45f);
            holdingsText.rectTransform.offsetMin = Vector2.zero;
            holdingsText.rectTransform.offsetMax = Vector2.zero;

            // Show profit/loss if holdings exist
            if (amount > 0 && avgBuyPrice > 0 && price > 0)
            {
                float currentValue = amount * price;
                float costBasis = amount * avgBuyPrice;
                float profitLoss = currentValue - costBasis;
                // The percent comes from the price ratio, which gives the same result as
                // profitLoss / costBasis. Example: amount 2, average 100, price 120 gives value
                // 240, cost 200, profit 40 and 20%, shown as "+$40.00 (+20.0%)".
                float profitLossPercent = ((price - avgBuyPrice) / avgBuyPrice) * 100;

                // For a loss, the sign goes before the dollar sign by formatting Abs(profitLoss),
                // and the percent is already negative. Example: price 80 with the same holding
                // shows "-$40.00 (-20.0%)".
                string plStr = profitLoss >= 0 ? $"+${profitLoss:N2} (+{profitLossPercent:F1}%)" : $"-${System.Math.Abs(profitLoss):N2} ({profitLossPercent:F1}%)";
                Color plColor = profitLoss >= 0 ? new Color(0.2f, 1f, 0.2f) : new Color(1f, 0.2f, 0.2f);
                Text plText = CreateText(row.transform, plStr, 13, FontStyle.Bold, TextAnchor.MiddleLeft, plColor);
                plText.rectTransform.anchorMin = new Vector2(0.03f, 0.05f);
                plText.rectTransform.anchorMax = new Vector2(0.5f, 0.25f);
                plText.rectTransform.offsetMin = Vector2.zero;
                plText.rectTransform.offsetMax = Vector2.zero;
            }

            // Buy button
            GameObject buyBtn = new GameObject("BuyBtn");
            buyBtn.transform.SetParent(row.transform, false);
            RectTransform buyRt = buyBtn.AddComponent<RectTransform>();
            buyRt.anchorMin = new Vector2(0.55f, 0.55f);
            buyRt.anchorMax = new Vector2(0.75f, 0.9f);
            buyRt.offsetMin = Vector2.zero;
            buyRt.offsetMax = Vector2.zero;
            Image buyImg = buyBtn.AddComponent<Image>();
            buyImg.color = new Color(0.2f, 0.8f, 0.2f);
            Button buyBtnComp = buyBtn.AddComponent<Button>();
            buyBtnComp.targetGraphic = buyImg;

            Text buyText = CreateText(buyBtn.transform, "BUY", 16, FontStyle.Bold, TextAnchor.MiddleCenter, Color.black);
            buyText.rectTransform.anchorMin = Vector2.zero;
            buyText.rectTransform.anchorMax = Vector2.one;
            buyText.rectTransform.offsetMin = Vector2.zero;
            buyText.rectTransform.offsetMax = Vector2.zero;

            // The name and price are copied when the row is built, so the buy modal opens with the
            // price shown in this row, not any later price.
            string buySymbol = symbol;
            string buyName = name;
            float buyPrice = price;
            var buyProxy = buyBtn.AddComponent<ButtonActionProxy>();
            buyProxy.SetId(ButtonActionProxy.Register(new System.Action(() => { ShowCryptoBuyModal(buySymbol, buyName, buyPrice); })));
            buyBtnComp.onClick.AddListener(new System.Action(buyProxy.Invoke));

            // Sell button
            GameObject sellBtn = new GameObject("SellBtn");
            sellBtn.transform.SetParent(row.transform, false);
            RectTransform sellRt = sellBtn.AddComponent<RectTransform>();
            sellRt.anchorMin = new Vector2(0.78f, 0.55f);
            sellRt.anchorMax = new Vector2(0.97f, 0.9f);
            sellRt.offsetMin = Vector2.zero;
            sellRt.offsetMax = Vector2.zero;
            Image sellImg = sellBtn.AddComponent<Image>();
            // With no holdings, the sell button is greyed out and made non-interactable, so its
            // click listener cannot fire.
            sellImg.color = amount > 0 ? new Color(0.8f, 0.2f, 0.2f) : new Color(0.3f, 0.3f, 0.3f);
            Button sellBtnComp = sellBtn.AddComponent<Button>();
            sellBtnComp.targetGraphic = sellImg;
            sellBtnComp.interactable = amount > 0;

            Text sellText = CreateText(sellBtn.transform, "SELL", 16, FontStyle.Bold, TextAnchor.MiddleCenter, amount > 0 ? Color.white : new Color(0.5f, 0.5f, 0.5f));
            sellText.rectTransform.anchorMin = Vector2.zero;
            sellText.rectTransform.anchorMax = Vector2.one;
            sellText.rectTransform.offsetMin = Vector2.zero;
            sellText.rectTransform.offsetMax = Vector2.zero;

            // The amount is captured too, so ShowCryptoSellModal gets the holding as it was when
            // the row was built.
            string sellSymbol = symbol;
            string sellName = name;
            float sellPrice = price;
            float sellAmount = amount;
            var sellProxy = sellBtn.AddComponent<ButtonActionProxy>();
            sellProxy.SetId(ButtonActionProxy.Register(new System.Action(() => { ShowCryptoSellModal(sellSymbol, sellName, sellPrice, sellAmount); })));
            sellBtnComp.onClick.AddListener(new System.Action(sellProxy.Invoke));

            // Chart button
            GameObject chartBtn = new GameObject("ChartBtn");
            chartBtn.transform.SetParent(row.transform, false);
            RectTransform chartRt = chartBtn.AddComponent<RectTransform>();
            chartRt.anchorMin = new Vector2(0.55f, 0.1f);
            chartRt.anchorMax = new Vector2(0.97f, 0.45f);
            chartRt.offsetMin = Vector2.zero;
            chartRt.offsetMax = Vector2.zero;
            Image chartImg = chartBtn.AddComponent<Image>();
            chartImg.color = new Color(0.3f, 0.5f, 0.8f);
            Button chartBtnComp = chartBtn.AddComponent<Button>();
            chartBtnComp.targetGraphic = chartImg;

            Text chartText = CreateText(chartBtn.transform, "?? CHART", 14, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            chartText.rectTransform.anchorMin = Vector2.zero;
            chartText.rectTransform.anchorMax = Vector2.one;
            chartText.rectTransform.offsetMin = Vector2.zero;
            chartText.rectTransform.offsetMax = Vector2.zero;

            string chartSymbol = symbol;
            string chartName = name;
            var chartProxy = chartBtn.AddComponent<ButtonActionProxy>();
            // The chart button opens ShowCryptoChart for this row's symbol and display name.
            chartProxy.SetId(ButtonActionProxy.Register(new System.Action(() => { ShowCryptoChart(chartSymbol, chartName); })));
            chartBtnComp.onClick.AddListener(new System.Action(chartProxy.Invoke));
        }

        /// <summary>
        /// Opens the chart modal for one coin. It returns without touching the UI when no price
        /// history exists. Otherwise it hides the crypto modal and builds a new chart modal that is
        /// destroyed by either of its two buttons.
        /// </summary>
        private void ShowCryptoChart(string symbol, string name)
        {
            DabLogger.Info(DabLogger.LogModule.CRYPTO, $"ShowCryptoChart called for {symbol}");

            // Both history lists are read once. The price history is always drawn once the check
            // below passes, but the holdings-value history is drawn only when there are holdings.
            var priceHistory = CryptoAPI.GetPriceHistory(symbol);
            var portfolioHistory = CryptoAPI.GetPortfolioValueHistory(symbol);
            bool isPaperTrading = CryptoAPI.IsPaperTradingMode();
            
            // The paper-trading flag is read once and then chooses the holdings source, the title
            // text and colour, and the label of the second chart.
            DabLogger.Info(DabLogger.LogModule.CRYPTO, $"Price history count: {priceHistory.Count}, Portfolio history count: {portfolioHistory.Count}");
            
            // Check if we have any price data
            if (priceHistory.Count < 1)
            {
                DabLogger.Minor(DabLogger.LogModule.CRYPTO, $"No price history for {symbol}. Fetching prices first...");
                return;
            }

            // Get current holdings
            float currentHoldings;
            // In paper mode, holdings come from CryptoAPI. Otherwise they come from the first
            // _cryptoPortfolio entry with a matching symbol, or 0 if there is none.
            if (isPaperTrading)
            {
                currentHoldings = CryptoAPI.GetPaperHolding(symbol);
            }
            else
            {
                var holding = _cryptoPortfolio.Find(h => h.Symbol == symbol);
                currentHoldings = holding?.Amount ?? 0;
            }

            // Close the crypto modal first
            if (_cryptoModal != null) _cryptoModal.SetActive(false);

            DabLogger.Info(DabLogger.LogModule.CRYPTO, $"Creating chart modal for {symbol}");

            // Create chart modal
            GameObject chartModal = CreateBox(_modalDim.transform, new Vector2(0.1f, 0.1f), new Vector2(0.9f, 0.9f));
            chartModal.name = "CryptoChartModal";
            
            Image chartModalImg = chartModal.GetComponent<Image>();
            // The background colour is set only if CreateBox gave the box an Image.
            if (chartModalImg != null)
                chartModalImg.color = new Color(0.08f, 0.08f, 0.08f, 1f);

            // Title with PAPER mode indicator
            string chartTitle = isPaperTrading ? $"{name} ({symbol}) - PAPER" : $"{name} ({symbol})";
            Color titleColor = isPaperTrading ? new Color(0.5f, 0.9f, 0.5f) : new Color(1f, 0.84f, 0f);
            Text title = CreateText(chartModal.transform, chartTitle, 22, FontStyle.Bold, TextAnchor.UpperCenter, titleColor);
            title.rectTransform.anchorMin = new Vector2(0, 1);
            title.rectTransform.anchorMax = new Vector2(1, 1);
            title.rectTransform.pivot = new Vector2(0.5f, 1);
            // The title is a 40-unit band attached to the top edge of the modal, placed 10 units
            // below it.
            title.rectTransform.sizeDelta = new Vector2(0, 40);
            title.rectTransform.anchoredPosition = new Vector2(0, -10);

            // Live price section
            Text priceSection = CreateText(chartModal.transform, "LIVE MARKET PRICE", 16, FontStyle.Bold, TextAnchor.MiddleLeft, new Color(0.2f, 1f, 0.2f));
            priceSection.rectTransform.anchorMin = new Vector2(0.05f, 0.87f);
            priceSection.rectTransform.anchorMax = new Vector2(0.5f, 0.92f);
            priceSection.rectTransform.offsetMin = Vector2.zero;
            priceSection.rectTransform.offsetMax = Vector2.zero;

            // Chart data indicator
            Text chartInfo = CreateText(chartModal.transform, $"{priceHistory.Count} data points", 11, FontStyle.Normal, TextAnchor.MiddleLeft, new Color(0.6f, 0.6f, 0.6f));
            chartInfo.rectTransform.anchorMin = new Vector2(0.05f, 0.84f);
            chartInfo.rectTransform.anchorMax = new Vector2(0.5f, 0.87f);
            chartInfo.rectTransform.offsetMin = Vector2.zero;
            chartInfo.rectTransform.offsetMax = Vector2.zero;

            // Draw LIVE MARKET PRICE chart
            GameObject priceChartArea = new GameObject("PriceChartArea");
            priceChartArea.transform.SetParent(chartModal.transform, false);
            RectTransform priceChartRt = priceChartArea.AddComponent<RectTransform>();
            priceChartRt.anchorMin = new Vector2(0.05f, 0.52f);
            priceChartRt.anchorMax = new Vector2(0.95f, 0.82f);
            priceChartRt.offsetMin = Vector2.zero;
            priceChartRt.offsetMax = Vector2.zero;
            Image priceChartBg = priceChartArea.AddComponent<Image>();
            priceChartBg.color = new Color(0.12f, 0.12f, 0.12f, 1f);
            // RectMask2D clips whatever DrawPriceChart adds to this area's rect, so chart parts
            // outside it are not drawn.
            priceChartArea.AddComponent<RectMask2D>();

            // The live price chart takes the upper band of the modal, from 52% to 82% of its
            // height, drawn in green.
            DrawPriceChart(priceChartArea.transform, priceHistory, new Color(0.2f, 1f, 0.2f));

            // Portfolio value section (label changes for paper mode)
            string portfolioLabel = isPaperTrading ? "YOUR PAPER HOLDINGS VALUE" : "YOUR PORTFOLIO VALUE";
            Color portfolioColor = isPaperTrading ? new Color(0.5f, 0.9f, 0.5f) : new Color(1f, 0.5f, 0.1f);
            Text portfolioSection = CreateText(chartModal.transform, portfolioLabel, 16, FontStyle.Bold, TextAnchor.MiddleLeft, portfolioColor);
            portfolioSection.rectTransform.anchorMin = new Vector2(0.05f, 0.47f);
            portfolioSection.rectTransform.anchorMax = new Vector2(0.5f, 0.52f);
            portfolioSection.rectTransform.offsetMin = Vector2.zero;
            portfolioSection.rectTransform.offsetMax = Vector2.zero;

            // The holdings chart needs positive holdings and at least two history points. With
            // holdings but only 0 or 1 points, the same band shows "Collecting portfolio data...".
            // With no holdings, it says the player owns none.
            if (currentHoldings > 0 && portfolioHistory.Count >= 2)
            {
                // Portfolio chart info
                Text portfolioInfo = CreateText(chartModal.transform, $"Holding: {currentHoldings:F8} {symbol} | {portfolioHistory.Count} data points", 11, FontStyle.Normal, TextAnchor.MiddleLeft, new Color(0.6f, 0.6f, 0.6f));
                portfolioInfo.rectTransform.anchorMin = new Vector2(0.05f, 0.44f);
                portfolioInfo.rectTransform.anchorMax = new Vector2(0.95f, 0.47f);
                portfolioInfo.rectTransform.offsetMin = Vector2.zero;
                portfolioInfo.rectTransform.offsetMax = Vector2.zero;

                // Draw PORTFOLIO VALUE chart
                GameObject portfolioChartArea = new GameObject("PortfolioChartArea");
                portfolioChartArea.transform.SetParent(chartModal.transform, false);
                RectTransform portfolioChartRt = portfolioChartArea.AddComponent<RectTransform>();
                portfolioChartRt.anchorMin = new Vector2(0.05f, 0.12f);
                portfolioChartRt.anchorMax = new Vector2(0.95f, 0.42f);
                portfolioChartRt.offsetMin = Vector2.zero;
                portfolioChartRt.offsetMax = Vector2.zero;
                Image portfolioChartBg = portfolioChartArea.AddComponent<Image>();
                portfolioChartBg.color = new Color(0.12f, 0.12f, 0.12f, 1f);
                portfolioChartArea.AddComponent<RectMask2D>();

                // The second chart reuses DrawPriceChart on the value history, drawn in orange in
                // the lower band from 12% to 42%.
                DrawPriceChart(portfolioChartArea.transform, portfolioHistory, new Color(1f, 0.5f, 0.1f));
            }
            else
            {
                // No holdings - show info
                string noHoldingsStr = currentHoldings > 0 ? "Collecting portfolio data..." : "You don't own any of this crypto yet";
                Text noHoldings = CreateText(chartModal.transform, noHoldingsStr, 13, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.6f, 0.6f, 0.6f));
                noHoldings.rectTransform.anchorMin = new Vector2(0.05f, 0.12f);
                noHoldings.rectTransform.anchorMax = new Vector2(0.95f, 0.42f);
                noHoldings.rectTransform.offsetMin = Vector2.zero;
                noHoldings.rectTransform.offsetMax = Vector2.zero;
            }

            // View History button
            GameObject historyBtn = new GameObject("HistoryBtn");
            historyBtn.transform.SetParent(chartModal.transform, false);
            RectTransform historyRt = historyBtn.AddComponent<RectTransform>();
            historyRt.anchorMin = new Vector2(0.05f, 0.02f);
            historyRt.anchorMax = new Vector2(0.35f, 0.08f);
            historyRt.offsetMin = Vector2.zero;
            historyRt.offsetMax = Vector2.zero;
            Image historyBtnImg = historyBtn.AddComponent<Image>();
            historyBtnImg.color = new Color(0.3f, 0.5f, 0.7f);
            Button historyBtnComp = historyBtn.AddComponent<Button>();
            historyBtnComp.targetGraphic = historyBtnImg;

            // These copies are what the history button's closure captures. chartModal is captured
            // directly.
            string capturedSymbol = symbol;
            string capturedName = name;
            var historyProxy = historyBtn.AddComponent<ButtonActionProxy>();
            // The chart is destroyed before the transaction history opens. Unlike the close
            // button, this path leaves _cryptoModal hidden.
            historyProxy.SetId(ButtonActionProxy.Register(new System.Action(() => { Destroy(chartModal); ShowCryptoTransactionHistory(capturedSymbol, capturedName); })));
            historyBtnComp.onClick.AddListener(new System.Action(historyProxy.Invoke));

            Text historyText = CreateText(historyBtn.transform, "VIEW HISTORY", 14, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            historyText.rectTransform.anchorMin = Vector2.zero;
            historyText.rectTransform.anchorMax = Vector2.one;
            historyText.rectTransform.offsetMin = Vector2.zero;
            historyText.rectTransform.offsetMax = Vector2.zero;

            // Close button
            GameObject closeBtn = new GameObject("CloseBtn");
            closeBtn.transform.SetParent(chartModal.transform, false);
            RectTransform closeRt = closeBtn.AddComponent<RectTransform>();
            // anchorMin and anchorMax are the same point (95%, 93%), so the button stays a fixed
            // 45 by 45 square centred there and does not scale with the modal.
            closeRt.anchorMin = new Vector2(0.95f, 0.93f);
            closeRt.anchorMax = new Vector2(0.95f, 0.93f);
            closeRt.pivot = new Vector2(0.5f, 0.5f);
            closeRt.sizeDelta = new Vector2(45, 45);
            closeRt.anchoredPosition = Vector2.zero;
            Image closeImg = closeBtn.AddComponent<Image>();
            closeImg.color = new Color(0.8f, 0.2f, 0.2f);
            Button closeBtnComp = closeBtn.AddComponent<Button>();
            closeBtnComp.targetGraphic = closeImg;
            var closeProxy = closeBtn.AddComponent<ButtonActionProxy>();
            // Closing destroys this chart instance, so each ShowCryptoChart call builds a new one.
            // It then shows the crypto modal that was hidden when the chart opened.
            closeProxy.SetId(ButtonActionProxy.Register(new System.Action(() => { Destroy(chartModal); if (_cryptoModal != null) _cryptoModal.SetActive(true); })));
            closeBtnComp.onClick.AddListener(new System.Action(closeProxy.Invoke));

            Text closeText = CreateText(closeBtn.transform, "X", 20, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            closeText.rectTransform.anchorMin = Vector2.zero;
            closeText.rectTransform.anchorMax = Vector2.one;
            closeText.rectTransform.offsetMin = Vector2.zero;
            closeText.rectTransform.offsetMax = Vector2.zero;
        }
    }
}

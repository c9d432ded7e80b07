/*
 * Builds two parts of the bank's crypto screens in this partial of BankController.
 * ShowCryptoTransactionHistory loads the user's saved transactions through CryptoAPI and keeps
 * those for one symbol. It totals buys and sells against the live price and the holding in
 * _cryptoPortfolio, then builds a modal over _modalDim with a summary panel, a scrolling list of
 * one row per transaction, and a close button that restores _cryptoModal. DrawPriceChart scales a
 * price series into a padded box inside a given parent, joins neighbouring points with DrawLine,
 * and adds min, max and latest-price labels. Both methods use CreateText for every label and only
 * position and colour what it returns.
 */
#nullable enable
using Il2CppInterop.Runtime.Injection;
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DradeNor {
    public partial class BankController : MonoBehaviour {
        
        /// <summary>
        /// Needs _currentUser and _modalDim to be set, since both are dereferenced with the
        /// null-forgiving operator. The modal stays under _modalDim until the close button destroys
        /// it.
        /// </summary>
        private void ShowCryptoTransactionHistory(string symbol, string name) {
            var transactions = CryptoAPI.LoadTransactions(Main.AccountsPath, _currentUser!);
            // Matching is exact string equality on Symbol, so a symbol that differs only in case
            // yields no rows.
            var coinTxs = transactions.FindAll(t => t.Symbol == symbol);
            coinTxs.Sort((a, b) => b.Timestamp.CompareTo(a.Timestamp));  // Most recent first
            
            float currentPrice = CryptoAPI.GetPrice(symbol);
            var holding = _cryptoPortfolio.Find(h => h.Symbol == symbol);
            // A missing holding leaves ownedAmount at 0. Current Value is then 0, and the P/L
            // below equals minus the net invested amount.
            float ownedAmount = holding?.Amount ?? 0;
            float currentValue = ownedAmount * currentPrice;
            
            // Calculate summary stats
            float totalBought = 0;
            float totalSold = 0;
            float totalBoughtAmount = 0;
            float totalSoldAmount = 0;
            
            // Any Type other than the exact string BUY counts as a sale here. The same test
            // decides row colours and columns further down.
            foreach (var tx in coinTxs) {
                if (tx.Type == "BUY") {
                    totalBought += tx.TotalUSD;
                    totalBoughtAmount += tx.Amount;
                } else {
                    totalSold += tx.TotalUSD;
                    totalSoldAmount += tx.Amount;
                }
            }
            
            // Net invested is cash paid in minus cash taken out, and P/L compares it with what the
            // holding is worth now. Example: buys of $1,000, sales of $400 and a holding worth
            // $700 give net $600, P/L +$100 and 16.7%. When sales meet or exceed purchases, the
            // percentage is forced to 0 instead of dividing by zero or by a negative base.
            float netInvested = totalBought - totalSold;
            float overallPL = currentValue - netInvested;
            float overallPLPercent = netInvested > 0 ? (overallPL / netInvested * 100) : 0;
            
            // Create history modal
            var historyModal = CreateBox(_modalDim!.transform,
                new Vector2(0.1f, 0.05f), new Vector2(0.9f, 0.95f));
            // The box covers 10 to 90 percent of the dim layer's width and 5 to 95 percent of its
            // height.
            historyModal.name = "CryptoHistoryModal";
            
            var historyImg = historyModal.GetComponent<Image>();
            // The colour is set only when CreateBox attached an Image. It makes the panel an
            // opaque dark grey over the dim layer.
            if (historyImg != null) historyImg.color = new Color(0.1f, 0.1f, 0.1f, 1f);
            
            // Header
            var headerTxt = CreateText(historyModal.transform,
                $"{name} ({symbol}) - TRANSACTION HISTORY", 18,
                FontStyle.Bold, TextAnchor.UpperCenter, new Color(1f, 0.84f, 0f));
            // Stretches across the top edge at a fixed height of 30. The pivot sits on top, so the
            // offset of -8 moves the header down from the edge.
            headerTxt.rectTransform.anchorMin = new Vector2(0, 1);
            headerTxt.rectTransform.anchorMax = new Vector2(1, 1);
            headerTxt.rectTransform.pivot = new Vector2(0.5f, 1);
            headerTxt.rectTransform.sizeDelta = new Vector2(0, 30);
            headerTxt.rectTransform.anchoredPosition = new Vector2(0, -8);
            
            // Summary Panel
            var summaryPanel = new GameObject("SummaryPanel");
            // The modal's vertical bands, from top to bottom, are: header, summary panel at
            // 78–95%, transaction count at 75–78%, scroll list at 10–74%, and close button at
            // 2–8%. Changing one band's anchors can make it overlap its neighbours.
            summaryPanel.transform.SetParent(historyModal.transform, false);
            var summaryRect = summaryPanel.AddComponent<RectTransform>();
            summaryRect.anchorMin = new Vector2(0.02f, 0.78f);
            summaryRect.anchorMax = new Vector2(0.98f, 0.95f);
            summaryRect.offsetMin = Vector2.zero;
            summaryRect.offsetMax = Vector2.zero;
            
            var summaryBg = summaryPanel.AddComponent<Image>();
            summaryBg.color = new Color(0.15f, 0.15f, 0.15f, 0.8f);
            
            // Summary Row 1
            var holdingsTxt = CreateText(summaryPanel.transform,
                $"Current Price: ${currentPrice:N2}", 14,
                FontStyle.Bold, TextAnchor.MiddleLeft, new Color(1f, 0.84f, 0f));
            // Each summary label fills a cell defined only by anchors with zero offsets, so it
            // scales with the panel. The left column holds price, holding and value in thirds from
            // top to bottom.
            holdingsTxt.rectTransform.anchorMin = new Vector2(0.02f, 0.65f);
            holdingsTxt.rectTransform.anchorMax = new Vector2(0.35f, 0.95f);
            holdingsTxt.rectTransform.offsetMin = Vector2.zero;
            holdingsTxt.rectTransform.offsetMax = Vector2.zero;
            
            var holdingsAmountTxt = CreateText(summaryPanel.transform,
                $"You Hold: {ownedAmount:F8} {symbol}", 13,
                FontStyle.Normal, TextAnchor.MiddleLeft, Color.white);
            // F8 shows the holding to eight decimal places, so 0.5 prints as 0.50000000.
            holdingsAmountTxt.rectTransform.anchorMin = new Vector2(0.02f, 0.35f);
            holdingsAmountTxt.rectTransform.anchorMax = new Vector2(0.35f, 0.65f);
            holdingsAmountTxt.rectTransform.offsetMin = Vector2.zero;
            holdingsAmountTxt.rectTransform.offsetMax = Vector2.zero;
            
            var currentValueTxt = CreateText(summaryPanel.transform,
                $"Current Value: ${currentValue:N2}", 13,
                FontStyle.Normal, TextAnchor.MiddleLeft, new Color(0.5f, 1f, 0.5f));
            currentValueTxt.rectTransform.anchorMin = new Vector2(0.02f, 0.05f);
            currentValueTxt.rectTransform.anchorMax = new Vector2(0.35f, 0.35f);
            currentValueTxt.rectTransform.offsetMin = Vector2.zero;
            currentValueTxt.rectTransform.offsetMax = Vector2.zero;
            
            // Middle section
            var boughtTxt = CreateText(summaryPanel.transform,
                $"Total Bought: ${totalBought:N2}", 13,
                FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.4f, 0.8f, 0.4f));
            // The middle column, from 36 to 64 percent of the width, shows total bought, total
            // sold and net invested in the same three bands.
            boughtTxt.rectTransform.anchorMin = new Vector2(0.36f, 0.65f);
            boughtTxt.rectTransform.anchorMax = new Vector2(0.64f, 0.95f);
            boughtTxt.rectTransform.offsetMin = Vector2.zero;
            boughtTxt.rectTransform.offsetMax = Vector2.zero;
            
            var soldTxt = CreateText(summaryPanel.transform,
                $"Total Sold: ${totalSold:N2}", 13,
                FontStyle.Normal, TextAnchor.MiddleCenter, new Color(1f, 0.5f, 0.5f));
            soldTxt.rectTransform.anchorMin = new Vector2(0.36f, 0.35f);
            soldTxt.rectTransform.anchorMax = new Vector2(0.64f, 0.65f);
            soldTxt.rectTransform.offsetMin = Vector2.zero;
            soldTxt.rectTransform.offsetMax = Vector2.zero;
            
            var netTxt = CreateText(summaryPanel.transform,
                $"Net Invested: ${netInvested:N2}", 13,
                FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.8f, 0.8f, 0.8f));
            netTxt.rectTransform.anchorMin = new Vector2(0.36f, 0.05f);
            netTxt.rectTransform.anchorMax = new Vector2(0.64f, 0.35f);
            netTxt.rectTransform.offsetMin = Vector2.zero;
            netTxt.rectTransform.offsetMax = Vector2.zero;
            
            // Right section - P/L
            var plColor = overallPL >= 0 ? new Color(0.2f, 1f, 0.2f) : new Color(1f, 0.3f, 0.3f);
            // The plus sign is added only for zero or a gain. A loss relies on the minus from N2
            // formatting, so -10.5 prints as P/L: $-10.50.
            string plSign = overallPL >= 0 ? "+" : "";
            var plTxt = CreateText(summaryPanel.transform,
                $"P/L: {plSign}${overallPL:N2}", 16,
                FontStyle.Bold, TextAnchor.MiddleRight, plColor);
            // The right column places the P/L amount in the upper 45 percent and the percentage in
            // the lower half. Both share the green or red colour chosen above.
            plTxt.rectTransform.anchorMin = new Vector2(0.65f, 0.55f);
            plTxt.rectTransform.anchorMax = new Vector2(0.98f, 0.95f);
            plTxt.rectTransform.offsetMin = Vector2.zero;
            plTxt.rectTransform.offsetMax = Vector2.zero;
            
            var plPercentTxt = CreateText(summaryPanel.transform,
                $"({plSign}{overallPLPercent:N1}%)", 14,
                FontStyle.Normal, TextAnchor.MiddleRight, plColor);
            plPercentTxt.rectTransform.anchorMin = new Vector2(0.65f, 0.05f);
            plPercentTxt.rectTransform.anchorMax = new Vector2(0.98f, 0.55f);
            plPercentTxt.rectTransform.offsetMin = Vector2.zero;
            plPercentTxt.rectTransform.offsetMax = Vector2.zero;
            
            // Transaction Count
            var countTxt = CreateText(historyModal.transform,
                $"{coinTxs.Count} transactions", 12,
                FontStyle.Normal, TextAnchor.UpperLeft, new Color(0.7f, 0.7f, 0.7f));
            // The count covers every row for this symbol, buys and sales alike.
            countTxt.rectTransform.anchorMin = new Vector2(0.02f, 0.75f);
            countTxt.rectTransform.anchorMax = new Vector2(0.5f, 0.78f);
            countTxt.rectTransform.offsetMin = Vector2.zero;
            countTxt.rectTransform.offsetMax = Vector2.zero;
            
            // Scroll Panel for transactions - starts below summary
            var scrollPanel = new GameObject("ScrollPanel");
            // The scroll area is built as a ScrollRect panel, a masked viewport and top-anchored
            // content. The ScrollRect is added only after its children exist, so its viewport and
            // content can be assigned straight away.
            scrollPanel.transform.SetParent(historyModal.transform, false);
            var scrollRect = scrollPanel.AddComponent<RectTransform>();
            scrollRect.anchorMin = new Vector2(0.02f, 0.1f);
            scrollRect.anchorMax = new Vector2(0.98f, 0.74f);
            scrollRect.offsetMin = Vector2.zero;
            scrollRect.offsetMax = Vector2.zero;
            
            var scrollBg = scrollPanel.AddComponent<Image>();
            scrollBg.color = new Color(0.05f, 0.05f, 0.05f, 0.5f);
            
            // Viewport
            var viewport = new GameObject("Viewport");
            viewport.transform.SetParent(scrollPanel.transform, false);
            var viewportRect = viewport.AddComponent<RectTransform>();
            viewportRect.anchorMin = Vector2.zero;
            viewportRect.anchorMax = Vector2.one;
            // The 5-unit inset keeps rows off the panel's border. RectMask2D clips any row that
            // lies outside this viewport while scrolling.
            viewportRect.offsetMin = new Vector2(5, 5);
            viewportRect.offsetMax = new Vector2(-5, -5);
            viewport.AddComponent<RectMask2D>();
            
            // Content
            var content = new GameObject("Content");
            // Content is pinned to the top with a top pivot, so rows placed at negative y grow
            // downward from the first row. Its height is set only after the rows are built.
            content.transform.SetParent(viewport.transform, false);
            var contentRect = content.AddComponent<RectTransform>();
            contentRect.anchorMin = new Vector2(0, 1);
            contentRect.anchorMax = new Vector2(1, 1);
            contentRect.pivot = new Vector2(0.5f, 1);
            contentRect.anchoredPosition = Vector2.zero;
            
            var scroll = scrollPanel.AddComponent<ScrollRect>();
            scroll.viewport = viewportRect;
            scroll.content = contentRect;
            // Only vertical scrolling is enabled.
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.scrollSensitivity = CRYPTO_REFRESH_INTERVAL;
            
            // Add transaction rows
            float rowH = 70f;
            // Each row takes a 70-unit slot but is drawn 65 high, leaving a 5-unit gap. currentY
            // tracks the top of the next slot as a negative offset from the content's top.
            float currentY = 0;
            
            if (coinTxs.Count == 0) {
                var noTxTxt = CreateText(content.transform,
                    "No transactions yet for this cryptocurrency.", 14,
                    FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.6f, 0.6f, 0.6f));
                noTxTxt.rectTransform.anchorMin = new Vector2(0, 1);
                noTxTxt.rectTransform.anchorMax = new Vector2(1, 1);
                noTxTxt.rectTransform.pivot = new Vector2(0.5f, 1);
                noTxTxt.rectTransform.sizeDelta = new Vector2(0, 40);
                noTxTxt.rectTransform.anchoredPosition = new Vector2(0, -20);
                // With no transactions, the content gets a fixed height of 60 to hold the single
                // centred message.
                contentRect.sizeDelta = new Vector2(0, 60);
            } else {
                // Rows follow the sorted order, so the newest transaction sits at the top of the
                // list.
                foreach (var tx in coinTxs) {
                    var row = new GameObject($"TxRow");
                    row.transform.SetParent(content.transform, false);
                    var rowRect = row.AddComponent<RectTransform>();
                    rowRect.anchorMin = new Vector2(0, 1);
                    rowRect.anchorMax = new Vector2(1, 1);
                    rowRect.pivot = new Vector2(0.5f, 1);
                    rowRect.sizeDelta = new Vector2(0, rowH - 5);
                    // The first row sits at 0, the second at -70, the third at -140, and so on.
                    rowRect.anchoredPosition = new Vector2(0, currentY);
                    
                    var rowBg = row.AddComponent<Image>();
                    rowBg.color = tx.Type == "BUY"
                        ? new Color(0.1f, 0.2f, 0.1f, 0.5f)
                        : new Color(0.2f, 0.1f, 0.1f, 0.5f);
                    
                    // Type badge
                    var typeColor = tx.Type == "BUY" ? new Color(0.2f, 1f, 0.2f) : new Color(1f, 0.4f, 0.4f);
                    // The badge prints tx.Type exactly as stored, in the top 40 percent of the
                    // row's left edge.
                    var typeTxt = CreateText(row.transform, tx.Type, 14,
                        FontStyle.Bold, TextAnchor.MiddleLeft, typeColor);
                    typeTxt.rectTransform.anchorMin = new Vector2(0.02f, 0.6f);
                    typeTxt.rectTransform.anchorMax = new Vector2(0.1f, 1f);
                    typeTxt.rectTransform.offsetMin = Vector2.zero;
                    typeTxt.rectTransform.offsetMax = Vector2.zero;
                    
                    // Amount
                    var amountTxt = CreateText(row.transform,
                        $"{tx.Amount:F8} {symbol}", 12,
                        FontStyle.Normal, TextAnchor.MiddleLeft, Color.white);
                    // Each row is laid out in column blocks: type, amount (10–38%), total
                    // (40–58%), date (60–78%) and account (80–98%). Each block is split into the
                    // bands 0.6–1, 0.3–0.6 and 0–0.3.
                    amountTxt.rectTransform.anchorMin = new Vector2(0.1f, 0.6f);
                    amountTxt.rectTransform.anchorMax = new Vector2(0.38f, 1f);
                    amountTxt.rectTransform.offsetMin = Vector2.zero;
                    amountTxt.rectTransform.offsetMax = Vector2.zero;
                    
                    // Price per unit (what we paid)
                    var priceTxt = CreateText(row.transform,
                        $"@ ${tx.PricePerUnit:N2}", 11,
                        FontStyle.Normal, TextAnchor.MiddleLeft, new Color(0.7f, 0.7f, 0.7f));
                    // This per-unit price is the one stored with the transaction, not today's
                    // price.
                    priceTxt.rectTransform.anchorMin = new Vector2(0.1f, 0.3f);
                    priceTxt.rectTransform.anchorMax = new Vector2(0.38f, 0.6f);
                    priceTxt.rectTransform.offsetMin = Vector2.zero;
                    priceTxt.rectTransform.offsetMax = Vector2.zero;
                    
                    // Change from buy price
                    float priceDiff = currentPrice - tx.PricePerUnit;
                    // Compares today's price with the transaction's unit price for every row,
                    // sales included. Example: paid $100 per unit and now $110 gives +10.0% in
                    // green. A unit price of 0 shows 0% rather than dividing by zero.
                    float priceChangePercent = tx.PricePerUnit > 0 ? (priceDiff / tx.PricePerUnit * 100) : 0;
                    var changeColor = priceDiff >= 0 ? new Color(0.3f, 0.9f, 0.3f) : new Color(0.9f, 0.3f, 0.3f);
                    string changeSign = priceDiff >= 0 ? "+" : "";
                    var changeTxt = CreateText(row.transform,
                        $"Price {changeSign}{priceChangePercent:N1}%", 10,
                        FontStyle.Normal, TextAnchor.MiddleLeft, changeColor);
                    changeTxt.rectTransform.anchorMin = new Vector2(0.1f, 0);
                    changeTxt.rectTransform.anchorMax = new Vector2(0.38f, 0.3f);
                    changeTxt.rectTransform.offsetMin = Vector2.zero;
                    changeTxt.rectTransform.offsetMax = Vector2.zero;
                    
                    // Price paid (total)
                    var paidTxt = CreateText(row.transform,
                        $"${tx.TotalUSD:N2}", 14,
                        FontStyle.Bold, TextAnchor.MiddleCenter, new Color(1f, 0.84f, 0f));
                    paidTxt.rectTransform.anchorMin = new Vector2(0.4f, 0.6f);
                    paidTxt.rectTransform.anchorMax = new Vector2(0.58f, 1f);
                    paidTxt.rectTransform.offsetMin = Vector2.zero;
                    paidTxt.rectTransform.offsetMax = Vector2.zero;
                    
                    // Current value of this buy if still holding
                    float currentBuyValue = tx.Amount * currentPrice;
                    // Only BUY rows get an unrealized figure: amount times today's price, minus
                    // the stored total. Example: 0.5 units bought for $50 at a current price of
                    // $120 are now worth $60, so +$10. Sales keep 0, a grey colour and a ---
                    // placeholder, and get no P/L line below.
                    float plUnrealized = tx.Type == "BUY" ? (currentBuyValue - tx.TotalUSD) : 0;
                    var plColor2 = tx.Type == "BUY"
                        ? (plUnrealized >= 0 ? new Color(0.3f, 1f, 0.3f) : new Color(1f, 0.3f, 0.3f))
                        : new Color(0.7f, 0.7f, 0.7f);
                    
                    // The figure treats the whole bought amount as still held, whatever later
                    // sales took out.
                    var currentBuyTxt = CreateText(row.transform,
                        tx.Type == "BUY" ? $"Now: ${currentBuyValue:N2}" : "---", 11,
                        FontStyle.Normal, TextAnchor.MiddleCenter, plColor2);
                    currentBuyTxt.rectTransform.anchorMin = new Vector2(0.4f, 0.3f);
                    currentBuyTxt.rectTransform.anchorMax = new Vector2(0.58f, 0.6f);
                    currentBuyTxt.rectTransform.offsetMin = Vector2.zero;
                    currentBuyTxt.rectTransform.offsetMax = Vector2.zero;
                    
                    // Unrealized P/L for this buy (if holding)
                    if (tx.Type == "BUY") {
                        // Uses the same sign rule as the summary: a plus only for zero or a gain.
                        string plSign2 = plUnrealized >= 0 ? "+" : "";
                        var plHoldTxt = CreateText(row.transform,
                            $"{plSign2}${plUnrealized:N2}", 10,
                            FontStyle.Normal, TextAnchor.MiddleCenter, plColor2);
                        plHoldTxt.rectTransform.anchorMin = new Vector2(0.4f, 0);
                        plHoldTxt.rectTransform.anchorMax = new Vector2(0.58f, 0.3f);
                        plHoldTxt.rectTransform.offsetMin = Vector2.zero;
                        plHoldTxt.rectTransform.offsetMax = Vector2.zero;
                    }
                    
                    // Date and time
                    var dateTxt = CreateText(row.transform,
                        tx.Timestamp.ToString("MM/dd/yy"), 11,
                        FontStyle.Normal, TextAnchor.MiddleRight, new Color(0.8f, 0.8f, 0.8f));
                    // The / in MM/dd/yy is replaced by the current culture's date separator, so
                    // the date can print differently on other locales.
                    dateTxt.rectTransform.anchorMin = new Vector2(0.6f, 0.6f);
                    dateTxt.rectTransform.anchorMax = new Vector2(0.78f, 1f);
                    dateTxt.rectTransform.offsetMin = Vector2.zero;
                    dateTxt.rectTransform.offsetMax = Vector2.zero;
                    
                    var timeTxt = CreateText(row.transform,
                        tx.Timestamp.ToString("HH:mm:ss"), 10,
                        FontStyle.Normal, TextAnchor.MiddleRight, new Color(0.6f, 0.6f, 0.6f));
                    timeTxt.rectTransform.anchorMin = new Vector2(0.6f, 0.3f);
                    timeTxt.rectTransform.anchorMax = new Vector2(0.78f, 0.6f);
                    timeTxt.rectTransform.offsetMin = Vector2.zero;
                    timeTxt.rectTransform.offsetMax = Vector2.zero;
                    
                    // Account number (partial)
                    var accTxt = CreateText(row.transform,
                        $"Acct: ...{tx.AccountNumber.Substring(Math.Max(0, tx.AccountNumber.Length - 4))}", 10,
                        FontStyle.Normal, TextAnchor.MiddleRight, new Color(0.5f, 0.5f, 0.5f));
                    // Shows only the last four characters. Math.Max keeps the Substring start at 0
                    // for shorter numbers, so 12345678 shows ...5678 and 12 shows ...12.
                    accTxt.rectTransform.anchorMin = new Vector2(0.8f, 0.5f);
                    accTxt.rectTransform.anchorMax = new Vector2(0.98f, 1f);
                    accTxt.rectTransform.offsetMin = Vector2.zero;
                    accTxt.rectTransform.offsetMax = Vector2.zero;
                    
                    currentY -= rowH;
                }
                
                // Content height is the total of all slots plus 10; for example, 3 rows give 210 +
                // 10 = 220. This height is what the ScrollRect scrolls over.
                contentRect.sizeDelta = new Vector2(0, Mathf.Abs(currentY) + 10);
            }
            
            // Close button
            var closeBtn = new GameObject("CloseBtn");
            // The button is centred in the bottom band and spans 35 to 65 percent of the modal's
            // width.
            closeBtn.transform.SetParent(historyModal.transform, false);
            var closeRect = closeBtn.AddComponent<RectTransform>();
            closeRect.anchorMin = new Vector2(0.35f, 0.02f);
            closeRect.anchorMax = new Vector2(0.65f, 0.08f);
            closeRect.offsetMin = Vector2.zero;
            closeRect.offsetMax = Vector2.zero;
            
            var closeImg = closeBtn.AddComponent<Image>();
            closeImg.color = new Color(1f, 0.72f, 0.36f);
            
            var closeBtnComp = closeBtn.AddComponent<Button>();
            closeBtnComp.targetGraphic = closeImg;
            
            var closeProxy = closeBtn.AddComponent<ButtonActionProxy>();
            // The closure is registered with ButtonActionProxy, and the returned id is stored on
            // the proxy component, whose Invoke the button's click calls. The closure destroys the
            // whole modal, taking every child built above with it. It then re-activates
            // _cryptoModal when that field is set.
            closeProxy.SetId(ButtonActionProxy.Register(() => {
                UnityEngine.Object.Destroy(historyModal);
                if (_cryptoModal != null) _cryptoModal.SetActive(true);
            }));
            closeBtnComp.onClick.AddListener((Action)closeProxy.Invoke);
            
            var closeTxt = CreateText(closeBtn.transform, "CLOSE", LocalSaltBytes,
                FontStyle.Bold, TextAnchor.MiddleCenter, Color.black);
            // The label stretches over the whole button.
            closeTxt.rectTransform.anchorMin = Vector2.zero;
            closeTxt.rectTransform.anchorMax = Vector2.one;
            closeTxt.rectTransform.offsetMin = Vector2.zero;
            closeTxt.rectTransform.offsetMax = Vector2.zero;
        }
        
        

        /// <summary>
        /// Expects points in time order with the latest last, since the final element feeds the Now
        /// label. X positions come from the list index, so points are evenly spaced whatever their
        /// timestamps. An empty list draws nothing at all.
        /// </summary>
        private void DrawPriceChart(Transform parent, List<PricePoint> history, Color lineColor) {
            if (history.Count < 1) return;
            
            // Calculate min/max
            float minPrice = float.MaxValue;
            // Starting from the extreme float values lets the first point set both bounds.
            float maxPrice = float.MinValue;
            foreach (var p in history) {
                if (p.Price < minPrice) minPrice = p.Price;
                if (p.Price > maxPrice) maxPrice = p.Price;
            }
            // A negative lowest price is floored to 0 for the lower bound only.
            if (minPrice < 0f) minPrice = 0f;
            
            // Add 10% padding to the range, ensure min is never negative
            float range = maxPrice - minPrice;
            // A nearly flat series widens the range to the larger of 10 percent of the top price
            // and 1, and that widened value only sets the padding. Example: every price at 50
            // gives range 5, padding 0.5 and bounds 49.5 to 50.5, so the line is drawn halfway up
            // at 0.5.
            if (range < 0.01f) range = Mathf.Max(maxPrice * 0.1f, 1f); // Minimum range of $1 or 10% of price
            
            // Otherwise 10 percent padding goes on each side. Prices from 90 to 110 give padding
            // 2, bounds 88 to 112 and range 24, so a price of 100 maps to y = 0.05 + 12/24 × 0.9 =
            // 0.5.
            float padding = range * 0.1f;
            minPrice = Mathf.Max(0f, minPrice - padding); // Can't go below 0
            maxPrice = maxPrice + padding;
            range = maxPrice - minPrice;
            // Guards the divisions below against a near-zero range.
            if (range < 0.001f) range = 1f;
            
            // Draw lines between points
            if (history.Count >= 2) {
                // Draws one segment per neighbouring pair, so n points make n - 1 segments.
                for (int i = 0; i < history.Count - 1; i++) {
                    var p1 = history[i];
                    var p2 = history[i + 1];
                    
                    // Position along X: 5% to 95% (90% width for padding)
                    float x1 = 0.05f + ((float)i / (history.Count - 1)) * 0.9f;
                    // Both axes map into 0.05–0.95 of the parent. With 5 points, index 2 gives x =
                    // 0.05 + 2/4 × 0.9 = 0.5. Clamp01 keeps y inside that band.
                    float y1 = 0.05f + Mathf.Clamp01((p1.Price - minPrice) / range) * 0.9f;
                    float x2 = 0.05f + ((float)(i + 1) / (history.Count - 1)) * 0.9f;
                    float y2 = 0.05f + Mathf.Clamp01((p2.Price - minPrice) / range) * 0.9f;
                    
                    // Coordinates are passed as fractions of the parent, with a line width of 3.
                    DrawLine(parent, x1, y1, x2, y2, lineColor, 3f);
                }
            } else {
                // Only 1 point - show message
                var noDataTxt = CreateText(parent, "Collecting data... Check back after 60 seconds",
                    12, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.7f, 0.7f, 0.7f));
                // A single point cannot form a line, so a waiting message fills the middle band
                // instead. The labels below are still added.
                noDataTxt.rectTransform.anchorMin = new Vector2(0, 0.4f);
                noDataTxt.rectTransform.anchorMax = new Vector2(1, 0.6f);
                noDataTxt.rectTransform.offsetMin = Vector2.zero;
                noDataTxt.rectTransform.offsetMax = Vector2.zero;
            }
            
            // Draw min/max labels at bottom
            var minLabel = CreateText(parent, $"${minPrice:N2}", 11,
                FontStyle.Normal, TextAnchor.MiddleLeft, new Color(0.8f, 0.8f, 0.8f));
            // The labels show the padded bounds, not the raw lowest and highest prices, so prices
            // from 90 to 110 read $88.00 and $112.00.
            minLabel.rectTransform.anchorMin = new Vector2(0, 0);
            minLabel.rectTransform.anchorMax = new Vector2(0, 0);
            minLabel.rectTransform.pivot = new Vector2(0, 0.5f);
            minLabel.rectTransform.anchoredPosition = new Vector2(10, 10);
            minLabel.rectTransform.sizeDelta = new Vector2(100, 20);
            
            var maxLabel = CreateText(parent, $"${maxPrice:N2}", 11,
                FontStyle.Normal, TextAnchor.MiddleLeft, new Color(0.8f, 0.8f, 0.8f));
            // Anchored to the top-left corner and pushed 10 units inward, mirroring the min label
            // at the bottom-left.
            maxLabel.rectTransform.anchorMin = new Vector2(0, 1);
            maxLabel.rectTransform.anchorMax = new Vector2(0, 1);
            maxLabel.rectTransform.pivot = new Vector2(0, 0.5f);
            maxLabel.rectTransform.anchoredPosition = new Vector2(10, -10);
            maxLabel.rectTransform.sizeDelta = new Vector2(100, 20);
            
            // Draw current price label at top right
            float currentPrice = history[history.Count - 1].Price;
            // The last element is taken as the latest price. It is pinned to the top-right corner
            // with a top-right pivot, so its 150 by 25 box grows inward.
            var curPriceLabel = CreateText(parent, $"Now: ${currentPrice:N2}", 13,
                FontStyle.Bold, TextAnchor.UpperRight, new Color(1f, 0.84f, 0f));
            curPriceLabel.rectTransform.anchorMin = new Vector2(1, 1);
            curPriceLabel.rectTransform.anchorMax = new Vector2(1, 1);
            curPriceLabel.rectTransform.pivot = new Vector2(1, 1);
            curPriceLabel.rectTransform.anchoredPosition = new Vector2(-10, -10);
            curPriceLabel.rectTransform.sizeDelta = new Vector2(150, 25);
        }
    }
}

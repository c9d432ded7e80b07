/*
 * Builds the full-screen price-prediction modal from scratch each time it is opened or refreshed,
 * reading the current predictions, the user profile, the sub-accounts and the live prices once at
 * build time. The top section shows the win count, lifetime profit or loss, and a cash-out button.
 * Below it sits a scrolling list of unresolved predictions, each row classed as winning, losing or
 * a draw against the live price. The bottom half holds the controls for a new bet: the account
 * picker, the bet amount, the symbol buttons, the UP and DOWN buttons, and the history, close and
 * refresh buttons. Every button is wired through a ButtonActionProxy, which registers a delegate
 * and stores the returned id. The modal's GameObject lives in _predictionModal. The closing
 * buttons destroy that object and null the field before doing anything else, so a later build
 * never finds a stale reference.
 */
using System;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        /// <summary>
        /// Hides the crypto modal while this one is open. The CLOSE handler turns it back on, while
        /// HISTORY leaves it hidden.
        /// </summary>
        private void ShowPredictionsModal()
        {
            if (_cryptoModal != null) _cryptoModal.SetActive(false);
            
            // Uses unscaled time, so the refresh timestamp keeps moving even when Time.timeScale
            // is paused or slowed.
            _nextPredictionRefresh = Time.unscaledTime + CRYPTO_REFRESH_INTERVAL;
            // Runs before the predictions and the profile are read below, so whatever settling it
            // does shows up in the list, the win count and the winnings balance.
            CryptoAPI.ResolvePredictions();
            // Loads the accounts first because the selection just below and the account button
            // further down both read _subAccounts.
            LoadUserBankAccounts();
            
            // If _subAccounts is null or empty, the previous _predictionSelectedAccount is kept
            // unchanged.
            if (_subAccounts != null && _subAccounts.Count > 0)
            {
                // Prefers the first account that has money and an account number, and falls back
                // to the first account when none qualifies. This reselects on every build, so a
                // choice made earlier by cycling accounts is replaced here.
                _predictionSelectedAccount = _subAccounts.Find(a => a.Balance > 0 && !string.IsNullOrEmpty(a.AccountNumber));
                if (_predictionSelectedAccount == null)
                    _predictionSelectedAccount = _subAccounts[0];
            }
            
            var predictions = CryptoAPI.GetAllPredictions();
            var profile = CryptoAPI.GetUserProfile();
            
            // Removes any earlier instance so rebuilding (for example from REFRESH) never stacks
            // two modals under _modalDim.
            if (_predictionModal != null) Destroy(_predictionModal);
            // CreateBox takes anchor corners as fractions of the parent, so the modal covers 84%
            // of the width and 94% of the height, centred.
            _predictionModal = CreateBox(_modalDim.transform, new Vector2(0.08f, 0.03f), new Vector2(0.92f, 0.97f));
            _predictionModal.name = "PredictionsModal";
            _predictionModal.GetComponent<Image>().color = new Color(0.08f, 0.08f, 0.08f, 1f);
            
            var title = CreateText(_predictionModal.transform, "PRICE PREDICTIONS", 22, FontStyle.Bold, TextAnchor.UpperCenter, new Color(0.8f, CHAT_HUD_ANIM_DURATION, 0.8f));
            title.rectTransform.anchorMin = new Vector2(0f, 0.95f);
            title.rectTransform.anchorMax = new Vector2(1f, 1f);
            title.rectTransform.offsetMin = Vector2.zero;
            title.rectTransform.offsetMax = Vector2.zero;
            
            string pnlText;
            Color pnlColor;
            // A profit of exactly zero counts as non-negative and shows green as "+$0.00". A loss
            // of 12.5 shows red as "-$12.50", because the sign is written by hand and the value is
            // printed as an absolute.
            if (profile.LifetimePredictionProfit >= 0)
            {
                pnlText = $"+${profile.LifetimePredictionProfit:N2}";
                pnlColor = new Color(0.2f, 1f, 0.2f);
            }
            else
            {
                pnlText = $"-${Math.Abs(profile.LifetimePredictionProfit):N2}";
                pnlColor = new Color(1f, 0.3f, 0.3f);
            }
            // The label holds only the prefix, and the coloured amount is a separate text placed
            // from 0.55 across. The two rects overlap by 0.05, which lets the amount sit close to
            // the prefix.
            var statsLabel = CreateText(_predictionModal.transform, $"Wins: {profile.WinningPredictions}/{profile.TotalPredictions} | Lifetime P/L: ", 13, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.7f, 0.7f, 0.7f));
            statsLabel.rectTransform.anchorMin = new Vector2(0f, 0.91f);
            statsLabel.rectTransform.anchorMax = new Vector2(0.6f, 0.95f);
            statsLabel.rectTransform.offsetMin = Vector2.zero;
            statsLabel.rectTransform.offsetMax = Vector2.zero;
            
            var plLabel = CreateText(_predictionModal.transform, pnlText, 13, FontStyle.Bold, TextAnchor.MiddleLeft, pnlColor);
            plLabel.rectTransform.anchorMin = new Vector2(0.55f, 0.91f);
            plLabel.rectTransform.anchorMax = new Vector2(1f, 0.95f);
            plLabel.rectTransform.offsetMin = Vector2.zero;
            plLabel.rectTransform.offsetMax = Vector2.zero;
            
            // Negative earnings are clamped to zero for display. The cash-out button is then
            // greyed out and made non-interactable.
            float winningsBalance = profile.TotalPredictionEarnings > 0 ? profile.TotalPredictionEarnings : 0;
            _predictionWinningsLabel = CreateText(_predictionModal.transform, $"Winnings Balance: ${winningsBalance:N2}", 14, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.2f, 1f, 0.2f));
            _predictionWinningsLabel.rectTransform.anchorMin = new Vector2(0f, 0.87f);
            _predictionWinningsLabel.rectTransform.anchorMax = new Vector2(0.6f, 0.91f);
            _predictionWinningsLabel.rectTransform.offsetMin = Vector2.zero;
            _predictionWinningsLabel.rectTransform.offsetMax = Vector2.zero;
            
            var cashOutBtn = CreateBox(_predictionModal.transform, new Vector2(0.62f, 0.87f), new Vector2(0.95f, 0.91f));
            cashOutBtn.GetComponent<Image>().color = winningsBalance > 0 ? new Color(0.2f, 0.7f, 0.2f) : new Color(0.3f, 0.3f, 0.3f);
            var cashOutButton = cashOutBtn.AddComponent<Button>();
            cashOutButton.targetGraphic = cashOutBtn.GetComponent<Image>();
            cashOutButton.interactable = winningsBalance > 0;
            var cashOutText = CreateText(cashOutBtn.transform, "CASH OUT", 12, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            cashOutText.rectTransform.anchorMin = Vector2.zero;
            cashOutText.rectTransform.anchorMax = Vector2.one;
            cashOutText.rectTransform.offsetMin = Vector2.zero;
            cashOutText.rectTransform.offsetMax = Vector2.zero;
            
            // The click is routed to the proxy's Invoke, which carries the registered id, instead
            // of binding CashOutPredictionWinnings to the Button directly.
            var cashOutProxy = cashOutBtn.AddComponent<ButtonActionProxy>();
            cashOutProxy.SetId(ButtonActionProxy.Register(CashOutPredictionWinnings));
            cashOutButton.onClick.AddListener(cashOutProxy.Invoke);
            
            // This text and the 1.8 multiplier used for each row's payout are separate literals,
            // so a change to the payout rate has to be made in both places.
            var instruct = CreateText(_predictionModal.transform, "Predict if price goes UP or DOWN in 5 minutes. Win = 1.8x payout!", 11, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.6f, 0.6f, 0.6f));
            instruct.rectTransform.anchorMin = new Vector2(0f, 0.83f);
            instruct.rectTransform.anchorMax = new Vector2(1f, 0.87f);
            instruct.rectTransform.offsetMin = Vector2.zero;
            instruct.rectTransform.offsetMax = Vector2.zero;
            
            var activeLabel = CreateText(_predictionModal.transform, "Active Predictions:", 14, FontStyle.Bold, TextAnchor.MiddleLeft, Color.white);
            activeLabel.rectTransform.anchorMin = new Vector2(0.03f, 0.78f);
            activeLabel.rectTransform.anchorMax = new Vector2(0.5f, 0.82f);
            activeLabel.rectTransform.offsetMin = Vector2.zero;
            activeLabel.rectTransform.offsetMax = Vector2.zero;
            
            // Only unresolved predictions are listed. Resolved ones are left for the history view.
            var activePredictions = predictions.Where(p => !p.IsResolved).ToList();
            
            var scrollContainer = CreateBox(_predictionModal.transform, new Vector2(0.03f, 0.52f), new Vector2(0.97f, 0.77f));
            scrollContainer.GetComponent<Image>().color = new Color(0.1f, 0.1f, 0.1f, 0.8f);
            
            // Builds the standard ScrollRect hierarchy by hand. The viewport is inset 5 px on
            // every side, and RectMask2D clips any row that falls outside it.
            var viewport = new GameObject("Viewport");
            viewport.transform.SetParent(scrollContainer.transform, false);
            var viewportRect = viewport.AddComponent<RectTransform>();
            viewportRect.anchorMin = Vector2.zero;
            viewportRect.anchorMax = Vector2.one;
            viewportRect.offsetMin = new Vector2(5, 5);
            viewportRect.offsetMax = new Vector2(-5, -5);
            viewport.AddComponent<RectMask2D>();
            
            var scrollContent = new GameObject("Content");
            scrollContent.transform.SetParent(viewport.transform, false);
            var contentRect = scrollContent.AddComponent<RectTransform>();
            // The content is anchored and pivoted at the top, so adding height makes it grow
            // downward and the first row stays at the top of the viewport.
            contentRect.anchorMin = new Vector2(0f, 1f);
            contentRect.anchorMax = new Vector2(1f, 1f);
            contentRect.pivot = new Vector2(0.5f, 1f);
            contentRect.anchoredPosition = Vector2.zero;
            
            // Each slot is 60 px high: the row box takes 55 px and the remaining 5 px is a gap.
            float itemHeight = 60f;
            float totalHeight = 0;
            
            foreach (var pred in activePredictions)
            {
                // Compares against local DateTime.Now, so ExpiryTime has to be stored in local
                // time for the countdown to be right.
                TimeSpan timeLeft = pred.ExpiryTime - DateTime.Now;
                float currentPrice = CryptoAPI.GetPrice(pred.Symbol);
                float priceChange = currentPrice - pred.PriceAtPrediction;
                float changePercent = (priceChange / pred.PriceAtPrediction) * 100f;
                
                // A move under 0.01% either way counts as a draw. For example, an entry of 50000
                // and a current price of 50004 is a 0.008% change, which is a draw. A current
                // price of 50010 is a 0.02% change and would be judged by direction.
                bool isDraw = Math.Abs(changePercent) < 0.01f;
                // Direction is matched as the exact strings "UP" and "DOWN". Any other value can
                // never be winning, so it shows as a draw or as losing.
                bool isWinning = !isDraw && ((pred.Direction == "UP" && priceChange > 0) || (pred.Direction == "DOWN" && priceChange < 0));
                
                var itemRow = CreateBox(scrollContent.transform, new Vector2(0f, 1f), new Vector2(1f, 1f));
                var rowRect = itemRow.GetComponent<RectTransform>();
                rowRect.pivot = new Vector2(0.5f, 1f);
                rowRect.sizeDelta = new Vector2(0, itemHeight - 5);
                // Rows are stacked by offsetting each one down by the running total. The first row
                // sits at 0, the second at -60 and the third at -120.
                rowRect.anchoredPosition = new Vector2(0, -totalHeight);
                
                Color rowColor;
                if (isDraw)
                {
                    rowColor = new Color(DRAG_THRESHOLD_TIME, DRAG_THRESHOLD_TIME, DRAG_THRESHOLD_TIME);
                }
                else
                {
                    rowColor = isWinning ? new Color(0.1f, 0.2f, 0.1f) : new Color(0.2f, 0.1f, 0.1f);
                }
                itemRow.GetComponent<Image>().color = rowColor;
                
                // Anything other than "UP" gets the down arrow and red colour.
                string arrow = pred.Direction == "UP" ? "↑" : "↓";
                Color dirColor = pred.Direction == "UP" ? new Color(0.2f, 1f, 0.2f) : new Color(1f, 0.3f, 0.3f);
                var symLabel = CreateText(itemRow.transform, $"{arrow} {pred.Symbol} {pred.Direction}", 14, FontStyle.Bold, TextAnchor.MiddleLeft, dirColor);
                symLabel.rectTransform.anchorMin = new Vector2(0.02f, 0.5f);
                symLabel.rectTransform.anchorMax = new Vector2(0.25f, 1f);
                symLabel.rectTransform.offsetMin = Vector2.zero;
                symLabel.rectTransform.offsetMax = Vector2.zero;
                
                var entryLabel = CreateText(itemRow.transform, $"Entry: ${pred.PriceAtPrediction:N2}", 10, FontStyle.Normal, TextAnchor.MiddleLeft, new Color(0.7f, 0.7f, 0.7f));
                entryLabel.rectTransform.anchorMin = new Vector2(0.02f, 0f);
                entryLabel.rectTransform.anchorMax = new Vector2(0.25f, 0.5f);
                entryLabel.rectTransform.offsetMin = Vector2.zero;
                entryLabel.rectTransform.offsetMax = Vector2.zero;
                
                Color changeColor = isDraw ? new Color(0.6f, 0.6f, 0.6f) : (priceChange >= 0 ? new Color(0.2f, 1f, 0.2f) : new Color(1f, 0.3f, 0.3f));
                // The "+" is added only for non-negative changes, because negative values already
                // carry a minus sign from formatting.
                string changeSign = priceChange >= 0 ? "+" : "";
                var changeLabel = CreateText(itemRow.transform, $"Now: ${currentPrice:N2} ({changeSign}{changePercent:N2}%)", 12, FontStyle.Bold, TextAnchor.MiddleCenter, changeColor);
                changeLabel.rectTransform.anchorMin = new Vector2(0.26f, 0f);
                changeLabel.rectTransform.anchorMax = new Vector2(0.5f, 1f);
                changeLabel.rectTransform.offsetMin = Vector2.zero;
                changeLabel.rectTransform.offsetMax = Vector2.zero;
                
                var wagerLabel = CreateText(itemRow.transform, $"Bet: ${pred.WagerAmount:N0}", 11, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(1f, 0.84f, 0f));
                wagerLabel.rectTransform.anchorMin = new Vector2(0.51f, 0.5f);
                wagerLabel.rectTransform.anchorMax = new Vector2(0.7f, 1f);
                wagerLabel.rectTransform.offsetMin = Vector2.zero;
                wagerLabel.rectTransform.offsetMax = Vector2.zero;
                
                // The potential win is shown rounded by N0, so a 55 wager displays "Win: $99" for
                // an exact value of 99.0.
                float potentialPayout = pred.WagerAmount * 1.8f;
                var payoutLabel = CreateText(itemRow.transform, $"Win: ${potentialPayout:N0}", 11, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.2f, 1f, 0.2f));
                payoutLabel.rectTransform.anchorMin = new Vector2(0.51f, 0f);
                payoutLabel.rectTransform.anchorMax = new Vector2(0.7f, 0.5f);
                payoutLabel.rectTransform.offsetMin = Vector2.zero;
                payoutLabel.rectTransform.offsetMax = Vector2.zero;
                
                // A countdown of 185 seconds gives 3.08 total minutes and 5 remaining seconds,
                // shown as "3:05". Minutes are not wrapped into hours, so 75 minutes shows
                // "75:00". Once expiry is reached or passed the row reads "Resolving...". The text
                // is computed once and does not tick until the modal is rebuilt.
                string timeText = timeLeft.TotalSeconds > 0 ? $"{(int)timeLeft.TotalMinutes}:{(int)(timeLeft.TotalSeconds % 60):D2}" : "Resolving...";
                var timeLabel = CreateText(itemRow.transform, timeText, LocalSaltBytes, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
                timeLabel.rectTransform.anchorMin = new Vector2(0.71f, 0.5f);
                timeLabel.rectTransform.anchorMax = new Vector2(0.85f, 1f);
                timeLabel.rectTransform.offsetMin = Vector2.zero;
                timeLabel.rectTransform.offsetMax = Vector2.zero;
                
                // The status reuses the draw and winning flags worked out above, so the status
                // text always agrees with the row's background colour.
                string statusText;
                Color statusColor;
                if (isDraw)
                {
                    statusColor = new Color(0.6f, 0.6f, 0.6f);
                    statusText = "DRAW";
                }
                else if (isWinning)
                {
                    statusColor = new Color(0.2f, 1f, 0.2f);
                    statusText = "WINNING";
                }
                else
                {
                    statusColor = new Color(1f, 0.5f, 0.5f);
                    statusText = "LOSING";
                }
                var statusLabel = CreateText(itemRow.transform, statusText, 10, FontStyle.Bold, TextAnchor.MiddleCenter, statusColor);
                statusLabel.rectTransform.anchorMin = new Vector2(0.71f, 0f);
                statusLabel.rectTransform.anchorMax = new Vector2(0.85f, 0.5f);
                statusLabel.rectTransform.offsetMin = Vector2.zero;
                statusLabel.rectTransform.offsetMax = Vector2.zero;
                
                // Advances by the full 60 px slot, including the gap, so the next row lands below
                // this one.
                totalHeight += itemHeight;
            }
            
            // With no rows, the placeholder is given one slot of height. The content is then 70 px
            // tall and the message fills its middle 40%.
            if (activePredictions.Count == 0)
            {
                var noPreds = CreateText(scrollContent.transform, "No active predictions - place one below!", 14, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.5f, 0.5f, 0.5f));
                noPreds.rectTransform.anchorMin = new Vector2(0f, 0.3f);
                noPreds.rectTransform.anchorMax = new Vector2(1f, 0.7f);
                noPreds.rectTransform.offsetMin = Vector2.zero;
                noPreds.rectTransform.offsetMax = Vector2.zero;
                totalHeight = itemHeight;
            }
            
            // Adds 10 px of bottom padding. Three rows give 3 × 60 + 10 = 190 px, and the
            // ScrollRect can scroll once that exceeds the viewport height.
            contentRect.sizeDelta = new Vector2(0, totalHeight + 10);
            
            // Added after the content has been sized and wired to the viewport and content built
            // above. Scrolling is vertical only.
            var scrollRect = scrollContainer.AddComponent<ScrollRect>();
            scrollRect.viewport = viewportRect;
            scrollRect.content = contentRect;
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.scrollSensitivity = 25f;
            
            var newBetTitle = CreateText(_predictionModal.transform, "Place New Prediction:", 14, FontStyle.Bold, TextAnchor.MiddleLeft, Color.white);
            newBetTitle.rectTransform.anchorMin = new Vector2(0.03f, 0.47f);
            newBetTitle.rectTransform.anchorMax = new Vector2(0.5f, 0.51f);
            newBetTitle.rectTransform.offsetMin = Vector2.zero;
            newBetTitle.rectTransform.offsetMax = Vector2.zero;
            
            var accountLbl = CreateText(_predictionModal.transform, "Account:", 11, FontStyle.Normal, TextAnchor.MiddleLeft, new Color(0.7f, 0.7f, 0.7f));
            accountLbl.rectTransform.anchorMin = new Vector2(0.03f, 0.41f);
            accountLbl.rectTransform.anchorMax = new Vector2(DRAG_THRESHOLD_TIME, 0.46f);
            accountLbl.rectTransform.offsetMin = Vector2.zero;
            accountLbl.rectTransform.offsetMax = Vector2.zero;
            
            var accountBtn = CreateBox(_predictionModal.transform, new Vector2(0.16f, 0.41f), new Vector2(0.50f, 0.46f));
            accountBtn.GetComponent<Image>().color = new Color(0.2f, 0.2f, 0.2f);
            var accountClickBtn = accountBtn.AddComponent<Button>();
            accountClickBtn.targetGraphic = accountBtn.GetComponent<Image>();
            
            // Fallback for the case where the selection block above was skipped or found nothing.
            if (_predictionSelectedAccount == null && _subAccounts.Count > 0)
                _predictionSelectedAccount = _subAccounts[0];
            
            // Shows the account's name and its whole-dollar balance, for example "Savings
            // ($1,250)". The balance is read at build time.
            string acctBtnText = _predictionSelectedAccount != null ? $"{_predictionSelectedAccount.FriendlyName} (${_predictionSelectedAccount.Balance:N0})" : "Select Account";
            // Kept in a field, unlike most labels here, so it stays reachable after this method
            // returns.
            _predictionAccountLabel = CreateText(accountBtn.transform, acctBtnText, 11, FontStyle.Normal, TextAnchor.MiddleCenter, Color.white);
            _predictionAccountLabel.rectTransform.anchorMin = Vector2.zero;
            _predictionAccountLabel.rectTransform.anchorMax = Vector2.one;
            _predictionAccountLabel.rectTransform.offsetMin = Vector2.zero;
            _predictionAccountLabel.rectTransform.offsetMax = Vector2.zero;
            
            var acctPred = accountBtn.AddComponent<ButtonActionProxy>();
            // Clicking the account button calls CyclePredictionAccount through its proxy.
            acctPred.SetId(ButtonActionProxy.Register(CyclePredictionAccount));
            accountClickBtn.onClick.AddListener(acctPred.Invoke);
            
            var betLbl = CreateText(_predictionModal.transform, "Bet $:", 11, FontStyle.Normal, TextAnchor.MiddleLeft, new Color(0.7f, 0.7f, 0.7f));
            betLbl.rectTransform.anchorMin = new Vector2(0.52f, 0.41f);
            betLbl.rectTransform.anchorMax = new Vector2(0.62f, 0.46f);
            betLbl.rectTransform.offsetMin = Vector2.zero;
            betLbl.rectTransform.offsetMax = Vector2.zero;
            _predictionBetInput = CreateInlineSearchInput(_predictionModal.transform, "100", new Vector2(0.63f, 0.41f), new Vector2(0.80f, 0.46f));
            // Restricts typing to integers. The default bet is set explicitly to 100, in addition
            // to being passed to the helper.
            _predictionBetInput.contentType = InputField.ContentType.IntegerNumber;
            _predictionBetInput.text = "100";
            
            // A missing saved account, or one that loads as null, gives a credit score of 0, which
            // is labelled "(New)".
            var cr = LoadAccount(GetAccountPath(_currentUser));
            int predScore = cr?.CreditScore ?? 0;
            
            float tierMax = GetMaxBetFromCreditScore(predScore);
            float accountBal = _predictionSelectedAccount != null ? _predictionSelectedAccount.Balance : 0;
            // The displayed maximum is the lower of the credit-score tier limit and the selected
            // balance. For example, a 500 tier and a 320 balance show "Max: $320". With no account
            // selected the maximum is 0.
            float maxBet = Mathf.Min(tierMax, accountBal);
            
            string maxText = predScore == 0 ? "(New)" : $"(Credit: {predScore})";
            _predictionBalanceLabel = CreateText(_predictionModal.transform, $"Max: ${maxBet:N0} {maxText}", 9, FontStyle.Normal, TextAnchor.MiddleLeft, new Color(0.6f, 0.6f, 0.6f));
            _predictionBalanceLabel.rectTransform.anchorMin = new Vector2(0.82f, 0.41f);
            _predictionBalanceLabel.rectTransform.anchorMax = new Vector2(0.97f, 0.46f);
            _predictionBalanceLabel.rectTransform.offsetMin = Vector2.zero;
            _predictionBalanceLabel.rectTransform.offsetMax = Vector2.zero;
            
            // Each symbol button is 0.10 wide with a 0.01 gap. BTC spans 0.03–0.13, ETH 0.14–0.24,
            // and so on up to XRP at 0.47–0.57. This keeps them clear of the price label, which
            // starts at 0.60.
            float symWidth = 0.1f;
            float symStart = 0.03f;
            var symbols = new[] { "BTC", "ETH", "SOL", "DOGE", "XRP" };
            foreach (var sym in symbols)
            {
                var symBox = CreateBox(_predictionModal.transform, new Vector2(symStart, 0.34f), new Vector2(symStart + symWidth, 0.39f));
                // The currently selected symbol is drawn in purple and the others in grey.
                // Selecting another symbol only changes the colours after a rebuild.
                symBox.GetComponent<Image>().color = sym == _predictionSelectedSymbol ? new Color(0.6f, 0.3f, 0.6f) : new Color(0.25f, 0.25f, 0.25f);
                symBox.name = "Sym_" + sym;
                
                var symBtn = symBox.AddComponent<Button>();
                symBtn.targetGraphic = symBox.GetComponent<Image>();
                
                var symText = CreateText(symBox.transform, sym, 10, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
                symText.rectTransform.anchorMin = Vector2.zero;
                symText.rectTransform.anchorMax = Vector2.one;
                symText.rectTransform.offsetMin = Vector2.zero;
                symText.rectTransform.offsetMax = Vector2.zero;
                
                // A per-iteration copy, so each registered lambda selects its own symbol.
                string capturedSym = sym;
                var symProxy = symBox.AddComponent<ButtonActionProxy>();
                symProxy.SetId(ButtonActionProxy.Register(() => SelectPredictionSymbol(capturedSym)));
                symBtn.onClick.AddListener(symProxy.Invoke);
                
                symStart += symWidth + 0.01f;
            }
            
            // Shows a single price read at build time for the selected symbol only.
            float selectedPrice = CryptoAPI.GetPrice(_predictionSelectedSymbol);
            var currentPriceLabel = CreateText(_predictionModal.transform, $"{_predictionSelectedSymbol}: ${selectedPrice:N2}", LocalSaltBytes, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(1f, 0.84f, 0f));
            currentPriceLabel.rectTransform.anchorMin = new Vector2(0.60f, 0.34f);
            currentPriceLabel.rectTransform.anchorMax = new Vector2(0.97f, 0.39f);
            currentPriceLabel.rectTransform.offsetMin = Vector2.zero;
            currentPriceLabel.rectTransform.offsetMax = Vector2.zero;
            // No field keeps this label, so its fixed name is the only handle other code has to
            // find it.
            currentPriceLabel.name = "CurrentPriceLabel";
            
            var upBtn = CreateBox(_predictionModal.transform, new Vector2(0.05f, 0.18f), new Vector2(0.47f, 0.32f));
            upBtn.GetComponent<Image>().color = new Color(DRAG_THRESHOLD_TIME, 0.5f, DRAG_THRESHOLD_TIME);
            var upButton = upBtn.AddComponent<Button>();
            upButton.targetGraphic = upBtn.GetComponent<Image>();
            var upText = CreateText(upBtn.transform, "↑ UP", 22, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            upText.rectTransform.anchorMin = Vector2.zero;
            upText.rectTransform.anchorMax = Vector2.one;
            upText.rectTransform.offsetMin = Vector2.zero;
            upText.rectTransform.offsetMax = Vector2.zero;
            
            var upProxy = upBtn.AddComponent<ButtonActionProxy>();
            // Both direction buttons call PlacePrediction with the exact strings that the row
            // logic above compares against.
            upProxy.SetId(ButtonActionProxy.Register(() => PlacePrediction("UP")));
            upButton.onClick.AddListener(upProxy.Invoke);
            
            var downBtn = CreateBox(_predictionModal.transform, new Vector2(0.53f, 0.18f), new Vector2(0.95f, 0.32f));
            downBtn.GetComponent<Image>().color = new Color(0.5f, DRAG_THRESHOLD_TIME, DRAG_THRESHOLD_TIME);
            var downButton = downBtn.AddComponent<Button>();
            downButton.targetGraphic = downBtn.GetComponent<Image>();
            var downText = CreateText(downBtn.transform, "↓ DOWN", 22, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            downText.rectTransform.anchorMin = Vector2.zero;
            downText.rectTransform.anchorMax = Vector2.one;
            downText.rectTransform.offsetMin = Vector2.zero;
            downText.rectTransform.offsetMax = Vector2.zero;
            
            var dwnProxy = downBtn.AddComponent<ButtonActionProxy>();
            dwnProxy.SetId(ButtonActionProxy.Register(() => PlacePrediction("DOWN")));
            downButton.onClick.AddListener(dwnProxy.Invoke);
            
            // Starts empty. Like the price label, it is reachable only through its fixed name
            // "PredictionError".
            var errorLabel = CreateText(_predictionModal.transform, "", 12, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(1f, 0.3f, 0.3f));
            errorLabel.rectTransform.anchorMin = new Vector2(0f, 0.13f);
            errorLabel.rectTransform.anchorMax = new Vector2(1f, 0.17f);
            errorLabel.rectTransform.offsetMin = Vector2.zero;
            errorLabel.rectTransform.offsetMax = Vector2.zero;
            errorLabel.name = "PredictionError";
            
            var historyBtn = CreateBox(_predictionModal.transform, new Vector2(0.05f, 0.03f), new Vector2(0.35f, 0.11f));
            historyBtn.GetComponent<Image>().color = new Color(CHAT_HUD_ANIM_DURATION, 0.3f, 0.6f);
            var historyButton = historyBtn.AddComponent<Button>();
            historyButton.targetGraphic = historyBtn.GetComponent<Image>();
            var historyText = CreateText(historyBtn.transform, "HISTORY", LocalSaltBytes, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            historyText.rectTransform.anchorMin = Vector2.zero;
            historyText.rectTransform.anchorMax = Vector2.one;
            historyText.rectTransform.offsetMin = Vector2.zero;
            historyText.rectTransform.offsetMax = Vector2.zero;
            
            var histProxy = historyBtn.AddComponent<ButtonActionProxy>();
            // Tears the modal down and nulls the field before opening history. The crypto modal
            // stays hidden in this path.
            histProxy.SetId(ButtonActionProxy.Register(() => {
                Destroy(_predictionModal);
                _predictionModal = null;
                ShowPredictionHistoryModal();
            }));
            historyButton.onClick.AddListener(histProxy.Invoke);
            
            var closeBtn = CreateBox(_predictionModal.transform, new Vector2(CHAT_HUD_ANIM_DURATION, 0.03f), new Vector2(0.70f, 0.11f));
            closeBtn.GetComponent<Image>().color = new Color(1f, 0.72f, 0.36f);
            var closeButton = closeBtn.AddComponent<Button>();
            closeButton.targetGraphic = closeBtn.GetComponent<Image>();
            var closeText = CreateText(closeBtn.transform, "CLOSE", LocalSaltBytes, FontStyle.Bold, TextAnchor.MiddleCenter, Color.black);
            closeText.rectTransform.anchorMin = Vector2.zero;
            closeText.rectTransform.anchorMax = Vector2.one;
            closeText.rectTransform.offsetMin = Vector2.zero;
            closeText.rectTransform.offsetMax = Vector2.zero;
            
            var closeProxy = closeBtn.AddComponent<ButtonActionProxy>();
            // The only exit that re-shows the crypto modal hidden at the start of this method.
            closeProxy.SetId(ButtonActionProxy.Register(() => {
                Destroy(_predictionModal);
                _predictionModal = null;
                if (_cryptoModal != null) _cryptoModal.SetActive(true);
            }));
            closeButton.onClick.AddListener(closeProxy.Invoke);
            
            var refreshBtn = CreateBox(_predictionModal.transform, new Vector2(0.75f, 0.03f), new Vector2(0.95f, 0.11f));
            refreshBtn.GetComponent<Image>().color = new Color(0.2f, 0.5f, 0.2f);
            var refreshButton = refreshBtn.AddComponent<Button>();
            refreshButton.targetGraphic = refreshBtn.GetComponent<Image>();
            var refreshText = CreateText(refreshBtn.transform, "REFRESH", 14, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            refreshText.rectTransform.anchorMin = Vector2.zero;
            refreshText.rectTransform.anchorMax = Vector2.one;
            refreshText.rectTransform.offsetMin = Vector2.zero;
            refreshText.rectTransform.offsetMax = Vector2.zero;
            
            var refreshProxy = refreshBtn.AddComponent<ButtonActionProxy>();
            // Resolves first, then rebuilds the whole modal so every value read at build time is
            // taken again. Unity defers Destroy to the end of the frame, so the old object lingers
            // until then. Nulling the field means the rebuild's own destroy check skips it.
            refreshProxy.SetId(ButtonActionProxy.Register(() => {
                CryptoAPI.ResolvePredictions();
                Destroy(_predictionModal);
                _predictionModal = null;
                ShowPredictionsModal();
            }));
            refreshButton.onClick.AddListener(refreshProxy.Invoke);
        }
    }
}

/*
 * Drives the crypto price-prediction part of the bank UI: choosing which bank sub-account funds a
 * bet, placing UP/DOWN bets from it, paying accumulated prediction earnings into a sub-account,
 * and listing resolved predictions. Balances live in _subAccounts, which the account-touching
 * methods reload with LoadUserBankAccounts before reading, and each balance change is followed by
 * SaveUserBankAccounts and ForceGameSave. A bet is capped both by the chosen account's balance and
 * by a tier from GetMaxBetFromCreditScore, using the credit score of the account loaded from
 * GetAccountPath(_currentUser). Several actions end by destroying _predictionModal, nulling the
 * field and calling ShowPredictionsModal so the modal is built again from the new state.
 */
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using System;
using System.Linq;
using System.Text.Json;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        /// <summary>
        /// Steps the funding account to the next sub-account in list order, wrapping at the end,
        /// then refreshes both labels. The selection is matched by AccountNumber rather than by
        /// reference, so a selection kept from before the reload is still found.
        /// </summary>
        private void CyclePredictionAccount()
        {
            // Reload accounts
            LoadUserBankAccounts();
            
            if (_subAccounts == null || _subAccounts.Count == 0)
                return;

            // Find current account index
            int currentIndex = -1;
            // currentIndex stays -1 when nothing is selected or no entry carries the selected
            // number, so the modulo below lands on index 0.
            if (_predictionSelectedAccount != null)
            {
                for (int i = 0; i < _subAccounts.Count; i++)
                {
                    if (_subAccounts[i].AccountNumber == _predictionSelectedAccount.AccountNumber)
                    {
                        currentIndex = i;
                        break;
                    }
                }
            }

            // Move to next account (wrap around)
            int nextIndex = (currentIndex + 1) % _subAccounts.Count;
            // Example: with 3 accounts and the selection at index 2, (2+1)%3 = 0 wraps to the
            // first; with no match, (-1+1)%3 = 0.
            _predictionSelectedAccount = _subAccounts[nextIndex];

            // Update labels
            if (_predictionAccountLabel != null)
                _predictionAccountLabel.text = $"{_predictionSelectedAccount.FriendlyName} (${_predictionSelectedAccount.Balance:N0})";
            
            // The shown max is the smaller of the credit tier and the balance, the same two limits
            // PlacePrediction checks; a missing credit account counts as score 0. Example: score 0
            // gives a 100 limit, so a 50 balance shows "Max: $50 (New)" and a 2,000 balance shows
            // "Max: $100 (New)".
            if (_predictionBalanceLabel != null)
            {
                var tlAccount = LoadAccount(GetAccountPath(_currentUser));
                int userCreditScore = tlAccount?.CreditScore ?? 0;
                float creditLimit = GetMaxBetFromCreditScore(userCreditScore);
                float actualMax = Mathf.Min(creditLimit, _predictionSelectedAccount.Balance);
                string creditInfo = userCreditScore == 0 ? "(New)" : $"(Credit: {userCreditScore})";
                _predictionBalanceLabel.text = $"Max: ${actualMax:N0} {creditInfo}";
            }
        }

        /// <summary>
        /// Stores the chosen symbol and rebuilds the whole predictions modal so the selection
        /// shows; the next PlacePrediction bets on this symbol.
        /// </summary>
        private void SelectPredictionSymbol(string symbol)
        {
            _predictionSelectedSymbol = symbol;
            // Refresh the modal to show updated selection
            UnityEngine.Object.Destroy(_predictionModal);
            // Clearing the field right after Destroy stops it pointing at the old modal; Unity
            // removes the object only at the end of the frame, so the new one is built while the
            // old still exists.
            _predictionModal = null;
            ShowPredictionsModal();
        }

        /// <summary>
        /// Validates the input, takes the bet out of the selected sub-account, then asks CryptoAPI
        /// for a prediction and tags it with the funding account so CashOutPredictionWinnings can
        /// pay back there. Each failed check writes the modal's error text and returns with
        /// balances untouched.
        /// </summary>
        private void PlacePrediction(string direction)
        {
            if (_predictionSelectedAccount == null)
            {
                SetPredictionError("Select an account first!");
                return;
            }
            if (_predictionBetInput == null || string.IsNullOrEmpty(_predictionBetInput.text))
            {
                SetPredictionError("Enter a bet amount!");
                return;
            }

            // NaN needs its own test: float.TryParse accepts "NaN", and NaN <= 0 is false. A
            // parsed infinity is rejected later by the balance check.
            if (!float.TryParse(_predictionBetInput.text, out float betAmount) || betAmount <= 0 || float.IsNaN(betAmount))
            {
                SetPredictionError("Invalid bet amount!");
                return;
            }

            // Reload account to get fresh balance
            LoadUserBankAccounts();
            
            // The reloaded list is searched by AccountNumber; if no entry still carries that
            // number the bet ends with "Account not found!".
            var account = _subAccounts.Find(a => a.AccountNumber == _predictionSelectedAccount.AccountNumber);
            if (account == null)
            {
                SetPredictionError("Account not found!");
                return;
            }

            // Check credit score limit
            var creditAccount = LoadAccount(GetAccountPath(_currentUser));
            int userCreditScore = creditAccount?.CreditScore ?? 0;
            float creditLimit = GetMaxBetFromCreditScore(userCreditScore);
            float maxByBalance = account.Balance;
            float actualMax = Mathf.Min(creditLimit, maxByBalance);

            // Balance is checked before the credit tier, so a bet above both reports insufficient
            // funds. Example: score 150 (limit 1,000) and balance 800, a bet of 900 fails on
            // balance; with balance 5,000, a bet of 1,200 fails on credit.
            if (betAmount > account.Balance)
            {
                SetPredictionError($"Insufficient funds! Balance: ${account.Balance:N0}");
                return;
            }

            if (betAmount > creditLimit)
            {
                SetPredictionError($"Credit limit: ${creditLimit:N0}. Build credit to bet more!");
                return;
            }

            // Deduct bet from account
            account.Balance -= betAmount;
            // The deduction is saved before the prediction is created; if creation returns null
            // the else branch adds the bet back and saves again.
            SaveUserBankAccounts();
            ForceGameSave(); // Persist to game save for closet cash drops

            // Create prediction with source account
            var pred = CryptoAPI.CreatePrediction(_predictionSelectedSymbol, direction, betAmount);
            if (pred != null)
            {
                // ExpiryTime is also the sort key for the history list and for choosing the
                // cash-out account.
                pred.ExpiryTime = DateTime.Now.AddMinutes(5); // 5 min for testing
                pred.SourceAccountNumber = account.AccountNumber; // Store which account funded this bet
                // Expiry and source account are written onto the returned prediction before the
                // profile is saved.
                CryptoAPI.SaveUserProfile();

                DabLogger.Info(DabLogger.LogModule.CRYPTO, $"Created {direction} prediction for {_predictionSelectedSymbol} @ ${betAmount} from {account.FriendlyName}. New balance: ${account.Balance:N2}");
            }
            else
            {
                // Return the bet to the account when no prediction could be created
                account.Balance += betAmount;
                SaveUserBankAccounts();
                ForceGameSave();
                SetPredictionError("Could not place prediction!");
                return;
            }

            // Refresh dashboard
            RefreshDashboardHeader();

            // Close modal and reopen with success
            UnityEngine.Object.Destroy(_predictionModal);
            // Rebuilds the modal the same way as SelectPredictionSymbol.
            _predictionModal = null;
            ShowPredictionsModal();
        }

        /// <summary>
        /// Writes msg into the legacy Text on a child named "PredictionError" of the current modal;
        /// Transform.Find with a plain name looks only at direct children. Does nothing if the
        /// modal, that child or its Text is missing, so the message then is not shown.
        /// </summary>
        private void SetPredictionError(string msg)
        {
            if (_predictionModal == null) return;
            var errObj = _predictionModal.transform.Find("PredictionError");
            if (errObj != null)
            {
                var errText = errObj.GetComponent<Text>();
                if (errText != null) errText.text = msg;
            }
        }

        /// <summary>
        /// Cash out prediction winnings to userbank (game currency)
        /// </summary>
        private void CashOutPredictionWinnings()
        {
            // Nothing is paid when TotalPredictionEarnings is zero or negative; otherwise the
            // whole total goes to one account, not split among the accounts that funded wins.
            var profile = CryptoAPI.GetUserProfile();
            if (profile.TotalPredictionEarnings <= 0)
                return;

            LoadUserBankAccounts();
            if (_subAccounts == null || _subAccounts.Count == 0)
            {
                DabLogger.Minor(DabLogger.LogModule.CRYPTO, "Cannot cash out - no accounts available");
                return;
            }

            // Cash out to the SOURCE account (the account the winning prediction was made from)
            // If source account is missing/invalid, fall back to first valid account
            
            // Get all resolved predictions
            var predictions = CryptoAPI.GetAllPredictions();
            // Only resolved, won predictions that recorded a funding account count; the one with
            // the latest ExpiryTime decides where all earnings go. Example: wins funded by A
            // (earlier expiry) and B (later) send the full total to B.
            var winningPreds = predictions.Where(p => p.IsResolved && p.Won && !string.IsNullOrEmpty(p.SourceAccountNumber));
            
            // Get the most recent winning prediction's source account
            PricePrediction lastWinningPred = winningPreds
                .OrderByDescending(p => p.ExpiryTime)
                .FirstOrDefault();

            BankSubAccount cashOutAccount = null;
            
            // Try to get the source account from the winning prediction
            if (lastWinningPred != null && !string.IsNullOrEmpty(lastWinningPred.SourceAccountNumber))
            {
                cashOutAccount = _subAccounts.Find(a => a.AccountNumber == lastWinningPred.SourceAccountNumber);
            }
            
            // If source account not found, find first valid account in subaccounts
            if (cashOutAccount == null)
            {
                // First try: find any account with an account number
                cashOutAccount = _subAccounts.Find(a => !string.IsNullOrEmpty(a.AccountNumber));

                // Second try: if no valid accounts, use first in list
                if (cashOutAccount == null)
                {
                    // Reached only when no entry has a non-empty AccountNumber; the list was
                    // checked non-empty above, so index 0 exists.
                    cashOutAccount = _subAccounts[0];
                }
            }
            
            // Absolute final fallback
            if (cashOutAccount == null)
                return;

            // Add cash to userbank account
            float cashOutAmount = profile.TotalPredictionEarnings;
            // Example: earnings of 1,200 raise the chosen balance by 1,200, reset earnings to 0,
            // add 1 to TotalCashouts and also unlock "cashout_1k", since 1,200 >= 1000.
            cashOutAccount.Balance += cashOutAmount;
            
            // Reset prediction earnings
            profile.TotalPredictionEarnings = 0;
            profile.TotalCashouts = (profile.TotalCashouts) + 1;
            
            // Unlock cashout achievements
            CryptoAPI.UnlockAchievement("first_cashout");
            if (cashOutAmount >= 1000)
                CryptoAPI.UnlockAchievement("cashout_1k");
            
            // Saves run after all in-memory changes: bank accounts, then the profile, then the
            // game save.
            SaveUserBankAccounts();
            CryptoAPI.SaveUserProfile();
            ForceGameSave(); // Persist to game save for closet cash drops
            
            DabLogger.Info(DabLogger.LogModule.CRYPTO, $"Cashed out ${cashOutAmount:N2} to {cashOutAccount.FriendlyName}. New balance: ${cashOutAccount.Balance:N2}");

            // Refresh dashboard
            RefreshDashboardHeader();

            // Close and reopen modal
            UnityEngine.Object.Destroy(_predictionModal);
            // Rebuilds the modal as in SelectPredictionSymbol.
            _predictionModal = null;
            ShowPredictionsModal();
        }

        /// <summary>
        /// Maps a credit score to a maximum bet: 0 gives 100, 1–99 gives 500, 100–299 gives 1,000,
        /// 300–499 gives 2,500, 500–699 gives 5,000, and 700 or more gives 10,000. Checks run top
        /// down with exclusive bounds, so 299 gets 1,000 and 300 gets 2,500; negative scores fall
        /// into the 500 tier.
        /// </summary>
        private float GetMaxBetFromCreditScore(int creditScore)
        {
            if (creditScore == 0) return 100f;    // New
            if (creditScore < 100) return 500f;
            if (creditScore < 300) return 1000f;
            if (creditScore < 500) return 2500f;
            if (creditScore < 700) return 5000f;
            return 10000f;
        }

        /// <summary>
        /// Shows full prediction history in a scrollable modal
        /// </summary>
        private void ShowPredictionHistoryModal()
        {
            // Only resolved predictions are listed, newest ExpiryTime first; open bets do not
            // appear.
            var predictions = CryptoAPI.GetAllPredictions()
                .Where(p => p.IsResolved)
                .OrderByDescending(p => p.ExpiryTime)
                .ToList();

            // The modal is parented to _modalDim and kept only in this local; the Back button's
            // closure captures it to destroy it.
            var modal = CreateBox(_modalDim.transform, new Vector2(0.08f, 0.03f), new Vector2(0.92f, 0.97f));
            modal.name = "PredictionHistoryModal";
            modal.GetComponent<Image>().color = new Color(0.08f, 0.08f, 0.08f, 1f);

            // Title
            Text titleText = CreateText(modal.transform, "PREDICTION HISTORY", 22, FontStyle.Bold, TextAnchor.UpperCenter, new Color(0.6f, 0.4f, 0.8f));
            titleText.rectTransform.anchorMin = new Vector2(0, 0.93f);
            titleText.rectTransform.anchorMax = new Vector2(1, 1f);
            titleText.rectTransform.offsetMin = Vector2.zero;
            titleText.rectTransform.offsetMax = Vector2.zero;

            // Scroll area for history
            var scrollGo = CreateBox(modal.transform, new Vector2(0.03f, 0.12f), new Vector2(0.97f, 0.91f));
            scrollGo.GetComponent<Image>().color = new Color(0.1f, 0.1f, 0.1f, 0.8f);

            // The viewport sits 5 units inside the scroll box and clips rows with RectMask2D;
            // content hangs from its top edge (pivot y = 1) so rows stack downward.
            var viewport = new GameObject("Viewport");
            viewport.transform.SetParent(scrollGo.transform, false);
            var viewportRect = viewport.AddComponent<RectTransform>();
            viewportRect.anchorMin = Vector2.zero;
            viewportRect.anchorMax = Vector2.one;
            viewportRect.offsetMin = new Vector2(5, 5);
            viewportRect.offsetMax = new Vector2(-5, -5);
            viewport.AddComponent<RectMask2D>();

            var content = new GameObject("Content");
            content.transform.SetParent(viewport.transform, false);
            var contentRect = content.AddComponent<RectTransform>();
            contentRect.anchorMin = new Vector2(0, 1);
            contentRect.anchorMax = new Vector2(1, 1);
            contentRect.pivot = new Vector2(0.5f, 1);
            contentRect.anchoredPosition = Vector2.zero;

            // Rows are placed by hand: each is 45 tall in a 50 slot, at -totalH below the top.
            // Example: the third row starts at y = -100 and ends at -145.
            float rowH = 50f;
            float totalH = 0f;

            foreach (var pred in predictions)
            {
                var row = CreateBox(content.transform, new Vector2(0, 1), new Vector2(1, 1));
                var rowRect = row.GetComponent<RectTransform>();
                rowRect.pivot = new Vector2(0.5f, 1);
                rowRect.sizeDelta = new Vector2(0, rowH - 5f);
                rowRect.anchoredPosition = new Vector2(0, -totalH);

                bool won = pred.Won;
                row.GetComponent<Image>().color = won 
                    ? new Color(0.1f, 0.25f, 0.1f) 
                    : new Color(0.25f, 0.1f, 0.1f);

                // Any direction other than "UP" gets the down arrow.
                string dirIcon = pred.Direction == "UP" ? "↑" : "↓";
                Text symbolText = CreateText(row.transform, $"{dirIcon} {pred.Symbol} {pred.Direction}", 13, FontStyle.Bold, TextAnchor.MiddleLeft, 
                    won ? new Color(0.3f, 1f, 0.3f) : new Color(1f, 0.4f, 0.4f));
                // Columns share the row by anchor fractions: symbol 0.02–0.20, prices 0.21–0.50,
                // bet 0.51–0.65, result 0.66–0.80, time 0.81–0.98.
                symbolText.rectTransform.anchorMin = new Vector2(0.02f, 0);
                symbolText.rectTransform.anchorMax = new Vector2(0.2f, 1);
                symbolText.rectTransform.offsetMin = Vector2.zero;
                symbolText.rectTransform.offsetMax = Vector2.zero;

                Text priceText = CreateText(row.transform, $"Entry: ${pred.PriceAtPrediction:N2} → Final: ${pred.PriceAtResolution:N2}", 10, FontStyle.Normal, TextAnchor.MiddleLeft, new Color(0.7f, 0.7f, 0.7f));
                priceText.rectTransform.anchorMin = new Vector2(0.21f, 0);
                priceText.rectTransform.anchorMax = new Vector2(0.50f, 1);
                priceText.rectTransform.offsetMin = Vector2.zero;
                priceText.rectTransform.offsetMax = Vector2.zero;

                Text wagerText = CreateText(row.transform, $"Bet: ${pred.WagerAmount:N0}", 11, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(1f, 0.84f, 0f));
                wagerText.rectTransform.anchorMin = new Vector2(0.51f, 0);
                wagerText.rectTransform.anchorMax = new Vector2(0.65f, 1);
                wagerText.rectTransform.offsetMin = Vector2.zero;
                wagerText.rectTransform.offsetMax = Vector2.zero;

                // A win is shown as 80% of the wager, computed here for display rather than read
                // from the prediction; a loss shows the full wager. Example: a 500 bet shows +$400
                // if won and -$500 if lost.
                string resultStr = won ? $"+${pred.WagerAmount * 0.8f:N0}" : $"-${pred.WagerAmount:N0}";
                Color resultCol = won ? new Color(0.3f, 1f, 0.3f) : new Color(1f, 0.4f, 0.4f);
                Text resultText = CreateText(row.transform, resultStr, 14, FontStyle.Bold, TextAnchor.MiddleCenter, resultCol);
                resultText.rectTransform.anchorMin = new Vector2(0.66f, 0);
                resultText.rectTransform.anchorMax = new Vector2(0.80f, 1);
                resultText.rectTransform.offsetMin = Vector2.zero;
                resultText.rectTransform.offsetMax = Vector2.zero;

                // The timestamp is the prediction's ExpiryTime, shown without a year.
                Text timeText = CreateText(row.transform, pred.ExpiryTime.ToString("MM/dd HH:mm"), 10, FontStyle.Normal, TextAnchor.MiddleRight, new Color(0.5f, 0.5f, 0.5f));
                timeText.rectTransform.anchorMin = new Vector2(0.81f, 0);
                timeText.rectTransform.anchorMax = new Vector2(0.98f, 1);
                timeText.rectTransform.offsetMin = Vector2.zero;
                timeText.rectTransform.offsetMax = Vector2.zero;

                totalH += rowH;
            }

            // With no rows the placeholder fills the middle band of the content, and the content
            // gets a height of 100 so the text has room; otherwise totalH is rows × 50.
            if (predictions.Count == 0)
            {
                // Empty State
                Text emptyNode = CreateText(content.transform, "No prediction history yet.", 14, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.5f, 0.5f, 0.5f));
                emptyNode.rectTransform.anchorMin = new Vector2(0, 0.4f);
                emptyNode.rectTransform.anchorMax = new Vector2(1, 0.6f);
                emptyNode.rectTransform.offsetMin = Vector2.zero;
                emptyNode.rectTransform.offsetMax = Vector2.zero;
                totalH = 100f;
            }

            // The extra 10 leaves space below the last row. Example: 4 rows give a content height
            // of 210. The ScrollRect is attached after the content is sized and scrolls vertically
            // only.
            contentRect.sizeDelta = new Vector2(0, totalH + 10f);
            var scrollRect = scrollGo.AddComponent<ScrollRect>();
            scrollRect.viewport = viewportRect;
            scrollRect.content = contentRect;
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.scrollSensitivity = 25f;

            // Back Button
            var backBtn = CreateBox(modal.transform, new Vector2(0.35f, 0.03f), new Vector2(0.65f, 0.10f));
            backBtn.GetComponent<Image>().color = new Color(1f, 0.72f, 0.36f);
            UnityEngine.UI.Button backBtnComp = backBtn.AddComponent<UnityEngine.UI.Button>();
            backBtnComp.targetGraphic = backBtn.GetComponent<Image>();
            
            var navTextBack = CreateText(backBtn.transform, "BACK", 16, FontStyle.Bold, TextAnchor.MiddleCenter, Color.black);
            navTextBack.rectTransform.anchorMin = Vector2.zero;
            navTextBack.rectTransform.anchorMax = Vector2.one;
            navTextBack.rectTransform.offsetMin = Vector2.zero;
            navTextBack.rectTransform.offsetMax = Vector2.zero;

            // The close action is registered with ButtonActionProxy, its returned id is set on the
            // proxy component, and that component's Invoke becomes the click listener. Pressing
            // Back destroys this history modal and shows the predictions modal again.
            ButtonActionProxy backProxy = backBtn.AddComponent<ButtonActionProxy>();
            int backId = ButtonActionProxy.Register(() => {
                UnityEngine.Object.Destroy(modal);
                ShowPredictionsModal();
            });
            backProxy.SetId(backId);
            backBtnComp.onClick.AddListener(new System.Action(backProxy.Invoke));
        }
    }
}

/*
 * Handles the player's loans: a row per loan with a payment-account selector and pay button,
 * payments taken from the chosen account, and loading from a per-user text file. Per-loan UI state
 * is kept in dictionaries keyed by LoanId: the selected account index and the info, account and
 * error texts. A payment debits the account, logs it, saves the accounts, updates and saves the
 * loan list, adjusts the saved credit score, forces a game save and rebuilds the loan list and
 * dashboard. Timed checks send due-time reminders and a balance summary, and refresh crypto prices
 * while a crypto or prediction modal is open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {

        /// <summary>
        /// Builds one 180-high card for a loan and registers its texts under the LoanId: details on
        /// the left, account selector and pay button on the right. An exception while building is
        /// logged, which can leave the row partly built. The selected index starts at 0 for a loan
        /// not seen before.
        /// </summary>
        private void CreateLoanRow(Loan loan, Transform container)
        {
            try
            {
                GameObject rowObj = new GameObject("LoanRow");
                rowObj.transform.SetParent(container, false);
                rowObj.AddComponent<Image>().color = BankTheme.CardBg;
                
                var loanOl = rowObj.AddComponent<Outline>();
                loanOl.effectColor = BankTheme.IsDark ? new Color(0.34f, 0.34f, 0.4f, 1f) : new Color(0.72f, 0.72f, 0.78f, 1f);
                loanOl.effectDistance = new Vector2(1, -1);

                RectTransform rowRt = rowObj.GetComponent<RectTransform>();
                rowRt.sizeDelta = new Vector2(0, 180);

                LayoutElement rowLe = rowObj.AddComponent<LayoutElement>();
                // Minimum and preferred height are both 180, so a parent layout keeps the card at
                // that height.
                rowLe.minHeight = 180;
                rowLe.preferredHeight = 180;

                string timerText = "Unknown";
                try
                {
                    // A past due time shows OVERDUE in red; otherwise whole minutes and the
                    // seconds part, so 754 seconds left reads 12m 34s. A value that cannot be
                    // parsed shows ERROR.
                    DateTime nextDue = DateTime.Parse(loan.NextPaymentDue);
                    TimeSpan remaining = nextDue - DateTime.Now;
                    timerText = remaining.TotalSeconds < 0 ? "<color=red>OVERDUE</color>" : $"{(int)remaining.TotalMinutes}m {remaining.Seconds}s";
                }
                catch { timerText = "ERROR"; }

                // Substring(0, 8) shows the first eight characters of the id and needs an id at
                // least that long.
                Text infoText = CreateText(rowObj.transform,
                    "<b>Loan #" + loan.LoanId.Substring(0, 8) + "</b>\n" +
                    "Remaining: " + GameBalances.FormatRich(loan.RemainingBalance) + "\n" +
                    "Payment: " + GameBalances.FormatRich(loan.PaymentAmount) + "\n" +
                    "Payments Left: " + loan.PaymentsRemaining + "/" + loan.TotalPayments + "\n" +
                    "Next Due: " + timerText, 12, FontStyle.Normal, TextAnchor.UpperLeft, new Color(0.9f, 0.9f, 0.9f));
                infoText.rectTransform.anchorMin = new Vector2(0.05f, 0.38f);
                infoText.rectTransform.anchorMax = new Vector2(0.55f, 0.97f);
                infoText.rectTransform.offsetMin = Vector2.zero;
                infoText.rectTransform.offsetMax = Vector2.zero;
                infoText.supportRichText = true;
                // A later row built for the same loan overwrites this entry.
                _loanTimerTexts[loan.LoanId] = infoText;

                var eligibleAccounts = GetEligiblePaymentAccounts();

                Text payLabel = CreateText(rowObj.transform, "PAY FROM ACCOUNT", 10, FontStyle.Bold, TextAnchor.MiddleCenter, BankTheme.TextSecondary);
                payLabel.rectTransform.anchorMin = new Vector2(0.55f, 0.82f);
                payLabel.rectTransform.anchorMax = new Vector2(0.98f, 0.95f);
                payLabel.rectTransform.offsetMin = Vector2.zero;
                payLabel.rectTransform.offsetMax = Vector2.zero;

                GameObject selectorObj = new GameObject("AccountSelector");
                selectorObj.transform.SetParent(rowObj.transform, false);
                var selectorRt = selectorObj.AddComponent<RectTransform>();
                selectorRt.anchorMin = new Vector2(0.55f, 0.54f);
                selectorRt.anchorMax = new Vector2(0.98f, 0.82f);
                selectorRt.offsetMin = Vector2.zero;
                selectorRt.offsetMax = Vector2.zero;
                selectorObj.AddComponent<Image>().color = BankTheme.IsDark ? new Color(0.12f, 0.12f, 0.16f, 1f) : new Color(0.88f, 0.88f, 0.92f, 1f);

                if (!_loanPaymentAccountIndices.ContainsKey(loan.LoanId))
                    _loanPaymentAccountIndices[loan.LoanId] = 0;

                string selectedDisplay = "No accounts available";
                if (eligibleAccounts.Count > 0)
                {
                    int idx = _loanPaymentAccountIndices[loan.LoanId];
                    // Resets a stale index and stores the reset: index 3, saved when four accounts
                    // were eligible, becomes 0 once only two are.
                    if (idx >= eligibleAccounts.Count) { idx = 0; _loanPaymentAccountIndices[loan.LoanId] = 0; }
                    var sa = eligibleAccounts[idx];
                    selectedDisplay = sa.FriendlyName + "\n****" + sa.Last4 + "  |  " + GameBalances.FormatRich(sa.Balance);
                }

                Text selectedText = CreateText(selectorObj.transform, selectedDisplay, 11, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(1f, 0.72f, 0.36f));
                selectedText.rectTransform.anchorMin = new Vector2(0.16f, 0.05f);
                selectedText.rectTransform.anchorMax = new Vector2(0.84f, 0.95f);
                selectedText.rectTransform.offsetMin = Vector2.zero;
                selectedText.rectTransform.offsetMax = Vector2.zero;
                selectedText.supportRichText = true;
                _loanPaymentAccountTexts[loan.LoanId] = selectedText;

                // The arrows appear only with two or more accounts. Each callback captures the
                // loan id and calls CycleLoanPaymentAccount with -1 or +1.
                if (eligibleAccounts.Count > 1)
                {
                    string capturedLoanId = loan.LoanId;
                    GameObject leftBtn = new GameObject("AcctLeft");
                    leftBtn.transform.SetParent(selectorObj.transform, false);
                    var leftRt = leftBtn.AddComponent<RectTransform>();
                    leftRt.anchorMin = new Vector2(0.01f, 0.10f);
                    leftRt.anchorMax = new Vector2(0.14f, 0.90f);
                    leftRt.offsetMin = Vector2.zero; leftRt.offsetMax = Vector2.zero;
                    Image leftImg = leftBtn.AddComponent<Image>();
                    leftImg.color = new Color(1f, 0.72f, 0.36f);
                    Button leftButton = leftBtn.AddComponent<Button>();
                    leftButton.targetGraphic = leftImg;
                    var leftProxy = leftBtn.AddComponent<ButtonActionProxy>();
                    leftProxy.SetId(ButtonActionProxy.Register(new Action(() => { CycleLoanPaymentAccount(capturedLoanId, -1); })));
                    // ConvertDelegate turns the managed Action into the UnityAction type that
                    // onClick takes under Il2CppInterop; the proxy's Invoke runs the registered
                    // lambda.
                    leftButton.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(new Action(leftProxy.Invoke)));
                    Text leftArrow = CreateText(leftBtn.transform, "<", 16, FontStyle.Bold, TextAnchor.MiddleCenter, Color.black);
                    leftArrow.rectTransform.anchorMin = Vector2.zero; leftArrow.rectTransform.anchorMax = Vector2.one;
                    leftArrow.rectTransform.offsetMin = Vector2.zero; leftArrow.rectTransform.offsetMax = Vector2.zero;

                    GameObject rightBtn = new GameObject("AcctRight");
                    rightBtn.transform.SetParent(selectorObj.transform, false);
                    var rightRt = rightBtn.AddComponent<RectTransform>();
                    rightRt.anchorMin = new Vector2(0.86f, 0.10f);
                    rightRt.anchorMax = new Vector2(0.99f, 0.90f);
                    rightRt.offsetMin = Vector2.zero; rightRt.offsetMax = Vector2.zero;
                    Image rightImg = rightBtn.AddComponent<Image>();
                    rightImg.color = new Color(1f, 0.72f, 0.36f);
                    Button rightButton = rightBtn.AddComponent<Button>();
                    rightButton.targetGraphic = rightImg;
                    var rightProxy = rightBtn.AddComponent<ButtonActionProxy>();
                    rightProxy.SetId(ButtonActionProxy.Register(new Action(() => { CycleLoanPaymentAccount(capturedLoanId, 1); })));
                    rightButton.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(new Action(rightProxy.Invoke)));
                    Text rightArrow = CreateText(rightBtn.transform, ">", 16, FontStyle.Bold, TextAnchor.MiddleCenter, Color.black);
                    rightArrow.rectTransform.anchorMin = Vector2.zero; rightArrow.rectTransform.anchorMax = Vector2.one;
                    rightArrow.rectTransform.offsetMin = Vector2.zero; rightArrow.rectTransform.offsetMax = Vector2.zero;
                }

                GameObject payBtn = new GameObject("PayButton");
                payBtn.transform.SetParent(rowObj.transform, false);
                RectTransform payBtnRt = payBtn.AddComponent<RectTransform>();
                payBtnRt.anchorMin = new Vector2(0.55f, 0.08f);
                payBtnRt.anchorMax = new Vector2(0.98f, 0.46f);
                payBtnRt.offsetMin = Vector2.zero;
                payBtnRt.offsetMax = Vector2.zero;
                Image payBg = payBtn.AddComponent<Image>();
                // With no eligible account the button is grey, non-interactable and reads NO
                // ACCOUNTS. OnMakeLoanPayment also returns early in that case.
                payBg.color = eligibleAccounts.Count > 0 ? new Color(1f, 0.72f, 0.36f) : new Color(0.4f, 0.4f, 0.4f);
                var payOut = payBtn.AddComponent<Outline>();
                payOut.effectColor = new Color(1f, 0.80f, 0.50f, 1f);
                payOut.effectDistance = new Vector2(1, -1);

                Button payButton = payBtn.AddComponent<Button>();
                payButton.targetGraphic = payBg;
                payButton.interactable = eligibleAccounts.Count > 0;
                var payProxy = payBtn.AddComponent<ButtonActionProxy>();
                // The callback captures the loan object this row was built from, not its id.
                payProxy.SetId(ButtonActionProxy.Register(new Action(() => { OnMakeLoanPayment(loan); })));
                payButton.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(new Action(payProxy.Invoke)));

                string payText = eligibleAccounts.Count > 0 ? "MAKE PAYMENT" : "NO ACCOUNTS";
                Text payButtonText = CreateText(payBtn.transform, payText, 14, FontStyle.Bold, TextAnchor.MiddleCenter, Color.black);
                payButtonText.rectTransform.anchorMin = Vector2.zero;
                payButtonText.rectTransform.anchorMax = Vector2.one;
                payButtonText.rectTransform.offsetMin = Vector2.zero;
                payButtonText.rectTransform.offsetMax = Vector2.zero;

                // Starts empty; OnMakeLoanPayment writes the insufficient-funds and corrupt-data
                // messages into it through _loanPaymentErrorTexts.
                Text errorText = CreateText(rowObj.transform, "", 11, FontStyle.Bold, TextAnchor.MiddleLeft, new Color(1f, 0.35f, 0.35f));
                errorText.rectTransform.anchorMin = new Vector2(0.05f, 0.05f);
                errorText.rectTransform.anchorMax = new Vector2(0.53f, 0.35f);
                errorText.rectTransform.offsetMin = Vector2.zero;
                errorText.rectTransform.offsetMax = Vector2.zero;
                errorText.supportRichText = true;
                _loanPaymentErrorTexts[loan.LoanId] = errorText;
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.LOAN, "Error creating loan row: " + ex.Message);
            }
        }


        /// <summary>
        /// Loads the account from disk each time, so it shows the score OnMakeLoanPayment has just
        /// saved. Does nothing if the status text was never built or the account fails to load.
        /// </summary>
        private void RefreshDashboardCreditScore()
        {
            if (_accountStatusText == null) return;
            var account = LoadAccount(GetAccountPath(_currentUser));
            if (account == null) return;
            _accountStatusText.text = $"Account: {account.AccountNickname}\nStatus: <color=#21d463>Active</color>\nCredit Score: <color=#ffc857>{account.CreditScore}</color>";
        }


        /// <summary>
        /// Pays one installment from the account selected for this loan. The full cost is checked
        /// before any money moves. The account is debited and saved before the loan changes, and
        /// the credit score is saved after both, followed by a game save and UI refresh. Returns
        /// with nothing charged for a null loan, no eligible account, a zero payment or short
        /// funds. A loan already at zero balance is removed instead of charged.
        /// </summary>
        [HideFromIl2Cpp]
        private void OnMakeLoanPayment(Loan loan)
        {
            if (loan == null) return;

            var eligibleAccounts = GetEligiblePaymentAccounts();
            if (eligibleAccounts.Count == 0)
            {
                DabLogger.Minor(DabLogger.LogModule.LOAN, "No eligible accounts to pay loan from");
                return;
            }

            int selectedIdx = 0;
            if (_loanPaymentAccountIndices.ContainsKey(loan.LoanId))
                selectedIdx = _loanPaymentAccountIndices[loan.LoanId];
            // Same fallback as the row: a missing or out-of-range stored index uses the first
            // eligible account.
            if (selectedIdx >= eligibleAccounts.Count) selectedIdx = 0;
            BankSubAccount paymentAccount = eligibleAccounts[selectedIdx];

            DateTime dueDate = DateTime.Parse(loan.NextPaymentDue);
            bool isLate = DateTime.Now > dueDate;

            float paymentAmount = loan.PaymentAmount;
            float lateFee = 0f;

            // The $50 fee and the 0.08 rate apply only when the loan is not already marked late.
            // IsLate is set here and cleared when a later payment leaves the loan open.
            if (isLate && !loan.IsLate)
            {
                lateFee = 50f;
                loan.InterestRate = 0.08f;
                loan.IsLate = true;
            }

            // A loan with no balance left is removed, then the loans are saved and the list
            // rebuilt, with nothing charged.
            if (loan.RemainingBalance <= 0)
            {
                DabLogger.Info(DabLogger.LogModule.LOAN, $"Loan {loan.LoanId.Substring(0,8)} already paid off (remaining: {loan.RemainingBalance:F2}), removing.");
                _activeLoans.Remove(loan);
                SaveUserLoans();
                RebuildLoansList();
                return;
            }

            // The installment is capped at what is still owed: a 500 payment with 320 left charges
            // 320, and with the late fee the total is 370.
            float remainingPaymentAmount = Math.Min(paymentAmount, loan.RemainingBalance);
            float totalCost = remainingPaymentAmount + lateFee;

            if (remainingPaymentAmount <= 0 && lateFee <= 0)
            {
                DabLogger.Minor(DabLogger.LogModule.LOAN, "Loan " + loan.LoanId.Substring(0, 8) + ": payment amount is $0, possible data corruption. Skipping.");
                if (_loanPaymentErrorTexts.ContainsKey(loan.LoanId) && _loanPaymentErrorTexts[loan.LoanId] != null)
                    _loanPaymentErrorTexts[loan.LoanId].text = "Error: Loan data corrupted.\nPlease close and reopen loans.";
                return;
            }

            // Compares against the full cost including the late fee; nothing has been debited at
            // this point.
            if (paymentAccount.Balance < totalCost)
            {
                DabLogger.Info(DabLogger.LogModule.LOAN, $"Insufficient funds in {paymentAccount.FriendlyName} (****{paymentAccount.Last4}): has {paymentAccount.Balance:F2}, needs {totalCost:F2}");
                if (_loanPaymentErrorTexts.ContainsKey(loan.LoanId) && _loanPaymentErrorTexts[loan.LoanId] != null)
                    _loanPaymentErrorTexts[loan.LoanId].text = "Insufficient funds!\n****" + paymentAccount.Last4 + " has " + GameBalances.Format(paymentAccount.Balance);
                return;
            }

            // The account is debited, the transaction logged with the negative amount and new
            // balance, and the accounts saved before the loan itself changes.
            paymentAccount.Balance -= totalCost;
            string paymentDesc = lateFee > 0 ? $"Loan #{loan.LoanId.Substring(0, 8)} payment + ${lateFee:N2} late fee" : "Loan #" + loan.LoanId.Substring(0, 8) + " payment";
            TransactionStorage.LogTransaction(Main.AccountsPath, _currentUser, paymentAccount.AccountNumber, "LoanPayment", -totalCost, paymentAccount.Balance, paymentDesc);
            SaveUserBankAccounts();

            // Only the installment reduces the loan, never the fee, and the balance is floored at
            // 0.
            loan.RemainingBalance -= remainingPaymentAmount;
            loan.RemainingBalance = Math.Max(0f, loan.RemainingBalance);
            loan.PaymentsRemaining--;

            // Either condition closes the loan. With 3 of 10 payments left but a balance of 0
            // after a capped payment, it counts as paid off.
            bool paidOff = loan.RemainingBalance <= 0f || loan.PaymentsRemaining <= 0;

            if (!paidOff)
            {
                // The next payment is due 30 minutes from now, written in the round-trip "o"
                // format that DateTime.Parse reads back.
                loan.NextPaymentDue = DateTime.Now.AddMinutes(30).ToString("o");
                loan.IsLate = false;
            }
            else
            {
                // A paid-off loan is zeroed, announced and removed from _activeLoans before
                // SaveUserLoans, so it is not written out.
                loan.RemainingBalance = 0f;
                loan.PaymentsRemaining = 0;
                BankContact.NotifyLoanPaidOff(loan.LoanId);
                _activeLoans.Remove(loan);
            }

            SaveUserLoans();

            // Sent for every payment; after a payoff the remaining amount reported is 0.
            BankContact.NotifyLoanPayment(remainingPaymentAmount, loan.RemainingBalance);

            DabLogger.Info(DabLogger.LogModule.LOAN, $"Loan payment of {GameBalances.Format(totalCost)} from {paymentAccount.FriendlyName} (****{paymentAccount.Last4}), remaining: {GameBalances.Format(loan.RemainingBalance)}");

            // A late payment costs 20 points (floored at 0), an on-time one adds 5 (capped at
            // 1000), and a payoff adds 25 more. So 700 paid on time and paid off gives 730; paid
            // late and paid off gives 705.
            var account = LoadAccount(GetAccountPath(_currentUser));
            int oldScore = account?.CreditScore ?? 0;
            if (account != null)
            {
                if (isLate)
                {
                    account.CreditScore = Math.Max(0, account.CreditScore - 20);
                    DabLogger.Info(DabLogger.LogModule.LOAN, $"Credit score decreased to {account.CreditScore} (LATE payment -20)");
                }
                else
                {
                    account.CreditScore = Math.Min(1000, account.CreditScore + 5);
                    DabLogger.Info(DabLogger.LogModule.LOAN, $"Credit score increased to {account.CreditScore} (on-time +5)");
                }
                if (paidOff)
                {
                    account.CreditScore = Math.Min(1000, account.CreditScore + 25);
                    DabLogger.Info(DabLogger.LogModule.LOAN, $"Credit score increased to {account.CreditScore} (loan paid off +25)");
                }
                string accountPath = GetAccountPath(_currentUser);
                SaveAccount(accountPath, account);
                // Keep the stored account file hash in sync with this legitimate
                // credit-score write so it is not treated as a file modification.
                try
                {
                    if (System.IO.File.Exists(accountPath))
                        _lastAccountFileHash = ComputeQuickHash(System.IO.File.ReadAllText(accountPath));
                }
                catch { }

                // Notifies only on a real change; a score already at 1000 paid on time stays 1000
                // and sends nothing.
                if (account.CreditScore != oldScore)
                    BankContact.NotifyCreditScoreChange(oldScore, account.CreditScore);
            }

            ForceGameSave();

            // Rebuilding the list recreates the rows, which registers fresh texts for each
            // remaining loan.
            RebuildLoansList();
            RefreshDashboardHeader();
            RefreshDashboardCreditScore();
        }

        /// <summary>
        /// Runs at most every 30 seconds, counted in unscaled time so the game's time scale does
        /// not slow it. Each open loan gets one reminder per window: 15 to 6 whole minutes left, 5
        /// to 2, then 1. A loan first checked inside a later window gets only that window's
        /// reminder. The stage counter resets to 0 once the due time is more than 15 minutes away,
        /// as happens after a payment moves it 30 minutes out.
        /// </summary>
        private void CheckLoanReminders()
        {
            if (!NotifyLoanReminders) return;
            _loanReminderCheckCooldown -= Time.unscaledDeltaTime;
            if (_loanReminderCheckCooldown > 0f) return;
            _loanReminderCheckCooldown = 30f;

            for (int i = 0; i < _activeLoans.Count; i++)
            {
                var loan = _activeLoans[i];
                if (loan.PaymentsRemaining <= 0) continue;
                if (!DateTime.TryParse(loan.NextPaymentDue, out DateTime dueDate)) continue;

                TimeSpan diff = dueDate - DateTime.Now;
                // The cast truncates toward zero: 9.4 minutes gives 9, the first window, while
                // Ceiling reports 10. Under 60 seconds gives 0, which is in no window, so the last
                // reminder fires only with 60 to 119 seconds left.
                int minutesRemaining = (int)diff.TotalMinutes;

                if (!_loanRemindersSent.ContainsKey(loan.LoanId))
                    _loanRemindersSent[loan.LoanId] = 0;

                int sent = _loanRemindersSent[loan.LoanId];

                if (minutesRemaining <= 15 && minutesRemaining > 5 && sent < 1)
                {
                    BankContact.NotifyLoanReminder(loan.PaymentAmount, dueDate.ToString("h:mm tt"), (int)Math.Ceiling(diff.TotalMinutes));
                    _loanRemindersSent[loan.LoanId] = 1;
                }
                else if (minutesRemaining <= 5 && minutesRemaining > 1 && sent < 2)
                {
                    BankContact.NotifyLoanReminder(loan.PaymentAmount, dueDate.ToString("h:mm tt"), (int)Math.Ceiling(diff.TotalMinutes));
                    _loanRemindersSent[loan.LoanId] = 2;
                }
                else if (minutesRemaining <= 1 && minutesRemaining > 0 && sent < 3)
                {
                    BankContact.NotifyLoanReminder(loan.PaymentAmount, "NOW!", 1);
                    _loanRemindersSent[loan.LoanId] = 3;
                }

                if (minutesRemaining > 15)
                    _loanRemindersSent[loan.LoanId] = 0;
            }
        }

        /// <summary>
        /// At most every 600 seconds of unscaled time, totals every account except the one named
        /// Paper Trading Account. It sends that total with the account count and the crypto
        /// portfolio value.
        /// </summary>
        private void CheckBalanceSummary()
        {
            if (!NotifyBalanceSummary) return;
            if (Time.unscaledTime - _lastBalanceSummaryTime < 600f) return;
            _lastBalanceSummaryTime = Time.unscaledTime;

            float totalBalance = 0f;
            int accountCount = 0;
            foreach (var sa in _subAccounts)
            {
                if (sa.FriendlyName == "Paper Trading Account") continue;
                totalBalance += sa.Balance;
                accountCount++;
            }

            float cryptoPortfolioValue = CryptoAPI.GetTotalPortfolioValue();

            BankContact.NotifyBalanceSummary(totalBalance, accountCount, cryptoPortfolioValue);
        }

        /// <summary>
        /// Fetches prices only while the crypto or prediction modal is open, no more often than
        /// CRYPTO_REFRESH_INTERVAL, and not while a fetch is running. The timer and flag are set
        /// before the coroutine starts, so a failed fetch also waits a full interval. The callback
        /// clears the flag either way and refreshes only the modals still open.
        /// </summary>
        private void UpdateCryptoPrices()
        {
            bool cryptoOpen = _cryptoModal != null && _cryptoModal.activeSelf;
            bool predictionOpen = _predictionModal != null && _predictionModal.activeSelf;

            if (!cryptoOpen && !predictionOpen) return;
            if (Time.unscaledTime - _lastCryptoPriceRefresh < CRYPTO_REFRESH_INTERVAL) return;
            if (_isFetchingPrices) return;

            _lastCryptoPriceRefresh = Time.unscaledTime;
            _isFetchingPrices = true;
            DabLogger.Info(DabLogger.LogModule.CRYPTO, "Auto-refreshing prices...");

            MelonLoader.MelonCoroutines.Start(CryptoAPI.FetchPrices((success) =>
            {
                _isFetchingPrices = false;
                if (success)
                {
                    if (_cryptoModal != null && _cryptoModal.activeSelf)
                    {
                        UpdateAllPortfolioValues();
                        RebuildCryptoList();
                    }
                    if (_predictionModal != null && _predictionModal.activeSelf)
                        RefreshPredictionUI();
                    DabLogger.Info(DabLogger.LogModule.CRYPTO, "Auto-refresh complete");
                }
            }));
        }

        /// <summary>
        /// Rebuilds the prediction modal by destroying it and calling ShowPredictionsModal. The
        /// selected account, symbol and history toggle are saved first and written back afterwards,
        /// replacing whatever the rebuild left in them. The account label is then redrawn with the
        /// last four digits, or the whole number if it has fewer than four.
        /// </summary>
        private void RefreshPredictionUI()
        {
            BankSubAccount savedAccount = _predictionSelectedAccount;
            string savedSymbol = _predictionSelectedSymbol;
            bool savedShowHistory = _showPredictionHistory;

            if (_predictionModal != null)
            {
                UnityEngine.Object.Destroy(_predictionModal);
                _predictionModal = null;
            }

            ShowPredictionsModal();

            _predictionSelectedAccount = savedAccount;
            _predictionSelectedSymbol = savedSymbol;
            _showPredictionHistory = savedShowHistory;

            if (_predictionAccountLabel != null && _predictionSelectedAccount != null)
            {
                string last4 = _predictionSelectedAccount.AccountNumber.Length >= 4 ?
                    _predictionSelectedAccount.AccountNumber.Substring(_predictionSelectedAccount.AccountNumber.Length - 4) :
                    _predictionSelectedAccount.AccountNumber;
                _predictionAccountLabel.text = _predictionSelectedAccount.FriendlyName + " (****" + last4 + ")";
            }

            DabLogger.Info(DabLogger.LogModule.CRYPTO, "Prediction UI refreshed");
        }


        /// <summary>
        /// Reads the user's loan file: blocks that each start with a ---LOAN--- line followed by
        /// key=value lines. With no user the list is left as is; a missing file or any exception
        /// gives an empty list. Keys are trimmed and matched exactly, unknown keys are ignored, and
        /// a failed TryParse leaves the field at 0 or false. Paid-off and inconsistent loans are
        /// not added.
        /// </summary>
        private void LoadUserLoans()
        {
            if (string.IsNullOrEmpty(_currentUser)) return;
            string path = AccountPaths.Loans(AccountPaths.UserDir(_currentUser));
            if (!File.Exists(path)) { _activeLoans = new List<Loan>(); return; }
            try
            {
                _activeLoans = new List<Loan>();
                var lines = File.ReadAllLines(path);
                for (int i = 0; i < lines.Length; i++)
                {
                    // Lines before the first marker are skipped.
                    if (lines[i].StartsWith("---LOAN---"))
                    {
                        var loan = new Loan();
                        i++;
                        while (i < lines.Length && !lines[i].StartsWith("---LOAN---"))
                        {
                            // eq > 0 requires a non-empty key, so a line without '=' or starting
                            // with it is ignored.
                            int eq = lines[i].IndexOf('=');
                            if (eq > 0)
                            {
                                string key = lines[i].Substring(0, eq).Trim();
                                string val = lines[i].Substring(eq + 1).Trim();
                                switch (key)
                                {
                                    case "LoanId": loan.LoanId = val; break;
                                    case "PrincipalAmount": float.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out loan.PrincipalAmount); break;
                                    case "RemainingBalance":
                                        // Stored encrypted. On success the break leaves the
                                        // switch. A value that fails to decrypt or parse is
                                        // treated as tampering: the account is frozen, the freeze
                                        // is sent to the web API, the list is emptied and loading
                                        // stops, so no loans load at all.
                                        string dRemainingBalance = DecryptData(val, "ENCRYPTION_KEY_PLACEHOLDER");
                                        if (dRemainingBalance != null && float.TryParse(dRemainingBalance, NumberStyles.Any, CultureInfo.InvariantCulture, out loan.RemainingBalance))
                                            break;
                                        DabLogger.Critical(DabLogger.LogModule.CRYPTO, "TAMPER DETECTED: Loan balance corrupted for user " + _currentUser);
                                        BankSecurity.FreezeAccountForTampering(Main.AccountsPath, _currentUser, "Loan balance decryption failed");
                                        _accountFrozen = true;
                                        try { WebApiClient.SyncFreezeStatus(_webApiUserId, "Loan balance decryption failed"); } catch { }
                                        _activeLoans.Clear();
                                        return;
                                    case "InterestRate": float.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out loan.InterestRate); break;
                                    case "DateTaken": loan.DateTaken = val; break;
                                    case "NextPaymentDue": loan.NextPaymentDue = val; break;
                                    case "PaymentsRemaining": int.TryParse(val, out loan.PaymentsRemaining); break;
                                    case "TotalPayments": int.TryParse(val, out loan.TotalPayments); break;
                                    case "PaymentAmount":
                                        // Same handling as RemainingBalance: any decrypt or parse
                                        // failure freezes the account and empties the list.
                                        string dPaymentAmount = DecryptData(val, "ENCRYPTION_KEY_PLACEHOLDER");
                                        if (dPaymentAmount != null && float.TryParse(dPaymentAmount, NumberStyles.Any, CultureInfo.InvariantCulture, out loan.PaymentAmount))
                                            break;
                                        DabLogger.Critical(DabLogger.LogModule.CRYPTO, "TAMPER DETECTED: Loan payment corrupted for user " + _currentUser);
                                        BankSecurity.FreezeAccountForTampering(Main.AccountsPath, _currentUser, "Loan payment decryption failed");
                                        _accountFrozen = true;
                                        try { WebApiClient.SyncFreezeStatus(_webApiUserId, "Loan payment decryption failed"); } catch { }
                                        _activeLoans.Clear();
                                        return;
                                    case "IsLate": bool.TryParse(val, out loan.IsLate); break;
                                    case "TimeRemainingSeconds": float.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out loan.TimeRemainingSeconds); break;
                                    case "LastCheckTime": loan.LastCheckTime = val; break;
                                }
                            }
                            i++;
                        }
                        // A saved countdown overrides the stored due time: 600 seconds left makes
                        // the loan due ten minutes after loading, so time outside the game is not
                        // counted.
                        if (loan.TimeRemainingSeconds > 0)
                            loan.NextPaymentDue = DateTime.Now.AddSeconds(loan.TimeRemainingSeconds).ToString("o");

                        // Installments still open with no balance or no payment amount mark the
                        // block as corrupt, and it is dropped.
                        if (loan.PaymentsRemaining > 0 && (loan.RemainingBalance <= 0 || loan.PaymentAmount <= 0))
                        {
                            DabLogger.Minor(DabLogger.LogModule.LOAN, $"Skipping corrupt loan {loan.LoanId}: PaymentsRemaining={loan.PaymentsRemaining} but RemainingBalance={loan.RemainingBalance}, PaymentAmount={loan.PaymentAmount}");
                            // i now points at the next marker or past the end. Stepping back lets
                            // the outer loop's i++ land on that marker instead of skipping the
                            // next block.
                            i--;
                            continue;
                        }

                        // A loan with no installments or no balance left is not added.
                        if (loan.PaymentsRemaining <= 0 || loan.RemainingBalance <= 0)
                        {
                            DabLogger.Info(DabLogger.LogModule.LOAN, "Loan " + loan.LoanId + " already paid off, skipping.");
                        }
                        else
                        {
                            _activeLoans.Add(loan);
                        }
                        // Same step back as above, so consecutive blocks are all read.
                        i--;
                    }
                }
            }
            catch { _activeLoans = new List<Loan>(); }
        }

    }
}

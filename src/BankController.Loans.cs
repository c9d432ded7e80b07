/*
 * Builds the text of an account statement for one sub-account from its stored transactions, and
 * runs the loan screens that let the user request, preview, confirm and track loans.
 * GenerateStatement filters and groups the transactions, works out the opening balance, and writes
 * rich-text lines using FormatStatementAmount and GameBalances. The loan methods share several
 * pieces of state: _activeLoans, the per-loan text dictionaries keyed by LoanId, the deposit
 * index, and the per-loan payment indices. OnLoanRequestConfirm creates the loan, saves it, and
 * then pays the principal into the chosen deposit account. After a loan is created,
 * RebuildLoansList redraws the rows, and UpdateLoanTimers refreshes their countdown text once per
 * second.
 */
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.SceneManagement;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using Il2CppInterop.Runtime.Attributes;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        // ============================================================
        // Bank Statement Generation
        // ============================================================
        [HideFromIl2Cpp]
        private string GenerateStatement(BankSubAccount account)
        {
            // The stored transactions are the only source for the whole statement; the summary,
            // the opening balance and the detail lines are all derived from this list after
            // filtering.
            var txns = TransactionStorage.LoadTransactions(Main.AccountsPath, _currentUser, account.AccountNumber);

            // Apply date range filter
            string rangeLabel = "All Time";
            int rangeDays = 0;
            // Range index 1, 2 and 3 select 7, 30 and 90 days. Any other value, including 0,
            // leaves rangeDays at 0, so no filter is applied and the label stays "All Time".
            if (_statementRangeIndex == 1) { rangeDays = 7; rangeLabel = "Last 7 Days"; }
            else if (_statementRangeIndex == 2) { rangeDays = 30; rangeLabel = "Last 30 Days"; }
            else if (_statementRangeIndex == 3) { rangeDays = 90; rangeLabel = "Last 90 Days"; }

            if (rangeDays > 0)
            {
                DateTime cutoff = DateTime.Now.AddDays(-rangeDays);
                txns = txns.Where(t =>
                {
                    // When a range is active, a timestamp that fails to parse is dropped from the
                    // statement. With All Time, the same entry is kept.
                    try { return DateTime.Parse(t.Timestamp) >= cutoff; }
                    catch { return false; }
                }).ToList();
            }

            string typeName = account.Type == BankSubAccountType.Investment ? "Investment"
                           : account.Type == BankSubAccountType.Savings ? "Savings"
                           : "Checking";
            string last4 = "****" + account.Last4;
            string dateStr = DateTime.Now.ToString("MMMM d, yyyy");

            // Categorize transactions
            float deposits = 0f, withdrawals = 0f, transfers = 0f, loans = 0f, interest = 0f, overdrafts = 0f, other = 0f;
            int depositCount = 0, withdrawalCount = 0, transferCount = 0, loanCount = 0, interestCount = 0, overdraftCount = 0, otherCount = 0;

            foreach (var tx in txns)
            {
                // A null type becomes an empty string and ends up in Other. The checks run in
                // order and the first match wins, so a type containing both "transfer" and "loan"
                // is counted as a transfer. A purchase counts as a deposit only when its amount is
                // positive.
                string t = (tx.Type ?? "").ToLowerInvariant();
                float a = tx.Amount;

                if (t.Contains("deposit") || (a > 0 && t.Contains("purchase")))
                { deposits += a; depositCount++; }
                else if (t.Contains("withdrawal") || t.Contains("withdraw"))
                { withdrawals += a; withdrawalCount++; }
                else if (t.Contains("transfer"))
                { transfers += a; transferCount++; }
                else if (t.Contains("loan"))
                { loans += a; loanCount++; }
                else if (t.Contains("interest") || t.Contains("investmentgain"))
                { interest += a; interestCount++; }
                else if (t.Contains("overdraft"))
                { overdrafts += a; overdraftCount++; }
                else
                { other += a; otherCount++; }
            }

            // Calculate opening balance
            float netChange = 0f;
            foreach (var tx in txns) netChange += tx.Amount;
            // The filter only removes entries older than the cutoff, so subtracting the in-range
            // sum from the current balance gives the balance at the start of the range. For
            // example, a closing balance of 200 with in-range amounts +150 and -30 gives netChange
            // 120 and an opening balance of 80.
            float openingBalance = account.Balance - netChange;

            // Build statement text
            var sb = new System.Text.StringBuilder();

            string headSep = "<color=#ffc857>======================================</color>";
            string sec = "<color=#ffc857>--------------------------------------</color>";

            sb.AppendLine(headSep);
            sb.AppendLine("<color=#ffc857>       DradeNor</color>");
            sb.AppendLine("<color=#ffc857>        ACCOUNT STATEMENT</color>");
            sb.AppendLine(headSep);
            sb.AppendLine();
            sb.AppendLine($"Account: <color=#9fd3ff>{account.FriendlyName}</color>");
            sb.AppendLine($"Number:  <color=#9fd3ff>{last4}</color>");
            sb.AppendLine($"Type:    <color=#9fd3ff>{typeName}</color>");
            sb.AppendLine($"Date:    <color=#aaaaaa>{dateStr}</color>");
            sb.AppendLine($"Range:   <color=#aaaaaa>{rangeLabel}</color>");
            sb.AppendLine();

            sb.AppendLine(sec);
            sb.AppendLine("<color=#ffc857>            SUMMARY</color>");
            sb.AppendLine(sec);

            // Each bucket line is printed only when at least one transaction landed in that
            // bucket, so a statement with no overdrafts has no overdraft line at all.
            sb.AppendLine($"Opening Balance:   {FormatStatementAmount(openingBalance, false)}");
            if (depositCount > 0)
            {
                sb.AppendLine($"Total Deposits:    <color=#21d463>+{GameBalances.Format(deposits)}</color>  ({depositCount})");
            }
            if (withdrawalCount > 0)
            {
                // Withdrawal, loan and overdraft totals are printed in red with no added sign; the
                // stored amounts are shown exactly as summed.
                sb.AppendLine($"Total Withdrawals: <color=#ff5555>{GameBalances.Format(withdrawals)}</color>  ({withdrawalCount})");
            }
            if (transferCount > 0)
            {
                sb.AppendLine($"Total Transfers:   {FormatStatementAmount(transfers, true)}  ({transferCount})");
            }
            if (loanCount > 0)
            {
                sb.AppendLine($"Loan Payments:     <color=#ff5555>{GameBalances.Format(loans)}</color>  ({loanCount})");
            }
            if (interestCount > 0)
            {
                sb.AppendLine($"Interest/Gains:    <color=#21d463>+{GameBalances.Format(interest)}</color>  ({interestCount})");
            }
            if (overdraftCount > 0)
            {
                sb.AppendLine($"Overdraft Fees:    <color=#ff5555>{GameBalances.Format(overdrafts)}</color>  ({overdraftCount})");
            }
            if (otherCount > 0)
            {
                sb.AppendLine($"Other:             {FormatStatementAmount(other, true)}  ({otherCount})");
            }
            sb.AppendLine(sec);
            sb.AppendLine($"Closing Balance:   {FormatStatementAmount(account.Balance, false)}");
            sb.AppendLine($"Net Change:        {FormatStatementAmount(netChange, true)}");
            sb.AppendLine(sec);
            sb.AppendLine();

            // Transaction detail
            sb.AppendLine("<color=#ffc857>        TRANSACTION DETAIL</color>");
            sb.AppendLine(sec);

            // An empty list, whether there are no records or the range filtered them all out,
            // prints a single placeholder line instead of rows.
            if (txns.Count == 0)
            {
                sb.AppendLine("<color=#aaaaaa>No transactions recorded.</color>");
            }
            else
            {
                foreach (var tx in txns)
                {
                    string date = "???";
                    // A timestamp that fails to parse shows "???" in its row rather than stopping
                    // the statement.
                    try { date = DateTime.Parse(tx.Timestamp).ToString("MMM d"); } catch { }
                    string type = tx.Type ?? "Unknown";
                    string amount = tx.Amount >= 0
                        ? $"<color=#21d463>+{GameBalances.Format(tx.Amount)}</color>"
                        : $"<color=#ff5555>{GameBalances.Format(tx.Amount)}</color>";
                    string bal = GameBalances.Format(tx.BalanceAfter);
                    // The description goes on an indented second line and is left out when it is
                    // null or empty.
                    string desc = string.IsNullOrEmpty(tx.Description) ? "" : $"\n  <color=#aaaaaa>{tx.Description}</color>";

                    sb.AppendLine($"<color=#cccccc>{date}</color>  {type}  {amount}  <color=#9fd3ff>{bal}</color>{desc}");
                }
            }

            sb.AppendLine();
            sb.AppendLine(headSep);
            // The count in the footer is the number of transactions after the range filter.
            sb.AppendLine($"<color=#aaaaaa>Transactions shown: {txns.Count} (max 100, {rangeLabel})</color>");

            return sb.ToString();
        }

        /// <summary>
        /// With showSign set, amounts of zero or more get a green "+" and negative ones are shown
        /// in red. Without it, GameBalances.FormatRich decides the styling, which is what the
        /// opening and closing balance lines use.
        /// </summary>
        [HideFromIl2Cpp]
        private string FormatStatementAmount(float amount, bool showSign)
        {
            if (showSign)
            {
                return amount >= 0
                    ? "<color=#21d463>+" + GameBalances.Format(amount) + "</color>"
                    : "<color=#ff5555>" + GameBalances.Format(amount) + "</color>";
            }
            return GameBalances.FormatRich(amount);
        }

        // ============================================================
        // Loan Management: Load, Save, Calculate, Build UI
        // ============================================================

        private void OnLoanManagementClicked()
        {
            UpdateUrl("/settings/loans");

            if (_bankSettingsModal != null) _bankSettingsModal.SetActive(false);
            // Loans are reloaded from storage before the list is rebuilt, so the page shows the
            // saved state rather than whatever _activeLoans held before.
            LoadUserLoans();
            RebuildLoansList();
            _loanManagementPage.SetActive(true);
        }

        private void OnRequestLoanClicked()
        {
            _loanError.text = "";
            _loanAmountInput.text = "";
            EnsureInputReadable(_loanAmountInput);
            _loanPreviewText.text = "";
            _loan3MonthToggle.isOn = false;
            // Exactly one toggle is switched on here, so the preview and the confirm step always
            // have a term to read unless the user clears it.
            _loan6MonthToggle.isOn = true; // Default to 6-payment term
            _loan12MonthToggle.isOn = false;

            // Reset deposit account selection
            _loanDepositAccountIndex = 0;
            var paymentAccounts = GetEligiblePaymentAccounts();
            if (_loanDepositAccountText != null)
            {
                if (paymentAccounts.Count > 0)
                {
                    var a = paymentAccounts[0];
                    _loanDepositAccountText.text = $"{a.FriendlyName}\n****{a.Last4}  |  {GameBalances.FormatRich(a.Balance)}";
                }
                else
                {
                    _loanDepositAccountText.text = "No eligible accounts";
                }
            }

            _loanManagementPage.SetActive(false);
            _requestLoanModal.SetActive(true);
            EnsureInputReadable(_loanAmountInput);

            // Update max amount text based on credit score
            var account = LoadAccount(GetAccountPath(_currentUser));
            int creditScore = account?.CreditScore ?? 0;
            // Credit tiers are: score 0 allows 500, 1–99 allows 1000, 100–299 allows 3000, 300–499
            // allows 5000, 500–699 allows 7500, and 700 or more allows 10000. For example, a score
            // of 250 gives a maximum of 3000. A negative score also lands in the 1000 tier.
            float maxLoan = 500f;
            if (creditScore == 0) maxLoan = 500f;
            else if (creditScore < 100) maxLoan = 1000f;
            else if (creditScore < 300) maxLoan = 3000f;
            else if (creditScore < 500) maxLoan = 5000f;
            else if (creditScore < 700) maxLoan = 7500f;
            else maxLoan = 10000f;

            foreach (var txt in _requestLoanModal.GetComponentsInChildren<Text>())
            {
                // The label is found by its text. The new text still contains "LOAN AMOUNT", so
                // the label is found again each time the modal opens, and break stops after the
                // first match.
                if (txt.text.Contains("LOAN AMOUNT"))
                {
                    if (creditScore == 0)
                        txt.text = "LOAN AMOUNT - Max: $500 (First-time borrower)";
                    else
                        txt.text = $"LOAN AMOUNT - Max: ${maxLoan:N0} (Credit: {creditScore})";
                    break;
                }
            }
        }

        private void UpdateLoanPreview()
        {
            if (_loanPreviewText == null) return;
            EnsureInputReadable(_loanAmountInput);
            // The parse result is ignored. A failed parse leaves amount at 0, which clears the
            // preview in the same way as a zero or negative entry.
            float.TryParse((_loanAmountInput?.text ?? "").Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out float amount);
            if (amount <= 0) { _loanPreviewText.text = ""; return; }

            int months = 0;
            // The first toggle that is on wins, checked in the order 3, 6, 12.
            if (_loan3MonthToggle?.isOn == true) months = 3;
            else if (_loan6MonthToggle?.isOn == true) months = 6;
            else if (_loan12MonthToggle?.isOn == true) months = 12;
            if (months == 0) { _loanPreviewText.text = ""; return; }

            // The interest is a flat 5% of the principal, not a periodic rate. For example, 1000
            // over 6 payments gives 50 interest, 1050 owed and 175 per payment.
            const float interestRate = 0.05f;
            float interest = amount * interestRate;
            float total = amount + interest;
            float paymentAmount = total / months;
            // Only the 3-payment term uses a 10-minute interval; both the 6- and 12-payment terms
            // use 30 minutes, matching OnLoanRequestConfirm.
            string interval = months == 3 ? "10 minutes" : "30 minutes";

            _loanPreviewText.text =
                $"<b>Loan Preview:</b>\n" +
                $"Principal: {GameBalances.FormatRich(amount)}\n" +
                $"Interest (5%): {GameBalances.FormatRich(interest)}\n" +
                $"Total Owed: {GameBalances.FormatRich(total)}\n" +
                $"Payment Amount: {GameBalances.FormatRich(paymentAmount)}\n" +
                $"Payments every {interval}";
        }

        private void OnLoanRequestConfirm()
        {
            _loanError.text = "";

            if (!float.TryParse((_loanAmountInput?.text ?? "").Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out float amount) || float.IsNaN(amount))
            {
                _loanError.text = "Enter a valid loan amount.";
                return;
            }
            var account = LoadAccount(GetAccountPath(_currentUser));
            int creditScore = account?.CreditScore ?? 0;

            // This tier table repeats the one in OnRequestLoanClicked. The two must stay equal, or
            // the maximum shown in the label will differ from the maximum enforced here.
            float maxLoan = 500f;
            if (creditScore == 0) maxLoan = 500f;
            else if (creditScore < 100) maxLoan = 1000f;
            else if (creditScore < 300) maxLoan = 3000f;
            else if (creditScore < 500) maxLoan = 5000f;
            else if (creditScore < 700) maxLoan = 7500f;
            else maxLoan = 10000f;

            // The minimum is checked before the maximum. Since a score of 0 caps loans at 500, a
            // first-time borrower can only take exactly 500.
            if (amount < 500)
            {
                _loanError.text = "Minimum loan is $500.";
                return;
            }
            // A NaN amount is rejected at parse time, since it would pass both checks, because
            // every comparison with NaN is false.
            if (amount > maxLoan)
            {
                string msg = creditScore == 0
                    ? "First-time borrowers limited to $500. Build credit!"
                    : $"Your credit ({creditScore}) limits you to ${maxLoan:N0}.";
                _loanError.text = msg;
                return;
            }

            int months = 0;
            int intervalMinutes = 30;
            if (_loan3MonthToggle?.isOn == true)
            {
                months = 3;
                intervalMinutes = 10;
            }
            else if (_loan6MonthToggle?.isOn == true)
            {
                months = 6;
                intervalMinutes = 30;
            }
            else if (_loan12MonthToggle?.isOn == true)
            {
                months = 12;
                intervalMinutes = 30;
            }

            if (months == 0)
            {
                _loanError.text = "Please select a payment term.";
                return;
            }

            const float interestRate = 0.05f;
            float interest = amount * interestRate;
            float totalOwed = amount + interest;
            // The payment is the total divided evenly by the number of payments and is not
            // rounded; for example, 525 over 3 payments gives 175.
            float paymentAmount = totalOwed / months;

            // Create loan
            var loan = new Loan
            {
                LoanId = Guid.NewGuid().ToString(),
                PrincipalAmount = amount,
                RemainingBalance = totalOwed,
                InterestRate = interestRate,
                DateTaken = DateTime.Now.ToString("o"),
                NextPaymentDue = DateTime.Now.AddMinutes(intervalMinutes).ToString("o"),
                PaymentsRemaining = months,
                TotalPayments = months,
                PaymentAmount = paymentAmount,
                IsLate = false,
                TimeRemainingSeconds = intervalMinutes * 60f,
                LastCheckTime = DateTime.Now.ToString("o")
            };

            // The loan is added and saved before eligible accounts are checked. The game save, the
            // approval alert and the credit-score start below all happen before the disbursement
            // step.
            _activeLoans.Add(loan);
            SaveUserLoans();

            // Force save game to persist loan
            ForceGameSave();

            // Send loan approval alert
            BankContact.NotifyLoanApproved(amount, months, interestRate);

            // Credit-build: first loan starts credit score at 10 immediately (so user sees it move on the card)
            if (account != null && account.CreditScore == 0)
            {
                // A score of 0 means no credit yet. The first approved loan raises it to 10, so
                // any later request uses the 1000 tier.
                account.CreditScore = 10;
                string accPath = GetAccountPath(_currentUser);
                SaveAccount(accPath, account);
                try
                {
                    // After the account file is rewritten, _lastAccountFileHash is recomputed from
                    // its new contents so that later hash comparisons see this write. Errors while
                    // reading the file are ignored.
                    if (File.Exists(accPath))
                        _lastAccountFileHash = ComputeQuickHash(File.ReadAllText(accPath));
                }
                catch { }
                ForceGameSave();
                DabLogger.Info(DabLogger.LogModule.LOAN, "First loan! Credit score started at 10");
            }

            // Disburse to selected deposit account
            var eligibleAccounts = GetEligiblePaymentAccounts();
            // With nowhere to deposit, the loan is removed and the loans file is saved again. The
            // alert already sent and the credit-score change made above stay in place.
            if (eligibleAccounts.Count == 0)
            {
                _loanError.text = "No eligible accounts to deposit into.";
                _activeLoans.Remove(loan);
                SaveUserLoans();
                return;
            }
            // The eligible list can shrink after the user picked an account, so an out-of-range
            // index falls back to the first account.
            if (_loanDepositAccountIndex >= eligibleAccounts.Count) _loanDepositAccountIndex = 0;
            var depositAccount = eligibleAccounts[_loanDepositAccountIndex];
            // The balance is changed in memory and then saved. The transaction log records the new
            // balance as BalanceAfter and links the entry to the loan through its LoanId.
            depositAccount.Balance += amount;
            SaveUserBankAccounts();
            TransactionStorage.LogTransaction(Main.AccountsPath, _currentUser, depositAccount.AccountNumber,
                "LoanDisbursement", amount, depositAccount.Balance,
                $"Loan disbursement - {months} payments @ {interestRate * 100f:F1}%", loan.LoanId);
            // Force save game to persist deposit balance change
            ForceGameSave();
            DabLogger.Info(DabLogger.LogModule.LOAN, $"Loan ${amount:F2} disbursed to {depositAccount.FriendlyName} (****{depositAccount.Last4})");

            // Switch back to loan management
            _requestLoanModal.SetActive(false);
            // The modal is swapped back for the management page before the rebuild, so the new
            // loan's row appears on a visible page.
            _loanManagementPage.SetActive(true);

            RebuildLoansList();
        }

        private void UpdateLoanTimers()
        {
            // Update timer displays every second (every 1 second based on cooldown)
            _loanTimerUpdateCooldown -= Time.unscaledDeltaTime;
            // Time.unscaledDeltaTime keeps the countdown running when the game's time scale is
            // changed. The display is refreshed only once the accumulated time uses up the
            // 1-second cooldown.
            if (_loanTimerUpdateCooldown > 0) return;

            _loanTimerUpdateCooldown = 1.0f; // Update every second

            // The cooldown is reset even while the page is hidden, so the first refresh after the
            // page opens can lag by up to a second.
            if (_loanManagementPage == null || !_loanManagementPage.activeSelf) return;

            foreach (var loan in _activeLoans)
            {
                // Only loans whose LoanId has a registered timer text are updated; loans without a
                // row are skipped.
                if (_loanTimerTexts.TryGetValue(loan.LoanId, out var timerText))
                {
                    if (timerText != null)
                    {
                        try
                        {
                            var dueTime = DateTime.Parse(loan.NextPaymentDue);
                            var remaining = dueTime - DateTime.Now;
                            // Any time past due shows OVERDUE. Otherwise, for example, 125.4
                            // seconds left shows "2m 5s", with minutes truncated to an integer.
                            string timeStr = remaining.TotalSeconds < 0 ? "<color=red>OVERDUE</color>" : $"{(int)remaining.TotalMinutes}m {remaining.Seconds}s";
                            timerText.text =
                                $"<b>Loan #{loan.LoanId.Substring(0, 8)}</b>\n" +
                                $"Remaining: {GameBalances.FormatRich(loan.RemainingBalance)}\n" +
                                $"Payment: {GameBalances.FormatRich(loan.PaymentAmount)}\n" +
                                $"Payments Left: {loan.PaymentsRemaining}/{loan.TotalPayments}\n" +
                                $"Next Due: {timeStr}";
                        }
                        catch { }
                    }
                }
            }
        }

        private void RebuildLoansList()
        {
            DabLogger.Info(DabLogger.LogModule.LOAN, $"RebuildLoansList: page={_loanManagementPage != null}, loans={_activeLoans.Count}");

            // All three per-loan dictionaries are cleared before any row is destroyed, so no entry
            // can still point at a text component from the old rows.
            _loanTimerTexts.Clear();
            _loanPaymentAccountTexts.Clear();
            _loanPaymentErrorTexts.Clear();

            if (_loanManagementPage == null) { DabLogger.Minor(DabLogger.LogModule.LOAN, "Loan management page is null"); return; }
            var loanListContainer = _loanManagementPage.transform.Find("LoanListCard/LoanScrollView/Viewport/LoanListContent");
            if (loanListContainer == null) { DabLogger.Minor(DabLogger.LogModule.LOAN, "Could not find LoanListContent at expected path"); return; }

            DabLogger.Info(DabLogger.LogModule.LOAN, $"Found loan list container: {loanListContainer != null}");

            // Destroy old children
            for (int i = loanListContainer.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(loanListContainer.GetChild(i).gameObject);
            }

            // With no loans, one 120-unit placeholder card is added in place of rows; the
            // LayoutElement heights give the list layout its size.
            if (_activeLoans.Count == 0)
            {
                var noLoansObj = new GameObject("NoLoansCard");
                noLoansObj.transform.SetParent(loanListContainer, false);
                noLoansObj.AddComponent<Image>().color = BankTheme.CardBg;
                var nlOutline = noLoansObj.AddComponent<Outline>();
                // The outline colour follows the current theme, using a darker border in dark mode
                // and a lighter one otherwise.
                nlOutline.effectColor = BankTheme.IsDark ? new Color(0.34f, 0.34f, 0.4f, 1f) : new Color(0.72f, 0.72f, 0.78f, 1f);
                nlOutline.effectDistance = new Vector2(1, -1);
                var nlRt = noLoansObj.GetComponent<RectTransform>();
                nlRt.sizeDelta = new Vector2(0, 120f);
                var nlRow = noLoansObj.AddComponent<LayoutElement>();
                nlRow.minHeight = 120f; nlRow.preferredHeight = 120f;
                var noLoansText = CreateText(noLoansObj.transform,
                    "No active loans.\nClick 'REQUEST NEW LOAN' to get started.",
                    15, FontStyle.Normal, TextAnchor.MiddleCenter, BankTheme.TextSecondary);
                noLoansText.rectTransform.anchorMin = new Vector2(0.05f, 0.10f);
                noLoansText.rectTransform.anchorMax = new Vector2(0.95f, 0.90f);
                noLoansText.rectTransform.offsetMin = Vector2.zero;
                noLoansText.rectTransform.offsetMax = Vector2.zero;
                return;
            }

            DabLogger.Info(DabLogger.LogModule.LOAN, $"Building {_activeLoans.Count} loan rows");
            foreach (var loan in _activeLoans)
            {
                DabLogger.Info(DabLogger.LogModule.LOAN, $"Creating row for loan {loan.LoanId.Substring(0, 8)}");
                // Each loan gets one row from CreateLoanRow, in the order of _activeLoans.
                CreateLoanRow(loan, loanListContainer);
            }
        }

        [HideFromIl2Cpp]
        private List<BankSubAccount> GetEligiblePaymentAccounts()
        {
            var eligible = new List<BankSubAccount>();
            // A null account list gives an empty list, so callers only need to check Count.
            if (_subAccounts == null) return eligible;
            foreach (var acc in _subAccounts)
            {
                // Paper, game-funds and online game-balance accounts can never receive loan money
                // or pay loans. The remaining accounts keep their order from _subAccounts, which
                // the index-based selection depends on.
                if (IsPaperAccount(acc) || IsGameFundsAccount(acc) || IsOnlineGameBalanceAccount(acc))
                    continue;
                eligible.Add(acc);
            }
            return eligible;
        }

        [HideFromIl2Cpp]
        private void CycleLoanPaymentAccount(string loanId, int direction)
        {
            var eligible = GetEligiblePaymentAccounts();
            if (eligible.Count == 0) return;

            int currentIdx = 0;
            if (_loanPaymentAccountIndices.ContainsKey(loanId))
                currentIdx = _loanPaymentAccountIndices[loanId];

            // Adding the count before the modulo keeps the result in range when stepping
            // backwards. For example, index 0, direction -1 and 3 accounts gives 2. The stored
            // index is kept even when the loan has no registered label.
            currentIdx = (currentIdx + direction + eligible.Count) % eligible.Count;
            _loanPaymentAccountIndices[loanId] = currentIdx;

            if (_loanPaymentAccountTexts.ContainsKey(loanId) && _loanPaymentAccountTexts[loanId] != null)
            {
                var acc = eligible[currentIdx];
                _loanPaymentAccountTexts[loanId].text = $"{acc.FriendlyName}\n****{acc.Last4}  |  {GameBalances.FormatRich(acc.Balance)}";
            }
        }

        [HideFromIl2Cpp]
        private void CycleLoanDepositAccount(int direction)
        {
            var eligible = GetEligiblePaymentAccounts();
            if (eligible.Count == 0) return;

            // This uses the same wrap-around as for payment accounts. The chosen index is read
            // again in OnLoanRequestConfirm when the loan is paid out.
            _loanDepositAccountIndex = (_loanDepositAccountIndex + direction + eligible.Count) % eligible.Count;

            if (_loanDepositAccountText != null)
            {
                var acc = eligible[_loanDepositAccountIndex];
                _loanDepositAccountText.text = $"{acc.FriendlyName}\n****{acc.Last4}  |  {GameBalances.FormatRich(acc.Balance)}";
            }
        }
    }
}

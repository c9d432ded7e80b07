/*
 * Builds and drives the account detail modal of the bank UI, plus the withdraw, deposit,
 * savings-goal and paper-account actions it opens. ShowAccountDetails stores the chosen account in
 * _currentViewedAccount, renders its rich text and then calls UpdateAccountDetailButtons, which
 * reads that field back to decide which button rows are shown or enabled. Every action handler
 * starts from _currentViewedAccount, changes balances in the _subAccounts list, saves, rebuilds
 * the account list and then calls ShowAccountDetails again so the modal shows the new state.
 * Withdrawals and deposits pass through a confirm handler that parses the amount and may route
 * through PIN verification before the processing step runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;
using UnityEngine.UI;

namespace DradeNor
{
    /// <summary>
    /// Full-screen stateful banking UI for DradeNor mod.
    /// </summary>
    public partial class BankController : MonoBehaviour
    {
        // ====================================================================
        // ACCOUNT DETAIL MODAL
        // ====================================================================

        [HideFromIl2Cpp]
        private void ShowAccountDetails(BankSubAccount account)
        {
            // A null account leaves the modal and all current state untouched.
            if (account == null) return;

            // UpdateAccountDetailButtons, called at the end of this method, reads this field
            // rather than a parameter, so it has to be assigned before that call.
            _currentViewedAccount = account; // Store for deposit/withdraw operations

            // The three flags are exclusive and checked in order: paper wins, then Game Funds,
            // then Online Game Balance. An account that would match two checks gets only the first
            // flag.
            bool isPaper = IsPaperAccount(account);
            bool isGameFunds = !isPaper && IsGameFundsAccount(account);
            bool isOnlineGameBalance = !isPaper && !isGameFunds && IsOnlineGameBalanceAccount(account);

            // Update URL
            UpdateUrl(isPaper ? "/account/paper" : "/account/" + account.Last4);

            // Paper accounts show only a name, a practice label and the balance. Routing and
            // account numbers are left out, and the balance uses plain "N2" formatting, where real
            // accounts use GameBalances.FormatRich.
            if (isPaper)
            {
                _accountDetailText.text =
                    "<size=24><b>" + account.FriendlyName + "</b></size>\n" +
                    "<color=#75DE9A><b>Practice Account</b></color>\n\n" +
                    "<color=#A0A0A0>This account uses simulation money only.\n" +
                    "Perfect for learning trading with zero risk.\n" +
                    "No real-money withdrawals are possible.</color>\n\n" +
                    "<color=#B9BDC3>Paper Balance</color>\n" +
                    "<color=#75DE9A><size=30><b>$" + account.Balance.ToString("N2") + "</b></size></color>";
            }
            else
            {
                // Any type other than Investment or Savings is labelled Checking.
                string typeStr = account.Type == BankSubAccountType.Investment ? "Investment" : account.Type == BankSubAccountType.Savings ? "Savings" : "Checking";
                // Only one of the two restriction notes can appear, because isOnlineGameBalance is
                // already false whenever isGameFunds is true.
                string gameFundsInfo = isGameFunds ? "\n\n<color=#7FC8FF>Game Funds restrictions: Deposit, Settings, and Recurring are disabled.</color>" : isOnlineGameBalance ? "\n\n<color=#7FC8FF>Online Game Balance: This account receives winnings from website games.</color>" : "";
                string unlaunderedInfo = "";
                // The unlaundered block is added only for a strictly positive amount, so zero or
                // negative values add nothing.
                if (account.UnlaunderedBalance > 0f)
                {
                    unlaunderedInfo = "\n\n<color=#FFB347>Unlaundered Funds</color>\n" +
                        "<size=22><color=#FFB347><b>$" + account.UnlaunderedBalance.ToString("N2") + "</b></color></size>\n" +
                        "<color=#A0A0A0><size=12>Requires laundering before available for use</size></color>";
                }
                // The unlaundered and game-funds notes go after the available balance, in that
                // order.
                _accountDetailText.text =
                    "<size=24><b>" + account.FriendlyName + "</b></size>\n" +
                    "<color=#9FD3FF><b>" + typeStr + " Account</b></color>\n\n" +
                    "<color=#B9BDC3>Routing Number</color>\n" +
                    "<b>" + account.RoutingNumber + "</b>\n\n" +
                    "<color=#B9BDC3>Account Number</color>\n" +
                    "<b>" + account.AccountNumber + "</b>\n\n" +
                    "<color=#B9BDC3>Available Balance</color>\n" +
                    "<size=28>" + GameBalances.FormatRich(account.Balance) + "</size>" + unlaunderedInfo + gameFundsInfo;
            }

            // The open-account modal is hidden in case it was showing, so only the dim layer and
            // the detail modal stay visible.
            _modalDim.SetActive(true);
            _accountDetailModal.SetActive(true);
            _openAccountModal.SetActive(false);
            // The tab is reset before the buttons are updated, so each account view opens on the
            // details page.
            SwitchAccountDetailTab(0); // Reset to details tab
            UpdateAccountDetailButtons(isPaper);
        }

        /// <summary>
        /// Shows, hides, enables and disables the detail modal's buttons for the current account.
        /// Paper accounts get only the reset and add-funds buttons. Game Funds and Online Game
        /// Balance accounts lose deposit, settings, recurring and close.
        /// </summary>
        private void UpdateAccountDetailButtons(bool isPaper)
        {
            // Nothing can be done until the modal has been built.
            if (_accountDetailModal == null) return;
            
            // The flags are worked out again from _currentViewedAccount with the same precedence
            // as ShowAccountDetails, so both methods agree on the account kind.
            bool isGameFunds = !isPaper && IsGameFundsAccount(_currentViewedAccount);
            bool isOnlineGameBalance = !isPaper && !isGameFunds && IsOnlineGameBalanceAccount(_currentViewedAccount);
            bool restrictFunding = isGameFunds || isOnlineGameBalance;
            
            // Button rows - exact names
            Transform wdRow = FindChildRecursive(_accountDetailModal.transform, "ButtonRow_WithdrawDeposit");
            // Rows are looked up by GameObject name anywhere under the modal. A row that is not
            // found comes back null, and every use below checks for that.
            Transform hgRow = FindChildRecursive(_accountDetailModal.transform, "ButtonRow_HistoryGoal");
            Transform tsRow = FindChildRecursive(_accountDetailModal.transform, "ButtonRow_TransferSettings");
            Transform rsRow = FindChildRecursive(_accountDetailModal.transform, "ButtonRow_RecurringStatement");
            Transform closeRow = FindChildRecursive(_accountDetailModal.transform, "ButtonRow_CloseAccount");
            // These two buttons exist only after CreatePaperAccountButtons has run once, so on the
            // first non-paper view they are normally null.
            Transform resetBtn = FindChildRecursive(_accountDetailModal.transform, "ResetPaperBtn");
            Transform addBtn = FindChildRecursive(_accountDetailModal.transform, "AddPaperFundsBtn");
            
            // The paper branch hides all five standard rows and the withdrawal-limit info before
            // showing the paper-only buttons.
            if (isPaper)
            {
                if (wdRow != null) wdRow.gameObject.SetActive(false);
                if (hgRow != null) hgRow.gameObject.SetActive(false);
                if (tsRow != null) tsRow.gameObject.SetActive(false);
                if (rsRow != null) rsRow.gameObject.SetActive(false);
                if (closeRow != null) closeRow.gameObject.SetActive(false);
                HideGameFundsWithdrawalLimitInfo();
                
                // The paper buttons are created the first time a paper account is viewed, then
                // looked up again so the new transforms can be activated.
                if (resetBtn == null)
                {
                    CreatePaperAccountButtons();
                    resetBtn = FindChildRecursive(_accountDetailModal.transform, "ResetPaperBtn");
                    addBtn = FindChildRecursive(_accountDetailModal.transform, "AddPaperFundsBtn");
                }
                if (resetBtn != null) resetBtn.gameObject.SetActive(true);
                if (addBtn != null) addBtn.gameObject.SetActive(true);
                // These calls pass the GameObject names, while the real-account calls below pass
                // button labels. The code does not show which one SetAccountDetailButtonEnabled
                // matches against.
                SetAccountDetailButtonEnabled("ResetPaperBtn", true);
                SetAccountDetailButtonEnabled("AddPaperFundsBtn", true);
            }
            else
            {
                // Restore original buttons for real accounts
                if (wdRow != null) wdRow.gameObject.SetActive(true);
                // The close row is left out here and set at the end of the branch, because its
                // visibility depends on restrictFunding.
                if (hgRow != null) hgRow.gameObject.SetActive(true);
                if (tsRow != null) tsRow.gameObject.SetActive(true);
                if (rsRow != null) rsRow.gameObject.SetActive(true);
                // Hide paper-specific buttons
                if (resetBtn != null) resetBtn.gameObject.SetActive(false);
                // The paper buttons are hidden, not destroyed, so a later paper view reuses them.
                if (addBtn != null) addBtn.gameObject.SetActive(false);
                
                // Every button is enabled first. The restricted branch then turns off the three
                // funding buttons, so a restriction from an earlier account never carries over.
                SetAccountDetailButtonEnabled("TRANSFER", true);
                SetAccountDetailButtonEnabled("WITHDRAW", true);
                SetAccountDetailButtonEnabled("HISTORY", true);
                SetAccountDetailButtonEnabled("SET GOAL", true);
                SetAccountDetailButtonEnabled("STATEMENT", true);
                SetAccountDetailButtonEnabled("CLOSE ACCOUNT", true);

                // Both restricted kinds also show the withdrawal-limit info that ProcessWithdrawal
                // enforces.
                if (restrictFunding)
                {
                    // Game Funds / Online Game Balance: no DEPOSIT, SETTINGS, RECURRING
                    SetAccountDetailButtonEnabled("DEPOSIT", false);
                    SetAccountDetailButtonEnabled("SETTINGS", false);
                    SetAccountDetailButtonEnabled("RECURRING", false);
                    ShowGameFundsWithdrawalLimitInfo();
                }
                else
                {
                    // For ordinary accounts the three funding buttons are enabled again and the
                    // limit info is hidden.
                    SetAccountDetailButtonEnabled("DEPOSIT", true);
                    SetAccountDetailButtonEnabled("SETTINGS", true);
                    SetAccountDetailButtonEnabled("RECURRING", true);
                    HideGameFundsWithdrawalLimitInfo();
                }

                // Hide close/delete for Game Funds and Online Game Balance
                if (closeRow != null)
                    closeRow.gameObject.SetActive(!restrictFunding);
            }
        }

        /// <summary>
        /// Adds the reset and add-funds buttons next to each other. Each is created only if no
        /// child of that name exists yet, so calling this again does not duplicate them.
        /// </summary>
        private void CreatePaperAccountButtons()
        {
            // Without the modal there is no parent to build under.
            if (_accountDetailModal == null) return;
            // The buttons go on the second tab page when that page exists. Otherwise they go
            // straight onto the modal root.
            Transform addTo = _accountDetailTabPages != null && _accountDetailTabPages.Length > 1 && _accountDetailTabPages[1] != null 
                ? _accountDetailTabPages[1].transform 
                : _accountDetailModal.transform;
            
            if (FindChildRecursive(addTo, "ResetPaperBtn") == null)
            {
                // The anchors give each button a band from 5% to 17% of the parent's height, with
                // a 3% gap between them at the horizontal centre: 0.04 to 0.485, then 0.515 to
                // 0.96.
                CreateAccountDetailActionButton(addTo, "ResetPaperBtn", "RESET TO $10,000",
                    new Vector2(0.04f, 0.05f), new Vector2(0.485f, 0.17f), OnResetPaperBalance, false);
            }
            if (FindChildRecursive(addTo, "AddPaperFundsBtn") == null)
            {
                CreateAccountDetailActionButton(addTo, "AddPaperFundsBtn", "ADD $1,000",
                    new Vector2(0.515f, 0.05f), new Vector2(0.96f, 0.17f), OnAddPaperFunds, true);
            }
        }

        /// <summary>
        /// Resets the paper balance to 10,000 and clears paper crypto holdings. It then saves,
        /// rebuilds and shows the details again.
        /// </summary>
        private void OnResetPaperBalance()
        {
            // The paper account is fetched fresh, not taken from _currentViewedAccount, so this
            // works whichever account is being viewed.
            BankSubAccount paper = GetPaperAccount();
            if (paper == null) return;
            paper.Balance = 10000f;
            // Holdings are cleared together with the cash reset, so no paper positions outlive the
            // reset balance.
            CryptoAPI.ClearPaperHoldings();
            SaveUserBankAccounts();
            // The list is rebuilt before the details are redrawn, so both show the new balance.
            RebuildAccountsList();
            ShowAccountDetails(paper);
            DabLogger.Info(DabLogger.LogModule.CRYPTO, "Paper account reset to $10,000");
        }

        /// <summary>
        /// Adds up to 1,000 to the paper balance, never taking it above 10,000.
        /// </summary>
        private void OnAddPaperFunds()
        {
            BankSubAccount paper = GetPaperAccount();
            if (paper == null) return;
            // At or above the cap, nothing changes or is saved. Only a log line is written.
            if (paper.Balance >= 10000f)
            {
                DabLogger.Info(DabLogger.LogModule.CRYPTO, "Paper account already at max $10,000");
                return;
            }
            // The top-up is limited to what is left under the cap. At 9,400 the amount is
            // min(1000, 600) = 600 and the balance ends at 10,000. At 3,000 the full 1,000 is
            // added.
            float toAdd = Mathf.Min(1000f, 10000f - paper.Balance);
            paper.Balance += toAdd;
            SaveUserBankAccounts();
            RebuildAccountsList();
            ShowAccountDetails(paper);
            DabLogger.Info(DabLogger.LogModule.CRYPTO, "Added $" + toAdd.ToString("N2") + " to paper account. Balance: $" + paper.Balance.ToString("N2"));
        }

        // ====================================================================
        // SET GOAL MODAL
        // ====================================================================

        private void OnSetGoalClicked()
        {
            // Opens the goal editor for the viewed account, filled with its current goal, if any.
            if (_currentViewedAccount == null) return;

            // The account being edited is kept in its own field, so it stays fixed even if
            // _currentViewedAccount changes while the goal modal is open.
            _goalEditingAccount = _currentViewedAccount;
            _goalError.text = "";
            if (_currentViewedAccount.HasSavingsGoal)
            {
                _goalNameInput.text = _currentViewedAccount.GoalName ?? "";
                // The "0" format rounds to a whole number, so a goal of 1234.56 is shown as
                // "1235".
                _goalAmountInput.text = _currentViewedAccount.SavingsGoal.ToString("0");
            }
            else
            {
                _goalNameInput.text = "";
                _goalAmountInput.text = "";
            }

            // The detail modal is hidden while the goal modal is open.
            _accountDetailModal.SetActive(false);
            _goalModal.SetActive(true);
        }

        /// <summary>
        /// Clears every goal field on the account, saves both the bank data and the game, and
        /// redraws the details.
        /// </summary>
        private void OnRemoveGoalClicked()
        {
            if (_currentViewedAccount == null) return;

            // Remove the savings goal from the account
            BankSubAccount account = _subAccounts.Find(sub => sub.AccountNumber == _currentViewedAccount.AccountNumber);
            // If no entry matches the account number, the fields of the viewed object are cleared
            // directly instead.
            if (account != null)
            {
                account.HasSavingsGoal = false;
                account.SavingsGoal = 0f;
                account.GoalName = "";
                account.GoalDeadline = "";
                _currentViewedAccount = account;
            }
            else
            {
                _currentViewedAccount.HasSavingsGoal = false;
                _currentViewedAccount.SavingsGoal = 0f;
                _currentViewedAccount.GoalName = "";
                _currentViewedAccount.GoalDeadline = "";
            }

            SaveUserBankAccounts();
            // The game save is forced right away, as well as the bank data save.
            ForceGameSave();
            RebuildAccountsList();
            // The details are redrawn, so the goal no longer appears.
            ShowAccountDetails(_currentViewedAccount);
            DabLogger.Info(DabLogger.LogModule.BANK, "Savings goal removed");
        }

        // ====================================================================
        // WITHDRAW CONFIRM LOGIC
        // ====================================================================

        private void OnWithdrawClicked()
        {
            // Opens the withdraw modal with an empty amount, no error and Cash selected, so
            // nothing from an earlier attempt is shown.
            if (_currentViewedAccount == null) return;

            _withdrawError.text = "";
            _withdrawAmountInput.text = "";
            _withdrawToCash.isOn = true;  // Default to Cash
            _accountDetailModal.SetActive(false);
            _withdrawModal.SetActive(true);
        }

        private void OnDepositClicked()
        {
            // Works like the withdraw opener, for the deposit modal, with Cash as the default
            // source.
            if (_currentViewedAccount == null) return;

            _depositError.text = "";
            _depositAmountInput.text = "";
            _depositFromCash.isOn = true;  // Default to Cash
            _accountDetailModal.SetActive(false);
            _depositModal.SetActive(true);
        }

        // ====================================================================
        // WITHDRAW MODAL - SEGMENTED CONTROL
        // ====================================================================

        private void BuildWithdrawModal(Transform parent)
        {
            // Builds the withdraw modal once. The modal covers 28%–72% of the parent's width and
            // 22%–78% of its height, and starts hidden.
            _withdrawModal = CreateBox(parent, new Vector2(0.28f, 0.22f), new Vector2(0.72f, 0.78f));
            _withdrawModal.name = "WithdrawModal";
            ApplyModernModalShell(_withdrawModal);

            // The title is pinned to the top edge, 40 units tall and 10 below the top. The error
            // line sits under it at 52 down and 26 tall, so the two do not overlap.
            var title = CreateText(_withdrawModal.transform, "WITHDRAW FUNDS", 20, FontStyle.Bold, TextAnchor.UpperCenter, new Color(1f, 0.72f, 0.36f));
            title.rectTransform.anchorMin = new Vector2(0f, 1f);
            title.rectTransform.anchorMax = new Vector2(1f, 1f);
            title.rectTransform.pivot = new Vector2(0.5f, 1f);
            title.rectTransform.sizeDelta = new Vector2(0f, 40f);
            title.rectTransform.anchoredPosition = new Vector2(0f, -10f);

            _withdrawError = CreateText(_withdrawModal.transform, "", 14, FontStyle.Bold, TextAnchor.UpperCenter, new Color(1f, 0.35f, 0.35f));
            _withdrawError.rectTransform.anchorMin = new Vector2(0f, 1f);
            _withdrawError.rectTransform.anchorMax = new Vector2(1f, 1f);
            _withdrawError.rectTransform.pivot = new Vector2(0.5f, 1f);
            _withdrawError.rectTransform.sizeDelta = new Vector2(0f, 26f);
            _withdrawError.rectTransform.anchoredPosition = new Vector2(0f, -52f);

            _withdrawAmountInput = CreateModalInputCard(_withdrawModal.transform, "WITHDRAWAL AMOUNT", "e.g. 500",
                new Vector2(0.10f, 0.58f), new Vector2(0.90f, 0.78f));
            // The decimal content type limits typing to numeric input. OnWithdrawConfirm still
            // parses the text and checks it.
            _withdrawAmountInput.contentType = UnityEngine.UI.InputField.ContentType.DecimalNumber;
            ForceInputFieldVisualState(_withdrawAmountInput);

            // This empty full-size object only holds the ToggleGroup, which makes CASH and CARD
            // mutually exclusive.
            var golDest = new GameObject("DestToggleGroup");
            golDest.transform.SetParent(_withdrawModal.transform, false);
            var rectDest = golDest.AddComponent<RectTransform>();
            rectDest.anchorMin = Vector2.zero; rectDest.anchorMax = Vector2.one;
            rectDest.offsetMin = Vector2.zero; rectDest.offsetMax = Vector2.zero;
            var dTg = golDest.AddComponent<ToggleGroup>();
            var lbl = CreateText(_withdrawModal.transform, "WITHDRAW TO", 14, FontStyle.Bold, TextAnchor.LowerCenter, BankTheme.TextSecondary);
            lbl.rectTransform.anchorMin = new Vector2(0.10f, 0.46f);
            lbl.rectTransform.anchorMax = new Vector2(0.90f, 0.54f);
            lbl.rectTransform.offsetMin = Vector2.zero;
            lbl.rectTransform.offsetMax = Vector2.zero;
            _withdrawToCash = CreateTabToggle(_withdrawModal.transform, "CASH", new Vector2(0.10f, 0.32f), new Vector2(0.48f, 0.44f), dTg);
            _withdrawToCard = CreateTabToggle(_withdrawModal.transform, "CARD", new Vector2(0.52f, 0.32f), new Vector2(0.90f, 0.44f), dTg);
            // Cash starts selected. OnWithdrawClicked selects it again on every open.
            _withdrawToCash.isOn = true;

            // Cancel and the ✕ button do the same thing: hide this modal and show the detail modal
            // again, leaving the typed amount unprocessed.
            UiBuilders.CreateButtonSplit(_withdrawModal.transform, "CONFIRM", "CANCEL", -180f, 220f, 50f,
                OnWithdrawConfirm,
                () => { _withdrawModal.SetActive(false); _accountDetailModal.SetActive(true); },
                _font);
            StyleButtonInRoot(_withdrawModal, "CONFIRM", primary: true, full: false, dialogHeight: true);
            StyleButtonInRoot(_withdrawModal, "CANCEL", primary: false, full: false, dialogHeight: true);

            var closeX = UiBuilders.CreateButtonTopRight(_withdrawModal.transform, "✕", 38f, 38f, new Vector2(-8f, -8f), () =>
            {
                _withdrawModal.SetActive(false);
                if (_accountDetailModal != null) _accountDetailModal.SetActive(true);
            }, _font);
            var cImg = closeX.GetComponent<UnityEngine.UI.Image>();
            if (cImg != null) cImg.color = new Color(0.8f, 0.2f, 0.2f);

            _withdrawModal.SetActive(false);
        }

        /// <summary>
        /// Reads and checks the amount. Amounts above the user's 2FA threshold require a PIN first,
        /// and the rest go straight to ProcessWithdrawal.
        /// </summary>
        private void OnWithdrawConfirm()
        {
            if (_currentViewedAccount == null) return;
            _withdrawError.text = "";

            // Input is parsed with the invariant culture first and the current culture second. If
            // both fail, amount stays 0 and is rejected by the check below. The invariant pass
            // takes no thousands separators, so "1,500.50" or "1,5" is left to the current locale.
            string raw = (_withdrawAmountInput?.text ?? "").Trim();
            float amount;
            if (!float.TryParse(raw, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out amount))
            {
                float.TryParse(raw, out amount);
            }
            // The NaN check is needed because TryParse with NumberStyles.Any accepts the text
            // "NaN", and a NaN amount fails the <= 0 test, so it would otherwise get through.
            if (amount <= 0f || float.IsNaN(amount)) { _withdrawError.text = "Enter a valid amount."; return; }

            // Check 2FA
            BankAccountData acct = LoadAccount(GetAccountPath(_currentUser));
            // The threshold comparison is strict. With a threshold of 1,000, a withdrawal of
            // exactly 1,000 skips verification and 1,000.01 needs it.
            if (acct != null && acct.TwoFactorEnabled && amount > acct.TwoFactorThreshold)
            {
                // Hide withdraw modal, show verification
                _withdrawModal.SetActive(false);
                // The lambda keeps the parsed amount. It shows the withdraw modal again before
                // processing, so any error text ends up in a visible modal, and a successful
                // withdrawal hides it again.
                ShowPinVerification(() =>
                {
                    // Re-show withdraw modal and process
                    _withdrawModal.SetActive(true);
                    ProcessWithdrawal(amount);
                });
                return;
            }

            ProcessWithdrawal(amount);
        }

        /// <summary>
        /// Runs a checked withdrawal: rate limit for game accounts, then balance and overdraft,
        /// then the move of funds, logging, saves, refreshes and notifications.
        /// </summary>
        private void ProcessWithdrawal(float amount)
        {
            if (_currentViewedAccount == null)
            {
                return;
            }

            // The account is looked up again by number in _subAccounts, so the persisted list
            // entry is the one changed.
            BankSubAccount account = _subAccounts.Find(sub => sub.AccountNumber == _currentViewedAccount.AccountNumber);
            if (account == null)
            {
                _withdrawError.text = "Account not found.";
                DabLogger.Minor(DabLogger.LogModule.TRANS, "Withdrawal failed - account not found in memory");
                return;
            }

            // For Game Funds and Online Game Balance accounts, the rate limit is checked before
            // the balance.
            if (IsGameFundsAccount(account) || IsOnlineGameBalanceAccount(account))
            {
                // Gambling accounts: rate-limited withdrawals based on credit score
                float remainingAllowance = GetRemainingWithdrawalAllowance();
                float timeUntilReset = GetTimeUntilWithdrawalReset();
                // An amount equal to the remaining allowance is allowed. Only going above it is
                // rejected.
                if (amount > remainingAllowance)
                {
                    if (timeUntilReset > 0)
                    {
                        // The code treats timeUntilReset as fractional minutes. For 3.5, mins is 3
                        // and secs is floor(0.5 × 60) = 30, shown as "3:30".
                        int mins = Mathf.FloorToInt(timeUntilReset);
                        int secs = Mathf.FloorToInt((timeUntilReset - mins) * 60);
                        _withdrawError.text = $"Limit reached! Can withdraw ${remainingAllowance:N0} more.\nResets in {mins}:{secs:D2}";
                    }
                    else
                    {
                        // With no reset time left, the message shows the full per-window limit and
                        // the current credit score.
                        _withdrawError.text = $"Max ${GetGameFundsWithdrawalLimit():N0} per 10 min (Credit: {GetCurrentCreditScore()})";
                    }
                    DabLogger.Minor(DabLogger.LogModule.TRANS, "Withdrawal failed - rate limit", $"Requested=${amount:N2}, Remaining=${remainingAllowance:N2}");
                    return;
                }
            }

            // If the balance is short, the shortfall may be covered from a linked savings account.
            // Without that, the withdrawal is refused.
            if (account.Balance < amount)
            {
                // Check for overdraft protection
                if (account.OverdraftProtectionEnabled && !string.IsNullOrEmpty(account.LinkedSavingsAccountNumber))
                {
                    // Find linked savings account
                    BankSubAccount savings = null;
                    // The linked savings account is matched by account number within the loaded
                    // sub-accounts.
                    foreach (var acct in _subAccounts)
                    {
                        if (acct.AccountNumber == account.LinkedSavingsAccountNumber)
                        {
                            savings = acct;
                            break;
                        }
                    }

                    if (savings != null)
                    {
                        // Example: balance 300, withdrawal 500. The shortfall is 200 and the fee
                        // is 100, so savings must hold at least 300. Savings drops by 300 and
                        // checking rises to 500, which the withdrawal below then brings to 0.
                        float overdraftNeeded = amount - account.Balance;
                        float overdraftFee = 100f; // $100 fee for using overdraft protection
                        float totalNeeded = overdraftNeeded + overdraftFee;

                        // The savings balance must cover the shortfall plus the fee. Anything less
                        // refuses the whole withdrawal, with no partial transfer.
                        if (savings.Balance >= totalNeeded)
                        {
                            // Transfer from savings to cover the shortfall + fee
                            savings.Balance -= totalNeeded;
                            account.Balance += overdraftNeeded;

                            // Charge overdraft fee (deducted from savings)
                            TransactionStorage.LogTransaction(
                                Main.AccountsPath,
                                _currentUser,
                                account.AccountNumber,
                                "OverdraftFee",
                                -overdraftFee,
                                account.Balance, // Only transferred $overdraftNeeded, so fee doesn't come from checking
                                $"Overdraft protection fee (transferred ${overdraftNeeded:F2} from ****{savings.AccountNumber.Substring(savings.AccountNumber.Length - 4)})"
                            );

                            // The savings transfer is saved and the game save is forced here,
                            // before the withdrawal itself goes ahead.
                            SaveUserBankAccounts();
                            ForceGameSave();
                            _withdrawError.text = $"<color=orange>Overdraft protection used. ${overdraftFee:F2} fee charged.</color>";
                        }
                        else
                        {
                            _withdrawError.text = "Insufficient funds in account and linked savings.";
                            return;
                        }
                    }
                    else
                    {
                        _withdrawError.text = "Insufficient account balance.";
                        return;
                    }
                }
                else
                {
                    _withdrawError.text = "Insufficient account balance.";
                    return;
                }
            }

            // Card is used whenever the Cash toggle is missing or off.
            FundingSource dest = _withdrawToCash != null && _withdrawToCash.isOn ? FundingSource.Cash : FundingSource.Card;

            // Deduct from account first, then add to destination.
            account.Balance -= amount;

            // The balance is taken from the account before the destination is credited. If the
            // credit fails, the amount is added back, so the account is not left short.
            bool gameBalanceOk = GameBalances.TryDeposit(amount, dest, "Bank Withdrawal");
            if (!gameBalanceOk)
            {
                account.Balance += amount;
                _withdrawError.text = "Failed to withdraw funds.";
                return;
            }

            // Update modal to reflect new balance
            _currentViewedAccount = account;

            // The log records the amount as negative and the balance after the withdrawal.
            TransactionStorage.LogTransaction(
                Main.AccountsPath,
                _currentUser,
                account.AccountNumber,
                "Withdrawal",
                -amount,
                account.Balance,
                "Withdrawn to " + (dest == FundingSource.Cash ? "Cash" : "Card")
            );

            // Track withdrawal for Game Funds rate limiting
            if (IsGameFundsAccount(account) || IsOnlineGameBalanceAccount(account))
            {
                // Reset counter if more than 10 minutes passed since last withdrawal
                if ((DateTime.Now - _lastGameFundsWithdrawal).TotalMinutes >= 10)
                {
                    _withdrawnThisPeriod = 0f;
                }
                _withdrawnThisPeriod += amount;
                _lastGameFundsWithdrawal = DateTime.Now;
                // The counter and its timestamp are saved, so they last beyond this session.
                SaveGameFundsWithdrawalState();
            }

            SaveUserBankAccounts();
            RebuildAccountsList();
            RefreshDashboardHeader();
            // The refresh timer is zeroed before the balance box is redrawn.
            _balanceRefreshTimer = 0f;
            RefreshBalanceBox();

            // Refresh HUD immediately since we have fresh data in memory
            BankBalanceHUD.ForceRefresh();

            // Card withdrawals save after a short delay
            if (dest == FundingSource.Card)
            {
                // Card withdrawals delay the game save by half a second. Cash withdrawals save
                // right away.
                ForceGameSaveDelayed(0.5f);
            }
            else
            {
                ForceGameSave();
            }

            // When the account has no friendly name, a label is built from its type, with Checking
            // as the fallback.
            var accountName = account.FriendlyName ?? 
                (account.Type == BankSubAccountType.Savings ? "Savings" : 
                 account.Type == BankSubAccountType.Investment ? "Investment" : "Checking");

            BankContact.NotifyWithdrawal(amount, account.Balance, accountName);

            // A low-balance notice goes out whenever the balance after the withdrawal is below
            // 100, for example the 0 left in the overdraft example above.
            if (account.Balance < 100f)
            {
                BankContact.NotifyLowBalance(account.Balance, accountName);
            }

            DabLogger.BankWithdrawal(account.AccountNumber, amount, account.Balance, dest.ToString());
            // The details are redrawn and the withdraw modal is closed only after a successful
            // withdrawal. Each early return leaves the modal open with its error text.
            ShowAccountDetails(account);
            _withdrawModal.SetActive(false);
        }

        // ====================================================================
        // DEPOSIT MODAL - SEGMENTED CONTROL
        // ====================================================================

        private void BuildDepositModal(Transform parent)
        {
            // Builds the deposit modal with the same layout as the withdraw modal, with the
            // toggles choosing where the money comes from. It starts hidden.
            _depositModal = CreateBox(parent, new Vector2(0.28f, 0.22f), new Vector2(0.72f, 0.78f));
            _depositModal.name = "DepositModal";
            ApplyModernModalShell(_depositModal);

            var title = CreateText(_depositModal.transform, "DEPOSIT FUNDS", 20, FontStyle.Bold, TextAnchor.UpperCenter, new Color(1f, 0.72f, 0.36f));
            title.rectTransform.anchorMin = new Vector2(0f, 1f);
            title.rectTransform.anchorMax = new Vector2(1f, 1f);
            title.rectTransform.pivot = new Vector2(0.5f, 1f);
            title.rectTransform.sizeDelta = new Vector2(0f, 40f);
            title.rectTransform.anchoredPosition = new Vector2(0f, -10f);

            _depositError = CreateText(_depositModal.transform, "", 14, FontStyle.Bold, TextAnchor.UpperCenter, new Color(1f, 0.35f, 0.35f));
            _depositError.rectTransform.anchorMin = new Vector2(0f, 1f);
            _depositError.rectTransform.anchorMax = new Vector2(1f, 1f);
            _depositError.rectTransform.pivot = new Vector2(0.5f, 1f);
            _depositError.rectTransform.sizeDelta = new Vector2(0f, 26f);
            _depositError.rectTransform.anchoredPosition = new Vector2(0f, -52f);

            _depositAmountInput = CreateModalInputCard(_depositModal.transform, "DEPOSIT AMOUNT", "e.g. 1000",
                new Vector2(0.10f, 0.58f), new Vector2(0.90f, 0.78f));
            _depositAmountInput.contentType = UnityEngine.UI.InputField.ContentType.DecimalNumber;
            ForceInputFieldVisualState(_depositAmountInput);

            // The ToggleGroup holder stretches over the whole modal and makes the CASH and CARD
            // source toggles exclusive.
            var golSrc = new GameObject("SourceToggleGroup");
            golSrc.transform.SetParent(_depositModal.transform, false);
            var rectSrc = golSrc.AddComponent<RectTransform>();
            rectSrc.anchorMin = Vector2.zero; rectSrc.anchorMax = Vector2.one;
            rectSrc.offsetMin = Vector2.zero; rectSrc.offsetMax = Vector2.zero;
            var sTg = golSrc.AddComponent<ToggleGroup>();
            var lbl = CreateText(_depositModal.transform, "DEPOSIT FROM", 14, FontStyle.Bold, TextAnchor.LowerCenter, BankTheme.TextSecondary);
            lbl.rectTransform.anchorMin = new Vector2(0.10f, 0.46f);
            lbl.rectTransform.anchorMax = new Vector2(0.90f, 0.54f);
            lbl.rectTransform.offsetMin = Vector2.zero;
            lbl.rectTransform.offsetMax = Vector2.zero;
            _depositFromCash = CreateTabToggle(_depositModal.transform, "CASH", new Vector2(0.10f, 0.32f), new Vector2(0.48f, 0.44f), sTg);
            _depositFromCard = CreateTabToggle(_depositModal.transform, "CARD", new Vector2(0.52f, 0.32f), new Vector2(0.90f, 0.44f), sTg);
            _depositFromCash.isOn = true;

            // Cancel returns to the detail modal without a deposit, the same as the ✕ button
            // below.
            UiBuilders.CreateButtonSplit(_depositModal.transform, "CONFIRM", "CANCEL", -180f, 220f, 50f,
                OnDepositConfirm, () => { _depositModal.SetActive(false); _accountDetailModal.SetActive(true); }, _font);
            StyleButtonInRoot(_depositModal, "CONFIRM", primary: true, full: false, dialogHeight: true);
            StyleButtonInRoot(_depositModal, "CANCEL", primary: false, full: false, dialogHeight: true);

            var closeX = UiBuilders.CreateButtonTopRight(_depositModal.transform, "✕", 38f, 38f, new Vector2(-8f, -8f), () =>
            {
                _depositModal.SetActive(false);
                if (_accountDetailModal != null) _accountDetailModal.SetActive(true);
            }, _font);
            var cImg = closeX.GetComponent<UnityEngine.UI.Image>();
            if (cImg != null) cImg.color = new Color(0.8f, 0.2f, 0.2f);

            _depositModal.SetActive(false);
        }

        /// <summary>
        /// Checks the amount in the same way as the withdraw confirm. It rejects zero, negative and
        /// NaN values, asks for a PIN above the 2FA threshold, and then hands the amount to
        /// ProcessDeposit.
        /// </summary>
        private void OnDepositConfirm()
        {
            if (_currentViewedAccount == null) return;
            _depositError.text = "";

            // The same two-pass parse is used as for withdrawals, so "1,500.50" fails the
            // invariant pass and is left to the current culture.
            string raw = (_depositAmountInput?.text ?? "").Trim();
            float amount;
            if (!float.TryParse(raw, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out amount))
            {
                float.TryParse(raw, out amount);
            }
            if (amount <= 0f || float.IsNaN(amount)) { _depositError.text = "Enter a valid amount."; return; }

            // Check 2FA
            BankAccountData acct = LoadAccount(GetAccountPath(_currentUser));
            // Deposits use the same strict threshold as withdrawals, so an amount equal to the
            // threshold needs no PIN.
            if (acct != null && acct.TwoFactorEnabled && amount > acct.TwoFactorThreshold)
            {
                _depositModal.SetActive(false);
                // The callback shows the deposit modal again before processing, so any error from
                // ProcessDeposit is visible.
                ShowPinVerification(() =>
                {
                    _depositModal.SetActive(true);
                    ProcessDeposit(amount);
                });
                return;
            }

            ProcessDeposit(amount);
        }
    }
}

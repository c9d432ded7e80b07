/*
 * Moves in-game money into a player's bank sub-accounts and between them, and builds the transfer
 * dialog. ProcessDeposit charges the game's cash or card balance through GameBalances.TrySpend,
 * then credits either the account's Balance or, for cash while laundering is enforced, its
 * UnlaunderedBalance. For transfers, OnTransferClicked seeds the from and to indices, the arrow
 * buttons cycle them, and OnTransferConfirm validates the choice and parses the amount, optionally
 * going through PIN verification before ProcessTransfer moves the money. Completed deposits and
 * transfers change entries in _subAccounts, log transactions, save the accounts and the game,
 * refresh the UI and send contact notifications, with CheckGoalProgress turning balance rises into
 * goal messages. _currentViewedAccount, _subAccounts and the two transfer indices are shared by
 * these methods.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Il2CppInterop.Runtime.Attributes;
using Vector2 = UnityEngine.Vector2;
using Color = UnityEngine.Color;
using Image = UnityEngine.UI.Image;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        /// <summary>
        /// Credits amount to the sub-account currently being viewed, taking the money from the
        /// game's cash or card balance first. The amount is used exactly as passed in.
        /// </summary>
        private void ProcessDeposit(float amount)
        {
            // With no viewed account there is nothing to credit, so it returns silently and leaves
            // the deposit modal and its error text unchanged.
            if (_currentViewedAccount == null) return;

            // Cash is picked only when the cash toggle exists and is on. If the toggle is missing,
            // the source falls back to Card.
            FundingSource source = (_depositFromCash != null && _depositFromCash.isOn) ? FundingSource.Cash : FundingSource.Card;

            // Finds the live entry in _subAccounts by account number and credits that, not the
            // viewed reference, so the change lands on the list that SaveUserBankAccounts
            // persists. The viewed reference is then pointed at it.
            var acc = _subAccounts.Find(a => a.AccountNumber == _currentViewedAccount.AccountNumber);
            if (acc == null)
            {
                // The message appears in the deposit modal, which stays open.
                _depositError.text = "Account not found.";
                DabLogger.Minor(DabLogger.LogModule.TRANS, "Deposit failed - account not found in memory", null);
                return;
            }

            // LAUNDERING ENFORCEMENT - Cash deposits must be marked as unlaundered first
            if (source == FundingSource.Cash && DealerSettingsUI.IsLaunderingEnforced)
            {
                // Game cash is spent before any account field changes, so a refused spend leaves
                // the bank untouched.
                if (!GameBalances.TrySpend(amount, FundingSource.Cash, "Bank Deposit (Unlaundered)"))
                {
                    _depositError.text = "Insufficient cash.";
                    return;
                }

                // Only UnlaunderedBalance rises here. Balance is unchanged, so the figure logged
                // and sent in the notification below is the old Balance.
                acc.UnlaunderedBalance += amount;
                _currentViewedAccount = acc;

                // The balance argument is acc.Balance, which this branch did not change. With
                // Balance 200 and a 50 deposit, the record shows amount 50 and balance 200.
                TransactionStorage.LogTransaction(Main.AccountsPath, _currentUser, acc.AccountNumber,
                    "Unlaundered Deposit", amount, acc.Balance, "Cash deposit (pending laundering)",
                    "", "", "", "", 0, "");

                // Persist first, then rebuild the list and header. A zeroed refresh timer makes
                // the balance box update on its next tick. The game is saved at once because cash
                // has already left it.
                SaveUserBankAccounts();
                RebuildAccountsList();
                RefreshDashboardHeader();
                _balanceRefreshTimer = 0f;
                RefreshBalanceBox();
                BankBalanceHUD.ForceRefresh();
                ForceGameSave();

                // FriendlyName wins when set. Otherwise the label follows the type, and any type
                // other than Savings or Investment is called Checking.
                string accName = acc.FriendlyName ?? (acc.Type == BankSubAccountType.Savings ? "Savings" : (acc.Type == BankSubAccountType.Investment ? "Investment" : "Checking"));
                BankContact.NotifyDeposit(amount, acc.Balance, accName + " (Unlaundered)");
                DabLogger.BankDeposit(acc.AccountNumber, amount, acc.Balance, "Cash-Unlaundered");

                // Shows the updated account details, then closes the deposit modal.
                ShowAccountDetails(acc);
                _depositModal.SetActive(false);
                return;
            }

            // Normal path: the chosen source pays, and a refusal stops before the account changes.
            if (!GameBalances.TrySpend(amount, source, "Bank Deposit"))
            {
                // The error names the source that was short, for example "Insufficient funds in
                // card.".
                _depositError.text = "Insufficient funds in " + (source == FundingSource.Cash ? "cash" : "card") + ".";
                DabLogger.Minor(DabLogger.LogModule.TRANS, "Deposit failed - insufficient game funds", $"Source={source}, Amount=${amount:N2}");
                return;
            }

            // Balance rises only after the spend succeeded, so a failure leaves both the game
            // balance and the bank unchanged.
            acc.Balance += amount;
            _currentViewedAccount = acc;

            TransactionStorage.LogTransaction(Main.AccountsPath, _currentUser, acc.AccountNumber,
                "Deposit", amount, acc.Balance, "Deposited from " + (source == FundingSource.Cash ? "Cash" : "Card"),
                "", "", "", "", 0, "");

            SaveUserBankAccounts();
            RebuildAccountsList();
            RefreshDashboardHeader();

            // Zeroing the timer forces the periodic balance refresh to run again right away, next
            // to the direct refresh calls.
            _balanceRefreshTimer = 0f;
            RefreshBalanceBox();
            BankBalanceHUD.ForceRefresh();

            // Card deposits save after a 0.5 second delay, while cash deposits save immediately.
            if (source == FundingSource.Card)
            {
                ForceGameSaveDelayed(0.5f);
            }
            else
            {
                ForceGameSave();
            }

            string accName2 = acc.FriendlyName ?? (acc.Type == BankSubAccountType.Savings ? "Savings" : (acc.Type == BankSubAccountType.Investment ? "Investment" : "Checking"));
            
            // The goal message is used only for a positive goal, which also keeps the division
            // below away from zero. A balance of 750 against a goal of 1000 gives 75. The value
            // can exceed 100.
            if (acc.HasSavingsGoal && acc.SavingsGoal > 0f)
            {
                float pct = (acc.Balance / acc.SavingsGoal) * 100f;
                BankContact.NotifyDepositWithGoal(amount, acc.Balance, accName2, acc.GoalName ?? "Savings Goal", pct, acc.SavingsGoal);
            }
            else
            {
                BankContact.NotifyDeposit(amount, acc.Balance, accName2);
            }

            // acc.Balance - amount rebuilds the pre-deposit balance: 900 after depositing 150
            // gives an old value of 750. The unlaundered branch never reaches this check.
            CheckGoalProgress(acc, acc.Balance - amount, acc.Balance);
            // The source enum's ToString gives the label, "Cash" or "Card".
            DabLogger.BankDeposit(acc.AccountNumber, amount, acc.Balance, source.ToString());

            ShowAccountDetails(acc);
            _depositModal.SetActive(false);
        }

        /// <summary>
        /// Builds the transfer modal once and leaves it hidden. The layout uses anchor fractions of
        /// the modal, in stacked bands: title at the top, subtitle 0.82 to 0.86, error 0.76 to
        /// 0.81, from card 0.54 to 0.72, to card 0.34 to 0.52, and amount 0.16 to 0.32.
        /// </summary>
        private void BuildTransferModal(Transform parent)
        {
            _transferModal = CreateBox(parent, new Vector2(0.24f, 0.18f), new Vector2(0.76f, 0.82f));
            _transferModal.name = "TransferModal";
            ApplyModernModalShell(_transferModal);

            // The title is pinned to the top edge, 44 units tall and 8 units down.
            var tt = CreateText(_transferModal.transform, "TRANSFER FUNDS", 20, FontStyle.Bold, TextAnchor.UpperCenter,
                new Color(1f, 0.72f, 0.36f));
            tt.rectTransform.anchorMin = new Vector2(0, 1); tt.rectTransform.anchorMax = new Vector2(1, 1);
            tt.rectTransform.pivot = new Vector2(0.5f, 1);
            tt.rectTransform.sizeDelta = new Vector2(0, 44); tt.rectTransform.anchoredPosition = new Vector2(0, -8);

            var subtitle = CreateText(_transferModal.transform, "Move funds between your accounts instantly.", 11, FontStyle.Italic,
                TextAnchor.UpperCenter, BankTheme.TextDim);
            subtitle.rectTransform.anchorMin = new Vector2(0.08f, 0.82f);
            subtitle.rectTransform.anchorMax = new Vector2(0.92f, 0.86f);
            subtitle.rectTransform.offsetMin = Vector2.zero;
            subtitle.rectTransform.offsetMax = Vector2.zero;

            _transferError = CreateText(_transferModal.transform, "", 13, FontStyle.Bold,
                TextAnchor.UpperCenter, new Color(1f, 0.35f, 0.35f));
            _transferError.rectTransform.anchorMin = new Vector2(0.08f, 0.76f); _transferError.rectTransform.anchorMax = new Vector2(0.92f, 0.81f);
            _transferError.rectTransform.offsetMin = Vector2.zero; _transferError.rectTransform.offsetMax = Vector2.zero;
            // Rich text is enabled, so error strings containing markup are rendered as markup
            // rather than shown literally.
            _transferError.supportRichText = true;

            // The from and to cards get the same background and a one-unit outline, colored by
            // whether the theme is dark.
            var fromCard = CreateBox(_transferModal.transform, new Vector2(0.08f, 0.54f), new Vector2(0.92f, 0.72f));
            fromCard.name = "TransferFromCard";
            var fromImg = fromCard.GetComponent<Image>();
            if (fromImg != null) fromImg.color = BankTheme.CardBg;
            var fromOutline = fromCard.AddComponent<Outline>();
            fromOutline.effectColor = BankTheme.IsDark ? new Color(0.34f, 0.34f, 0.4f, 1f) : new Color(0.72f, 0.72f, 0.78f, 1f);
            fromOutline.effectDistance = new Vector2(1f, -1f);

            var toCardBox = CreateBox(_transferModal.transform, new Vector2(0.08f, 0.34f), new Vector2(0.92f, 0.52f));
            toCardBox.name = "TransferToCard";
            var toImg2 = toCardBox.GetComponent<Image>();
            if (toImg2 != null) toImg2.color = BankTheme.CardBg;
            var toOutline = toCardBox.AddComponent<Outline>();
            toOutline.effectColor = BankTheme.IsDark ? new Color(0.34f, 0.34f, 0.4f, 1f) : new Color(0.72f, 0.72f, 0.78f, 1f);
            toOutline.effectDistance = new Vector2(1f, -1f);

            var fromLbl = CreateText(fromCard.transform, "FROM ACCOUNT", 14, FontStyle.Bold, TextAnchor.UpperLeft, BankTheme.TextSecondary);
            fromLbl.rectTransform.anchorMin = new Vector2(0.04f, 0.72f); fromLbl.rectTransform.anchorMax = new Vector2(0.96f, 0.95f);
            fromLbl.rectTransform.offsetMin = Vector2.zero; fromLbl.rectTransform.offsetMax = Vector2.zero;

            // "Account 1" is a placeholder. UpdateTransferFromDisplay replaces it with the name
            // and last four digits when the modal opens.
            _transferFromText = CreateText(fromCard.transform, "Account 1", 14, FontStyle.Normal, TextAnchor.MiddleCenter,
                new Color(1f, 0.72f, 0.36f));
            _transferFromText.rectTransform.anchorMin = new Vector2(0.18f, 0.18f); _transferFromText.rectTransform.anchorMax = new Vector2(0.82f, 0.60f);
            _transferFromText.rectTransform.offsetMin = Vector2.zero; _transferFromText.rectTransform.offsetMax = Vector2.zero;

            // The arrow buttons are built by hand. Their GameObject names FromLeft, FromRight,
            // ToLeft and ToRight are the keys StyleArrowButtonInRoot uses to find them, so
            // renaming one loses its styling.
            var fromLeft = new GameObject("FromLeft"); fromLeft.transform.SetParent(fromCard.transform, false);
            var fromLRt = fromLeft.AddComponent<RectTransform>();
            fromLRt.anchorMin = new Vector2(0.04f, 0.22f); fromLRt.anchorMax = new Vector2(0.14f, 0.58f);
            fromLRt.offsetMin = Vector2.zero; fromLRt.offsetMax = Vector2.zero;
            var fromLImg = fromLeft.AddComponent<Image>(); fromLImg.color = new Color(1f, 0.72f, 0.36f);
            var fromLBtn = fromLeft.AddComponent<Button>(); fromLBtn.targetGraphic = fromLImg;
            // The left arrow steps the source index back by one, and the right arrow steps it
            // forward. Both wrap around.
            fromLBtn.onClick.AddListener(new Action(() => CycleTransferFrom(-1)));
            var fromLLbl = CreateText(fromLeft.transform, "<", 18, FontStyle.Bold, TextAnchor.MiddleCenter, Color.black);
            fromLLbl.rectTransform.anchorMin = Vector2.zero; fromLLbl.rectTransform.anchorMax = Vector2.one;
            fromLLbl.rectTransform.offsetMin = Vector2.zero; fromLLbl.rectTransform.offsetMax = Vector2.zero;

            var fromRight = new GameObject("FromRight"); fromRight.transform.SetParent(fromCard.transform, false);
            var fromRRt = fromRight.AddComponent<RectTransform>();
            fromRRt.anchorMin = new Vector2(0.86f, 0.22f); fromRRt.anchorMax = new Vector2(0.96f, 0.58f);
            fromRRt.offsetMin = Vector2.zero; fromRRt.offsetMax = Vector2.zero;
            var fromRImg = fromRight.AddComponent<Image>(); fromRImg.color = new Color(1f, 0.72f, 0.36f);
            var fromRBtn = fromRight.AddComponent<Button>(); fromRBtn.targetGraphic = fromRImg;
            fromRBtn.onClick.AddListener(new Action(() => CycleTransferFrom(1)));
            var fromRLbl = CreateText(fromRight.transform, ">", 18, FontStyle.Bold, TextAnchor.MiddleCenter, Color.black);
            fromRLbl.rectTransform.anchorMin = Vector2.zero; fromRLbl.rectTransform.anchorMax = Vector2.one;
            fromRLbl.rectTransform.offsetMin = Vector2.zero; fromRLbl.rectTransform.offsetMax = Vector2.zero;

            var toLbl = CreateText(toCardBox.transform, "TO ACCOUNT", 14, FontStyle.Bold, TextAnchor.UpperLeft, BankTheme.TextSecondary);
            toLbl.rectTransform.anchorMin = new Vector2(0.04f, 0.72f); toLbl.rectTransform.anchorMax = new Vector2(0.96f, 0.95f);
            toLbl.rectTransform.offsetMin = Vector2.zero; toLbl.rectTransform.offsetMax = Vector2.zero;

            // "Account 2" is a placeholder, overwritten by UpdateTransferToDisplay.
            _transferToText = CreateText(toCardBox.transform, "Account 2", 14, FontStyle.Normal, TextAnchor.MiddleCenter,
                new Color(1f, 0.72f, 0.36f));
            _transferToText.rectTransform.anchorMin = new Vector2(0.18f, 0.18f); _transferToText.rectTransform.anchorMax = new Vector2(0.82f, 0.60f);
            _transferToText.rectTransform.offsetMin = Vector2.zero; _transferToText.rectTransform.offsetMax = Vector2.zero;

            var toLeft = new GameObject("ToLeft"); toLeft.transform.SetParent(toCardBox.transform, false);
            var toLRt = toLeft.AddComponent<RectTransform>();
            toLRt.anchorMin = new Vector2(0.04f, 0.22f); toLRt.anchorMax = new Vector2(0.14f, 0.58f);
            toLRt.offsetMin = Vector2.zero; toLRt.offsetMax = Vector2.zero;
            var toLImg = toLeft.AddComponent<Image>(); toLImg.color = new Color(1f, 0.72f, 0.36f);
            var toLBtn = toLeft.AddComponent<Button>(); toLBtn.targetGraphic = toLImg;
            toLBtn.onClick.AddListener(new Action(() => CycleTransferTo(-1)));
            var toLLbl = CreateText(toLeft.transform, "<", 18, FontStyle.Bold, TextAnchor.MiddleCenter, Color.black);
            toLLbl.rectTransform.anchorMin = Vector2.zero; toLLbl.rectTransform.anchorMax = Vector2.one;
            toLLbl.rectTransform.offsetMin = Vector2.zero; toLLbl.rectTransform.offsetMax = Vector2.zero;

            var toRight = new GameObject("ToRight"); toRight.transform.SetParent(toCardBox.transform, false);
            var toRRt = toRight.AddComponent<RectTransform>();
            toRRt.anchorMin = new Vector2(0.86f, 0.22f); toRRt.anchorMax = new Vector2(0.96f, 0.58f);
            toRRt.offsetMin = Vector2.zero; toRRt.offsetMax = Vector2.zero;
            var toRImg = toRight.AddComponent<Image>(); toRImg.color = new Color(1f, 0.72f, 0.36f);
            var toRBtn = toRight.AddComponent<Button>(); toRBtn.targetGraphic = toRImg;
            toRBtn.onClick.AddListener(new Action(() => CycleTransferTo(1)));
            var toRLbl = CreateText(toRight.transform, ">", 18, FontStyle.Bold, TextAnchor.MiddleCenter, Color.black);
            toRLbl.rectTransform.anchorMin = Vector2.zero; toRLbl.rectTransform.anchorMax = Vector2.one;
            toRLbl.rectTransform.offsetMin = Vector2.zero; toRLbl.rectTransform.offsetMax = Vector2.zero;

            // DecimalNumber limits what can be typed, but the text is still parsed and checked in
            // OnTransferConfirm.
            _transferAmountInput = CreateModalInput(_transferModal.transform, "AMOUNT", "e.g. 500",
                new Vector2(0.08f, 0.16f), new Vector2(0.92f, 0.32f));
            _transferAmountInput.contentType = InputField.ContentType.DecimalNumber;
            EnsureInputReadable(_transferAmountInput);

            // Close returns to the account detail view without restoring the URL, unlike Cancel.
            var closeBtn = UiBuilders.CreateButtonTopRight(_transferModal.transform, "✕", 40, 40, new Vector2(-8, -8), new Action(() => CloseTransferModal()), _font);
            var closeImg = closeBtn.GetComponent<Image>();
            if (closeImg != null) closeImg.color = new Color(0.8f, 0.2f, 0.2f);

            // Cancel hides this modal, reopens the detail view and, if an account is viewed,
            // resets the URL to that account's path. The labels "TRANSFER" and "CANCEL" are also
            // the lookup keys used by the styling calls below.
            UiBuilders.CreateButtonSplit(_transferModal.transform, "TRANSFER", "CANCEL", -312f, 220f, 50f,
                new Action(() => OnTransferConfirm()), new Action(() => { _transferModal.SetActive(false); _accountDetailModal.SetActive(true); if (_currentViewedAccount != null) UpdateUrl("/account/" + _currentViewedAccount.Last4); }), _font);

            StyleArrowButtonInRoot(_transferModal, "FromLeft");
            StyleArrowButtonInRoot(_transferModal, "FromRight");
            StyleArrowButtonInRoot(_transferModal, "ToLeft");
            StyleArrowButtonInRoot(_transferModal, "ToRight");
            // Styling finds buttons by label, and PlaceSplitButtonsAtBottom then repositions the
            // pair after CreateButtonSplit's own placement. This order keeps the final layout.
            StyleButtonInRoot(_transferModal, "TRANSFER", true, false, true);
            StyleButtonInRoot(_transferModal, "CANCEL", false, false, true);
            PlaceSplitButtonsAtBottom(_transferModal, "TRANSFER", "CANCEL", 10f, 220f, 24f, 50f);

            // Stays hidden until OnTransferClicked shows it.
            _transferModal.SetActive(false);
        }

        private void CycleTransferFrom(int direction)
        {
            if (_subAccounts.Count == 0) return;
            // Adding Count before the modulo keeps the index non-negative. With 3 accounts, index
            // 0 and direction -1 give (0 - 1 + 3) % 3 = 2, and index 2 with +1 gives 0. From and
            // to may land on the same index, which OnTransferConfirm rejects.
            _transferFromIndex = (_transferFromIndex + direction + _subAccounts.Count) % _subAccounts.Count;
            UpdateTransferFromDisplay();
        }

        private void CycleTransferTo(int direction)
        {
            if (_subAccounts.Count == 0) return;
            // Same wrapping rule as CycleTransferFrom, applied to the destination index.
            _transferToIndex = (_transferToIndex + direction + _subAccounts.Count) % _subAccounts.Count;
            UpdateTransferToDisplay();
        }

        private void UpdateTransferFromDisplay()
        {
            // Only the upper bound is checked. If the list has shrunk, the old text stays. A null
            // FriendlyName shows as an empty first line, because string concatenation treats null
            // as empty.
            if (_transferFromIndex < _subAccounts.Count)
            {
                var acc = _subAccounts[_transferFromIndex];
                _transferFromText.text = acc.FriendlyName + "\n****" + acc.Last4;
            }
        }

        private void UpdateTransferToDisplay()
        {
            if (_transferToIndex < _subAccounts.Count)
            {
                var acc = _subAccounts[_transferToIndex];
                _transferToText.text = acc.FriendlyName + "\n****" + acc.Last4;
            }
        }

        /// <summary>
        /// Opening needs a viewed account and at least two sub-accounts. Otherwise the click does
        /// nothing.
        /// </summary>
        private void OnTransferClicked()
        {
            if (_currentViewedAccount == null) return;
            if (_subAccounts.Count < 2) return;

            _transferError.text = "";
            _transferAmountInput.text = "";
            EnsureInputReadable(_transferAmountInput);
            UpdateUrl("/account/" + _currentViewedAccount.Last4 + "/transfer");

            // The source defaults to the viewed account. If it is not in the list, IndexOf gives
            // -1 and the first entry is used.
            _transferFromIndex = _subAccounts.IndexOf(_currentViewedAccount);
            if (_transferFromIndex < 0) _transferFromIndex = 0;
            // The destination is the next entry, wrapping around. With two accounts and the viewed
            // one at index 1, the destination is 0.
            _transferToIndex = (_transferFromIndex + 1) % _subAccounts.Count;
            UpdateTransferFromDisplay();
            UpdateTransferToDisplay();

            _accountDetailModal.SetActive(false);
            _transferModal.SetActive(true);
        }

        /// <summary>
        /// Hides the transfer modal and reopens the account detail view, leaving the URL as it is.
        /// </summary>
        private void CloseTransferModal()
        {
            _transferModal.SetActive(false);
            _accountDetailModal.SetActive(true);
        }

        private void OnTransferConfirm()
        {
            _transferError.text = "";
            // The indices are checked again here because the list may have changed since the modal
            // opened.
            if (_transferFromIndex < 0 || _transferFromIndex >= _subAccounts.Count ||
                _transferToIndex < 0 || _transferToIndex >= _subAccounts.Count)
            {
                _transferError.text = "Invalid account selection.";
                return;
            }
            if (_transferFromIndex == _transferToIndex)
            {
                _transferError.text = "Cannot transfer to the same account.";
                return;
            }

            // The accounts are captured now, so the PIN callback below transfers between these
            // same objects even if the indices move.
            var fromAcct = _subAccounts[_transferFromIndex];
            var toAcct = _subAccounts[_transferToIndex];

            // Tries the invariant culture first, then the current locale. If both fail, amount
            // stays 0 and is rejected below. The invariant pass accepts currency symbols but not
            // thousands separators, so "1,500" or "1,5" is left to the current locale.
            string amtText = (_transferAmountInput?.text ?? "").Trim();
            float amount = 0f;
            // Try invariant culture first
            if (!float.TryParse(amtText, System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands, 
                System.Globalization.CultureInfo.InvariantCulture, out amount))
            {
                // This second parse overwrites amount and leaves it at 0 when it fails.
                float.TryParse(amtText, out amount); // Try current locale
            }

            // NumberStyles.Any also accepts exponents, so "1e3" parses to 1000 on the invariant
            // pass.
            if (amount <= 0 || float.IsNaN(amount))
            {
                _transferError.text = "Enter a valid amount.";
                return;
            }

            // Only Balance is compared; UnlaunderedBalance does not count toward available funds.
            if (fromAcct.Balance < amount)
            {
                _transferError.text = "Insufficient funds in source account.";
                return;
            }

            // The account file is read from disk on each confirm. The threshold test is strict, so
            // an amount equal to the threshold needs no PIN. If the file loads as null, the PIN
            // check is skipped.
            var acctData = LoadAccount(GetAccountPath(_currentUser));
            if (acctData != null && acctData.TwoFactorEnabled && amount > acctData.TwoFactorThreshold)
            {
                // The modal is hidden during PIN entry. The transfer runs only from the callback
                // passed to ShowPinVerification, which shows the modal again first.
                _transferModal.SetActive(false);
                ShowPinVerification(new Action(() =>
                {
                    _transferModal.SetActive(true);
                    ProcessTransfer(fromAcct, toAcct, amount);
                }));
                return;
            }

            ProcessTransfer(fromAcct, toAcct, amount);
        }

        /// <summary>
        /// HideFromIl2Cpp keeps this method out of IL2CPP type registration, since its parameters
        /// are managed types. The paper-account checks come first, so a refused paper transfer
        /// never uses up withdrawal allowance.
        /// </summary>
        [HideFromIl2Cpp]
        private void ProcessTransfer(BankSubAccount fromAcct, BankSubAccount toAcct, float amount)
        {
            // ================================================================
            // 🏠 PAPER ACCOUNT — cannot transfer from or to paper account
            // ================================================================
            if (IsPaperAccount(fromAcct))
            {
                if (_transferError != null) _transferError.text = "Cannot transfer from Paper Trading Account.\nThis account uses fake money for crypto practice only.";
                return;
            }
            if (IsPaperAccount(toAcct))
            {
                if (_transferError != null) _transferError.text = "Cannot transfer to Paper Trading Account.\nThis account is for crypto practice only.";
                return;
            }

            // ================================================================
            // 🏠 GAME FUNDS TRANSFER LIMIT — per 10 minutes
            // ================================================================
            if (IsGameFundsAccount(fromAcct) || IsOnlineGameBalanceAccount(fromAcct))
            {
                // Game Funds and Online Game Balance sources share a single allowance and reset
                // clock.
                float remaining = GetRemainingWithdrawalAllowance();
                float timeUntilReset = GetTimeUntilWithdrawalReset();

                // Check allowance limit
                if (amount > remaining)
                {
                    if (_transferError != null)
                    {
                        string acctType = IsGameFundsAccount(fromAcct) ? "Game Funds" : "Online Game Balance";
                        // Check if there's time remaining until reset
                        if (timeUntilReset > 0f)
                        {
                            // timeUntilReset is read as minutes: the whole part is minutes and the
                            // fraction times 60 is seconds, so 3.5 is shown as 3:30.
                            int minutes = Mathf.FloorToInt(timeUntilReset);
                            int seconds = Mathf.FloorToInt((timeUntilReset - minutes) * 60f);
                            _transferError.text = $"{acctType} limit! Can transfer ${remaining:N0} more.\nResets in {minutes}:{seconds:D2}";
                        }
                        else
                        {
                            // With no time left before a reset, the message shows the full limit
                            // instead.
                            _transferError.text = $"Max ${GetGameFundsWithdrawalLimit():N0} per 10 min from {acctType}";
                        }
                    }
                    return;
                }

                // Reset if 10 minutes have passed
                if ((DateTime.Now - _lastGameFundsWithdrawal).TotalMinutes >= 10)
                {
                    // Here the counter clears only when 10 minutes have passed since the last
                    // recorded withdrawal. That time is set to now on every withdrawal, so each
                    // transfer restarts the window.
                    _withdrawnThisPeriod = 0f;
                }
                _withdrawnThisPeriod += amount;
                _lastGameFundsWithdrawal = DateTime.Now;
                // The allowance state is saved before any balance changes.
                SaveGameFundsWithdrawalState();
            }

            // Plain float arithmetic with no rounding, so amounts with cents can leave tiny
            // fractional remainders.
            fromAcct.Balance -= amount;
            toAcct.Balance += amount;

            // Each transfer writes two records: a negative amount on the source and a positive one
            // on the target, each naming the other account by its last four characters.
            // Substring(Length - 4) needs account numbers of at least four characters.
            TransactionStorage.LogTransaction(Main.AccountsPath, _currentUser, fromAcct.AccountNumber,
                "Transfer", -amount, fromAcct.Balance, "Transferred to ****" + toAcct.AccountNumber.Substring(toAcct.AccountNumber.Length - 4),
                toAcct.AccountNumber, "", "", "", 0, "");

            TransactionStorage.LogTransaction(Main.AccountsPath, _currentUser, toAcct.AccountNumber,
                "Transfer", amount, toAcct.Balance, "Transferred from ****" + fromAcct.AccountNumber.Substring(fromAcct.AccountNumber.Length - 4),
                fromAcct.AccountNumber, "", "", "", 0, "");

            // Persist the accounts, save the game, then rebuild the list so it shows the new
            // balances.
            SaveUserBankAccounts();
            ForceGameSave();
            RebuildAccountsList();

            string fromName = fromAcct.FriendlyName ?? (fromAcct.Type == BankSubAccountType.Savings ? "Savings" : (fromAcct.Type == BankSubAccountType.Investment ? "Investment" : "Checking"));
            string toName = toAcct.FriendlyName ?? (toAcct.Type == BankSubAccountType.Savings ? "Savings" : (toAcct.Type == BankSubAccountType.Investment ? "Investment" : "Checking"));
            BankContact.NotifyTransfer(amount, fromName, toName);
            // Only the receiving account is checked for goal progress, because a transfer can only
            // raise its balance.
            CheckGoalProgress(toAcct, toAcct.Balance - amount, toAcct.Balance);
            DabLogger.BankTransfer(fromAcct.AccountNumber, toAcct.AccountNumber, amount);

            // Reference comparison: if either side is the viewed account, its details are
            // refreshed. Otherwise the URL returns to the dashboard.
            if (_currentViewedAccount == fromAcct || _currentViewedAccount == toAcct)
                ShowAccountDetails(_currentViewedAccount);
            else
                UpdateUrl("/dashboard");

            _transferModal.SetActive(false);
        }

        /// <summary>
        /// Sends at most one message per call, and reaching the goal takes precedence over
        /// milestones. With goal 1000, moving from 200 to 800 crosses 25, 50 and 75, but only 25 is
        /// reported. Moving from 900 to 1000 reports the goal reached and no milestone.
        /// </summary>
        private void CheckGoalProgress(BankSubAccount account, float oldBalance, float newBalance)
        {
            // Null accounts, accounts without a goal and non-positive goals are skipped, which
            // also prevents dividing by zero.
            if (account == null || !account.HasSavingsGoal || account.SavingsGoal <= 0f) return;

            float goal = account.SavingsGoal;
            float oldPct = (oldBalance / goal) * 100f;
            float newPct = (newBalance / goal) * 100f;

            // Check for goal reached
            if (oldBalance < goal && newBalance >= goal)
            {
                BankContact.NotifyGoalReached(account.GoalName ?? "Savings Goal", goal);
                return;
            }

            // Check for milestone crossings (25%, 50%, 75%)
            int[] milestones = { 25, 50, 75 };
            // Milestones are scanned in ascending order, and the first one crossed returns, so
            // higher milestones crossed in the same change are not reported.
            foreach (int milestone in milestones)
            {
                if (oldPct < milestone && newPct >= milestone)
                {
                    BankContact.NotifyGoalProgress(
                        account.GoalName ?? "Savings Goal",
                        newBalance,
                        goal,
                        milestone
                    );
                    return;
                }
            }
        }
    }
}

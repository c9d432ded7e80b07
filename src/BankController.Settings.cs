/*
 * Builds and runs the account settings modal, where the viewed sub-account's overdraft protection
 * flag and its linked savings account are edited. BuildSettingsModal creates the panel once and
 * leaves it hidden. OnSettingsClicked picks the account, fills the controls and swaps the modal in
 * for the account detail modal. The arrow buttons call CycleLinkedSavings, and SAVE calls
 * OnSettingsSave. All three share _linkedSavingsIndex, a position in a savings list rebuilt on
 * each call with the same filter and order. That shared rule is what lets an index chosen in one
 * call name the same account in the next.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using Il2CppInterop.Runtime.Attributes;
using System;
using System.Collections.Generic;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        /// <summary>
        /// Builds the whole settings panel under the given parent and stores the controls that
        /// later calls read or write. These are the summary text, the overdraft toggle, the
        /// linked-savings label and the error text. It must run before OnSettingsClicked, which
        /// uses those fields without null checks apart from the summary text.
        /// </summary>
        private void BuildSettingsModal(Transform parent)
        {
            _settingsModal = CreateBox(parent, new Vector2(0.23f, 0.16f), new Vector2(0.77f, 0.84f));
            _settingsModal.name = "SettingsModal";
            ApplyModernModalShell(_settingsModal);

            // The header is anchored to the top edge across the full width, 44 units tall and
            // pushed 8 units down, so it stays pinned at the top whatever the modal's size.
            Text header = CreateText(_settingsModal.transform, "ACCOUNT SETTINGS", 20, FontStyle.Bold, TextAnchor.UpperCenter, new Color(1f, 0.72f, 0.36f));
            header.rectTransform.anchorMin = new Vector2(0, 1);
            header.rectTransform.anchorMax = new Vector2(1, 1);
            header.rectTransform.pivot = new Vector2(0.5f, 1f);
            header.rectTransform.sizeDelta = new Vector2(0, 44);
            header.rectTransform.anchoredPosition = new Vector2(0, -8);

            Text desc = CreateText(_settingsModal.transform, "Tune protection and linked-savings behavior for this account.", 11, FontStyle.Italic, TextAnchor.UpperCenter, BankTheme.TextDim);
            desc.rectTransform.anchorMin = new Vector2(0.08f, 0.82f);
            desc.rectTransform.anchorMax = new Vector2(0.92f, 0.86f);
            desc.rectTransform.offsetMin = Vector2.zero;
            desc.rectTransform.offsetMax = Vector2.zero;

            // Left empty here and filled by OnSettingsClicked with the account's name, last four
            // digits and formatted balance.
            _settingsAccountSummaryText = CreateText(_settingsModal.transform, "", 12, FontStyle.Bold, TextAnchor.MiddleCenter, BankTheme.TextSecondary);
            _settingsAccountSummaryText.rectTransform.anchorMin = new Vector2(0.08f, 0.74f);
            _settingsAccountSummaryText.rectTransform.anchorMax = new Vector2(0.92f, 0.8f);
            _settingsAccountSummaryText.rectTransform.offsetMin = Vector2.zero;
            _settingsAccountSummaryText.rectTransform.offsetMax = Vector2.zero;

            // The overdraft card and the savings card sit in separate bands of the modal's height,
            // with a small gap between them. Each gets the card background and a one-unit outline
            // whose colour follows BankTheme.IsDark.
            GameObject overdraftCard = CreateBox(_settingsModal.transform, new Vector2(0.08f, 0.46f), new Vector2(0.92f, 0.7f));
            overdraftCard.name = "OverdraftProtectionCard";
            Image overdraftCardImg = overdraftCard.GetComponent<Image>();
            if (overdraftCardImg != null)
            {
                overdraftCardImg.color = BankTheme.CardBg;
            }
            Outline overdraftBorder = overdraftCard.AddComponent<Outline>();
            overdraftBorder.effectColor = BankTheme.IsDark ? new Color(0.34f, 0.34f, 0.40f, 1f) : new Color(0.72f, 0.72f, 0.78f, 1f);
            overdraftBorder.effectDistance = new Vector2(1, -1);

            GameObject savingsCard = CreateBox(_settingsModal.transform, new Vector2(0.08f, 0.22f), new Vector2(0.92f, 0.44f));
            savingsCard.name = "LinkedSavingsCard";
            Image savingsCardImg = savingsCard.GetComponent<Image>();
            if (savingsCardImg != null)
            {
                savingsCardImg.color = BankTheme.CardBg;
            }
            Outline savingsBorder = savingsCard.AddComponent<Outline>();
            savingsBorder.effectColor = BankTheme.IsDark ? new Color(0.34f, 0.34f, 0.40f, 1f) : new Color(0.72f, 0.72f, 0.78f, 1f);
            savingsBorder.effectDistance = new Vector2(1, -1);

            Text overdraftLabel = CreateText(overdraftCard.transform, "OVERDRAFT PROTECTION ($100 fee per use)", 15, FontStyle.Bold, TextAnchor.UpperLeft, new Color(1f, 0.72f, 0.36f));
            overdraftLabel.rectTransform.anchorMin = new Vector2(0.04f, 0.72f);
            overdraftLabel.rectTransform.anchorMax = new Vector2(0.96f, 0.94f);
            overdraftLabel.rectTransform.offsetMin = Vector2.zero;
            overdraftLabel.rectTransform.offsetMax = Vector2.zero;

            _overdraftToggle = CreateToggle(overdraftCard.transform, "Enable Overdraft Protection", new Vector2(0.04f, 0.18f), new Vector2(0.96f, 0.6f));

            Text savingsLabel = CreateText(savingsCard.transform, "LINK SAVINGS ACCOUNT", 13, FontStyle.Bold, TextAnchor.UpperLeft, BankTheme.TextSecondary);
            savingsLabel.rectTransform.anchorMin = new Vector2(0.04f, 0.72f);
            savingsLabel.rectTransform.anchorMax = new Vector2(0.96f, 0.94f);
            savingsLabel.rectTransform.offsetMin = Vector2.zero;
            savingsLabel.rectTransform.offsetMax = Vector2.zero;

            // Starts as "(None)" and is rewritten by UpdateLinkedSavingsDisplay or
            // CycleLinkedSavings whenever the selection changes.
            _linkedSavingsText = CreateText(savingsCard.transform, "(None)", 14, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(1f, 0.72f, 0.36f));
            _linkedSavingsText.rectTransform.anchorMin = new Vector2(0.18f, 0.2f);
            _linkedSavingsText.rectTransform.anchorMax = new Vector2(0.82f, 0.6f);
            _linkedSavingsText.rectTransform.offsetMin = Vector2.zero;
            _linkedSavingsText.rectTransform.offsetMax = Vector2.zero;

            // The left and right arrows are built by hand as Image plus Button objects. They carry
            // the names "SavingsLeft" and "SavingsRight", which StyleArrowButtonInRoot later looks
            // up. Renaming them here would leave them unstyled.
            GameObject leftArrow = new GameObject("SavingsLeft");
            leftArrow.transform.SetParent(savingsCard.transform, false);
            RectTransform leftRt = leftArrow.AddComponent<RectTransform>();
            leftRt.anchorMin = new Vector2(0.04f, 0.22f);
            leftRt.anchorMax = new Vector2(0.14f, 0.58f);
            leftRt.offsetMin = Vector2.zero;
            leftRt.offsetMax = Vector2.zero;
            Image leftImg = leftArrow.AddComponent<Image>();
            leftImg.color = new Color(1f, 0.72f, 0.36f);
            Button leftBtn = leftArrow.AddComponent<Button>();
            leftBtn.targetGraphic = leftImg;
            // Steps the selection back by one. CycleLinkedSavings wraps from "(None)" to the last
            // savings account.
            leftBtn.onClick.AddListener(new Action(() => CycleLinkedSavings(-1)));
            Text leftArrowText = CreateText(leftArrow.transform, "<", 18, FontStyle.Bold, TextAnchor.MiddleCenter, Color.black);
            leftArrowText.rectTransform.anchorMin = Vector2.zero;
            leftArrowText.rectTransform.anchorMax = Vector2.one;
            leftArrowText.rectTransform.offsetMin = Vector2.zero;
            leftArrowText.rectTransform.offsetMax = Vector2.zero;

            GameObject rightArrow = new GameObject("SavingsRight");
            rightArrow.transform.SetParent(savingsCard.transform, false);
            RectTransform rightRt = rightArrow.AddComponent<RectTransform>();
            rightRt.anchorMin = new Vector2(0.86f, 0.22f);
            rightRt.anchorMax = new Vector2(0.96f, 0.58f);
            rightRt.offsetMin = Vector2.zero;
            rightRt.offsetMax = Vector2.zero;
            Image rightImg = rightArrow.AddComponent<Image>();
            rightImg.color = new Color(1f, 0.72f, 0.36f);
            Button rightBtn = rightArrow.AddComponent<Button>();
            rightBtn.targetGraphic = rightImg;
            rightBtn.onClick.AddListener(new Action(() => CycleLinkedSavings(1)));
            Text rightArrowText = CreateText(rightArrow.transform, ">", 18, FontStyle.Bold, TextAnchor.MiddleCenter, Color.black);
            rightArrowText.rectTransform.anchorMin = Vector2.zero;
            rightArrowText.rectTransform.anchorMax = Vector2.one;
            rightArrowText.rectTransform.offsetMin = Vector2.zero;
            rightArrowText.rectTransform.offsetMax = Vector2.zero;

            // Error line, cleared whenever the modal opens or a save starts. Rich text is enabled
            // so a message may carry colour or bold markup.
            _settingsError = CreateText(_settingsModal.transform, "", 13, FontStyle.Bold, TextAnchor.UpperCenter, new Color(1f, 0.35f, 0.35f));
            _settingsError.rectTransform.anchorMin = new Vector2(0.05f, 0.14f);
            _settingsError.rectTransform.anchorMax = new Vector2(0.95f, 0.19f);
            _settingsError.rectTransform.offsetMin = Vector2.zero;
            _settingsError.rectTransform.offsetMax = Vector2.zero;
            _settingsError.supportRichText = true;

            // Buttons (Save / Close)
            UiBuilders.CreateButtonSplit(_settingsModal.transform, "SAVE", "CLOSE", -165, 220, 50, () =>
            {
                OnSettingsSave();
            }, () =>
            {
                // Closing discards unsaved toggle and selection changes. It only hides this modal,
                // shows the detail modal again if one exists, and sets the URL back to the account
                // page.
                _settingsModal.SetActive(false);
                if (_accountDetailModal != null)
                {
                    _accountDetailModal.SetActive(true);
                }
                if (_currentViewedAccount != null)
                {
                    UpdateUrl($"/account/{_currentViewedAccount.Last4}");
                }
            }, _font);
            // The styling calls find the buttons by their object names, so they run after
            // CreateButtonSplit has made "SAVE" and "CLOSE".
            StyleArrowButtonInRoot(_settingsModal, "SavingsLeft");
            StyleArrowButtonInRoot(_settingsModal, "SavingsRight");
            StyleButtonInRoot(_settingsModal, "SAVE", true, false, true);
            StyleButtonInRoot(_settingsModal, "CLOSE", false, false, true);
            PlaceSplitButtonsAtBottom(_settingsModal, "SAVE", "CLOSE", 12f, 220f, 24f, 50f);

            // X close button
            Image x = UiBuilders.CreateButtonTopRight(_settingsModal.transform, "✕", 38, 38, new Vector2(-8, -8), () =>
            {
                _settingsModal.SetActive(false);
                if (_accountDetailModal != null)
                {
                    _accountDetailModal.SetActive(true);
                }
                if (_currentViewedAccount != null)
                {
                    UpdateUrl($"/account/{_currentViewedAccount.Last4}");
                }
            }, _font).GetComponent<Image>();
            // The X button does the same as CLOSE: no save, back to account details.
            if (x != null) x.color = new Color(0.8f, 0.2f, 0.2f);

            // The modal starts hidden and is shown only by OnSettingsClicked.
            _settingsModal.SetActive(false);
        }

        /// <summary>
        /// Moves the linked-savings selection by direction (the arrows pass -1 or 1) through the
        /// range -1 to maxIdx, where -1 means no link. For example, with two savings accounts
        /// maxIdx is 1. Stepping right from 1 gives 2, which wraps to -1 "(None)". Stepping left
        /// from -1 gives -2, which wraps to 1.
        /// </summary>
        private void CycleLinkedSavings(int direction)
        {
            // Same filter and order as OnSettingsClicked and OnSettingsSave: every savings
            // sub-account except the one being edited, in _subAccounts order. The index only means
            // the same account across calls while these lists match.
            List<BankSubAccount> savingsAccounts = new List<BankSubAccount>();
            foreach (var account in _subAccounts)
            {
                if (account.Type == BankSubAccountType.Savings && account != _currentViewedAccount)
                {
                    savingsAccounts.Add(account);
                }
            }

            // With no candidate savings accounts the selection is forced to -1 and a distinct
            // message is shown instead of "(None)".
            if (savingsAccounts.Count == 0)
            {
                _linkedSavingsIndex = -1;
                _linkedSavingsText.text = "(No Savings Accounts)";
                return;
            }

            int maxIdx = savingsAccounts.Count - 1;
            _linkedSavingsIndex += direction;
            if (_linkedSavingsIndex < -1)
                _linkedSavingsIndex = maxIdx;
            if (_linkedSavingsIndex > maxIdx)
                _linkedSavingsIndex = -1;

            UpdateLinkedSavingsDisplay(savingsAccounts);
        }

        /// <summary>
        /// Il2CppInterop attribute that keeps this method out of what is exposed to the IL2CPP
        /// runtime. Its parameter is a managed generic List.
        /// </summary>
        [HideFromIl2Cpp]
        private void UpdateLinkedSavingsDisplay(List<BankSubAccount> savingsAccounts)
        {
            // Index -1 shows "(None)". A valid index shows the account's name on one line and its
            // masked number and formatted balance on the next. Any other value leaves the text as
            // it was.
            if (_linkedSavingsIndex == -1)
            {
                _linkedSavingsText.text = "(None)";
            }
            else if (_linkedSavingsIndex >= 0 && _linkedSavingsIndex < savingsAccounts.Count)
            {
                BankSubAccount target = savingsAccounts[_linkedSavingsIndex];
                _linkedSavingsText.text = $"{target.FriendlyName}\n****{target.Last4}  {GameBalances.Format(target.Balance)}";
            }
        }

        /// <summary>
        /// Opens settings for the account currently viewed, or picks one if none is set. It loads
        /// that account's values into the controls, then hides the detail modal and shows this one.
        /// It returns without showing anything when there are no sub-accounts or no usable account
        /// is found.
        /// </summary>
        private void OnSettingsClicked()
        {
            if (_subAccounts == null || _subAccounts.Count == 0) return;

            // Re-resolves the viewed account by AccountNumber against _subAccounts, so the modal
            // and a later save work on the instance held in that list. If there is no match, the
            // current object is kept.
            if (_currentViewedAccount != null && !string.IsNullOrEmpty(_currentViewedAccount.AccountNumber))
            {
                // Update matching details from memory list
                BankSubAccount matched = _subAccounts.Find(a => a.AccountNumber == _currentViewedAccount.AccountNumber);
                if (matched != null)
                {
                    _currentViewedAccount = matched;
                }
            }

            if (_currentViewedAccount == null)
            {
                // Fallback when nothing is being viewed. It takes the first account with a number
                // that is not a paper, game-funds or online game balance account. If none
                // qualifies, it takes the first account with any number.
                _currentViewedAccount = _subAccounts.Find(a => a != null && !string.IsNullOrEmpty(a.AccountNumber) && !IsPaperAccount(a) && !IsGameFundsAccount(a) && !IsOnlineGameBalanceAccount(a));
                if (_currentViewedAccount == null)
                {
                    _currentViewedAccount = _subAccounts.Find(a => a != null && !string.IsNullOrEmpty(a.AccountNumber));
                }
            }

            if (_currentViewedAccount == null)
            {
                return;
            }

            _settingsError.text = "";
            UpdateUrl($"/account/{_currentViewedAccount.Last4}/settings");

            // Populate toggle
            _overdraftToggle.isOn = _currentViewedAccount.OverdraftProtectionEnabled;

            if (_settingsAccountSummaryText != null)
            {
                _settingsAccountSummaryText.text = $"{_currentViewedAccount.FriendlyName}  |  ****{_currentViewedAccount.Last4}  |  Balance: {GameBalances.Format(_currentViewedAccount.Balance)}";
            }

            // Build list of available savings accounts (excluding self)
            List<BankSubAccount> savingsAccounts = new List<BankSubAccount>();
            foreach (var account in _subAccounts)
            {
                if (account.Type == BankSubAccountType.Savings && account != _currentViewedAccount)
                {
                    savingsAccounts.Add(account);
                }
            }

            // Preselects the account's current link by matching its stored number in the filtered
            // list. If the link is empty or not found, the first candidate is chosen whenever one
            // exists. So "(None)" shows on open only when there are no candidates.
            _linkedSavingsIndex = -1;
            if (!string.IsNullOrEmpty(_currentViewedAccount.LinkedSavingsAccountNumber))
            {
                for (int i = 0; i < savingsAccounts.Count; i++)
                {
                    if (savingsAccounts[i].AccountNumber == _currentViewedAccount.LinkedSavingsAccountNumber)
                    {
                        _linkedSavingsIndex = i;
                        break;
                    }
                }
            }

            // Because of this default, saving with protection on and no arrow clicks links the
            // first savings candidate, even if the account had no link before.
            if (_linkedSavingsIndex < 0 && savingsAccounts.Count > 0)
            {
                _linkedSavingsIndex = 0;
            }
            UpdateLinkedSavingsDisplay(savingsAccounts);

            // Show modal and hide details
            if (_accountDetailModal != null)
            {
                _accountDetailModal.SetActive(false);
            }
            _settingsModal.SetActive(true);
        }

        /// <summary>
        /// Writes the toggle state and the selected link onto the viewed account, saves, restores
        /// the account URL and returns to the detail modal. Validation never fails here, so
        /// _settingsError is only cleared.
        /// </summary>
        private void OnSettingsSave()
        {
            if (_currentViewedAccount == null) return;

            _settingsError.text = "";
            _currentViewedAccount.OverdraftProtectionEnabled = _overdraftToggle.isOn;

            // A link is stored only when protection is on and a real account is selected. Turning
            // protection off, or choosing "(None)", clears LinkedSavingsAccountNumber to an empty
            // string.
            if (_overdraftToggle.isOn && _linkedSavingsIndex >= 0)
            {
                // Rebuilt with the same filter so _linkedSavingsIndex maps to the account that was
                // displayed.
                List<BankSubAccount> savingsAccounts = new List<BankSubAccount>();
                foreach (var account in _subAccounts)
                {
                    if (account.Type == BankSubAccountType.Savings && account != _currentViewedAccount)
                    {
                        savingsAccounts.Add(account);
                    }
                }

                // If the list has shrunk since the selection was made and the index is now past
                // its end, the stored link is left unchanged rather than cleared.
                if (_linkedSavingsIndex < savingsAccounts.Count)
                {
                    _currentViewedAccount.LinkedSavingsAccountNumber = savingsAccounts[_linkedSavingsIndex].AccountNumber;
                }
            }
            else
            {
                _currentViewedAccount.LinkedSavingsAccountNumber = "";
            }

            // Save changes
            SaveUserBankAccounts();

            // Updated only after SaveUserBankAccounts returns, so the URL changes back from the
            // settings path once the save call is done.
            UpdateUrl($"/account/{_currentViewedAccount.Last4}");

            // Close settings modal and return to details
            _settingsModal.SetActive(false);
            if (_accountDetailModal != null)
            {
                _accountDetailModal.SetActive(true);
            }
        }
    }
}

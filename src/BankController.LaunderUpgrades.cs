/*
 * Shows a popup for buying laundering capacity and speed upgrades for one business, lets the
 * player choose which bank sub-account pays, and charges that account. It also holds two
 * withdrawal methods that take game purchases out of an account. ShowLaunderUpgradePopup builds a
 * filtered list of payer accounts and restores the previous choice from _launderUpgradePayAccount.
 * Its arrow buttons call CycleLaunderUpgradePayAccount and then rebuild the popup, and its upgrade
 * buttons call PurchaseLaunderUpgrade, which charges the account and reopens the popup. The popup,
 * the selected index and the selected account number are fields shared by all three methods, and
 * the account number is what carries the choice from one rebuild to the next.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        /// <summary>
        /// Builds the whole upgrade popup from scratch on every call, so rebuilding is how any
        /// change is shown: arrows, purchases and the first open all come through here.
        /// </summary>
        [HideFromIl2Cpp]
        private void ShowLaunderUpgradePopup(string bizCode, string bizName)
        {
            // Removes any earlier popup first, so a rebuild after an arrow click or a purchase
            // replaces the old popup instead of stacking a second one on top of it.
            if (_launderUpgradePopup != null)
            {
                Destroy(_launderUpgradePopup);
            }

            // Accounts that can pay for an upgrade
            List<BankSubAccount> payAccounts = new List<BankSubAccount>();
            if (_subAccounts != null)
            {
                foreach (BankSubAccount account in _subAccounts)
                {
                    // A payer must be a real account with a friendly name and a positive balance;
                    // paper, game-funds and online game balance accounts are left out.
                    // CycleLaunderUpgradePayAccount repeats this exact filter, so the two lists
                    // line up index for index.
                    if (account != null && !IsPaperAccount(account) && !IsGameFundsAccount(account) && !IsOnlineGameBalanceAccount(account) && !string.IsNullOrEmpty(account.FriendlyName) && account.Balance > 0f)
                    {
                        payAccounts.Add(account);
                    }
                }
            }

            // Finds the stored account number in the fresh list. If it is absent, for example
            // because that account's balance fell to zero, the choice falls back to index 0.
            int selectedIndex = payAccounts.FindIndex(acc => acc.AccountNumber == _launderUpgradePayAccount);
            _launderUpgradePayIndex = selectedIndex >= 0 ? selectedIndex : 0;
            // The stored account number is only overwritten when a payer exists; with an empty
            // list the index is 0 but is never used to read from the list.
            if (payAccounts.Count > 0)
            {
                _launderUpgradePayAccount = payAccounts[_launderUpgradePayIndex].AccountNumber;
            }

            LaunderingSystem.GetCapacityTier(bizCode);
            LaunderingSystem.GetSpeedTier(bizCode);
            LaunderUpgradeTier nextCapacity = LaunderingSystem.GetNextCapacityTier(bizCode);
            LaunderUpgradeTier nextSpeed = LaunderingSystem.GetNextSpeedTier(bizCode);
            string capacityTierName = LaunderingSystem.GetCapacityTierName(bizCode);
            string speedTierName = LaunderingSystem.GetSpeedTierName(bizCode);
            float capacityMultiplier = LaunderingSystem.GetCapacityMultiplier(bizCode);
            int speedMinutes = LaunderingSystem.GetSpeedMinutes(bizCode);

            // Centers the popup inside the laundering modal using fractional anchors: left = (1 -
            // 0.7) / 2 = 0.15 and bottom = (1 - 0.5) / 2 = 0.25, so it spans (0.15, 0.25) to
            // (0.85, 0.75).
            float popupWidth = 0.7f;
            float popupHeight = 0.5f;
            float left = (1f - popupWidth) / 2f;
            float bottom = (1f - popupHeight) / 2f;

            _launderUpgradePopup = CreateBox(_launderingModal.transform, new Vector2(left, bottom), new Vector2(left + popupWidth, bottom + popupHeight));
            _launderUpgradePopup.name = "UpgradePopup";
            Image popupImage = _launderUpgradePopup.GetComponent<Image>();
            if (popupImage != null)
            {
                popupImage.color = new Color(0.1f, 0.1f, 0.13f, 1f);
            }

            // Sets the anchors to a fractional region of the parent and zeroes both offsets, so
            // the rect fills exactly that region at any screen size. Every layout box below is
            // given this way.
            void Stretch(RectTransform rect, Vector2 min, Vector2 max)
            {
                rect.anchorMin = min;
                rect.anchorMax = max;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
            }

            // Creates a label through CreateText and then stretches it over the given fractional
            // region of its parent.
            Text AddText(Transform parent, string content, int size, FontStyle style, TextAnchor anchor, Color color, Vector2 min, Vector2 max)
            {
                Text label = CreateText(parent, content, size, style, anchor, color);
                Stretch(label.rectTransform, min, max);
                return label;
            }

            // Registers the managed action with ButtonActionProxy and stores the returned id on a
            // proxy component added to the button's object. onClick takes a UnityAction, so the
            // proxy's Invoke is converted with DelegateSupport before it is added as a listener.
            void BindAction(GameObject owner, Button button, Action action)
            {
                ButtonActionProxy proxy = owner.AddComponent<ButtonActionProxy>();
                proxy.SetId(ButtonActionProxy.Register(action));
                button.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(new Action(proxy.Invoke)));
            }

            // Header
            Text title = AddText(_launderUpgradePopup.transform, "⬆  UPGRADES — " + bizName, 14, FontStyle.Bold, TextAnchor.MiddleCenter, BankTheme.Accent, new Vector2(0.03f, 0.87f), new Vector2(0.9f, 0.98f));
            title.supportRichText = true;

            // Close button
            GameObject closeObj = new GameObject("ClosePop");
            closeObj.transform.SetParent(_launderUpgradePopup.transform, false);
            Image closeImage = closeObj.AddComponent<Image>();
            closeImage.color = new Color(0.8f, 0.2f, 0.2f, 0.9f);
            Stretch(closeObj.GetComponent<RectTransform>(), new Vector2(0.9f, 0.87f), new Vector2(0.98f, 0.98f));
            AddText(closeObj.transform, "✕", 12, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white, Vector2.zero, Vector2.one);
            Button closeButton = closeObj.AddComponent<Button>();
            closeButton.targetGraphic = closeImage;
            // Clearing the field as well as destroying the object means a later call sees no open
            // popup to remove.
            BindAction(closeObj, closeButton, () =>
            {
                if (_launderUpgradePopup != null)
                {
                    Destroy(_launderUpgradePopup);
                }
                _launderUpgradePopup = null;
            });

            // Capacity
            string capacityText = $"CAPACITY: <color=#FFB347>{capacityTierName}</color> ({capacityMultiplier:F1}x)";
            Text capacityLabel = AddText(_launderUpgradePopup.transform, capacityText, 11, FontStyle.Bold, TextAnchor.MiddleLeft, BankTheme.TextPrimary, new Vector2(0.05f, 0.73f), new Vector2(0.95f, 0.85f));
            capacityLabel.supportRichText = true;

            // A null next tier means capacity is at its top tier; a "MAX TIER" line takes the slot
            // of the next-tier line.
            if (nextCapacity != null)
            {
                string nextCapacityText = $"Next: <color=#4CAF50>{nextCapacity.Name}</color> ({nextCapacity.Value:F1}x) — <color=#FFB347>${nextCapacity.Cost:N0}</color>";
                Text nextCapacityLabel = AddText(_launderUpgradePopup.transform, nextCapacityText, 10, FontStyle.Normal, TextAnchor.MiddleLeft, BankTheme.TextSecondary, new Vector2(0.05f, 0.64f), new Vector2(0.95f, 0.73f));
                nextCapacityLabel.supportRichText = true;
            }
            else
            {
                Text maxCapacityLabel = AddText(_launderUpgradePopup.transform, "<color=#4CAF50>✓ MAX TIER</color>", 10, FontStyle.Bold, TextAnchor.MiddleLeft, new Color(0.26f, 0.63f, 0.28f), new Vector2(0.05f, 0.64f), new Vector2(0.95f, 0.73f));
                maxCapacityLabel.supportRichText = true;
            }

            // Speed
            string speedDuration = speedMinutes >= 60 ? $"{speedMinutes / 60}h" : $"{speedMinutes}m";
            string speedText = $"SPEED: <color=#FFB347>{speedTierName}</color> ({speedDuration})";
            Text speedLabel = AddText(_launderUpgradePopup.transform, speedText, 11, FontStyle.Bold, TextAnchor.MiddleLeft, BankTheme.TextPrimary, new Vector2(0.05f, 0.5f), new Vector2(0.95f, 0.62f));
            speedLabel.supportRichText = true;

            if (nextSpeed != null)
            {
                // The next tier's Value is a float number of minutes that is cast to int before
                // formatting: 30f gives "30m" and 120f gives "2h".
                string nextDuration = nextSpeed.Value >= 60f ? $"{(int)nextSpeed.Value / 60}h" : $"{(int)nextSpeed.Value}m";
                string nextSpeedText = $"Next: <color=#4CAF50>{nextSpeed.Name}</color> ({nextDuration}) — <color=#FFB347>${nextSpeed.Cost:N0}</color>";
                Text nextSpeedLabel = AddText(_launderUpgradePopup.transform, nextSpeedText, 10, FontStyle.Normal, TextAnchor.MiddleLeft, BankTheme.TextSecondary, new Vector2(0.05f, 0.41f), new Vector2(0.95f, 0.5f));
                nextSpeedLabel.supportRichText = true;
            }
            else
            {
                Text maxSpeedLabel = AddText(_launderUpgradePopup.transform, "<color=#4CAF50>✓ MAX TIER</color>", 10, FontStyle.Bold, TextAnchor.MiddleLeft, new Color(0.26f, 0.63f, 0.28f), new Vector2(0.05f, 0.41f), new Vector2(0.95f, 0.5f));
                maxSpeedLabel.supportRichText = true;
            }

            // Pay-from row
            GameObject payRow = new GameObject("PayRow");
            payRow.transform.SetParent(_launderUpgradePopup.transform, false);
            payRow.AddComponent<Image>().color = new Color(0.14f, 0.14f, 0.17f, 1f);
            Stretch(payRow.GetComponent<RectTransform>(), new Vector2(0.05f, 0.28f), new Vector2(0.95f, 0.39f));
            AddText(payRow.transform, "Pay from:", 9, FontStyle.Normal, TextAnchor.MiddleLeft, BankTheme.TextDim, new Vector2(0.01f, 0f), new Vector2(0.18f, 1f));

            // The arrows and the selected-account label are only built when at least one payer
            // exists; otherwise a single notice fills the row.
            if (payAccounts.Count > 0)
            {
                GameObject prevObj = new GameObject("PPrev");
                prevObj.transform.SetParent(payRow.transform, false);
                Stretch(prevObj.AddComponent<RectTransform>(), new Vector2(0.18f, 0f), new Vector2(0.26f, 1f));
                Image prevImage = prevObj.AddComponent<Image>();
                prevImage.color = new Color(0.15f, 0.15f, 0.18f, 1f);
                Button prevButton = prevObj.AddComponent<Button>();
                prevButton.targetGraphic = prevImage;
                AddText(prevObj.transform, "◄", 10, FontStyle.Bold, TextAnchor.MiddleCenter, BankTheme.Accent, Vector2.zero, Vector2.one);
                // Moves the selection one step back, then rebuilds the popup so the label and the
                // payer used for purchases both show the new choice.
                BindAction(prevObj, prevButton, () =>
                {
                    CycleLaunderUpgradePayAccount(-1);
                    ShowLaunderUpgradePopup(bizCode, bizName);
                });

                // This index is safe because it came from FindIndex or was set to 0, and the list
                // is known to be non-empty here.
                BankSubAccount selected = payAccounts[_launderUpgradePayIndex];
                string selectedText = $"{selected.FriendlyName} (****{selected.Last4}) - ${selected.Balance:N0}";
                AddText(payRow.transform, selectedText, 9, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.5f, 1f, 0.6f), new Vector2(0.26f, 0f), new Vector2(0.92f, 1f));

                GameObject nextObj = new GameObject("PNext");
                nextObj.transform.SetParent(payRow.transform, false);
                Stretch(nextObj.AddComponent<RectTransform>(), new Vector2(0.92f, 0f), new Vector2(1f, 1f));
                Image nextImage = nextObj.AddComponent<Image>();
                nextImage.color = new Color(0.15f, 0.15f, 0.18f, 1f);
                Button nextButton = nextObj.AddComponent<Button>();
                nextButton.targetGraphic = nextImage;
                AddText(nextObj.transform, "►", 10, FontStyle.Bold, TextAnchor.MiddleCenter, BankTheme.Accent, Vector2.zero, Vector2.one);
                BindAction(nextObj, nextButton, () =>
                {
                    CycleLaunderUpgradePayAccount(1);
                    ShowLaunderUpgradePopup(bizCode, bizName);
                });
            }
            else
            {
                AddText(payRow.transform, "No accounts with balance", 9, FontStyle.Italic, TextAnchor.MiddleCenter, BankTheme.TextDim, new Vector2(0.18f, 0f), Vector2.one);
            }

            // Each button captures upgradeType. PurchaseLaunderUpgrade compares it with
            // "capacity", and any other value is treated as speed.
            void AddUpgradeButton(string objectName, string label, Vector2 min, Vector2 max, string upgradeType)
            {
                GameObject buttonObj = new GameObject(objectName);
                buttonObj.transform.SetParent(_launderUpgradePopup.transform, false);
                Image buttonImage = buttonObj.AddComponent<Image>();
                buttonImage.color = new Color(0.13f, 0.4f, 0.52f, 0.95f);
                Stretch(buttonObj.GetComponent<RectTransform>(), min, max);
                AddText(buttonObj.transform, label, 10, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white, Vector2.zero, Vector2.one);
                Button button = buttonObj.AddComponent<Button>();
                ColorBlock colors = button.colors;
                colors.normalColor = new Color(0.13f, 0.4f, 0.52f, 0.95f);
                colors.highlightedColor = new Color(0.16f, 0.5f, 0.62f, 1f);
                colors.pressedColor = new Color(0.1f, 0.3f, 0.42f, 1f);
                button.colors = colors;
                button.targetGraphic = buttonImage;
                BindAction(buttonObj, button, () => PurchaseLaunderUpgrade(bizCode, bizName, upgradeType));
            }

            // A button appears only when a next tier exists and some account could pay. Whether
            // the chosen account can afford the cost is checked only when the purchase is made.
            bool canUpgradeCapacity = nextCapacity != null && payAccounts.Count > 0;
            bool canUpgradeSpeed = nextSpeed != null && payAccounts.Count > 0;

            if (canUpgradeCapacity)
            {
                AddUpgradeButton("CapBtn", $"UPGRADE CAPACITY ${nextCapacity.Cost:N0}", new Vector2(0.05f, 0.12f), new Vector2(0.48f, 0.25f), "capacity");
            }

            if (canUpgradeSpeed)
            {
                AddUpgradeButton("SpdBtn", $"UPGRADE SPEED ${nextSpeed.Cost:N0}", new Vector2(0.52f, 0.12f), new Vector2(0.95f, 0.25f), "speed");
            }

            // Only the ✕ button is wired to close the popup in this method.
            AddText(_launderUpgradePopup.transform, "Click ✕ or outside to close", 8, FontStyle.Normal, TextAnchor.MiddleCenter, BankTheme.TextDim, new Vector2(0.2f, 0.02f), new Vector2(0.8f, 0.1f));
        }

        /// <summary>
        /// Moves the payer selection by direction and wraps around at either end. It must rebuild
        /// the same filtered list as the popup so the stored index means the same account in both.
        /// </summary>
        [HideFromIl2Cpp]
        private void CycleLaunderUpgradePayAccount(int direction)
        {
            List<BankSubAccount> payAccounts = new List<BankSubAccount>();
            if (_subAccounts != null)
            {
                foreach (BankSubAccount account in _subAccounts)
                {
                    if (account != null && !IsPaperAccount(account) && !IsGameFundsAccount(account) && !IsOnlineGameBalanceAccount(account) && !string.IsNullOrEmpty(account.FriendlyName) && account.Balance > 0f)
                    {
                        payAccounts.Add(account);
                    }
                }
            }

            // With no payers, both the index and the stored account number are left unchanged.
            if (payAccounts.Count == 0)
                return;

            // Wraps the index: with 3 payers, index 0 and direction -1 gives -1, which becomes 2;
            // index 2 and direction +1 gives 3, which becomes 0.
            _launderUpgradePayIndex += direction;
            if (_launderUpgradePayIndex < 0)
                _launderUpgradePayIndex = payAccounts.Count - 1;
            if (_launderUpgradePayIndex >= payAccounts.Count)
                _launderUpgradePayIndex = 0;

            _launderUpgradePayAccount = payAccounts[_launderUpgradePayIndex].AccountNumber;
        }

        /// <summary>
        /// Charges the selected account for the next capacity or speed tier, applies the upgrade,
        /// records it, refreshes the UI and reopens the popup. The payer is looked up again by
        /// account number, so it is the last choice the popup stored. Any exception is caught and
        /// logged as critical.
        /// </summary>
        [HideFromIl2Cpp]
        private void PurchaseLaunderUpgrade(string bizCode, string bizName, string upgradeType)
        {
            try
            {
                float cost = 0f;
                if (upgradeType == "capacity")
                    cost = LaunderingSystem.GetNextCapacityCost(bizCode);
                else
                    cost = LaunderingSystem.GetNextSpeedCost(bizCode);

                // A cost of zero or less is treated as "already at the top tier", and the method
                // stops before any account is touched.
                if (cost <= 0f)
                {
                    DabLogger.Minor(DabLogger.LogModule.LAUNDER, "Upgrade " + upgradeType + " already maxed for " + bizCode);
                    return;
                }

                BankSubAccount payAccount = GetAccountByNumber(_launderUpgradePayAccount);
                if (payAccount == null)
                {
                    DabLogger.Minor(DabLogger.LogModule.LAUNDER, "No pay account selected for upgrade");
                    return;
                }

                // An account may pay its whole balance: a balance of 5,000 with a cost of 5,000
                // passes this check.
                if (payAccount.Balance < cost)
                {
                    DabLogger.Info(DabLogger.LogModule.LAUNDER, $"Insufficient funds for {upgradeType} upgrade: need ${cost:N0}, have ${payAccount.Balance:N0}");
                    return;
                }

                // The deduction is saved before the upgrade is applied through LaunderingSystem,
                // and ApplyAllUpgrades then runs over all upgrades.
                payAccount.Balance -= cost;
                SaveUserBankAccounts();

                if (upgradeType == "capacity")
                    LaunderingSystem.UpgradeCapacity(bizCode);
                else
                    LaunderingSystem.UpgradeSpeed(bizCode);

                LaunderingSystem.ApplyAllUpgrades();

                string transactionType = upgradeType == "capacity"
                    ? "Laundering Capacity Upgrade (" + bizName + ")"
                    : "Laundering Speed Upgrade (" + bizName + ")";
                // Records the charge as a negative amount together with the balance after it. With
                // a cost of 5,000 from 12,000, it logs -5,000 and a balance of 7,000.
                TransactionStorage.LogTransaction(Main.AccountsPath, _currentUser, payAccount.AccountNumber, transactionType, -cost, payAccount.Balance, $"{upgradeType} upgrade for {bizName}: ${cost:N0}", "", "", "", "", 0, "");

                // Refreshes the account list, the dashboard header and the balance HUD, then
                // forces a game save, so every view matches the new balance.
                RebuildAccountsList();
                RefreshDashboardHeader();
                BankBalanceHUD.ForceRefresh();
                ForceGameSave();
                // Reopening filters the payers again. If this purchase brought the payer to zero,
                // it drops out and the selection falls back to the first remaining account.
                ShowLaunderUpgradePopup(bizCode, bizName);

                DabLogger.Success(DabLogger.LogModule.LAUNDER, $"Purchased {upgradeType} upgrade for {bizName}: ${cost:N0} from ****{payAccount.Last4}");
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.LAUNDER, "Upgrade purchase failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Withdraws a game purchase from an account and returns whether it succeeded.
        /// ShopPaymentIntegration is flagged as being inside a banking operation for the whole
        /// call, and the finally block clears the flag on every return path or exception. When the
        /// account is missing or the balance is too low, it logs and returns false without changing
        /// the balance.
        /// </summary>
        public bool TryWithdrawFromAccount(string accountNumber, float amount, string description)
        {
            ShopPaymentIntegration.SetBankingOperation(true);
            try
            {
                BankSubAccount account = GetAccountByNumber(accountNumber);
                if (account == null)
                {
                    DabLogger.Minor(DabLogger.LogModule.TRANS, "Withdrawal failed - account not found", "AccountNumber=" + accountNumber);
                    return false;
                }

                // The check is strictly less-than, so an amount equal to the balance is allowed:
                // 100 from 100 leaves 0 and returns true.
                if (account.Balance < amount)
                {
                    DabLogger.BankInsufficientFunds(accountNumber, amount, account.Balance);
                    return false;
                }

                account.Balance -= amount;
                // The transaction is logged with the new balance before the accounts are saved and
                // the game save is forced.
                TransactionStorage.LogTransaction(Main.AccountsPath, _currentUser, accountNumber, "Game Purchase", -amount, account.Balance, description, "", "", "", "", 0, "");
                SaveUserBankAccounts();
                ForceGameSave();

                // Redraws the detail view only when it is already showing this account, so other
                // open views are left alone.
                if (_currentViewedAccount != null && _currentViewedAccount.AccountNumber == accountNumber)
                {
                    ShowAccountDetails(_currentViewedAccount);
                }

                // The dashboard header is refreshed after every successful withdrawal, whichever
                // account was charged.
                RefreshDashboardHeader();
                DabLogger.BankWithdrawal(accountNumber, amount, account.Balance, "Game Purchase");
                return true;
            }
            finally
            {
                ShopPaymentIntegration.SetBankingOperation(false);
            }
        }

        /// <summary>
        /// Follows the same flow as TryWithdrawFromAccount but passes shop name, shop code, item
        /// list, item count and payment method into the transaction record. It fails silently
        /// without logging and does not refresh the dashboard header.
        /// </summary>
        public bool TryWithdrawFromAccountDetailed(string accountNumber, float amount, string description, string shopName = "", string shopCode = "", string itemsList = "", int totalItems = 0, string paymentMethod = "")
        {
            ShopPaymentIntegration.SetBankingOperation(true);
            try
            {
                BankSubAccount account = GetAccountByNumber(accountNumber);
                // A missing account and a short balance both return false here without changing
                // anything.
                if (account == null || account.Balance < amount)
                {
                    return false;
                }

                account.Balance -= amount;
                // The extra shop fields fill slots that TryWithdrawFromAccount leaves as empty
                // strings or 0.
                TransactionStorage.LogTransaction(Main.AccountsPath, _currentUser, accountNumber, "Game Purchase", -amount, account.Balance, description, "", shopName, shopCode, itemsList, totalItems, paymentMethod);
                SaveUserBankAccounts();
                ForceGameSave();

                if (_currentViewedAccount != null && _currentViewedAccount.AccountNumber == accountNumber)
                {
                    ShowAccountDetails(_currentViewedAccount);
                }

                return true;
            }
            finally
            {
                // Clears the banking-operation flag on every exit, in the same way as
                // TryWithdrawFromAccount.
                ShopPaymentIntegration.SetBankingOperation(false);
            }
        }
    }
}

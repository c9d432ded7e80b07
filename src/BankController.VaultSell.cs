/*
 * Spends money from a bank sub-account on the next online vault upgrade tier, sells a stored vault
 * item into a chosen sub-account through a confirmation modal, and opens the dealer inventory
 * page. The upgrade path filters accounts, checks the tier and the balance, and debits the account
 * before asking OnlineVaultManager to apply the upgrade. On success it logs, notifies, syncs in
 * the background and refreshes the UI; on failure it refunds the charge. The sell modal keeps its
 * state in shared fields (stack id, sell value, eligible accounts, selected index).
 * ShowVaultSellModal must set these before the cycle buttons or PerformVaultSell read them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        #region Online Vault Upgrade
        [HideFromIl2Cpp]
        private void PerformOnlineVaultUpgrade(OnlineVaultUpgradeType upgradeType)
        {
            // Eligible accounts have a non-empty name, do not contain "paper" in any letter case,
            // are not named "game funds" in any case, and hold a positive balance; a null
            // _subAccounts gives an empty list. _onlineVaultUpgradeSelectedAccountIdx is read as a
            // position in this filtered list, so any change to the filter changes which account a
            // given index picks.
            var eligibleAccounts = _subAccounts?.Where(a =>
            {
                if (string.IsNullOrEmpty(a.FriendlyName)) return false;
                string lowerName = a.FriendlyName.ToLowerInvariant();
                return !lowerName.Contains("paper") && lowerName != "game funds" && a.Balance > 0;
            }).ToList() ?? new List<BankSubAccount>();

            // An index past the end of the list counts as no selection. For example, index 2 with
            // only two eligible accounts stops here. A negative index is not tested here.
            if (eligibleAccounts.Count == 0 || _onlineVaultUpgradeSelectedAccountIdx >= eligibleAccounts.Count)
            {
                if (_onlineVaultStatusText != null) _onlineVaultStatusText.text = "No account selected for payment";
                return;
            }

            var selectedAccount = eligibleAccounts[_onlineVaultUpgradeSelectedAccountIdx];
            // Each tier list is indexed by tier number: currentTier is the position of the tier
            // already owned, and the purchase is always the entry at currentTier + 1.
            var tiers = upgradeType == OnlineVaultUpgradeType.Slots ? OnlineVaultManager.SlotUpgradeTiers : OnlineVaultManager.StackUpgradeTiers;
            int currentTier = upgradeType == OnlineVaultUpgradeType.Slots ? OnlineVaultManager.UpgradeState.SlotTier : OnlineVaultManager.UpgradeState.StackTier;

            // With four tiers (indexes 0 to 3), a current tier of 3 is the maximum and stops here.
            // A current tier of 2 goes on to charge tiers[3].Cost.
            if (currentTier >= tiers.Count - 1)
            {
                if (_onlineVaultStatusText != null) _onlineVaultStatusText.text = "Already at max level!";
                return;
            }

            float cost = tiers[currentTier + 1].Cost;
            if (selectedAccount.Balance < cost)
            {
                if (_onlineVaultStatusText != null) _onlineVaultStatusText.text = $"Insufficient funds! Need ${cost:N0}, have ${selectedAccount.Balance:N0}";
                return;
            }

            // The charge is taken and saved before PerformUpgrade runs, so a failed upgrade has to
            // be undone by the refund in the else branch. previousBalance is read after the
            // subtraction, so it holds the balance after the charge.
            selectedAccount.Balance -= cost;
            float previousBalance = selectedAccount.Balance;
            SaveUserBankAccounts();

            if (OnlineVaultManager.PerformUpgrade(upgradeType))
            {
                string upgradeTypeName = upgradeType == OnlineVaultUpgradeType.Slots ? "Slots" : "Stack Size";
                // newTier is the tier just bought; its Value is cast to int only for the log and
                // notification text.
                var newTier = tiers[currentTier + 1];

                TransactionStorage.LogTransaction(Main.AccountsPath, _currentUser, selectedAccount.AccountNumber,
                    "Online Vault Upgrade", -cost, previousBalance,
                    $"Online Vault {upgradeTypeName} upgraded to {newTier.Name} ({(int)newTier.Value})",
                    "", "", "", "", 0, "");

                BankContact.NotifyOnlineVaultUpgrade(upgradeTypeName, $"{newTier.Name} ({(int)newTier.Value})", cost, selectedAccount.FriendlyName);

                // Sync to web API if connected
                if (_webApiAvailable && _webApiUserId > 0)
                {
                    // The user id, upgrade state and vault id are read here on the calling thread,
                    // and the background task uses only these captured values. Any exception from
                    // the sync is swallowed, and the task is not awaited, so a sync failure leaves
                    // the local upgrade and charge in place.
                    int capturedUserId = _webApiUserId;
                    var capturedUpgradeState = OnlineVaultManager.UpgradeState;
                    int capturedVaultId = OnlineVaultManager.ActiveVaultId;

                    Task.Run(() =>
                    {
                        try
                        {
                            WebApiClient.SyncOnlineVaultUpgrades(capturedUserId, capturedUpgradeState, capturedVaultId);
                        }
                        catch { }
                    });
                }

                // Success status is set before the refreshes. RebuildAccountsList shows the
                // reduced balance, the modal and vault display show the new tier, and
                // ForceGameSave persists the change.
                if (_onlineVaultStatusText != null) _onlineVaultStatusText.text = $"Upgraded {upgradeTypeName}!";

                RebuildAccountsList();
                RefreshOnlineVaultUpgradeModal();
                RefreshOnlineVaultDisplay();
                ForceGameSave();
            }
            else
            {
                // Refund restores the balance to its value before the charge, and the save repeats
                // so the stored accounts match again.
                selectedAccount.Balance += cost;
                SaveUserBankAccounts();
                ForceGameSave();
                if (_onlineVaultStatusText != null) _onlineVaultStatusText.text = "Upgrade failed!";
            }
        }
        #endregion
        #region Vault Sell Modal
        [HideFromIl2Cpp]
        private void ShowVaultSellModal(string stackId, string itemName, float sellValue)
        {
            // The stack id and sell value are kept in fields because PerformVaultSell runs later
            // from a button click and reads them then. The sell value is used as passed in and is
            // not recomputed at sale time.
            _vaultSellCurrentStackId = stackId;
            _vaultSellCurrentValue = sellValue;
            // The modal is built only on the first call; later calls reuse the same objects and
            // only update their text and state.
            if (_vaultSellModal == null) BuildVaultSellModal();
            // This filter differs from the upgrade filter. "Paper" is matched case-sensitively,
            // "Game Funds" is compared ignoring case, and there is no balance requirement, so an
            // empty account can receive the sale proceeds.
            _vaultSellEligibleAccounts = _subAccounts.Where(a => !string.IsNullOrEmpty(a.FriendlyName) && !a.FriendlyName.Contains("Paper") && !a.FriendlyName.Equals("Game Funds", System.StringComparison.OrdinalIgnoreCase)).ToList();
            // Selection and the confirmation toggle are reset on every opening, so each sale needs
            // a fresh checkbox tick even for the same item.
            _vaultSellSelectedAccountIndex = 0;
            if (_vaultSellItemName != null) _vaultSellItemName.text = itemName;
            if (_vaultSellValueText != null) _vaultSellValueText.text = $"Sell Value: ${sellValue:N0} (50% of market value)";
            if (_vaultSellConfirmToggle != null) _vaultSellConfirmToggle.isOn = false;
            RefreshVaultSellModal();
            _vaultSellModal.SetActive(true);
        }

        [HideFromIl2Cpp]
        private void BuildVaultSellModal()
        {
            // Every element is placed with anchors given as fractions of its parent, and offsets
            // are zeroed so it fills exactly that anchored area and scales with the modal.
            var venomYellow = new Color(0.91f, 0.73f, 0.29f);
            
            // Main modal container
            _vaultSellModal = CreateBox(_modalDim.transform, new Vector2(0.25f, 0.25f), new Vector2(0.75f, 0.75f));
            _vaultSellModal.name = "VaultSellModal";
            ApplyModernModalShell(_vaultSellModal);
            _vaultSellModal.GetComponent<Image>().color = new Color(0.04f, 0.04f, 0.06f, 1f);

            // Title
            var titleText = CreateText(_vaultSellModal.transform, "\U0001f4e6 SELL ITEM", 18, FontStyle.Bold, TextAnchor.MiddleCenter, venomYellow);
            titleText.rectTransform.anchorMin = new Vector2(0.1f, 0.85f);
            titleText.rectTransform.anchorMax = new Vector2(0.9f, 0.95f);
            titleText.rectTransform.offsetMin = Vector2.zero;
            titleText.rectTransform.offsetMax = Vector2.zero;

            // Item name
            _vaultSellItemName = CreateText(_vaultSellModal.transform, "Item Name", 14, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            _vaultSellItemName.rectTransform.anchorMin = new Vector2(0.1f, 0.72f);
            _vaultSellItemName.rectTransform.anchorMax = new Vector2(0.9f, 0.82f);
            _vaultSellItemName.rectTransform.offsetMin = Vector2.zero;
            _vaultSellItemName.rectTransform.offsetMax = Vector2.zero;

            // Sell value
            _vaultSellValueText = CreateText(_vaultSellModal.transform, "Sell Value: $0", 12, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.5f, 0.8f, 0.5f));
            _vaultSellValueText.rectTransform.anchorMin = new Vector2(0.1f, 0.62f);
            _vaultSellValueText.rectTransform.anchorMax = new Vector2(0.9f, 0.72f);
            _vaultSellValueText.rectTransform.offsetMin = Vector2.zero;
            _vaultSellValueText.rectTransform.offsetMax = Vector2.zero;

            // "Deposit To:" label
            var depositToLabel = CreateText(_vaultSellModal.transform, "Deposit To:", 11, FontStyle.Bold, TextAnchor.MiddleCenter, BankTheme.TextSecondary);
            depositToLabel.rectTransform.anchorMin = new Vector2(0.1f, 0.52f);
            depositToLabel.rectTransform.anchorMax = new Vector2(0.9f, 0.6f);
            depositToLabel.rectTransform.offsetMin = Vector2.zero;
            depositToLabel.rectTransform.offsetMax = Vector2.zero;

            // Account selector row (< account name >)
            var prevBtn = new GameObject("PrevAccBtn");
            prevBtn.transform.SetParent(_vaultSellModal.transform, false);
            var prevRect = prevBtn.AddComponent<RectTransform>();
            prevRect.anchorMin = new Vector2(0.1f, 0.42f); prevRect.anchorMax = new Vector2(0.2f, 0.52f);
            prevRect.offsetMin = Vector2.zero; prevRect.offsetMax = Vector2.zero;
            var prevButton = prevBtn.AddComponent<Button>();
            var prevBg = prevBtn.AddComponent<Image>(); prevBg.color = new Color(0.15f, 0.15f, 0.18f, 1f);
            prevButton.targetGraphic = prevBg;
            var prevText = CreateText(prevBtn.transform, "◀", 14, FontStyle.Bold, TextAnchor.MiddleCenter, venomYellow);
            prevText.rectTransform.anchorMin = Vector2.zero; prevText.rectTransform.anchorMax = Vector2.one;
            prevText.rectTransform.offsetMin = Vector2.zero; prevText.rectTransform.offsetMax = Vector2.zero;
            prevButton.onClick.AddListener(new Action(() => CycleVaultSellAccount(-1)));

            _vaultSellAccountLabel = CreateText(_vaultSellModal.transform, "No Account", 10, FontStyle.Normal, TextAnchor.MiddleCenter, Color.white);
            _vaultSellAccountLabel.rectTransform.anchorMin = new Vector2(0.21f, 0.42f);
            _vaultSellAccountLabel.rectTransform.anchorMax = new Vector2(0.79f, 0.52f);
            _vaultSellAccountLabel.rectTransform.offsetMin = Vector2.zero;
            _vaultSellAccountLabel.rectTransform.offsetMax = Vector2.zero;

            var nextBtn = new GameObject("NextAccBtn");
            nextBtn.transform.SetParent(_vaultSellModal.transform, false);
            var nextRect = nextBtn.AddComponent<RectTransform>();
            nextRect.anchorMin = new Vector2(0.8f, 0.42f); nextRect.anchorMax = new Vector2(0.9f, 0.52f);
            nextRect.offsetMin = Vector2.zero; nextRect.offsetMax = Vector2.zero;
            var nextButton = nextBtn.AddComponent<Button>();
            var nextBg = nextBtn.AddComponent<Image>(); nextBg.color = new Color(0.15f, 0.15f, 0.18f, 1f);
            nextButton.targetGraphic = nextBg;
            var nextText = CreateText(nextBtn.transform, "▶", 14, FontStyle.Bold, TextAnchor.MiddleCenter, venomYellow);
            nextText.rectTransform.anchorMin = Vector2.zero; nextText.rectTransform.anchorMax = Vector2.one;
            nextText.rectTransform.offsetMin = Vector2.zero; nextText.rectTransform.offsetMax = Vector2.zero;
            nextButton.onClick.AddListener(new Action(() => CycleVaultSellAccount(1)));

            // Warning text
            var warningText = CreateText(_vaultSellModal.transform, "⚠ WARNING: You will only receive 50% of the item's market value.", 10, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.9f, 0.6f, 0.3f));
            warningText.rectTransform.anchorMin = new Vector2(0.05f, 0.3f);
            warningText.rectTransform.anchorMax = new Vector2(0.95f, 0.40f);
            warningText.rectTransform.offsetMin = Vector2.zero;
            warningText.rectTransform.offsetMax = Vector2.zero;

            // Confirmation checkbox
            var checkboxBtn = new GameObject("ConfirmToggle");
            checkboxBtn.transform.SetParent(_vaultSellModal.transform, false);
            var checkboxRect = checkboxBtn.AddComponent<RectTransform>();
            checkboxRect.anchorMin = new Vector2(0.15f, 0.2f); checkboxRect.anchorMax = new Vector2(0.85f, 0.28f);
            checkboxRect.offsetMin = Vector2.zero; checkboxRect.offsetMax = Vector2.zero;

            var checkboxBgObj = new GameObject("CheckboxBg");
            checkboxBgObj.transform.SetParent(checkboxBtn.transform, false);
            var bgRect = checkboxBgObj.AddComponent<RectTransform>();
            bgRect.anchorMin = new Vector2(0f, 0.15f); bgRect.anchorMax = new Vector2(0.08f, 0.85f);
            bgRect.offsetMin = Vector2.zero; bgRect.offsetMax = Vector2.zero;
            var bgImage = checkboxBgObj.AddComponent<Image>();
            bgImage.color = new Color(0.15f, 0.15f, 0.18f, 1f);

            var checkmarkObj = new GameObject("Checkmark");
            checkmarkObj.transform.SetParent(checkboxBgObj.transform, false);
            var checkmarkRect = checkmarkObj.AddComponent<RectTransform>();
            checkmarkRect.anchorMin = new Vector2(0.15f, 0.15f); checkmarkRect.anchorMax = new Vector2(0.85f, 0.85f);
            checkmarkRect.offsetMin = Vector2.zero; checkmarkRect.offsetMax = Vector2.zero;
            var checkmarkImage = checkmarkObj.AddComponent<Image>();
            checkmarkImage.color = venomYellow;

            // The Toggle uses the background image as its clickable target and the checkmark as
            // its graphic, so the checkmark is visible only while isOn is true.
            _vaultSellConfirmToggle = checkboxBtn.AddComponent<Toggle>();
            _vaultSellConfirmToggle.targetGraphic = bgImage;
            _vaultSellConfirmToggle.graphic = checkmarkImage;
            _vaultSellConfirmToggle.isOn = false;

            var checkboxLabel = CreateText(checkboxBtn.transform, "I understand and want to sell this item", 10, FontStyle.Normal, TextAnchor.MiddleLeft, BankTheme.TextSecondary);
            checkboxLabel.rectTransform.anchorMin = new Vector2(0.1f, 0f);
            checkboxLabel.rectTransform.anchorMax = new Vector2(1f, 1f);
            checkboxLabel.rectTransform.offsetMin = Vector2.zero;
            checkboxLabel.rectTransform.offsetMax = Vector2.zero;

            // Buttons row: Cancel (left) and Sell (right)
            var cancelBtn = new GameObject("CancelBtn");
            cancelBtn.transform.SetParent(_vaultSellModal.transform, false);
            var cancelRect = cancelBtn.AddComponent<RectTransform>();
            cancelRect.anchorMin = new Vector2(0.15f, 0.05f); cancelRect.anchorMax = new Vector2(0.45f, 0.15f);
            cancelRect.offsetMin = Vector2.zero; cancelRect.offsetMax = Vector2.zero;
            
            var cancelBg = cancelBtn.AddComponent<Image>(); cancelBg.color = new Color(0.25f, 0.2f, 0.2f, 1f);
            var cancelButton = cancelBtn.AddComponent<Button>(); cancelButton.targetGraphic = cancelBg;
            var cancelText = CreateText(cancelBtn.transform, "CANCEL", 11, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.8f, 0.5f, 0.5f));
            cancelText.rectTransform.anchorMin = Vector2.zero; cancelText.rectTransform.anchorMax = Vector2.one;
            cancelText.rectTransform.offsetMin = Vector2.zero; cancelText.rectTransform.offsetMax = Vector2.zero;
            // Cancel only hides the modal. The stored stack id and value stay until the next
            // ShowVaultSellModal overwrites them.
            cancelButton.onClick.AddListener(new Action(() => _vaultSellModal.SetActive(false)));

            var sellBtn = new GameObject("SellBtn");
            sellBtn.transform.SetParent(_vaultSellModal.transform, false);
            var sellRect = sellBtn.AddComponent<RectTransform>();
            sellRect.anchorMin = new Vector2(0.55f, 0.05f); sellRect.anchorMax = new Vector2(0.85f, 0.15f);
            sellRect.offsetMin = Vector2.zero; sellRect.offsetMax = Vector2.zero;
            
            var sellBg = sellBtn.AddComponent<Image>(); sellBg.color = new Color(0.25f, 0.3f, 0.15f, 1f);
            _vaultSellButton = sellBtn.AddComponent<Button>(); _vaultSellButton.targetGraphic = sellBg;
            var sellText = CreateText(sellBtn.transform, "SELL ITEM", 11, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.6f, 0.8f, 0.4f));
            sellText.rectTransform.anchorMin = Vector2.zero; sellText.rectTransform.anchorMax = Vector2.one;
            sellText.rectTransform.offsetMin = Vector2.zero; sellText.rectTransform.offsetMax = Vector2.zero;
            // Sell reads the toggle and current selection when clicked; all checks happen in
            // PerformVaultSell, not in the button setup.
            _vaultSellButton.onClick.AddListener(new Action(PerformVaultSell));

            // Hidden after building; ShowVaultSellModal activates it once fields and labels are
            // filled in.
            _vaultSellModal.SetActive(false);
        }

        [HideFromIl2Cpp]
        private void RefreshVaultSellModal()
        {
            // With no eligible accounts only the label changes, and the selected index is left as
            // it is.
            if (_vaultSellEligibleAccounts.Count == 0)
            {
                if (_vaultSellAccountLabel != null) _vaultSellAccountLabel.text = "No eligible accounts";
                return;
            }
            // An out-of-range index falls back to the first account, then the label shows its name
            // and balance on two lines.
            if (_vaultSellSelectedAccountIndex >= _vaultSellEligibleAccounts.Count) _vaultSellSelectedAccountIndex = 0;
            var account = _vaultSellEligibleAccounts[_vaultSellSelectedAccountIndex];
            if (_vaultSellAccountLabel != null) _vaultSellAccountLabel.text = $"{account.FriendlyName}\n${account.Balance:N0}";
        }

        [HideFromIl2Cpp]
        private void CycleVaultSellAccount(int direction)
        {
            if (_vaultSellEligibleAccounts.Count == 0) return;
            // The index wraps at both ends: with three accounts, index 0 and direction -1 gives 2,
            // and index 2 and +1 gives 0. A step larger than one that overshoots jumps to an end
            // instead of wrapping by remainder.
            _vaultSellSelectedAccountIndex += direction;
            if (_vaultSellSelectedAccountIndex < 0) _vaultSellSelectedAccountIndex = _vaultSellEligibleAccounts.Count - 1;
            if (_vaultSellSelectedAccountIndex >= _vaultSellEligibleAccounts.Count) _vaultSellSelectedAccountIndex = 0;
            RefreshVaultSellModal();
        }

        [HideFromIl2Cpp]
        private void PerformVaultSell()
        {
            // Messages from this method go to _storageVaultStatusText, not to any text inside the
            // sell modal. An unchecked box leaves the modal open.
            if (_vaultSellConfirmToggle == null || !_vaultSellConfirmToggle.isOn)
            {
                if (_storageVaultStatusText != null) _storageVaultStatusText.text = "Please confirm the sale by checking the box";
                return;
            }
            if (_vaultSellEligibleAccounts.Count == 0 || _vaultSellSelectedAccountIndex >= _vaultSellEligibleAccounts.Count)
            {
                if (_storageVaultStatusText != null) _storageVaultStatusText.text = "No account selected!";
                return;
            }
            // The item is looked up again by stack id because it may have left the vault while the
            // modal was open. If it is gone, the modal closes without any money moving.
            var item = StorageVaultManager.StoredItems.FirstOrDefault(i => i.StackId == _vaultSellCurrentStackId);
            if (item == null)
            {
                if (_storageVaultStatusText != null) _storageVaultStatusText.text = "Item no longer exists in vault!";
                _vaultSellModal.SetActive(false);
                return;
            }
            // Account details, previous balance, item name and quantity are captured before
            // SellVaultItem, since the stored item may no longer be available to read afterwards.
            var selectedAccount = _vaultSellEligibleAccounts[_vaultSellSelectedAccountIndex];
            string transactionAccountId = selectedAccount.AccountNumber;
            string accountName = selectedAccount.FriendlyName;
            float previousBalance = selectedAccount.Balance;
            float sellValue = _vaultSellCurrentValue;
            string itemName = StorageVaultManager.GetItemDisplayName(item.ItemID);
            int quantity = item.Quantity;
            
            // A null result from SellVaultItem means the sale did not happen. The account is not
            // credited and the modal closes.
            var soldItem = StorageVaultManager.SellVaultItem(_vaultSellCurrentStackId);
            if (soldItem == null)
            {
                if (_storageVaultStatusText != null) _storageVaultStatusText.text = "Failed to sell item!";
                _vaultSellModal.SetActive(false);
                return;
            }
            
            // The credit is the value captured when the modal opened. For example, a sell value of
            // 500 on a balance of 1,200 gives a new balance of 1,700, logged as +500 with 1,700 as
            // the resulting balance.
            selectedAccount.Balance += sellValue;
            float newBalance = selectedAccount.Balance;
            
            // Accounts are saved and the list rebuilt before logging and notifying. The
            // notification receives both the balance before and after the credit.
            SaveUserBankAccounts();
            RebuildAccountsList();
            TransactionStorage.LogTransaction(Main.AccountsPath, _currentUser, transactionAccountId, "Misc Item Sale", sellValue, newBalance, $"Sold {quantity}x {itemName} at 50% value", "", "", "", "", 0, "");
            BankContact.NotifyMiscSale(itemName, quantity, sellValue, previousBalance, newBalance, accountName);
            
            // The modal closes and the vault display refreshes after the status text is set.
            // ForceGameSave then persists the removal of the item.
            if (_storageVaultStatusText != null) _storageVaultStatusText.text = $"Sold {quantity}x {itemName} for ${sellValue:N0}!";
            _vaultSellModal.SetActive(false);
            RefreshStorageVaultDisplay();
            ForceGameSave();
        }
        #endregion

        #region Dealer Inventory Control
        [HideFromIl2Cpp]
        private void OnDealerInventoryClicked()
        {
            // Saved dealer upgrades are applied before the page is built or refreshed, so the
            // selector and display show their effect. The page is created only once under
            // _modalDim. The selector is refreshed before the page is shown, and the inventory
            // display after.
            DealerInventoryManager.ApplyAllSavedUpgrades();
            if (_dealerInventoryPage == null) BuildDealerInventoryPage(_modalDim.transform);
            RefreshDealerSelector();
            _dealerInventoryPage.SetActive(true);
            RefreshDealerInventoryDisplay();
        }

        #endregion
    }
}

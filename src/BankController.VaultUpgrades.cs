/*
 * Builds and drives the vault upgrade modal on the storage vault page. The modal has a
 * payment-account picker and three upgrade rows: slots, stack size and weight.
 * BuildVaultUpgradeModal creates the widgets once, stores the text fields the other methods
 * rewrite, and leaves the modal hidden. RefreshVaultUpgradeModal fills those fields from
 * StorageVaultManager and from the eligible-account list at the index the arrow buttons cycle.
 * Each UPGRADE button calls PerformVaultUpgrade, which checks tier, account and balance, debits
 * the account, applies the upgrade, then logs, notifies, refreshes and saves, or refunds if the
 * upgrade fails.
 */
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;
using UnityEngine.UI;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        #region Vault Upgrade Modal

/// <summary>
/// Must run before RefreshVaultUpgradeModal and before the modal is shown, since those methods
/// write to the text fields assigned here. The slot, stack and weight texts set here are
/// placeholder values; RefreshVaultUpgradeModal replaces them all with live values.
/// </summary>
[HideFromIl2Cpp]
        private void BuildVaultUpgradeModal()
        {
            // Each row takes its accent colour for its header and its "Next" line, so the three
            // rows can be told apart.
            var goldAccent = new Color(0.91f, 0.73f, 0.29f);
            var blueAccent = new Color(0.55f, 0.75f, 0.95f);
            var purpleAccent = new Color(0.75f, 0.55f, 0.75f);


            // The anchors are fractions of the storage vault page, so the modal covers the middle
            // 80% of the width and 70% of the height at any screen size.
            _vaultUpgradeModal = CreateBox(_storageVaultPage.transform, new Vector2(0.10f, 0.15f), new Vector2(0.90f, 0.85f));
            _vaultUpgradeModal.name = "VaultUpgradeModal";
            _vaultUpgradeModal.GetComponent<Image>().color = new Color(0.06f, 0.06f, 0.08f, 0.98f);
            var modalOutline = _vaultUpgradeModal.AddComponent<Outline>();
            modalOutline.effectColor = goldAccent;
            modalOutline.effectDistance = new Vector2(2f, -2f);


            // Each text sets its anchors and then zeroes both offsets. This makes the rect fill
            // exactly the anchored fraction of its parent; without the zeroing, the offsets left
            // by the creation helper would still apply.
            var title = CreateText(_vaultUpgradeModal.transform, "VAULT UPGRADES", 18, FontStyle.Bold, TextAnchor.MiddleCenter, goldAccent);
            title.rectTransform.anchorMin = new Vector2(0.05f, 0.88f);
            title.rectTransform.anchorMax = new Vector2(0.95f, 0.97f);
            title.rectTransform.offsetMin = Vector2.zero;
            title.rectTransform.offsetMax = Vector2.zero;


            // The close button only hides the modal. It keeps all widgets and the selected account
            // index, so reopening shows the same state.
            CreateAccountDetailActionButton(_vaultUpgradeModal.transform, "CloseUpgradeModal", "?",
                new Vector2(0.90f, 0.88f), new Vector2(0.98f, 0.97f), () => _vaultUpgradeModal.SetActive(false));


            // The account strip splits its width into a label (2–25%), the selected account text
            // (26–74%) and two arrow buttons (75–90%).
            var accountFrame = CreateBox(_vaultUpgradeModal.transform, new Vector2(0.05f, 0.76f), new Vector2(0.95f, 0.86f));
            accountFrame.GetComponent<Image>().color = new Color(0.08f, 0.08f, 0.10f, 1f);

            var accLabel = CreateText(accountFrame.transform, "Payment Account:", 11, FontStyle.Bold, TextAnchor.MiddleLeft, BankTheme.TextSecondary);
            accLabel.rectTransform.anchorMin = new Vector2(0.02f, 0f);
            accLabel.rectTransform.anchorMax = new Vector2(0.25f, 1f);
            accLabel.rectTransform.offsetMin = Vector2.zero;
            accLabel.rectTransform.offsetMax = Vector2.zero;

            // RefreshVaultUpgradeModal overwrites this placeholder with either the selected
            // account or "No eligible accounts".
            _vaultUpgradeAccountLabel = CreateText(accountFrame.transform, "No accounts available", 11, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            _vaultUpgradeAccountLabel.rectTransform.anchorMin = new Vector2(0.26f, 0f);
            _vaultUpgradeAccountLabel.rectTransform.anchorMax = new Vector2(0.74f, 1f);
            _vaultUpgradeAccountLabel.rectTransform.offsetMin = Vector2.zero;
            _vaultUpgradeAccountLabel.rectTransform.offsetMax = Vector2.zero;

            // Steps of -1 and +1 move through the eligible accounts, and CycleVaultUpgradeAccount
            // wraps at both ends.
            CreateAccountDetailActionButton(accountFrame.transform, "AccLeftBtn", "<",
                new Vector2(0.75f, 0.15f), new Vector2(0.82f, 0.85f), () => CycleVaultUpgradeAccount(-1));
            CreateAccountDetailActionButton(accountFrame.transform, "AccRightBtn", ">",
                new Vector2(0.83f, 0.15f), new Vector2(0.90f, 0.85f), () => CycleVaultUpgradeAccount(1));


            // The three upgrade rows are stacked down the modal in the same layout: header at the
            // top, current value in the middle, next value at the bottom, cost in the centre
            // column and the button on the right.
            var slotsFrame = CreateBox(_vaultUpgradeModal.transform, new Vector2(0.05f, 0.52f), new Vector2(0.95f, 0.74f));
            slotsFrame.GetComponent<Image>().color = new Color(0.08f, 0.07f, 0.06f, 1f);
            var slotsOutline = slotsFrame.AddComponent<Outline>();
            slotsOutline.effectColor = new Color(0.35f, 0.28f, 0.14f, 0.5f);
            slotsOutline.effectDistance = new Vector2(1f, -1f);

            var slotsHeader = CreateText(slotsFrame.transform, "STORAGE SLOTS", 14, FontStyle.Bold, TextAnchor.MiddleLeft, goldAccent);
            slotsHeader.rectTransform.anchorMin = new Vector2(0.03f, 0.65f);
            slotsHeader.rectTransform.anchorMax = new Vector2(0.4f, 0.95f);
            slotsHeader.rectTransform.offsetMin = Vector2.zero;
            slotsHeader.rectTransform.offsetMax = Vector2.zero;

            _vaultUpgradeSlotsCurrent = CreateText(slotsFrame.transform, "Current: 6 slots", 11, FontStyle.Normal, TextAnchor.MiddleLeft, BankTheme.TextSecondary);
            _vaultUpgradeSlotsCurrent.rectTransform.anchorMin = new Vector2(0.03f, 0.35f);
            _vaultUpgradeSlotsCurrent.rectTransform.anchorMax = new Vector2(0.35f, 0.65f);
            _vaultUpgradeSlotsCurrent.rectTransform.offsetMin = Vector2.zero;
            _vaultUpgradeSlotsCurrent.rectTransform.offsetMax = Vector2.zero;

            _vaultUpgradeSlotsNext = CreateText(slotsFrame.transform, "Next: 12 slots", 11, FontStyle.Normal, TextAnchor.MiddleLeft, goldAccent);
            _vaultUpgradeSlotsNext.rectTransform.anchorMin = new Vector2(0.03f, 0.05f);
            _vaultUpgradeSlotsNext.rectTransform.anchorMax = new Vector2(0.35f, 0.35f);
            _vaultUpgradeSlotsNext.rectTransform.offsetMin = Vector2.zero;
            _vaultUpgradeSlotsNext.rectTransform.offsetMax = Vector2.zero;

            _vaultUpgradeSlotsCost = CreateText(slotsFrame.transform, "$5,000", 12, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            _vaultUpgradeSlotsCost.rectTransform.anchorMin = new Vector2(0.5f, 0.05f);
            _vaultUpgradeSlotsCost.rectTransform.anchorMax = new Vector2(0.7f, 0.95f);
            _vaultUpgradeSlotsCost.rectTransform.offsetMin = Vector2.zero;
            _vaultUpgradeSlotsCost.rectTransform.offsetMax = Vector2.zero;

            // isPrimary is passed only to the three UPGRADE buttons. Each button passes its own
            // UpgradeType, and PerformVaultUpgrade uses that type for its checks, its cost and its
            // log text.
            CreateAccountDetailActionButton(slotsFrame.transform, "UpgradeSlotsBtn", "UPGRADE",
                new Vector2(0.72f, 0.2f), new Vector2(0.96f, 0.8f), () => PerformVaultUpgrade(StorageVaultManager.UpgradeType.Slots), isPrimary: true);


            var stackFrame = CreateBox(_vaultUpgradeModal.transform, new Vector2(0.05f, 0.28f), new Vector2(0.95f, 0.5f));
            stackFrame.GetComponent<Image>().color = new Color(0.06f, 0.07f, 0.09f, 1f);
            var stackOutline = stackFrame.AddComponent<Outline>();
            stackOutline.effectColor = new Color(0.2f, 0.3f, 0.4f, 0.5f);
            stackOutline.effectDistance = new Vector2(1f, -1f);

            var stackHeader = CreateText(stackFrame.transform, "STACK SIZE", 14, FontStyle.Bold, TextAnchor.MiddleLeft, blueAccent);
            stackHeader.rectTransform.anchorMin = new Vector2(0.03f, 0.65f);
            stackHeader.rectTransform.anchorMax = new Vector2(0.4f, 0.95f);
            stackHeader.rectTransform.offsetMin = Vector2.zero;
            stackHeader.rectTransform.offsetMax = Vector2.zero;

            _vaultUpgradeStackCurrent = CreateText(stackFrame.transform, "Current: 10 per stack", 11, FontStyle.Normal, TextAnchor.MiddleLeft, BankTheme.TextSecondary);
            _vaultUpgradeStackCurrent.rectTransform.anchorMin = new Vector2(0.03f, 0.35f);
            _vaultUpgradeStackCurrent.rectTransform.anchorMax = new Vector2(0.35f, 0.65f);
            _vaultUpgradeStackCurrent.rectTransform.offsetMin = Vector2.zero;
            _vaultUpgradeStackCurrent.rectTransform.offsetMax = Vector2.zero;

            _vaultUpgradeStackNext = CreateText(stackFrame.transform, "Next: 25 per stack", 11, FontStyle.Normal, TextAnchor.MiddleLeft, blueAccent);
            _vaultUpgradeStackNext.rectTransform.anchorMin = new Vector2(0.03f, 0.05f);
            _vaultUpgradeStackNext.rectTransform.anchorMax = new Vector2(0.35f, 0.35f);
            _vaultUpgradeStackNext.rectTransform.offsetMin = Vector2.zero;
            _vaultUpgradeStackNext.rectTransform.offsetMax = Vector2.zero;

            _vaultUpgradeStackCost = CreateText(stackFrame.transform, "$3,000", 12, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            _vaultUpgradeStackCost.rectTransform.anchorMin = new Vector2(0.5f, 0.05f);
            _vaultUpgradeStackCost.rectTransform.anchorMax = new Vector2(0.7f, 0.95f);
            _vaultUpgradeStackCost.rectTransform.offsetMin = Vector2.zero;
            _vaultUpgradeStackCost.rectTransform.offsetMax = Vector2.zero;

            CreateAccountDetailActionButton(stackFrame.transform, "UpgradeStackBtn", "UPGRADE",
                new Vector2(0.72f, 0.2f), new Vector2(0.96f, 0.8f), () => PerformVaultUpgrade(StorageVaultManager.UpgradeType.StackSize), isPrimary: true);


            var weightFrame = CreateBox(_vaultUpgradeModal.transform, new Vector2(0.05f, 0.04f), new Vector2(0.95f, 0.26f));
            weightFrame.GetComponent<Image>().color = new Color(0.08f, 0.06f, 0.08f, 1f);
            var weightOutline = weightFrame.AddComponent<Outline>();
            weightOutline.effectColor = new Color(0.35f, 0.2f, 0.35f, 0.5f);
            weightOutline.effectDistance = new Vector2(1f, -1f);

            var weightHeader = CreateText(weightFrame.transform, "WEIGHT CAPACITY", 14, FontStyle.Bold, TextAnchor.MiddleLeft, purpleAccent);
            weightHeader.rectTransform.anchorMin = new Vector2(0.03f, 0.65f);
            weightHeader.rectTransform.anchorMax = new Vector2(0.4f, 0.95f);
            weightHeader.rectTransform.offsetMin = Vector2.zero;
            weightHeader.rectTransform.offsetMax = Vector2.zero;

            _vaultUpgradeWeightCurrent = CreateText(weightFrame.transform, "Current: 50 lbs", 11, FontStyle.Normal, TextAnchor.MiddleLeft, BankTheme.TextSecondary);
            _vaultUpgradeWeightCurrent.rectTransform.anchorMin = new Vector2(0.03f, 0.35f);
            _vaultUpgradeWeightCurrent.rectTransform.anchorMax = new Vector2(0.35f, 0.65f);
            _vaultUpgradeWeightCurrent.rectTransform.offsetMin = Vector2.zero;
            _vaultUpgradeWeightCurrent.rectTransform.offsetMax = Vector2.zero;

            _vaultUpgradeWeightNext = CreateText(weightFrame.transform, "Next: 100 lbs", 11, FontStyle.Normal, TextAnchor.MiddleLeft, purpleAccent);
            _vaultUpgradeWeightNext.rectTransform.anchorMin = new Vector2(0.03f, 0.05f);
            _vaultUpgradeWeightNext.rectTransform.anchorMax = new Vector2(0.35f, 0.35f);
            _vaultUpgradeWeightNext.rectTransform.offsetMin = Vector2.zero;
            _vaultUpgradeWeightNext.rectTransform.offsetMax = Vector2.zero;

            _vaultUpgradeWeightCost = CreateText(weightFrame.transform, "$4,000", 12, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            _vaultUpgradeWeightCost.rectTransform.anchorMin = new Vector2(0.5f, 0.05f);
            _vaultUpgradeWeightCost.rectTransform.anchorMax = new Vector2(0.7f, 0.95f);
            _vaultUpgradeWeightCost.rectTransform.offsetMin = Vector2.zero;
            _vaultUpgradeWeightCost.rectTransform.offsetMax = Vector2.zero;

            CreateAccountDetailActionButton(weightFrame.transform, "UpgradeWeightBtn", "UPGRADE",
                new Vector2(0.72f, 0.2f), new Vector2(0.96f, 0.8f), () => PerformVaultUpgrade(StorageVaultManager.UpgradeType.WeightLimit), isPrimary: true);

            // The modal starts hidden, so building it does not show it. Some other caller has to
            // activate it.
            _vaultUpgradeModal.SetActive(false);
        }

/// <summary>
/// The account text and the three upgrade rows are refreshed independently of each other. Each row
/// is guarded by a null check on its "Current" text only, and its "Next" and cost texts are assumed
/// to have been built with it. When a tier cannot be upgraded any further, the row shows "MAXED
/// OUT" and "-" in place of the next value and its cost.
/// </summary>
[HideFromIl2Cpp]
        private void RefreshVaultUpgradeModal()
        {
            // The index is checked against Count as well as Count > 0, so a list that has shrunk
            // below the stored index shows "No eligible accounts" instead of throwing.
            if (_vaultUpgradeEligibleAccounts.Count > 0 && _vaultUpgradeSelectedAccountIndex < _vaultUpgradeEligibleAccounts.Count)
            {
                var acc = _vaultUpgradeEligibleAccounts[_vaultUpgradeSelectedAccountIndex];
                // N0 formats the balance with group separators and no decimals; for example,
                // 12500.4 is shown as "12,500".
                _vaultUpgradeAccountLabel.text = $"{acc.FriendlyName} (****{acc.Last4}) - ${acc.Balance:N0}";
            }
            else
            {
                _vaultUpgradeAccountLabel.text = "No eligible accounts";
            }


            if (_vaultUpgradeSlotsCurrent != null)
            {
                _vaultUpgradeSlotsCurrent.text = $"Current: {StorageVaultManager.MaxSlots} slots";
                if (StorageVaultManager.CanUpgradeSlots)
                {
                    var next = StorageVaultManager.NextSlotTierInfo;
                    // The cast to int truncates any fractional part of the tier value before it is
                    // shown.
                    _vaultUpgradeSlotsNext.text = $"Next: {(int)next.Value} slots";
                    _vaultUpgradeSlotsCost.text = $"${next.Cost:N0}";
                }
                else
                {
                    _vaultUpgradeSlotsNext.text = "MAXED OUT";
                    _vaultUpgradeSlotsCost.text = "-";
                }
            }

            if (_vaultUpgradeStackCurrent != null)
            {
                // A stack size of 9999 or more is shown as "Unlimited". The same threshold is used
                // below for the next tier and in PerformVaultUpgrade's log text, so all three
                // places agree.
                var stack = StorageVaultManager.MaxStackSize;
                _vaultUpgradeStackCurrent.text = stack >= 9999 ? "Current: Unlimited" : $"Current: {stack} per stack";
                if (StorageVaultManager.CanUpgradeStack)
                {
                    var next = StorageVaultManager.NextStackTierInfo;
                    int nextVal = (int)next.Value;
                    _vaultUpgradeStackNext.text = nextVal >= 9999 ? "Next: Unlimited" : $"Next: {nextVal} per stack";
                    _vaultUpgradeStackCost.text = $"${next.Cost:N0}";
                }
                else
                {
                    _vaultUpgradeStackNext.text = "MAXED OUT";
                    _vaultUpgradeStackCost.text = "-";
                }
            }

            if (_vaultUpgradeWeightCurrent != null)
            {
                // F0 rounds the weight to a whole number for display; for example, 50.0 is shown
                // as "50 lbs".
                _vaultUpgradeWeightCurrent.text = $"Current: {StorageVaultManager.MaxWeight:F0} lbs";
                if (StorageVaultManager.CanUpgradeWeight)
                {
                    var next = StorageVaultManager.NextWeightTierInfo;
                    _vaultUpgradeWeightNext.text = $"Next: {next.Value:F0} lbs";
                    _vaultUpgradeWeightCost.text = $"${next.Cost:N0}";
                }
                else
                {
                    _vaultUpgradeWeightNext.text = "MAXED OUT";
                    _vaultUpgradeWeightCost.text = "-";
                }
            }
        }

/// <summary>
/// The index wraps in both directions. With three accounts, -1 from index 0 gives -1, which resets
/// to 2, and +1 from index 2 gives 3, which resets to 0. An empty list returns early, so the index
/// is left unchanged and no refresh happens.
/// </summary>
[HideFromIl2Cpp]
        private void CycleVaultUpgradeAccount(int direction)
        {
            if (_vaultUpgradeEligibleAccounts.Count == 0) return;

            _vaultUpgradeSelectedAccountIndex += direction;
            if (_vaultUpgradeSelectedAccountIndex < 0) _vaultUpgradeSelectedAccountIndex = _vaultUpgradeEligibleAccounts.Count - 1;
            if (_vaultUpgradeSelectedAccountIndex >= _vaultUpgradeEligibleAccounts.Count) _vaultUpgradeSelectedAccountIndex = 0;

            RefreshVaultUpgradeModal();
        }

/// <summary>
/// The checks run in order: tier maxed, then no account, then insufficient funds. Each failure
/// writes a status message and returns before any money moves. Only the maxed case also closes the
/// modal.
/// </summary>
[HideFromIl2Cpp]
        private void PerformVaultUpgrade(StorageVaultManager.UpgradeType upgradeType)
        {
            if (!StorageVaultManager.CanUpgradeType(upgradeType))
            {
                if (_storageVaultStatusText != null) _storageVaultStatusText.text = $"Already at maximum {upgradeType}!";
                _vaultUpgradeModal.SetActive(false);
                return;
            }

            // Matches the guard in RefreshVaultUpgradeModal, so a stale index cannot be used to
            // index the list.
            if (_vaultUpgradeEligibleAccounts.Count == 0 || _vaultUpgradeSelectedAccountIndex >= _vaultUpgradeEligibleAccounts.Count)
            {
                if (_storageVaultStatusText != null) _storageVaultStatusText.text = "No payment account selected!";
                return;
            }

            // The number and name are captured before the balance changes, and the same values are
            // used for the transaction log and the notification.
            var selectedIndex = _vaultUpgradeSelectedAccountIndex;
            var selectedAccount = _vaultUpgradeEligibleAccounts[selectedIndex];
            var acctNum = selectedAccount.AccountNumber;
            var acctName = selectedAccount.FriendlyName;


            // The cost comes from StorageVaultManager for this upgrade type. A balance exactly
            // equal to the cost passes the check and leaves the account at zero.
            var cost = StorageVaultManager.GetUpgradeCost(upgradeType);
            if (selectedAccount.Balance < cost)
            {
                if (_storageVaultStatusText != null) _storageVaultStatusText.text = $"Insufficient funds! Need ${cost:N0}";
                return;
            }


            var upgradeName = upgradeType switch
            {
                StorageVaultManager.UpgradeType.Slots => "Storage Slots",
                StorageVaultManager.UpgradeType.StackSize => "Stack Size",
                StorageVaultManager.UpgradeType.WeightLimit => "Weight Capacity",
                _ => "Vault"
            };
            // The text for the next tier is built before UpgradeVault runs, so it describes the
            // tier being bought. Read afterwards, the next-tier info would refer to the tier after
            // that. A null tier info falls back to 0.
            var upgradeValue = upgradeType switch
            {
                StorageVaultManager.UpgradeType.Slots => $"{StorageVaultManager.NextSlotTierInfo?.Value ?? 0} slots",
                StorageVaultManager.UpgradeType.StackSize => StorageVaultManager.NextStackTierInfo?.Value >= 9999 ? "Unlimited" : $"{StorageVaultManager.NextStackTierInfo?.Value ?? 0} per stack",
                StorageVaultManager.UpgradeType.WeightLimit => $"{StorageVaultManager.NextWeightTierInfo?.Value ?? 0} lbs",
                _ => ""
            };


            // The account is debited and saved before the upgrade is applied. If UpgradeVault
            // returns false, the else branch adds back exactly the same cost and saves again. For
            // example, a balance of 8,000 with a cost of 5,000 is saved as 3,000, then restored to
            // 8,000.
            selectedAccount.Balance -= cost;
            var newBal = selectedAccount.Balance;
            SaveUserBankAccounts();


            // The second argument is passed as null.
            if (StorageVaultManager.UpgradeVault(upgradeType, null))
            {

                // The amount is logged as negative, as a debit, together with the balance after
                // the debit. The remaining fields are empty strings and a zero.
                TransactionStorage.LogTransaction(
                    Main.AccountsPath, _currentUser, acctNum,
                    "Vault Upgrade", -cost, newBal,
                    $"Vault {upgradeName} upgraded to {upgradeValue}", "", "", "", "", 0, "");


                // The notification is sent only when the NotifyVaultUpgrades flag is set. The
                // logging above happens either way.
                if (NotifyVaultUpgrades)
                    BankContact.NotifyVaultUpgrade(upgradeName, upgradeValue, cost, acctName);


                if (_storageVaultStatusText != null) _storageVaultStatusText.text = $"Upgraded {upgradeName}!";
                // Refreshes the accounts list for the new balance, the modal for the new tier and
                // cost, and the vault page for the new limits, then forces a game save so the
                // upgraded state is written out.
                RebuildAccountsList();
                RefreshVaultUpgradeModal();
                RefreshStorageVaultDisplay();
                ForceGameSave();
            }
            else
            {

                // Undoes the debit made before UpgradeVault, saves the accounts again and forces a
                // game save. Nothing is logged and no notification is sent on this path.
                selectedAccount.Balance += cost;
                SaveUserBankAccounts();
                ForceGameSave();
                if (_storageVaultStatusText != null) _storageVaultStatusText.text = "Upgrade failed!";
            }
        }

/// <summary>
/// Builds the weight info modal lazily on its first request, so later calls reuse the same object
/// and only show it.
/// </summary>
[HideFromIl2Cpp]
        private void ShowWeightInfoModal()
        {
            if (_vaultWeightInfoModal == null)
            {
                BuildWeightInfoModal();
            }
            _vaultWeightInfoModal.SetActive(true);
        }

        #endregion
    }
}

/*
 * Drives the online vault part of the bank UI: confirming a withdrawal, the upgrade modal with its
 * payment-account picker, the sync-result callback and the vault selector row. Item, tier and
 * vault data comes from OnlineVaultManager, and withdraw and vault-switch requests go back through
 * it; results come back as callbacks that only update status text. The upgrade modal is built
 * once, on first show, and stored in fields. Each later show reuses those fields and refreshes
 * them in place. The account buttons and vault buttons are rebuilt from scratch on every refresh
 * by destroying the container's children and creating new ones.
 */
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace DradeNor
{
    /// <summary>
    /// Manages the Dope Assed Banking in-game UI and all tab pages.
    /// </summary>
    public partial class BankController : MonoBehaviour
    {
        /// <summary>Confirms an online vault withdraw from the modal.</summary>
        [HideFromIl2Cpp]
        private void ConfirmOnlineVaultWithdraw()
        {
            // No stack has been chosen for withdrawal, so nothing is sent and the modal is left as
            // it is.
            if (string.IsNullOrEmpty(_onlineVaultWithdrawStackId))
                return;

            // The slider value is truncated by the int cast, so 7.9 would send 7. Without a
            // slider, the whole stored maximum is withdrawn.
            int qty = _onlineVaultWithdrawSlider != null ? (int)_onlineVaultWithdrawSlider.value : _onlineVaultWithdrawMaxQty;
            // The fallback name is used only in the status message.
            string itemName = _onlineVaultWithdrawItemName ?? "Item";

            // The modal is hidden before the request goes out, so progress and result appear on
            // the page's status text.
            if (_onlineVaultWithdrawModal != null)
                _onlineVaultWithdrawModal.SetActive(false);

            if (_onlineVaultStatusText != null)
                _onlineVaultStatusText.text = $"Withdrawing {qty}x {itemName}...";

            int userId = _webApiUserId;
            // The callback ignores success and qtyWithdrawn and only shows the returned message;
            // this method does not reload vault contents itself.
            OnlineVaultManager.WithdrawFromOnline(
                _onlineVaultWithdrawStackId,
                qty,
                userId,
                (success, qtyWithdrawn, message) =>
                {
                    // This is null-checked again inside the callback, which runs when the manager
                    // reports the result rather than during this call.
                    if (_onlineVaultStatusText != null)
                        _onlineVaultStatusText.text = message;
                });
        }

        /// <summary>Shows the online vault upgrade modal.</summary>
        [HideFromIl2Cpp]
        private void ShowOnlineVaultUpgradeModal()
        {
            // The modal is built lazily on first use. Build leaves it inactive, so the refresh
            // below must run before it is activated.
            if (_onlineVaultUpgradeModal == null)
                BuildOnlineVaultUpgradeModal();

            // Refreshing before showing replaces the placeholder texts written by Build with the
            // current tiers, costs and accounts.
            RefreshOnlineVaultUpgradeModal();
            _onlineVaultUpgradeModal.SetActive(true);
        }

        /// <summary>Builds the online vault upgrade modal.</summary>
        [HideFromIl2Cpp]
        private void BuildOnlineVaultUpgradeModal()
        {
            // This accent colour is shared by the panel outline, the title and both upgrade button
            // labels.
            Color ACCENT = new(0.36f, 0.72f, 0.68f);

            // The modal is parented to the vault page, so it covers only that page. SetParent with
            // false keeps the new RectTransform's local layout instead of preserving world
            // position.
            _onlineVaultUpgradeModal = new GameObject("OnlineVaultUpgradeModal");
            _onlineVaultUpgradeModal.transform.SetParent(_onlineVaultPage.transform, false);
            var modalRt = _onlineVaultUpgradeModal.AddComponent<RectTransform>();
            // Anchors of 0..1 with zero offsets stretch the element over its whole parent; the
            // same pattern is repeated for the dimmer, button labels and text fills.
            modalRt.anchorMin = Vector2.zero;
            modalRt.anchorMax = Vector2.one;
            modalRt.offsetMin = Vector2.zero;
            modalRt.offsetMax = Vector2.zero;

            // The dimmer is a full-cover image at 0.7 alpha. Its Image receives raycasts, so
            // clicks outside the panel hit the dimmer's button and close the modal instead of
            // reaching the page below.
            var dimmer = new GameObject("Dimmer");
            dimmer.transform.SetParent(_onlineVaultUpgradeModal.transform, false);
            var dimmerRt = dimmer.AddComponent<RectTransform>();
            dimmerRt.anchorMin = Vector2.zero;
            dimmerRt.anchorMax = Vector2.one;
            dimmerRt.offsetMin = Vector2.zero;
            dimmerRt.offsetMax = Vector2.zero;
            var dimmerImg = dimmer.AddComponent<Image>();
            dimmerImg.color = new Color(0, 0, 0, 0.7f);

            var dimmerBtn = dimmer.AddComponent<UnityEngine.UI.Button>();
            // Each listener is a managed Action converted by DelegateSupport.ConvertDelegate into
            // a UnityAction that the Il2Cpp UnityEvent can hold; every button in this file uses
            // this pattern.
            dimmerBtn.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(new Action(() => _onlineVaultUpgradeModal.SetActive(false))));

            var modal = new GameObject("Panel");
            modal.transform.SetParent(_onlineVaultUpgradeModal.transform, false);
            var panelRt = modal.AddComponent<RectTransform>();
            // The panel's anchors are fractions of the modal; the upper corner sits at 85% of the
            // width and height.
            panelRt.anchorMin = new Vector2(DRAG_THRESHOLD_TIME, DRAG_THRESHOLD_TIME);
            panelRt.anchorMax = new Vector2(0.85f, 0.85f);
            panelRt.offsetMin = Vector2.zero;
            panelRt.offsetMax = Vector2.zero;
            var panelImg = modal.AddComponent<Image>();
            panelImg.color = new Color(0.06f, 0.08f, 0.10f, 1);

            var panelOutline = modal.AddComponent<UnityEngine.UI.Outline>();
            panelOutline.effectColor = ACCENT;
            panelOutline.effectDistance = new Vector2(2, -2);

            // CreateText returns a Text component whose RectTransform is then anchored to a
            // horizontal band of the panel; the title occupies the top band, from 0.88 to 0.98 of
            // the height.
            var titleText = CreateText(modal.transform, "? ONLINE VAULT UPGRADES", 16, FontStyle.Bold,
                TextAnchor.MiddleCenter, ACCENT);
            titleText.rectTransform.anchorMin = new Vector2(0.05f, 0.88f);
            titleText.rectTransform.anchorMax = new Vector2(0.95f, 0.98f);
            titleText.rectTransform.offsetMin = Vector2.zero;
            titleText.rectTransform.offsetMax = Vector2.zero;

            // The label texts here are placeholders. The Text is kept in a field so
            // RefreshOnlineVaultUpgradeModal can overwrite it with the real current tier.
            _onlineVaultUpgradeSlotsText = CreateText(modal.transform, "Slots: Basic (10)", 11, FontStyle.Bold,
                TextAnchor.MiddleLeft, Color.white);
            _onlineVaultUpgradeSlotsText.rectTransform.anchorMin = new Vector2(0.05f, 0.72f);
            _onlineVaultUpgradeSlotsText.rectTransform.anchorMax = new Vector2(0.55f, 0.82f);
            _onlineVaultUpgradeSlotsText.rectTransform.offsetMin = Vector2.zero;
            _onlineVaultUpgradeSlotsText.rectTransform.offsetMax = Vector2.zero;

            _onlineVaultUpgradeSlotsNextText = CreateText(modal.transform, "Next: Expanded (20) � $3,000", 9, FontStyle.Italic,
                TextAnchor.MiddleLeft, BankTheme.TextDim);
            _onlineVaultUpgradeSlotsNextText.rectTransform.anchorMin = new Vector2(0.05f, 0.62f);
            _onlineVaultUpgradeSlotsNextText.rectTransform.anchorMax = new Vector2(0.55f, 0.72f);
            _onlineVaultUpgradeSlotsNextText.rectTransform.offsetMin = Vector2.zero;
            _onlineVaultUpgradeSlotsNextText.rectTransform.offsetMax = Vector2.zero;

            // The upgrade buttons sit in a right-hand column (x 0.58 to 0.93), vertically level
            // with the two text rows of their section.
            var upgradeSlotsBtn = new GameObject("UpgradeSlotsBtn");
            upgradeSlotsBtn.transform.SetParent(modal.transform, false);
            var slotBtnRt = upgradeSlotsBtn.AddComponent<RectTransform>();
            slotBtnRt.anchorMin = new Vector2(0.58f, 0.64f);
            slotBtnRt.anchorMax = new Vector2(0.93f, 0.8f);
            slotBtnRt.offsetMin = Vector2.zero;
            slotBtnRt.offsetMax = Vector2.zero;
            var slotBtnImg = upgradeSlotsBtn.AddComponent<Image>();
            slotBtnImg.color = new Color(0.15f, 0.35f, 0.30f, 1);
            // The Button is stored so the refresh can disable it once the last tier is reached.
            _onlineVaultUpgradeSlotsBtn = upgradeSlotsBtn.AddComponent<UnityEngine.UI.Button>();
            _onlineVaultUpgradeSlotsBtn.targetGraphic = slotBtnImg;
            var slotBtnText = CreateText(upgradeSlotsBtn.transform, "UPGRADE SLOTS", 10, FontStyle.Bold,
                TextAnchor.MiddleCenter, ACCENT);
            slotBtnText.rectTransform.anchorMin = Vector2.zero;
            slotBtnText.rectTransform.anchorMax = Vector2.one;
            slotBtnText.rectTransform.offsetMin = Vector2.zero;
            slotBtnText.rectTransform.offsetMax = Vector2.zero;
            // Clicking starts the slot upgrade through PerformOnlineVaultUpgrade; the modal stays
            // open.
            _onlineVaultUpgradeSlotsBtn.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(new Action(() => PerformOnlineVaultUpgrade(OnlineVaultUpgradeType.Slots))));

            // A one-percent-high bar separates the slot section (above 0.59) from the stack
            // section (below 0.58).
            var divider = new GameObject("Divider");
            divider.transform.SetParent(modal.transform, false);
            var divRt = divider.AddComponent<RectTransform>();
            divRt.anchorMin = new Vector2(0.05f, 0.58f);
            divRt.anchorMax = new Vector2(0.95f, 0.59f);
            divRt.offsetMin = Vector2.zero;
            divRt.offsetMax = Vector2.zero;
            var divImg = divider.AddComponent<Image>();
            divImg.color = new Color(0.15f, 0.25f, 0.23f, 1);

            // The stack section repeats the slot section's layout 0.28 lower, with its own fields
            // for the refresh to fill.
            _onlineVaultUpgradeStackText = CreateText(modal.transform, "Stack: Basic (20)", 11, FontStyle.Bold,
                TextAnchor.MiddleLeft, Color.white);
            _onlineVaultUpgradeStackText.rectTransform.anchorMin = new Vector2(0.05f, 0.44f);
            _onlineVaultUpgradeStackText.rectTransform.anchorMax = new Vector2(0.55f, 0.54f);
            _onlineVaultUpgradeStackText.rectTransform.offsetMin = Vector2.zero;
            _onlineVaultUpgradeStackText.rectTransform.offsetMax = Vector2.zero;

            _onlineVaultUpgradeStackNextText = CreateText(modal.transform, "Next: Expanded (50) � $2,000", 9, FontStyle.Italic,
                TextAnchor.MiddleLeft, BankTheme.TextDim);
            _onlineVaultUpgradeStackNextText.rectTransform.anchorMin = new Vector2(0.05f, 0.34f);
            _onlineVaultUpgradeStackNextText.rectTransform.anchorMax = new Vector2(0.55f, 0.44f);
            _onlineVaultUpgradeStackNextText.rectTransform.offsetMin = Vector2.zero;
            _onlineVaultUpgradeStackNextText.rectTransform.offsetMax = Vector2.zero;

            var upgradeStackBtn = new GameObject("UpgradeStackBtn");
            upgradeStackBtn.transform.SetParent(modal.transform, false);
            var stackBtnRt = upgradeStackBtn.AddComponent<RectTransform>();
            stackBtnRt.anchorMin = new Vector2(0.58f, 0.36f);
            stackBtnRt.anchorMax = new Vector2(0.93f, 0.52f);
            stackBtnRt.offsetMin = Vector2.zero;
            stackBtnRt.offsetMax = Vector2.zero;
            var stackBtnImg = upgradeStackBtn.AddComponent<Image>();
            stackBtnImg.color = new Color(0.15f, 0.35f, 0.30f, 1);
            _onlineVaultUpgradeStackBtn = upgradeStackBtn.AddComponent<UnityEngine.UI.Button>();
            _onlineVaultUpgradeStackBtn.targetGraphic = stackBtnImg;
            var stackBtnText = CreateText(upgradeStackBtn.transform, "UPGRADE STACK", 10, FontStyle.Bold,
                TextAnchor.MiddleCenter, ACCENT);
            stackBtnText.rectTransform.anchorMin = Vector2.zero;
            stackBtnText.rectTransform.anchorMax = Vector2.one;
            stackBtnText.rectTransform.offsetMin = Vector2.zero;
            stackBtnText.rectTransform.offsetMax = Vector2.zero;
            // This button requests the StackSize upgrade type; the slot button requests Slots.
            _onlineVaultUpgradeStackBtn.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(new Action(() => PerformOnlineVaultUpgrade(OnlineVaultUpgradeType.StackSize))));

            _onlineVaultUpgradeAccountText = CreateText(modal.transform, "Select payment account:", 9, FontStyle.Bold,
                TextAnchor.MiddleLeft, BankTheme.TextDim);
            _onlineVaultUpgradeAccountText.rectTransform.anchorMin = new Vector2(0.05f, 0.22f);
            _onlineVaultUpgradeAccountText.rectTransform.anchorMax = new Vector2(0.95f, 0.30f);
            _onlineVaultUpgradeAccountText.rectTransform.offsetMin = Vector2.zero;
            _onlineVaultUpgradeAccountText.rectTransform.offsetMax = Vector2.zero;

            // This container starts empty. RefreshOnlineVaultUpgradeAccounts destroys and
            // recreates its children on every refresh, within the band from 0.08 to 0.22.
            _onlineVaultUpgradeAccountsParent = new GameObject("AccountsArea");
            _onlineVaultUpgradeAccountsParent.transform.SetParent(modal.transform, false);
            var accRt = _onlineVaultUpgradeAccountsParent.AddComponent<RectTransform>();
            accRt.anchorMin = new Vector2(0.05f, 0.08f);
            accRt.anchorMax = new Vector2(0.95f, 0.22f);
            accRt.offsetMin = Vector2.zero;
            accRt.offsetMax = Vector2.zero;

            // Close, like the dimmer, only deactivates the modal. The GameObject and its stored
            // fields survive for the next show.
            var closeBtnGo = new GameObject("CloseBtn");
            closeBtnGo.transform.SetParent(modal.transform, false);
            var closeBtnRt = closeBtnGo.AddComponent<RectTransform>();
            closeBtnRt.anchorMin = new Vector2(0.35f, 0.01f);
            closeBtnRt.anchorMax = new Vector2(0.65f, 0.07f);
            closeBtnRt.offsetMin = Vector2.zero;
            closeBtnRt.offsetMax = Vector2.zero;
            var closeBtnImg = closeBtnGo.AddComponent<Image>();
            closeBtnImg.color = new Color(DRAG_THRESHOLD_TIME, DRAG_THRESHOLD_TIME, 0.18f, 1);
            var closeBtn = closeBtnGo.AddComponent<UnityEngine.UI.Button>();
            closeBtn.targetGraphic = closeBtnImg;
            var closeText = CreateText(closeBtnGo.transform, "CLOSE", 11, FontStyle.Bold,
                TextAnchor.MiddleCenter, BankTheme.TextDim);
            closeText.rectTransform.anchorMin = Vector2.zero;
            closeText.rectTransform.anchorMax = Vector2.one;
            closeText.rectTransform.offsetMin = Vector2.zero;
            closeText.rectTransform.offsetMax = Vector2.zero;
            closeBtn.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(new Action(() => _onlineVaultUpgradeModal.SetActive(false))));

            // The modal is built hidden; ShowOnlineVaultUpgradeModal activates it after
            // refreshing.
            _onlineVaultUpgradeModal.SetActive(false);
        }

        /// <summary>Refreshes the online vault upgrade modal with current state.</summary>
        [HideFromIl2Cpp]
        private void RefreshOnlineVaultUpgradeModal()
        {
            // Each tier list is indexed by the matching tier number in UpgradeState: the current
            // tier is at that index and the next tier at index + 1.
            var slotTiers = OnlineVaultManager.SlotUpgradeTiers;
            var stackTiers = OnlineVaultManager.StackUpgradeTiers;
            var state = OnlineVaultManager.UpgradeState;

            // If the tier index is past the list, the current-tier label keeps its previous text.
            if (state.SlotTier < slotTiers.Count)
            {
                var tier = slotTiers[state.SlotTier];
                if (_onlineVaultUpgradeSlotsText != null)
                    _onlineVaultUpgradeSlotsText.text = $"Slots: {tier.Name} ({(int)tier.Value})";
            }

            // A next tier exists only below the last index. With 3 tiers, SlotTier 1 shows tier 2
            // and enables the button, while SlotTier 2 shows MAX LEVEL and disables it; an empty
            // list also lands in the MAX LEVEL branch.
            if (state.SlotTier < slotTiers.Count - 1)
            {
                var nextTier = slotTiers[state.SlotTier + 1];
                if (_onlineVaultUpgradeSlotsNextText != null)
                    _onlineVaultUpgradeSlotsNextText.text = $"Next: {nextTier.Name} ({(int)nextTier.Value}) � ${nextTier.Cost:N0}";
                if (_onlineVaultUpgradeSlotsBtn != null)
                    _onlineVaultUpgradeSlotsBtn.interactable = true;
            }
            else
            {
                if (_onlineVaultUpgradeSlotsNextText != null)
                    _onlineVaultUpgradeSlotsNextText.text = "MAX LEVEL";
                if (_onlineVaultUpgradeSlotsBtn != null)
                    _onlineVaultUpgradeSlotsBtn.interactable = false;
            }

            // Stack tiers follow exactly the same current/next/max rules as slot tiers.
            if (state.StackTier < stackTiers.Count)
            {
                var tier = stackTiers[state.StackTier];
                if (_onlineVaultUpgradeStackText != null)
                    _onlineVaultUpgradeStackText.text = $"Stack: {tier.Name} ({(int)tier.Value})";
            }

            if (state.StackTier < stackTiers.Count - 1)
            {
                var nextTier = stackTiers[state.StackTier + 1];
                if (_onlineVaultUpgradeStackNextText != null)
                    _onlineVaultUpgradeStackNextText.text = $"Next: {nextTier.Name} ({(int)nextTier.Value}) � ${nextTier.Cost:N0}";
                if (_onlineVaultUpgradeStackBtn != null)
                    _onlineVaultUpgradeStackBtn.interactable = true;
            }
            else
            {
                if (_onlineVaultUpgradeStackNextText != null)
                    _onlineVaultUpgradeStackNextText.text = "MAX LEVEL";
                if (_onlineVaultUpgradeStackBtn != null)
                    _onlineVaultUpgradeStackBtn.interactable = false;
            }

            // The account buttons are rebuilt on every modal refresh, so the balances shown are
            // read fresh each time the modal opens.
            RefreshOnlineVaultUpgradeAccounts();
        }

        /// <summary>Refreshes the account selection in the upgrade modal.</summary>
        [HideFromIl2Cpp]
        private void RefreshOnlineVaultUpgradeAccounts()
        {
            // The container exists only after the modal has been built; before that there is
            // nothing to refresh.
            if (_onlineVaultUpgradeAccountsParent == null)
                return;

            // Object.Destroy takes effect at the end of the frame, so the old buttons briefly
            // coexist with the new ones created below. Going by index from the end removes every
            // child either way.
            for (int i = _onlineVaultUpgradeAccountsParent.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(_onlineVaultUpgradeAccountsParent.transform.GetChild(i).gameObject);

            // Only accounts usable for payment are listed: a name that is non-empty, does not
            // contain "paper" in any case, is not "game funds", and a positive balance. For
            // example, "Paper Trading" holding 500 and "Savings" holding 0 are both dropped. A
            // null _subAccounts gives an empty list.
            var realAccounts = _subAccounts?.Where(a =>
                !string.IsNullOrEmpty(a.FriendlyName) &&
                !a.FriendlyName.ToLowerInvariant().Contains("paper") &&
                a.FriendlyName.ToLowerInvariant() != "game funds" &&
                a.Balance > 0).ToList() ?? new List<BankSubAccount>();

            // With no eligible account, a message replaces the buttons, and the stored selection
            // index is left untouched.
            if (realAccounts.Count == 0)
            {
                var noAcctText = CreateText(_onlineVaultUpgradeAccountsParent.transform, "No accounts with funds available",
                    9, FontStyle.Italic, TextAnchor.MiddleCenter, BankTheme.TextDim);
                noAcctText.rectTransform.anchorMin = Vector2.zero;
                noAcctText.rectTransform.anchorMax = Vector2.one;
                noAcctText.rectTransform.offsetMin = Vector2.zero;
                noAcctText.rectTransform.offsetMax = Vector2.zero;
                return;
            }

            // The selection is a position in this filtered list, not an account id. It resets to
            // the first account when it falls outside, for example index 2 when only 2 accounts
            // remain.
            if (_onlineVaultUpgradeSelectedAccountIdx >= realAccounts.Count)
                _onlineVaultUpgradeSelectedAccountIdx = 0;

            // At most three account buttons are shown, sharing the width equally. With 2 accounts
            // each gets 0.5, and button 0 spans 0.01 to 0.49 after the 0.01 gaps.
            float accWidth = 1f / Math.Min(realAccounts.Count, 3);
            for (int i = 0; i < Math.Min(realAccounts.Count, 3); i++)
            {
                // A per-iteration copy is needed because a C# for-loop variable is shared across
                // iterations; capturing i directly would give every click handler the final value.
                int idx = i;
                var acct = realAccounts[i];

                var accBtnGo = new GameObject($"AccBtn_{i}");
                accBtnGo.transform.SetParent(_onlineVaultUpgradeAccountsParent.transform, false);
                var accBtnRt = accBtnGo.AddComponent<RectTransform>();
                accBtnRt.anchorMin = new Vector2(i * accWidth + 0.01f, 0.05f);
                accBtnRt.anchorMax = new Vector2((i + 1) * accWidth - 0.01f, 0.95f);
                accBtnRt.offsetMin = Vector2.zero;
                accBtnRt.offsetMax = Vector2.zero;

                // The selected account is drawn with the teal fill and white text; all the others
                // use the dark fill and dim text.
                bool isSelected = idx == _onlineVaultUpgradeSelectedAccountIdx;
                var accBtnImg = accBtnGo.AddComponent<Image>();
                accBtnImg.color = isSelected ?
                    new Color(DRAG_THRESHOLD_TIME, 0.35f, 0.30f, 1) :
                    new Color(0.10f, 0.12f, 0.14f, 1);

                var accBtn = accBtnGo.AddComponent<UnityEngine.UI.Button>();
                accBtn.targetGraphic = accBtnImg;
                // A click stores the new index and rebuilds the whole row, which is how the
                // highlight moves. This destroys the clicked button itself, with the destruction
                // deferred to frame end.
                accBtn.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(new Action(() =>
                {
                    _onlineVaultUpgradeSelectedAccountIdx = idx;
                    RefreshOnlineVaultUpgradeAccounts();
                })));

                // Each label has two lines: the account name, then the balance with N0 grouping
                // and no decimals.
                string accName = $"{acct.FriendlyName}\n${acct.Balance:N0}";
                var accBtnText = CreateText(accBtnGo.transform, accName, 8, FontStyle.Bold,
                    TextAnchor.MiddleCenter, isSelected ? Color.white : BankTheme.TextDim);
                accBtnText.rectTransform.anchorMin = Vector2.zero;
                accBtnText.rectTransform.anchorMax = Vector2.one;
                accBtnText.rectTransform.offsetMin = Vector2.zero;
                accBtnText.rectTransform.offsetMax = Vector2.zero;
            }
        }

        // ???????????????????????????????????????????????????????????????
        // Callback: Online Vault Sync Completed
        // ???????????????????????????????????????????????????????????????
        [HideFromIl2Cpp]
        private void HandleOnlineVaultSyncCompleted(string error)
        {
            // A null error means the sync succeeded; any non-null string is treated as a failure
            // message.
            if (_onlineVaultSyncText != null)
            {
                if (error == null)
                {
                    // A LastSyncTime still at DateTime.MinValue shows the plain "Synced" wording;
                    // any recorded time shows "Just synced".
                    DateTime ts = OnlineVaultManager.LastSyncTime;
                    _onlineVaultSyncText.text = ts == DateTime.MinValue ? "Synced" : "Just synced";
                }
                else
                {
                    _onlineVaultSyncText.text = "Sync failed";
                    // Failures are also logged at Minor level under the VAULT module, with the raw
                    // error text.
                    DabLogger.Minor(DabLogger.LogModule.VAULT, "Online vault sync failed: " + error);
                }
            }

            // The full error goes to the status line even when the sync label is absent, so a
            // failure is still visible there.
            if (error != null && _onlineVaultStatusText != null)
            {
                _onlineVaultStatusText.text = "Sync failed: " + error;
            }
        }

        /// <summary>Refreshes the online vault selector with current vault data.</summary>
        [HideFromIl2Cpp]
        private void RefreshOnlineVaultSelector()
        {
            // Without the selector container there is nothing to rebuild.
            if (_onlineVaultSelectorParent == null)
                return;

            // Destroy existing children
            for (int i = _onlineVaultSelectorParent.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(_onlineVaultSelectorParent.transform.GetChild(i).gameObject);

            // Each vault's Id is compared against ActiveVaultId to decide which button is
            // highlighted.
            var allVaults = OnlineVaultManager.AllVaults;
            int activeVaultId = OnlineVaultManager.ActiveVaultId;

            // With no vaults, a single message fills the row and no buttons are created.
            if (allVaults.Count == 0)
            {
                var noVaultText = CreateText(_onlineVaultSelectorParent.transform, $"No vaults � create one on the website",
                    8, FontStyle.Italic, TextAnchor.MiddleCenter, BankTheme.TextDim);
                noVaultText.rectTransform.anchorMin = Vector2.zero;
                noVaultText.rectTransform.anchorMax = Vector2.one;
                noVaultText.rectTransform.offsetMin = Vector2.zero;
                noVaultText.rectTransform.offsetMax = Vector2.zero;
                return;
            }

            // Up to five vault buttons share the row. With 4 vaults each gets 0.25, so button 1
            // spans 0.255 to 0.495. maxVaults is at least 1 here, so the division is defined.
            int maxVaults = Math.Min(allVaults.Count, 5);
            float vaultWidth = 1f / maxVaults;

            // This flag is computed once per rebuild from the total vault count and captured by
            // every click handler. It chooses which message explains a click on the already-active
            // vault.
            bool hasSingleGameVault = allVaults.Count <= 1;
            
            for (int i = 0; i < maxVaults; i++)
            {
                var vault = allVaults[i];
                bool isActive = vault.Id == activeVaultId;

                var vaultBtnGo = new GameObject($"VaultBtn_{vault.Id}");
                vaultBtnGo.transform.SetParent(_onlineVaultSelectorParent.transform, false);
                var vaultBtnRt = vaultBtnGo.AddComponent<RectTransform>();
                vaultBtnRt.anchorMin = new Vector2(i * vaultWidth + 0.005f, 0.05f);
                vaultBtnRt.anchorMax = new Vector2((i + 1) * vaultWidth - 0.005f, 0.95f);
                vaultBtnRt.offsetMin = Vector2.zero;
                vaultBtnRt.offsetMax = Vector2.zero;

                var vaultBtnImg = vaultBtnGo.AddComponent<Image>();
                vaultBtnImg.color = isActive ?
                    new Color(DRAG_THRESHOLD_TIME, 0.35f, 0.30f, 1) :
                    new Color(0.08f, 0.10f, 0.12f, 1);

                var vaultBtn = vaultBtnGo.AddComponent<UnityEngine.UI.Button>();
                vaultBtn.targetGraphic = vaultBtnImg;
                // The handler captures the id value, not the loop's vault object.
                int capturedVaultId = vault.Id;
                vaultBtn.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(new Action(() =>
                {
                    // Clicks are ignored, with no message, unless the web API is available and a
                    // positive user id is set.
                    if (_webApiAvailable && _webApiUserId > 0)
                    {
                        // The check reads the manager's active id at click time, so it stays
                        // correct even if this row's highlight is out of date.
                        if (capturedVaultId == OnlineVaultManager.ActiveVaultId)
                        {
                            if (_onlineVaultStatusText != null)
                                _onlineVaultStatusText.text = hasSingleGameVault
                                    ? "Only one game-accessible vault is available (shop vaults are website-only)"
                                    : "Already viewing this vault";
                        }
                        else
                        {
                            // Only the switch request and a status message happen here; this
                            // handler does not rebuild the selector or move its highlight.
                            OnlineVaultManager.SwitchVault(capturedVaultId, _webApiUserId);
                            //? Add visual feedback during vault switch
                            if (_onlineVaultStatusText != null)
                                _onlineVaultStatusText.text = "Switching to vault...";
                        }
                    }
                })));

                // Default vaults get a marker prefix before their name; the second line shows the
                // vault's item count.
                string prefix = vault.IsDefault ? "? " : "";
                string vaultLabel = $"{prefix}{vault.Name}\n({vault.ItemCount} items)";
                var vaultBtnText = CreateText(vaultBtnGo.transform, vaultLabel, 7, FontStyle.Bold,
                    TextAnchor.MiddleCenter, isActive ? Color.white : BankTheme.TextDim);
                vaultBtnText.rectTransform.anchorMin = Vector2.zero;
                vaultBtnText.rectTransform.anchorMax = Vector2.one;
                // The label is inset 2 units on each side so the text does not touch the button's
                // edges.
                vaultBtnText.rectTransform.offsetMin = new Vector2(2, 0);
                vaultBtnText.rectTransform.offsetMax = new Vector2(-2, 0);
            }
        }
    }
}

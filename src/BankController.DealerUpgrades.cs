/*
 * Builds and runs a modal where the player buys upgrades for the selected dealer, either more
 * inventory slots or a larger stack size, paid from a chosen bank account. BuildDealerUpgradeModal
 * creates the panel once under _dealerInventoryPage, keeps references to the labels it will later
 * rewrite, and leaves the panel hidden. RefreshDealerUpgradeModal fills those labels from
 * _selectedDealer, DealerInventoryManager and the entry of _dealerUpgradeEligibleAccounts at
 * _dealerUpgradeSelectedAccountIndex. The arrow buttons call CycleDealerUpgradeAccount, which
 * moves that index and refreshes. The upgrade buttons call PerformDealerUpgrade, which validates
 * the purchase, debits and saves the account, applies the upgrade, and refunds the account if the
 * upgrade reports failure.
 */
using MelonLoader;
using MelonLoader.Utils;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Il2CppTMPro;
using Il2CppScheduleOne.GameTime;
using Il2CppFishNet.Managing;
using Il2CppSystem.Reflection;
using System;
using System.Net.Sockets;
using System.Linq;
using System.Text.Json;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppScheduleOne.UI;
using BankSubAccount = DradeNor.BankSubAccount;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Selling;
using Il2CppScheduleOne.NPCs.Schedules;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Economy;
using BankAccount = DradeNor.BankAccountData;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Customers;
using Il2CppScheduleOne.Variables;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.NPCs.Other;
using Il2CppScheduleOne.Law;
using Il2CppInterop.Runtime.Attributes;
using Application = UnityEngine.Application;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.VoiceOver;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.ConstructableScripts;
using Il2CppScheduleOne.CashStack;
using Il2CppScheduleOne.Phone.App;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ItemSlot;
using Il2CppScheduleOne.UI.Phone.Messages;
using MelonLoader.Preferences;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.DeliveryVehicle;
using Il2CppScheduleOne.NPCs.CharacterClasses;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.PlayerScripts.Health;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Notifications;
using Il2CppScheduleOne.Property.Utilities.Power;
using Il2CppScheduleOne.ConstructableScripts.Security;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.UI.Management;
using Il2CppScheduleOne.UI.Handover;
using Il2CppScheduleOne.UI.Phone.Delivery;
using UnityEngine.SceneManagement;
using System.Security.Cryptography;
using MelonLoader.TinyJSON;


namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        /// <summary>
        /// Creates the whole modal hierarchy and stores the account label and the six slot and
        /// stack labels in fields. It must run before RefreshDealerUpgradeModal or
        /// PerformDealerUpgrade, because both write to those fields and to _dealerUpgradeModal.
        /// Every child is placed by anchors given as fractions of its parent, with zero offsets, so
        /// the layout scales with the page instead of using fixed pixel sizes.
        /// </summary>
        [HideFromIl2Cpp]

        private void BuildDealerUpgradeModal()
{
    // These two accent colors are reused below: cyanPurple for the title, arrows and slots
    // heading, and cyanLight for the stack heading and the "Next" lines.
    Color cyanPurple = new Color(0.31f, 0.76f, 0.97f);
    Color cyanLight = new Color(0.55f, 0.88f, 1f);

    // Anchors (0.1, 0.15) to (0.9, 0.85) make the modal cover the middle 80% of the inventory
    // page's width and 70% of its height.
    _dealerUpgradeModal = CreateBox(_dealerInventoryPage.transform, new Vector2(0.1f, 0.15f), new Vector2(0.9f, 0.85f));
    _dealerUpgradeModal.name = "DealerUpgradeModal";

    var modalImg = _dealerUpgradeModal.GetComponent<Image>();
    // The background is recolored only if CreateBox attached an Image. An alpha of 0.98 almost
    // completely hides the inventory page behind the modal.
    if (modalImg != null) modalImg.color = new Color(0.05f, 0.05f, 0.08f, 0.98f);

    var modalOutline = _dealerUpgradeModal.AddComponent<Outline>();
    modalOutline.effectColor = new Color(0.31f, 0.76f, 0.97f, 0.5f);
    modalOutline.effectDistance = new Vector2(2, -2);

    GameObject title = CreateBox(_dealerUpgradeModal.transform, new Vector2(0.03f, 0.88f), new Vector2(0.97f, 0.97f));
    title.name = "TitleBar";

    Image titleImg = title.GetComponent<Image>();
    if (titleImg != null) titleImg.color = new Color(0.08f, 0.1f, 0.14f, 1f);

    Text titleText = CreateText(title.transform, "⬆ DEALER UPGRADES", 16, FontStyle.Bold, TextAnchor.MiddleLeft, cyanPurple);
    titleText.rectTransform.anchorMin = new Vector2(0.04f, 0f);
    titleText.rectTransform.anchorMax = new Vector2(0.80f, 1f);
    titleText.rectTransform.offsetMin = Vector2.zero;
    titleText.rectTransform.offsetMax = Vector2.zero;

    // The close button only deactivates the modal and does not destroy it. Reopening it therefore
    // needs nothing more than SetActive(true) and a refresh, with no rebuild.
    GameObject closeXBtn = new GameObject("CloseX");
    closeXBtn.transform.SetParent(title.transform, false);
    Image closeXImg = closeXBtn.AddComponent<Image>();
    closeXImg.color = new Color(0.55f, 0.25f, 0.25f, 0.8f);
    RectTransform closeXRt = closeXBtn.GetComponent<RectTransform>();
    closeXRt.anchorMin = new Vector2(0.88f, 0.1f);
    closeXRt.anchorMax = new Vector2(0.98f, 0.9f);
    closeXRt.offsetMin = Vector2.zero;
    closeXRt.offsetMax = Vector2.zero;

    Button closeXButton = closeXBtn.AddComponent<Button>();
    closeXButton.targetGraphic = closeXImg;
    // The lambda reads the _dealerUpgradeModal field at click time rather than capturing a local
    // copy.
    closeXButton.onClick.AddListener((UnityEngine.Events.UnityAction)(() => _dealerUpgradeModal.SetActive(false)));

    Text closeXText = CreateText(closeXBtn.transform, "✕", 14, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
    closeXText.rectTransform.anchorMin = Vector2.zero;
    closeXText.rectTransform.anchorMax = Vector2.one;
    closeXText.rectTransform.offsetMin = Vector2.zero;
    closeXText.rectTransform.offsetMax = Vector2.zero;

    // A strip between the title bar and the two sections holds the payment account selector: left
    // arrow, label, right arrow.
    GameObject accTitle = CreateBox(_dealerUpgradeModal.transform, new Vector2(0.03f, 0.78f), new Vector2(0.97f, 0.86f));
    accTitle.name = "AccountSelector";

    Image accTitleImg = accTitle.GetComponent<Image>();
    if (accTitleImg != null) accTitleImg.color = new Color(0.06f, 0.06f, 0.09f, 1f);

    GameObject leftBtn = new GameObject("AccLeft");
    leftBtn.transform.SetParent(accTitle.transform, false);
    Image leftImg = leftBtn.AddComponent<Image>();
    leftImg.color = new Color(0.12f, 0.12f, 0.16f, 1f);
    RectTransform leftRt = leftBtn.GetComponent<RectTransform>();
    leftRt.anchorMin = new Vector2(0.02f, 0.1f);
    leftRt.anchorMax = new Vector2(0.10f, 0.9f);
    leftRt.offsetMin = Vector2.zero;
    leftRt.offsetMax = Vector2.zero;
    Button leftButton = leftBtn.AddComponent<Button>();
    leftButton.targetGraphic = leftImg;
    // Passes -1 so CycleDealerUpgradeAccount steps backward, wrapping from the first account to
    // the last.
    leftButton.onClick.AddListener((UnityEngine.Events.UnityAction)(() => CycleDealerUpgradeAccount(-1)));
    Text leftT = CreateText(leftBtn.transform, "◀", 12, FontStyle.Bold, TextAnchor.MiddleCenter, cyanPurple);
    leftT.rectTransform.anchorMin = Vector2.zero;
    leftT.rectTransform.anchorMax = Vector2.one;
    leftT.rectTransform.offsetMin = Vector2.zero;
    leftT.rectTransform.offsetMax = Vector2.zero;

    // "Select Account" is placeholder text that the first refresh replaces with the account
    // details or "No eligible accounts".
    _dealerUpgradeAccountLabel = CreateText(accTitle.transform, "Select Account", 10, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
    _dealerUpgradeAccountLabel.rectTransform.anchorMin = new Vector2(0.12f, 0f);
    _dealerUpgradeAccountLabel.rectTransform.anchorMax = new Vector2(0.88f, 1f);
    _dealerUpgradeAccountLabel.rectTransform.offsetMin = Vector2.zero;
    _dealerUpgradeAccountLabel.rectTransform.offsetMax = Vector2.zero;

    GameObject rightBtn = new GameObject("AccRight");
    rightBtn.transform.SetParent(accTitle.transform, false);
    Image rightImg = rightBtn.AddComponent<Image>();
    rightImg.color = new Color(0.12f, 0.12f, 0.16f, 1f);
    RectTransform rightRt = rightBtn.GetComponent<RectTransform>();
    rightRt.anchorMin = new Vector2(0.90f, 0.1f);
    rightRt.anchorMax = new Vector2(0.98f, 0.9f);
    rightRt.offsetMin = Vector2.zero;
    rightRt.offsetMax = Vector2.zero;
    Button rightButton = rightBtn.AddComponent<Button>();
    rightButton.targetGraphic = rightImg;
    // Passes +1 so CycleDealerUpgradeAccount steps forward, wrapping from the last account to the
    // first.
    rightButton.onClick.AddListener((UnityEngine.Events.UnityAction)(() => CycleDealerUpgradeAccount(1)));
    Text rightT = CreateText(rightBtn.transform, "▶", 12, FontStyle.Bold, TextAnchor.MiddleCenter, cyanPurple);
    rightT.rectTransform.anchorMin = Vector2.zero;
    rightT.rectTransform.anchorMax = Vector2.one;
    rightT.rectTransform.offsetMin = Vector2.zero;
    rightT.rectTransform.offsetMax = Vector2.zero;

    // The slots section spans 0.42 to 0.74 of the modal's height and the stack section spans 0.06
    // to 0.38, which leaves a gap between them and below the account strip. Both sections share
    // the same column layout: labels at 0.04 to 0.45, cost at 0.48 to 0.68, button at 0.72 to
    // 0.96.
    GameObject slotsSection = CreateBox(_dealerUpgradeModal.transform, new Vector2(0.03f, 0.42f), new Vector2(0.97f, 0.74f));
    slotsSection.name = "SlotsSection";

    Image slotsImg = slotsSection.GetComponent<Image>();
    if (slotsImg != null) slotsImg.color = new Color(0.06f, 0.07f, 0.1f, 1f);

    var slotsOutline = slotsSection.AddComponent<Outline>();
    slotsOutline.effectColor = new Color(0.31f, 0.76f, 0.97f, 0.3f);
    slotsOutline.effectDistance = new Vector2(1, -1);

    Text slotsTitle = CreateText(slotsSection.transform, "📦 INVENTORY SLOTS", 13, FontStyle.Bold, TextAnchor.MiddleLeft, cyanPurple);
    slotsTitle.rectTransform.anchorMin = new Vector2(0.04f, 0.72f);
    slotsTitle.rectTransform.anchorMax = new Vector2(0.6f, 0.95f);
    slotsTitle.rectTransform.offsetMin = Vector2.zero;
    slotsTitle.rectTransform.offsetMax = Vector2.zero;

    // "5 slots", "8 slots" and "$2,000" are only initial text. RefreshDealerUpgradeModal
    // overwrites them with the values that DealerInventoryManager reports for the selected dealer.
    _dealerUpgradeSlotsCurrent = CreateText(slotsSection.transform, "Current: 5 slots", 11, FontStyle.Normal, TextAnchor.MiddleLeft, new Color(0.65f, 0.65f, 0.7f));
    _dealerUpgradeSlotsCurrent.rectTransform.anchorMin = new Vector2(0.04f, 0.42f);
    _dealerUpgradeSlotsCurrent.rectTransform.anchorMax = new Vector2(0.45f, 0.68f);
    _dealerUpgradeSlotsCurrent.rectTransform.offsetMin = Vector2.zero;
    _dealerUpgradeSlotsCurrent.rectTransform.offsetMax = Vector2.zero;

    _dealerUpgradeSlotsNext = CreateText(slotsSection.transform, "Next: 8 slots", 11, FontStyle.Normal, TextAnchor.MiddleLeft, cyanLight);
    _dealerUpgradeSlotsNext.rectTransform.anchorMin = new Vector2(0.04f, 0.15f);
    _dealerUpgradeSlotsNext.rectTransform.anchorMax = new Vector2(0.45f, 0.42f);
    _dealerUpgradeSlotsNext.rectTransform.offsetMin = Vector2.zero;
    _dealerUpgradeSlotsNext.rectTransform.offsetMax = Vector2.zero;

    _dealerUpgradeSlotsCost = CreateText(slotsSection.transform, "$2,000", 13, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
    _dealerUpgradeSlotsCost.rectTransform.anchorMin = new Vector2(0.48f, 0.25f);
    _dealerUpgradeSlotsCost.rectTransform.anchorMax = new Vector2(0.68f, 0.7f);
    _dealerUpgradeSlotsCost.rectTransform.offsetMin = Vector2.zero;
    _dealerUpgradeSlotsCost.rectTransform.offsetMax = Vector2.zero;

    // The upgrade button is built by hand, the same way as the close and arrow buttons: an Image
    // as the target graphic, a Button, and a full-stretch text child.
    GameObject upgradeSlotsBtn = new GameObject("UpgradeSlotsBtn");
    upgradeSlotsBtn.transform.SetParent(slotsSection.transform, false);
    Image upgradeSlotsImg = upgradeSlotsBtn.AddComponent<Image>();
    upgradeSlotsImg.color = new Color(0.15f, 0.4f, 0.25f, 1f);
    RectTransform usRt = upgradeSlotsBtn.GetComponent<RectTransform>();
    usRt.anchorMin = new Vector2(0.72f, 0.2f);
    usRt.anchorMax = new Vector2(0.96f, 0.8f);
    usRt.offsetMin = Vector2.zero;
    usRt.offsetMax = Vector2.zero;

    var usOutline = upgradeSlotsBtn.AddComponent<Outline>();
    usOutline.effectColor = new Color(0.3f, 0.7f, 0.4f, 0.5f);
    usOutline.effectDistance = new Vector2(1, -1);

    var usButton = upgradeSlotsBtn.AddComponent<Button>();
    usButton.targetGraphic = upgradeSlotsImg;
    // Passes DealerUpgradeType.Slots, so PerformDealerUpgrade checks, prices and applies the slot
    // tier.
    usButton.onClick.AddListener((UnityEngine.Events.UnityAction)(() => { PerformDealerUpgrade(DealerUpgradeType.Slots); }));

    Text usText = CreateText(upgradeSlotsBtn.transform, "UPGRADE", 11, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.5f, 1f, 0.6f));
    usText.rectTransform.anchorMin = Vector2.zero;
    usText.rectTransform.anchorMax = Vector2.one;
    usText.rectTransform.offsetMin = Vector2.zero;
    usText.rectTransform.offsetMax = Vector2.zero;

    GameObject stackSection = CreateBox(_dealerUpgradeModal.transform, new Vector2(0.03f, 0.06f), new Vector2(0.97f, 0.38f));
    stackSection.name = "StackSection";

    Image stackImg = stackSection.GetComponent<Image>();
    if (stackImg != null) stackImg.color = new Color(0.06f, 0.07f, 0.1f, 1f);

    var stackOutline = stackSection.AddComponent<Outline>();
    stackOutline.effectColor = new Color(0.55f, 0.88f, 1f, 0.3f);
    stackOutline.effectDistance = new Vector2(1, -1);

    Text stackTitle = CreateText(stackSection.transform, "📚 STACK SIZE", 13, FontStyle.Bold, TextAnchor.MiddleLeft, cyanLight);
    stackTitle.rectTransform.anchorMin = new Vector2(0.04f, 0.72f);
    stackTitle.rectTransform.anchorMax = new Vector2(0.6f, 0.95f);
    stackTitle.rectTransform.offsetMin = Vector2.zero;
    stackTitle.rectTransform.offsetMax = Vector2.zero;

    // The stack labels also start as placeholders ("1x", "2x", "$1,500") until the first refresh.
    _dealerUpgradeStackCurrent = CreateText(stackSection.transform, "Current: 1x stack", 11, FontStyle.Normal, TextAnchor.MiddleLeft, new Color(0.65f, 0.65f, 0.7f));
    _dealerUpgradeStackCurrent.rectTransform.anchorMin = new Vector2(0.04f, 0.42f);
    _dealerUpgradeStackCurrent.rectTransform.anchorMax = new Vector2(0.45f, 0.68f);
    _dealerUpgradeStackCurrent.rectTransform.offsetMin = Vector2.zero;
    _dealerUpgradeStackCurrent.rectTransform.offsetMax = Vector2.zero;

    _dealerUpgradeStackNext = CreateText(stackSection.transform, "Next: 2x stack", 11, FontStyle.Normal, TextAnchor.MiddleLeft, cyanLight);
    _dealerUpgradeStackNext.rectTransform.anchorMin = new Vector2(0.04f, 0.15f);
    _dealerUpgradeStackNext.rectTransform.anchorMax = new Vector2(0.45f, 0.42f);
    _dealerUpgradeStackNext.rectTransform.offsetMin = Vector2.zero;
    _dealerUpgradeStackNext.rectTransform.offsetMax = Vector2.zero;

    _dealerUpgradeStackCost = CreateText(stackSection.transform, "$1,500", 13, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
    _dealerUpgradeStackCost.rectTransform.anchorMin = new Vector2(0.48f, 0.25f);
    _dealerUpgradeStackCost.rectTransform.anchorMax = new Vector2(0.68f, 0.7f);
    _dealerUpgradeStackCost.rectTransform.offsetMin = Vector2.zero;
    _dealerUpgradeStackCost.rectTransform.offsetMax = Vector2.zero;

    GameObject upgradeStackBtn = new GameObject("UpgradeStackBtn");
    upgradeStackBtn.transform.SetParent(stackSection.transform, false);
    Image upgradeStackImg = upgradeStackBtn.AddComponent<Image>();
    upgradeStackImg.color = new Color(0.15f, 0.4f, 0.25f, 1f);
    RectTransform uskRt = upgradeStackBtn.GetComponent<RectTransform>();
    uskRt.anchorMin = new Vector2(0.72f, 0.2f);
    uskRt.anchorMax = new Vector2(0.96f, 0.8f);
    uskRt.offsetMin = Vector2.zero;
    uskRt.offsetMax = Vector2.zero;

    var uskOutline = upgradeStackBtn.AddComponent<Outline>();
    uskOutline.effectColor = new Color(0.3f, 0.7f, 0.4f, 0.5f);
    uskOutline.effectDistance = new Vector2(1, -1);

    var uskButton = upgradeStackBtn.AddComponent<Button>();
    uskButton.targetGraphic = upgradeStackImg;
    // Passes DealerUpgradeType.StackSize, so PerformDealerUpgrade goes through its stack branches
    // instead of the slot ones.
    uskButton.onClick.AddListener((UnityEngine.Events.UnityAction)(() => { PerformDealerUpgrade(DealerUpgradeType.StackSize); }));

    Text uskText = CreateText(upgradeStackBtn.transform, "UPGRADE", 11, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.5f, 1f, 0.6f));
    uskText.rectTransform.anchorMin = Vector2.zero;
    uskText.rectTransform.anchorMax = Vector2.one;
    uskText.rectTransform.offsetMin = Vector2.zero;
    uskText.rectTransform.offsetMax = Vector2.zero;

    // The modal is built hidden. Whatever shows it is expected to activate it and call
    // RefreshDealerUpgradeModal so the placeholders are replaced.
    _dealerUpgradeModal.SetActive(false);
}
        /// <summary>
        /// Rewrites every dynamic label from the current dealer and account selection. If no dealer
        /// is selected it returns at once and the labels keep their previous text.
        /// </summary>
        [HideFromIl2Cpp]
        private void RefreshDealerUpgradeModal()
{
            if (_selectedDealer == null) return;
            // Only the upper bound is checked, which covers the eligible list having shrunk after
            // the index was set. CycleDealerUpgradeAccount never stores a negative index.
            if (_dealerUpgradeEligibleAccounts.Count > 0 && _dealerUpgradeSelectedAccountIndex < _dealerUpgradeEligibleAccounts.Count)
            {
                var acc = _dealerUpgradeEligibleAccounts[_dealerUpgradeSelectedAccountIndex];
                // Shows only the last four characters of the account number; a null or shorter
                // number shows "????". Example: number "12345678", name "Savings", balance 1250
                // gives "Savings (****5678) — $1,250".
                string lastFour = acc.AccountNumber != null && acc.AccountNumber.Length >= 4
                    ? acc.AccountNumber.Substring(acc.AccountNumber.Length - 4)
                    : "????";
                _dealerUpgradeAccountLabel.text = $"{acc.FriendlyName} (****{lastFour}) — ${acc.Balance:N0}";
            }
            else
            {
                _dealerUpgradeAccountLabel.text = "No eligible accounts";
            }
            int currentSlots = DealerInventoryManager.GetMaxSlots(_selectedDealer);
            _dealerUpgradeSlotsCurrent.text = $"Current: {currentSlots} slots";

            // The next tier is looked up only when CanUpgradeSlots is true. Its Value is cast to
            // int for display and its Cost is shown with N0 grouping, so 2000 becomes "$2,000".
            if (DealerInventoryManager.CanUpgradeSlots(_selectedDealer))
            {
                var slotsTier = DealerInventoryManager.GetNextSlotTier(_selectedDealer);
                _dealerUpgradeSlotsNext.text = $"Next: {(int)slotsTier.Value} slots";
                _dealerUpgradeSlotsCost.text = $"${slotsTier.Cost:N0}";
            }
            else
            {
                // A maxed dealer gets a green "MAXED OUT" written as Unity rich-text markup, and a
                // dash in place of a price.
                _dealerUpgradeSlotsNext.text = "<color=#4CAF7D>MAXED OUT</color>";
                _dealerUpgradeSlotsCost.text = "—";
            }

            int currentStack = DealerInventoryManager.GetStackMultiplier(_selectedDealer);
            // Any multiplier of 99 or more is displayed as unlimited. For example, 99 shows
            // "Current: Unlimited" and 4 shows "Current: 4x stack". The next-tier label below uses
            // the same threshold.
            _dealerUpgradeStackCurrent.text = currentStack >= 99 ? "Current: Unlimited" : $"Current: {currentStack}x stack";

            if (DealerInventoryManager.CanUpgradeStack(_selectedDealer))
            {
                var stackTier = DealerInventoryManager.GetNextStackTier(_selectedDealer);
                int nextVal = (int)stackTier.Value;
                _dealerUpgradeStackNext.text = nextVal >= 99 ? "Next: Unlimited" : $"Next: {nextVal}x stack";
                _dealerUpgradeStackCost.text = $"${stackTier.Cost:N0}";
            }
            else
            {
                _dealerUpgradeStackNext.text = "<color=#4CAF7D>MAXED OUT</color>";
                _dealerUpgradeStackCost.text = "—";
            }
        }
        /// <summary>
        /// Moves the selected account index by direction with wraparound, then refreshes the
        /// labels. With three accounts, index 0 plus -1 becomes 2, and index 2 plus 1 becomes 0.
        /// Only one wrap is applied, so it expects steps of -1 or 1, which is what the arrow
        /// buttons pass. When the list is empty it does nothing.
        /// </summary>
        [HideFromIl2Cpp]

        private void CycleDealerUpgradeAccount(int direction)
{
            if (_dealerUpgradeEligibleAccounts.Count == 0) return;
            _dealerUpgradeSelectedAccountIndex += direction;
            if (_dealerUpgradeSelectedAccountIndex < 0) _dealerUpgradeSelectedAccountIndex = _dealerUpgradeEligibleAccounts.Count - 1;
            if (_dealerUpgradeSelectedAccountIndex >= _dealerUpgradeEligibleAccounts.Count) _dealerUpgradeSelectedAccountIndex = 0;
            RefreshDealerUpgradeModal();
        }
        /// <summary>
        /// Checks run in this order: a dealer is selected, the tier is not maxed, a valid account
        /// is selected, and the balance covers the cost. Only then is the account debited and
        /// saved. The upgrade is applied after that, and the else branch refunds the cost if the
        /// upgrade reports failure.
        /// </summary>
        [HideFromIl2Cpp]
        private void PerformDealerUpgrade(DealerUpgradeType upgradeType)
{
            if (_selectedDealer == null) return;
            
            // Any type other than Slots is treated as a stack upgrade, here and in the cost, apply
            // and log branches below.
            bool canUpgrade = upgradeType == DealerUpgradeType.Slots 
                ? DealerInventoryManager.CanUpgradeSlots(_selectedDealer) 
                : DealerInventoryManager.CanUpgradeStack(_selectedDealer);
            // At maximum there is nothing to buy, so the modal closes. The message uses the enum
            // name, for example "Already at maximum Slots!".
            if (!canUpgrade)
            {
                if (_dealerStatusText != null) _dealerStatusText.text = $"Already at maximum {upgradeType}!";
                _dealerUpgradeModal.SetActive(false);
                return;
            }
            // Unlike the maxed case, the modal stays open here so the player can pick an account
            // and try again.
            if (_dealerUpgradeEligibleAccounts.Count == 0 || _dealerUpgradeSelectedAccountIndex >= _dealerUpgradeEligibleAccounts.Count)
            {
                if (_dealerStatusText != null) _dealerStatusText.text = "No payment account selected!";
                return;
            }
            int accIdx = _dealerUpgradeSelectedAccountIndex;
            var selectedAccount = _dealerUpgradeEligibleAccounts[accIdx];
            // The account number and name are read before any change, for use in the transaction
            // log and the notification.
            var (accNum, accName) = (selectedAccount.AccountNumber, selectedAccount.FriendlyName);
            // The cost comes from the same next-tier call that the refresh used for the displayed
            // price, so the amount charged matches the label.
            float cost = (upgradeType == DealerUpgradeType.Slots 
                ? DealerInventoryManager.GetNextSlotTier(_selectedDealer) 
                : DealerInventoryManager.GetNextStackTier(_selectedDealer)).Cost;
            
            // A balance equal to the cost is enough. For example, a balance of 1500 with a cost of
            // 1500 passes and leaves 0.
            if (selectedAccount.Balance < cost)
            {
                if (_dealerStatusText != null) _dealerStatusText.text = $"Insufficient funds! Need ${cost:N0}";
                return;
            }

            // The name lookup is wrapped so that a throwing lookup leaves "Unknown" instead of
            // stopping the purchase. The name is used only in text.
            string dealerName = "Unknown";
            try { dealerName = DealerInventoryManager.NormalizeDealerName(_selectedDealer); } 
            catch { }
            string upgradeTypeName = upgradeType == DealerUpgradeType.Slots ? "Inventory Slots" : "Stack Size";
            // The debit is saved before the upgrade is applied. newBalance records the post-debit
            // figure for the log entry.
            selectedAccount.Balance -= cost;
            float newBalance = selectedAccount.Balance;
            SaveUserBankAccounts();
            bool success = upgradeType == DealerUpgradeType.Slots 
                ? DealerInventoryManager.UpgradeDealerSlots(_selectedDealer)
                : DealerInventoryManager.UpgradeDealerStack(_selectedDealer);
            // The new value is read after the upgrade, so the log and notification show the tier
            // just reached, for example "8 slots" or "Unlimited".
            if (success)
            {
                string newValue = upgradeType == DealerUpgradeType.Slots 
                    ? $"{DealerInventoryManager.GetMaxSlots(_selectedDealer)} slots" 
                    : (DealerInventoryManager.GetStackMultiplier(_selectedDealer) >= 99 ? "Unlimited" : $"{DealerInventoryManager.GetStackMultiplier(_selectedDealer)}x");
                
                // The amount is logged as -cost to mark money leaving the account. The trailing
                // empty strings and 0 fill the remaining log parameters.
                TransactionStorage.LogTransaction(Main.AccountsPath, _currentUser, accNum,
                    "Dealer Upgrade", -cost, newBalance, $"{dealerName} {upgradeTypeName} upgraded to {newValue}",
                    "", "", "", "", 0, "");
                // The contact notification is sent only when NotifyDealerUpgrades is set; the
                // transaction log entry above is written either way.
                if (NotifyDealerUpgrades)
                    BankContact.NotifyDealerUpgrade(dealerName, upgradeTypeName, newValue, cost, accName);

                if (_dealerStatusText != null) _dealerStatusText.text = $"Upgraded {dealerName}'s {upgradeTypeName}!";
                // The accounts list is rebuilt because the balance changed, the modal is refreshed
                // to show the next tier or MAXED OUT, and the inventory view is refreshed for the
                // new capacity, before the game save is forced.
                RebuildAccountsList();
                RefreshDealerUpgradeModal();
                RefreshDealerInventoryDisplay();
                ForceGameSave();
            }
            else
            {
                // On failure the cost is added back and the accounts are saved again, so the
                // stored balance returns to its pre-purchase value. No transaction is logged for
                // the failed attempt.
                selectedAccount.Balance += cost;
                SaveUserBankAccounts();
                ForceGameSave();
                if (_dealerStatusText != null) _dealerStatusText.text = "Upgrade failed!";
            }
        }
    }
}

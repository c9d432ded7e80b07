/*
 * Builds the dealer inventory page's player-item rows and sort buttons, and handles the take, give
 * and sort clicks they raise. Give and take buttons carry their item key or slot and quantity
 * inside the button's GameObject name, which the click handlers parse back out before calling
 * DealerInventoryManager for the current _selectedDealer. After every transfer attempt the
 * handlers write a status line, refresh the inventory display and dealer selector, and force a
 * game save only when the transfer succeeded. Sort buttons record their option in
 * _dealerSortButtonRegistry and change DealerInventoryManager.CurrentSort, and the page is then
 * rebuilt from scratch so button highlights match the new sort. The upgrade modal is built lazily
 * and its account list is rebuilt each time it opens.
 */
using System;
using System.Linq;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime;
using TMPro;

using Il2CppFishNet;
using Il2CppFishNet.Managing;

// Schedule I namespaces
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.Messages;
using Il2CppScheduleOne.UI.Handover;
using Il2CppScheduleOne.Phone.App;
using Il2CppScheduleOne.DeadDrops;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.UI;
using Il2CppTMPro;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        #region Dealer Inventory Page UI

        /// <summary>
        /// Adds one row under _dealerInventoryPlayerContent for an item the player holds. All child
        /// positions are anchor fractions of the row, so they scale with row width: icon 2–15%,
        /// name on the top half 17–60%, quantity on the bottom half 17–28%, quality star and label
        /// 30–60%, then the GIVE 1 button at 62–78% and ALL at 80–97%. The icon and quality parts
        /// are skipped when the icon is null or the quality is null or empty, and a null name shows
        /// as "Unknown".
        /// </summary>
        [HideFromIl2Cpp]
        private void CreateDealerPlayerItemRow(string itemKey, string itemName, int quantity, Sprite icon, string quality)
        {
            var accentColor = new Color(0.31f, 0.76f, 0.97f);
            var rowGO = new GameObject(itemKey + "_InvRow");
            rowGO.transform.SetParent(_dealerInventoryPlayerContent, false);
            var rowImg = rowGO.AddComponent<Image>();
            rowImg.color = new Color(0.06f, 0.06f, 0.08f, 1f);
            var rowOutline = rowGO.AddComponent<Outline>();
            rowOutline.effectColor = new Color(0.25f, 0.22f, 0.18f, 0.5f);
            rowOutline.effectDistance = new Vector2(1, -1);
            var rowLE = rowGO.AddComponent<LayoutElement>();
            rowLE.minHeight = 50;
            rowLE.preferredHeight = 50;

            if (icon != null)
            {
                var iconGO = new GameObject("Icon");
                iconGO.transform.SetParent(rowGO.transform, false);
                var iconImg = iconGO.AddComponent<Image>();
                iconImg.sprite = icon;
                iconImg.preserveAspect = true;
                var iconRt = iconGO.GetComponent<RectTransform>();
                iconRt.anchorMin = new Vector2(0.02f, 0.1f);
                iconRt.anchorMax = new Vector2(0.15f, 0.9f);
                iconRt.offsetMin = Vector2.zero;
                iconRt.offsetMax = Vector2.zero;
            }

            // Name and quantity share the same horizontal band and split it vertically at 0.5, so
            // the name sits above the "x{quantity}" text.
            var nameText = CreateText(rowGO.transform, itemName ?? "Unknown", 11, FontStyle.Bold, TextAnchor.MiddleLeft, Color.white);
            nameText.rectTransform.anchorMin = new Vector2(0.17f, 0.5f);
            nameText.rectTransform.anchorMax = new Vector2(0.6f, 1f);
            nameText.rectTransform.offsetMin = Vector2.zero;
            nameText.rectTransform.offsetMax = Vector2.zero;
            var qtyText = CreateText(rowGO.transform, $"x{quantity}", 10, FontStyle.Bold, TextAnchor.MiddleLeft, BankTheme.TextSecondary);
            qtyText.rectTransform.anchorMin = new Vector2(0.17f, 0f);
            qtyText.rectTransform.anchorMax = new Vector2(0.28f, 0.5f);
            qtyText.rectTransform.offsetMin = Vector2.zero;
            qtyText.rectTransform.offsetMax = Vector2.zero;
            if (!string.IsNullOrEmpty(quality))
            {
                var qc = BankTheme.GetQualityColor(quality);
                var stars = CreateText(rowGO.transform, "★", 14, FontStyle.Bold, TextAnchor.MiddleLeft, qc);
                stars.rectTransform.anchorMin = new Vector2(0.3f, 0f);
                stars.rectTransform.anchorMax = new Vector2(0.36f, 0.5f);
                stars.rectTransform.offsetMin = Vector2.zero;
                stars.rectTransform.offsetMax = Vector2.zero;
                var qualText = CreateText(rowGO.transform, quality, 9, FontStyle.Bold, TextAnchor.MiddleLeft, qc);
                qualText.rectTransform.anchorMin = new Vector2(0.36f, 0f);
                qualText.rectTransform.anchorMax = new Vector2(0.6f, 0.5f);
                qualText.rectTransform.offsetMin = Vector2.zero;
                qualText.rectTransform.offsetMax = Vector2.zero;
            }

            var give1GO = new GameObject("Give1Btn");
            give1GO.transform.SetParent(rowGO.transform, false);
            var give1Img = give1GO.AddComponent<Image>();
            give1Img.color = new Color(0.15f, 0.28f, 0.45f, 1f);
            var give1Rt = give1GO.GetComponent<RectTransform>();
            give1Rt.anchorMin = new Vector2(0.62f, 0.12f);
            give1Rt.anchorMax = new Vector2(0.78f, 0.88f);
            give1Rt.offsetMin = Vector2.zero;
            give1Rt.offsetMax = Vector2.zero;
            var give1Outline = give1GO.AddComponent<Outline>();
            give1Outline.effectColor = new Color(0.31f, 0.55f, 0.76f, 0.5f);
            give1Outline.effectDistance = new Vector2(1, -1);
            var give1Btn = give1GO.AddComponent<Button>();
            give1Btn.targetGraphic = give1Img;
            // The button name encodes the request as "DGIVE_" + itemKey + "_1". For example, key
            // "weed" gives "DGIVE_weed_1", which OnDealerGiveClicked parses back into key "weed"
            // and quantity 1.
            var give1Name = itemKey + "_1";
            give1GO.name = "DGIVE_" + give1Name;
            // The lambda reads give1GO.name when clicked, not when created, so renaming this
            // object later changes what is parsed.
            give1Btn.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(
                (System.Action)(() => OnDealerGiveClicked(give1GO.name))));
            var give1Text = CreateText(give1GO.transform, "GIVE 1", 9, FontStyle.Bold, TextAnchor.MiddleCenter, accentColor);
            give1Text.rectTransform.anchorMin = Vector2.zero;
            give1Text.rectTransform.anchorMax = Vector2.one;
            give1Text.rectTransform.offsetMin = Vector2.zero;
            give1Text.rectTransform.offsetMax = Vector2.zero;

            var giveAllGO = new GameObject("GiveAllBtn");
            giveAllGO.transform.SetParent(rowGO.transform, false);
            var giveAllImg = giveAllGO.AddComponent<Image>();
            giveAllImg.color = new Color(0.2f, 0.35f, 0.25f, 1f);
            var giveAllRt = giveAllGO.GetComponent<RectTransform>();
            giveAllRt.anchorMin = new Vector2(0.8f, 0.12f);
            giveAllRt.anchorMax = new Vector2(0.97f, 0.88f);
            giveAllRt.offsetMin = Vector2.zero;
            giveAllRt.offsetMax = Vector2.zero;
            var giveAllOutline = giveAllGO.AddComponent<Outline>();
            giveAllOutline.effectColor = new Color(0.35f, 0.65f, CHAT_HUD_ANIM_DURATION, 0.5f);
            giveAllOutline.effectDistance = new Vector2(1, -1);
            var giveAllBtn = giveAllGO.AddComponent<Button>();
            giveAllBtn.targetGraphic = giveAllImg;
            // Gives "DGIVE_" + itemKey + "_ALL". The handler turns the ALL suffix into a request
            // for 9999 units.
            var giveAllName = itemKey + "_ALL";
            giveAllGO.name = "DGIVE_" + giveAllName;
            giveAllBtn.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(
                (System.Action)(() => OnDealerGiveClicked(giveAllGO.name))));
            var giveAllText = CreateText(giveAllGO.transform, "ALL", 9, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.45f, 0.85f, 0.55f));
            giveAllText.rectTransform.anchorMin = Vector2.zero;
            giveAllText.rectTransform.anchorMax = Vector2.one;
            giveAllText.rectTransform.offsetMin = Vector2.zero;
            giveAllText.rectTransform.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Parses names shaped like prefix_slot_qty by splitting on every underscore. For example,
        /// "X_3_ALL" gives slot 3 and quantity 9999, and "X_3_2" gives slot 3 and quantity 2. Parts
        /// after the third are ignored. Fewer than three parts returns silently. A non-numeric slot
        /// or quantity throws into the catch, which logs the error and shows "Error taking item."
        /// </summary>
        [HideFromIl2Cpp]
        private void OnDealerTakeClicked(string encodedName)
        {
            try
            {
                var parts = encodedName.Split('_');
                if (parts.Length < 3) return;
                var invSlot = int.Parse(parts[1]);
                // ALL becomes the request 9999. The status line reports
                // result.QuantityTransferred, not this requested number.
                var qty = parts[2] == "ALL" ? 9999 : int.Parse(parts[2]);
                var result = DealerInventoryManager.TransferFromDealer(_selectedDealer, invSlot, qty);
                if (_dealerStatusText != null)
                    _dealerStatusText.text = result.Success
                        ? $"Took {result.QuantityTransferred} item(s) from dealer."
                        : "Cannot take: " + result.ErrorMessage;
                // Both views are refreshed whether or not the transfer worked, so the display
                // matches the manager's state after any partial change. Saving happens only on
                // success.
                RefreshDealerInventoryDisplay();
                RefreshDealerSelector();
                if (result.Success) ForceGameSave();
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.DEALER, "OnDealerTakeClicked error: " + ex.Message);
                if (_dealerStatusText != null) _dealerStatusText.text = "Error taking item.";
            }
        }

        /// <summary>
        /// Parses names from CreateDealerPlayerItemRow using the first and last underscore rather
        /// than splitting. This keeps item keys that contain underscores whole.
        /// </summary>
        [HideFromIl2Cpp]
        private void OnDealerGiveClicked(string encodedName)
        {
            try
            {
                int firstSep = encodedName.IndexOf('_');
                int lastSep = encodedName.LastIndexOf('_');
                // Needs two distinct underscores. A name with one or none returns without any
                // status message.
                if (firstSep < 0 || lastSep <= firstSep) return;
                // For "DGIVE_og_kush_ALL", firstSep is 5 and lastSep is 13, so itemKey is
                // "og_kush" and qtyStr is "ALL".
                var itemKey = encodedName.Substring(firstSep + 1, lastSep - firstSep - 1);
                var qtyStr = encodedName.Substring(lastSep + 1);
                var qty = qtyStr == "ALL" ? 9999 : int.Parse(qtyStr);
                var result = DealerInventoryManager.TransferToDealer(_selectedDealer, itemKey, qty);
                if (_dealerStatusText != null)
                    _dealerStatusText.text = result.Success
                        ? $"Gave {result.QuantityTransferred} item(s) to dealer."
                        : "Cannot give: " + result.ErrorMessage;
                RefreshDealerInventoryDisplay();
                RefreshDealerSelector();
                if (result.Success) ForceGameSave();
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.DEALER, "OnDealerGiveClicked error: " + ex.Message);
                if (_dealerStatusText != null) _dealerStatusText.text = "Error giving item.";
            }
        }

        /// <summary>
        /// Creates one sort button whose colours are fixed at build time from whether CurrentSort
        /// equals sortOption. Clicking therefore always ends in a full page rebuild to update the
        /// highlights.
        /// </summary>
        [HideFromIl2Cpp]
        private void CreateDealerSortButton(Transform parent, string label, Vector2 anchorMin, Vector2 anchorMax,
            DealerInventoryManager.DealerSortOption sortOption, Color accentColor)
        {
            var btnGO = new GameObject("Sort_" + label);
            btnGO.transform.SetParent(parent, false);
            var btnImg = btnGO.AddComponent<Image>();
            bool isActive = DealerInventoryManager.CurrentSort == sortOption;
            btnImg.color = isActive ? new Color(0.2f, 0.3f, 0.4f, 1f) : new Color(0.15f, 0.15f, 0.18f, 1f);
            var btnRt = btnGO.GetComponent<RectTransform>();
            btnRt.anchorMin = anchorMin;
            btnRt.anchorMax = anchorMax;
            btnRt.offsetMin = Vector2.zero;
            btnRt.offsetMax = Vector2.zero;
            var btn = btnGO.AddComponent<Button>();
            btn.targetGraphic = btnImg;
            var capturedOption = sortOption;
            // Keyed by the button's instance ID. RebuildDealerInventoryPage clears the registry,
            // so a click on a button whose entry is gone returns without changing the sort.
            _dealerSortButtonRegistry[btnGO.GetInstanceID()] = capturedOption;
            btn.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>((System.Action)(() =>
            {
                DealerInventoryManager.DealerSortOption action;
                if (!_dealerSortButtonRegistry.TryGetValue(btnGO.GetInstanceID(), out action)) return;
                // Clicking the option that is already current flips its direction. For example,
                // with CurrentSort NameAsc, clicking the button registered as NameAsc sets
                // NameDesc. After the rebuild, that button no longer matches and is drawn
                // inactive, so a second click takes the else branch and sets NameAsc again.
                // Options outside the six paired cases are simply set again unchanged.
                if (DealerInventoryManager.CurrentSort == action)
                {
                    switch(action) {
                        case DealerInventoryManager.DealerSortOption.NameAsc: DealerInventoryManager.CurrentSort = DealerInventoryManager.DealerSortOption.NameDesc; break;
                        case DealerInventoryManager.DealerSortOption.NameDesc: DealerInventoryManager.CurrentSort = DealerInventoryManager.DealerSortOption.NameAsc; break;
                        case DealerInventoryManager.DealerSortOption.QuantityDesc: DealerInventoryManager.CurrentSort = DealerInventoryManager.DealerSortOption.QuantityAsc; break;
                        case DealerInventoryManager.DealerSortOption.QuantityAsc: DealerInventoryManager.CurrentSort = DealerInventoryManager.DealerSortOption.QuantityDesc; break;
                        case DealerInventoryManager.DealerSortOption.QualityDesc: DealerInventoryManager.CurrentSort = DealerInventoryManager.DealerSortOption.QualityAsc; break;
                        case DealerInventoryManager.DealerSortOption.QualityAsc: DealerInventoryManager.CurrentSort = DealerInventoryManager.DealerSortOption.QualityDesc; break;
                        default: DealerInventoryManager.CurrentSort = action; break;
                    }
                }
                else
                {
                    DealerInventoryManager.CurrentSort = action;
                }
                RebuildDealerInventoryPage();
            })));
            var btnText = CreateText(btnGO.transform, label, 9, FontStyle.Bold, TextAnchor.MiddleCenter,
                isActive ? accentColor : BankTheme.TextSecondary);
            btnText.rectTransform.anchorMin = Vector2.zero;
            btnText.rectTransform.anchorMax = Vector2.one;
            btnText.rectTransform.offsetMin = Vector2.zero;
            btnText.rectTransform.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Does nothing if the page has not been built. Otherwise it destroys the page, rebuilds it
        /// under the same parent, restores its previous active state, and then repopulates the
        /// selector and item rows.
        /// </summary>
        [HideFromIl2Cpp]
        private void RebuildDealerInventoryPage()
        {
            if (_dealerInventoryPage != null)
            {
                var parent = _dealerInventoryPage.transform.parent;
                bool wasActive = _dealerInventoryPage.activeSelf;
                // Unity's Destroy takes effect at the end of the frame. Clearing the field right
                // away lets BuildDealerInventoryPage create a new page now instead of reusing the
                // old reference.
                UnityEngine.Object.Destroy(_dealerInventoryPage);
                _dealerInventoryPage = null;
                // Registry entries point at buttons that are about to be destroyed, so they are
                // dropped before the new buttons register themselves.
                _dealerSortButtonRegistry.Clear();
                // Dropping the reference makes the next ShowDealerUpgradeModal call
                // BuildDealerUpgradeModal again.
                _dealerUpgradeModal = null;
                BuildDealerInventoryPage(parent);
                if (wasActive) _dealerInventoryPage.SetActive(true);
                RefreshDealerSelector();
                RefreshDealerInventoryDisplay();
            }
        }

        #endregion

        #region Dealer Upgrade Modal

        /// <summary>
        /// Returns without opening when no dealer is selected. The modal is built on first use,
        /// then the eligible-account list is rebuilt before the modal's contents are refreshed and
        /// it is shown.
        /// </summary>
        [HideFromIl2Cpp]
        private void ShowDealerUpgradeModal()
        {
            if (_selectedDealer == null) return;
            if (_dealerUpgradeModal == null) BuildDealerUpgradeModal();
            RefreshDealerUpgradeAccounts();
            RefreshDealerUpgradeModal();
            _dealerUpgradeModal.SetActive(true);
        }

        /// <summary>
        /// Rebuilds the list of accounts offered for payment and resets the selection to the first
        /// entry on every open. It skips accounts with an empty or null friendly name, any whose
        /// lowercased name contains "paper", and one named exactly "game funds" in any letter case.
        /// </summary>
        [HideFromIl2Cpp]
        private void RefreshDealerUpgradeAccounts()
        {
            _dealerUpgradeEligibleAccounts.Clear();
            _dealerUpgradeSelectedAccountIndex = 0;
            var all = GetAllAccounts();
            foreach (var acct in all)
            {
                if (string.IsNullOrEmpty(acct.FriendlyName)) continue;
                string nameLower = acct.FriendlyName.ToLowerInvariant();
                if (nameLower.Contains("paper") || nameLower == "game funds") continue;
                _dealerUpgradeEligibleAccounts.Add(acct);
            }
        }
        #endregion
    }
}

/*
 * Builds and runs the online vault page of the bank UI. It lists the cached online items, sends a
 * local stored item to the online vault, and shows a modal for picking how much to withdraw.
 * RefreshOnlineVaultDisplayInternal throws away the rows kept in _onlineVaultItemRows and builds
 * one row per cached item. The withdraw button on each unlocked row goes to
 * OnOnlineVaultWithdrawClicked, which checks the server connection and then opens
 * ShowOnlineVaultWithdrawModal. The modal is built once, lazily, by BuildOnlineVaultWithdrawModal
 * and then reused. Before each showing, ShowOnlineVaultWithdrawModal stores the stack id, the
 * maximum quantity and the name in fields, and the confirm button hands off to
 * ConfirmOnlineVaultWithdraw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppScheduleOne.UI.Messages;
using Il2CppScheduleOne.UI.Phone;
using UnityEngine.Events;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds the whole item list from OnlineVaultManager.CachedItems on every call instead
        /// of updating rows in place. It also refreshes the slot, stack and sync header texts.
        /// HideFromIl2Cpp keeps this managed-only method out of the Il2Cpp type injection.
        /// </summary>
        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private void RefreshOnlineVaultDisplayInternal()
        {
            // Rows from the previous pass are destroyed first, because every pass creates new
            // GameObjects under the same content; without this, each refresh would add a second
            // copy of the list. Null entries are skipped.
            foreach (var row in _onlineVaultItemRows)
                if (row != null) UnityEngine.Object.Destroy(row);
            // After the clear, the list holds only rows made in this pass, so the next refresh
            // destroys exactly those.
            _onlineVaultItemRows.Clear();

            // The selector is refreshed before CachedItems is read, and every figure below comes
            // from that single read of the cache.
            RefreshOnlineVaultSelector();
            var items = OnlineVaultManager.CachedItems;
            DabLogger.Info(DabLogger.LogModule.VAULT, $"[OnlineVault] RefreshDisplay: {items.Count} items, content active={_onlineVaultItemsContent.gameObject.activeInHierarchy}");

            // These limits are only displayed in the header; nothing in this method enforces them
            // against the item count.
            int maxSlots = OnlineVaultManager.GetMaxSlots();
            int maxStack = OnlineVaultManager.GetMaxStackSize();

            if (_onlineVaultSlotsText != null)
                _onlineVaultSlotsText.text = $"Slots: {items.Count}/{maxSlots}";
            if (_onlineVaultStackText != null)
                _onlineVaultStackText.text = $"Stack: {maxStack} max";
            if (_onlineVaultSyncText != null)
            {
                // DateTime.MinValue marks a vault that has never synced. Any other value is
                // compared against local DateTime.Now.
                var syncAge = OnlineVaultManager.LastSyncTime;
                if (syncAge == DateTime.MinValue)
                    _onlineVaultSyncText.text = "Not synced";
                else
                {
                    var ago = DateTime.Now - syncAge;
                    // The minutes are truncated by the int cast. For example, a sync 3.7 minutes
                    // ago shows "3m ago", and a sync 0.5 minutes ago shows "Just synced".
                    _onlineVaultSyncText.text = ago.TotalMinutes < 1 ? "Just synced" : $"{(int)ago.TotalMinutes}m ago";
                }
            }

            // An empty vault gets a single placeholder row, which is still added to
            // _onlineVaultItemRows so the next refresh destroys it. The early return skips the
            // content height calculation, so sizeDelta keeps its previous value.
            if (items.Count == 0)
            {
                var emptyGo = new GameObject("EmptyRow");
                emptyGo.transform.SetParent(_onlineVaultItemsContent, false);
                var emptyLayout = emptyGo.AddComponent<UnityEngine.UI.LayoutElement>();
                emptyLayout.minHeight = 80f;
                emptyLayout.preferredHeight = 80f;
                emptyGo.AddComponent<UnityEngine.UI.Image>().color = new Color(0.06f, 0.08f, 0.10f, 1f);
                var emptyTxt = CreateText(emptyGo.transform, "No items in online vault.\nDeposit items from the ? SEND ONLINE button\non each item in your local vault.",
                    11, FontStyle.Italic, TextAnchor.MiddleCenter, BankTheme.TextDim);
                emptyTxt.rectTransform.anchorMin = Vector2.zero; emptyTxt.rectTransform.anchorMax = Vector2.one;
                emptyTxt.rectTransform.offsetMin = Vector2.zero; emptyTxt.rectTransform.offsetMax = Vector2.zero;
                _onlineVaultItemRows.Add(emptyGo);
                return;
            }

            var teal = new Color(0.36f, 0.72f, 0.68f);
            foreach (var item in items)
            {
                // The row name carries the stack id, which makes each row findable in the
                // hierarchy. The row itself is laid out by its LayoutElement at a fixed 50 units,
                // the same figure the height estimate at the end uses.
                var row = new GameObject("OVItem_" + item.StackId);
                row.transform.SetParent(_onlineVaultItemsContent, false);
                var le = row.AddComponent<UnityEngine.UI.LayoutElement>();
                le.minHeight = 50f;
                le.preferredHeight = 50f;
                // Locked items get a reddish background and outline. Unlocked items get the dark
                // teal-tinted pair, which matches the empty row's background colour.
                row.AddComponent<UnityEngine.UI.Image>().color = item.IsLocked
                    ? new Color(0.12f, 0.08f, 0.08f, 1f) : new Color(0.06f, 0.08f, 0.10f, 1f);
                var rowOutline = row.AddComponent<UnityEngine.UI.Outline>();
                rowOutline.effectColor = item.IsLocked ? new Color(0.4f, 0.2f, 0.2f, 0.5f) : new Color(0.15f, 0.3f, 0.28f, 0.5f);
                rowOutline.effectDistance = new Vector2(1, -1);

                // Hydrate display
                var parts = (item.ItemID ?? "").Split('|');
                // ItemID is split on '|'. The first part is the base id used for the registry
                // lookup, and the second part, when present, is shown in grey after the name. A
                // null ItemID becomes an empty string, so baseId is then empty rather than
                // "Unknown", because Split always returns at least one element.
                string baseId = parts.Length > 0 ? parts[0] : "Unknown";
                string propLabel = parts.Length > 1 ? parts[1] : "";

                string displayName = baseId;
                Sprite itemIcon = null;

                // Use client-side icon data if available
                if (!string.IsNullOrEmpty(item.IconBase64))
                {
                    // An icon sent with the item is preferred. Any exception while decoding it is
                    // swallowed, which leaves itemIcon null so the registry icon can fill in.
                    try { itemIcon = StorageVaultManager.Base64ToSprite(item.IconBase64); } catch { }
                }
                try
                {
                    // The game registry supplies the readable name and a fallback icon. Any
                    // exception is swallowed, so an id the registry can't resolve still produces a
                    // row named after the raw base id.
                    var def = Il2CppScheduleOne.Registry.GetItem(baseId);
                    if (def != null)
                    {
                        displayName = def.Name ?? baseId;
                        if (itemIcon == null) itemIcon = def.Icon;
                    }
                }
                catch { }

                // Icon
                float textStartX = 0.02f;
                // The icon fills the anchor band from 0.01 to 0.08 of the row width, so the text
                // columns move from 0.02 to 0.09 to clear it. Without an icon, the text starts
                // near the left edge.
                if (itemIcon != null)
                {
                    textStartX = 0.09f;
                    var iconGo = new GameObject("Icon");
                    iconGo.transform.SetParent(row.transform, false);
                    var iconRT = iconGo.AddComponent<RectTransform>();
                    iconRT.anchorMin = new Vector2(0.01f, 0.08f);
                    iconRT.anchorMax = new Vector2(0.08f, 0.92f);
                    iconRT.offsetMin = Vector2.zero; iconRT.offsetMax = Vector2.zero;
                    var iconImg = iconGo.AddComponent<UnityEngine.UI.Image>();
                    iconImg.sprite = itemIcon;
                    iconImg.preserveAspect = true;
                    iconImg.color = Color.white;
                }

                // Name + prop
                string propDisplay = string.IsNullOrEmpty(propLabel) ? "" : $" <color=#9E9E9E>({propLabel})</color>";
                // The lock prefix goes in front of the name, so a locked row is marked both in its
                // text and by the LOCKED label in the button column.
                string lockPrefix = item.IsLocked ? "?? " : "";
                var nameTxt = CreateText(row.transform, lockPrefix + displayName + propDisplay, 11, FontStyle.Bold, TextAnchor.MiddleLeft, Color.white);
                // The name takes the top half of the left column, ending at 0.45. The info line,
                // when there is one, takes the bottom half of the same column.
                nameTxt.rectTransform.anchorMin = new Vector2(textStartX, 0.5f); nameTxt.rectTransform.anchorMax = new Vector2(0.45f, 1f);
                nameTxt.rectTransform.offsetMin = Vector2.zero; nameTxt.rectTransform.offsetMax = Vector2.zero;

                // Drug info line
                string extraInfo = "";
                // Drug type and packaging are joined with a separator only when both are present.
                // If both are empty, no info text object is created at all.
                if (!string.IsNullOrEmpty(item.DrugType)) extraInfo += item.DrugType;
                if (!string.IsNullOrEmpty(item.PackagingName)) extraInfo += (extraInfo.Length > 0 ? " ? " : "") + item.PackagingName;
                if (extraInfo.Length > 0)
                {
                    var infoTxt = CreateText(row.transform, extraInfo, 8, FontStyle.Italic, TextAnchor.MiddleLeft, BankTheme.TextDim);
                    infoTxt.rectTransform.anchorMin = new Vector2(textStartX, 0f); infoTxt.rectTransform.anchorMax = new Vector2(0.45f, 0.5f);
                    infoTxt.rectTransform.offsetMin = Vector2.zero; infoTxt.rectTransform.offsetMax = Vector2.zero;
                }

                // Quantity
                var qtyTxt = CreateText(row.transform, $"x{item.Quantity}", 14, FontStyle.Bold, TextAnchor.MiddleCenter, teal);
                // The quantity column spans 0.46 to 0.56, between the text column and the value
                // column.
                qtyTxt.rectTransform.anchorMin = new Vector2(0.46f, 0f); qtyTxt.rectTransform.anchorMax = new Vector2(0.56f, 1f);
                qtyTxt.rectTransform.offsetMin = Vector2.zero; qtyTxt.rectTransform.offsetMax = Vector2.zero;

                // Value
                var valTxt = CreateText(row.transform, $"${item.EstimatedValue * item.Quantity:N0}",
                    9, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.4f, 0.8f, 0.4f));
                // The value column shows the total for the whole stack, not the unit price,
                // formatted with group separators and no decimals. For example, an EstimatedValue
                // of 12.5 with Quantity 4 shows "$50".
                valTxt.rectTransform.anchorMin = new Vector2(0.57f, 0f); valTxt.rectTransform.anchorMax = new Vector2(0.70f, 1f);
                valTxt.rectTransform.offsetMin = Vector2.zero; valTxt.rectTransform.offsetMax = Vector2.zero;

                // Withdraw button
                if (!item.IsLocked)
                {
                    // The stack id, quantity and name are copied into locals at build time. A
                    // click therefore opens the modal with the quantity shown in this row, even if
                    // the cache changes before the list is rebuilt.
                    string capturedStackId = item.StackId;
                    int capturedQty = item.Quantity;
                    string capturedName = displayName;
                    CreateAccountDetailActionButton(row.transform, "WithdrawBtn", "WITHDRAW",
                        new Vector2(0.72f, 0.12f), new Vector2(0.97f, 0.88f),
                        () => OnOnlineVaultWithdrawClicked(capturedStackId, capturedQty, capturedName), primary: true);
                }
                else
                {
                    // A locked row gets a static LOCKED label in place of the button, so no
                    // withdraw path exists for it from this list.
                    var lockTxt = CreateText(row.transform, "LOCKED", 9, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.6f, 0.3f, 0.3f));
                    lockTxt.rectTransform.anchorMin = new Vector2(0.72f, 0f); lockTxt.rectTransform.anchorMax = new Vector2(0.97f, 1f);
                    lockTxt.rectTransform.offsetMin = Vector2.zero; lockTxt.rectTransform.offsetMax = Vector2.zero;
                }

                // Only the row's root object is tracked. Its children (icon, texts, button) are
                // destroyed together with it on the next refresh.
                _onlineVaultItemRows.Add(row);
            }

            // The content height is set explicitly: 50 per row, 4 between each pair of rows, and
            // 12 extra. For example, 3 items give 150 + 8 + 12 = 170.
            float estH = items.Count * 50f + Mathf.Max(0, items.Count - 1) * 4f + 12f;
            _onlineVaultItemsContent.sizeDelta = new Vector2(_onlineVaultItemsContent.sizeDelta.x, estH);
            // Forcing the layout rebuild puts the new rows in place in this frame rather than at
            // the next layout pass. A failure here is swallowed because it only affects
            // positioning.
            try { UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)_onlineVaultItemsContent); } catch { }
            DabLogger.Info(DabLogger.LogModule.VAULT, $"[OnlineVault] RefreshDisplay done: {items.Count} rows, contentHeight={_onlineVaultItemsContent.sizeDelta.y}, childCount={_onlineVaultItemsContent.childCount}, active={_onlineVaultItemsContent.gameObject.activeInHierarchy}");
        }

        /// <summary>
        /// Sends one item from the local storage vault to the online vault. It requires a server
        /// connection, an item that still exists in local storage, and an unlocked item. Every
        /// outcome is reported through the storage vault status text, not the online vault one.
        /// </summary>
        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private void OnSendToOnlineVaultClicked(string stackId)
        {
            // Both an available web API and a positive user id are required. A user id of zero or
            // below is treated as not logged in.
            if (!_webApiAvailable || _webApiUserId <= 0)
            {
                if (_storageVaultStatusText != null) _storageVaultStatusText.text = "Cannot send – not connected to server";
                return;
            }

            // The item is looked up again by stack id from the current stored items, so a stack
            // that changed or vanished since the list was drawn is caught here.
            var items = StorageVaultManager.GetStoredItems();
            var item = items.FirstOrDefault(i => i.StackId == stackId);
            if (item == null)
            {
                if (_storageVaultStatusText != null) _storageVaultStatusText.text = "Item not found in vault";
                return;
            }
            if (item.IsLocked)
            {
                if (_storageVaultStatusText != null) _storageVaultStatusText.text = "Cannot send locked items";
                return;
            }

            if (_storageVaultStatusText != null) _storageVaultStatusText.text = "Sending to online vault...";

            // The user id is copied at click time, so the deposit is made for the account that was
            // active when the button was pressed.
            int capturedUserId = _webApiUserId;
            OnlineVaultManager.DepositToOnline(
                new System.Collections.Generic.List<StorageVaultManager.VaultItem> { item },
                capturedUserId,
                (success, message) =>
                {
                    // The server's message is shown whether or not the deposit succeeded.
                    if (_storageVaultStatusText != null) _storageVaultStatusText.text = message;
                    if (success)
                    {
                        // Only on success is the local vault list redrawn and the game saved, in
                        // that order. A failed deposit leaves both the display and the save
                        // untouched.
                        RefreshStorageVaultDisplay();
                        ForceGameSave();
                    }
                });
        }

        /// <summary>
        /// Only checks the server connection. The amount is chosen in the modal, and maxQuantity is
        /// the stack size captured when the row was built.
        /// </summary>
        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private void OnOnlineVaultWithdrawClicked(string stackId, int maxQuantity, string itemName)
        {
            if (!_webApiAvailable || _webApiUserId <= 0)
            {
                if (_onlineVaultStatusText != null) _onlineVaultStatusText.text = "Cannot withdraw – not connected to server";
                return;
            }

            ShowOnlineVaultWithdrawModal(stackId, maxQuantity, itemName);
        }

        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private void ShowOnlineVaultWithdrawModal(string stackId, int maxQty, string itemName)
        {
            // These fields carry the selection from this call to the confirm step, which runs
            // later from the modal's button.
            _onlineVaultWithdrawStackId = stackId;
            _onlineVaultWithdrawMaxQty = maxQty;
            _onlineVaultWithdrawItemName = itemName;

            // The modal is built on first use and kept afterwards. Later calls only update its
            // texts and slider range.
            if (_onlineVaultWithdrawModal == null) BuildOnlineVaultWithdrawModal();

            if (_onlineVaultWithdrawTitle != null) _onlineVaultWithdrawTitle.text = "Withdraw " + itemName;
            if (_onlineVaultWithdrawMaxLabel != null) _onlineVaultWithdrawMaxLabel.text = $"Available: {maxQty}";
            if (_onlineVaultWithdrawSlider != null)
            {
                // The range is set before the value. If the value were set first, it would be
                // clamped to the old maximum (20 on first build, or the previous item's quantity).
                // When maxQty is 1, both ends of the range are 1.
                _onlineVaultWithdrawSlider.minValue = 1;
                _onlineVaultWithdrawSlider.maxValue = maxQty;
                _onlineVaultWithdrawSlider.wholeNumbers = true;
                _onlineVaultWithdrawSlider.value = maxQty;
            }
            // The label is set directly because the slider's change event may not fire when the
            // value is already equal to maxQty.
            if (_onlineVaultWithdrawQtyText != null) _onlineVaultWithdrawQtyText.text = maxQty.ToString();
            _onlineVaultWithdrawModal.SetActive(true);
        }

        /// <summary>
        /// Creates the withdraw modal as a full-page overlay on the online vault page. It holds a
        /// dimmer, a centred panel with title, availability and quantity texts, -1/+1 and preset
        /// buttons, a slider and a confirm button. The created texts and slider are stored in
        /// fields for ShowOnlineVaultWithdrawModal to fill in.
        /// </summary>
        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private void BuildOnlineVaultWithdrawModal()
        {
            var teal = new Color(0.36f, 0.72f, 0.68f);
            _onlineVaultWithdrawModal = new GameObject("OnlineVaultWithdrawModal");
            _onlineVaultWithdrawModal.transform.SetParent(_onlineVaultPage.transform, false);
            var modalRT = _onlineVaultWithdrawModal.AddComponent<RectTransform>();
            modalRT.anchorMin = Vector2.zero; modalRT.anchorMax = Vector2.one;
            modalRT.offsetMin = Vector2.zero; modalRT.offsetMax = Vector2.zero;

            var dimmer = new GameObject("Dimmer");
            dimmer.transform.SetParent(_onlineVaultWithdrawModal.transform, false);
            var dimRT = dimmer.AddComponent<RectTransform>();
            dimRT.anchorMin = Vector2.zero; dimRT.anchorMax = Vector2.one;
            dimRT.offsetMin = Vector2.zero; dimRT.offsetMax = Vector2.zero;
            dimmer.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.75f);
            // The dimmer covers the whole page behind the panel. Clicking it hides the modal
            // without withdrawing, and the stored selection fields are left as they are.
            dimmer.AddComponent<Button>().onClick.AddListener(DelegateSupport.ConvertDelegate<UnityAction>((System.Action)(() =>
            { if (_onlineVaultWithdrawModal != null) _onlineVaultWithdrawModal.SetActive(false); })));

            var panel = new GameObject("Panel");
            panel.transform.SetParent(_onlineVaultWithdrawModal.transform, false);
            var panelRT = panel.AddComponent<RectTransform>();
            // The panel takes the central 70% of the width and 50% of the height. Its children are
            // placed with anchors relative to the panel.
            panelRT.anchorMin = new Vector2(0.15f, 0.25f); panelRT.anchorMax = new Vector2(0.85f, 0.75f);
            panelRT.offsetMin = Vector2.zero; panelRT.offsetMax = Vector2.zero;
            panel.AddComponent<Image>().color = new Color(0.06f, 0.08f, 0.1f, 1f);
            var pOutline = panel.AddComponent<Outline>();
            pOutline.effectColor = teal; pOutline.effectDistance = new Vector2(2, -2);

            _onlineVaultWithdrawTitle = CreateText(panel.transform, "Withdraw Item", 14, FontStyle.Bold, TextAnchor.MiddleCenter, teal);
            _onlineVaultWithdrawTitle.rectTransform.anchorMin = new Vector2(0.05f, 0.82f);
            _onlineVaultWithdrawTitle.rectTransform.anchorMax = new Vector2(0.95f, 0.96f);
            _onlineVaultWithdrawTitle.rectTransform.offsetMin = Vector2.zero; _onlineVaultWithdrawTitle.rectTransform.offsetMax = Vector2.zero;

            _onlineVaultWithdrawMaxLabel = CreateText(panel.transform, "Available: 0", 10, FontStyle.Italic, TextAnchor.MiddleCenter, BankTheme.TextDim);
            _onlineVaultWithdrawMaxLabel.rectTransform.anchorMin = new Vector2(0.05f, 0.72f);
            _onlineVaultWithdrawMaxLabel.rectTransform.anchorMax = new Vector2(0.95f, 0.82f);
            _onlineVaultWithdrawMaxLabel.rectTransform.offsetMin = Vector2.zero; _onlineVaultWithdrawMaxLabel.rectTransform.offsetMax = Vector2.zero;

            _onlineVaultWithdrawQtyText = CreateText(panel.transform, "1", 28, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            _onlineVaultWithdrawQtyText.rectTransform.anchorMin = new Vector2(0.2f, 0.52f);
            _onlineVaultWithdrawQtyText.rectTransform.anchorMax = new Vector2(0.8f, 0.72f);
            _onlineVaultWithdrawQtyText.rectTransform.offsetMin = Vector2.zero; _onlineVaultWithdrawQtyText.rectTransform.offsetMax = Vector2.zero;

            // The -1 and +1 buttons clamp to the slider's current range, so they never step
            // outside 1..maxQty. Each change reaches the quantity label through the slider's
            // listener.
            CreateAccountDetailActionButton(panel.transform, "WithdrawMinus1", "-1",
                new Vector2(0.05f, 0.54f), new Vector2(0.18f, 0.68f),
                () => { if (_onlineVaultWithdrawSlider != null) _onlineVaultWithdrawSlider.value = Mathf.Max(_onlineVaultWithdrawSlider.minValue, _onlineVaultWithdrawSlider.value - 1); });
            CreateAccountDetailActionButton(panel.transform, "WithdrawPlus1", "+1",
                new Vector2(0.82f, 0.54f), new Vector2(0.95f, 0.68f),
                () => { if (_onlineVaultWithdrawSlider != null) _onlineVaultWithdrawSlider.value = Mathf.Min(_onlineVaultWithdrawSlider.maxValue, _onlineVaultWithdrawSlider.value + 1); });

            // The slider is assembled by hand from a Background, a Fill Area holding the Fill, and
            // a Handle Slide Area holding the Handle. The Slider component is added only after
            // these exist, so its fillRect and handleRect can point at them.
            var sliderGo = new GameObject("WithdrawSlider");
            sliderGo.transform.SetParent(panel.transform, false);
            var sliderRT = sliderGo.AddComponent<RectTransform>();
            sliderRT.anchorMin = new Vector2(0.08f, 0.4f); sliderRT.anchorMax = new Vector2(0.92f, 0.52f);
            sliderRT.offsetMin = Vector2.zero; sliderRT.offsetMax = Vector2.zero;

            var bgGo = new GameObject("Background");
            bgGo.transform.SetParent(sliderGo.transform, false);
            var bgRT = bgGo.AddComponent<RectTransform>();
            bgRT.anchorMin = new Vector2(0f, 0.35f); bgRT.anchorMax = new Vector2(1f, 0.65f);
            bgRT.offsetMin = Vector2.zero; bgRT.offsetMax = Vector2.zero;
            bgGo.AddComponent<Image>().color = new Color(0.15f, 0.15f, 0.18f, 1f);

            var faGo = new GameObject("Fill Area");
            faGo.transform.SetParent(sliderGo.transform, false);
            var faRT = faGo.AddComponent<RectTransform>();
            faRT.anchorMin = new Vector2(0f, 0.35f); faRT.anchorMax = new Vector2(1f, 0.65f);
            faRT.offsetMin = Vector2.zero; faRT.offsetMax = Vector2.zero;
            var fillGo = new GameObject("Fill");
            fillGo.transform.SetParent(faGo.transform, false);
            var fillRT = fillGo.AddComponent<RectTransform>();
            fillRT.anchorMin = Vector2.zero; fillRT.anchorMax = Vector2.one;
            fillRT.offsetMin = Vector2.zero; fillRT.offsetMax = Vector2.zero;
            fillGo.AddComponent<Image>().color = teal;

            var haGo = new GameObject("Handle Slide Area");
            haGo.transform.SetParent(sliderGo.transform, false);
            var haRT = haGo.AddComponent<RectTransform>();
            haRT.anchorMin = Vector2.zero; haRT.anchorMax = Vector2.one;
            haRT.offsetMin = Vector2.zero; haRT.offsetMax = Vector2.zero;
            var handleGo = new GameObject("Handle");
            handleGo.transform.SetParent(haGo.transform, false);
            var handleRT = handleGo.AddComponent<RectTransform>();
            // Only the handle's size is set here. The Slider positions the handle along the slide
            // area as its value changes.
            handleRT.sizeDelta = new Vector2(16, 16);
            var handleImg = handleGo.AddComponent<Image>();
            handleImg.color = Color.white;

            _onlineVaultWithdrawSlider = sliderGo.AddComponent<Slider>();
            _onlineVaultWithdrawSlider.fillRect = fillRT;
            _onlineVaultWithdrawSlider.handleRect = handleRT;
            _onlineVaultWithdrawSlider.targetGraphic = handleImg;
            _onlineVaultWithdrawSlider.direction = Slider.Direction.LeftToRight;
            _onlineVaultWithdrawSlider.wholeNumbers = true;
            _onlineVaultWithdrawSlider.minValue = 1;
            // This 1..20 range with value 1 only serves until the first Show, which replaces it
            // with 1..maxQty.
            _onlineVaultWithdrawSlider.maxValue = 20;
            _onlineVaultWithdrawSlider.value = 1;
            // Every value change, from dragging or from any of the buttons, rewrites the large
            // quantity label as a whole number. The Il2Cpp UnityAction needs the managed lambda to
            // be converted through DelegateSupport.
            _onlineVaultWithdrawSlider.onValueChanged.AddListener(DelegateSupport.ConvertDelegate<UnityAction<float>>((System.Action<float>)((val) =>
            { if (_onlineVaultWithdrawQtyText != null) _onlineVaultWithdrawQtyText.text = ((int)val).ToString(); })));

            CreateAccountDetailActionButton(panel.transform, "WithdrawQtyAll", "ALL",
                new Vector2(0.08f, 0.28f), new Vector2(0.28f, 0.38f),
                () => { if (_onlineVaultWithdrawSlider != null) _onlineVaultWithdrawSlider.value = _onlineVaultWithdrawSlider.maxValue; });
            CreateAccountDetailActionButton(panel.transform, "WithdrawQtyHalf", "HALF",
                new Vector2(0.3f, 0.28f), new Vector2(0.5f, 0.38f),
                () => { if (_onlineVaultWithdrawSlider != null) _onlineVaultWithdrawSlider.value = Mathf.Max(1, Mathf.Floor(_onlineVaultWithdrawSlider.maxValue / 2)); });
            CreateAccountDetailActionButton(panel.transform, "WithdrawQty1", "x1",
                new Vector2(0.52f, 0.28f), new Vector2(0.72f, 0.38f),
                () => { if (_onlineVaultWithdrawSlider != null) _onlineVaultWithdrawSlider.value = 1; });

            var confirmBtn = new GameObject("ConfirmWithdrawBtn");
            confirmBtn.transform.SetParent(panel.transform, false);
            var cbRT = confirmBtn.AddComponent<RectTransform>();
            cbRT.anchorMin = new Vector2(0.15f, 0.06f); cbRT.anchorMax = new Vector2(0.85f, 0.22f);
            cbRT.offsetMin = Vector2.zero; cbRT.offsetMax = Vector2.zero;
            var cbImg = confirmBtn.AddComponent<Image>();
            cbImg.color = new Color(0.12f, 0.35f, 0.28f, 1f);
            var cbOutline = confirmBtn.AddComponent<Outline>();
            cbOutline.effectColor = teal; cbOutline.effectDistance = new Vector2(1, -1);
            var cbBtn = confirmBtn.AddComponent<Button>();
            cbBtn.targetGraphic = cbImg;
            var cbLabel = CreateText(confirmBtn.transform, "CONFIRM WITHDRAW", 12, FontStyle.Bold, TextAnchor.MiddleCenter, teal);
            cbLabel.rectTransform.anchorMin = Vector2.zero; cbLabel.rectTransform.anchorMax = Vector2.one;
            cbLabel.rectTransform.offsetMin = Vector2.zero; cbLabel.rectTransform.offsetMax = Vector2.zero;
            // The confirm button hands off to ConfirmOnlineVaultWithdraw. Unlike the dimmer, this
            // listener does not hide the modal itself.
            cbBtn.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityAction>((System.Action)((() => ConfirmOnlineVaultWithdraw()))));

            // The modal is left hidden after building. ShowOnlineVaultWithdrawModal activates it
            // only after its texts and slider have been filled in for the chosen item.
            _onlineVaultWithdrawModal.SetActive(false);
        }

    }
}

/*
 * Builds the storage vault page under the given parent as one panel: a header with navigation
 * buttons, a stats bar, a hotkey settings bar, a sort and bulk-action bar, a category filter bar,
 * two scrolling lists (stored items on the left, player inventory on the right) and a bottom stats
 * bar. The method only creates widgets and keeps references to the labels and list containers in
 * fields of the partial BankController class, so RefreshStorageVaultDisplay and the click handlers
 * can rewrite them later. The bulk buttons call StorageVaultManager, report the returned count in
 * the status label, then refresh the display. The hotkey key button only raises
 * _isWaitingForVaultHotkey and shows a prompt; this method never reads a key. The finished page is
 * left inactive.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using Il2CppInterop.Runtime;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        /// <summary>
        /// The attribute tells Il2CppInterop not to register this method with the IL2CPP runtime
        /// when the class is injected, so it stays a purely managed method that is never called
        /// from the native side.
        /// </summary>
        [Il2CppInterop.Runtime.Attributes.HideFromIl2CppAttribute]
        private void BuildStorageVaultPage(Transform parent)
        {
            // This gold is shared by the title, the slot counter, the DEP ALL label and the STORED
            // ITEMS header, so changing it here recolours all of them together.
            Color accentGold = new Color(0.91f, 0.73f, 0.29f);

            // Rebuilding first destroys any earlier page so repeated calls do not stack duplicate
            // pages under the parent. Unity's Destroy is deferred to the end of the frame, so the
            // field is cleared at once and the new page is assigned below without waiting.
            if (_storageVaultPage != null) { UnityEngine.Object.Destroy(_storageVaultPage); _storageVaultPage = null; }

            // CreateBox takes anchor fractions of the parent, so the page covers 94% of the width
            // and 90% of the height, leaving a 3% margin at each side and 5% at top and bottom.
            _storageVaultPage = CreateBox(parent, new Vector2(0.03f, 0.05f), new Vector2(0.97f, 0.95f));
            _storageVaultPage.name = "StorageVaultPage";
            // The near-black colour is set after the shell is applied, so it is the colour left on
            // the page's Image whatever the shell does to that Image.
            ApplyModernModalShell(_storageVaultPage);
            _storageVaultPage.GetComponent<Image>().color = new Color(0.04f, 0.04f, 0.06f, 1f);

            // Header
            var header = CreateBox(_storageVaultPage.transform, new Vector2(0.02f, 0.91f), new Vector2(0.98f, 0.98f));
            header.GetComponent<Image>().color = new Color(0.08f, 0.07f, 0.06f, 1f);
            // A one-pixel offset right and down makes the Outline draw a thin bronze edge under
            // the header.
            var hOut = header.AddComponent<Outline>();
            hOut.effectColor = new Color(0.35f, 0.28f, 0.14f, 1f);
            hOut.effectDistance = new Vector2(1f, -1f);
            var title = CreateText(header.transform, "🔒 STORAGE VAULT", 20, FontStyle.Bold, TextAnchor.MiddleLeft, accentGold);
            // The title's right edge comes from the CHAT_HUD_ANIM_DURATION constant. Zeroing both
            // offsets makes the rect match its anchor area exactly, which is the pattern used for
            // every label in this method.
            title.rectTransform.anchorMin = new Vector2(0.03f, 0f); title.rectTransform.anchorMax = new Vector2(CHAT_HUD_ANIM_DURATION, 1f);
            title.rectTransform.offsetMin = Vector2.zero; title.rectTransform.offsetMax = Vector2.zero;

            // Action buttons in header
            CreateAccountDetailActionButton(header.transform, "UpgradeVaultBtn", "UPGRADES", new Vector2(0.42f, 0.1f), new Vector2(0.58f, 0.9f),
                () => { ShowVaultUpgradeModal(); }, primary: true);
            // The header buttons sit side by side at 42–58%, 60–76% and 84–97% of the header
            // width, each with 10% vertical padding.
            CreateAccountDetailActionButton(header.transform, "OnlineVaultBtn", "? ONLINE", new Vector2(0.60f, 0.1f), new Vector2(0.76f, 0.9f),
                () => { OnOnlineVaultClicked(); }, primary: true);
            CreateAccountDetailActionButton(header.transform, "CloseVaultBtn", "? BACK", new Vector2(0.84f, 0.1f), new Vector2(0.97f, 0.9f),
                () => {
                    _storageVaultPage.SetActive(false);
                    // The settings modal is shown right after the vault hides, and the URL is set
                    // to match, so exactly one of the two pages is visible after the click.
                    _bankSettingsModal.SetActive(true);
                    UpdateUrl("/settings");
                }, primary: false);

            // Stats Bar (top)
            var statsBar = CreateBox(_storageVaultPage.transform, new Vector2(0.02f, 0.865f), new Vector2(0.98f, 0.905f));
            // The top stats bar is split by anchors into slots (2–22%), stack (23–46%), weight
            // (47–72%), the info button (73–78%) and status (79–98%).
            statsBar.GetComponent<Image>().color = new Color(0.06f, 0.06f, 0.08f, 1f);

            // The slot, stack and weight strings here are only starting text; keeping the labels
            // in fields lets them be rewritten later without searching the hierarchy.
            _storageVaultSlotsText = CreateText(statsBar.transform, "Slots: 0/6", 10, FontStyle.Bold, TextAnchor.MiddleCenter, accentGold);
            _storageVaultSlotsText.rectTransform.anchorMin = new Vector2(0.02f, 0.05f); _storageVaultSlotsText.rectTransform.anchorMax = new Vector2(0.22f, 0.95f);
            _storageVaultSlotsText.rectTransform.offsetMin = Vector2.zero; _storageVaultSlotsText.rectTransform.offsetMax = Vector2.zero;

            _storageVaultStackText = CreateText(statsBar.transform, "Stack: 10 max", 10, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.55f, 0.75f, 0.95f));
            _storageVaultStackText.rectTransform.anchorMin = new Vector2(0.23f, 0.05f); _storageVaultStackText.rectTransform.anchorMax = new Vector2(0.46f, 0.95f);
            _storageVaultStackText.rectTransform.offsetMin = Vector2.zero; _storageVaultStackText.rectTransform.offsetMax = Vector2.zero;

            _storageVaultWeightText = CreateText(statsBar.transform, "Weight: 0/50 lbs", 10, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.75f, 0.55f, 0.75f));
            _storageVaultWeightText.rectTransform.anchorMin = new Vector2(0.47f, 0.05f); _storageVaultWeightText.rectTransform.anchorMax = new Vector2(0.72f, 0.95f);
            _storageVaultWeightText.rectTransform.offsetMin = Vector2.zero; _storageVaultWeightText.rectTransform.offsetMax = Vector2.zero;

            // Weight Info "?" button
            var weightInfoBtnBtn = new GameObject("WeightInfoBtn");
            // Passing false keeps the new object's local layout instead of its world position,
            // which UI children need so their anchors are read against the bar.
            weightInfoBtnBtn.transform.SetParent(statsBar.transform, false);
            // Adding a RectTransform to a fresh GameObject replaces its plain Transform, which is
            // what lets the anchor and offset settings below apply.
            var winfoRect = weightInfoBtnBtn.AddComponent<RectTransform>();
            winfoRect.anchorMin = new Vector2(0.73f, 0.1f); winfoRect.anchorMax = new Vector2(0.78f, 0.9f);
            winfoRect.offsetMin = Vector2.zero; winfoRect.offsetMax = Vector2.zero;
            var winfoBg = weightInfoBtnBtn.AddComponent<Image>();
            winfoBg.color = new Color(0.25f, 0.20f, 0.30f, 1f);
            var winfoButton = weightInfoBtnBtn.AddComponent<Button>();
            // Pointing targetGraphic at the background makes the button's hover and press tints
            // show on that Image.
            winfoButton.targetGraphic = winfoBg;
            var winfoText = CreateText(weightInfoBtnBtn.transform, "?", 12, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.75f, 0.55f, 0.75f));
            winfoText.rectTransform.anchorMin = Vector2.zero; winfoText.rectTransform.anchorMax = Vector2.one;
            winfoText.rectTransform.offsetMin = Vector2.zero; winfoText.rectTransform.offsetMax = Vector2.zero;
            // AddListener takes an IL2CPP UnityAction, so the managed Action is converted through
            // DelegateSupport first; the same wrapping is used for every listener added directly
            // in this method.
            winfoButton.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(new Action(() => ShowWeightInfoModal())));

            // Status bar
            _storageVaultStatusText = CreateText(statsBar.transform, "Your secure item storage", 9, FontStyle.Italic, TextAnchor.MiddleRight, BankTheme.TextDim);
            _storageVaultStatusText.rectTransform.anchorMin = new Vector2(0.79f, 0.05f); _storageVaultStatusText.rectTransform.anchorMax = new Vector2(0.98f, 0.95f);
            _storageVaultStatusText.rectTransform.offsetMin = Vector2.zero; _storageVaultStatusText.rectTransform.offsetMax = Vector2.zero;

            // HotKey Settings Bar
            var hotkeyBar = CreateBox(_storageVaultPage.transform, new Vector2(0.02f, 0.82f), new Vector2(0.98f, 0.86f));
            // The hotkey bar fills only its right side: label at 60–72%, toggle at 73–79%, key
            // button at 80–98%.
            hotkeyBar.GetComponent<Image>().color = new Color(0.06f, 0.06f, 0.08f, 1f);

            // Hotkey Settings Label
            var hotkeyLabel = CreateText(hotkeyBar.transform, "Hotkey:", 9, FontStyle.Bold, TextAnchor.MiddleRight, BankTheme.TextDim);
            hotkeyLabel.rectTransform.anchorMin = new Vector2(0.60f, 0.05f); hotkeyLabel.rectTransform.anchorMax = new Vector2(0.72f, 0.95f);
            hotkeyLabel.rectTransform.offsetMin = Vector2.zero; hotkeyLabel.rectTransform.offsetMax = Vector2.zero;

            // Hotkey Settings Toggle
            var toggleHotkeyBtn = new GameObject("HotkeyToggle");
            toggleHotkeyBtn.transform.SetParent(hotkeyBar.transform, false);
            var toggleHotkeyRect = toggleHotkeyBtn.AddComponent<RectTransform>();
            toggleHotkeyRect.anchorMin = new Vector2(0.73f, 0.10f); toggleHotkeyRect.anchorMax = new Vector2(0.79f, 0.90f);
            toggleHotkeyRect.offsetMin = Vector2.zero; toggleHotkeyRect.offsetMax = Vector2.zero;
            var toggleHotkeyBg = toggleHotkeyBtn.AddComponent<Image>();
            // The toggle's colour shows the VaultHotkeyEnabled value at build time: green when
            // enabled, grey-blue when disabled. The click handler reuses the same two colours.
            toggleHotkeyBg.color = VaultHotkeyEnabled ? new Color(0.30f, 0.60f, 0.30f, 1f) : new Color(0.20f, 0.20f, 0.25f, 1f);
            var toggleHotkeyOutline = toggleHotkeyBtn.AddComponent<Outline>();
            toggleHotkeyOutline.effectColor = new Color(0.5f, 0.3f, 0.6f, 1f);
            toggleHotkeyOutline.effectDistance = new Vector2(1f, -1f);
            var toggleHotkeyButton = toggleHotkeyBtn.AddComponent<Button>();
            toggleHotkeyButton.targetGraphic = toggleHotkeyBg;
            // The check label starts filled or empty to match VaultHotkeyEnabled, mirroring the
            // background colour choice.
            var toggleHotkeyCheck = CreateText(toggleHotkeyBtn.transform, VaultHotkeyEnabled ? "?" : "", 12, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            toggleHotkeyCheck.rectTransform.anchorMin = Vector2.zero; toggleHotkeyCheck.rectTransform.anchorMax = Vector2.one;
            toggleHotkeyCheck.rectTransform.offsetMin = Vector2.zero; toggleHotkeyCheck.rectTransform.offsetMax = Vector2.zero;

            // A click flips VaultHotkeyEnabled, repaints the background and check label from the
            // new value, saves the vault settings and then updates the status. Example: starting
            // disabled, one click turns the box green, sets the check and shows "Hotkey enabled: "
            // followed by the current VaultHotkeyKey.
            toggleHotkeyButton.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(new Action(() => {
                VaultHotkeyEnabled = !VaultHotkeyEnabled;
                toggleHotkeyBg.color = VaultHotkeyEnabled ? new Color(0.30f, 0.60f, 0.30f, 1f) : new Color(0.20f, 0.20f, 0.25f, 1f);
                toggleHotkeyCheck.text = VaultHotkeyEnabled ? "?" : "";
                // The setting is saved on every click, so each flip is persisted at once rather
                // than when the page closes.
                SaveVaultSettings();
                if (_storageVaultStatusText != null) _storageVaultStatusText.text = VaultHotkeyEnabled ? $"Hotkey enabled: {VaultHotkeyKey}" : "Hotkey disabled";
            })));

            // Hotkey Key Button
            var hotkeyKeyBtn = new GameObject("HotkeyKeyBtn");
            hotkeyKeyBtn.transform.SetParent(hotkeyBar.transform, false);
            var hotkeyKeyRect = hotkeyKeyBtn.AddComponent<RectTransform>();
            hotkeyKeyRect.anchorMin = new Vector2(0.80f, 0.10f); hotkeyKeyRect.anchorMax = new Vector2(0.98f, 0.90f);
            hotkeyKeyRect.offsetMin = Vector2.zero; hotkeyKeyRect.offsetMax = Vector2.zero;
            var hotkeyKeyBg = hotkeyKeyBtn.AddComponent<Image>();
            // The blue channel of this background comes from the DRAG_THRESHOLD_TIME constant.
            hotkeyKeyBg.color = new Color(0.12f, 0.10f, DRAG_THRESHOLD_TIME, 1f);
            var hotkeyKeyOutline = hotkeyKeyBtn.AddComponent<Outline>();
            hotkeyKeyOutline.effectColor = new Color(0.5f, 0.3f, 0.6f, 1f);
            hotkeyKeyOutline.effectDistance = new Vector2(1f, -1f);
            var hotkeyKeyButton = hotkeyKeyBtn.AddComponent<Button>();
            hotkeyKeyButton.targetGraphic = hotkeyKeyBg;
            // The key label starts as VaultHotkeyKey's ToString text and is kept in a field so the
            // capture prompt can replace it.
            _vaultHotkeyButtonText = CreateText(hotkeyKeyBtn.transform, VaultHotkeyKey.ToString(), 10, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.6f, CHAT_HUD_ANIM_DURATION, 0.7f, 1f));
            _vaultHotkeyButtonText.rectTransform.anchorMin = Vector2.zero; _vaultHotkeyButtonText.rectTransform.anchorMax = Vector2.one;
            _vaultHotkeyButtonText.rectTransform.offsetMin = Vector2.zero; _vaultHotkeyButtonText.rectTransform.offsetMax = Vector2.zero;

            // Clicking starts key capture: it sets the waiting flag, changes the label to
            // "Press..." in orange and prompts in the status bar.
            hotkeyKeyButton.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(new Action(() => {
                // While the flag is already set, further clicks do nothing, so the prompt is not
                // restarted. This method only sets the flag and never clears it.
                if (!_isWaitingForVaultHotkey)
                {
                    _isWaitingForVaultHotkey = true;
                    _vaultHotkeyButtonText.text = "Press...";
                    _vaultHotkeyButtonText.color = new Color(1f, 0.8f, 0.3f, 1f);
                    if (_storageVaultStatusText != null) _storageVaultStatusText.text = "Press any key to set hotkey...";
                }
            })));

            // Sort/Filter Bar
            var sortBar = CreateBox(_storageVaultPage.transform, new Vector2(0.02f, 0.75f), new Vector2(0.98f, 0.81f));
            // The sort bar holds two groups: five sort buttons on the left (7–39%) and the bulk
            // buttons on the right (62–99%).
            sortBar.GetComponent<Image>().color = new Color(0.04f, 0.04f, 0.06f, 1f);
            var sortLabel = CreateText(sortBar.transform, "Sort:", 9, FontStyle.Bold, TextAnchor.MiddleRight, BankTheme.TextDim);
            sortLabel.rectTransform.anchorMin = new Vector2(0.01f, 0.1f); sortLabel.rectTransform.anchorMax = new Vector2(0.06f, 0.9f);
            sortLabel.rectTransform.offsetMin = Vector2.zero; sortLabel.rectTransform.offsetMax = Vector2.zero;
            // Each sort button binds one StorageVaultManager.VaultSortOption. The five buttons
            // take consecutive slices of the bar, and their lower anchor comes from the
            // DRAG_THRESHOLD_TIME constant.
            CreateVaultSortButton(sortBar.transform, "Name", StorageVaultManager.VaultSortOption.NameAsc, new Vector2(0.07f, DRAG_THRESHOLD_TIME), new Vector2(0.14f, 0.85f));
            CreateVaultSortButton(sortBar.transform, "Qty", StorageVaultManager.VaultSortOption.QuantityDesc, new Vector2(DRAG_THRESHOLD_TIME, DRAG_THRESHOLD_TIME), new Vector2(0.21f, 0.85f));
            CreateVaultSortButton(sortBar.transform, "?", StorageVaultManager.VaultSortOption.QualityDesc, new Vector2(0.22f, DRAG_THRESHOLD_TIME), new Vector2(0.27f, 0.85f));
            CreateVaultSortButton(sortBar.transform, "$", StorageVaultManager.VaultSortOption.ValueDesc, new Vector2(0.28f, DRAG_THRESHOLD_TIME), new Vector2(0.33f, 0.85f));
            CreateVaultSortButton(sortBar.transform, "?", StorageVaultManager.VaultSortOption.Favorites, new Vector2(0.34f, DRAG_THRESHOLD_TIME), new Vector2(0.39f, 0.85f));

            // Bulk buttons label
            var bulkLabel = CreateText(sortBar.transform, "Bulk:", 9, FontStyle.Bold, TextAnchor.MiddleRight, BankTheme.TextDim);
            bulkLabel.rectTransform.anchorMin = new Vector2(0.55f, 0.1f); bulkLabel.rectTransform.anchorMax = new Vector2(0.61f, 0.9f);
            bulkLabel.rectTransform.offsetMin = Vector2.zero; bulkLabel.rectTransform.offsetMax = Vector2.zero;

            // Deposit All button
            var depositAllBtnObj = new GameObject("DepositAllBtn");
            depositAllBtnObj.transform.SetParent(sortBar.transform, false);
            var depositAllRect = depositAllBtnObj.AddComponent<RectTransform>();
            depositAllRect.anchorMin = new Vector2(0.62f, DRAG_THRESHOLD_TIME); depositAllRect.anchorMax = new Vector2(0.74f, 0.85f);
            depositAllRect.offsetMin = Vector2.zero; depositAllRect.offsetMax = Vector2.zero;
            var depositAllBg = depositAllBtnObj.AddComponent<Image>();
            // The blue channel of the deposit button's background comes from the
            // DRAG_THRESHOLD_TIME constant.
            depositAllBg.color = new Color(0.35f, 0.28f, DRAG_THRESHOLD_TIME, 1f);
            var depositAllButton = depositAllBtnObj.AddComponent<Button>();
            depositAllButton.targetGraphic = depositAllBg;
            var depositAllText = CreateText(depositAllBtnObj.transform, "DEP ALL", 8, FontStyle.Bold, TextAnchor.MiddleCenter, accentGold);
            depositAllText.rectTransform.anchorMin = Vector2.zero; depositAllText.rectTransform.anchorMax = Vector2.one;
            depositAllText.rectTransform.offsetMin = Vector2.zero; depositAllText.rectTransform.offsetMax = Vector2.zero;
            // Each bulk handler runs the manager call, turns its returned count into a status
            // message and refreshes the display last, so both lists show the state after the
            // operation.
            depositAllButton.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(new Action(() => {
                // DepositAll returns how many items it moved. A count of 3 shows "Deposited 3
                // items!", and zero or less shows "Nothing to deposit".
                int count = StorageVaultManager.DepositAll();
                if (_storageVaultStatusText != null) _storageVaultStatusText.text = count > 0 ? $"Deposited {count} items!" : "Nothing to deposit";
                RefreshStorageVaultDisplay();
            })));

            // Withdraw All button (prominent)
            var withdrawAllBtnMain = new GameObject("WithdrawAllMainBtn");
            withdrawAllBtnMain.transform.SetParent(sortBar.transform, false);
            var withdrawAllMainRect = withdrawAllBtnMain.AddComponent<RectTransform>();
            withdrawAllMainRect.anchorMin = new Vector2(0.75f, DRAG_THRESHOLD_TIME); withdrawAllMainRect.anchorMax = new Vector2(0.87f, 0.85f);
            withdrawAllMainRect.offsetMin = Vector2.zero; withdrawAllMainRect.offsetMax = Vector2.zero;
            var withdrawAllMainBg = withdrawAllBtnMain.AddComponent<Image>();
            withdrawAllMainBg.color = new Color(0.20f, 0.35f, 0.25f, 1f);
            var withdrawAllMainButton = withdrawAllBtnMain.AddComponent<Button>();
            withdrawAllMainButton.targetGraphic = withdrawAllMainBg;
            var withdrawAllMainText = CreateText(withdrawAllBtnMain.transform, "WD ALL", 8, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.45f, 0.85f, 0.55f));
            withdrawAllMainText.rectTransform.anchorMin = Vector2.zero; withdrawAllMainText.rectTransform.anchorMax = Vector2.one;
            withdrawAllMainText.rectTransform.offsetMin = Vector2.zero; withdrawAllMainText.rectTransform.offsetMax = Vector2.zero;
            withdrawAllMainButton.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(new Action(() => {
                // The status wording treats any count of zero or less as "Vault is empty",
                // whatever made the withdrawal return nothing.
                int count = StorageVaultManager.WithdrawAll();
                if (_storageVaultStatusText != null) _storageVaultStatusText.text = count > 0 ? $"Withdrew {count} items!" : "Vault is empty";
                RefreshStorageVaultDisplay();
            })));

            // Merge button
            var mergeBtnObj = new GameObject("MergeBtn");
            mergeBtnObj.transform.SetParent(sortBar.transform, false);
            var mergeRect = mergeBtnObj.AddComponent<RectTransform>();
            mergeRect.anchorMin = new Vector2(0.88f, DRAG_THRESHOLD_TIME); mergeRect.anchorMax = new Vector2(0.99f, 0.85f);
            mergeRect.offsetMin = Vector2.zero; mergeRect.offsetMax = Vector2.zero;
            var mergeBg = mergeBtnObj.AddComponent<Image>();
            mergeBg.color = new Color(0.25f, 0.25f, 0.35f, 1f);
            var mergeButton = mergeBtnObj.AddComponent<Button>();
            mergeButton.targetGraphic = mergeBg;
            var mergeText = CreateText(mergeBtnObj.transform, "MERGE", 8, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.6f, 0.6f, 0.8f));
            mergeText.rectTransform.anchorMin = Vector2.zero; mergeText.rectTransform.anchorMax = Vector2.one;
            mergeText.rectTransform.offsetMin = Vector2.zero; mergeText.rectTransform.offsetMax = Vector2.zero;
            mergeButton.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(new Action(() => {
                // MergeStacks returns a count that is shown as the number of stacks merged. A
                // count of 2 gives "Merged 2 stacks!", and zero gives "Nothing to merge".
                int mergeCount = StorageVaultManager.MergeStacks();
                if (_storageVaultStatusText != null) _storageVaultStatusText.text = mergeCount > 0 ? $"Merged {mergeCount} stacks!" : "Nothing to merge";
                RefreshStorageVaultDisplay();
            })));

            // Category Filter Bar
            _storageVaultCategoryBar = CreateBox(_storageVaultPage.transform, new Vector2(0.02f, 0.68f), new Vector2(0.98f, 0.74f));
            _storageVaultCategoryBar.GetComponent<Image>().color = new Color(0.05f, 0.05f, 0.07f, 1f);
            var catLabel = CreateText(_storageVaultCategoryBar.transform, "Category:", 9, FontStyle.Bold, TextAnchor.MiddleRight, BankTheme.TextDim);
            catLabel.rectTransform.anchorMin = new Vector2(0.01f, 0.1f); catLabel.rectTransform.anchorMax = new Vector2(0.08f, 0.9f);
            catLabel.rectTransform.offsetMin = Vector2.zero; catLabel.rectTransform.offsetMax = Vector2.zero;
            // Each category button binds one StorageVaultManager.VaultFilterOption. The six
            // buttons span 9–98% of the bar in consecutive slices, with the lower anchor taken
            // from the DRAG_THRESHOLD_TIME constant.
            CreateVaultCategoryButton(_storageVaultCategoryBar.transform, "All", StorageVaultManager.VaultFilterOption.All, new Vector2(0.09f, DRAG_THRESHOLD_TIME), new Vector2(0.17f, 0.85f));
            CreateVaultCategoryButton(_storageVaultCategoryBar.transform, "?? Weed", StorageVaultManager.VaultFilterOption.DrugTypeWeed, new Vector2(0.18f, DRAG_THRESHOLD_TIME), new Vector2(0.32f, 0.85f));
            CreateVaultCategoryButton(_storageVaultCategoryBar.transform, "?? Meth", StorageVaultManager.VaultFilterOption.DrugTypeMeth, new Vector2(0.33f, DRAG_THRESHOLD_TIME), new Vector2(0.47f, 0.85f));
            CreateVaultCategoryButton(_storageVaultCategoryBar.transform, "? Cocaine", StorageVaultManager.VaultFilterOption.DrugTypeCocaine, new Vector2(0.48f, DRAG_THRESHOLD_TIME), new Vector2(0.64f, 0.85f));
            CreateVaultCategoryButton(_storageVaultCategoryBar.transform, "?? Misc", StorageVaultManager.VaultFilterOption.Misc, new Vector2(0.65f, DRAG_THRESHOLD_TIME), new Vector2(0.79f, 0.85f));
            CreateVaultCategoryButton(_storageVaultCategoryBar.transform, "? Favorites", StorageVaultManager.VaultFilterOption.FavoritesOnly, new Vector2(0.80f, DRAG_THRESHOLD_TIME), new Vector2(0.98f, 0.85f));

            // === Dual Panel: Vault Items (Left) + Player Inventory (Right) ===

            // LEFT PANEL - Vault Items
            var leftPanel = CreateBox(_storageVaultPage.transform, new Vector2(0.02f, 0.10f), new Vector2(0.58f, 0.67f));
            leftPanel.GetComponent<Image>().color = new Color(0.05f, 0.05f, 0.07f, 1f);
            var vaultItemsHeader = CreateText(leftPanel.transform, "STORED ITEMS", 14, FontStyle.Bold, TextAnchor.MiddleLeft, accentGold);
            vaultItemsHeader.rectTransform.anchorMin = new Vector2(0.03f, 0.92f); vaultItemsHeader.rectTransform.anchorMax = new Vector2(0.97f, 0.99f);
            vaultItemsHeader.rectTransform.offsetMin = Vector2.zero; vaultItemsHeader.rectTransform.offsetMax = Vector2.zero;

            // Vault Scroll View
            var vaultScrollObj = new GameObject("ItemScrollView");
            vaultScrollObj.transform.SetParent(leftPanel.transform, false);
            var vaultScrollRect = vaultScrollObj.AddComponent<RectTransform>();
            vaultScrollRect.anchorMin = new Vector2(0.02f, 0.02f); vaultScrollRect.anchorMax = new Vector2(0.98f, 0.90f);
            vaultScrollRect.offsetMin = Vector2.zero; vaultScrollRect.offsetMax = Vector2.zero;
            // No separate viewport is assigned, so ScrollRect uses this object's own rect as the
            // viewport and the Mask on the same object clips the rows to it.
            var vaultScrollView = vaultScrollObj.AddComponent<ScrollRect>();
            vaultScrollView.vertical = true; vaultScrollView.horizontal = false;
            var vaultScrollViewport = vaultScrollObj.AddComponent<Image>();
            vaultScrollViewport.color = new Color(0.03f, 0.03f, 0.05f, 1f);
            // The mask graphic is kept visible here, so the dark fill behind the vault rows shows.
            vaultScrollObj.AddComponent<Mask>().showMaskGraphic = true;

            var vaultContentObj = new GameObject("Content");
            vaultContentObj.transform.SetParent(vaultScrollObj.transform, false);
            // The content is anchored across the top of the viewport with its pivot at the top
            // edge, so as it grows it extends downward and the first row stays at the top.
            _storageVaultItemsContent = vaultContentObj.AddComponent<RectTransform>();
            _storageVaultItemsContent.anchorMin = new Vector2(0f, 1f); _storageVaultItemsContent.anchorMax = new Vector2(1f, 1f);
            // The height starts at zero; the ContentSizeFitter below resizes it to the layout
            // group's preferred height, which sets how far the list can scroll.
            _storageVaultItemsContent.pivot = new Vector2(0.5f, 1f); _storageVaultItemsContent.sizeDelta = new Vector2(0, 0);
            var vaultContentLayout = vaultContentObj.AddComponent<VerticalLayoutGroup>();
            vaultContentLayout.spacing = 4f; vaultContentLayout.padding = new RectOffset(4, 4, 4, 4);
            // The layout stretches each row to the full content width but leaves row height to
            // each row, so rows added later must size themselves vertically.
            vaultContentLayout.childControlWidth = true; vaultContentLayout.childControlHeight = false;
            vaultContentLayout.childForceExpandWidth = true; vaultContentLayout.childForceExpandHeight = false;
            var vaultContentSizeFitter = vaultContentObj.AddComponent<ContentSizeFitter>();
            vaultContentSizeFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // Assigning the content is what makes dragging and scrolling move this container.
            vaultScrollView.content = _storageVaultItemsContent;

            // RIGHT PANEL - Player Inventory
            var rightPanel = CreateBox(_storageVaultPage.transform, new Vector2(0.60f, 0.10f), new Vector2(0.98f, 0.67f));
            rightPanel.GetComponent<Image>().color = new Color(0.05f, 0.05f, 0.07f, 1f);
            // The inventory header stops at 75% of the panel width to leave room for the refresh
            // button at 76–97%.
            var invItemsHeader = CreateText(rightPanel.transform, "YOUR INVENTORY", 14, FontStyle.Bold, TextAnchor.MiddleLeft, BankTheme.TextSecondary);
            invItemsHeader.rectTransform.anchorMin = new Vector2(0.03f, 0.92f); invItemsHeader.rectTransform.anchorMax = new Vector2(0.75f, 0.99f);
            invItemsHeader.rectTransform.offsetMin = Vector2.zero; invItemsHeader.rectTransform.offsetMax = Vector2.zero;

            // Refresh inventory button
            var refreshInvBtn = new GameObject("RefreshInventoryBtn");
            refreshInvBtn.transform.SetParent(rightPanel.transform, false);
            var refreshInvRect = refreshInvBtn.AddComponent<RectTransform>();
            refreshInvRect.anchorMin = new Vector2(0.76f, 0.92f); refreshInvRect.anchorMax = new Vector2(0.97f, 0.99f);
            refreshInvRect.offsetMin = Vector2.zero; refreshInvRect.offsetMax = Vector2.zero;
            var refreshInvBg = refreshInvBtn.AddComponent<Image>();
            // The red and green channels of this background come from the DRAG_THRESHOLD_TIME
            // constant.
            refreshInvBg.color = new Color(DRAG_THRESHOLD_TIME, DRAG_THRESHOLD_TIME, 0.18f, 1f);
            var refreshInvButton = refreshInvBtn.AddComponent<Button>();
            refreshInvButton.targetGraphic = refreshInvBg;
            var refreshInvText = CreateText(refreshInvBtn.transform, "? Refresh", 11, FontStyle.Bold, TextAnchor.MiddleCenter, BankTheme.Accent);
            refreshInvText.rectTransform.anchorMin = Vector2.zero; refreshInvText.rectTransform.anchorMax = Vector2.one;
            refreshInvText.rectTransform.offsetMin = Vector2.zero; refreshInvText.rectTransform.offsetMax = Vector2.zero;
            // The refresh button only calls RefreshStorageVaultDisplay, the same call each bulk
            // action makes after it finishes.
            refreshInvButton.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(new Action(() => RefreshStorageVaultDisplay())));

            // Player inventory scroll view
            var invScrollObj = new GameObject("InventoryScrollView");
            invScrollObj.transform.SetParent(rightPanel.transform, false);
            var invScrollRect = invScrollObj.AddComponent<RectTransform>();
            invScrollRect.anchorMin = new Vector2(0.02f, 0.02f); invScrollRect.anchorMax = new Vector2(0.98f, 0.90f);
            invScrollRect.offsetMin = Vector2.zero; invScrollRect.offsetMax = Vector2.zero;
            var invScrollView = invScrollObj.AddComponent<ScrollRect>();
            invScrollView.horizontal = false; invScrollView.vertical = true;
            // This Mask is added before the Image on the same object, and the mask graphic is
            // hidden, so only the clipping takes effect.
            var invScrollMask = invScrollObj.AddComponent<Mask>();
            invScrollMask.showMaskGraphic = false;
            var invScrollViewport = invScrollObj.AddComponent<Image>();
            // An alpha of 0.01 makes the Image nearly invisible. It still gives the Mask a graphic
            // that defines the clip area and still catches pointer hits on empty space, which can
            // start a scroll drag.
            invScrollViewport.color = new Color(0.0f, 0.0f, 0.0f, 0.01f);

            var invContentObj = new GameObject("Content");
            invContentObj.transform.SetParent(invScrollObj.transform, false);
            _storageVaultInventoryContent = invContentObj.AddComponent<RectTransform>();
            _storageVaultInventoryContent.anchorMin = new Vector2(0f, 1f); _storageVaultInventoryContent.anchorMax = new Vector2(1f, 1f);
            // The pivot's y of 1 is the same value as 1f on the vault side, so both lists grow
            // downward from the top in the same way.
            _storageVaultInventoryContent.pivot = new Vector2(0.5f, 1); _storageVaultInventoryContent.sizeDelta = new Vector2(0, 0);
            var invContentLayout = invContentObj.AddComponent<VerticalLayoutGroup>();
            invContentLayout.spacing = 4f; invContentLayout.padding = new RectOffset(4, 4, 4, 4);
            invContentLayout.childControlWidth = true; invContentLayout.childControlHeight = false;
            invContentLayout.childForceExpandWidth = true; invContentLayout.childForceExpandHeight = false;
            var invContentSizeFitter = invContentObj.AddComponent<ContentSizeFitter>();
            // As on the vault side, the fitter sets the content height from the rows so the scroll
            // range follows the number of inventory entries.
            invContentSizeFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            invScrollView.content = _storageVaultInventoryContent;

            // Stats Bar
            var statsBarBottom = CreateBox(_storageVaultPage.transform, new Vector2(0.02f, 0.02f), new Vector2(0.98f, 0.08f));
            statsBarBottom.GetComponent<Image>().color = new Color(0.06f, 0.06f, 0.08f, 1f);

            // All three bottom labels start as "Loading..." and are kept in fields so a later
            // refresh can write the totals into them.
            _storageVaultStatsLeftText = CreateText(statsBarBottom.transform, "Loading...", 9, FontStyle.Normal, TextAnchor.MiddleLeft, BankTheme.TextDim);
            _storageVaultStatsLeftText.rectTransform.anchorMin = new Vector2(0.02f, 0f); _storageVaultStatsLeftText.rectTransform.anchorMax = new Vector2(0.45f, 1f);
            _storageVaultStatsLeftText.rectTransform.offsetMin = Vector2.zero; _storageVaultStatsLeftText.rectTransform.offsetMax = Vector2.zero;

            // The middle label is bold, larger and green, while the side labels use the dimmer
            // theme colour.
            _storageVaultStatsValueText = CreateText(statsBarBottom.transform, "Loading...", 10, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.50f, 0.80f, 0.50f, 1f));
            _storageVaultStatsValueText.rectTransform.anchorMin = new Vector2(0.45f, 0f); _storageVaultStatsValueText.rectTransform.anchorMax = new Vector2(0.65f, 1f);
            _storageVaultStatsValueText.rectTransform.offsetMin = Vector2.zero; _storageVaultStatsValueText.rectTransform.offsetMax = Vector2.zero;

            _storageVaultStatsRightText = CreateText(statsBarBottom.transform, "Loading...", 9, FontStyle.Normal, TextAnchor.MiddleRight, BankTheme.TextDim);
            _storageVaultStatsRightText.rectTransform.anchorMin = new Vector2(0.65f, 0f); _storageVaultStatsRightText.rectTransform.anchorMax = new Vector2(0.98f, 1f);
            _storageVaultStatsRightText.rectTransform.offsetMin = Vector2.zero; _storageVaultStatsRightText.rectTransform.offsetMax = Vector2.zero;

            // Hiding the page is the last step, so the whole tree and every field reference exist
            // before anything shows the page again.
            _storageVaultPage.SetActive(false);
        }
    }
}

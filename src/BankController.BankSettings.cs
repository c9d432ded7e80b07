/*
 * Builds the Bank Settings hub and several of the pages and dialogs it opens. Each settings card
 * is stored in _allSettingsCards together with its search text and tab index. FilterSettingsCards
 * then shows either the selected tab's cards or, while search text is present, every card that
 * matches it on any tab. Link cards hide the hub before calling their page opener. The Sell Trash
 * dialog collects the hotbar's trash grabbers into row tuples, totals the ticked rows, and on
 * confirm empties them and credits the chosen account. The storage vault helpers build sort,
 * filter and item rows and pass their clicks to StorageVaultManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ObjectScripts.WateringCan;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Trash;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DradeNor
{
    /// <summary>
    /// The Bank Settings page, which opens every settings page of the app, and the pieces those
    /// pages call: the Mod Config page, the Sell Trash dialog and the storage vault rows.
    /// </summary>
    public partial class BankController : MonoBehaviour
    {
        private static readonly Color ModConfigOrange = new Color(1f, 0.6f, 0.2f, 1f);
        private static readonly Color FurnitureBlue = new Color(0.35f, 0.65f, 1f, 1f);

        /// <summary>
        /// The pickup-circle colours; the first is the settings default (white).
        /// </summary>
        private static readonly (string name, Color color)[] _trashGrabberColorPresets =
        {
            ("White", Color.white),
            ("Green", new Color(0.3f, 0.9f, 0.4f, 1f)),
            ("Red", new Color(0.95f, 0.3f, 0.3f, 1f)),
            ("Blue", new Color(0.3f, 0.6f, 1f, 1f)),
        };

        private readonly Dictionary<int, DealerInventoryManager.DealerSortOption> _dealerSortButtonRegistry = new Dictionary<int, DealerInventoryManager.DealerSortOption>();

        public static bool VaultHotkeyEnabled;
        public static KeyCode VaultHotkeyKey = KeyCode.V;

        /// <summary>
        /// The position of each name is the tab index that cards are tagged with.
        /// _settingsTabBtnImages and _settingsTabBtnTexts must have at least this many slots,
        /// because the build loop writes one slot per name.
        /// </summary>
        private static readonly string[] SettingsTabNames = { "GENERAL", "SECURITY", "PRODUCTS", "MOD SECURITY", "MOD CONFIG" };

        // ==================== BANK SETTINGS PAGE ====================

        private void BuildBankSettingsModal(Transform parent)
        {
            _bankSettingsModal = CreateBox(parent, new Vector2(0.2f, 0.06f), new Vector2(0.8f, 0.94f));
            _bankSettingsModal.name = "BankSettingsModal";
            ApplyModernModalShell(_bankSettingsModal);

            var title = CreateText(_bankSettingsModal.transform, "BANK SETTINGS", 22, FontStyle.Bold, TextAnchor.MiddleCenter, BankTheme.Accent);
            title.rectTransform.anchorMin = new Vector2(0.1f, 0.89f);
            title.rectTransform.anchorMax = new Vector2(0.9f, 0.98f);
            // Closing hides both the hub and the shared dim overlay, and sets the app address back
            // to the dashboard.
            var closeBtn = UiBuilders.CreateButtonTopRight(_bankSettingsModal.transform, "✕", 40f, 40f, new Vector2(-8f, -8f), () =>
            {
                _bankSettingsModal.SetActive(false);
                _modalDim.SetActive(false);
                UpdateUrl("/dashboard");
            }, _font);
            closeBtn.GetComponent<Image>().color = new Color(0.8f, 0.2f, 0.2f);

            _settingsSearchInput = CreateInlineSearchInput(_bankSettingsModal.transform, "Search settings...", new Vector2(0.05f, 0.82f), new Vector2(0.95f, 0.875f));
            // Every keystroke refilters the cards. The callback ignores its argument and
            // FilterSettingsCards reads the box's text itself.
            _settingsSearchInput.onValueChanged.AddListener(DelegateSupport.ConvertDelegate<UnityAction<string>>(new Action<string>(_ => FilterSettingsCards())));

            _settingsTabBar = CreateBox(_bankSettingsModal.transform, new Vector2(0.05f, 0.745f), new Vector2(0.95f, 0.805f));
            _settingsTabBar.name = "SettingsTabBar";
            // The tabs share the bar width equally. With five names each tab gets 0.2 of the bar,
            // inset 0.005 on each side, so tab 1 spans 0.205 to 0.395.
            float tabW = 1f / SettingsTabNames.Length;
            for (int i = 0; i < SettingsTabNames.Length; i++)
            {
                // The index is copied on each pass so every button selects its own tab. A lambda
                // that captured i directly would see its final value, 5, for every button.
                int tab = i;
                var btn = UiBuilders.CreateButton(_settingsTabBar.transform, SettingsTabNames[i], 0f, 0f, 0f, () => SelectSettingsTab(tab), _font);
                var rt = btn.GetComponent<RectTransform>();
                rt.anchorMin = new Vector2(i * tabW + 0.005f, 0.08f);
                rt.anchorMax = new Vector2((i + 1) * tabW - 0.005f, 0.92f);
                rt.sizeDelta = Vector2.zero;
                rt.anchoredPosition = Vector2.zero;
                _settingsTabBtnImages[i] = btn.GetComponent<Image>();
                // Passing true finds the label even if it is inactive. The smaller font size lets
                // five labels fit on one bar.
                _settingsTabBtnTexts[i] = btn.GetComponentInChildren<Text>(true);
                _settingsTabBtnTexts[i].fontSize = 12;
            }

            var list = CreateScrollList(_bankSettingsModal.transform, "SettingsScroll", new Vector2(0.05f, 0.03f), new Vector2(0.95f, 0.735f));

            // 0: general
            CreateSettingsLinkCard(list, "Notifications", "Choose which bank alerts you receive", "<color=#FFD93D>!</color>", new Color(1f, 0.85f, 0.25f), 0, OnNotificationSettingsClicked);
            CreateSettingsLinkCard(list, "Chat", "Chat preferences and HUD", "<color=#1de9b6>#</color>", new Color(0.11f, 0.91f, 0.71f), 0, OnChatSettingsClicked);
            CreateSettingsLinkCard(list, "Minimap", "Minimap layers and position", "<color=#66bb6a>M</color>", new Color(0.4f, 0.73f, 0.42f), 0, OnMinimapSettingsClicked);
            CreateSettingsLinkCard(list, "Weather", "Weather events and forecast", "<color=#4fc3f7>W</color>", new Color(0.31f, 0.76f, 0.97f), 0, OnWeatherSettingsClicked);
            CreateSettingsLinkCard(list, "Games", "Mini-games paid from Game Funds", "<color=#ffb85c>G</color>", new Color(1f, 0.72f, 0.36f), 0, ShowGamesModal);
            // The toggle rebuilds the whole UI and then reopens it, because card and text colours
            // are read from BankTheme only when elements are built.
            CreateSettingsToggleCard(list, "Dark Theme", "Dark or light app colours", "<color=#b0bec5>T</color>", new Color(0.69f, 0.75f, 0.77f), 0, BankTheme.IsDark, on => { BankTheme.IsDark = on; BankTheme.Save(); RebuildUI(); Open(); });
            // 1: security
            CreateSettingsLinkCard(list, "Security", "Two-factor PIN and transfer threshold", "<color=#e83b3b>S</color>", new Color(0.91f, 0.23f, 0.23f), 1, OnSecuritySettingsClicked);
            CreateSettingsLinkCard(list, "Security Cameras", "Place and watch your cameras", "<color=#90a4ae>C</color>", new Color(0.56f, 0.64f, 0.68f), 1, OnSecurityCamerasClicked);
            // 2: products
            CreateSettingsLinkCard(list, "Loan Management", "Active loans and new financing", "<color=#ffc857>L</color>", new Color(1f, 0.78f, 0.34f), 2, OnLoanManagementClicked);
            CreateSettingsLinkCard(list, "Crypto Exchange", "Buy, sell and track crypto", "<color=#f7931a>B</color>", new Color(0.97f, 0.58f, 0.1f), 2, OnCryptoExchangeClicked);
            CreateSettingsLinkCard(list, "Game Purchases", "Pay shops from a bank account", "<color=#21d463>$</color>", new Color(0.13f, 0.83f, 0.39f), 2, OnGamePurchaseSettingsClicked);
            CreateSettingsLinkCard(list, "Storage Vault", "Store, sell and upgrade your vault", "<color=#e8ba4a>V</color>", new Color(0.91f, 0.73f, 0.29f), 2, OnStorageVaultClicked);
            CreateSettingsLinkCard(list, "Furniture Shop", "Buy furniture paid from an account", "<color=#59a6ff>F</color>", FurnitureBlue, 2, OnFurnitureShopClicked);
            CreateSettingsLinkCard(list, "Projector", "Projector and video library", "<color=#b39ddb>P</color>", new Color(0.7f, 0.62f, 0.86f), 2, OnProjectorClicked);
            // 3: mod security (money and staff)
            CreateSettingsToggleCard(list, "Enforce Laundering", "Cash deposits stay unlaundered until laundered", "<color=#21d463>L</color>", new Color(0.13f, 0.83f, 0.39f), 3, DealerSettingsUI.IsLaunderingEnforced, OnEnforceLaunderingToggled);
            // The toggle card is the last entry in _allSettingsCards, because it was just added.
            // Its last child is taken as the status text, so this depends on
            // CreateSettingsToggleCard adding that text last.
            var launderCard = _allSettingsCards[_allSettingsCards.Count - 1].card.transform;
            _enforceLaunderingBadge = launderCard.GetChild(launderCard.childCount - 1).GetComponent<Text>();
            CreateSettingsLinkCard(list, "Money Laundering", "Launder cash through your businesses", "<color=#21d463>$</color>", new Color(0.13f, 0.83f, 0.39f), 3, ShowLaunderingModal);
            // The dealer pages come from DealerSettingsUI. ShowDealerPage shows the hub again if
            // the requested page is missing.
            CreateSettingsLinkCard(list, "Dealer Settings", "Auto-collect and dealer accounts", "<color=#ff7043>D</color>", new Color(1f, 0.44f, 0.26f), 3, () => ShowDealerPage(DealerSettingsUI.GetDealerSettingsPage(), "/settings/dealers"));
            CreateSettingsLinkCard(list, "Dealer Tracker", "Dealer tracker HUD", "<color=#ff7043>T</color>", new Color(1f, 0.44f, 0.26f), 3, () => ShowDealerPage(DealerSettingsUI.GetTrackerSettingsPage(), "/settings/dealer-tracker"));
            CreateSettingsLinkCard(list, "Enhanced Dealers", "Enhanced dealer options", "<color=#ff7043>E</color>", new Color(1f, 0.44f, 0.26f), 3, () => ShowDealerPage(DealerSettingsUI.GetEnhancedSettingsPage(), "/settings/enhanced-dealers"));
            CreateSettingsLinkCard(list, "Dealer Inventory", "Take and give dealer items, upgrades", "<color=#ff7043>I</color>", new Color(1f, 0.44f, 0.26f), 3, OnDealerInventoryClicked);
            CreateSettingsLinkCard(list, "Wage Manager", "Employee wages and upgrades", "<color=#4CAF7D>W</color>", new Color(0.3f, 0.69f, 0.49f), 3, OnWageManagerClicked);
            // 4: mod config and tools
            CreateSettingsLinkCard(list, "Mod Config", "Edit the loaded mods' preferences", "<color=#ff9933>C</color>", ModConfigOrange, 4, OnModConfigClicked);
            CreateSettingsLinkCard(list, "Debug", "Logs, filters and export", "<color=#95A5A6>D</color>", new Color(0.58f, 0.65f, 0.65f), 4, OnDebugSettingsClicked);
            CreateSettingsLinkCard(list, "Trash Grabber", "Trash grabber options and Sell Trash", "<color=#8bc34a>T</color>", new Color(0.55f, 0.76f, 0.29f), 4, OnTrashGrabberSettingsClicked);
            CreateSettingsLinkCard(list, "Graffiti Lab", "Graffiti textures and images", "<color=#F07D23>G</color>", new Color(0.94f, 0.49f, 0.14f), 4, OnGraffitiSettingsClicked);

            // GENERAL is selected before the hub is hidden, so the hub first opens already
            // filtered to tab 0.
            SelectSettingsTab(0);
            _bankSettingsModal.SetActive(false);
        }

        /// <summary>
        /// A card that hides Bank Settings and opens a page; it is named after its title.
        /// </summary>
        [HideFromIl2Cpp]
        private void CreateSettingsLinkCard(Transform parent, string title, string description, string icon, Color accentColor, int tabIndex, Action open)
        {
            // The GameObject is named after the title, so a card can be found in the hierarchy by
            // its title.
            var card = new GameObject(title);
            card.transform.SetParent(parent, false);
            card.AddComponent<RectTransform>().sizeDelta = new Vector2(0f, 72f);
            var layout = card.AddComponent<LayoutElement>();
            layout.preferredHeight = 72f;
            layout.minHeight = 72f;
            var bg = card.AddComponent<Image>();
            bg.color = BankTheme.CardBg;

            var accent = new GameObject("AccentBar");
            accent.transform.SetParent(card.transform, false);
            var art = accent.AddComponent<RectTransform>();
            art.anchorMin = new Vector2(0f, 0.1f);
            art.anchorMax = new Vector2(0f, 0.9f);
            art.pivot = new Vector2(0f, 0.5f);
            art.sizeDelta = new Vector2(4f, 0f);
            art.anchoredPosition = Vector2.zero;
            accent.AddComponent<Image>().color = accentColor;

            var iconTxt = CreateText(card.transform, icon, 24, FontStyle.Normal, TextAnchor.MiddleCenter, Color.white);
            iconTxt.rectTransform.anchorMin = new Vector2(0.02f, 0f);
            iconTxt.rectTransform.anchorMax = new Vector2(0.12f, 1f);
            var titleTxt = CreateText(card.transform, title, 16, FontStyle.Bold, TextAnchor.MiddleLeft, BankTheme.Accent);
            titleTxt.rectTransform.anchorMin = new Vector2(0.14f, 0.52f);
            titleTxt.rectTransform.anchorMax = new Vector2(0.86f, 0.95f);
            var descTxt = CreateText(card.transform, description, 12, FontStyle.Normal, TextAnchor.MiddleLeft, BankTheme.TextDim);
            descTxt.rectTransform.anchorMin = new Vector2(0.14f, 0.08f);
            descTxt.rectTransform.anchorMax = new Vector2(0.86f, 0.5f);
            var arrow = CreateText(card.transform, ">", 22, FontStyle.Bold, TextAnchor.MiddleCenter, BankTheme.TextSecondary);
            arrow.rectTransform.anchorMin = new Vector2(0.88f, 0f);
            arrow.rectTransform.anchorMax = new Vector2(0.98f, 1f);

            var btn = card.AddComponent<Button>();
            btn.targetGraphic = bg;
            var proxy = card.AddComponent<ButtonActionProxy>();
            // The hub is hidden before open() runs, so the opened page is the only one showing.
            // The Mod Config page, for example, shows the hub again on Back.
            proxy.SetId(ButtonActionProxy.Register(() =>
            {
                _bankSettingsModal.SetActive(false);
                open();
            }));
            btn.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(new Action(proxy.Invoke)));

            // The search text is the title and description joined by a space. A query that runs
            // across the two, such as "Chat preferences", still matches.
            _allSettingsCards.Add((card, title + " " + description, tabIndex));
        }

        private void SelectSettingsTab(int tab)
        {
            _activeSettingsTab = tab;
            for (int i = 0; i < SettingsTabNames.Length; i++)
            {
                bool on = i == tab;
                // The selected tab gets the accent background and near-black text. Missing slots
                // are skipped.
                if (_settingsTabBtnImages[i] != null) _settingsTabBtnImages[i].color = on ? BankTheme.Accent : BankTheme.CardBg;
                if (_settingsTabBtnTexts[i] != null) _settingsTabBtnTexts[i].color = on ? new Color(0.08f, 0.08f, 0.10f, 1f) : BankTheme.TextPrimary;
            }
            FilterSettingsCards();
        }

        /// <summary>
        /// Shows the cards of the active tab; while the search box holds text, every card whose
        /// title or description contains it, whatever its tab.
        /// </summary>
        private void FilterSettingsCards()
        {
            // A missing search box counts as an empty query.
            string query = (_settingsSearchInput?.text ?? "").Trim();
            foreach (var (card, name, tabIndex) in _allSettingsCards)
            {
                if (card == null) continue;
                // Example: with tab 2 selected and no query, only the product cards show. Typing
                // "loan" shows Loan Management and no other card, whichever tab is selected.
                card.SetActive(query.Length == 0 ? tabIndex == _activeSettingsTab : name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
            }
        }

        private void ShowDealerPage(GameObject page, string url)
        {
            // The link card has already hidden the hub, so a missing page falls back to showing
            // the hub again rather than leaving nothing open.
            if (page == null)
            {
                _bankSettingsModal.SetActive(true);
                return;
            }
            UpdateUrl(url);
            // The controls are refreshed before the page appears, so it opens showing the current
            // settings.
            DealerSettingsUI.RefreshControls();
            page.SetActive(true);
        }

        /// <summary>
        /// A vertical, clipped scroll list; rows added to the returned content stack downward.
        /// </summary>
        private RectTransform CreateScrollList(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax)
        {
            var scrollGO = new GameObject(name);
            scrollGO.transform.SetParent(parent, false);
            var srt = scrollGO.AddComponent<RectTransform>();
            srt.anchorMin = anchorMin;
            srt.anchorMax = anchorMax;
            srt.offsetMin = Vector2.zero;
            srt.offsetMax = Vector2.zero;
            scrollGO.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.10f);
            // The Mask clips rows to the scroll area, and showMaskGraphic keeps the faint
            // background visible.
            scrollGO.AddComponent<Mask>().showMaskGraphic = true;

            var content = new GameObject("Content");
            content.transform.SetParent(scrollGO.transform, false);
            var crt = content.AddComponent<RectTransform>();
            crt.anchorMin = new Vector2(0f, 1f);
            crt.anchorMax = new Vector2(1f, 1f);
            // The content is anchored to the top edge with a top pivot, so it grows downward as
            // rows are added.
            crt.pivot = new Vector2(0.5f, 1f);
            crt.sizeDelta = new Vector2(0f, 10f);
            var vlg = content.AddComponent<VerticalLayoutGroup>();
            vlg.childControlHeight = true;
            vlg.childControlWidth = true;
            vlg.childForceExpandHeight = false;
            vlg.childForceExpandWidth = true;
            vlg.spacing = 8;
            // The fitter sets the content height to the total preferred height of its rows. The
            // ScrollRect needs that height to know how far it can scroll.
            content.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var scroll = scrollGO.AddComponent<ScrollRect>();
            // The scroll object is also its own viewport, so its Mask does the clipping.
            scroll.viewport = srt;
            scroll.content = crt;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            return crt;
        }

        // ==================== MOD CONFIG PAGE ====================

        private void BuildModConfigPage(Transform parent)
        {
            _modConfigPage = CreateBox(parent, new Vector2(0.06f, 0.05f), new Vector2(0.94f, 0.95f));
            _modConfigPage.name = "ModConfigPage";
            _modConfigPage.GetComponent<Image>().color = BankTheme.PanelBg;
            // The Back button and the ✕ share this action, which returns to the hub.
            Action back = () =>
            {
                _modConfigPage.SetActive(false);
                _bankSettingsModal.SetActive(true);
                UpdateUrl("/settings");
            };
            var backBtn = UiBuilders.CreateButton(_modConfigPage.transform, "< Back", 0f, 96f, 30f, back, _font);
            var backRt = backBtn.GetComponent<RectTransform>();
            // Anchors and pivot sit at the top-left corner, so the position puts the button 12
            // units right and 8 units down from that corner.
            backRt.anchorMin = backRt.anchorMax = backRt.pivot = new Vector2(0f, 1f);
            backRt.anchoredPosition = new Vector2(12f, -8f);
            UiBuilders.CreateButtonTopRight(_modConfigPage.transform, "✕", 40f, 40f, new Vector2(-10f, -8f), back, _font)
                .GetComponent<Image>().color = new Color(0.8f, 0.2f, 0.2f);

            var title = CreateText(_modConfigPage.transform, "MOD CONFIG", 24, FontStyle.Bold, TextAnchor.MiddleCenter, ModConfigOrange);
            title.rectTransform.anchorMin = new Vector2(0.2f, 0.92f);
            title.rectTransform.anchorMax = new Vector2(0.8f, 0.99f);

            _modConfigSearchInput = CreateInlineSearchInput(_modConfigPage.transform, "Search mods...", new Vector2(0.02f, 0.84f), new Vector2(0.30f, 0.90f));
            _modConfigSearchInput.onValueChanged.AddListener(DelegateSupport.ConvertDelegate<UnityAction<string>>(new Action<string>(q => PopulateModConfigModList(q))));
            _modConfigSelectedLabel = CreateText(_modConfigPage.transform, "Selected: none", 12, FontStyle.Italic, TextAnchor.MiddleLeft, BankTheme.TextDim);
            _modConfigSelectedLabel.rectTransform.anchorMin = new Vector2(0.02f, 0.79f);
            _modConfigSelectedLabel.rectTransform.anchorMax = new Vector2(0.30f, 0.84f);
            _modConfigModListContent = CreateScrollList(_modConfigPage.transform, "ModListScroll", new Vector2(0.02f, 0.10f), new Vector2(0.30f, 0.79f));

            _modConfigSelectedModText = CreateText(_modConfigPage.transform, "CONFIG FILES\n<size=12><i>Selected: none</i></size>", 15, FontStyle.Bold, TextAnchor.MiddleLeft, ModConfigOrange);
            _modConfigSelectedModText.rectTransform.anchorMin = new Vector2(0.33f, 0.82f);
            _modConfigSelectedModText.rectTransform.anchorMax = new Vector2(0.62f, 0.91f);
            _modConfigSettingFilterInput = CreateInlineSearchInput(_modConfigPage.transform, "Filter settings...", new Vector2(0.63f, 0.84f), new Vector2(0.80f, 0.90f));
            _modConfigSettingFilterInput.onValueChanged.AddListener(DelegateSupport.ConvertDelegate<UnityAction<string>>(new Action<string>(q =>
            {
                // The filter text is stored for later redraws, and then the selected mod's
                // settings are drawn again with it.
                _modConfigCurrentSettingFilter = q ?? "";
                PopulateModConfigSettings(_modConfigSelectedMod);
            })));
            var searchAllBtn = UiBuilders.CreateButton(_modConfigPage.transform, "SEARCH ALL", 0f, 0f, 0f, () =>
            {
                // The button toggles the panel. Each time the panel opens, its results are
                // refreshed from the current query.
                _modConfigGlobalSearchPanel.SetActive(!_modConfigGlobalSearchPanel.activeSelf);
                if (_modConfigGlobalSearchPanel.activeSelf) PopulateGlobalSearchResults(_modConfigGlobalSearchInput.text);
            }, _font);
            var sart = searchAllBtn.GetComponent<RectTransform>();
            sart.anchorMin = new Vector2(0.81f, 0.84f);
            sart.anchorMax = new Vector2(0.98f, 0.90f);
            sart.sizeDelta = Vector2.zero;
            sart.anchoredPosition = Vector2.zero;

            _modConfigSettingsContent = CreateScrollList(_modConfigPage.transform, "SettingsScroll", new Vector2(0.33f, 0.10f), new Vector2(0.98f, 0.81f));

            _modConfigStatusText = CreateText(_modConfigPage.transform, "Ready. Pick a mod to configure.", 12, FontStyle.Italic, TextAnchor.MiddleLeft, BankTheme.TextSecondary);
            _modConfigStatusText.rectTransform.anchorMin = new Vector2(0.02f, 0.02f);
            _modConfigStatusText.rectTransform.anchorMax = new Vector2(0.70f, 0.08f);
            var saveBtn = UiBuilders.CreateButton(_modConfigPage.transform, "SAVE", 0f, 0f, 0f, () =>
            {
                // SAVE writes every mod's preferences at once, not only those of the selected mod.
                ModConfigManager.SaveAll();
                _modConfigStatusText.text = "Settings saved.";
            }, _font);
            var savert = saveBtn.GetComponent<RectTransform>();
            savert.anchorMin = new Vector2(0.80f, 0.02f);
            savert.anchorMax = new Vector2(0.98f, 0.08f);
            savert.sizeDelta = Vector2.zero;
            savert.anchoredPosition = Vector2.zero;
            saveBtn.GetComponent<Image>().color = ModConfigOrange;

            // Searching every mod's settings at once covers the settings list while it is open.
            _modConfigGlobalSearchPanel = CreateBox(_modConfigPage.transform, new Vector2(0.33f, 0.10f), new Vector2(0.98f, 0.81f));
            _modConfigGlobalSearchPanel.name = "GlobalSearchPanel";
            _modConfigGlobalSearchInput = CreateInlineSearchInput(_modConfigGlobalSearchPanel.transform, "Search all settings...", new Vector2(0.02f, 0.90f), new Vector2(0.98f, 0.98f));
            _modConfigGlobalSearchInput.onValueChanged.AddListener(DelegateSupport.ConvertDelegate<UnityAction<string>>(new Action<string>(q => PopulateGlobalSearchResults(q))));
            _modConfigGlobalSearchResults = CreateScrollList(_modConfigGlobalSearchPanel.transform, "GlobalSearchScroll", new Vector2(0.02f, 0.02f), new Vector2(0.98f, 0.88f));
            _modConfigGlobalSearchPanel.SetActive(false);

            _modConfigPage.SetActive(false);
        }

        // ==================== SELL TRASH ====================

        private void BuildSellTrashModal(Transform parent)
        {
            _sellTrashModal = CreateBox(parent, new Vector2(0.25f, 0.12f), new Vector2(0.75f, 0.88f));
            _sellTrashModal.name = "SellTrashModal";
            ApplyModernModalShell(_sellTrashModal);

            var title = CreateText(_sellTrashModal.transform, "SELL TRASH", 22, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.55f, 0.76f, 0.29f));
            title.rectTransform.anchorMin = new Vector2(0.1f, 0.91f);
            title.rectTransform.anchorMax = new Vector2(0.9f, 0.98f);
            UiBuilders.CreateButtonTopRight(_sellTrashModal.transform, "✕", 38f, 38f, new Vector2(-8f, -8f), () => _sellTrashModal.SetActive(false), _font)
                .GetComponent<Image>().color = new Color(0.8f, 0.2f, 0.2f);

            var grabbersLabel = CreateText(_sellTrashModal.transform, "TRASH GRABBERS IN YOUR HOTBAR", 12, FontStyle.Bold, TextAnchor.MiddleLeft, BankTheme.TextSecondary);
            grabbersLabel.rectTransform.anchorMin = new Vector2(0.05f, 0.85f);
            grabbersLabel.rectTransform.anchorMax = new Vector2(0.95f, 0.90f);
            _sellTrashListContent = CreateScrollList(_sellTrashModal.transform, "GrabberScroll", new Vector2(0.05f, 0.56f), new Vector2(0.95f, 0.85f));
            _sellTrashEmptyText = CreateText(_sellTrashModal.transform, "No trash grabber with trash in your hotbar.", 13, FontStyle.Italic, TextAnchor.MiddleCenter, BankTheme.TextDim);
            _sellTrashEmptyText.rectTransform.anchorMin = new Vector2(0.05f, 0.56f);
            _sellTrashEmptyText.rectTransform.anchorMax = new Vector2(0.95f, 0.85f);

            var accountsLabel = CreateText(_sellTrashModal.transform, "PAY INTO", 12, FontStyle.Bold, TextAnchor.MiddleLeft, BankTheme.TextSecondary);
            accountsLabel.rectTransform.anchorMin = new Vector2(0.05f, 0.50f);
            accountsLabel.rectTransform.anchorMax = new Vector2(0.95f, 0.55f);
            _sellTrashAccountListContent = CreateScrollList(_sellTrashModal.transform, "SellAccountScroll", new Vector2(0.05f, 0.24f), new Vector2(0.95f, 0.50f));

            _sellTrashTotalText = CreateText(_sellTrashModal.transform, "Total: $0", 16, FontStyle.Bold, TextAnchor.MiddleCenter, BankTheme.Accent);
            _sellTrashTotalText.rectTransform.anchorMin = new Vector2(0.05f, 0.17f);
            _sellTrashTotalText.rectTransform.anchorMax = new Vector2(0.95f, 0.23f);
            _sellTrashError = CreateText(_sellTrashModal.transform, "", 12, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(1f, 0.35f, 0.35f));
            _sellTrashError.rectTransform.anchorMin = new Vector2(0.05f, 0.12f);
            _sellTrashError.rectTransform.anchorMax = new Vector2(0.95f, 0.17f);

            // SELL runs ConfirmSellTrash. CANCEL only hides the dialog, and the chosen account is
            // kept for the next opening.
            UiBuilders.CreateButtonSplit(_sellTrashModal.transform, "SELL", "CANCEL", 0f, 180f, 44f, ConfirmSellTrash, () => _sellTrashModal.SetActive(false), _font);
            StyleButtonInRoot(_sellTrashModal, "SELL", true, false, true);
            StyleButtonInRoot(_sellTrashModal, "CANCEL", false, false, true);
            PlaceSplitButtonsAtBottom(_sellTrashModal, "SELL", "CANCEL", 12f, 180f, 24f, 44f);

            _sellTrashModal.SetActive(false);
        }

        /// <summary>
        /// Lists every trash grabber in the hotbar with the sale value of its trash, and the
        /// accounts that can receive the money.
        /// </summary>
        private void OnSellTrashClicked()
        {
            // Nothing happens before the dialog has been built.
            if (_sellTrashModal == null) return;
            _sellTrashError.text = "";
            // Rows from the previous opening are destroyed and both tuple lists cleared, so each
            // opening reflects the hotbar as it is now.
            for (int i = _sellTrashListContent.childCount - 1; i >= 0; i--) Destroy(_sellTrashListContent.GetChild(i).gameObject);
            for (int i = _sellTrashAccountListContent.childCount - 1; i >= 0; i--) Destroy(_sellTrashAccountListContent.GetChild(i).gameObject);
            _sellTrashGrabberRows.Clear();
            _sellTrashAccountButtons.Clear();

            var inventory = PlayerSingleton<PlayerInventory>.Instance;
            if (inventory != null)
            {
                // slot starts at 1 and advances for every slot, empty or not, so each label
                // matches its hotbar position.
                int slot = 0;
                foreach (var hotbarSlot in inventory.hotbarSlots)
                {
                    slot++;
                    // TryCast gives null for any item that is not a trash grabber. Empty grabbers
                    // are left out.
                    var grabber = hotbarSlot?.ItemInstance?.TryCast<TrashGrabberInstance>();
                    if (grabber == null || grabber.GetTotalSize() <= 0) continue;
                    // The value shown is fixed when the dialog opens. ConfirmSellTrash works the
                    // value out again from the grabber's contents.
                    int value = GetTrashValue(grabber);
                    int count = grabber.GetTotalSize();
                    var toggle = CreateToggle(_sellTrashListContent, $"Slot {slot}: {count} trash - ${value:N0}", Vector2.zero, Vector2.one);
                    var le = toggle.gameObject.AddComponent<LayoutElement>();
                    le.preferredHeight = 36f;
                    le.minHeight = 36f;
                    // Rows start ticked, so by default everything is sold.
                    toggle.isOn = true;
                    toggle.onValueChanged.AddListener(DelegateSupport.ConvertDelegate<UnityAction<bool>>(new Action<bool>(_ => UpdateSellTrashTotal())));
                    _sellTrashGrabberRows.Add((toggle, grabber, value, count));
                }
            }
            _sellTrashEmptyText.gameObject.SetActive(_sellTrashGrabberRows.Count == 0);

            // Paper, Game Funds and online game balance accounts cannot receive the sale.
            var accounts = _subAccounts.Where(a => !IsPaperAccount(a) && !IsGameFundsAccount(a) && !IsOnlineGameBalanceAccount(a)).ToList();
            // The last chosen account is kept while it is still eligible. Otherwise the first
            // eligible account is used, or none if there are none.
            if (!accounts.Any(a => a.AccountNumber == _sellTrashSelectedAccountNumber))
                _sellTrashSelectedAccountNumber = accounts.Count > 0 ? accounts[0].AccountNumber : null;
            foreach (var account in accounts)
            {
                // Each button captures its own account number, not the loop variable.
                string number = account.AccountNumber;
                var btn = UiBuilders.CreateButton(_sellTrashAccountListContent, $"{account.FriendlyName} (****{account.Last4})", 0f, 0f, 0f, () =>
                {
                    _sellTrashSelectedAccountNumber = number;
                    RefreshSellTrashAccountButtons();
                }, _font);
                var le = btn.gameObject.AddComponent<LayoutElement>();
                le.preferredHeight = 34f;
                le.minHeight = 34f;
                _sellTrashAccountButtons.Add((btn, btn.GetComponent<Image>(), btn.GetComponentInChildren<Text>(true), number));
            }
            RefreshSellTrashAccountButtons();
            UpdateSellTrashTotal();
            UpdateUrl("/settings/trashgrabber/sell");
            _sellTrashModal.SetActive(true);
            // The dialog is moved to the last sibling so it draws above the settings pages.
            _sellTrashModal.transform.SetAsLastSibling();
        }

        private void RefreshSellTrashAccountButtons()
        {
            // The index starts at -1 and stays there if no button carries the chosen number.
            _sellTrashSelectedAccountIndex = -1;
            for (int i = 0; i < _sellTrashAccountButtons.Count; i++)
            {
                var (_, img, txt, number) = _sellTrashAccountButtons[i];
                bool selected = number == _sellTrashSelectedAccountNumber;
                if (selected) _sellTrashSelectedAccountIndex = i;
                img.color = selected ? BankTheme.Accent : BankTheme.CardBg;
                txt.color = selected ? new Color(0.08f, 0.08f, 0.10f, 1f) : BankTheme.TextPrimary;
            }
        }

        private void UpdateSellTrashTotal()
        {
            int total = 0;
            // Only ticked rows count, using the values stored when the dialog opened.
            foreach (var (toggle, _, value, _) in _sellTrashGrabberRows)
                if (toggle.isOn) total += value;
            _sellTrashTotalText.text = $"Total: ${total:N0}";
        }

        /// <summary>
        /// Empties the ticked grabbers and pays their trash's sale value into the chosen account.
        /// </summary>
        private void ConfirmSellTrash()
        {
            var account = _subAccounts.Find(a => a.AccountNumber == _sellTrashSelectedAccountNumber);
            // Without a chosen account, nothing is sold and no grabber is touched.
            if (account == null) { _sellTrashError.text = "Choose an account to pay into."; return; }
            int total = 0, items = 0;
            // Each ticked grabber is valued from its current contents rather than the shown
            // figure, and then emptied.
            foreach (var (toggle, grabber, _, _) in _sellTrashGrabberRows)
            {
                if (!toggle.isOn) continue;
                total += GetTrashValue(grabber);
                items += grabber.GetTotalSize();
                var ids = grabber.GetTrashIDs();
                var quantities = grabber.GetTrashQuantities();
                // The id and quantity pairs are gathered first and removed afterwards, so the loop
                // reading the two lists finishes before the grabber changes.
                var toRemove = new List<(string id, int qty)>();
                // If the two lists differ in length, only the shorter length is walked.
                for (int i = 0; i < ids.Count && i < quantities.Count; i++) toRemove.Add((ids[i], quantities[i]));
                foreach (var (id, qty) in toRemove) grabber.RemoveTrash(id, qty);
            }
            // Only ticked grabbers were emptied, so a confirm with nothing ticked stops here
            // having changed nothing.
            if (items == 0) { _sellTrashError.text = "Nothing selected to sell."; return; }

            // The balance before the sale is kept for the sale message.
            float previous = account.Balance;
            account.Balance += total;
            SaveUserBankAccounts();
            // The credit is saved before it is logged, and the game is saved after the notice is
            // sent.
            TransactionStorage.LogTransaction(Main.AccountsPath, _currentUser, account.AccountNumber, "Trash Sale", total, account.Balance, $"Sold {items} trash item(s)");
            BankContact.NotifyMiscSale("Trash", items, total, previous, account.Balance, account.FriendlyName);
            ForceGameSave();
            RebuildAccountsList();
            _sellTrashModal.SetActive(false);
            UpdateUrl("/settings/trashgrabber");
            DabLogger.Info(DabLogger.LogModule.TRASH, $"Sold {items} trash for ${total} into ****{account.Last4}");
        }

        /// <summary>
        /// The sale value of everything in a grabber: each trash type's sell value times its count.
        /// </summary>
        private static int GetTrashValue(TrashGrabberInstance grabber)
        {
            int total = 0;
            var ids = grabber.GetTrashIDs();
            var quantities = grabber.GetTrashQuantities();
            for (int i = 0; i < ids.Count && i < quantities.Count; i++)
            {
                // IDs without a prefab add nothing. Example: 3 items that sell for 2 each plus 1
                // that sells for 5 give 11.
                var prefab = NetworkSingleton<TrashManager>.Instance.GetTrashPrefab(ids[i]);
                if (prefab != null) total += prefab.SellValue * quantities[i];
            }
            return total;
        }

        // ==================== STORAGE VAULT PIECES ====================

        private void ShowVaultUpgradeModal()
        {
            // The modal is built on first use.
            if (_vaultUpgradeModal == null) BuildVaultUpgradeModal();
            _vaultUpgradeEligibleAccounts = _subAccounts.Where(a => !IsPaperAccount(a) && !IsGameFundsAccount(a) && !IsOnlineGameBalanceAccount(a)).ToList();
            // A saved selection that is past the end of the new list resets to the first account.
            if (_vaultUpgradeSelectedAccountIndex >= _vaultUpgradeEligibleAccounts.Count) _vaultUpgradeSelectedAccountIndex = 0;
            RefreshVaultUpgradeModal();
            _vaultUpgradeModal.SetActive(true);
            _vaultUpgradeModal.transform.SetAsLastSibling();
        }

        [HideFromIl2Cpp]
        private void CreateVaultSortButton(Transform parent, string label, StorageVaultManager.VaultSortOption option, Vector2 anchorMin, Vector2 anchorMax)
        {
            // Only the button of the option currently in use is drawn highlighted, and only at
            // build time. A click sets the option and redraws the vault display.
            var btn = CreateVaultBarButton(parent, label, anchorMin, anchorMax, StorageVaultManager.CurrentSortOption == option, () =>
            {
                StorageVaultManager.CurrentSortOption = option;
                RefreshStorageVaultDisplay();
                if (_storageVaultStatusText != null) _storageVaultStatusText.text = $"Sorted by {option}";
            });
            btn.name = "Sort_" + option;
        }

        [HideFromIl2Cpp]
        private void CreateVaultCategoryButton(Transform parent, string label, StorageVaultManager.VaultFilterOption option, Vector2 anchorMin, Vector2 anchorMax)
        {
            var btn = CreateVaultBarButton(parent, label, anchorMin, anchorMax, StorageVaultManager.CurrentFilterOption == option, () =>
            {
                StorageVaultManager.CurrentFilterOption = option;
                RefreshStorageVaultDisplay();
                if (_storageVaultStatusText != null) _storageVaultStatusText.text = $"Showing: {option}";
            });
            btn.name = "Filter_" + option;
        }

        [HideFromIl2Cpp]
        private GameObject CreateVaultBarButton(Transform parent, string label, Vector2 anchorMin, Vector2 anchorMax, bool active, Action onClick)
        {
            var btn = UiBuilders.CreateButton(parent, label, 0f, 0f, 0f, onClick, _font);
            var rt = btn.GetComponent<RectTransform>();
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.sizeDelta = Vector2.zero;
            rt.anchoredPosition = Vector2.zero;
            // The darker gold background marks the active option.
            btn.GetComponent<Image>().color = active ? new Color(0.35f, 0.28f, 0.15f, 1f) : new Color(0.10f, 0.10f, 0.13f, 1f);
            var txt = btn.GetComponentInChildren<Text>(true);
            txt.fontSize = 9;
            txt.color = new Color(0.91f, 0.73f, 0.29f);
            return btn.gameObject;
        }

        /// <summary>
        /// One stored stack. Its name tags it for drag and drop ("VDRAG_stack_qty_name_x"); the
        /// buttons take the whole stack, sell it at half its value, send it online, or favourite it.
        /// </summary>
        [HideFromIl2Cpp]
        private void CreateVaultItemRow(StorageVaultManager.VaultItem item)
        {
            var info = StorageVaultManager.GetItemDisplayInfo(item.ItemID);
            // If there is no display name, the item ID is used instead.
            string name = info.name ?? item.ItemID;
            // Spaces in the name become underscores, so the drag tag has none. The tag carries the
            // stack ID and quantity.
            var row = CreateVaultRowBase(_storageVaultItemsContent, $"VDRAG_{item.StackId}_{item.Quantity}_{name.Replace(' ', '_')}_x",
                info.icon, $"{(item.IsFavorite ? "★ " : "")}{name}", $"x{item.Quantity}  {info.quality ?? ""}  ${item.EstimatedValue * item.Quantity:N0}", info.quality);

            string stackId = item.StackId;
            // The sale price is half the estimated value of the whole stack. Example: 4 items at
            // 25 give 50.
            float sellValue = item.EstimatedValue * item.Quantity * 0.5f;
            AddVaultRowButton(row, "TAKE", 0.52f, 0.63f, () =>
            {
                bool ok = StorageVaultManager.WithdrawFromStack(stackId);
                if (_storageVaultStatusText != null) _storageVaultStatusText.text = ok ? $"Withdrew {name}" : "Failed to withdraw - inventory may be full";
                // The game is saved and the display redrawn only when the withdrawal succeeds. A
                // failure only updates the status text.
                if (ok) { RefreshStorageVaultDisplay(); ForceGameSave(); }
            });
            AddVaultRowButton(row, "SELL", 0.64f, 0.74f, () => ShowVaultSellModal(stackId, name, sellValue));
            AddVaultRowButton(row, "SEND ONLINE", 0.75f, 0.91f, () => OnSendToOnlineVaultClicked(stackId));
            // The star reflects the favourite state when the row was built. Clicking toggles it
            // and redraws the list.
            AddVaultRowButton(row, item.IsFavorite ? "★" : "☆", 0.92f, 0.99f, () =>
            {
                StorageVaultManager.ToggleFavorite(stackId);
                RefreshStorageVaultDisplay();
            });
        }

        /// <summary>
        /// One hotbar item. Its name tags it for drag and drop ("IDRAG_key_qty_name_x"); DEPOSIT
        /// puts the whole stack in the vault.
        /// </summary>
        [HideFromIl2Cpp]
        private void CreateInventoryItemRow(string itemKey, string displayName, int quantity, Sprite icon, string quality, float weight)
        {
            string name = displayName ?? itemKey;
            var row = CreateVaultRowBase(_storageVaultInventoryContent, $"IDRAG_{itemKey}_{quantity}_{name.Replace(' ', '_')}_x",
                icon, name, $"x{quantity}  {quality ?? ""}  {StorageVaultManager.GetWeightString(weight)}", quality);
            // DEPOSIT moves the quantity that was shown when the row was built.
            AddVaultRowButton(row, "DEPOSIT", 0.76f, 0.98f, () =>
            {
                bool ok = StorageVaultManager.DepositItem(itemKey, quantity);
                if (_storageVaultStatusText != null) _storageVaultStatusText.text = ok ? $"Deposited {quantity}x {name}" : "Failed to deposit - vault may be full";
                if (ok) { RefreshStorageVaultDisplay(); ForceGameSave(); }
            });
        }

        private GameObject CreateVaultRowBase(Transform parent, string objectName, Sprite icon, string title, string detail, string quality)
        {
            var row = new GameObject(objectName);
            row.transform.SetParent(parent, false);
            row.AddComponent<RectTransform>();
            var le = row.AddComponent<LayoutElement>();
            le.preferredHeight = 48f;
            le.minHeight = 48f;
            row.AddComponent<Image>().color = new Color(0.07f, 0.07f, 0.09f, 1f);

            var iconGO = new GameObject("Icon");
            iconGO.transform.SetParent(row.transform, false);
            var irt = iconGO.AddComponent<RectTransform>();
            irt.anchorMin = new Vector2(0.01f, 0.1f);
            irt.anchorMax = new Vector2(0.08f, 0.9f);
            irt.offsetMin = Vector2.zero;
            irt.offsetMax = Vector2.zero;
            var iconImg = iconGO.AddComponent<Image>();
            iconImg.sprite = icon;
            // Without a sprite, the icon becomes a plain block in the quality colour.
            iconImg.color = icon != null ? Color.white : BankTheme.GetQualityColor(quality);

            var titleTxt = CreateText(row.transform, title, 12, FontStyle.Bold, TextAnchor.MiddleLeft, BankTheme.GetQualityColor(quality));
            titleTxt.rectTransform.anchorMin = new Vector2(0.10f, 0.5f);
            titleTxt.rectTransform.anchorMax = new Vector2(0.51f, 1f);
            var detailTxt = CreateText(row.transform, detail, 10, FontStyle.Normal, TextAnchor.MiddleLeft, BankTheme.TextDim);
            detailTxt.rectTransform.anchorMin = new Vector2(0.10f, 0f);
            detailTxt.rectTransform.anchorMax = new Vector2(0.51f, 0.5f);
            return row;
        }

        [HideFromIl2Cpp]
        private void AddVaultRowButton(GameObject row, string label, float xMin, float xMax, Action onClick)
        {
            var btn = UiBuilders.CreateButton(row.transform, label, 0f, 0f, 0f, onClick, _font);
            var rt = btn.GetComponent<RectTransform>();
            // Each button fills its given horizontal share of the row, inset 15% at top and
            // bottom.
            rt.anchorMin = new Vector2(xMin, 0.15f);
            rt.anchorMax = new Vector2(xMax, 0.85f);
            rt.sizeDelta = Vector2.zero;
            rt.anchoredPosition = Vector2.zero;
            btn.GetComponentInChildren<Text>(true).fontSize = 9;
        }
    }
}

/*
 * Handles the dealer and tracker settings of the logged-in user. LoadSettings reads both from
 * DealerSettingsStorage into _dealer and _tracker and then calls RefreshControls. BuildAllPages
 * makes controls whose callbacks change one field and save at once. RefreshControls writes the
 * settings back into the controls while _refreshing is set, which blocks the saves the controls'
 * change events would otherwise trigger. RefreshControls does nothing until BuildAllPages has run.
 * HUD positioning is a mode: StartPositioning turns it on, and UpdateTrackerPositioning moves the
 * HUD and ends the mode on Enter or Escape.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DradeNor
{
    /// <summary>
    /// The three dealer pages of Bank Settings: Dealer Settings (auto-collect, target account,
    /// interval), Dealer Tracker (the tracker HUD's look and position) and Enhanced Dealers (which
    /// dealers are collected, per-dealer accounts). Every change is saved at once through
    /// DealerSettingsStorage. Also holds the Enforce Laundering switch the deposit paths read.
    /// </summary>
    public static class DealerSettingsUI
    {
        /// <summary>
        /// The order of these names sets the index used by SetDealerFlag, GetDealerFlag and
        /// _dealerToggles, so all three must keep the same six positions.
        /// </summary>
        private static readonly string[] DealerNames = { "Brad", "Jane", "Benji", "Leo", "Wei", "Molly" };
        /// <summary>
        /// CycleTheme goes through these in order: Dark, then Light, then Accent, then back to
        /// Dark.
        /// </summary>
        private static readonly string[] Themes = { "Dark", "Light", "Accent" };

        /// <summary>
        /// SaveDealer copies this value into _dealer before every save, so saving from any page
        /// keeps the laundering switch as it is.
        /// </summary>
        public static bool IsLaunderingEnforced { get; private set; }

        private static BankController _controller;
        /// <summary>
        /// Both settings objects start with their defaults until LoadSettings replaces them.
        /// </summary>
        private static DopeDealerSettings _dealer = new DopeDealerSettings();
        private static DealerTrackerSettings _tracker = new DealerTrackerSettings();
        private static GameObject _dealerPage, _trackerPage, _enhancedPage;
        /// <summary>
        /// This is stored so that BuildPage can make page headers without taking the helper as a
        /// parameter.
        /// </summary>
        private static Func<Transform, string, int, FontStyle, TextAnchor, Color, Text> _createText;

        // Controls written back by RefreshControls after a (re)load.
        private static Toggle _autoCollectToggle, _perDealerToggle, _trackerEnabledToggle, _showCashToggle, _showProductsToggle, _showCustomersToggle;
        /// <summary>
        /// The array length matches DealerNames, one toggle per dealer.
        /// </summary>
        private static readonly Toggle[] _dealerToggles = new Toggle[6];
        private static InputField _intervalInput, _opacityInput, _fontSizeInput;
        private static Text _targetAccountText, _themeText, _positionText, _dealerStatus, _trackerStatus, _enhancedStatus;
        /// <summary>
        /// Setting a control's value fires its change event. While this flag is set, the saves, and
        /// the account creation on the Enhanced page, are skipped.
        /// </summary>
        private static bool _refreshing;

        private static bool _positioning;
        /// <summary>
        /// These hold the HUD position from when positioning began, so Escape can put it back.
        /// </summary>
        private static float _origX, _origY;

        public static GameObject GetDealerSettingsPage() => _dealerPage;
        public static GameObject GetTrackerSettingsPage() => _trackerPage;
        public static GameObject GetEnhancedSettingsPage() => _enhancedPage;

        /// <summary>
        /// User is null when no controller has been set. It is passed to storage as it is.
        /// </summary>
        private static string User => _controller?.GetCurrentUsername();

        /// <summary>Reads the logged-in user's dealer and tracker settings into the pages and the HUD.</summary>
        public static void LoadSettings(BankController controller)
        {
            _controller = controller;
            // The loaded objects replace the ones in memory, so any unsaved field values are
            // dropped.
            _dealer = DealerSettingsStorage.LoadDopeDealer(Main.AccountsPath, User);
            _tracker = DealerSettingsStorage.LoadTracker(Main.AccountsPath, User);
            IsLaunderingEnforced = _dealer.EnforceLaundering;
            // The HUD is moved and refreshed before the controls are, so it shows the loaded
            // settings even if the pages are never opened.
            DealerTrackerHUD.SetPanelPosition(_tracker.PanelX, _tracker.PanelY);
            DealerTrackerHUD.ForceRefreshSettings(controller);
            RefreshControls();
        }

        /// <summary>
        /// This reloads the stored dealer settings, changes only the laundering flag and saves
        /// them. It does not repaint the controls.
        /// </summary>
        public static void SetLaunderingEnforced(bool enforced, BankController controller)
        {
            _controller = controller;
            _dealer = DealerSettingsStorage.LoadDopeDealer(Main.AccountsPath, User);
            _dealer.EnforceLaundering = enforced;
            IsLaunderingEnforced = enforced;
            DealerSettingsStorage.SaveDopeDealer(Main.AccountsPath, User, _dealer);
            DabLogger.Info(DabLogger.LogModule.LAUNDER, "Enforce laundering " + (enforced ? "ON" : "OFF"));
        }

        /// <summary>
        /// Each page is built hidden. The settings already in memory are written into the controls
        /// once, at the end.
        /// </summary>
        public static void BuildAllPages(Transform parent, BankController controller, Font font,
            Func<Transform, Vector2, Vector2, GameObject> createBox,
            Func<Transform, string, int, FontStyle, TextAnchor, Color, Text> createText,
            Action<string> updateUrl)
        {
            _controller = controller;
            _createText = createText;

            // ---- Dealer Settings ----
            _dealerPage = BuildPage(parent, "DealerSettingsPage", "DEALER SETTINGS", font, createBox, updateUrl);
            var c = Content(_dealerPage);
            // Row(0) covers y from 0.91 to 0.99 of the content area, the top tenth minus a margin
            // of 0.01 on each side.
            _autoCollectToggle = SettingsRowUi.ToggleRow(c, "Auto-collect dealer cash", Row(0), createText, v => { _dealer.AutoCollectEnabled = v; SaveDealer(); });
            // The account row is a box rather than a standard row, so it can hold a caption, two
            // arrows and the account name in the space between them.
            var accRow = createBox(c, Row(1).min, Row(1).max);
            accRow.name = "TargetAccountRow";
            UiBuilders.Fill(createText(accRow.transform, "Deposit to:", 13, FontStyle.Normal, TextAnchor.MiddleLeft, BankTheme.TextSecondary).rectTransform, new Vector2(0.02f, 0f), new Vector2(0.25f, 1f));
            SettingsRowUi.ButtonAt(accRow.transform, "◄", new Vector2(0.26f, 0.1f), new Vector2(0.34f, 0.9f), font, () => CycleTargetAccount(-1));
            _targetAccountText = createText(accRow.transform, "", 13, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.5f, 1f, 0.6f));
            UiBuilders.Fill(_targetAccountText.rectTransform, new Vector2(0.34f, 0f), new Vector2(0.88f, 1f));
            SettingsRowUi.ButtonAt(accRow.transform, "►", new Vector2(0.88f, 0.1f), new Vector2(0.96f, 0.9f), font, () => CycleTargetAccount(1));
            // Text that does not parse as an integer is ignored without saving, and the typed text
            // stays in the field until the next refresh.
            _intervalInput = SettingsRowUi.InputRow(c, "Collect every (seconds)", "300", Row(2), createText, font, t =>
            {
                if (int.TryParse(t, out int s)) { _dealer.AutoCollectIntervalSeconds = s; SaveDealer(); }
            });
            _dealerStatus = Status(c, createText);

            // ---- Dealer Tracker ----
            _trackerPage = BuildPage(parent, "DealerTrackerPage", "DEALER TRACKER", font, createBox, updateUrl);
            c = Content(_trackerPage);
            _trackerEnabledToggle = SettingsRowUi.ToggleRow(c, "Show dealer tracker HUD", Row(0), createText, v => { _tracker.Enabled = v; SaveTracker(); });
            _showCashToggle = SettingsRowUi.ToggleRow(c, "Show cash", Row(1), createText, v => { _tracker.ShowCash = v; SaveTracker(); });
            _showProductsToggle = SettingsRowUi.ToggleRow(c, "Show products", Row(2), createText, v => { _tracker.ShowProducts = v; SaveTracker(); });
            _showCustomersToggle = SettingsRowUi.ToggleRow(c, "Show customers", Row(3), createText, v => { _tracker.ShowCustomers = v; SaveTracker(); });
            _opacityInput = SettingsRowUi.InputRow(c, "Panel opacity (0-1)", "0.85", Row(4), createText, font, t =>
            {
                // The value is parsed with the invariant culture and clamped to 0-1, so typing
                // 1.5, for example, saves 1.
                if (float.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out float o)) { _tracker.PanelOpacity = Mathf.Clamp01(o); SaveTracker(); }
            });
            _fontSizeInput = SettingsRowUi.InputRow(c, "Font size", "14", Row(5), createText, font, t =>
            {
                if (int.TryParse(t, out int f)) { _tracker.FontSize = f; SaveTracker(); }
            });
            // Row 6 is split in two: the Theme button takes x from 0 to 0.48 and the Position
            // button from 0.52 to 1, both at y 0.31-0.39.
            var themeBtn = SettingsRowUi.ButtonAt(c, "Theme", Row(6).min, new Vector2(0.48f, Row(6).max.y), font, CycleTheme);
            // Passing true lets the search find the label even while the page is inactive.
            _themeText = themeBtn.GetComponentInChildren<Text>(true);
            var posBtn = SettingsRowUi.ButtonAt(c, "Position HUD", new Vector2(0.52f, Row(6).min.y), Row(6).max, font, StartPositioning);
            _positionText = posBtn.GetComponentInChildren<Text>(true);
            _trackerStatus = Status(c, createText);

            // ---- Enhanced Dealers ----
            _enhancedPage = BuildPage(parent, "EnhancedDealersPage", "ENHANCED DEALERS", font, createBox, updateUrl);
            c = Content(_enhancedPage);
            // Turning this on also creates accounts for the dealers who are already ticked for
            // collection.
            _perDealerToggle = SettingsRowUi.ToggleRow(c, "Create an account per collected dealer", Row(0), createText, v =>
            {
                if (_refreshing) return;
                _dealer.CreatePerDealerAccounts = v;
                SaveDealer();
                if (v) CreatePerDealerAccounts();
            });
            for (int i = 0; i < DealerNames.Length; i++)
            {
                // The for loop shares one variable, i, across all iterations. Copying it gives
                // each lambda its own index instead of the final value, 6.
                int idx = i;
                _dealerToggles[i] = SettingsRowUi.ToggleRow(c, "Auto-collect " + DealerNames[i], Row(i + 1), createText, v =>
                {
                    if (_refreshing) return;
                    SetDealerFlag(idx, v);
                    SaveDealer();
                    // An account is created only when a dealer is turned on and per-dealer
                    // accounts are enabled.
                    if (v && _dealer.CreatePerDealerAccounts) CreatePerDealerAccounts();
                });
            }
            _enhancedStatus = Status(c, createText);

            RefreshControls();
        }

        private static GameObject BuildPage(Transform parent, string name, string title, Font font,
            Func<Transform, Vector2, Vector2, GameObject> createBox, Action<string> updateUrl)
        {
            // Every dealer page covers x from 0.2 to 0.8 and y from 0.06 to 0.94 of the parent,
            // and the header takes the top band.
            var page = createBox(parent, new Vector2(0.2f, 0.06f), new Vector2(0.8f, 0.94f));
            page.name = name;
            var img = page.GetComponent<Image>();
            if (img != null) img.color = BankTheme.ModalBg;
            var header = _createText(page.transform, title, 22, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(1f, 0.44f, 0.26f));
            UiBuilders.Fill(header.rectTransform, new Vector2(0.05f, 0.9f), new Vector2(0.95f, 0.98f));
            // Closing goes back to Bank Settings, which shares this parent.
            var x = UiBuilders.CreateButtonTopRight(page.transform, "X", 40, 40, new Vector2(-10, -10), () =>
            {
                // Closing hides this page, shows the Bank Settings modal if one is found as a
                // direct child of the same parent, and reports /settings as the current address.
                page.SetActive(false);
                var settings = parent.Find("BankSettingsModal");
                if (settings != null) settings.gameObject.SetActive(true);
                updateUrl?.Invoke("/settings");
            }, font);
            var xImg = x.GetComponent<Image>();
            if (xImg != null) xImg.color = new Color(0.8f, 0.2f, 0.2f);

            var content = new GameObject("Content");
            content.transform.SetParent(page.transform, false);
            // The content area runs from y 0.04 to 0.88, just below the header, which starts at
            // 0.9.
            UiBuilders.Fill(content.AddComponent<RectTransform>(), new Vector2(0.05f, 0.04f), new Vector2(0.95f, 0.88f));
            page.SetActive(false);
            return page;
        }

        /// <summary>
        /// This finds the child named "Content" that BuildPage created.
        /// </summary>
        private static Transform Content(GameObject page) => page.transform.Find("Content");

        /// <summary>Anchors of row i of a page's content, ten rows from the top.</summary>
        private static (Vector2 min, Vector2 max) Row(int i) => (new Vector2(0f, 0.9f - i * 0.1f + 0.01f), new Vector2(1f, 1f - i * 0.1f - 0.01f));

        private static Text Status(Transform content, Func<Transform, string, int, FontStyle, TextAnchor, Color, Text> createText)
        {
            var t = createText(content, "", 12, FontStyle.Italic, TextAnchor.MiddleCenter, BankTheme.TextDim);
            // The status line takes the bottom 8% of the content area, below the rows used by
            // these pages.
            UiBuilders.Fill(t.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0.08f));
            return t;
        }

        private static void SaveDealer()
        {
            // This skips writes caused by RefreshControls repainting the controls.
            if (_refreshing) return;
            _dealer.EnforceLaundering = IsLaunderingEnforced;
            DealerSettingsStorage.SaveDopeDealer(Main.AccountsPath, User, _dealer);
            // Dealer settings appear on two pages, so both status lines report the save.
            if (_dealerStatus != null) _dealerStatus.text = "Saved";
            if (_enhancedStatus != null) _enhancedStatus.text = "Saved";
        }

        private static void SaveTracker()
        {
            if (_refreshing) return;
            DealerSettingsStorage.SaveTracker(Main.AccountsPath, User, _tracker);
            // The HUD is refreshed after every save, so tracker changes show at once.
            DealerTrackerHUD.ForceRefreshSettings(_controller);
            if (_trackerStatus != null) _trackerStatus.text = "Saved";
        }

        private static void SetDealerFlag(int i, bool v)
        {
            // Indexes outside 0-5 change nothing here. In GetDealerFlag, any such index reads
            // Molly's flag.
            switch (i)
            {
                case 0: _dealer.AutoCollectBrad = v; break;
                case 1: _dealer.AutoCollectJane = v; break;
                case 2: _dealer.AutoCollectBenji = v; break;
                case 3: _dealer.AutoCollectLeo = v; break;
                case 4: _dealer.AutoCollectWei = v; break;
                case 5: _dealer.AutoCollectMolly = v; break;
            }
        }

        private static bool GetDealerFlag(int i) => i switch
        {
            0 => _dealer.AutoCollectBrad, 1 => _dealer.AutoCollectJane, 2 => _dealer.AutoCollectBenji,
            3 => _dealer.AutoCollectLeo, 4 => _dealer.AutoCollectWei, _ => _dealer.AutoCollectMolly
        };

        private static void CreatePerDealerAccounts()
        {
            // Without a controller there is nowhere to create accounts, so nothing happens.
            if (_controller == null) return;
            for (int i = 0; i < DealerNames.Length; i++)
                if (GetDealerFlag(i)) _controller.CreateDealerAccount(DealerNames[i] + " (Dealer)");
        }

        /// <summary>Accounts dealer cash may go to: every account but paper trading and game funds.</summary>
        private static List<BankSubAccount> TargetAccounts()
        {
            // With no controller the list is empty. Names containing "Paper" in any case are
            // excluded, and so is a name exactly equal to "Game Funds"; a null name counts as
            // empty and is kept.
            var list = new List<BankSubAccount>();
            if (_controller == null) return list;
            foreach (var a in _controller.GetAllAccounts())
                if (a != null && (a.FriendlyName ?? "").IndexOf("Paper", StringComparison.OrdinalIgnoreCase) < 0 && !string.Equals(a.FriendlyName, "Game Funds", StringComparison.OrdinalIgnoreCase))
                    list.Add(a);
            return list;
        }

        private static void CycleTargetAccount(int dir)
        {
            var list = TargetAccounts();
            // With no eligible accounts, the target stays as it is.
            if (list.Count == 0) return;
            // The place after the last account is "None": the game's own collection takes the cash.
            int idx = list.FindIndex(a => a.AccountNumber == _dealer.TargetAccountNumber);
            // A target that is not found, including the empty one for None, is placed at the None
            // position, after the last account.
            if (idx < 0) idx = list.Count;
            // There are Count + 1 positions. Adding Count + 1 keeps the value from going negative.
            // With 3 accounts: from None (3), +1 gives (3+1+3+1) % 4 = 0; from 0, −1 gives (0−1+4)
            // % 4 = 3, which is None.
            idx = (idx + dir + list.Count + 1) % (list.Count + 1);
            // None is stored as an empty string. RefreshControls then finds no account and shows
            // the cash label.
            _dealer.TargetAccountNumber = idx < list.Count ? list[idx].AccountNumber : "";
            SaveDealer();
            RefreshControls();
        }

        private static void CycleTheme()
        {
            // An unknown or null theme gives -1, so the next theme chosen is index 0, Dark.
            int idx = Array.FindIndex(Themes, t => string.Equals(t, _tracker.PanelTheme, StringComparison.OrdinalIgnoreCase));
            _tracker.PanelTheme = Themes[(idx + 1) % Themes.Length];
            SaveTracker();
            RefreshControls();
        }

        /// <summary>Writes the loaded settings into the controls without saving them back.</summary>
        public static void RefreshControls()
        {
            // The controls do not exist until BuildAllPages has run, so this does nothing before
            // that.
            if (_dealerPage == null) return;
            _refreshing = true;
            // The finally block clears the flag even if a control write throws, so later saves are
            // not blocked.
            try
            {
                _autoCollectToggle.isOn = _dealer.AutoCollectEnabled;
                _intervalInput.text = _dealer.AutoCollectIntervalSeconds.ToString();
                var acc = _controller?.GetAccountByNumber(_dealer.TargetAccountNumber);
                _targetAccountText.text = acc != null ? $"{acc.FriendlyName} (****{acc.Last4})" : "None (collected as cash)";
                _perDealerToggle.isOn = _dealer.CreatePerDealerAccounts;
                for (int i = 0; i < _dealerToggles.Length; i++) _dealerToggles[i].isOn = GetDealerFlag(i);
                _trackerEnabledToggle.isOn = _tracker.Enabled;
                _showCashToggle.isOn = _tracker.ShowCash;
                _showProductsToggle.isOn = _tracker.ShowProducts;
                _showCustomersToggle.isOn = _tracker.ShowCustomers;
                // The format drops trailing zeros: 0.85 shows as "0.85" and 1 shows as "1".
                _opacityInput.text = _tracker.PanelOpacity.ToString("0.##", CultureInfo.InvariantCulture);
                _fontSizeInput.text = _tracker.FontSize.ToString();
                // A null theme is shown as Dark, the same as where CycleTheme would start.
                _themeText.text = "Theme: " + (_tracker.PanelTheme ?? "Dark");
                _positionText.text = $"Position HUD ({_tracker.PanelX:0}, {_tracker.PanelY:0})";
            }
            finally { _refreshing = false; }
        }

        // ---- HUD positioning: arrow keys move the tracker, Enter saves, Escape cancels ----

        private static void StartPositioning()
        {
            // A second start while positioning is already running, or a start with no controller,
            // is ignored.
            if (_positioning || _controller == null) return;
            _positioning = true;
            _origX = _tracker.PanelX;
            _origY = _tracker.PanelY;
            // If the HUD is off, it is turned on in memory only, for the preview. Escape reloads
            // the stored settings and undoes this, while Enter saves it.
            if (!_tracker.Enabled) { _tracker.Enabled = true; DealerTrackerHUD.ApplyPreviewSettings(_tracker); }
            // The page is hidden and the controller toggled. The end of positioning toggles the
            // controller again and shows the page.
            _trackerPage.SetActive(false);
            _controller.Toggle();
            DabLogger.Info(DabLogger.LogModule.DEALER, "Dealer tracker positioning started (arrows move, Enter saves, Esc cancels)");
        }

        public static void UpdateTrackerPositioning()
        {
            if (!_positioning) return;
            // Each call while an arrow key is held moves the HUD by 4, so the speed depends on how
            // often this is called.
            const float step = 4f;
            float x = _tracker.PanelX, y = _tracker.PanelY;
            if (Input.GetKey(KeyCode.LeftArrow)) x -= step;
            if (Input.GetKey(KeyCode.RightArrow)) x += step;
            // The up arrow subtracts from y, so y grows downward in the HUD's coordinates.
            if (Input.GetKey(KeyCode.UpArrow)) y -= step;
            if (Input.GetKey(KeyCode.DownArrow)) y += step;
            DealerTrackerHUD.SetPanelPosition(x, y);
            // The position the HUD reports is read back and stored, so any adjustment the HUD
            // makes is what gets kept.
            var pos = DealerTrackerHUD.GetPanelPosition();
            _tracker.PanelX = pos.x;
            _tracker.PanelY = pos.y;

            // Either Return or keypad Enter saves.
            bool save = Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter);
            bool cancel = Input.GetKeyDown(KeyCode.Escape);
            // Without Enter or Escape, positioning goes on and keeps the moved position.
            if (!save && !cancel) return;
            _positioning = false;
            if (cancel)
            {
                // Escape reloads the stored tracker settings, which drops the preview's Enabled
                // change, and puts the HUD back where it started.
                _tracker = DealerSettingsStorage.LoadTracker(Main.AccountsPath, User);
                _tracker.PanelX = _origX;
                _tracker.PanelY = _origY;
                DealerTrackerHUD.SetPanelPosition(_origX, _origY);
                DealerTrackerHUD.ForceRefreshSettings(_controller);
            }
            else
            {
                // _refreshing is false at this point, so SaveTracker really does write the new
                // position.
                SaveTracker();
            }
            RefreshControls();
            _controller?.Toggle();
            if (_trackerPage != null) _trackerPage.SetActive(true);
        }
    }

    /// <summary>Small settings-row controls shared by the dealer and game-purchase pages.</summary>
    internal static class SettingsRowUi
    {
        public static Toggle ToggleRow(Transform parent, string label, (Vector2 min, Vector2 max) at,
            Func<Transform, string, int, FontStyle, TextAnchor, Color, Text> createText, Action<bool> onChange)
        {
            var go = new GameObject(label);
            go.transform.SetParent(parent, false);
            UiBuilders.Fill(go.AddComponent<RectTransform>(), at.min, at.max);
            var bg = go.AddComponent<Image>();
            bg.color = BankTheme.CardBg;

            // The checkbox sits at the left, vertically centred, 10 units in from the left edge.
            var toggle = UiBuilders.AddCheckBox(go, new Vector2(0f, 0.5f), new Vector2(10f, 0f), out _);

            var text = createText(go.transform, label, 14, FontStyle.Normal, TextAnchor.MiddleLeft, BankTheme.TextPrimary);
            // The label starts 44 units in, so it clears the checkbox.
            text.rectTransform.offsetMin = new Vector2(44f, 0f);

            // The managed callback is converted to the interop UnityAction<bool> type that the
            // Il2Cpp event can hold.
            toggle.onValueChanged.AddListener(DelegateSupport.ConvertDelegate<UnityAction<bool>>(new Action<bool>(onChange)));
            return toggle;
        }

        public static InputField InputRow(Transform parent, string label, string placeholder, (Vector2 min, Vector2 max) at,
            Func<Transform, string, int, FontStyle, TextAnchor, Color, Text> createText, Font font, Action<string> onEndEdit)
        {
            var row = new GameObject(label + "Row");
            row.transform.SetParent(parent, false);
            UiBuilders.Fill(row.AddComponent<RectTransform>(), at.min, at.max);
            row.AddComponent<Image>().color = BankTheme.CardBg;
            var caption = createText(row.transform, label, 14, FontStyle.Normal, TextAnchor.MiddleLeft, BankTheme.TextPrimary);
            // The caption takes x from 0.02 to 0.6 of the row, and the input field takes x from
            // 0.62 to 0.98.
            UiBuilders.Fill(caption.rectTransform, new Vector2(0.02f, 0f), new Vector2(0.6f, 1f));

            var go = new GameObject(label + "Input");
            go.transform.SetParent(row.transform, false);
            UiBuilders.Fill(go.AddComponent<RectTransform>(), new Vector2(0.62f, 0.1f), new Vector2(0.98f, 0.9f));
            var bg = go.AddComponent<Image>();
            bg.color = BankTheme.InputBg;
            var ph = createText(go.transform, placeholder, 13, FontStyle.Italic, TextAnchor.MiddleLeft, BankTheme.TextDim);
            ph.gameObject.name = "Placeholder";
            ph.rectTransform.offsetMin = new Vector2(8f, 0f);
            var txt = createText(go.transform, "", 13, FontStyle.Normal, TextAnchor.MiddleLeft, BankTheme.TextPrimary);
            txt.rectTransform.offsetMin = new Vector2(8f, 0f);
            // With rich text off, tag-like input is shown as typed rather than formatted.
            txt.supportRichText = false;
            var input = go.AddComponent<InputField>();
            input.targetGraphic = bg;
            input.textComponent = txt;
            input.placeholder = ph;
            // The callback runs when editing ends, not on every keystroke.
            input.onEndEdit.AddListener(DelegateSupport.ConvertDelegate<UnityAction<string>>(new Action<string>(onEndEdit)));
            return input;
        }

        public static Button ButtonAt(Transform parent, string label, Vector2 min, Vector2 max, Font font, Action onClick)
        {
            // The button is created with zero size and then given a centred pivot and stretched
            // across the min and max anchors.
            var btn = UiBuilders.CreateButton(parent, label, 0f, 0f, 0f, onClick, font);
            var rt = btn.GetComponent<RectTransform>();
            rt.pivot = new Vector2(0.5f, 0.5f);
            UiBuilders.Fill(rt, min, max);
            return btn;
        }

        /// <summary>The shared text in the createText shape, for pages built without a controller helper.</summary>
        public static Text MakeText(Transform parent, string content, int size, FontStyle style, TextAnchor anchor, Color color)
            => UiBuilders.MakeText(parent, content, size, style, anchor, color, null);
    }
}

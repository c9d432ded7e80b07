/*
 * End-to-end tests drive the running game through the shared Game fixture: they issue text
 * commands, then read back the screen text, the bank contact's message history, scene objects and
 * files on disk. Each test registers or logs in a user and steps through the bank app by clicking
 * labels. It then checks what the UI or the saved settings hold. Most tests finish with End, which
 * leaves the app logged out so the next test in the "game" collection starts from a known state.
 * Tests that change the scene or use an edited save reload the standard save.json afterwards,
 * because the scene state carries over between tests.
 */
using System.IO;
using System.Linq;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.UI.Multiplayer;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DradeNor.Tests
{
    /// <summary>
    /// xUnit runs tests in the same collection one at a time, so the classes sharing "game" never
    /// drive the scene together; the Game instance arrives through the constructor.
    /// </summary>
    [Collection("game")]
    public class ExtrasTests
    {
        readonly Game _game;
        public ExtrasTests(Game game) { _game = game; }

        /// <summary>
        /// Joins every message in the bank conversation with newlines, so an assertion can match a
        /// bold heading together with the line after it; the conversation must already exist,
        /// because it is read without a null check.
        /// </summary>
        static string Texts => string.Join("\n", BankContact.BankConversation.messageHistory.ToArray().Select(m => m.text));

        /// <summary>
        /// Only a row that is active in the hierarchy matches, so a hidden copy with the same name
        /// is skipped; First throws when no row matches. The toggle is flipped rather than set, and
        /// one frame runs so its listeners see the change before the next command.
        /// </summary>
        static void Flip(string row)
        {
            var container = Object.FindObjectsOfType<Transform>().First(t => t.name == row && t.gameObject.activeInHierarchy);
            var toggle = container.GetComponentInChildren<Toggle>();
            toggle.isOn = !toggle.isOn;
            Game.Frames(1);
        }

        void End()
        {
            // A screen without "[LOGOUT]" means the app is closed, so F9 opens it first; LogOut is
            // then reached from an open app whether or not the test closed it.
            if (!_game.Screen().Contains("[LOGOUT]")) _game.Do("key F9", "wait 0.5");
            _game.LogOut();
        }

        [Fact]
        public void ThePhoneContactWelcomesAfterTheSaveLoadsAndSendsOnlyTheNoticesSwitchedOn()
        {
            // Going to the menu and back to Main, then loading the save directly, starts the
            // contact's delayed setup from this load.
            _game.Do("scene Menu", "wait 0.1", "scene Main");
            LoadManager.LoadSave(Path.Combine(_game.Folder, "save.json"));
            _game.Do("wait 1.9");
            Assert.Null(BankContact.BankConversation);            // the contact is set up 2 s after the load
            // 1.9 s plus 5 s puts the check well past the setup delay, and Single below shows the
            // welcome is posted once, not once per load.
            _game.Do("wait 5");
            Assert.Contains("Welcome! You'll receive notifications here", Texts);
            Assert.Single(BankContact.BankConversation.messageHistory.ToArray(), m => m.text.Contains("Welcome"));

            _game.Register("ext_notify");
            _game.Login("ext_notify");                              // login loads the defaults: every notice on
            // The count is taken just before the account is opened, so the next assertion measures
            // only the notices that opening the account produced.
            int count = BankContact.BankConversation.messageHistory.Count;
            _game.Do("click OPEN ACCOUNT", "type FRIENDLY Main", "type INITIAL 100", "click CREATE", "wait 0.5");
            Assert.True(BankContact.BankConversation.messageHistory.Count > count);
            _game.Do("click BANK SETTINGS", "click PRODUCTS", "click Game Purchases", "wait 0.3", "click Pay game", "click Main (", "wait 0.3", "click X");
            Assert.Contains("PAYMENT SETTINGS</b>\nGame purchases from bank: ON", Texts);
            Assert.Contains("PAYMENT SETTINGS</b>\nGame purchases now paid from Main (****", Texts);
            // The count is taken again after both payment notices, so the final equality shows
            // that the second account and the payment switch-off posted nothing.
            count = BankContact.BankConversation.messageHistory.Count;
            _game.Do("click GENERAL", "click Notifications", "wait 0.3");
            // Both rows start on after login, so one flip each turns off the new-account and
            // payment-settings notices before they are saved.
            Flip("New Account OpenedContainer");
            Flip("Payment SettingsContainer");
            _game.Do("click SAVE PREFERENCES", "wait 0.3", "click ✕", "click OPEN ACCOUNT", "type FRIENDLY Second", "type INITIAL 50", "click CREATE", "wait 0.5");
            Assert.Contains("[Second]", _game.Screen());
            // No account is picked this time; the click turns bank payments off, as the next
            // assertion shows, and that change would post a payment notice if the switch were
            // still on.
            _game.Do("click BANK SETTINGS", "click PRODUCTS", "click Game Purchases", "wait 0.3", "click Pay game", "wait 0.3", "click X");
            Assert.False(ShopPaymentIntegration.EnableBankPayments);
            Assert.Equal(count, BankContact.BankConversation.messageHistory.Count);
            End();
        }

        [Fact]
        public void TheBalanceHudShowsThePayingAccountAboveTheCashWithDeltasWhileBankPaymentsAreOn()
        {
            // The HUD looks for the game's cash panel by its "$0" card balance.
            string path = Path.Combine(_game.Folder, "hud-save.json");
            // The edited copy only takes effect if save.json contains exactly "onlineBalance":
            // 1200; the original save is left as it is for the other tests.
            File.WriteAllText(path, File.ReadAllText(Path.Combine(_game.Folder, "save.json")).Replace("\"onlineBalance\": 1200", "\"onlineBalance\": 0"));
            _game.Load(path);
            _game.Register("ext_hud");
            _game.Do("click OPEN ACCOUNT", "type FRIENDLY Main", "type INITIAL 100", "click CREATE", "wait 0.5");
            // Looked up again on every call, so it returns null while the HUD is not built and the
            // current text once it is.
            Text Balance() => Object.FindObjectsOfType<Text>().FirstOrDefault(t => t.name == "BalanceTextContainer");
            Assert.Null(Balance());
            _game.Do("click BANK SETTINGS", "click PRODUCTS", "click Game Purchases", "wait 0.3", "click Pay game", "click Main (", "wait 1");
            // $100 is the initial deposit of Main, shown once Main becomes the paying account.
            Assert.Equal("$100", Balance().text);
            _game.Do("click X", "click Main", "wait 0.3", "click ACTIONS", "click DEPOSIT", "type AMOUNT 50", "click CONFIRM", "wait 0.6");
            // A $50 deposit on $100 gives $150, and the change is also shown as a separate "+$50"
            // delta.
            Assert.Equal("$150", Balance().text);
            Assert.Contains("+$50", _game.Screen());
            _game.Do("click ACTIONS", "click WITHDRAW", "type AMOUNT 120", "click CONFIRM", "wait 0.6");
            Assert.Contains("-$120", _game.Screen());
            _game.Do("wait 2");
            Assert.DoesNotContain("$120", _game.Screen());           // a delta fades out after 1.8 s
            // Clicking "Pay game" again turns bank payments off, which takes the balance HUD away,
            // as the next assertion shows.
            _game.Do("click ✕", "click BANK SETTINGS", "click PRODUCTS", "click Game Purchases", "wait 0.3", "click Pay game", "wait 1");
            Assert.Null(Balance());
            _game.Do("click X");
            End();
            // Reloading the unedited save puts the online balance back for later tests.
            _game.Load(Path.Combine(_game.Folder, "save.json"));
        }

        [Fact]
        public void TheDealerTrackerShowsRecruitedDealersTogglesWithF5DragsWithF10AndSavesWithF4()
        {
            _game.Register("ext_tracker");
            // The tracker is switched on in the settings, then the app is closed with F9 so the
            // panel is visible on the game screen.
            _game.Do("click BANK SETTINGS", "click MOD SECURITY", "click Dealer Tracker", "wait 0.3", "click Show dealer tracker", "click X", "key F9", "wait 31");   // the list refreshes every 30 seconds
            string screen = _game.Screen();
            Assert.Contains("Dealer Information", screen);
            // The name, cash, product and customer figures are what the test expects for the one
            // recruited dealer in the loaded save.
            Assert.Contains("<color=#ffcc00>Benji</color>", screen);
            Assert.Contains("$750.00", screen);
            Assert.Contains("1 types (5 units)", screen);
            Assert.Contains("Customers:</color> 1", screen);
            // The first F5 hides the panel and the second shows it again; each press gets 0.6 s
            // before the screen is read.
            Assert.DoesNotContain("Dealer Information", _game.Do("key F5", "wait 0.6", "screen"));
            Assert.Contains("Dealer Information", _game.Do("key F5", "wait 0.6", "screen"));

            Assert.Contains("Dealer Panel Drag Mode: ON", _game.Do("key F10", "wait 0.6", "screen"));
            // Events are fed straight into Event.current, one per frame: press at (110, 110), drag
            // to (410, 310), release. That is a move of 300 by 200. From (100, 100), where the
            // test leaves the panel when it finishes, the panel ends at (400, 300), the values
            // read from the config.
            Event.current = new Event { type = EventType.MouseDown, mousePosition = new Vector2(110, 110) };
            Game.Frames(1);
            Event.current = new Event { type = EventType.MouseDrag, mousePosition = new Vector2(410, 310) };
            Game.Frames(1);
            Event.current = new Event { type = EventType.MouseUp, mousePosition = new Vector2(410, 310) };
            Game.Frames(1);
            // A blank event replaces the mouse-up, so later frames do not handle the release
            // again.
            Event.current = new Event();
            // The drag alone writes the new position into UserData/DealerTracker.cfg, before F4 is
            // pressed.
            string cfg = File.ReadAllText(Path.Combine(_game.Folder, "UserData", "DealerTracker.cfg"));
            Assert.Contains("Panel_X = 400", cfg);
            Assert.Contains("Panel_Y = 300", cfg);
            // F10 leaves drag mode and F4 writes the position to the user's own settings file,
            // which the next line reads.
            Assert.Contains("Panel position saved!", _game.Do("key F10", "wait 0.6", "key F4", "wait 0.2", "screen"));
            Assert.Contains("PanelX=400", File.ReadAllText(Path.Combine(_game.UserDir("ext_tracker"), "Dealers", "dealer_tracker_settings.txt")));
            // The panel goes back to (100, 100) and is saved, so the next run's drag starts from
            // the same place.
            DealerTrackerHUD.SetPanelPosition(100, 100);
            _game.Do("key F4", "wait 0.6");
            End();
        }

        [Fact]
        public void TheThemeIsReadFromThemeTxtAndItsSwitchSavesItAndRebuildsTheApp()
        {
            // theme.txt sits in the shared accounts folder, not in a user folder, so the finally
            // block deletes it and sets the dark theme back for the other tests.
            string path = Path.Combine(Main.AccountsPath, "theme.txt");
            try
            {
                _game.Register("ext_theme");
                // The switch flips the current theme; starting dark, it writes "Light".
                _game.Do("click BANK SETTINGS", "click GENERAL", "click Dark Theme", "wait 0.5");
                Assert.Equal("Light", File.ReadAllText(path));
                Assert.Equal(new Color32(210, 210, 218, 255), (Color32)GameObject.Find("TopBar").GetComponent<Image>().color);   // rebuilt light
                Assert.Contains("Welcome back, ext_theme", _game.Screen());   // reopened on the dashboard
                Assert.Single(Object.FindObjectsOfType<Canvas>(), c => c.name == "ChatHudCanvas");   // rebuilt, not doubled
                Assert.NotNull(GameObject.Find("PassportBg"));                  // the photo keeps its background
                _game.Do("click BANK SETTINGS", "click GENERAL", "click Dark Theme", "wait 0.5");
                Assert.Equal("Dark", File.ReadAllText(path));
                End();

                // Surrounding spaces, a newline and lower case still count as Light, since the
                // theme loads as not dark.
                File.WriteAllText(path, " light \n");
                BankTheme.Load();
                Assert.False(BankTheme.IsDark);
                File.WriteAllText(path, "Purple");
                BankTheme.Load();
                Assert.True(BankTheme.IsDark);                      // anything but Light is dark
                // Light is loaded first, so after the delete IsDark can only stay false if a
                // missing file leaves the current value unchanged.
                File.WriteAllText(path, "Light");
                BankTheme.Load();
                File.Delete(path);
                BankTheme.Load();
                Assert.False(BankTheme.IsDark);                     // no file keeps the theme
            }
            finally
            {
                File.Delete(path);
                BankTheme.IsDark = true;
            }
        }

        [Fact]
        public void TheDashboardShowsThePassportPhotoAndEscOrRightClickCloseModalsThenTheApp()
        {
            _game.Register("ext_photo");
            // Three frames give the photo time to render before the images are searched.
            Game.Frames(3);
            // A RawImage showing a RenderTexture with a white tint stands for the photo being
            // drawn.
            Assert.Contains(Object.FindObjectsOfType<RawImage>(), r => r.texture is RenderTexture && r.color == Color.white);

            Assert.Contains("OPEN NEW ACCOUNT", _game.Do("click OPEN ACCOUNT", "wait 0.2", "screen"));
            // The first Escape closes only the open form and leaves the app up; the second Escape
            // closes the app.
            string screen = _game.Do("key Escape", "wait 0.2", "screen");
            Assert.DoesNotContain("OPEN NEW ACCOUNT", screen);
            Assert.Contains("[LOGOUT]", screen);
            Assert.DoesNotContain("[LOGOUT]", _game.Do("key Escape", "wait 0.2", "screen"));
            // F9 reopens the app, and the same two steps are repeated with the right mouse button.
            _game.Do("key F9", "wait 0.5", "click OPEN ACCOUNT", "wait 0.2", "key Mouse1", "wait 0.2");
            screen = _game.Screen();
            Assert.DoesNotContain("OPEN NEW ACCOUNT", screen);
            Assert.Contains("[LOGOUT]", screen);
            Assert.DoesNotContain("[LOGOUT]", _game.Do("key Mouse1", "wait 0.2", "screen"));
            // The app was closed by the last right click, so F9 reopens it before End.
            _game.Do("key F9", "wait 0.5");
            End();
        }

        [Fact]
        public void TheChatHudPositioningModeMovesTheCardAndSavesOrCancels()
        {
            _game.Register("ext_chathud");
            // The "✥" button on the chat page starts positioning mode.
            _game.Do("click BANK SETTINGS", "click GENERAL", "click Chat", "wait 0.3", "click ✥", "wait 0.2");
            var card = GameObject.Find("ChatHudCard").GetComponent<RectTransform>();
            Assert.Contains("CHAT HUD POSITIONING", _game.Screen());
            Assert.DoesNotContain("[LOGOUT]", _game.Screen());       // the app closes while placing the card
            // Each key is held for half a second while the card is moved.
            _game.Do("hold RightArrow 0.5", "hold PageUp 0.5");
            Assert.Equal(Vector2.zero, card.offsetMin);                // shown on screen while it moves
            _game.Do("key Return", "wait 0.2");
            Assert.DoesNotContain("CHAT HUD POSITIONING", _game.Screen());
            Assert.Contains("[LOGOUT]", _game.Screen());
            Assert.Contains("https://bank-service.example/settings/chat", _game.Screen());   // back on the chat page
            Assert.Contains("GLOBAL CHAT", _game.Screen());
            Assert.Equal(new Vector2(-400, 0), card.offsetMin);
            string prefs = File.ReadAllText(AccountPaths.ChatPrefs(_game.UserDir("ext_chathud")));
            // Neither value can remain as a whole line set to 0.01 or 0.22 once the moved card has
            // been saved.
            Assert.DoesNotContain("HudAnchorX=0.01\n", prefs);
            Assert.DoesNotContain("HudWidth=0.22\n", prefs);
            // The saved anchor is kept, a fresh user must see the default (0.01, 0.85), and
            // logging back in must bring the saved anchor back.
            Vector2 saved = card.anchorMin;
            _game.Register("ext_chathud2");
            Assert.Equal(new Vector2(0.01f, 0.85f), card.anchorMin);     // a user with no saved place: the default
            _game.Login("ext_chathud");
            Assert.Equal(saved, card.anchorMin);                         // the saved place, as after a restart
            float x = card.anchorMin.x;
            // Escape cancels the move, so the anchor x and the prefs file both stay exactly as
            // they were.
            _game.Do("click ✥", "wait 0.2", "hold LeftArrow 0.5", "key Escape", "wait 0.2");
            Assert.Equal(x, card.anchorMin.x);
            Assert.Equal(prefs, File.ReadAllText(AccountPaths.ChatPrefs(_game.UserDir("ext_chathud"))));

            // Switches turned off are still off when the page opens after the next login.
            _game.Do("key F9", "wait 0.5", "click BANK SETTINGS", "click GENERAL", "click Chat", "wait 0.3", "click Chat", "click Time");
            _game.Login("ext_chathud");
            _game.Do("click BANK SETTINGS", "click GENERAL", "click Chat", "wait 0.3");
            prefs = File.ReadAllText(AccountPaths.ChatPrefs(_game.UserDir("ext_chathud")));
            // All four switches must be written as False after the login.
            foreach (var off in new[] { "ChatEnabled", "ShowTimestamps", "HudOverlayEnabled", "NotifySoundEnabled" })
                Assert.Contains(off + "=False", prefs);
            _game.Do("click ✕");
            End();
        }

        [Fact]
        public void TheLobbyHoldsTwentyPlayers()
        {
            // The finally block returns to Main with the standard save even when an assertion
            // fails, since the menu scene would otherwise stay loaded for the next test.
            try
            {
                _game.Do("scene Menu", "wait 0.5");
                var ui = Object.FindObjectOfType<LobbyInterface>();
                Assert.Equal(20, ui.PlayerSlots.Length);
                Assert.Equal("Lobby (1/20)", ui.LobbyTitle.text);
                _game.Do("click Invite", "wait 0.1");
                // Range(2, 5) joins Friend2 to Friend6; with the host that makes 6 players, so
                // slot index 5 holds Friend6 and slot 6 stays hidden.
                _game.Do(Enumerable.Range(2, 5).Select(i => "join Friend" + i).ToArray());
                Assert.Equal("Lobby (6/20)", ui.LobbyTitle.text);
                Assert.True(ui.PlayerSlots[5].gameObject.activeSelf);
                Assert.Equal("Friend6", ui.PlayerSlots[5].GetComponentInChildren<Il2CppTMPro.TextMeshProUGUI>().text);
                Assert.False(ui.PlayerSlots[6].gameObject.activeSelf);
                // Range(7, 14) joins Friend7 to Friend20, filling all 20 slots.
                _game.Do(Enumerable.Range(7, 14).Select(i => "join Friend" + i).ToArray());
                string screen = _game.Screen();
                Assert.Contains("Lobby (20/20)", screen);
                Assert.Contains("Friend20", screen);
                Assert.DoesNotContain("[Invite]", screen);          // a full lobby invites no more
                // A 21st join is refused with a message in the command output.
                Assert.Contains("the lobby is full", _game.Do("join Friend21"));
            }
            finally
            {
                _game.Do("wait 0.1", "scene Main");
                LoadManager.LoadSave(Path.Combine(_game.Folder, "save.json"));
                // Sixty frames let the reloaded save settle before the next test.
                Game.Frames(60);
            }
        }
    }
}

/*
 * Checks the bank app's Settings pages: every page opens from Settings and its back control
 * returns there. It also checks several pages' features: notification preferences, trash selling,
 * mod preferences, the debug log console, the storage vault, the vault hotkey and dealer
 * inventory. Tests that need items, a dealer or cash first write Save into the game folder and
 * load it with LoadSave, then end with End(true), which reloads the default save.json.
 * RegisterWithAccount gives them a Main account, and Account reads its live balance to check
 * payments. Flip and Hotbar read and change live Unity objects where the screen text is not
 * enough.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DradeNor.Tests
{
    [Collection("game")]
    public class SettingsTests
    {
        readonly Game _game;
        public SettingsTests(Game game) { _game = game; }

        // A save with two Premium OG Kush stacks, a trash grabber holding 4 trash bags (worth $3 each),
        // a dealer with 5 OG Kush, and $20,000 cash.
        const string Save = @"{
  ""cash"": 20000, ""onlineBalance"": 0, ""timeOfDay"": 900,
  ""items"": [
    { ""id"": ""ogkush"", ""name"": ""OG Kush"", ""kind"": ""product"", ""category"": ""Product"", ""price"": 35, ""drugType"": ""Marijuana"" },
    { ""id"": ""trashbag"", ""name"": ""Trash Bag"", ""price"": 2 },
    { ""id"": ""grabber"", ""name"": ""Trash Grabber"", ""kind"": ""trashgrabber"", ""stackLimit"": 1 }
  ],
  ""hotbar"": [ { ""id"": ""ogkush"", ""quantity"": 10, ""quality"": ""Premium"" }, { ""id"": ""ogkush"", ""quantity"": 5, ""quality"": ""Premium"" },
               { ""id"": ""grabber"", ""quantity"": 1, ""trash"": { ""trashbag"": 4 } } ],
  ""dealers"": [ { ""name"": ""Benji Coleman"", ""recruited"": true, ""cash"": 750, ""slots"": [ { ""id"": ""ogkush"", ""quantity"": 5, ""quality"": ""Standard"" } ] } ],
  ""trashTypes"": [ { ""id"": ""trashbag"", ""sellValue"": 3 } ]
}";

        /// <summary>
        /// Multiline makes ^ and $ work per line, so only a line made of indentation and exactly
        /// BANK SETTINGS counts as the Settings page title; the words inside a longer line do not
        /// match.
        /// </summary>
        static readonly Regex SettingsTitle = new Regex(@"^\s+BANK SETTINGS$", RegexOptions.Multiline);

        void LoadSave()
        {
            // The save is written into the game folder, where the dealer test later reads it back
            // to see what the game saved.
            string path = Path.Combine(_game.Folder, "settings-save.json");
            File.WriteAllText(path, Save);
            _game.Load(path);
        }

        void End(bool reload)
        {
            if (!_game.Screen().Contains("[LOGOUT]")) _game.Do("key F9", "wait 0.5");
            _game.LogOut();
            // Tests that loaded Save reload the default save.json so later tests start from the
            // usual world.
            if (reload) _game.Load(Path.Combine(_game.Folder, "save.json"));
        }

        // Registers a user and opens a checking account funded with cash.
        void RegisterWithAccount(string user, int deposit)
        {
            _game.Register(user);
            _game.Do("click OPEN ACCOUNT", "type DEPOSIT " + deposit, "type NAME Main", "click CREATE", "wait 0.5");
        }

        /// <summary>
        /// Reads Main from the live controller rather than from disk, so payments show at once;
        /// First throws if Main was not opened.
        /// </summary>
        BankSubAccount Account() => BankController.ActiveInstance.GetAllAccounts().First(a => a.FriendlyName == "Main");

        static void Flip(string row)
        {
            // Matches the full object name, so callers pass the row's label with its suffix, such
            // as Enable LoggingRow; one frame lets the change apply.
            var container = Object.FindObjectsOfType<Transform>().First(t => t.name == row && t.gameObject.activeInHierarchy);
            var toggle = container.GetComponentInChildren<Toggle>();
            toggle.isOn = !toggle.isOn;
            Game.Frames(1);
        }

        /// <summary>
        /// Sums the quantities of hotbar slots holding ID and skips empty slots: the Save's two OG
        /// Kush stacks give 10 + 5 = 15.
        /// </summary>
        static int Hotbar(string id) =>
            PlayerSingleton<PlayerInventory>.Instance.hotbarSlots.ToList().Where(s => s.ItemInstance?.ID == id).Sum(s => s.Quantity);

        // The Furniture Shop is left to FurnitureTests: the page is built once, on first open, and
        // those tests install S1MAPI before opening it.
        [Fact]
        public void EverySettingsPageOpensFromTheSettingsPageAndComesBackWithBack()
        {
            _game.Register("set_pages");
            // Each row gives the Settings tab, the card to click, text that proves the page opened
            // (mostly its address, for Dealer Inventory its heading) and the label of that page's
            // back control, which differs from page to page.
            var pages = new (string tab, string card, string url, string back)[]
            {
                ("GENERAL", "Notifications", "/settings/notifications", "X"), ("GENERAL", "Chat", "/settings/chat", "✕"),
                ("GENERAL", "Minimap", "/settings/minimap", "✕"), ("GENERAL", "Weather", "/settings/weather", "✕"),
                ("GENERAL", "Games", "/settings/games", "✕"), ("SECURITY", "e83b3b", "/settings/security", "BACK"),
                ("SECURITY", "Security Cameras", "/settings/security-cameras", "✕"), ("PRODUCTS", "Loan Management", "/settings/loans", "?"),
                ("PRODUCTS", "Crypto Exchange", "/crypto", "X"), ("PRODUCTS", "Game Purchases", "/settings/game-purchase", "X"),
                ("PRODUCTS", "Storage Vault", "/settings/storage-vault", "? BACK"),
                ("MOD SECURITY", "Dealer Settings", "/settings/dealers", "X"), ("MOD SECURITY", "Dealer Tracker", "/settings/dealer-tracker", "X"),
                ("MOD SECURITY", "Enhanced Dealers", "/settings/enhanced-dealers", "X"), ("MOD SECURITY", "Dealer Inventory", "DEALER INVENTORY", "✕ BACK"),
                ("MOD SECURITY", "Wage Manager", "/wages", "✕"), ("MOD CONFIG", "ff9933", "/settings/mod-config", "< Back"),
                ("MOD CONFIG", "Debug", "/settings/debug", "X"), ("MOD CONFIG", "Trash Grabber", "/settings/trashgrabber", "✕"),
                ("MOD CONFIG", "Graffiti Lab", "/settings/graffiti", "✕"),
            };
            foreach (var (tab, card, url, back) in pages)
            {
                _game.Do("click BANK SETTINGS", "click " + tab, "click " + card, "wait 0.3");
                string page = _game.Screen();
                // A page counts as open when its text is there and the Settings title is gone; the
                // screen goes into the message to show what appeared instead.
                Assert.True(page.Contains(url) && !SettingsTitle.IsMatch(page), card + " did not open:\n" + page);
                _game.Do("click " + back, "wait 0.3");
                string after = _game.Screen();
                // Back must return to Settings itself: its title shows and its address line ends
                // in settings.
                Assert.True(SettingsTitle.IsMatch(after) && after.Contains("example/settings\n"), card + " did not come back:\n" + after);
                // Leaves Settings so the next pass clicks BANK SETTINGS from the same screen.
                _game.Do("click ✕", "wait 0.2");
            }
            // The laundering page opens from the Settings page too; its ✕ goes to the dashboard.
            _game.Do("click BANK SETTINGS", "click MOD SECURITY", "click Money Laundering", "wait 0.3");
            Assert.Contains("MONEY LAUNDERING", _game.Screen());
            _game.Do("click ✕", "wait 0.2");
            End(false);
        }

        [Fact]
        public void NotificationPreferencesAreSavedAndReloadedAtLogin()
        {
            _game.Register("set_notify");
            _game.Login("set_notify");   // login loads the defaults: every notification on
            // The single Toggle click switches Deposits off, as the file checks show; SAVE
            // PREFERENCES writes the preferences for this user.
            _game.Do("click BANK SETTINGS", "click GENERAL", "click Notifications", "wait 0.3", "click Toggle", "click SAVE PREFERENCES", "wait 0.3");
            string file = File.ReadAllText(AccountPaths.NotificationPrefs(_game.UserDir("set_notify")));
            Assert.Contains("Deposits=False", file);
            Assert.Contains("Withdrawals=True", file);

            // Logging in again reloads the file into BankController's static flags, and the page's
            // Deposits row shows the empty box [ ].
            _game.Login("set_notify");
            Assert.False(BankController.NotifyDeposits);
            Assert.True(BankController.NotifyWithdrawals);
            _game.Do("click BANK SETTINGS", "click GENERAL", "click Notifications", "wait 0.3");
            Assert.Contains("Deposits\n                      Notify when money is deposited\n                      [ ]", _game.Screen());
            _game.Do("click X", "wait 0.2");
            End(false);
        }

        [Fact]
        public void TrashGrabberSettingsAreSavedAndSellTrashPaysForTheGrabbersTrash()
        {
            LoadSave();
            RegisterWithAccount("set_trash", 1000);
            _game.Do("click BANK SETTINGS", "click MOD CONFIG", "click Trash Grabber", "wait 0.3");
            // The toggle is found by its row object's name, the label plus Container.
            Flip("Auto-Pickup on WalkContainer");
            _game.Do("click SAVE SETTINGS", "wait 0.3");
            // Loading by user name reads what SAVE SETTINGS wrote.
            Assert.True(DradeNor.TrashGrabber.TrashGrabberSettings.Load("set_trash").AutoPickup);

            _game.Do("click BANK SETTINGS", "click MOD CONFIG", "click Trash Grabber", "click SELL TRASH", "wait 0.3");
            // Four bags at the trash type's sell value of 3 make $12; the item's own price of 2 is
            // not used.
            Assert.Contains("Total: $12", _game.Screen());
            _game.Do("click SELL", "wait 0.3");
            // The sale pays into Main, 1000 + 12 = 1012, and empties the grabber.
            Assert.Equal(1012f, Account().Balance);
            var grabber = PlayerSingleton<PlayerInventory>.Instance.hotbarSlots.ToList().Select(s => s.ItemInstance)
                .OfType<Il2CppScheduleOne.ObjectScripts.WateringCan.TrashGrabberInstance>().Single();
            Assert.Equal(0, grabber.GetTotalSize());
            _game.Do("click SELL TRASH", "wait 0.3");
            // With the grabber empty, a second sale is refused.
            Assert.Contains("No trash grabber with trash in your hotbar.", _game.Screen());
            _game.Do("click CANCEL");
            End(true);
        }

        [Fact]
        public void ModConfigListsTheModsPreferencesAndSavesAnEditedValue()
        {
            // A category created at runtime gives the page a known entry; finally removes it so
            // later tests do not list it.
            var category = MelonPreferences.CreateCategory("DradeNor_SettingsTests");
            var entry = category.CreateEntry("Flag", false, "Test Flag");
            try
            {
                _game.Register("set_modcfg");
                _game.Do("click BANK SETTINGS", "click MOD CONFIG", "click ff9933", "wait 0.3");
                string page = _game.Screen();
                Assert.Contains("Selected: DradeNor | 1 setting(s)", page);
                Assert.Contains("Test Flag", page);
                _game.Do("click Toggle", "click SAVE", "wait 0.2");
                // SAVE writes the toggled value both to the entry and to MelonPreferences.cfg.
                Assert.True(entry.Value);
                Assert.Contains("Settings saved.", _game.Screen());
                string cfg = File.ReadAllText(Path.Combine(_game.Folder, "UserData", "MelonPreferences.cfg"));
                // Carriage returns are removed so the match holds whatever line endings the file
                // uses.
                Assert.Contains("[DradeNor_SettingsTests]\nFlag = true", cfg.Replace("\r", ""));
                _game.Do("click < Back", "wait 0.2");
                End(false);
            }
            finally { MelonPreferences.Categories.Remove(category); }
        }

        [Fact]
        public void DebugConsoleFiltersByLevelAndExportsTheLog()
        {
            _game.Register("set_debug");
            _game.Do("click BANK SETTINGS", "click MOD CONFIG", "click Debug", "wait 0.3");
            // The Settings button is invoked directly through its onClick, picking the active one
            // by object name.
            Object.FindObjectsOfType<Button>().First(b => b.name == "Settings" && b.gameObject.activeInHierarchy).onClick.Invoke();
            Flip("Enable LoggingRow");
            // Test Logs writes entries at each level; the CRITICAL filter must show only the
            // critical ones.
            _game.Do("click < Back", "click Test Logs", "click CRITICAL", "wait 0.2");
            // The rows are the text after the last occurrence of entries on screen.
            string rows = _game.Screen().Split("entries").Last();
            Assert.Contains("[CRITICAL]", rows);
            Assert.DoesNotContain("[SUCCESS]", rows);
            Assert.DoesNotContain("[MINOR]", rows);
            Assert.Single(Regex.Matches(rows, "Test CRITICAL log entry"));   // the file's copy and the memory's are one entry

            _game.Do("click Export Logs", "wait 0.2");
            // Single requires exactly one export file in the user's Logs folder; it holds every
            // level, not only the filtered one.
            var export = Directory.GetFiles(Path.Combine(_game.UserDir("set_debug"), "Logs"), "export_*.log").Single();
            string text = File.ReadAllText(export);
            Assert.Contains("[CRITICAL]", text);
            Assert.Contains("[SUCCESS]", text);
            // The count on screen must equal the number of lines in the file.
            Assert.Contains($"Exported {File.ReadAllLines(export).Length} entries", _game.Screen());

            // Logging is switched back the same way, through the Settings button and the same row.
            Object.FindObjectsOfType<Button>().First(b => b.name == "Settings" && b.gameObject.activeInHierarchy).onClick.Invoke();
            Flip("Enable LoggingRow");
            _game.Do("click < Back", "click X", "wait 0.2");
            End(false);
        }

        [Fact]
        public void StorageVaultDepositsUpgradesMergesWithdrawsAndSells()
        {
            LoadSave();
            RegisterWithAccount("set_vault", 10000);
            // Two deposits move both OG Kush stacks, 10 and 5, from the hotbar into the vault.
            _game.Do("click BANK SETTINGS", "click PRODUCTS", "click Storage Vault", "wait 0.3", "click DEPOSIT", "click DEPOSIT", "wait 0.2");
            Assert.Equal(0, Hotbar("ogkush"));
            Assert.Equal(new[] { 10, 5 }, StorageVaultManager.StoredItems.Select(i => i.Quantity).OrderByDescending(q => q));

            _game.Do("click UPGRADES", "click UpgradeStackBtn", "wait 0.2");
            // The stack upgrade costs 3,000 from Main, taking it from 10,000 to 7,000, and raises
            // the stack limit to 25, so 10 + 5 = 15 fits in one stack.
            Assert.Equal(7000f, Account().Balance);
            Assert.Equal(25, StorageVaultManager.MaxStackSize);

            _game.Do("click CloseUpgradeModal", "click MERGE", "wait 0.2");
            // MERGE joins the two stacks into one of 15.
            Assert.Equal(15, StorageVaultManager.StoredItems.Single().Quantity);

            _game.Do("click TAKE", "wait 0.2");
            Assert.Empty(StorageVaultManager.StoredItems);
            Assert.Equal(15, Hotbar("ogkush"));
            Assert.Contains("x15  Premium", _game.Screen());   // taken out at the quality put in

            _game.Do("click DEPOSIT", "wait 0.2", "click SELL", "click I understand", "click SELL ITEM", "wait 0.2");
            Assert.Empty(StorageVaultManager.StoredItems);
            // The sale pays half the item price, 15 × 35 × 0.5 = 262.5, so Main ends at 7262.5.
            Assert.Equal(7000f + 15 * 35 * 0.5f, Account().Balance);
            _game.Do("click ? BACK");
            End(true);
        }

        [Fact]
        public void VaultHotkeyOpensAndClosesTheVault()
        {
            _game.Register("set_hotkey");
            // HotkeyToggle switches the hotkey on and saves it; F9 then closes the app, so V is
            // pressed in the game.
            _game.Do("click BANK SETTINGS", "click PRODUCTS", "click Storage Vault", "wait 0.3", "click HotkeyToggle", "key F9", "wait 0.5");
            Assert.Contains("HotkeyEnabled=True", File.ReadAllText(AccountPaths.VaultSettings(_game.UserDir("set_hotkey"))));
            Assert.DoesNotContain("STORAGE VAULT", _game.Screen());
            // The first V opens the vault and the second V closes it.
            _game.Do("key V", "wait 0.5");
            Assert.Contains("STORAGE VAULT", _game.Screen());
            _game.Do("key V", "wait 0.5");
            Assert.DoesNotContain("STORAGE VAULT", _game.Screen());
            // The same page switches the hotkey back off for this user.
            _game.Do("key F9", "wait 0.5", "click BANK SETTINGS", "click PRODUCTS", "click Storage Vault", "wait 0.3", "click HotkeyToggle", "click ? BACK");
            End(false);
        }

        [Fact]
        public void DealerInventoryTakesAndGivesItemsAndUpgradesPaidFromAnAccount()
        {
            LoadSave();
            RegisterWithAccount("set_dealer", 5000);
            // The dealer is the one recruited in Save, holding 5 OG Kush; GameObject.Find returns
            // null if it is absent.
            var dealer = GameObject.Find("Benji").GetComponent<Il2CppScheduleOne.Economy.Dealer>();
            int DealerStock() => dealer.GetAllSlots().ToList().Sum(s => s.Quantity);
            _game.Do("click BANK SETTINGS", "click MOD SECURITY", "click Dealer Inventory", "wait 0.3", "click TAKE 1", "wait 0.2");
            // TAKE 1 moves one item from the dealer to the hotbar, 5 - 1 = 4 and 15 + 1 = 16; the
            // two GIVE 1 clicks then leave 6 and 14.
            Assert.Equal(4, DealerStock());
            Assert.Equal(16, Hotbar("ogkush"));
            _game.Do("click GIVE 1", "click GIVE 1", "wait 0.2");
            Assert.Equal(6, DealerStock());
            Assert.Equal(14, Hotbar("ogkush"));

            _game.Do("click UPGRADES", "wait 0.2", "click UpgradeSlotsBtn", "wait 0.2");
            // The slot upgrade costs 2,000 from Main, taking it from 5,000 to 3,000, and raises
            // the dealer's slots to 8.
            Assert.Equal(3000f, Account().Balance);
            Assert.Equal(8, DealerInventoryManager.GetMaxSlots(dealer));
            var saved = JsonNode.Parse(File.ReadAllText(Path.Combine(_game.Folder, "settings-save.json")))["dealers"][0]["slots"].AsArray();
            Assert.Equal(6, saved.Sum(slot => (int?)slot?["quantity"] ?? 0));   // the paid upgrade saved the game with the new stock
            _game.Do("click ✕", "click ✕ BACK");
            End(true);
        }
    }
}

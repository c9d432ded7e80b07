/*
 * Checks that once a bank account is chosen for game purchases, a shop checkout, an NPC's paid
 * choice and a slot machine pull are taken from that account instead of cash. It also checks that
 * a purchase above the account's balance is refused and takes nothing. The test loads its own save
 * and registers a user whose HUD starts switched off. It turns payments and the HUD on through the
 * app, then compares the account file and the cash balance after each purchase. Its finally block
 * switches payments off and reloads the shared save, so the next test in the "game" collection
 * starts from it.
 */
using System.IO;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Persistence;
using Xunit;

namespace DradeNor.Tests
{
    [Collection("game")]
    public class ShopPaymentTests
    {
        readonly Game _game;
        public ShopPaymentTests(Game game) { _game = game; }

        // $350 of cash, of which $300 goes into the account Spend; no online balance; a shop selling trash bags at $40.
        const string Save = @"{ ""cash"": 350, ""onlineBalance"": 0,
  ""items"": [ { ""id"": ""trashbag"", ""name"": ""Trash Bag"", ""price"": 2 } ],
  ""shops"": [ { ""name"": ""Gas-Mart"", ""code"": ""gasmart"", ""listings"": [ { ""id"": ""trashbag"", ""price"": 40 } ] } ] }";

        static float Cash => NetworkSingleton<MoneyManager>.Instance.cashBalance;
        /// <summary>
        /// Reads the user's account file afresh on each call. Index 0 is the first account, which
        /// here is the only one, Spend.
        /// </summary>
        float Spend(string user) => BankStorage.Load(BankStorage.GetUserBankPath(DradeNor.Main.AccountsPath, user))[0].Balance;

        [Fact]
        public void PurchasesArePaidFromTheChosenAccountAndRefusedAboveItsBalance()
        {
            string path = Path.Combine(_game.Folder, "shop.json");
            File.WriteAllText(path, Save);
            _game.Do("scene Main");
            LoadManager.LoadSave(path);
            Game.Frames(60);
            const string user = "shop_pay";
            _game.Register(user);
            // Written after registering and before login, so the settings page asserted below
            // starts with the HUD box unticked.
            File.WriteAllText(AccountPaths.HudSettings(_game.UserDir(user)), "{\"enabled\":false}");   // the HUD switched off in an earlier session
            _game.Login(user);
            try
            {
                // Opening Spend with a $300 deposit leaves $50 of the $350 in cash, which is why
                // the later purchases are larger than cash.
                _game.Do("click OPEN ACCOUNT", "type Bills Spend", "type 1000 300", "click CREATE", "wait 1",
                    "click BANK SETTINGS", "click PRODUCTS", "click Game Purchases", "wait 0.5");
                Assert.Contains("Bank payments OFF", _game.Screen());
                Assert.Contains("[ ] Show bank balance HUD", _game.Screen());
                var on = _game.Do("click Show bank balance HUD", "click Pay game purchases", "click Spend (", "wait 0.5", "screen");
                Assert.Contains("[● Spend (****", on);
                Assert.Contains("Bank payments ON</color> — paying from Spend", on);
                // F9 closes the app, so the HUD that was just enabled shows Spend's balance.
                _game.Do("key F9", "wait 1");
                Assert.Contains("$300", _game.Screen());

                // Shop checkout: $120 is more than the $50 of cash, but Spend covers it; then
                // Ming's $100 room and a $5 pull of the slot machine.
                Assert.Equal("", _game.Do("checkout Trash Bag 3"));
                // 3 bags at $40 cost $120, and 300 - 120 = 180.
                Assert.Equal(180f, Spend(user));
                Assert.Equal("", _game.Do("choose Ming CHOICE_CONFIRM"));
                Assert.Equal(80f, Spend(user));
                Assert.Contains("SlotMachine: Pull handle", _game.Do("use SlotMachine"));
                // 80 - 5 = 75, while cash stays at the $50 left after the deposit.
                Assert.Equal(75f, Spend(user));
                Assert.Equal(50f, Cash);
                _game.Do("wait 1");
                Assert.Contains("$75", _game.Screen());

                // Above the account's balance both are refused and nothing is taken.
                Assert.Contains("checkout refused: Insufficient bank balance. Need $80.00 (have $75.00). Deposit via DAB.", _game.Do("checkout Trash Bag 2"));
                Assert.Contains("choice refused: Insufficient bank balance. Need $100.00 (have $75.00). Deposit via DAB.", _game.Do("choose Ming CHOICE_CONFIRM"));
                Assert.Equal(75f, Spend(user));
                Assert.Equal(50f, Cash);
            }
            finally
            {
                _game.Do("key F9", "wait 0.5", "click BANK SETTINGS", "click PRODUCTS", "click Game Purchases", "wait 0.5");
                // The click toggles the option, so it is clicked only while ticked. An
                // unconditional click on an unticked box would switch payments on for later tests.
                if (_game.Screen().Contains("[x] Pay game purchases")) _game.Do("click Pay game purchases");
                _game.Do("click X");
                _game.LogOut();
                _game.Do("scene Main");
                // The shared save.json is reloaded because this test replaced the scene's save
                // with shop.json.
                LoadManager.LoadSave(Path.Combine(_game.Folder, "save.json"));
                Game.Frames(60);
            }
        }
    }
}

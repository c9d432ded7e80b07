using System.IO;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.UI.Shop;
using UnityEngine;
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
            File.WriteAllText(AccountPaths.HudSettings(_game.UserDir(user)), "{\"enabled\":false}");   // the HUD switched off in an earlier session
            _game.Login(user);
            var ming = new GameObject("Ming").AddComponent<DialogueController_Ming>();
            try
            {
                _game.Do("click OPEN ACCOUNT", "type Bills Spend", "type 1000 300", "click CREATE", "wait 1",
                    "click BANK SETTINGS", "click PRODUCTS", "click Game Purchases", "wait 0.5");
                Assert.Contains("Bank payments OFF", _game.Screen());
                Assert.Contains("[ ] Show bank balance HUD", _game.Screen());
                var on = _game.Do("click Show bank balance HUD", "click Pay game purchases", "click Spend (", "wait 0.5", "screen");
                Assert.Contains("[● Spend (****", on);
                Assert.Contains("Bank payments ON</color> — paying from Spend", on);
                _game.Do("key F9", "wait 1");
                Assert.Contains("$300", _game.Screen());

                // Shop checkout: $80 is more than the $50 of cash, but Spend covers it.
                var cart = Object.FindObjectOfType<Cart>();
                cart.cartDictionary[cart.Shop.Listings[0]] = 2;
                Assert.True(cart.CanCheckout(out string reason), reason);
                cart.Buy();
                Assert.Equal(220f, Spend(user));
                Assert.Equal(50f, Cash);

                // NPC dialogue purchase: Ming's $100 room.
                ming.Price = 100f;
                Assert.True(ming.CheckChoice("CHOICE_CONFIRM", out reason), reason);
                ming.ChoiceCallback("CHOICE_CONFIRM");
                Assert.Equal(120f, Spend(user));
                Assert.Equal(50f, Cash);
                _game.Do("wait 1");
                Assert.Contains("$120", _game.Screen());

                // Above the account's balance both are refused and nothing is taken.
                cart.cartDictionary[cart.Shop.Listings[0]] = 4;
                Assert.False(cart.CanCheckout(out reason));
                Assert.Equal("Insufficient bank balance. Need $160.00 (have $120.00). Deposit via DAB.", reason);
                cart.Buy();
                ming.Price = 500f;
                Assert.False(ming.CheckChoice("CHOICE_CONFIRM", out reason));
                Assert.Equal("Insufficient bank balance. Need $500.00 (have $120.00). Deposit via DAB.", reason);
                Assert.Equal(120f, Spend(user));
                Assert.Equal(50f, Cash);
            }
            finally
            {
                Object.Destroy(ming.gameObject);
                _game.Do("key F9", "wait 0.5", "click BANK SETTINGS", "click PRODUCTS", "click Game Purchases", "wait 0.5");
                if (_game.Screen().Contains("[x] Pay game purchases")) _game.Do("click Pay game purchases");
                _game.Do("click X");
                _game.LogOut();
                _game.Do("scene Main");
                LoadManager.LoadSave(Path.Combine(_game.Folder, "save.json"));
                Game.Frames(60);
            }
        }
    }
}

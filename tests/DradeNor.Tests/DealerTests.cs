/*
 * Loads a written save with two recruited dealers, then checks how dealer stock loads, how the
 * dealer-management phone app is laid out, and how the bank mod collects dealer cash. LoadOwnSave
 * writes the JSON to dealers.json in the game folder and loads it. Each test loads save.json again
 * at the end, so later tests get the usual world. The collection test walks one user through four
 * cases: paying into Main, holding cash as unlaundered once laundering is enforced, falling back
 * to the game's own cash collection with the target at None, and a deposit that fails once Main is
 * closed.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.UI.Phone.Messages;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DradeNor.Tests
{
    [Collection("game")]
    public class DealerTests
    {
        readonly Game _game;
        public DealerTests(Game game) { _game = game; }

        /// <summary>
        /// Benji has three slots of 1, 2 and 3 OG Kush against a slotCount of 2, and holds 750
        /// cash. Jane's one slot fits her two, and she holds 400.
        /// </summary>
        const string Save = @"{
  ""cash"": 5000, ""onlineBalance"": 0, ""timeOfDay"": 900,
  ""items"": [ { ""id"": ""ogkush"", ""name"": ""OG Kush"", ""kind"": ""product"", ""category"": ""Product"", ""price"": 35 } ],
  ""dealers"": [
    { ""name"": ""Benji Coleman"", ""recruited"": true, ""cash"": 750, ""slotCount"": 2,
      ""slots"": [ { ""id"": ""ogkush"", ""quantity"": 1 }, { ""id"": ""ogkush"", ""quantity"": 2 }, { ""id"": ""ogkush"", ""quantity"": 3 } ] },
    { ""name"": ""Jane Lucero"", ""recruited"": true, ""cash"": 400, ""slotCount"": 2, ""slots"": [ { ""id"": ""ogkush"", ""quantity"": 4 } ] }
  ]
}";

        void LoadOwnSave()
        {
            string path = Path.Combine(_game.Folder, "dealers.json");
            File.WriteAllText(path, Save);
            _game.Load(path);
        }

        /// <summary>
        /// GameObject.Find matches the first name alone and returns null when nothing active has
        /// it; GetComponent on that null then throws.
        /// </summary>
        static Dealer DealerNamed(string first) => GameObject.Find(first).GetComponent<Dealer>();

        [Fact]
        public void DealerSaveWithMoreItemsThanSlotsKeepsThemAll()
        {
            LoadOwnSave();
            var benji = DealerNamed("Benji").Inventory.ItemSlots;
            Assert.Equal(3, benji.Count);
            // The three quantities keep the order they had in the save.
            Assert.Equal(new[] { 1, 2, 3 }, Enumerable.Range(0, 3).Select(i => benji[i].Quantity));
            // A dealer whose items fit keeps its slot count.
            Assert.Equal(2, DealerNamed("Jane").Inventory.ItemSlots.Count);
            _game.Load(Path.Combine(_game.Folder, "save.json"));
        }

        [Fact]
        public void DealerManagementAppHoldsSixteenScrollingCustomerRows()
        {
            LoadOwnSave();
            Game.Frames(2);
            var app = GameObject.Find("Player_Local").transform.Find("CameraContainer/Camera/OverlayCamera/GameplayMenu/Phone/phone/AppsCanvas/DealerManagement").GetComponent<DealerManagementApp>();
            Assert.Equal(16, app.CustomerEntries.Length);
            var background = app.transform.Find("Container/Background");
            var scroll = background.GetComponent<ScrollRect>();
            Assert.True(scroll.vertical && !scroll.horizontal);
            Assert.Equal("ScrollingContent", scroll.content.name);
            var customers = scroll.content.Find("Content/Customers");
            // Counts only children whose names start with CustomerEntry, so Assign and any other
            // child are left out.
            Assert.Equal(16, Enumerable.Range(0, customers.childCount).Count(i => customers.GetChild(i).name.StartsWith("CustomerEntry")));
            // Assign comes after the sixteen rows and stays while a row is free.
            Assert.Equal(16, customers.Find("Assign").GetSiblingIndex());
            Assert.True(customers.Find("Assign").gameObject.activeSelf);
            _game.Load(Path.Combine(_game.Folder, "save.json"));
        }

        [Fact]
        public void TickedDealersCashLandsInTheTargetAccountThenUnlaunderedWhenEnforced()
        {
            LoadOwnSave();
            _game.Register("dl_collect");
            // Main opens with 100, taken from the 5000 cash in the save.
            _game.Do("click OPEN ACCOUNT", "type Bills Main", "type 1000 100", "click CREATE", "wait 1",
                "click BANK SETTINGS", "click MOD SECURITY", "click Dealer Settings");
            Assert.Contains("None (collected as cash)", _game.Screen());   // the game's own collection takes it then
            // ► sets Main, the only account, as the target. Only Benji gets auto-collect, so
            // Jane's 400 stays with her.
            _game.Do("click ►", "click X",
                "click Enhanced Dealers", "click Auto-collect Benji", "click X",
                // Switched on last, so the first pass that finds it on collects; passes come at
                // most 300 seconds apart.
                "click Dealer Settings", "click Auto-collect dealer cash", "wait 301");

            var bank = GameObject.Find("DradeNorLogic").GetComponent<BankController>();
            var main = bank.GetAllAccounts().Single(a => a.FriendlyName == "Main");
            // 100 at opening plus Benji's 750 gives 850.
            Assert.Equal(850f, main.Balance);
            Assert.Equal(0f, DealerNamed("Benji").Cash);
            Assert.Equal(400f, DealerNamed("Jane").Cash);
            // The game's save goes back to dealers.json, the path it was loaded from.
            var saved = JsonNode.Parse(File.ReadAllText(Path.Combine(_game.Folder, "dealers.json")))["dealers"];
            Assert.Equal(0f, (float)saved[0]["cash"]);              // the game's save holds what was collected
            Assert.Equal(400f, (float)saved[1]["cash"]);
            var tx = TransactionStorage.LoadTransactions(Main.AccountsPath, "dl_collect", main.AccountNumber);
            Assert.Contains(tx, t => t.Type == "Dealer Deposit" && t.Amount == 750f && t.Description == "Auto-collected from Benji");
            Assert.Contains(BankContact.BankConversation.messageHistory.ToArray(), m => m.text.Contains("DEPOSIT (Main)") && m.text.Contains("+$750.00"));
            Assert.Contains(BankContact.BankConversation.messageHistory.ToArray(), m => m.text.Contains("DEALER COLLECTION") && m.text.Contains("$750.00"));

            // With laundering enforced the next pass holds the new cash as unlaundered.
            _game.Do("click X", "click Enforce Laundering");
            Assert.True(DealerSettingsUI.IsLaunderingEnforced);
            // SetCash gives Benji new cash for the next pass. The 300 lands in UnlaunderedBalance
            // while Balance stays at 850.
            DealerNamed("Benji").SetCash(300f);
            _game.Do("wait 301");
            main = bank.GetAllAccounts().Single(a => a.FriendlyName == "Main");
            Assert.Equal(850f, main.Balance);
            Assert.Equal(300f, main.UnlaunderedBalance);
            tx = TransactionStorage.LoadTransactions(Main.AccountsPath, "dl_collect", main.AccountNumber);
            Assert.Contains(tx, t => t.Type == "Unlaundered Deposit" && t.Amount == 300f && t.Description == "Auto-collected from Benji (pending laundering)");
            Assert.Contains(BankContact.BankConversation.messageHistory.ToArray(), m => m.text.Contains("DEPOSIT (Main (Unlaundered))"));

            // ◄ from the only account goes back to "None": the game's collection pays the cash, and
            // with "Dealer Collections" off no text tells of it.
            _game.Do("click Dealer Settings", "click ◄", "click X", "click GENERAL", "click Notifications", "wait 0.3",
                "click Dealer CollectionsContainer > Toggle", "click SAVE PREFERENCES", "wait 0.3");
            // Do's result, ending with the screen command, is checked for the None label.
            Assert.Contains("None (collected as cash)", _game.Do("click BANK SETTINGS", "click MOD SECURITY", "click Dealer Settings", "screen"));
            float cash = Bank.Cash;
            int texts = BankContact.BankConversation.messageHistory.Count;
            DealerNamed("Benji").SetCash(200f);
            _game.Do("wait 301");
            // Cash rises by Benji's 200, and Main's unlaundered 300 is unchanged. With the
            // notification off, the text count stays the same.
            Assert.Equal(cash + 200f, Bank.Cash);
            Assert.Equal(300f, bank.GetAllAccounts().Single(a => a.FriendlyName == "Main").UnlaunderedBalance);
            Assert.Equal(texts, BankContact.BankConversation.messageHistory.Count);

            // With the target account closed the deposit fails, and the dealer keeps the cash.
            _game.Do("click ►", "click X");
            Bank.Actions(_game, "Main");
            _game.Do("click CLOSE ACCOUNT", "wait 0.5", "click Withdraw remaining", "click CLOSE ACCOUNT", "wait 0.5");
            Assert.Empty(bank.GetAllAccounts());
            DealerNamed("Benji").SetCash(120f);
            _game.Do("wait 301");
            Assert.Equal(120f, DealerNamed("Benji").Cash);

            _game.LogOut();
            _game.Load(Path.Combine(_game.Folder, "save.json"));
        }
    }
}

/*
 * Tests the bank mod's Wage Manager and its employee switches against a written save with three
 * employees and a game clock at the day's end. OpenWages writes and loads that save, registers a
 * user, opens Main with 3000 of the 3400 cash so 400 stays in hand, and shows the Wage Manager.
 * Every test runs its steps in try and finally, so Restore always puts the static BankController
 * switches back, closes the modal and page, logs out and reloads save.json. Emp finds an employee
 * by first name, MainAccount reads the first account from the user's saved bank file, and Settings
 * reads wage_settings.txt to show that each switch was saved.
 */
using System.IO;
using System.Linq;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.Persistence;
using UnityEngine;
using Xunit;

namespace DradeNor.Tests
{
    [Collection("game")]
    public class EmployeeTests
    {
        readonly Game _game;
        public EmployeeTests(Game game) { _game = game; }

        // Ann (with a bed) and Bob (without) work at the Laundromat, Cy at the Barn. It is 5 AM,
        // the end of the game's day. 3000 of the cash goes into the bank account Main.
        const string Save = @"{ ""cash"": 3400, ""timeOfDay"": 500,
  ""properties"": [ { ""name"": ""Laundromat"", ""code"": ""laundromat"", ""business"": true }, { ""name"": ""Barn"", ""code"": ""barn"" } ],
  ""employees"": [
    { ""type"": ""Botanist"", ""firstName"": ""Ann"", ""lastName"": ""Lee"", ""property"": ""laundromat"", ""dailyWage"": 200, ""home"": true },
    { ""type"": ""Packager"", ""firstName"": ""Bob"", ""lastName"": ""Ray"", ""property"": ""laundromat"", ""dailyWage"": 300 },
    { ""type"": ""Chemist"", ""firstName"": ""Cy"", ""lastName"": ""Fox"", ""property"": ""barn"", ""dailyWage"": 150, ""home"": true } ] }";

        // Loads the save above as the start does, registers the user, opens Main with 3000 and the Wage Manager.
        void OpenWages(string user)
        {
            // The file is named after the user. The upgrade test loads emp_upg.json again to
            // restart the same game.
            string path = Path.Combine(_game.Folder, user + ".json");
            File.WriteAllText(path, Save);
            _game.Load(path);
            _game.Register(user);
            _game.Do("click OPEN ACCOUNT", "type Bills Main", "type 1000 3000", "click CREATE", "wait 1",
                "click BANK SETTINGS", "click MOD SECURITY", "click Wage Manager", "wait 1");
        }

        void Restore()
        {
            // These switches are static, so without this reset they would carry over into the next
            // test.
            BankController.EmployeeAIEnabled = true;
            BankController.BedDisablerEnabled = BankController.Work247Enabled = BankController.FixCollisionsEnabled = false;
            BankController.StuckRecoveryEnabled = BankController.SmartPathfindingEnabled = false;
            // Logging out does not close these two, so the next user would find them open.
            _game.Do("click CloseUpgradeModal");
            // ?. is used because Find returns null when the page is already inactive.
            GameObject.Find("WageManagerPage")?.SetActive(false);
            _game.LogOut();
            _game.Load(Path.Combine(_game.Folder, "save.json"));
        }

        /// <summary>
        /// The first employee with that first name wins; null when none matches.
        /// </summary>
        static Employee Emp(string first)
        {
            foreach (var e in NetworkSingleton<EmployeeManager>.Instance.AllEmployees)
                if (e.FirstName == first) return e;
            return null;
        }

        static float Cash => NetworkSingleton<MoneyManager>.Instance.cashBalance;

        /// <summary>
        /// Reads the saved bank file on each call, so balances are what was written, not what a
        /// page shows. [0] is Main, the only account each test opens.
        /// </summary>
        BankSubAccount MainAccount(string user) => BankStorage.Load(BankStorage.GetUserBankPath(DradeNor.Main.AccountsPath, user))[0];

        string Settings(string user) => File.ReadAllText(Path.Combine(_game.UserDir(user), "wage_settings.txt"));

        [Fact]
        public void WageManagerListsByPropertyAndPaysFromTheChosenSource()
        {
            OpenWages("emp_pay");
            try
            {
                string screen = _game.Screen();
                int laundromat = screen.IndexOf("Laundromat  (2 employees, 2 unpaid)"), barn = screen.IndexOf("Barn  (1 employees, 1 unpaid)");
                // Laundromat's group must come first with Bob under it, then Barn with Cy under
                // it. The screen text is passed as the failure message.
                Assert.True(laundromat >= 0 && barn > screen.IndexOf("Bob", laundromat) && screen.IndexOf("Cy", barn) > barn, screen);

                // Bank Only: Ann's wage comes out of Main and is logged there.
                _game.Do("click PaySourceBtn", "click PaySourceBtn", "click PayEmp_" + Emp("Ann").GUID);
                screen = _game.Screen();
                Assert.Contains("Source: Bank Only", screen);
                Assert.Contains("Paid $200 to Ann", screen);
                // 3000 − 200 leaves 2800 in Main, and cash stays at 400.
                Assert.Equal(2800f, MainAccount("emp_pay").Balance);
                Assert.Equal(400f, Cash);
                Assert.Contains(TransactionStorage.LoadTransactions(DradeNor.Main.AccountsPath, "emp_pay", MainAccount("emp_pay").AccountNumber),
                    t => t.Type == "Employee Wage" && t.Amount == -200f);

                // Cash Only: PAY ALL pays Bob from the 400 cash; Cy's 150 is then more than is left.
                _game.Do("click PaySourceBtn", "click PayAllBtn");
                // Bob's 300 out of 400 leaves 100, which is below Cy's 150.
                Assert.Contains("Paid 1 employees ($300). 1 failed", _game.Screen());
                Assert.Equal(100f, Cash);
                Assert.True(Emp("Bob").PaidForToday);
                Assert.False(Emp("Cy").PaidForToday);

                _game.Do("click PayEmp_" + Emp("Cy").GUID);
                Assert.Contains("Not enough funds to pay Cy!", _game.Screen());
                // Cash Only leaves Main at 2800 even though it holds enough to pay Cy.
                Assert.Equal(2800f, MainAccount("emp_pay").Balance);
            }
            finally { Restore(); }
        }

        [Fact]
        public void AutoPayPaysUnpaidEmployeesAndSwitchesOffWhenAPaymentFails()
        {
            OpenWages("emp_auto");
            try
            {
                // Cash Only with 400 cash: Ann is paid, Bob's 300 fails and auto-pay turns itself off.
                _game.Do("click PaySourceBtn", "click PaySourceBtn", "click PaySourceBtn", "click AutoPayBtn", "wait 6");
                Assert.True(Emp("Ann").PaidForToday);
                Assert.False(Emp("Bob").PaidForToday);
                // 400 − 200 for Ann leaves 200, which is short of Bob's 300.
                Assert.Equal(200f, Cash);
                Assert.Contains("AutoPayAll=False", Settings("emp_auto"));

                // Bank First: the rest is paid from Main.
                _game.Do("click PaySourceBtn", "click AutoPayBtn", "wait 6");
                Assert.True(Emp("Bob").PaidForToday && Emp("Cy").PaidForToday);
                // Bob's 300 and Cy's 150 come out of Main: 3000 − 450 = 2550.
                Assert.Equal(2550f, MainAccount("emp_auto").Balance);
                Assert.Contains("AutoPayAll=True", Settings("emp_auto"));
                _game.Do("click AutoPayBtn"); // it would stay on for the next user
            }
            finally { Restore(); }
        }

        [Fact]
        public void UpgradeIsBoughtFromTheAccountAndApplied()
        {
            OpenWages("emp_upg");
            try
            {
                var ann = Emp("Ann");
                string guid = ann.GUID.ToString();
                _game.Do("click UpgEmp_" + guid, "click BuyUpgrade_speed");
                Assert.Contains("Upgraded Ann's Movement Speed to Brisk!", _game.Screen());
                // The first speed tier costs 2500, so Main drops from 3000 to 500. The multiplier
                // becomes 1.25 and is kept by GUID.
                Assert.Equal(500f, MainAccount("emp_upg").Balance);
                Assert.Equal(1.25f, ann.Movement.MoveSpeedMultiplier);
                Assert.Equal(1.25f, BankController.EmployeeSpeedMultipliers[guid]);
                Assert.Contains(TransactionStorage.LoadTransactions(DradeNor.Main.AccountsPath, "emp_upg", MainAccount("emp_upg").AccountNumber),
                    t => t.Type == "Employee Upgrade" && t.Amount == -2500f);
                // The saved upgrades file records tier 1 for speed.
                Assert.Contains("\"speed\": 1", File.ReadAllText(Path.Combine(_game.UserDir("emp_upg"), "employee_upgrades.json")));

                // The next tier costs 6000, more than Main holds.
                _game.Do("click BuyUpgrade_speed");
                Assert.Contains("Insufficient funds! Need $6,000", _game.Screen());
                Assert.Equal(500f, MainAccount("emp_upg").Balance);
                Assert.Equal(1.25f, ann.Movement.MoveSpeedMultiplier);

                // Renamed too, then a restart of the same game (the save loaded again, a new login):
                // the save kept Ann's GUID, so the name and the upgrade are still hers.
                _game.Do("type RenameInput Annie Park", "click RENAME", "click CloseUpgradeModal");
                // The modal is closed and the page hidden first, for the same reason as in
                // Restore. Login is used rather than Register because the user already exists.
                GameObject.Find("WageManagerPage").SetActive(false);
                _game.Load(Path.Combine(_game.Folder, "emp_upg.json"));
                _game.Login("emp_upg");
                var annie = Emp("Annie");
                Assert.Equal("Park", annie.LastName);
                Assert.Equal(1.25f, BankController.EmployeeSpeedMultipliers[annie.GUID.ToString()]);
            }
            finally { Restore(); }
        }

        [Fact]
        public void RenameRenamesTheEmployee()
        {
            OpenWages("emp_name");
            try
            {
                var cy = Emp("Cy");
                _game.Do("click UpgEmp_" + cy.GUID, "type RenameInput Cyrus Van Fox", "click RENAME");
                Assert.Contains("Renamed to Cyrus Van Fox!", _game.Screen());
                // The first word becomes the first name and the rest becomes the last name.
                Assert.Equal("Cyrus", cy.FirstName);
                Assert.Equal("Van Fox", cy.LastName);
                Assert.Contains("Cyrus Van Fox", File.ReadAllText(Path.Combine(_game.UserDir("emp_name"), "employee_names.json")));

                _game.Do("type RenameInput", "click RENAME");
                // An empty name is refused and leaves the name as it was.
                Assert.Contains("Please enter a name!", _game.Screen());
                Assert.Equal("Cyrus", cy.FirstName);
            }
            finally { Restore(); }
        }

        [Fact]
        public void EachAiSwitchIsSavedAndChangesWhatItsPatchDoes()
        {
            OpenWages("emp_ai");
            try
            {
                var ann = Emp("Ann");
                var bob = Emp("Bob");
                ann.PaidForToday = bob.PaidForToday = true;
                var time = NetworkSingleton<Il2CppScheduleOne.GameTime.TimeManager>.Instance;
                // At 5 AM it is the end of the day, so Ann cannot work, and Bob has no home.
                Assert.True(time.IsEndOfDay);
                Assert.False(ann.CanWork());
                Assert.Null(bob.GetHome());

                _game.Do("click BedBtn");
                Assert.Contains("BedDisabler=True", Settings("emp_ai"));
                // With BedDisabler on, Bob shares Ann's home and, like her, cannot work at the
                // day's end.
                Assert.Same(ann.GetHome(), bob.GetHome());
                Assert.False(bob.CanWork());

                _game.Do("click Work247Btn");
                Assert.Contains("Work247=True", Settings("emp_ai"));
                // Work247 makes the game clock report no end of day, so both can work.
                Assert.False(time.IsEndOfDay);
                Assert.True(ann.CanWork() && bob.CanWork());

                // Bob carries an item to a target 1.2 m away, beyond the game's 1 m; he has stopped.
                var move = bob.gameObject.AddComponent<MoveItemBehaviour>();
                move.Target = new GameObject("Shelf").transform;
                move.Target.position = bob.transform.position + new Vector3(1.2f, 0f, 0f);
                bob.Movement.Agent.SetDestination(move.Target.position);
                Assert.False(move.IsAtDestination());
                _game.Do("click SmartAiBtn");
                Assert.Contains("SmartPathfinding=True", Settings("emp_ai"));
                // Only with SmartPathfinding on does a target 1.2 m away count as arrived.
                Assert.True(move.IsAtDestination());

                // Ann tries to walk 30 m but does not move: stuck recovery resets her path.
                ann.Movement.Agent.SetDestination(ann.transform.position + new Vector3(30f, 0f, 0f));
                // Before the switch, Bob's capsule still collides.
                Assert.False(bob.Movement.CapsuleCollider.isTrigger);
                _game.Do("click CollisionsBtn", "click UnstuckBtn", "wait 6");
                Assert.Contains("FixCollisions=True", Settings("emp_ai"));
                Assert.Contains("StuckRecovery=True", Settings("emp_ai"));
                Assert.True(bob.Movement.CapsuleCollider.isTrigger);
                Assert.True(ann.Movement.Agent.hasPath);
                _game.Do("wait 30");
                // Recovery has not acted 6 s in, but it has cleared Ann's path by 36 s.
                Assert.False(ann.Movement.Agent.hasPath);
            }
            finally { Restore(); }
        }
    }
}

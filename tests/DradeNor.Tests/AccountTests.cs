/*
 * Drives the bank app through scripted steps passed to Game.Do, then checks the in-game cash,
 * account balances, saved files and screen text that result. The static Bank class holds the steps
 * the tests repeat: opening an account, reaching an account's ACTIONS tab, pressing a button by
 * its label under a named parent, and reading the bank contact's texts. Each test registers its
 * own user, so every file it writes lies in a folder of its own. Most tests end by logging out, so
 * the next test starts from the login screen.
 */
using System;
using System.IO;
using System.Linq;
using Il2CppScheduleOne.Money;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DradeNor.Tests
{
    /// <summary>Steps of the bank app that the account and loan tests share.</summary>
    static class Bank
    {
        /// <summary>
        /// Read straight from the game's money manager, so tests compare against the wallet itself
        /// rather than against screen text.
        /// </summary>
        public static float Cash => MoneyManager.Instance.cashBalance;

        /// <summary>Opens an account from the dashboard, paid in cash.</summary>
        public static void Open(Game game, string name, int deposit, bool savings = false)
        {
            game.Do("click OPEN ACCOUNT", "wait 0.5");
            if (savings) game.Do("click SAVINGS");
            game.Do("type FRIENDLY " + name, "type INITIAL " + deposit, "click CREATE", "wait 0.5");
        }

        /// <summary>Shows an account's details page on its ACTIONS tab.</summary>
        public static void Actions(Game game, string name) => game.Do("click ✕", "click " + name, "wait 0.5", "click ACTIONS");

        /// <summary>Clicks the active button labelled LABEL inside the active object named PARENT (for labels used twice).</summary>
        public static void Press(string parent, string label)
        {
            // GameObject.Find only sees active objects, so a hidden parent fails NotNull here
            // instead of a stale button being pressed.
            var root = GameObject.Find(parent);
            Assert.NotNull(root);
            // Only active buttons are searched, and First throws when no button's child Text
            // equals the label, which fails the test. onClick is invoked directly, so the button's
            // place on screen plays no part.
            root.GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<Text>()?.text == label).onClick.Invoke();
            Game.Frames(1);
        }

        /// <summary>The texts the bank contact has sent to the phone since COUNT.</summary>
        public static string Texts(int from = 0) => string.Join("\n", BankContact.BankConversation.messageHistory.Skip(from).Select(m => m.text));
        /// <summary>
        /// Take TextCount before an action and pass it to Texts afterwards to get only the messages
        /// sent since then, one per line.
        /// </summary>
        public static int TextCount => BankContact.BankConversation.messageHistory.Count;

        /// <summary>The available balance as the account details page shows it.</summary>
        public static string Balance(int amount) => $"<size=28><color=#21d463>${amount:N0}</color>";
    }

    [Collection("game")]
    public class AccountTests
    {
        readonly Game _game;
        public AccountTests(Game game) { _game = game; }

        [Fact]
        public void RegisteringLogsTheNewUserIntoTheDashboard()
        {
            _game.Register("acct_reg");
            Assert.Contains("Welcome back, acct_reg", _game.Screen());
            Assert.True(File.Exists(AccountPaths.AccountData(_game.UserDir("acct_reg"))));
            _game.Do("click LOGOUT", "wait 0.5");
        }

        [Fact]
        public void LoginRefusesAnEmptyUsernameAndAWrongPasswordThenLogsInAndOut()
        {
            _game.Register("acct_login");
            _game.LogOut();
            _game.Do("type USERNAME ", "type PASSWORD ", "click LoginSubmitBtn", "wait 0.5");
            Assert.Contains("Please enter username and password.", _game.Screen());
            _game.Login("acct_login", "wrong");
            Assert.Contains("Incorrect password.", _game.Screen());
            _game.Login("acct_login");
            Assert.Contains("Welcome back, acct_login", _game.Screen());
            _game.Do("click LOGOUT", "wait 0.5");
            Assert.Contains("[CREATE NEW ACCOUNT]", _game.Screen());
        }

        [Fact]
        public void OpeningAnAccountAndDepositingTakeCash()
        {
            _game.Register("acct_open");
            // Cash is sampled after registering, so the checks are relative: 300 at opening and 50
            // more by deposit give cash − 350 and a balance of 350.
            float cash = Bank.Cash;
            Bank.Open(_game, "Main", 300);
            Assert.Equal(cash - 300, Bank.Cash);
            Assert.Contains("[Main]", _game.Screen());
            Bank.Actions(_game, "Main");
            _game.Do("click DEPOSIT", "type AMOUNT 50", "click CONFIRM", "wait 0.5");
            Assert.Equal(cash - 350, Bank.Cash);
            Assert.Contains(Bank.Balance(350), _game.Screen());
            _game.LogOut();
        }

        [Fact]
        public void WithdrawingAboveThePinThresholdAsksForThePin()
        {
            _game.Register("acct_pin");
            Bank.Open(_game, "Main", 500);
            // Turns on the PIN with 1234 and a threshold of 200, then leaves settings and closes
            // the page before going back to Main.
            _game.Do("click BANK SETTINGS", "wait 0.5", "click SECURITY", "click <color=#e83b3b>S</color>", "wait 0.5",
                "click Enable Two", "type PIN 1234", "type e.g. 200", "click SAVE CHANGES", "click BACK", "click ✕");
            Bank.Actions(_game, "Main");
            float cash = Bank.Cash;
            _game.Do("click WITHDRAW", "type AMOUNT 200", "click CONFIRM", "wait 0.5");
            Assert.Equal(cash + 200, Bank.Cash); // at the threshold: no PIN
            _game.Do("click ACTIONS", "click WITHDRAW", "type AMOUNT 250", "click CONFIRM", "wait 0.5");
            Assert.Contains("VERIFY PIN", _game.Screen());
            _game.Do("type PIN 9999", "click VERIFY");
            Assert.Contains("Incorrect PIN.", _game.Screen());
            Assert.Equal(cash + 200, Bank.Cash);
            _game.Do("type PIN 1234", "click VERIFY", "wait 0.5");
            Assert.Equal(cash + 450, Bank.Cash);
            // Main held 500, so taking 200 and then 250 leaves 50 and puts 450 in cash.
            Assert.Contains(Bank.Balance(50), _game.Screen());
            _game.LogOut();
        }

        [Fact]
        public void TransferMovesMoneyAndClosingPaysTheRestOut()
        {
            _game.Register("acct_move");
            Bank.Open(_game, "Main", 400);
            Bank.Open(_game, "Second", 100, savings: true);
            Bank.Actions(_game, "Main");
            // The first TRANSFER opens the form and the second submits it. 150 out of Main's 400
            // leaves 250, and Second's 100 becomes 250.
            _game.Do("click TRANSFER", "wait 0.5", "type AMOUNT 150", "click TRANSFER", "wait 0.5");
            Assert.Contains(Bank.Balance(250), _game.Screen());
            float cash = Bank.Cash;
            _game.Do("click ✕", "click Second", "wait 0.5");
            Assert.Contains(Bank.Balance(250), _game.Screen());
            // Withdraw remaining pays Second's 250 into cash before the account closes, which the
            // next check measures.
            _game.Do("click ACTIONS", "click CLOSE ACCOUNT", "wait 0.5", "click Withdraw remaining", "click CLOSE ACCOUNT", "wait 0.5");
            Assert.Equal(cash + 250, Bank.Cash);
            Assert.DoesNotContain("[Second]", _game.Screen());
            Assert.Contains("[Main]", _game.Screen());

            // Under a decimal-comma locale "1,5" moves 1.50, not 15.
            Bank.Open(_game, "Third", 10);
            Bank.Actions(_game, "Main");
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // The culture is put back in finally, so no later test runs under de-DE even if Do
            // throws.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try { _game.Do("click TRANSFER", "wait 0.5", "type AMOUNT 1,5", "click TRANSFER", "wait 0.5"); }
            finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
            // Main held 250 after the first transfer, so moving 1.5 leaves 248.5, where reading
            // the input as 15 would leave 235.
            Assert.Equal(248.5f, BankController.ActiveInstance.GetAllAccounts().Single(a => a.FriendlyName == "Main").Balance);
            _game.LogOut();
        }

        [Fact]
        public void AHandEditedAccountsFileFreezesTheAccount()
        {
            _game.Register("acct_tamper");
            Bank.Open(_game, "Main", 100);
            _game.LogOut();
            string file = AccountPaths.BankAccounts(_game.UserDir("acct_tamper"));
            // Each BalanceEncrypted= line is swapped for a plain Balance=99999 line, and every
            // other line is kept as it was.
            File.WriteAllLines(file, File.ReadAllLines(file).Select(l => l.StartsWith("BalanceEncrypted=") ? "Balance=99999" : l));
            _game.Login("acct_tamper");
            // The first login after the edit must already have frozen the user. The second login
            // shows what a frozen user sees in place of the dashboard.
            Assert.True(BankSecurity.IsAccountFrozen(Main.AccountsPath, "acct_tamper"));
            _game.Login("acct_tamper");
            string screen = _game.Screen();
            Assert.Contains("ACCOUNT FROZEN", screen);
            Assert.DoesNotContain("Welcome back, acct_tamper", screen);
            _game.Do("click X", "wait 0.5");
            _game.LogOut();
        }

        [Fact]
        public void RememberMeAndAutoLoginSignInAtTheNextStart()
        {
            _game.Register("acct_auto");
            _game.LogOut();
            _game.Do("click AutoLoginCheck"); // switches Remember Me on with it
            _game.Login("acct_auto");
            _game.Do("click LOGOUT", "wait 0.5");

            // A second start on a folder holding this user and the login settings logs in by itself.
            string folder = Path.Combine(Path.GetTempPath(), "dradenor-autologin-" + Guid.NewGuid().ToString("N")[..8]);
            string data = Path.Combine(folder, "UserData", "DradeNor");
            foreach (var f in Directory.GetFiles(_game.UserDir("acct_auto"), "*", SearchOption.AllDirectories))
            {
                // Keeps each file's path relative to the user folder, so the copy mirrors its
                // layout under UserData/DradeNor/Accounts/acct_auto in the new folder.
                string to = Path.Combine(data, "Accounts", "acct_auto", Path.GetRelativePath(_game.UserDir("acct_auto"), f));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            // Copied while Remember Me is still on, because the click below clears the saved login
            // from the original file.
            File.Copy(Path.Combine(_game.Folder, "UserData", "DradeNor", "login_settings.txt"), Path.Combine(data, "login_settings.txt"));
            File.Copy(Path.Combine(Game.Repo, "example", "save.json"), Path.Combine(folder, "save.json"));
            _game.Do("click RememberMeCheck"); // off again: clears the saved login here
            Assert.DoesNotContain("acct_auto", File.ReadAllText(Path.Combine(_game.Folder, "UserData", "DradeNor", "login_settings.txt")));

            string output = StartupTests.Start(folder, Path.Combine(folder, "save.json"), "wait 2", "key F9", "wait 1", "screen");
            // Removal is best effort: an IOException is ignored so cleanup cannot fail the test,
            // and the output has already been captured.
            try { Directory.Delete(folder, true); } catch (IOException) { }
            Assert.Contains("Welcome back, acct_auto", output);
        }
    }
}

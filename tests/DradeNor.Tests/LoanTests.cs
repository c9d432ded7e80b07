/*
 * Exercises the bank app's loans page and account extras through the shared game: a loan within
 * the first-time limit, on-time and late payments, reminder and balance-summary texts, a savings
 * goal, history filters, the dated statement and overdraft from linked savings. Tests register a
 * user, open accounts through Bank, and read the saved files through BankStorage, AccountPaths and
 * TransactionStorage, so each checks what is stored as well as what is shown. Texts are checked by
 * noting Bank.TextCount before an action and reading only later ones with Bank.Texts. MoveDue
 * edits the loan file directly to make a payment near or overdue without waiting.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DradeNor.Tests
{
    /// <summary>Settings → Loans and the account extras: savings goal, history, statement, overdraft.</summary>
    [Collection("game")]
    public class LoanTests
    {
        readonly Game _game;
        public LoanTests(Game game) { _game = game; }

        /// <summary>
        /// The loans button is matched by its exact label including colour markup.
        /// </summary>
        void OpenLoans() => _game.Do("click BANK SETTINGS", "wait 0.5", "click PRODUCTS", "click <color=#ffc857>L</color>", "wait 0.5");

        /// <summary>
        /// Registers, opens Main with 100 and borrows 500, the first-time maximum, so Main then
        /// holds 600.
        /// </summary>
        void TakeLoan(string user)
        {
            _game.Register(user);
            Bank.Open(_game, "Main", 100);
            OpenLoans();
            _game.Do("click REQUEST NEW LOAN", "wait 0.5", "type LOAN 500", "click REQUEST", "wait 0.5");
        }

        /// <summary>
        /// Moves the next payment of the user's loan to SECONDS from now in the loan file, as time passing
        /// would, and waits for the 2-second file check to take the change before the page reloads it.
        /// </summary>
        void MoveDue(string user, int seconds)
        {
            string file = AccountPaths.Loans(_game.UserDir(user));
            // Both the due time, in round-trip ISO 8601, and the remaining seconds are replaced,
            // so the two fields agree.
            File.WriteAllText(file, Regex.Replace(Regex.Replace(File.ReadAllText(file),
                "NextPaymentDue=.*", "NextPaymentDue=" + DateTime.Now.AddSeconds(seconds).ToString("o")),
                "TimeRemainingSeconds=.*", "TimeRemainingSeconds=" + seconds));
            _game.Do("wait 2.1", "click RefreshLoansButton", "wait 1.1");
        }

        static void Flip(string container)
        {
            // Flips rather than sets, so calling it twice returns the toggle to where it started.
            var toggle = GameObject.Find(container).GetComponentInChildren<Toggle>();
            toggle.isOn = !toggle.isOn;
        }

        [Fact]
        public void ALoanWithinTheCreditLimitIsPaidOutAndItsFileReadsBack()
        {
            _game.Register("loan_take");   // right after registering: the notification settings are loaded
            Bank.Open(_game, "Main", 100);
            OpenLoans();
            // A non-number is rejected, then 600 is over the first-time limit, before 500 is
            // accepted.
            _game.Do("click REQUEST NEW LOAN", "wait 0.5", "type LOAN NaN", "click REQUEST");
            Assert.Contains("Enter a valid loan amount.", _game.Screen());
            _game.Do("type LOAN 600", "click REQUEST");
            Assert.Contains("First-time borrowers limited to $500. Build credit!", _game.Screen());
            int texts = Bank.TextCount;
            _game.Do("type LOAN 500", "click REQUEST", "wait 0.5");
            // The 5% rate gives 500 × 1.05 = 525 to repay, and Main shows 100 + 500 = 600.
            Assert.Contains("LOAN APPROVED! 💵</b>\nAmount: $500.00\nTerm: 6 months\nRate: 5.0%", Bank.Texts(texts));
            string screen = _game.Screen();
            Assert.Contains("Remaining: <color=#21d463>$525</color>", screen);
            Assert.Contains("$600", screen);

            _game.Do("click RefreshLoansButton", "wait 0.5"); // reads the loan file back
            screen = _game.Screen();
            Assert.Contains("Remaining: <color=#21d463>$525</color>", screen);
            Assert.Contains("Payments Left: 6/6", screen);
            // Taking a loan leaves the account unfrozen.
            Assert.False(BankSecurity.IsAccountFrozen(Main.AccountsPath, "loan_take"));
            _game.LogOut();
        }

        [Fact]
        public void AnOnTimePaymentRaisesTheScoreAndALateOneChargesTheFee()
        {
            TakeLoan("loan_pay");
            int texts = Bank.TextCount;
            // One payment is 525 / 6 = 87.50; paid on time it lifts the credit score to 15.
            _game.Do("click MAKE PAYMENT", "wait 0.5");
            string screen = _game.Screen();
            Assert.Contains("Payments Left: 5/6", screen);
            Assert.Contains("Credit Score: <color=#ffc857>15</color>", screen);
            string banking = AccountPaths.BankAccounts(_game.UserDir("loan_pay"));
            Assert.Equal(512.5f, BankStorage.Load(banking)[0].Balance); // 600 - 87.50

            // Due a minute ago makes the next payment overdue.
            MoveDue("loan_pay", -60);
            Assert.Contains("OVERDUE", _game.Screen());
            _game.Do("click MAKE PAYMENT", "wait 0.5");
            screen = _game.Screen();
            Assert.Contains("Payments Left: 4/6", screen);
            Assert.Equal(375f, BankStorage.Load(banking)[0].Balance); // 87.50 + 50 late fee
            // The late payment drops the score from 15 to 0 and texts both the payment and the
            // drop.
            Assert.Contains("Credit Score: <color=#ffc857>0</color>", screen);
            string sent = Bank.Texts(texts);
            Assert.Contains("LOAN PAYMENT MADE", sent);
            Assert.Contains("CREDIT SCORE DOWN", sent);
            _game.LogOut();
        }

        [Fact]
        public void LoanRemindersAndTheBalanceSummaryAreTexted()
        {
            TakeLoan("loan_remind");
            int texts = Bank.TextCount;
            // With the next payment ten minutes away, the reminder for $87.50 is expected within
            // the 31 s wait.
            MoveDue("loan_remind", 600);
            _game.Do("wait 31");
            Assert.Contains("UPCOMING: PAYMENT DUE</b>\nAmount: $87.50", Bank.Texts(texts));

            _game.Do("click BANK SETTINGS", "wait 0.5", "click GENERAL", "click <color=#FFD93D>!</color>", "wait 0.5");
            // Balance Summary is switched on and saved; after 601 s the summary reports the one
            // account's 600.
            Flip("Balance SummaryContainer");
            _game.Do("click SAVE PREFERENCES", "wait 601");
            Assert.Contains("BALANCE SUMMARY</b>\nBank: $600.00 (1 accounts)", Bank.Texts(texts));
            _game.Do("click <color=#FFD93D>!</color>", "wait 0.5");
            // Switched back off and saved so the user's preferences return to how they were.
            Flip("Balance SummaryContainer");
            _game.Do("click SAVE PREFERENCES");
            _game.LogOut();
        }

        [Fact]
        public void ASavingsGoalTextsItsProgressAndCanBeRemoved()
        {
            _game.Register("extra_goal");
            Bank.Open(_game, "Main", 100);
            int texts = Bank.TextCount;
            Bank.Actions(_game, "Main");
            // A 400 goal; deposits of 150 and 200 take Main from 100 to 250 (62.5%, past the 50%
            // milestone) and then to 450, past the goal.
            _game.Do("click SET GOAL", "wait 0.5", "type GOAL Car", "type AMOUNT 400", "click SAVE", "wait 0.5");
            _game.Do("click ACTIONS", "click DEPOSIT", "type AMOUNT 150", "click CONFIRM", "wait 0.5");
            _game.Do("click ACTIONS", "click DEPOSIT", "type AMOUNT 200", "click CONFIRM", "wait 0.5");
            string sent = Bank.Texts(texts);
            Assert.Contains("NEW GOAL SET</b>\nCar", sent);
            Assert.Contains("62.5%", sent);
            Assert.Contains("50% milestone reached!", sent);
            Assert.Contains("GOAL REACHED! 🎉</b>\nCar", sent);

            string file = AccountPaths.BankAccounts(_game.UserDir("extra_goal"));
            Assert.Contains("GoalName=Car", File.ReadAllText(file));
            _game.Do("click ACTIONS", "click SET GOAL", "wait 0.5", "click REMOVE", "wait 0.5");
            // Removing the goal drops its fields from the saved file, not just its name.
            Assert.DoesNotContain("HasSavingsGoal", File.ReadAllText(file));
            _game.LogOut();
        }

        [Fact]
        public void HistorySearchesAndFiltersInAndOutThenClears()
        {
            _game.Register("extra_hist");
            Bank.Open(_game, "Main", 100);
            Bank.Actions(_game, "Main");
            _game.Do("click DEPOSIT", "type AMOUNT 50", "click CONFIRM", "wait 0.5");
            _game.Do("click ACTIONS", "click WITHDRAW", "type AMOUNT 20", "click CONFIRM", "wait 0.5");
            // Searching "withdrawn" leaves only the withdrawal entry.
            _game.Do("click ACTIONS", "click HISTORY", "wait 0.5", "type Search withdrawn");
            string screen = _game.Screen();
            Assert.Contains("<b>Withdrawal</b>", screen);
            Assert.DoesNotContain("<b>Deposit</b>", screen);
            // Emptying the search and choosing IN shows only deposits; OUT then shows only
            // withdrawals.
            _game.Do("type Search ", "click IN");
            screen = _game.Screen();
            Assert.Contains("<b>Deposit</b>", screen);
            Assert.DoesNotContain("<b>Withdrawal</b>", screen);
            _game.Do("click OUT");
            screen = _game.Screen();
            Assert.Contains("<b>Withdrawal</b>", screen);
            Assert.DoesNotContain("<b>Deposit</b>", screen);
            _game.Do("click CLEAR HISTORY", "wait 0.5");
            Assert.Contains("No transactions yet.", _game.Screen());
            _game.LogOut();
        }

        [Fact]
        public void TheStatementShowsTheLast7_30And90Days()
        {
            _game.Register("extra_stmt");
            Bank.Open(_game, "Main", 100);
            // The first account's number names its transaction file.
            string account = BankStorage.Load(AccountPaths.BankAccounts(_game.UserDir("extra_stmt")))[0].AccountNumber;
            // Four deposits dated 3, 20, 60 and 200 days ago, each for its age in dollars, are
            // written straight into the transaction file in its record format.
            File.WriteAllText(TransactionStorage.GetTransactionPath(Main.AccountsPath, "extra_stmt", account),
                string.Concat(new[] { 3, 20, 60, 200 }.Select(days =>
                    $"---TRANSACTION---\nTransactionId={days}\nTimestamp={DateTime.Now.AddDays(-days):o}\nType=Deposit\nAmount={days}\nDescription=d{days}\n\n")));
            Bank.Actions(_game, "Main");
            _game.Do("click STATEMENT", "wait 0.5");
            Assert.Contains("Transactions shown: 4 (max 100, All Time)", _game.Screen());
            // 7D keeps only the 3-day deposit, 30D adds the 20, 90D adds the 60 while the 200
            // stays out, giving 3 + 20 + 60 = 83.
            _game.Do("click 7D");
            Assert.Contains("Transactions shown: 1 (max 100, Last 7 Days)", _game.Screen());
            _game.Do("click 30D");
            Assert.Contains("Transactions shown: 2 (max 100, Last 30 Days)", _game.Screen());
            _game.Do("click 90D");
            string screen = _game.Screen();
            Assert.Contains("Transactions shown: 3 (max 100, Last 90 Days)", screen);
            Assert.Contains("Total Deposits:    <color=#21d463>+$83</color>  (3)", screen);
            _game.LogOut();
        }

        [Fact]
        public void OverdraftProtectionCoversAShortfallFromLinkedSavingsWithItsFee()
        {
            _game.Register("extra_over");
            Bank.Open(_game, "Main", 100);
            Bank.Open(_game, "Rainy", 300, savings: true);
            Bank.Actions(_game, "Main");
            // Overdraft is switched on in Main's transfer settings.
            Bank.Press("ButtonRow_TransferSettings", "SETTINGS");
            _game.Do("click Enable Overdraft", "click SAVE", "wait 0.5");
            float cash = Bank.Cash;
            // 400 would need Main's 100, 300 from Rainy and the 100 fee, more than the 400 both
            // hold.
            _game.Do("click ACTIONS", "click WITHDRAW", "type AMOUNT 400", "click CONFIRM", "wait 0.5");
            Assert.Contains("Insufficient funds in account and linked savings.", _game.Screen());
            // 150 takes Main's 100 and then the 50 short plus the 100 fee from Rainy, leaving 300
            // − 150 = 150.
            _game.Do("type AMOUNT 150", "click CONFIRM", "wait 0.5");
            Assert.Equal(cash + 150, Bank.Cash);
            var accounts = BankStorage.Load(AccountPaths.BankAccounts(_game.UserDir("extra_over")));
            Assert.Equal(0f, accounts.Single(a => a.FriendlyName == "Main").Balance);
            Assert.Equal(150f, accounts.Single(a => a.FriendlyName == "Rainy").Balance); // 50 short + 100 fee
            _game.LogOut();
        }
    }
}

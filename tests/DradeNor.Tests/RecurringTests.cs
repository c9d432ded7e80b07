/*
 * Checks recurring transfers between two sub-accounts: adding, listing, switching and removing a
 * schedule through the UI, and the background runner that pays due schedules. Both tests start
 * from OpenAccounts, so balances count from Main at 300 and Savings at 50. Each test logs out in
 * finally, even when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace DradeNor.Tests
{
    [Collection("game")]
    public class RecurringTests
    {
        readonly Game _game;
        public RecurringTests(Game game) { _game = game; }

        // Registers the user with the accounts Main (300) and Savings (50), both paid from cash.
        void OpenAccounts(string user)
        {
            _game.Register(user);
            _game.Do("click OPEN ACCOUNT", "type Bills Main", "type 1000 300", "click CREATE", "wait 1",
                "click OPEN ACCOUNT", "type Bills Savings", "type 1000 50", "click CREATE", "wait 1");
        }

        /// <summary>
        /// Both helpers read the saved files rather than the screen, so each check sees what was
        /// persisted.
        /// </summary>
        static List<BankSubAccount> Accounts(string user) => BankStorage.Load(BankStorage.GetUserBankPath(Main.AccountsPath, user));

        static List<RecurringTransferSchedule> Schedules(string user) => RecurringTransferStorage.Load(Main.AccountsPath, user);

        [Fact]
        public void ScheduleIsAddedListedSwitchedOffAndOnAndRemoved()
        {
            OpenAccounts("rec_ui");
            try
            {
                _game.Do("click Main", "click ACTIONS", "click RECURRING", "click ADD SCHEDULE");
                // Adding with no amount shows the validation message and saves nothing.
                Assert.Contains("Enter a valid amount.", _game.Screen());
                Assert.Empty(Schedules("rec_ui"));

                // Two clicks on the unit's left arrow pick minutes, as the EveryUnit check below
                // confirms; the schedule runs from Main, the account that was opened, to Savings.
                _game.Do("type AMOUNT 100", "type EVERY 2", "click RecurringUnitLeft", "click RecurringUnitLeft", "type LABEL Rent", "click ADD SCHEDULE");
                string screen = _game.Screen();
                Assert.Contains("Rent", screen);
                Assert.Contains("$ 100.00  |  every 2 min", screen);
                var s = Assert.Single(Schedules("rec_ui"));
                var accounts = Accounts("rec_ui");
                Assert.Equal(accounts.Find(a => a.FriendlyName == "Main").AccountNumber, s.FromAccountNumber);
                Assert.Equal(accounts.Find(a => a.FriendlyName == "Savings").AccountNumber, s.ToAccountNumber);
                Assert.Equal(RecurrenceUnit.Minutes, s.EveryUnit);
                // The first run is due two minutes after creation; the 1.5 minute lower bound
                // allows for the time spent since.
                Assert.InRange(DateTime.Parse(s.NextRunUtc).ToUniversalTime() - DateTime.UtcNow, TimeSpan.FromMinutes(1.5), TimeSpan.FromMinutes(2));

                // The button shows the current state: clicking ON switches the schedule off and
                // shows [OFF], and clicking OFF switches it back on.
                _game.Do("click ON");
                Assert.Contains("[OFF]", _game.Screen());
                Assert.False(Schedules("rec_ui")[0].Enabled);
                _game.Do("click OFF");
                Assert.True(Schedules("rec_ui")[0].Enabled);

                _game.Do("click REMOVE");
                Assert.Contains("No recurring transfers yet.", _game.Screen());
                Assert.Empty(Schedules("rec_ui"));
            }
            finally { _game.LogOut(); }
        }

        [Fact]
        public void RunnerMovesDueSchedulesAndSkipsThoseItCannotPay()
        {
            OpenAccounts("rec_run");
            try
            {
                var accounts = Accounts("rec_run");
                string main = accounts.Find(a => a.FriendlyName == "Main").AccountNumber;
                string savings = accounts.Find(a => a.FriendlyName == "Savings").AccountNumber;
                // One minute in the past, in round-trip o format, makes every schedule due at
                // once; the same string is compared again at the end.
                string past = DateTime.UtcNow.AddMinutes(-1).ToString("o");
                RecurringTransferSchedule Due(string id, string from, string to, float amount, bool enabled = true) => new RecurringTransferSchedule
                { ScheduleId = id, Label = id, FromAccountNumber = from, ToAccountNumber = to, Amount = amount, EveryValue = 5, EveryUnit = RecurrenceUnit.Minutes, NextRunUtc = past, Enabled = enabled };
                // Schedules are saved straight to storage, bypassing the UI, for the runner to
                // pick up.
                RecurringTransferStorage.Save(Main.AccountsPath, "rec_run", new List<RecurringTransferSchedule>
                {
                    Due("rent", main, savings, 100f),
                    Due("toobig", savings, main, 1000f),
                    Due("off", main, savings, 7f, false),
                });
                // Six seconds of game time let the runner pass over the due schedules.
                _game.Do("wait 6");

                accounts = Accounts("rec_run");
                // Only rent moves money: Main 300 - 100 = 200 and Savings 50 + 100 = 150. Toobig
                // asks 1000 of Savings, which cannot pay it, and off moves nothing.
                Assert.Equal(200f, accounts.Find(a => a.AccountNumber == main).Balance);
                Assert.Equal(150f, accounts.Find(a => a.AccountNumber == savings).Balance);
                var outgoing = TransactionStorage.LoadTransactions(Main.AccountsPath, "rec_run", main).Where(t => t.Type == "Recurring Transfer").ToList();
                var incoming = TransactionStorage.LoadTransactions(Main.AccountsPath, "rec_run", savings).Where(t => t.Type == "Recurring Transfer").ToList();
                // Assert.Single requires exactly one recurring entry on each side, with its
                // balance after and, on the debit, the other account's number.
                Assert.True(Assert.Single(outgoing).Amount == -100f && outgoing[0].BalanceAfter == 200f && outgoing[0].RelatedAccountNumber == savings);
                Assert.True(Assert.Single(incoming).Amount == 100f && incoming[0].BalanceAfter == 150f);

                var after = Schedules("rec_run").ToDictionary(s => s.ScheduleId);
                Assert.NotEqual("", after["rent"].LastRunUtc);
                // The paid schedule's next run is one interval, 5 minutes, after the run; the
                // window allows for the seconds that have passed since.
                Assert.InRange(DateTime.Parse(after["rent"].NextRunUtc).ToUniversalTime(), DateTime.UtcNow.AddMinutes(3.5), DateTime.UtcNow.AddMinutes(5));
                // The skipped one waits for its next run; the switched-off one is left as it was.
                Assert.Equal("", after["toobig"].LastRunUtc);
                Assert.True(DateTime.Parse(after["toobig"].NextRunUtc).ToUniversalTime() > DateTime.UtcNow);
                // The skip is logged with Insufficient funds as the reason, among the recent logs.
                Assert.Contains(DabLogger.GetRecentLogs(200), l => l.Message == "Recurring transfer skipped" && l.Details.Contains("Insufficient funds"));
                // The disabled schedule keeps the exact string written at save time.
                Assert.Equal(past, after["off"].NextRunUtc);
            }
            finally { _game.LogOut(); }
        }
    }
}

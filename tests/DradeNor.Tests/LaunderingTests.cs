/*
 * Checks the bank app's laundering features end to end: cash deposited under enforced laundering
 * stays unlaundered, an operation pays into a chosen account over game time, a capacity upgrade is
 * bought, and the dealer settings pages survive a restart. Each test opens its own Start session
 * on the shared game and disposes it with using. CleanAndDirty and Laundering are shared click
 * scripts. Assertions match the rich-text markup the screen returns, so colour and size tags are
 * part of what is checked.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace DradeNor.Tests
{
    /// <summary>
    /// Shares the one running game with the other "game" collection tests, which xUnit runs one at
    /// a time.
    /// </summary>
    [Collection("game")]
    public class LaunderingTests
    {
        readonly Game _game;
        public LaunderingTests(Game game) { _game = game; }

        // A clean account Clean ($500), laundering enforced, then Dirty with $1,000 of cash (unlaundered).
        static void CleanAndDirty(Start s, string user)
        {
            s.Register(user);
            // Clean is opened before enforcement is switched on, so its $500 is not held back as
            // unlaundered.
            s.Do("click OPEN ACCOUNT", "type Bills Clean", "type 1000 500", "click CREATE", "wait 1");
            // Turning enforcement on asks a question, answered here with "No, Keep Cash"; ✕ then
            // closes settings.
            s.Do("click BANK SETTINGS", "click MOD SECURITY", "click Enforce Laundering", "wait 0.5", "click No, Keep Cash", "click ✕");
            s.Do("click OPEN ACCOUNT", "type Bills Dirty", "type 1000 1000", "click CREATE", "wait 1");
        }

        /// <summary>
        /// Opens the laundering modal from settings and returns the screen text for the caller to
        /// inspect.
        /// </summary>
        static string Laundering(Start s) => s.Do("click BANK SETTINGS", "click MOD SECURITY", "click Money Laundering", "wait 0.5", "screen");

        [Fact]
        public void CashDepositedWhileLaunderingIsEnforcedStaysUnlaundered()
        {
            using var s = new Start(_game, "launder");
            CleanAndDirty(s, "laund_dep");
            var dirty = s.Do("click Dirty", "wait 0.5", "screen");
            // The dirty account holds its $1,000 as unlaundered while its available balance is
            // zero.
            Assert.Contains("Unlaundered Funds</color>\n<size=22><color=#FFB347><b>$1,000.00", dirty);
            Assert.Contains("Available Balance</color>\n<size=28><color=#21d463>$0<", dirty);
            var clean = s.Do("click ✕", "click Clean", "wait 0.5", "screen");
            Assert.Contains("Available Balance</color>\n<size=28><color=#21d463>$500<", clean);
            Assert.DoesNotContain("Unlaundered Funds", clean);
        }

        [Fact]
        public void AnOperationStartedFromTheModalCompletesIntoTheChosenAccount()
        {
            using var s = new Start(_game, "launder-op");
            CleanAndDirty(s, "laund_op");
            var modal = Laundering(s);
            // The last four digits of Clean's number are captured to check that the operation pays
            // into that account.
            string clean = Regex.Match(modal, @"Clean \(\*\*\*\*(\d{4})\)").Groups[1].Value;
            Assert.Contains("Dirty (****", modal);
            Assert.NotEmpty(clean);

            var started = s.Do("click LAUNDER", "wait 1", "screen");
            // The operation starts at 0% with 24h left, and the modal then reports no unlaundered
            // funds left.
            Assert.Contains("$1,000 — 0% (24h 0m) <color=#FFB347>[BANK]</color> <color=#777>→ ****" + clean, started);
            Assert.Contains("No unlaundered funds in your accounts", started);

            // Half way through the game's day the money is still in transit; after 24 game hours it is in Clean.
            Assert.Contains("$1,000 — 50% (12h 0m)", s.Do("wait 720", "screen"));
            // Each wait second is one game minute (720 s gave 12h), so 720 + 721 = 1,441 s passes
            // just over 24 game hours.
            var done = s.Do("wait 721", "screen");
            Assert.Contains("Operations: <color=#4FC3F7><b>0</b></color>", done);
            // With no operations left, Clean holds 500 + 1,000 = 1,500.
            var account = s.Do("click ✕", "click Clean", "wait 0.5", "screen");
            Assert.Contains("Available Balance</color>\n<size=28><color=#21d463>$1,500<", account);
        }

        [Fact]
        public void ACapacityUpgradeIsPaidFromAnAccountAndKept()
        {
            // Starts with 20,000 in cash, enough for the 12,000 that Savings is opened with.
            using var s = new Start(_game, "launder-upg", cash: 20000);
            s.Register("laund_upg");
            s.Do("click OPEN ACCOUNT", "type Bills Savings", "type 1000 12000", "click CREATE", "wait 1");
            Laundering(s);
            var popup = s.Do("click UPGRADE", "wait 0.5", "screen");
            Assert.Contains("Savings (****", popup);
            Assert.Contains("$12,000", popup);

            // The first tier is paid from Savings; the " - $2,000" line shows the charge.
            var bought = s.Do("click UPGRADE CAPACITY", "wait 0.5", "screen");
            Assert.Contains("CAPACITY: <color=#FFB347>Expanded</color> (1.5x)", bought);
            Assert.Contains("Savings (****", bought);
            Assert.Contains(" - $2,000", bought);

            // The next tier costs $25,000: more than Savings holds, so nothing changes.
            var refused = s.Do("click UPGRADE CAPACITY", "wait 0.5", "screen");
            Assert.Contains("CAPACITY: <color=#FFB347>Expanded</color> (1.5x)", refused);
            Assert.Contains(" - $2,000", refused);

            // The tier is saved with the user and raises the business's capacity after a new login.
            s.Login("laund_upg");
            var modal = Laundering(s);
            Assert.Contains("Cap 1.5x", modal);
            Assert.Contains("$0 / $3,000", modal);
        }

        [Fact]
        public void DealerSettingsPagesSaveAndReload()
        {
            // The first session sets every page and is disposed at the end of this block, before a
            // second Start opens the same folder.
            using (var first = new Start(_game, "dealer-settings"))
            {
                first.Register("laund_dset");
                first.Do("click OPEN ACCOUNT", "type Bills Payroll", "type 1000 300", "click CREATE", "wait 1");
                // Each dealer page is changed and closed with X; ✕ then closes settings.
                first.Do("click BANK SETTINGS", "click MOD SECURITY",
                    "click Dealer Settings", "click Auto-collect dealer", "click ►", "type Collect 120", "click X",
                    "click Dealer Tracker", "click Show cash", "type Font 18", "click Theme", "click X",
                    "click Enhanced Dealers", "click Auto-collect Benji", "click X", "click ✕");
            }

            using var s = new Start(_game, "dealer-settings");   // a restart of the same game folder
            s.Login("laund_dset");
            s.Do("click BANK SETTINGS", "click MOD SECURITY");
            var dealer = s.Do("click Dealer Settings", "screen");
            // Values from the first session read back: ticked boxes as [x], number fields in angle
            // brackets, and the chosen payroll account.
            Assert.Contains("[x] Auto-collect dealer cash", dealer);
            Assert.Matches(@"Payroll \(\*\*\*\*\d{4}\)", dealer);
            Assert.Contains("<120>", dealer);
            var tracker = s.Do("click X", "click Dealer Tracker", "screen");
            // Show cash was clicked off, while Show products, never clicked, stays on.
            Assert.Contains("[ ] Show cash", tracker);
            Assert.Contains("[x] Show products", tracker);
            Assert.Contains("<18>", tracker);
            Assert.Contains("[Theme: Light]", tracker);
            var enhanced = s.Do("click X", "click Enhanced Dealers", "screen");
            // Only the auto-collect box that was clicked is ticked; the one beside it stays off.
            Assert.Contains("[x] Auto-collect Benji", enhanced);
            Assert.Contains("[ ] Auto-collect Brad", enhanced);
        }
    }
}

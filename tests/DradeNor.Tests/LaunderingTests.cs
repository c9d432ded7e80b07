using Xunit;

namespace DradeNor.Tests
{
    [Collection("game")]
    public class LaunderingTests
    {
        readonly Game _game;
        public LaunderingTests(Game game) { _game = game; }

        [Fact]
        public void CashDepositedWhileLaunderingIsEnforcedStaysUnlaundered()
        {
            using var s = new Start(_game, "launder");
            s.Register("laund_dep");
            s.Do("click OPEN ACCOUNT", "type Bills Clean", "type 1000 500", "click CREATE", "wait 1");
            s.Do("click BANK SETTINGS", "click MOD SECURITY", "click Enforce Laundering", "wait 0.5", "click No, Keep Cash", "click ✕");
            s.Do("click OPEN ACCOUNT", "type Bills Dirty", "type 1000 1000", "click CREATE", "wait 1");
            var dirty = s.Do("click Dirty", "wait 0.5", "screen");
            Assert.Contains("Unlaundered Funds</color>\n<size=22><color=#FFB347><b>$1,000.00", dirty);
            Assert.Contains("Available Balance</color>\n<size=28><color=#21d463>$0<", dirty);
            var clean = s.Do("click ✕", "click Clean", "wait 0.5", "screen");
            Assert.Contains("Available Balance</color>\n<size=28><color=#21d463>$500<", clean);
            Assert.DoesNotContain("Unlaundered Funds", clean);
        }
    }
}

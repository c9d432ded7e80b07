using System.IO;
using Xunit;

namespace DradeNor.Tests
{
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
    }
}

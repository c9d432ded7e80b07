// The Games hub: the hub and its tabs, each of the 14 games played from the start with
// keys and clicks, the stake and payout rules of Game Funds, and the withdrawal limit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace DradeNor.Tests
{
    /// <summary>
    /// Every class in the "game" collection gets the one shared Game fixture, and xUnit runs the
    /// tests of a collection one at a time, so no two tests drive the shared engine, screen and
    /// console at once.
    /// </summary>
    [Collection("game")]
    public class GamesTests
    {
        readonly Game _game;
        public GamesTests(Game game) { _game = game; }

        /// <summary>
        /// The games keep their state in static fields, read with a null target in the Type
        /// overloads below, and the bank keeps private instance fields, so these flags cover both
        /// kinds.
        /// </summary>
        const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance;
        static BankController Bank => BankController.ActiveInstance;
        /// <summary>
        /// If a field of that name does not exist, GetField returns null and the call throws
        /// NullReferenceException, so a renamed field makes the test fail here, not at a later
        /// assertion.
        /// </summary>
        static object Get(object o, string name) => o.GetType().GetField(name, Any).GetValue(o);
        static object Get(Type t, string name) => t.GetField(name, Any).GetValue(null);
        static void Set(Type t, string name, object v) => t.GetField(name, Any).SetValue(null, v);
        /// <summary>
        /// Gives null when no sub-account is named "Game Funds", which OpenHub asserts against
        /// before anything else uses it.
        /// </summary>
        static BankSubAccount GameFunds => ((List<BankSubAccount>)Get(Bank, "_subAccounts")).Find(a => a.FriendlyName == "Game Funds");
        /// <summary>
        /// Winnings not yet cashed out, as whole dollars; CASH OUT moves them into the Game Funds
        /// balance and leaves this at 0.
        /// </summary>
        static int Pending => (int)Get(Bank, "_gameFundsBalance");
        /// <summary>
        /// Parses the first capture group of the first match; with no match the group's Value is
        /// empty and int.Parse throws, so a missing line on screen fails the test.
        /// </summary>
        static int Number(string screen, string pattern) => int.Parse(Regex.Match(screen, pattern).Groups[1].Value);

        /// <summary>Registers the user, opens the Games hub from Settings, and puts money into Game Funds.</summary>
        void OpenHub(string user, float funds = 0f)
        {
            _game.Register(user);
            // The hub's screen print is the assertion's message, so a failure shows where the
            // clicks ended up.
            string hub = _game.Do("click BANK SETTINGS", "wait 0.3", "click GENERAL", "click Games", "wait 0.3", "screen");
            Assert.True(GameFunds != null, hub);
            // Set directly, not through the app, so each test starts from exactly the funds it
            // names; the default 0 is enough for the free games.
            GameFunds.Balance = funds;
        }

        /// <summary>
        /// The half-second wait lets the game's page appear before the screen is printed.
        /// </summary>
        string Open(string tab, string game) => _game.Do("click " + tab, "click " + game, "wait 0.5", "screen");

        /// <summary>
        /// Reads a file the game saved under this user's folder and throws if it was never written.
        /// </summary>
        string File(string user, string name) => System.IO.File.ReadAllText(Path.Combine(_game.UserDir(user), "Games", name));

        /// <summary>Runs frames until the condition holds (at most the given seconds).</summary>
        static void Until(Func<bool> done, float seconds = 30f)
        {
            // Each frame is 1/60 s, so 30 seconds allows at most 1800 frames; the condition is
            // checked before each frame, and when time runs out nothing fails here, so the
            // caller's assertions must catch it.
            for (int i = 0; i < seconds * 60 && !done(); i++) Game.Frames(1);
        }

        /// <summary>Leaves the game by its X, which comes back to the hub, and logs out.</summary>
        void Close(string hubShows)
        {
            Assert.Contains(hubShows, _game.Do("click X", "wait 0.3", "screen"));
            _game.LogOut();
        }

        // ---------- the hub ----------

        [Fact]
        public void HubOpensFromSettingsAndEachTabListsItsGames()
        {
            OpenHub("games_hub");
            // Each tab's screen is taken right after its click, so each string holds only that
            // tab's list.
            string play = _game.Do("click PLAY", "screen"), daily = _game.Do("click DAILY", "screen"), gambling = _game.Do("click GAMBLING", "screen");
            Assert.Contains("settings/games", play);
            foreach (var g in new[] { "Snake", "Minesweeper", "Stacker", "Block Drop", "Memory Match", "Reaction Time", "Brick Breaker", "Flappy Bird" })
                Assert.Contains($"[{g}]", play);
            Assert.Contains("[Wheel of Fortune]", daily);
            // The Daily tab shows the text, but not in the brackets the screen print gives the
            // games, which 856 checks.
            Assert.Contains("Coming Soon", daily);
            Assert.DoesNotContain("[Coming Soon]", daily);
            foreach (var g in new[] { "Plinko", "Crash", "Coin Flip", "Dice Roll", "Higher or Lower" })
                Assert.Contains($"[{g}]", gambling);
            Assert.DoesNotContain("[Snake]", gambling);
            // A game's exit comes back to the hub, on the tab last chosen.
            Assert.Contains("[Plinko]", _game.Do("click Plinko", "wait 0.3", "click X", "wait 0.3", "screen"));
            _game.LogOut();
        }

        // ---------- gambling: the stake comes from Game Funds, a win goes to pending ----------

        /// <summary>
        /// With less than the stake the game shows its refusal and takes nothing; with funds, the
        /// play takes the stake and the win (read from the game's own result) goes to pending.
        /// </summary>
        void Gamble(string user, string game, string pick, string[] play, Func<string, int> payout, int stake = 25, int seed = 7)
        {
            // One dollar short of the stake, so the first play must be refused.
            OpenHub(user, stake - 1);
            // pick is the choice made before playing (a side, HIGHER, OVER); for Plinko and Crash
            // it is "wait 0", which does nothing.
            string refused = Open("GAMBLING", game) + _game.Do(pick, "screen");
            Assert.Contains("INSUFFICIENT FUNDS", refused);
            // The refusal is dismissed and a second passes, so a stake taken late would still show
            // in the balance checks below.
            _game.Do("click INSUFFICIENT FUNDS", "wait 1");
            Assert.Equal(stake - 1, GameFunds.Balance);
            Assert.Equal(0, Pending);

            _game.Do("click X", "wait 0.3");
            GameFunds.Balance = 500;
            // Seeds Unity's random sequence before the game opens, so the seed each test passes
            // gives the same run every time.
            UnityEngine.Random.InitState(seed);
            Open("GAMBLING", game);
            // Do returns everything printed by all the commands, so any "screen" inside play (the
            // coin flip's after its 4-second wait) is part of the text payout reads.
            string result = _game.Do(play.Prepend(pick).Append("screen").ToArray());
            // Exactly one stake is taken from 500; in the dice test this also shows that the
            // refused roll took nothing.
            Assert.Equal(500 - stake, GameFunds.Balance);
            Assert.Equal(payout(result), Pending);
            // The hub comes back on the Gambling tab, the last one chosen, so Plinko is listed.
            Close("[Plinko]");
        }

        [Fact]
        public void PlinkoTakesTheBetAndPaysTheSlotMultiple() =>
            // The game is closed while the ball falls: it lands once the game is open again.
            Gamble("games_plinko", "Plinko", "wait 0", new[] { "click DROP BALL", "wait 0.5", "click X", "wait 0.3", "click Plinko", "wait 8" }, s =>
            {
                // Group 1 is the landing slot's multiplier and group 2 the dollars paid, e.g.
                // "1.5x = $15".
                var m = Regex.Match(s, @"([\d.]+)x = \$(\d+)");
                Assert.True(m.Success, s);
                // With a stake of 10, the payout is the multiplier times 10 rounded: 1.5 gives 15.
                // The invariant culture makes "1.5" parse the same whatever the machine's culture.
                Assert.Equal(Mathf.RoundToInt(10 * float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)), int.Parse(m.Groups[2].Value));
                return int.Parse(m.Groups[2].Value);
            }, stake: 10);

        [Fact]
        public void CrashCashOutPaysTheBetTimesTheMultiplier() =>
            Gamble("games_crash", "Crash", "wait 0", new[] { "click LAUNCH", "wait 0.5", "click CASH OUT", "wait 0.1" }, s =>
            {
                Assert.Contains("CASHED OUT!", s);
                int won = Number(s, @"WON!\s*\$(\d+)");
                // Cashing out after half a second must pay at least the stake of 25.
                Assert.True(won >= 25);
                return won;
            });

        [Fact]
        public void CoinFlipWinPaysOneAndAHalfTimesOnCashOut()
        {
            // A win pays 1.5 times the stake of 25, i.e. 37.5, which the game pays as 37; a loss
            // pays nothing.
            Gamble("games_coin", "Coin Flip", "click TAILS", new[] { "click FLIP", "wait 4", "screen", "click OUT!", "wait 0.2" }, s => s.Contains("YOU WIN!") ? 37 : 0, seed: 345678);
            // Closed mid-flip: the flip settles and a win is cashed out, as the reopened history shows.
            Gamble("games_coin_x", "Coin Flip", "click TAILS", new[] { "click FLIP", "wait 0.5", "click X", "wait 0.3", "click Coin Flip", "wait 0.5" }, Settled, seed: 345678);
        }

        /// <summary>
        /// Reads the reopened game's history, where a settled flip shows as +$37 for a win or -$25
        /// for a loss. One of them must be there, or the flip did not settle while the game was
        /// closed.
        /// </summary>
        static int Settled(string screen)
        {
            Assert.True(screen.Contains("+$37") || screen.Contains("-$25"), screen);
            return screen.Contains("+$37") ? 37 : 0;
        }

        [Fact]
        public void DiceRollOverSevenPaysDouble() =>
            // Over 12 cannot be rolled, so that roll is refused and only the roll over 7 takes the stake.
            Gamble("games_dice", "Dice Roll", "click OVER", new[] { "click TARGET > >", "click TARGET > >", "click TARGET > >", "click TARGET > >", "click TARGET > >",
                "click ROLL", "wait 4", "click TARGET > <", "click TARGET > <", "click TARGET > <", "click TARGET > <", "click TARGET > <", "click ROLL", "wait 4" },
                s => { Assert.Contains("OVER 7", s); return s.Contains("YOU WIN!") ? 50 : 0; }, seed: 89012);

        [Fact]
        public void HigherOrLowerWinPaysOneAndAHalfTimesOnCashOut()
        {
            // As for the coin flip, a correct guess pays 37 on cash-out, and the second run closes
            // the game mid-reveal.
            Gamble("games_hilo", "Higher or Lower", "click HIGHER", new[] { "click REVEAL", "wait 4", "screen", "click OUT!", "wait 0.2" }, s => s.Contains("CORRECT!") ? 37 : 0, seed: 123);
            Gamble("games_hilo_x", "Higher or Lower", "click HIGHER", new[] { "click REVEAL", "wait 0.5", "click X", "wait 0.3", "click Higher or Lower", "wait 0.5" }, Settled, seed: 123);
        }

        // ---------- daily ----------

        [Fact]
        public void WheelPaysThePrizeUnderThePointerOncePerDay()
        {
            OpenHub("games_wheel");
            Open("DAILY", "Wheel of Fortune");
            string spun = _game.Do("click SPIN", "wait 9", "screen");
            var wheel = (GameObject)Get(typeof(WheelOfFortuneGame), "_wheelImage");
            // Brings the angle into 0 to 360 whatever its sign or size: 370 gives 10, and -10
            // gives 350.
            float z = (wheel.transform.localRotation.eulerAngles.z % 360f + 360f) % 360f;
            // Sixteen segments of 22.5 degrees each: z = 100 lies in segment 4, so PRIZE_VALUES[4]
            // is the prize expected.
            int prize = ((int[])Get(typeof(WheelOfFortuneGame), "PRIZE_VALUES"))[(int)(z / 22.5f)];
            Assert.Equal(prize, Pending);
            Assert.Contains($"${prize}!", spun);
            // The saved spin time is what refuses a second spin that day for this user.
            Assert.NotEmpty(File("games_wheel", "wheel_data.txt"));

            // The spin time is saved, so the next spin that day is refused and pays nothing.
            string again = _game.Do("click X", "wait 0.3", "click Wheel of Fortune", "wait 0.3", "click SPIN", "wait 9", "screen");
            // Either the game shows its refusal text or the spin button is printed as not
            // interactable; both mean no second spin.
            Assert.True(again.Contains("Come back later!") || again.Contains("not interactable"), again);
            Assert.Equal(prize, Pending);
            _game.Do("click X", "wait 0.3");
            _game.LogOut();

            // Another user, with no spin saved, spins the same day.
            OpenHub("games_wheel2");
            // The bracketed SPIN! button shows that the saved spin time belongs to the first user
            // only.
            Assert.Contains("[SPIN!]", Open("DAILY", "Wheel of Fortune"));
            _game.Do("click X", "wait 0.3");
            _game.LogOut();
        }

        // ---------- free games: the score is paid as pending winnings and the best is saved ----------

        /// <summary>Plays a free game from its hub button and checks the payout and the saved best.</summary>
        void Free(string user, string game, Action play, string earnedPattern, string scoreFile, string savedPattern = "{0}")
        {
            // Free games take no stake, so Game Funds stays at 0.
            OpenHub(user);
            Open("PLAY", game);
            play();
            string over = _game.Screen();
            int earned = Number(over, earnedPattern);
            Assert.True(earned > 0, over);
            Assert.Equal(earned, Pending);
            // savedPattern is formatted with the amount earned: the default "{0}" expects that
            // number in the file, and a pattern with no placeholder, such as Snake's, only checks
            // for the key.
            Assert.Contains(string.Format(savedPattern, earned), File(user, scoreFile));
            // Free games are on the Play tab, so the hub comes back listing Snake.
            Close("[Snake]");
        }

        [Fact]
        public void SnakePaysWhatTheRunEarned() => Free("games_snake", "Snake", () =>
        {
            _game.Do("click START RUN", "wait 4");
            // Index 0 of the snake list is taken as its head; the food goes two cells from it
            // along x, so the next 12 seconds of the run can score before it ends.
            var head = ((List<Vector2Int>)Get(typeof(SnakeGame), "_snake"))[0];
            Set(typeof(SnakeGame), "_foodPos", head + new Vector2Int(2, 0));
            _game.Do("wait 12");
        }, @"Earned: \$(\d+)", "game_scores.txt", "SnakeHighScore=");

        [Fact]
        public void MinesweeperCashOutPaysTheBoardScore() => Free("games_mines", "Minesweeper", () =>
        {
            // Reveals one cell and cashes out at once; the high score saved must equal the
            // cash-out.
            _game.Do("click START BOARD", "click Cell_3_3", "wait 0.2");
            _game.Do("click CASH OUT $", "wait 0.2");
        }, @"CASHED OUT \$(\d+)", "game_scores.txt", "MinesweeperHighScore={0}");

        [Fact]
        public void StackerCashOutAtRowFivePaysItsPrize() => Free("games_stacker", "Stacker", () =>
        {
            var t = typeof(StackerGame);
            var grid = (bool[,])Get(t, "_grid");
            Until(() =>
            {
                if ((bool)Get(t, "_awaitingCheckpointDecision")) return true;
                int row = (int)Get(t, "_currentRow"), start = (int)Get(t, "_movingBlockStart"), n = (int)Get(t, "_blocksInCurrentRow");
                // Space is pressed only when the moving block lies fully within the bounds and
                // both its end cells sit on filled cells of the row below (any block on row 0),
                // and only while the move timer is more than 0.05 s from its next step, so the
                // block does not shift between the check and the press.
                if ((float)Get(t, "_moveTimer") < (float)Get(t, "_moveSpeed") - 0.05f && (row == 0 || (start >= 0 && start + n <= grid.GetLength(0) && grid[start, row - 1] && grid[start + n - 1, row - 1])))
                    _game.Do("key Space");
                return false;
            });
            // The loop stops when the game asks whether to go on at the checkpoint; C cashes out
            // there, and the score file must hold 5.
            _game.Do("key C", "wait 0.2");
        }, @"Won \$(\d+)", "stacker_score.txt", "5");

        [Fact]
        public void BlockDropPaysClearedRowsWhenTheStackTopsOut() => Free("games_blocks", "Block Drop", () =>
        {
            _game.Do("click START");
            // The bottom row is full but for the cells under the falling piece, so dropping it clears the row.
            var t = typeof(TetrisGame);
            var board = (int[,])Get(t, "_board");
            var cells = (Vector2Int[])Get(t, "_cells");
            var pos = (Vector2Int)Get(t, "_pos");
            // The lowest row of the falling piece; its cells are offsets from _pos, so with cells
            // at x 0 and 1 and pos.x 4, columns 4 and 5 of the bottom row stay empty and the other
            // eight are filled.
            int low = cells.Min(c => c.y);
            for (int x = 0; x < 10; x++) board[x, 0] = cells.Any(c => c.y == low && c.x + pos.x == x) ? 0 : 1;
            // Each Space drops the current piece; the first drop fills the gaps, and later pieces
            // stack until the game is over.
            Until(() => { _game.Do("key Space"); return (bool)Get(t, "_gameOver"); });
        }, @"\+\$(\d+) to pending", "tetris_stats.txt");

        [Fact]
        public void MemoryMatchPaysTheScoreWhenAllPairsAreFound() => Free("games_memory", "Memory Match", () =>
        {
            _game.Do("click EASY");
            var symbols = (int[])Get(typeof(MemoryMatchGame), "_cardSymbols");
            // Groups card indices by symbol; each group is one pair, so its first and last index
            // are the two cards to click.
            foreach (var pair in Enumerable.Range(0, symbols.Length).GroupBy(i => symbols[i]))
                _game.Do("click Card_" + pair.First(), "click Card_" + pair.Last(), "wait 0.1");
        }, @"Total Score: \$(\d+)", "memorymatch_stats.txt");

        [Fact]
        public void ReactionTimePaysFiveRoundsOfClicks() => Free("games_reaction", "Reaction Time", () =>
        {
            _game.Do("click START GAME");
            var t = typeof(ReactionTimeGame);
            for (int round = 0; round < 5; round++)
            {
                // The phase is compared by its name, so the test needs no reference to the enum
                // type; each round waits up to 10 seconds for Ready before clicking.
                Until(() => Get(t, "_phase").ToString() == "Ready", 10);
                _game.Do("click ClickArea");
                // Waits for the round to leave Clicked before the next round, so each click lands
                // in its own round.
                Until(() => Get(t, "_phase").ToString() != "Clicked", 5);
            }
        }, @"Total: \$(\d+)", "reactiontime_stats.txt");

        [Fact]
        public void BrickBreakerPaysTheScoreWhenTheLivesRunOut() => Free("games_bricks", "Brick Breaker", () =>
        {
            _game.Do("click START GAME");
            // Space is sent every second until the game is over, and no paddle moves are sent, so
            // the lives run out within the 300 seconds allowed.
            Until(() => { _game.Do("key Space", "wait 1"); return (bool)Get(typeof(BrickBreakerGame), "_gameOver"); }, 300);
        }, @"Score: \$(\d+)", "brickbreaker_stats.txt");

        [Fact]
        public void FlappyBirdPaysThePipesPassed() => Free("games_flappy", "Flappy Bird", () =>
        {
            var t = typeof(FlappyBirdGame);
            // GetObstacleGapCenter is invoked with a null target, that is, as a static method
            // taking one obstacle.
            var gap = t.GetMethod("GetObstacleGapCenter", Any);
            _game.Do("click START RUN");
            // Flaps whenever the bird sinks below the gap of the next pipe, until it has passed three.
            Until(() =>
            {
                // The next obstacle is the nearest one whose right edge, X plus Width, is at or
                // beyond 0.22.
                var next = ((System.Collections.IList)Get(t, "_obstacles")).Cast<object>()
                    .Where(o => (float)Get(o, "X") + (float)Get(o, "Width") >= 0.22f).OrderBy(o => (float)Get(o, "X")).FirstOrDefault();
                // With no obstacle ahead, the bird holds the middle height, 0.5.
                float target = next == null ? 0.5f : (float)gap.Invoke(null, new[] { next });
                // Flaps only when the bird is more than 0.03 below the target and not rising;
                // otherwise it runs one frame.
                if ((float)Get(t, "_birdY") < target - 0.03f && (float)Get(t, "_birdVelocity") <= 0f) _game.Do("key Space");
                else Game.Frames(1);
                return (int)Get(t, "_score") >= 3 || (bool)Get(t, "_gameOver");
            }, 60);
            // After three pipes no more flaps are sent, so the bird falls and the run ends.
            Until(() => (bool)Get(t, "_gameOver"), 30);
        }, @"Earned: \$(\d+)", "flappybird_stats.txt");

        // ---------- Game Funds: cash-out of pending, and the withdrawal limit ----------

        [Fact]
        public void CashOutMovesPendingIntoGameFundsAndWithdrawalsKeepTheLimit()
        {
            OpenHub("games_cashout");
            // Pending is set through reflection, not by playing, so the cash-out amount is known
            // exactly.
            typeof(BankController).GetField("_gameFundsBalance", Any).SetValue(Bank, 1500);
            string hub = _game.Do("click CASH OUT", "wait 0.2", "screen");
            Assert.Equal(1500, GameFunds.Balance);
            Assert.Equal(0, Pending);
            // After a cash-out the saved pending file holds 0.
            Assert.Equal("0", System.IO.File.ReadAllText(AccountPaths.GameFunds(_game.UserDir("games_cashout"))));
            Assert.Contains("$1,500", hub);

            // Credit score 0 allows $1,000 per 10 minutes out of Game Funds.
            string s = _game.Do("click ✕", "wait 0.2", "click ✕", "wait 0.2", "click Game Funds", "wait 0.3", "click ACTIONS", "click WITHDRAW", "wait 0.2",
                "type e.g. 1200", "click CONFIRM", "wait 0.2", "screen");
            Assert.Contains("Max $1,000 per 10 min (Credit: 0)", s);
            Assert.Equal(1500, GameFunds.Balance);
            // Exactly $1,000 is allowed and leaves 500.
            _game.Do("type e.g. 1000", "click CONFIRM", "wait 0.2");
            Assert.Equal(500, GameFunds.Balance);
            // The $1,000 for these 10 minutes is used up, so even $1 is refused and the balance
            // stays at 500.
            s = _game.Do("click ACTIONS", "click WITHDRAW", "wait 0.2", "type e.g. 1", "click CONFIRM", "wait 0.2", "screen");
            Assert.Contains("Limit reached! Can withdraw $0 more.", s);
            Assert.Equal(500, GameFunds.Balance);
            _game.LogOut();
        }
    }
}

/*
 * Runs a second game in a child dotnet process and checks the mod against the web service by
 * reading and editing the service's data file directly. Start launches the built example.dll on a
 * copy of example/save.json in its own folder, writes commands to its standard input and collects
 * its output on a background thread. Each Do call ends its batch with a "sync" command and waits
 * until that many "unknown command: sync" lines have been printed. WebTests start the shared
 * game's web service before a Start so the mod sees it, and stop it in a finally. Between steps
 * they edit web.json and poll it with UntilData while game time runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Persistence;
using Xunit;

namespace DradeNor.Tests
{
    /// <summary>
    /// The start in its own process. The mod tests the web service once, when its UI is built, so
    /// a game that should talk to the replacement has to start while it runs; the shared game
    /// starts without it.
    /// </summary>
    sealed class Start : IDisposable
    {
        /// <summary>
        /// The child process: its standard input takes commands and its standard output fills _out.
        /// </summary>
        readonly Process _p;
        /// <summary>
        /// All output the process has printed so far. Lines are appended on the output-reading
        /// thread, so every read and write locks it.
        /// </summary>
        readonly StringBuilder _out = new StringBuilder();
        /// <summary>
        /// Number of sync markers sent so far. Do waits until the output holds this many "unknown
        /// command: sync" lines.
        /// </summary>
        int _syncs;
        /// <summary>
        /// Per-start folder under the shared game's folder. The mod's UserData files for this
        /// process are looked up under it.
        /// </summary>
        public readonly string Folder;

        /// <summary>Starts on example/save.json with CASH and, when given, the hotbar's first stack at QUALITY.</summary>
        public Start(Game game, string name, int cash = 5000, string quality = null)
        {
            // Each name gets its own folder, so two Starts in one test (such as "chat" and
            // "violation") keep separate accounts and files.
            Folder = Path.Combine(game.Folder, "start-" + name);
            Directory.CreateDirectory(Folder);
            string save = Path.Combine(Folder, "save.json");
            // The example save is copied with cash overridden. For example, new Start(game,
            // "chat") writes cash 5000.
            var json = JsonNode.Parse(File.ReadAllText(Path.Combine(Game.Repo, "example", "save.json")));
            json["cash"] = cash;
            if (quality != null) json["hotbar"][0]["quality"] = quality;
            File.WriteAllText(save, json.ToJsonString());
            // The process is example.dll run by dotnet with the folder and the save path as its
            // two arguments, each quoted so paths with spaces stay whole.
            string dll = Path.Combine(Game.Repo, "example", "bin", "Debug", "net10.0", "example.dll");
            var info = new ProcessStartInfo("dotnet", $"\"{dll}\" \"{Folder}\" \"{save}\"")
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            _p = Process.Start(info);
            // The handler is attached before BeginOutputReadLine so no early line is lost.
            _p.OutputDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
            _p.BeginOutputReadLine();
        }

        /// <summary>Runs the start's commands and returns what they printed.</summary>
        public string Do(params string[] commands)
        {
            // Marks where this call's output begins, so the returned text excludes earlier calls'.
            int from;
            lock (_out) from = _out.Length;
            foreach (var c in commands) _p.StandardInput.WriteLine(c);
            // "sync" is not a command, so the process answers with an error line. The wait relies
            // on that line coming after the output of the commands before it.
            _p.StandardInput.WriteLine("sync");
            _syncs++;
            // 2400 passes of 50 ms give the two minutes.
            for (int i = 0; i < 2400; i++) // up to 2 minutes: long waits run many frames
            {
                lock (_out)
                {
                    var s = _out.ToString();
                    // Earlier markers stay in _out, so all of them are counted against the running
                    // total. For example, the third Do returns only once three marker lines exist.
                    if (CountOf(s, "unknown command: sync") >= _syncs) return s.Substring(from);
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException("the start did not answer: " + string.Join(", ", commands));
        }

        static int CountOf(string s, string part)
        {
            int n = 0;
            // Each search starts one character past the last match, so every occurrence is
            // counted.
            for (int i = s.IndexOf(part); i >= 0; i = s.IndexOf(part, i + 1)) n++;
            return n;
        }

        /// <summary>Runs frames and real time (web calls run off the main thread) until the screen holds TEXT.</summary>
        public string Until(string text, int seconds = 15)
        {
            string screen = "";
            // Each pass runs 0.2 s of game time and then sleeps 200 ms of real time, so frame work
            // and off-thread web calls both advance. If TEXT never appears, the last screen is
            // returned, so the caller's assertion fails showing what was on screen.
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200))
                if ((screen = Do("wait 0.2", "screen")).Contains(text)) return screen;
            return screen;
        }

        /// <summary>Logs out whoever is logged in and leaves the app open on its login page.</summary>
        public void LogOut()
        {
            // The first step logs out if a LOGOUT button shows. If the login page still isn't on
            // screen, F9 is pressed to bring the app up.
            if (Do("screen").Contains("[LOGOUT]")) Do("click LOGOUT", "wait 0.5");
            if (!Do("screen").Contains("[CREATE NEW ACCOUNT]")) Do("key F9", "wait 0.5");
        }

        public void Register(string user, string password = "secret1")
        {
            LogOut();
            // Registration leaves the new user signed in; the chat test relies on this when it
            // sends no second login.
            Do("click CREATE NEW ACCOUNT", "type USERNAME " + user, "type PASSWORD " + password, "type NICK " + user, "click CREATE ACCOUNT", "wait 1");
        }

        public string Login(string user, string password = "secret1")
        {
            LogOut();
            // Returns the screen one second after submitting, so callers can assert the welcome or
            // failure text.
            return Do("type USERNAME " + user, "type PASSWORD " + password, "click LoginSubmitBtn", "wait 1", "screen");
        }

        public void Dispose()
        {
            // Closing standard input ends the process's command stream. A process still running
            // after 5 s is killed with its children. Errors are swallowed so disposal inside a
            // using never replaces the test's own exception.
            try { _p.StandardInput.Close(); if (!_p.WaitForExit(5000)) _p.Kill(true); } catch { }
        }
    }

    [Collection("game")]
    public class WebTests
    {
        readonly Game _game;
        public WebTests(Game game) { _game = game; }

        /// <summary>
        /// The web service's store. The tests read and change it directly, and the service picks up
        /// the changes.
        /// </summary>
        string DataFile => Path.Combine(_game.Folder, "web.json");
        JsonObject Data() => JsonNode.Parse(File.ReadAllText(DataFile)).AsObject();
        /// <summary>
        /// Null when no user has that name; both UntilData callbacks and Assert.Null depend on
        /// that.
        /// </summary>
        JsonObject User(string name) => Data()["users"].AsArray().OfType<JsonObject>().FirstOrDefault(u => (string)u["username"] == name);

        /// <summary>
        /// The file is parsed again on each edit, so anything the service has written since is kept
        /// in the rewrite.
        /// </summary>
        void Edit(Action<JsonObject> change)
        {
            var d = Data();
            change(d);
            File.WriteAllText(DataFile, d.ToJsonString());
        }

        [Fact]
        public void RegisterAndLoginGoThroughTheServiceAndChatReachesAnotherUser()
        {
            // The service starts before the Start, because the mod tests it only once, when its UI
            // is built.
            _game.StartWeb();
            try
            {
                using var s = new Start(_game, "chat");
                s.Register("web_chat1");
                // Registration reaches the service asynchronously, so the file is polled while
                // game time passes.
                Assert.True(UntilData(() => User("web_chat1") != null, s));
                Assert.Contains("Login failed: Invalid username or password", s.Login("web_chat1", "wrongpw"));
                var dashboard = s.Login("web_chat1");
                Assert.Contains("Welcome back, web_chat1", dashboard);
                // $5,000 is Start's default cash.
                Assert.Contains("Cash: <color=#21d463>$5,000</color>", dashboard);   // the balances of the app's first open
                s.Do("click BANK SETTINGS", "click Chat", "type ChatInput hello-from-one", "click SEND");
                // Gives the off-thread chat send time to finish before the next registration logs
                // this user out.
                Thread.Sleep(500);
                s.Register("web_chat2");   // no second login: the registration signed in on the server
                s.Do("click BANK SETTINGS", "click Chat");
                Assert.Contains("<b>web_chat1</b>", s.Until("hello-from-one"));
                Assert.Contains("hello-from-one", s.Until("hello-from-one"));

                // After a closed account a registration costs $5,000: given back when the service
                // refuses the name, and without it the service never hears of the user.
                using var v = new Start(_game, "violation");
                // The closed-account marker is written only into v's folder, so only the second
                // process sees it.
                string ghost = Path.Combine(v.Folder, "UserData", "DradeNor", "Accounts", "ghost");
                Directory.CreateDirectory(ghost);
                File.WriteAllText(Path.Combine(ghost, "ACCOUNT_CLOSED.txt"), "closed");
                v.Register("web_chat1");
                var refused = v.Do("screen");
                Assert.Contains("Registration failed", refused);
                // Multiline anchors match a line holding nothing but spaces and $5,000, so the fee
                // has come back.
                Assert.Matches(new Regex(@"^ *\$5,000$", RegexOptions.Multiline), refused);   // the cash
                v.Do("click BACK TO LOGIN");
                v.Register("web_payer");
                // web_payer paid the fee: 5000 - 5000 = 0.
                Assert.Contains("Cash: <color=#21d463>$0", v.Do("screen"));
                v.Register("web_unpaid");
                // With no cash left for the fee, registration is denied locally; the next two
                // asserts show the service never got the user and cannot log them in.
                Assert.Contains("ACCOUNT REGISTRATION DENIED", v.Do("screen", "click BACK TO LOGIN"));
                Assert.Null(User("web_unpaid"));
                Assert.Contains("Login failed", v.Login("web_unpaid"));
            }
            finally { _game.StopWeb(); }
        }

        /// <summary>Registers USER on the service, logs in and opens a checking account "Main" paid from cash.</summary>
        static void WithAccount(Start s, string user, string deposit)
        {
            s.Register(user);
            // Waits for the dashboard's cash line before the account form is opened.
            s.Until("Cash: <color");
            s.Do("click OPEN ACCOUNT", "type Bills Main", "type 1000 " + deposit, "click CREATE", "wait 1");
        }

        bool UntilData(Func<bool> done, Start s)
        {
            // 20 s of real time, one game second per pass so the mod can sync. Returns false
            // rather than throwing, so the Assert.True around it fails.
            for (var end = DateTime.Now.AddSeconds(20); DateTime.Now < end; Thread.Sleep(200))
            {
                if (done()) return true;
                s.Do("wait 1");
            }
            return false;
        }

        [Fact]
        public void AccountsReachTheServiceAndAQueuedCashOutBecomesAGameBalanceDeposit()
        {
            _game.StartWeb();
            try
            {
                using var s = new Start(_game, "sync");
                WithAccount(s, "web_sync", "500");
                // The pattern match keeps the check false instead of throwing while the user has
                // no accounts array yet.
                Assert.True(UntilData(() => User("web_sync")["accounts"] is JsonArray a && a.Any(x => (string)x["name"] == "Main" && (double)x["balance"] == 500), s));

                // The service's own user id, so the queued action belongs to this player.
                int id = (int)User("web_sync")["id"];
                // Queues a pending $250 cash_out. Id 9001 lets Action find it again.
                Edit(d => d["pending_actions"].AsArray().Add(new JsonObject
                {
                    ["id"] = 9001, ["user_id"] = id, ["action_type"] = "cash_out", ["amount"] = 250.0,
                    ["payload"] = new JsonObject(), ["status"] = "pending", ["created_at"] = "2025-01-01 12:00:00"
                }));
                JsonNode Action() => Data()["pending_actions"].AsArray().First(a => (int)a["id"] == 9001);
                // Waits only for the status to leave "pending"; the next line then requires
                // "completed" and not some other status.
                Assert.True(UntilData(() => (string)Action()["status"] != "pending", s));
                Assert.Equal("completed", (string)Action()["status"]);
                Assert.Contains("[Online - Game Balance]", s.Do("screen"));
                // The $250 appears as an "Online - Game Balance" account both on screen and on the
                // service.
                Assert.True(UntilData(() => User("web_sync")["accounts"].AsArray().Any(x => (string)x["name"] == "Online - Game Balance" && (double)x["balance"] == 250), s));
            }
            finally { _game.StopWeb(); }
        }

        [Fact]
        public void ARequiredVersionOtherThanOursShowsUpdateRequiredAndStopsTheSubsystems()
        {
            _game.StartWeb();
            try
            {
                // Set before the Start, since the version check runs at startup.
                Edit(d => d["required_version"] = "V9.9.9");
                using (var s = new Start(_game, "version"))
                {
                    var screen = s.Do("wait 1", "key F9", "wait 0.5", "screen");
                    Assert.Contains("UPDATE REQUIRED", screen);
                    Assert.Contains("V9.9.9", screen);
                    // DealerTracker.cfg is only looked for; its absence stands for the HUDs not
                    // having started.
                    Assert.False(File.Exists(Path.Combine(s.Folder, "UserData", "DealerTracker.cfg")));   // the HUDs never started
                    Assert.DoesNotContain("CREATE NEW ACCOUNT", s.Do("key F9", "wait 0.5", "screen"));
                    // the same version in other letter case does not lock: the app opens again
                    Edit(d => d["required_version"] = "v1.1.0");
                    // Same process, no restart: after the edit, F9 brings up the login page
                    // instead of the lock screen.
                    screen = s.Do("key F9", "wait 0.5", "screen");
                    Assert.DoesNotContain("UPDATE REQUIRED", screen);
                    Assert.Contains("[CREATE NEW ACCOUNT]", screen);
                }
                // An empty required version locks nothing, and this time the HUD config file
                // exists.
                Edit(d => d["required_version"] = "");
                using (var s = new Start(_game, "version2"))
                {
                    Assert.Contains("[CREATE NEW ACCOUNT]", s.Do("wait 1", "key F9", "wait 0.5", "screen"));
                    Assert.True(File.Exists(Path.Combine(s.Folder, "UserData", "DealerTracker.cfg")));
                }
            }
            finally
            {
                // Reset again in finally, so a failed assert doesn't leave later Starts locked.
                Edit(d => d["required_version"] = "");
                _game.StopWeb();
            }
        }

        [Fact]
        public void WithTheServiceStoppedLoginFallsBackToTheLocalAccount()
        {
            _game.StartWeb();
            try
            {
                using var s = new Start(_game, "fallback");
                s.Register("web_fallback");
                // With the service gone only the local account answers. "Incorrect password."
                // differs from the service's "Invalid username or password" seen in the chat test.
                _game.StopWeb();
                Assert.Contains("Welcome back, web_fallback", s.Login("web_fallback"));
                Assert.Contains("Incorrect password.", s.Login("web_fallback", "wrongpw"));
            }
            finally { _game.StopWeb(); }
        }

        [Fact]
        public void TheCryptoExchangeShowsPricesBuysSellsAndPaperTradesLeaveRealBalancesAlone()
        {
            _game.StartWeb();
            try
            {
                using var s = new Start(_game, "crypto");
                WithAccount(s, "web_crypto", "2000");
                var screen = s.Do("click BANK SETTINGS", "click PRODUCTS", "click Crypto Exchange", "wait 1", "screen");
                // BTC's price in the service data is 65,000, the value the portfolio test
                // restores.
                Assert.Contains("$65,000.00", screen);
                Assert.Contains("$3,200.00", screen);
                // 650 / 65,000 = 0.01 BTC.
                screen = s.Do("click BUY", "type 0.00 650", "screen");
                Assert.Contains("You will receive: 0.01000000 BTC", screen);
                s.Do("click CONFIRM BUY", "wait 0.5");
                screen = s.Do("click SELL", "type 0.0000 0.004", "screen");
                Assert.Contains("Your Holdings: 0.01000000 BTC", screen);
                // 0.004 × 65,000 = $260, leaving 0.01 - 0.004 = 0.006 BTC.
                Assert.Contains("You will receive: $260.00", screen);
                s.Do("click CONFIRM SELL", "wait 0.5");
                screen = s.Do("screen");
                Assert.Contains("0.00600000", screen);
                screen = s.Do("click PAPER: OFF", "wait 0.5", "click BUY", "type 0.00 650", "screen");
                // Paper trading has its own $10,000; the $650 buy leaves $9,350.
                Assert.Contains("PAPER Balance: $10,000.00", screen);
                s.Do("click CONFIRM BUY", "wait 0.5");
                Assert.Contains("$9,350.00", s.Do("click Paper Trading", "wait 0.5", "screen"));
                Assert.Contains("$1,610", s.Do("click Main", "wait 0.5", "screen"));   // 2000 - 650 + 260: the paper buy took nothing
                Assert.Contains("Holdings: 0.00600000 BTC", s.Do("click PAPER: ON", "wait 0.5", "screen"));
                // A sale worth 65 cents is credited 65 cents.
                s.Do("click SELL", "type 0.0000 0.00001", "click CONFIRM SELL", "wait 0.5");
                // 0.00001 × 65,000 = 0.65, read from field 5 of the last transaction line.
                Assert.Equal("0.65", File.ReadAllLines(Path.Combine(s.Folder, "UserData", "DradeNor", "Accounts", "web_crypto", "Crypto", "crypto_transactions.txt")).Last().Split('|')[5]);
            }
            finally { _game.StopWeb(); }
        }

        [Fact]
        public void APredictionSettlesWhenItExpiresAndItsRefundCashesOut()
        {
            _game.StartWeb();
            try
            {
                using var s = new Start(_game, "predict");
                WithAccount(s, "web_predict", "2000");
                var screen = s.Do("click BANK SETTINGS", "click PRODUCTS", "click Crypto Exchange", "wait 1", "click PREDICTIONS", "wait 0.5", "click ↑ UP", "wait 0.5", "screen");
                Assert.Contains("Win: $180", screen);
                // A $100 stake leaves Main at 2000 - 100 = 1,900, with a possible win of $180.
                Assert.Contains("[Main ($1,900)]", screen);
                // Five minutes on: the saved expiry (read back at login) is moved into the past. The
                // price is unchanged (a new one is fetched 30 real seconds later), so it settles as a draw.
                s.Do("click CLOSE");
                s.LogOut();
                string file = Path.Combine(s.Folder, "UserData", "DradeNor", "Accounts", "web_predict", "Crypto", "crypto_predictions.txt");
                // Every line's field 5, the expiry, is set one minute in the past in round-trip
                // "O" format.
                File.WriteAllLines(file, File.ReadAllLines(file).Select(l =>
                {
                    var p = l.Split('|');
                    p[5] = DateTime.Now.AddMinutes(-1).ToString("O");
                    return string.Join("|", p);
                }));
                s.Login("web_predict");
                screen = s.Do("click BANK SETTINGS", "click PRODUCTS", "click Crypto Exchange", "wait 1", "click PREDICTIONS", "wait 0.5", "screen");
                Assert.Contains("No active predictions", screen);
                // The draw credits the $100 stake to winnings, and cashing out returns Main to
                // $2,000.
                Assert.Contains("Winnings Balance: $100.00", screen);
                Assert.Contains("[Main ($2,000)]", s.Do("click CASH OUT", "wait 0.5", "screen"));
                // DOGE up by half a cent, from 0.145 to its 0.15, wins the prediction that it goes up.
                s.Do("click Sym_DOGE", "click ↑ UP", "wait 0.5", "click CLOSE");
                s.LogOut();
                File.WriteAllLines(file, File.ReadAllLines(file).Select(l =>
                {
                    var p = l.Split('|');
                    // Only the DOGE line gets an entry price of 0.145 and a past expiry, so it
                    // settles as a win. That adds $180 to the winnings balance emptied by the
                    // cash-out.
                    if (p[1] == "DOGE") { p[3] = "0.145"; p[5] = DateTime.Now.AddMinutes(-1).ToString("O"); }
                    return string.Join("|", p);
                }));
                s.Login("web_predict");
                Assert.Contains("Winnings Balance: $180.00", s.Do("click BANK SETTINGS", "click PRODUCTS", "click Crypto Exchange", "wait 1", "click PREDICTIONS", "wait 0.5", "screen"));
            }
            finally { _game.StopWeb(); }
        }

        [Fact]
        public void AHandoverFinishedByTheLoggedInPlayerPostsTheDealToTheActivityFeed()
        {
            _game.StartWeb();
            try
            {
                using var s = new Start(_game, "deal");
                s.Register("web_deal");
                Assert.True(UntilData(() => User("web_deal") != null, s));
                int id = (int)User("web_deal")["id"];
                s.Do("handover Kyle Cooley");
                // Matched by user id, since other tests may post deals too.
                JsonNode Deal() => Data()["deal_activity"].AsArray().FirstOrDefault(a => (int)a["user_id"] == id);
                Assert.True(UntilData(() => Deal() != null, s));
                Assert.Equal("2x OG Kush", (string)Deal()["drug_type"]);
                // Amount and item text come from the handover the example runs for that customer.
                Assert.Equal(120.0, (double)Deal()["amount"]);
                Assert.Equal(1.0, (double)Deal()["satisfaction"]);
            }
            finally { _game.StopWeb(); }
        }

        [Fact]
        public void AWebsiteChatMessageReachesTheHudCardOnlyWithTheHudSwitchedOn()
        {
            _game.StartWeb();
            try
            {
                using var s = new Start(_game, "chathud");
                s.Register("web_hud");
                s.Login("web_hud");
                s.Do("click BANK SETTINGS", "click Chat");
                void Post(string text) => Edit(d =>
                {
                    var chat = d["chat_messages"].AsArray();
                    chat.Add(new JsonObject
                    {
                        ["id"] = chat.Select(m => (int)m["id"]).DefaultIfEmpty(0).Max() + 1, ["user_id"] = 0, ["username"] = "site_fan",
                        ["message"] = text, ["source"] = "web", ["created_at"] = "2026-01-01 12:00:00"
                    });
                });
                // Captures the card: source line, name line, a skipped line, then the message
                // line.
                string Card(string screen) => Regex.Match(screen, @"\n +(GAME|WEB)\n +(.*)\n +.*\n +(.*)\n").Value;

                Post("hud-off");
                // With the HUD off the card still reads GAME with an empty name line, so the web
                // message didn't reach it.
                Assert.Matches(@"^\n +GAME\n +\n", Card(s.Until("hud-off")));   // the card stays empty
                s.Do("click HUD");
                Post("hud-on");
                var card = Card(s.Until("hud-on"));
                // Switched on, the card shows the WEB source, the sender, an HH:MM time and the
                // text.
                Assert.Matches(@"WEB\n +site_fan\n +\d\d:\d\d\n +hud-on", card);
            }
            finally { _game.StopWeb(); }
        }

        [Fact]
        public void APortfolioMoveOfFivePercentIsTextedAtAPriceUpdate()
        {
            _game.StartWeb();
            try
            {
                // Runs in the shared game, not a Start. Bank.Open funds Main with 1000 of the
                // cash.
                _game.Register("web_folio");
                Bank.Open(_game, "Main", 1000);
                // The exchange is closed with its X: closing the app would leave it open under the next page.
                _game.Do("click BANK SETTINGS", "click PRODUCTS", "click Crypto Exchange", "wait 1", "click BUY", "type 0.00 650", "click CONFIRM BUY", "wait 0.5", "click X");
                _game.Login("web_folio");   // notices on; the portfolio's $650 at login is what a move is measured from
                // 0.01 BTC bought for 650 is worth 0.01 × 71,500 = 715 after the edit: +65, or
                // +10% over the 650 measured at login.
                Edit(d => d["prices"]["BTC"] = 71500.0);
                // A price snapshot two hours old is kept for a day, through the price update.
                string snapshot = Path.Combine(_game.UserDir("web_folio"), "Crypto", "crypto_24h_prices.txt");
                File.WriteAllLines(snapshot, new[] { "Timestamp|" + DateTime.Now.AddHours(-2).ToString("O"), "BTC|50000" });
                // The file's write time is aged along with its timestamp line.
                File.SetLastWriteTime(snapshot, DateTime.Now.AddHours(-2));
                Thread.Sleep(30000);        // the portfolio is checked at most every 30 real seconds
                // Texts before the update are counted so that only new ones are searched.
                int texts = Bank.TextCount;
                _game.Do("wait 61");        // prices update every minute
                Assert.Contains("PORTFOLIO UP 📈</b>\nValue: $715.00\nToday: <color=#4CAF7D>+$65.00 (+10.00%)", Bank.Texts(texts));
                // The snapshot's 50000 survives the price update.
                Assert.Contains("BTC|50000", File.ReadAllText(snapshot));
                _game.LogOut();
                NetworkSingleton<MoneyManager>.Instance.cashBalance += 1000f;   // the cash the account took, saved back for the tests that reload this save
                Singleton<SaveManager>.Instance.Save();
            }
            finally
            {
                // Restores BTC's 65,000, which the crypto tests expect.
                Edit(d => d["prices"]["BTC"] = 65000.0);
                _game.StopWeb();
            }
        }
    }
}

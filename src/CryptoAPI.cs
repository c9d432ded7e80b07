/*
 * Fetches USD prices for a fixed set of coins and caches them with short chart histories. On top
 * of that cache it runs a per-user game economy: paper trading, a watchlist, a sort preference,
 * achievements, timed UP/DOWN price predictions, a generated news feed, and price and portfolio
 * alerts. All state is static and shared, so SetUserContext must run first; until it does, every
 * profile-bound save and load silently does nothing. FetchPrices drives the system: each
 * successful fetch parses prices, extends histories and writes the price snapshot, then runs news
 * generation, prediction resolution and both alert checks in that order. Profile, predictions,
 * portfolio history and transactions are stored as pipe-separated text files, and the profile's
 * money and prediction fields are AES-encrypted and checked against a SHA-256 integrity hash on
 * load.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using MelonLoader;

namespace DradeNor
{
    /// <summary>
    /// Crypto API service - fetches prices from CryptoCompare and manages crypto portfolio
    /// </summary>
    public static class CryptoAPI
    {
        /// <summary>
        /// Read once when the class is first used, so changing DRADENOR_PRICES_URL afterwards has
        /// no effect in the running process. FetchPrices appends the fsyms and tsyms query
        /// parameters to it. An override must accept those parameters and answer with the same
        /// "SYM":{"USD":price} text that ParsePrices searches for.
        /// </summary>
        private static readonly string BaseUrl = Environment.GetEnvironmentVariable("DRADENOR_PRICES_URL") ?? "https://min-api.cryptocompare.com/data/pricemulti";
        
        // Supported coins
        public static readonly Dictionary<string, string> SupportedCoins = new Dictionary<string, string>
        {
            { "BTC", "Bitcoin" },
            { "ETH", "Ethereum" },
            { "BNB", "BNB" },
            { "XRP", "XRP" },
            { "USDC", "USDC" },
            { "SOL", "Solana" },
            { "TRX", "Tron" },
            { "DOGE", "Dogecoin" },
            { "ADA", "Cardano" }
        };
        
        // Price cache - Current prices
        private static Dictionary<string, float> _prices = new Dictionary<string, float>();
        /// <summary>
        /// Baseline for Get24hChange. Load24hPrices fills it from a saved snapshot aged 20 to 28
        /// hours. When a coin has no entry yet, ParsePrices copies the coin's previously fetched
        /// price into it, so without a matching snapshot the baseline is simply the price from an
        /// earlier fetch.
        /// </summary>
        private static Dictionary<string, float> _prices24hAgo = new Dictionary<string, float>();
        /// <summary>
        /// Baseline for Get7dChange. Only Load24hPrices fills it, from a snapshot aged 6 to 8 days;
        /// when no such snapshot exists it stays empty and the change reads 0.
        /// </summary>
        private static Dictionary<string, float> _prices7dAgo = new Dictionary<string, float>();
        /// <summary>
        /// Baseline for Get30dChange. Only Load24hPrices fills it, from a snapshot aged 28 to 32
        /// days; otherwise it stays empty and the change reads 0.
        /// </summary>
        private static Dictionary<string, float> _prices30dAgo = new Dictionary<string, float>();
        /// <summary>
        /// Time at which the last successful fetch started. MinValue lets the first FetchPrices
        /// pass its 30-second throttle. A failed fetch leaves it unchanged, so an immediate retry
        /// isn't throttled.
        /// </summary>
        private static DateTime _lastUpdate = DateTime.MinValue;
        /// <summary>
        /// True while a FetchPrices coroutine is in flight. A second call made meanwhile reports
        /// false at once instead of issuing a parallel request. The running coroutine clears it in
        /// its finally block.
        /// </summary>
        private static bool _isFetching = false;
        
        // Portfolio tracking for alerts
        private static float _lastPortfolioValue = 0f;
        /// <summary>
        /// Throttle stamp for CheckPriceAndPortfolioAlerts, whose body runs at most once per 30
        /// seconds. ResetPortfolioTracking sets it to now, so the first check after a reset waits
        /// 30 seconds.
        /// </summary>
        private static DateTime _lastPortfolioNotificationTime = DateTime.MinValue;
        /// <summary>
        /// Per-symbol price at which CheckCryptoPriceAlerts last alerted or first saw the coin. It
        /// covers every fetched coin, owned or not. It is separate from _lastAlertedPrices, which
        /// CheckPriceAlerts keeps for owned coins.
        /// </summary>
        private static Dictionary<string, float> _lastNotifiedPrices = new Dictionary<string, float>();
        
        // Price history for charts (symbol -> list of PricePoints)
        private static Dictionary<string, List<PricePoint>> _priceHistory = new Dictionary<string, List<PricePoint>>();
        /// <summary>
        /// Per-symbol USD value of the user's holding over time. UpdatePortfolioValue appends to
        /// it, caps it at MAX_HISTORY and rewrites the user's history file on each append;
        /// LoadPortfolioValueHistory refills it.
        /// </summary>
        private static Dictionary<string, List<PricePoint>> _portfolioValueHistory = new Dictionary<string, List<PricePoint>>();
        private static Dictionary<string, List<PricePoint>> _extendedPriceHistory = new Dictionary<string, List<PricePoint>>();
        /// <summary>
        /// Applies to both _priceHistory and _portfolioValueHistory. When a list passes the cap,
        /// the point at index 0 (the oldest) is dropped, so 61 points become 60.
        /// </summary>
        private const int MAX_HISTORY = 60; // Keep 60 data points (about 30 minutes at 30s intervals)
        private const int MAX_EXTENDED_HISTORY = 1440; // Keep 1440 data points (12 hours at 30s intervals)
        
        // User profile and features
        private static CryptoUserProfile _userProfile = new CryptoUserProfile();
        /// <summary>
        /// Holds resolved predictions as well as open ones. GetActivePredictions filters to
        /// unresolved entries, while GetAllPredictions and SavePredictions use the whole list, so
        /// resolved entries stay in the saved file.
        /// </summary>
        private static List<PricePrediction> _activePredictions = new List<PricePrediction>();
        /// <summary>
        /// Newest item sits at index 0, and GenerateNews trims the list to MAX_NEWS. It lives only
        /// in memory and starts empty in each session.
        /// </summary>
        private static List<CryptoNewsItem> _newsFeed = new List<CryptoNewsItem>();
        /// <summary>
        /// MinValue lets the first GenerateNews call produce items immediately instead of waiting
        /// five minutes.
        /// </summary>
        private static DateTime _lastNewsGeneration = DateTime.MinValue;
        private const int MAX_NEWS = 20;
        
        // Achievements
        private static Dictionary<string, CryptoAchievement> _achievementDefinitions = new Dictionary<string, CryptoAchievement>();
        
        /// <summary>
        /// Runs once before any member of the class is first used, so the achievement definitions
        /// exist before UnlockAchievement or GetAllAchievements looks them up.
        /// </summary>
        static CryptoAPI()
        {
            InitializeAchievements();
        }
        
        private static void InitializeAchievements()
        {
            // Each key repeats the id passed to its CryptoAchievement. These ids are the strings
            // that UnlockAchievement, CheckAndUnlockAchievements and GetAchievementProgress match,
            // so renaming one means changing every such string. For entries unlocked by a count
            // comparison, the trailing number equals the threshold tested, e.g. trader_50 with
            // totalTrades >= 50. UnlockAchievement marks these shared objects in memory, but the
            // persistent record is the profile's UnlockedAchievements list.
            _achievementDefinitions = new Dictionary<string, CryptoAchievement>
            {
                // Beginner
                { "first_trade", new CryptoAchievement("first_trade", "First Steps", "Complete your first crypto trade", "??", 1) },
                { "trader_10", new CryptoAchievement("trader_10", "Getting Started", "Complete 10 trades", "??", 10) },
                { "trader_50", new CryptoAchievement("trader_50", "Active Trader", "Complete 50 trades", "??", 50) },
                { "trader_100", new CryptoAchievement("trader_100", "Pro Trader", "Complete 100 trades", "??", 100) },
                
                // HODL
                { "diamond_hands", new CryptoAchievement("diamond_hands", "Diamond Hands", "Hold a crypto for 30+ days", "??", 30) },
                { "diversified", new CryptoAchievement("diversified", "Diversified", "Own 5+ different cryptocurrencies", "??", 5) },
                { "whale", new CryptoAchievement("whale", "Whale Alert", "Hold $10,000+ in crypto", "??", 10000) },
                
                // Predictions
                { "prediction_first", new CryptoAchievement("prediction_first", "Fortune Cookie", "Make your first price prediction", "??", 1) },
                { "prediction_win_first", new CryptoAchievement("prediction_win_first", "Lucky Guess", "Win your first prediction", "??", 1) },
                { "prediction_lose_first", new CryptoAchievement("prediction_lose_first", "Learning Experience", "Lose your first prediction", "??", 1) },
                { "predictor_5", new CryptoAchievement("predictor_5", "Getting Lucky", "Win 5 price predictions", "??", 5) },
                { "predictor_10", new CryptoAchievement("predictor_10", "Prediction Pro", "Win 10 price predictions", "??", 10) },
                { "predictor_25", new CryptoAchievement("predictor_25", "Crystal Ball", "Win 25 price predictions", "??", 25) },
                { "predictor_50", new CryptoAchievement("predictor_50", "Oracle", "Win 50 price predictions", "???", 50) },
                
                // Prediction Volume
                { "predictions_10", new CryptoAchievement("predictions_10", "Risk Taker", "Make 10 total predictions", "??", 10) },
                { "predictions_50", new CryptoAchievement("predictions_50", "Gambler", "Make 50 total predictions", "??", 50) },
                { "predictions_100", new CryptoAchievement("predictions_100", "High Roller", "Make 100 total predictions", "??", 100) },
                { "fortune_teller", new CryptoAchievement("fortune_teller", "Fortune Teller", "Win 5 predictions in a row", "?", 5) },
                
                // Profit
                { "prediction_profit_1k", new CryptoAchievement("prediction_profit_1k", "Small Wins", "Earn $1,000 lifetime from predictions", "??", 1000) },
                { "prediction_profit_10k", new CryptoAchievement("prediction_profit_10k", "Big Winner", "Earn $10,000 lifetime from predictions", "??", 10000) },
                
                // Paper Trading
                { "paper_master", new CryptoAchievement("paper_master", "Paper Master", "Turn $10k into $50k in paper trading", "??", 50000) },
                
                // Special
                { "buy_the_dip", new CryptoAchievement("buy_the_dip", "Buy The Dip", "Buy when price is down 10%+ from 24h high", "??", 0) },
                { "profit_taker", new CryptoAchievement("profit_taker", "Profit Taker", "Sell at 20%+ profit", "??", 0) },
                { "early_bird", new CryptoAchievement("early_bird", "Early Bird", "Make a trade before 6 AM", "??", 0) },
                { "night_owl", new CryptoAchievement("night_owl", "Night Owl", "Make a trade after midnight", "??", 0) },
                
                // Cash Out Achievements
                { "first_cashout", new CryptoAchievement("first_cashout", "Cashing In", "Cash out prediction winnings for the first time", "??", 1) },
                { "cashout_1k", new CryptoAchievement("cashout_1k", "Pay Day", "Cash out $1,000+ in one withdrawal", "??", 1000) }
            };
        }
        
        // Account context for save/load
        private static string _currentAccountsPath = "";
        /// <summary>
        /// The user name also goes into the profile's integrity hash and into the encryption key
        /// string. A profile file therefore verifies and decrypts only under the name it was saved
        /// with.
        /// </summary>
        private static string _currentUser = "";
        
        // Security
        private static string _lastProfileHash = "";
        /// <summary>
        /// Set by LoadUserProfile when the stored integrity hash doesn't match the loaded values.
        /// It is cleared at the start of each LoadUserProfile run that gets past the context check.
        /// </summary>
        private static bool _profileTampered = false;
        /// <summary>
        /// Single listener that LoadUserProfile invokes on a hash mismatch. SetTamperCallback
        /// replaces it, and the null-conditional call skips it when none is set.
        /// </summary>
        private static Action _onTamperDetected;
        
        /// <summary>
        /// Gets the current price for a symbol
        /// </summary>
        public static float GetPrice(string symbol)
        {
            // An unknown or not-yet-fetched symbol yields 0 rather than an exception. Sums built
            // on this, such as amount times price, count such holdings as worth nothing.
            if (_prices.ContainsKey(symbol))
            {
                return _prices[symbol];
            }
            return 0f;
        }
        
        /// <summary>
        /// Gets 24h change percentage for a symbol
        /// </summary>
        public static float Get24hChange(string symbol)
        {
            // Percentage change from the stored 24h baseline: current 110 against baseline 100
            // gives (110 - 100) / 100 * 100 = 10. A missing current price or baseline gives 0.
            if (!_prices.ContainsKey(symbol) || !_prices24hAgo.ContainsKey(symbol))
                return 0f;
                
            float current = _prices[symbol];
            float previous = _prices24hAgo[symbol];
            
            // A zero or negative baseline returns 0 instead of dividing by zero or flipping the
            // sign of the result.
            if (previous <= 0) return 0f;
            return ((current - previous) / previous) * 100f;
        }
        
        /// <summary>
        /// Gets 7-day change percentage for a symbol
        /// </summary>
        public static float Get7dChange(string symbol)
        {
            // Same formula as Get24hChange against the 7-day baseline; current 90 against 120
            // gives -25.
            if (!_prices.ContainsKey(symbol) || !_prices7dAgo.ContainsKey(symbol))
                return 0f;
                
            float current = _prices[symbol];
            float previous = _prices7dAgo[symbol];
            
            if (previous <= 0) return 0f;
            return ((current - previous) / previous) * 100f;
        }
        
        /// <summary>
        /// Gets 30-day change percentage for a symbol
        /// </summary>
        public static float Get30dChange(string symbol)
        {
            // Same formula against the 30-day baseline, which exists only when Load24hPrices found
            // a snapshot 28 to 32 days old.
            if (!_prices.ContainsKey(symbol) || !_prices30dAgo.ContainsKey(symbol))
                return 0f;
                
            float current = _prices[symbol];
            float previous = _prices30dAgo[symbol];
            
            if (previous <= 0) return 0f;
            return ((current - previous) / previous) * 100f;
        }
        
        /// <summary>
        /// Gets the price history for use in charts
        /// </summary>
        public static List<PricePoint> GetPriceHistory(string symbol)
        {
            // Returns the stored list itself, so a caller holding it sees later appends and trims
            // made by FetchPrices. For an unseen symbol, a fresh empty list is returned and not
            // stored.
            if (!_priceHistory.ContainsKey(symbol))
                return new List<PricePoint>();
            
            return _priceHistory[symbol];
        }
        
        /// <summary>
        /// Gets the portfolio value history for a symbol
        /// </summary>
        public static List<PricePoint> GetPortfolioValueHistory(string symbol)
        {
            // Like GetPriceHistory: the live list when the symbol has history, otherwise a new
            // empty list that isn't kept.
            if (!_portfolioValueHistory.ContainsKey(symbol))
                return new List<PricePoint>();
            
            return _portfolioValueHistory[symbol];
        }
        
        /// <summary>
        /// Gets total portfolio value for alert checking
        /// </summary>
        public static float GetTotalPortfolioValue()
        {
            // Reloads holdings from disk on each call through CryptoPortfolio.Load with the
            // current context, then values them at cached prices. Example: 0.5 BTC at 60000 plus 2
            // ETH at 3000 gives 30000 + 6000 = 36000. Coins without a fetched price add 0.
            var holdings = CryptoPortfolio.Load(_currentAccountsPath, _currentUser);
            float totalValue = 0f;
            
            foreach (var holding in holdings)
            {
                float currentPrice = GetPrice(holding.Symbol);
                totalValue += holding.Amount * currentPrice;
            }
            
            return totalValue;
        }
        
        // Track last alerted prices to avoid spam
        private static Dictionary<string, float> _lastAlertedPrices = new Dictionary<string, float>();
        /// <summary>
        /// Measured in Unity's unscaled seconds since startup, so pausing or slowing game time
        /// doesn't stretch the 60-second interval. Starting at 0 means the first check runs once a
        /// minute of real time has passed.
        /// </summary>
        private static float _lastPriceAlertCheck = 0f;
        
        /// <summary>
        /// Check for 5% price movements on owned coins and send notifications
        /// </summary>
        public static void CheckPriceAlerts()
        {
            var now = UnityEngine.Time.unscaledTime;
            
            // Check every 60 seconds
            if (now - _lastPriceAlertCheck < 60f)
                return;
            
            // The stamp moves before the settings check, so with alerts switched off the method
            // still returns early for the next 60 seconds.
            _lastPriceAlertCheck = now;
            
            // Check if crypto price alerts are enabled
            if (!BankController.NotifyCryptoPriceAlerts)
                return;
            
            // Holdings are read from disk each time. A coin sold since the last check drops out of
            // the loop, while its stored baseline stays in _lastAlertedPrices for when it is held
            // again.
            var holdings = CryptoPortfolio.Load(_currentAccountsPath, _currentUser);
            
            foreach (var holding in holdings)
            {
                // Empty or negative positions are skipped and are not seeded with a baseline.
                if (holding.Amount <= 0) continue;
                
                float currentPrice = GetPrice(holding.Symbol);
                
                // Initialize if we haven't tracked this coin yet
                if (!_lastAlertedPrices.ContainsKey(holding.Symbol))
                {
                    // The first sighting only records a baseline, so a coin needs at least two
                    // checks, a minute apart, before it can alert.
                    _lastAlertedPrices[holding.Symbol] = currentPrice;
                    continue;
                }
                
                float lastAlertedPrice = _lastAlertedPrices[holding.Symbol];
                
                // Calculate percentage change
                if (lastAlertedPrice <= 0) continue;
                // The baseline moves only when an alert fires, so small moves add up. Example:
                // baseline 100, then 103 (3%, silent), then 105.5 (5.5%, alert); 105.5 becomes the
                // new baseline.
                float percentChange = ((currentPrice - lastAlertedPrice) / lastAlertedPrice) * 100f;
                
                // Check if we crossed a 5% threshold
                if (Math.Abs(percentChange) >= 5f)
                {
                    // Send notification
                    BankContact.NotifyCryptoPriceAlert(holding.Symbol, lastAlertedPrice, currentPrice, percentChange);
                    
                    // Update last alerted price
                    _lastAlertedPrices[holding.Symbol] = currentPrice;
                }
            }
        }
        
        #region Crypto Features - Profile & Preferences
        
        /// <summary>
        /// Gets the current user profile with preferences
        /// </summary>
        public static CryptoUserProfile GetUserProfile()
        {
            return _userProfile;
        }
        
        /// <summary>
        /// Toggles paper trading mode
        /// </summary>
        public static void SetPaperTradingMode(bool enabled)
        {
            // Persisted at once through SaveUserProfile, which does nothing while no user context
            // is set. A toggle made before login lasts only until LoadUserProfile replaces the
            // profile.
            _userProfile.PaperTradingMode = enabled;
            SaveUserProfile();
            DabLogger.Info(DabLogger.LogModule.CRYPTO, $"Paper trading mode: {enabled}");
        }
        
        /// <summary>
        /// Checks if paper trading mode is enabled
        /// </summary>
        public static bool IsPaperTradingMode()
        {
            return _userProfile.PaperTradingMode;
        }
        
        /// <summary>
        /// Gets paper trading balance
        /// </summary>
        public static float GetPaperBalance()
        {
            return _userProfile.PaperBalance;
        }
        
        /// <summary>
        /// Gets paper trading holdings
        /// </summary>
        public static Dictionary<string, float> GetPaperHoldings()
        {
            return _userProfile.PaperHoldings;
        }
        
        /// <summary>
        /// Adds money to paper trading balance
        /// </summary>
        public static void AddToPaperBalance(float amount)
        {
            // There is no sign check: a negative amount lowers the balance. The result is saved
            // immediately.
            _userProfile.PaperBalance += amount;
            SaveUserProfile();
        }
        
        /// <summary>
        /// Resets paper trading balance
        /// </summary>
        public static void ResetPaperBalance()
        {
            // Restores the starting balance and empties the holdings before a single save, so the
            // file gets both changes together.
            _userProfile.PaperBalance = 10000f;
            _userProfile.PaperHoldings.Clear();
            SaveUserProfile();
            DabLogger.Info(DabLogger.LogModule.CRYPTO, "Paper balance reset to $10,000");
        }
        
        /// <summary>
        /// Clears all paper holdings (for selling all paper trades)
        /// </summary>
        public static void ClearPaperHoldings()
        {
            _userProfile.PaperHoldings.Clear();
            SaveUserProfile();
        }
        
        /// <summary>
        /// Sets a specific paper holding amount
        /// </summary>
        public static void SetPaperHolding(string symbol, float amount)
        {
            // Amounts at or below 1e-8, including negatives, count as zero and remove the key, so
            // leftover dust from selling doesn't linger. GetPaperHolding then reads 0 for that
            // symbol.
            if (amount <= 0.00000001f)
            {
                if (_userProfile.PaperHoldings.ContainsKey(symbol))
                    _userProfile.PaperHoldings.Remove(symbol);
            }
            else
            {
                _userProfile.PaperHoldings[symbol] = amount;
            }
            SaveUserProfile();
        }
        
        /// <summary>
        /// Gets a single paper holding
        /// </summary>
        public static float GetPaperHolding(string symbol)
        {
            return _userProfile.PaperHoldings.ContainsKey(symbol) ? _userProfile.PaperHoldings[symbol] : 0f;
        }
        
        /// <summary>
        /// Gets watchlist
        /// </summary>
        public static List<string> GetWatchlist()
        {
            // Returns the profile's live list. Edits made directly through it aren't written until
            // something calls SaveUserProfile; AddToWatchlist and RemoveFromWatchlist save on
            // their own.
            return _userProfile.Watchlist;
        }
        
        /// <summary>
        /// Checks if symbol is in watchlist
        /// </summary>
        public static bool IsInWatchlist(string symbol)
        {
            return _userProfile.Watchlist.Contains(symbol);
        }
        
        /// <summary>
        /// Adds symbol to watchlist
        /// </summary>
        public static void AddToWatchlist(string symbol)
        {
            // A symbol already on the list is ignored and causes no save.
            if (!_userProfile.Watchlist.Contains(symbol))
            {
                _userProfile.Watchlist.Add(symbol);
                SaveUserProfile();
            }
        }
        
        /// <summary>
        /// Removes symbol from watchlist
        /// </summary>
        public static void RemoveFromWatchlist(string symbol)
        {
            if (_userProfile.Watchlist.Contains(symbol))
            {
                // Removes the first match. Nothing is saved when the symbol wasn't listed.
                _userProfile.Watchlist.Remove(symbol);
                SaveUserProfile();
            }
        }
        
        /// <summary>
        /// Gets sort preference
        /// </summary>
        public static string GetSortPreference()
        {
            return _userProfile.SortPreference;
        }
        
        /// <summary>
        /// Sets sort preference
        /// </summary>
        public static void SetSortPreference(string pref)
        {
            // Any string is stored as given; GetSortedSymbols treats values it doesn't recognize
            // like "alpha".
            _userProfile.SortPreference = pref;
            SaveUserProfile();
        }
        
        /// <summary>
        /// Gets sorted symbols based on preference
        /// </summary>
        public static List<string> GetSortedSymbols(Dictionary<string, float> holdings = null)
        {
            // Starts from every supported coin, not just owned ones, and returns a new list on
            // each call.
            var symbols = SupportedCoins.Keys.ToList();
            
            switch (_userProfile.SortPreference)
            {
                case "price":
                    // Descending by cached price; coins without a price count as 0 and end up
                    // last.
                    symbols.Sort((a, b) => GetPrice(b).CompareTo(GetPrice(a)));
                    break;
                case "change":
                    // Descending by 24h change, so the biggest gainer comes first. Coins with no
                    // baseline read 0 and sit among the rest at that value.
                    symbols.Sort((a, b) => Get24hChange(b).CompareTo(Get24hChange(a)));
                    break;
                case "holdings":
                    // Without a holdings map, the list keeps the order in which SupportedCoins
                    // enumerates its keys, unsorted.
                    if (holdings != null)
                    {
                        symbols.Sort((a, b) =>
                        {
                            // Largest USD position first: 2 ETH at 3000 (6000) sorts ahead of 0.05
                            // BTC at 60000 (3000). Coins missing from the map count as 0.
                            float aValue = holdings.ContainsKey(a) ? holdings[a] * GetPrice(a) : 0f;
                            float bValue = holdings.ContainsKey(b) ? holdings[b] * GetPrice(b) : 0f;
                            return bValue.CompareTo(aValue);
                        });
                    }
                    break;
                case "alpha":
                default:
                    // "alpha" and any unrecognized preference sort by display name using
                    // culture-aware string comparison, not by ticker symbol.
                    symbols.Sort((a, b) => SupportedCoins[a].CompareTo(SupportedCoins[b]));
                    break;
            }
            
            return symbols;
        }
        
        #endregion
        
        #region Crypto Features - Achievements
        
        /// <summary>
        /// Gets all achievement definitions
        /// </summary>
        public static Dictionary<string, CryptoAchievement> GetAllAchievements()
        {
            // Returns the live dictionary; its objects carry the in-memory Unlocked flags that
            // UnlockAchievement sets.
            return _achievementDefinitions;
        }
        
        /// <summary>
        /// Gets unlocked achievement IDs
        /// </summary>
        public static List<string> GetUnlockedAchievements()
        {
            return _userProfile.UnlockedAchievements;
        }
        
        /// <summary>
        /// Checks if achievement is unlocked
        /// </summary>
        public static bool IsAchievementUnlocked(string id)
        {
            return _userProfile.UnlockedAchievements.Contains(id);
        }
        
        /// <summary>
        /// Unlocks an achievement and sends notification if not already unlocked
        /// </summary>
        public static bool UnlockAchievement(string id)
        {
            // Unknown ids, and ids already in the profile, return false without side effects.
            // Callers can therefore repeat checks freely, and each notification fires once per id
            // per profile.
            if (!_achievementDefinitions.ContainsKey(id))
                return false;
                
            if (_userProfile.UnlockedAchievements.Contains(id))
                return false; // Already unlocked
            
            // The id goes into the profile list before SaveUserProfile runs, so the saved file and
            // its integrity hash include it.
            _userProfile.UnlockedAchievements.Add(id);
            _achievementDefinitions[id].Unlocked = true;
            _achievementDefinitions[id].UnlockedAt = DateTime.Now;
            SaveUserProfile();
            
            DabLogger.Info(DabLogger.LogModule.CRYPTO, $"Achievement unlocked: {_achievementDefinitions[id].Name}!");
            
            // Send notification
            BankContact.NotifyAchievement(_achievementDefinitions[id].Name);
            
            // True only when this call performed a new unlock.
            return true;
        }
        
        /// <summary>
        /// Checks and unlocks achievements based on metrics
        /// </summary>
        public static void CheckAndUnlockAchievements(int totalTrades, int uniqueHoldings, float totalHoldingsValue, List<CryptoTransaction> transactions)
        {
            // Trade count achievements
            if (totalTrades >= 1) UnlockAchievement("first_trade");
            // Thresholds are cumulative: 60 trades unlock first_trade, trader_10 and trader_50 in
            // one call, each with its own notification.
            if (totalTrades >= 10) UnlockAchievement("trader_10");
            if (totalTrades >= 50) UnlockAchievement("trader_50");
            if (totalTrades >= 100) UnlockAchievement("trader_100");
            
            // Diversification
            if (uniqueHoldings >= 5) UnlockAchievement("diversified");
            
            // Whale status
            if (totalHoldingsValue >= 10000) UnlockAchievement("whale");
            
            // Time-based
            var currentHour = DateTime.Now.Hour;
            // Uses the hour of the local clock at the moment of the call, 0 to 23.
            if (currentHour < 6) UnlockAchievement("early_bird");
            if (currentHour >= 0 && currentHour < 5) UnlockAchievement("night_owl");
            
            // Paper trading profit
            if (_userProfile.PaperTradingMode && _userProfile.PaperBalance >= 50000)
                UnlockAchievement("paper_master");
                
            // Prediction achievements
            if (_userProfile.TotalPredictions >= 1) UnlockAchievement("prediction_first");
            // The prediction checks read the profile, not the arguments, which is why
            // ResolvePredictions can call this method with zeros and null.
            if (_userProfile.TotalPredictions >= 10) UnlockAchievement("predictions_10");
            if (_userProfile.TotalPredictions >= 50) UnlockAchievement("predictions_50");
            if (_userProfile.TotalPredictions >= 100) UnlockAchievement("predictions_100");
            
            // Prediction wins
            if (_userProfile.WinningPredictions >= 1) UnlockAchievement("prediction_win_first");
            // Win thresholds use the cumulative WinningPredictions count; win streaks are checked
            // separately in ResolvePredictions.
            if (_userProfile.WinningPredictions >= 5) UnlockAchievement("predictor_5");
            if (_userProfile.WinningPredictions >= 10) UnlockAchievement("predictor_10");
            if (_userProfile.WinningPredictions >= 25) UnlockAchievement("predictor_25");
            if (_userProfile.WinningPredictions >= 50) UnlockAchievement("predictor_50");
            
            // First loss achievement
            if (_userProfile.LosingPredictions >= 1) UnlockAchievement("prediction_lose_first");
            
            // Prediction profit achievements
            if (_userProfile.LifetimePredictionProfit >= 1000) UnlockAchievement("prediction_profit_1k");
            if (_userProfile.LifetimePredictionProfit >= 10000) UnlockAchievement("prediction_profit_10k");
            
            // Cash out achievements
            if (_userProfile.TotalCashouts >= 1) UnlockAchievement("first_cashout");
        }
        
        /// <summary>
        /// Gets progress toward an achievement (returns current value)
        /// </summary>
        public static int GetAchievementProgress(string achievementId)
        {
            // Maps an achievement id to the profile counter its unlock check uses, so several ids
            // share one counter. Unknown ids return 0.
            switch (achievementId)
            {
                case "first_trade":
                case "trader_10":
                case "trader_50":
                case "trader_100":
                    return _userProfile.TotalTrades;
                    
                case "prediction_first":
                case "predictions_10":
                case "predictions_50":
                case "predictions_100":
                    return _userProfile.TotalPredictions;
                    
                case "predictor_5":
                case "prediction_win_first":
                case "predictor_10":
                case "predictor_25":
                case "predictor_50":
                    return _userProfile.WinningPredictions;
                    
                case "prediction_lose_first":
                    return _userProfile.LosingPredictions;
                    
                case "prediction_profit_1k":
                case "prediction_profit_10k":
                    // Lifetime profit can go negative after losses. It is clamped at 0 and then
                    // truncated: -250.7 gives 0, and 1234.9 gives 1234.
                    return (int)Math.Max(0, _userProfile.LifetimePredictionProfit);
                    
                case "first_cashout":
                    return _userProfile.TotalCashouts;
                    
                case "cashout_1k":
                    return 0;
                    
                // Paper balance counts as progress only while paper mode is on. The cast
                // truncates, so 12345.67 gives 12345.
                case "paper_master":
                    // Check if paper trading profit target
                    if (!_userProfile.PaperTradingMode)
                        return 0;
                    // Return paper balance as proxy for progress
                    return (int)_userProfile.PaperBalance;
                    
                default:
                    return 0;
            }
        }
        
        #endregion
        
        #region Crypto Features - Price Predictions
        
        /// <summary>
        /// Gets all active (unresolved) predictions
        /// </summary>
        public static List<PricePrediction> GetActivePredictions()
        {
            // Builds a new list on each call, but its items are the same prediction objects that
            // ResolvePredictions updates in place.
            return _activePredictions.Where(p => !p.IsResolved).ToList();
        }
        
        /// <summary>
        /// Gets all predictions including resolved
        /// </summary>
        public static List<PricePrediction> GetAllPredictions()
        {
            // Returns the stored list itself, resolved entries included.
            return _activePredictions;
        }
        
        /// <summary>
        /// Creates a new price prediction
        /// </summary>
        public static PricePrediction CreatePrediction(string symbol, string direction, float wager)
        {
            // A prediction needs a fetched price for the symbol and a positive wager; otherwise
            // null is returned and nothing is recorded. Direction isn't validated here, and at
            // resolution only the exact strings "UP" and "DOWN" can win.
            if (!_prices.ContainsKey(symbol) || wager <= 0)
                return null;
                
            // PredictionId, PredictionTime and ExpiryTime aren't assigned here, so they come from
            // PricePrediction's own initialization.
            var prediction = new PricePrediction
            {
                Symbol = symbol,
                Direction = direction,
                PriceAtPrediction = _prices[symbol],
                WagerAmount = wager
            };
            
            // Only the prediction list and TotalPredictions change here; this method adjusts no
            // balance. Both files are rewritten right away.
            _activePredictions.Add(prediction);
            _userProfile.TotalPredictions++;
            SavePredictions();
            SaveUserProfile();
            
            return prediction;
        }
        
        /// <summary>
        /// Resolves predictions that have expired
        /// </summary>
        public static void ResolvePredictions()
        {
            // One timestamp serves the whole pass, so every expiry is compared against the same
            // moment.
            var now = DateTime.Now;
            
            // Selects unresolved predictions whose expiry has passed. The loop changes the
            // prediction objects but not the list, so the lazy query can be enumerated while
            // resolving.
            foreach (var pred in _activePredictions.Where(p => !p.IsResolved && now >= p.ExpiryTime))
            {
                // Without a cached price, the prediction stays unresolved and is retried on the
                // next call.
                if (!_prices.ContainsKey(pred.Symbol))
                    continue;
                
                pred.PriceAtResolution = _prices[pred.Symbol];
                pred.IsResolved = true;
                _userProfile.ResolvedPredictions++;
                
                // Check for draw condition (0% price change)
                float priceChange = Math.Abs(pred.PriceAtResolution - pred.PriceAtPrediction);
                // The test is exact float equality: 100.00 to 100.00 is a draw, while 100.00 to
                // 100.01 is decided normally.
                if (priceChange == 0f) // Only an unchanged price is flat, whatever the coin's price
                {
                    // A draw is stored as not won, yet neither WinningPredictions nor
                    // LosingPredictions changes. The refund credits TotalPredictionEarnings
                    // without touching LifetimePredictionProfit.
                    pred.Won = false;
                    
                    // Draw - refund the wager
                    _userProfile.TotalPredictionEarnings += pred.WagerAmount;
                    // A draw resets the streak
                    _userProfile.PredictionWinStreak = 0;
                    
                    DabLogger.Info(DabLogger.LogModule.CRYPTO, $"Prediction DRAW (0% change). Refunded ${pred.WagerAmount:N2}");
                }
                else
                {
                    // Normal win/loss logic
                    bool priceWentUp = pred.PriceAtResolution > pred.PriceAtPrediction;
                    
                    // Equal prices were handled as a draw above, so "not up" here means the price
                    // fell. A direction other than "UP" or "DOWN" loses.
                    pred.Won = (pred.Direction == "UP" && priceWentUp) || (pred.Direction == "DOWN" && !priceWentUp);
                    
                    if (pred.Won)
                    {
                        // A wager of 100 returns 180, a profit of 80. Earnings rise by 180 and
                        // lifetime profit by 80.
                        float totalReturn = pred.WagerAmount * 1.8f; // 80% profit
                        float profit = totalReturn - pred.WagerAmount;
                        
                        _userProfile.TotalPredictionEarnings += totalReturn;
                        _userProfile.LifetimePredictionProfit += profit;
                        _userProfile.WinningPredictions++;
                        _userProfile.PredictionWinStreak++;
                        
                        // BestWinStreak only ever moves upward; the current streak drops to 0 on a
                        // loss or draw.
                        if (_userProfile.PredictionWinStreak > _userProfile.BestWinStreak)
                        {
                            _userProfile.BestWinStreak = _userProfile.PredictionWinStreak;
                        }
                        
                        // Fortune Teller achievement: 5 wins in a row
                        if (_userProfile.PredictionWinStreak >= 5)
                        {
                            // Every win at a streak of 5 or more asks again, but UnlockAchievement
                            // ignores repeats, so the notification appears once.
                            UnlockAchievement("fortune_teller");
                        }
                        
                        BankContact.NotifyPredictionWin(pred.Symbol, pred.Direction, totalReturn);
                        DabLogger.Info(DabLogger.LogModule.CRYPTO, $"Prediction WON! +${totalReturn:N2} (profit ${profit:N2}). Streak: {_userProfile.PredictionWinStreak}");
                    }
                    else
                    {
                        // A loss takes the whole wager off lifetime profit (a wager of 50 gives
                        // -50) and leaves TotalPredictionEarnings unchanged.
                        _userProfile.LifetimePredictionProfit -= pred.WagerAmount;
                        _userProfile.LosingPredictions++;
                        _userProfile.PredictionWinStreak = 0; // Reset streak on loss
                        
                        BankContact.NotifyPredictionLoss(pred.Symbol, pred.Direction, pred.WagerAmount);
                        DabLogger.Info(DabLogger.LogModule.CRYPTO, $"Prediction LOST. Lost ${pred.WagerAmount:N2}");
                    }
                }
                
                // Check achievements after win/loss
                CheckAndUnlockAchievements(0, 0, 0, null); // Will use _userProfile values
            }
            
            // Both files are rewritten on every call, even when nothing resolved.
            SavePredictions();
            SaveUserProfile();
        }
        
        #endregion
        
        #region Price & Portfolio Alerts
        
        /// <summary>
        /// Check price and portfolio value alerts
        /// </summary>
        public static void CheckPriceAndPortfolioAlerts()
        {
            // Check every 30 seconds to avoid spam
            if ((DateTime.Now - _lastPortfolioNotificationTime).TotalSeconds < 30)
                return;
            
            // The stamp moves before any work, so the 30-second window starts even when the checks
            // below find nothing.
            _lastPortfolioNotificationTime = DateTime.Now;
            
            // Check portfolio value changes
            float currentValue = GetTotalPortfolioValue();
            
            // Both the stored and the current value must be positive to compare. Otherwise the
            // current value becomes the baseline, so the first run after a reset, or with an empty
            // portfolio, only records.
            if (_lastPortfolioValue > 0 && currentValue > 0)
            {
                float changeUsd = currentValue - _lastPortfolioValue;
                // Example: 1000 to 1060 gives changeUsd 60 and 6%, which is enough to notify; 1000
                // to 1040 (4%) stays silent.
                float changePercent = (changeUsd / _lastPortfolioValue) * 100f;
                
                // Notify if portfolio changed by 5% or more
                if (Math.Abs(changePercent) >= 5f && BankController.NotifyPortfolioChanges)
                {
                    BankContact.NotifyPortfolioChange(currentValue, changeUsd, changePercent, 0f);
                    // The baseline moves only when a notification is sent. With portfolio
                    // notifications switched off it stays fixed, and the computed change keeps
                    // growing against it.
                    _lastPortfolioValue = currentValue;
                }
            }
            else
            {
                _lastPortfolioValue = currentValue;
            }
            
            // Check individual crypto price alerts (5% change)
            if (BankController.NotifyCryptoPriceAlerts)
            {
                // These alerts cover every fetched coin, not only owned ones. CheckPriceAlerts,
                // which FetchPrices calls just before this method, covers owned coins with its own
                // baselines, so one move can raise an alert from each.
                CheckCryptoPriceAlerts();
            }
        }
        
        /// <summary>
        /// Check if any crypto price changed by 5% and notify
        /// </summary>
        private static void CheckCryptoPriceAlerts()
        {
            // Walks the cached prices, so coins that were never fetched are absent.
            foreach (var kvp in _prices)
            {
                string symbol = kvp.Key;
                float currentPrice = kvp.Value;
                
                if (!_lastNotifiedPrices.ContainsKey(symbol))
                {
                    // The first sighting records a baseline without alerting.
                    _lastNotifiedPrices[symbol] = currentPrice;
                    continue;
                }
                
                float lastPrice = _lastNotifiedPrices[symbol];
                // A zero baseline is skipped to avoid dividing by zero.
                if (lastPrice <= 0) continue;
                
                float percentChange = ((currentPrice - lastPrice) / lastPrice) * 100f;
                
                // Notify if price changed by 5% or more
                if (Math.Abs(percentChange) >= 5f)
                {
                    // Same rule as CheckPriceAlerts: a move of 5% either way from the last alerted
                    // price fires and resets the baseline to the current price.
                    BankContact.NotifyCryptoPriceAlert(symbol, lastPrice, currentPrice, percentChange);
                    _lastNotifiedPrices[symbol] = currentPrice;
                }
            }
        }
        
        /// <summary>
        /// Reset portfolio tracking (when user logs in/out)
        /// </summary>
        public static void ResetPortfolioTracking()
        {
            // Restarts both baselines of this pair of checks from the present, so earlier movement
            // doesn't trigger alerts right after the switch. The portfolio baseline is taken from
            // the current context's holdings. _lastAlertedPrices, used by CheckPriceAlerts, isn't
            // touched here.
            _lastPortfolioValue = GetTotalPortfolioValue();
            _lastPortfolioNotificationTime = DateTime.Now;
            _lastNotifiedPrices.Clear();
            
            // Store current prices as baseline
            foreach (var kvp in _prices)
            {
                _lastNotifiedPrices[kvp.Key] = kvp.Value;
            }
        }
        
        #endregion
        
        #region Crypto Features - News Feed
        
        /// <summary>
        /// Gets the crypto news feed
        /// </summary>
        public static List<CryptoNewsItem> GetNewsFeed()
        {
            // Returns the live list, newest item first.
            return _newsFeed;
        }
        
        /// <summary>
        /// Generates realistic crypto news items
        /// </summary>
        public static void GenerateNews()
        {
            // Only generate new news every 5 minutes
            if ((DateTime.Now - _lastNewsGeneration).TotalMinutes < 5)
                return;
                
            // The stamp is set before generating, so any call within the next five minutes returns
            // at once.
            _lastNewsGeneration = DateTime.Now;
            
            // Each tuple holds a headline, a target (a coin symbol or "MARKET") and a sentiment,
            // passed positionally to CryptoNewsItem.
            var newsTemplates = new List<(string, string, string)>
            {
                ("Major institution announces crypto investment fund", "MARKET", "BULLISH"),
                ("Bitcoin ETF sees record inflows", "BTC", "BULLISH"),
                ("Ethereum upgrade promises faster transactions", "ETH", "BULLISH"),
                ("Solana DeFi ecosystem hits new milestone", "SOL", "BULLISH"),
                ("Cardano smart contracts adoption accelerates", "ADA", "BULLISH"),
                ("Dogecoin accepted by major retailer", "DOGE", "BULLISH"),
                ("BNB burn event larger than expected", "BNB", "BULLISH"),
                ("XRP wins key regulatory battle", "XRP", "BULLISH"),
                ("Crypto adoption in emerging markets surges", "MARKET", "BULLISH"),
                ("Major bank launches crypto custody service", "MARKET", "BULLISH"),
                ("Regulatory concerns mount in key markets", "MARKET", "BEARISH"),
                ("Large wallet moves millions to exchange", "BTC", "BEARISH"),
                ("Network congestion causes transaction delays", "ETH", "BEARISH"),
                ("Security vulnerability discovered in DeFi protocol", "MARKET", "BEARISH"),
                ("Mining difficulty reaches all-time high", "BTC", "BEARISH"),
                ("Whale sells significant portion of holdings", "MARKET", "BEARISH"),
                ("Exchange reports suspicious activity", "MARKET", "BEARISH"),
                ("Competing blockchain gains market share", "SOL", "BEARISH"),
                ("Crypto market consolidates after volatile week", "MARKET", "NEUTRAL"),
                ("New stablecoin regulations proposed", "USDC", "NEUTRAL"),
                ("Blockchain conference announces speaker lineup", "MARKET", "NEUTRAL"),
                ("Trading volume remains steady", "MARKET", "NEUTRAL"),
                ("Developer activity increases across chains", "MARKET", "NEUTRAL"),
            };
            
            // A new Random is created on each call.
            var random = new System.Random();
            
            // Generate 1-3 new news items
            int newItems = random.Next(1, 4);
            // Next(1, 4) gives 1 to 3 items because the upper bound is exclusive. Templates are
            // drawn with replacement, so one headline can appear twice in a batch.
            for (int i = 0; i < newItems; i++)
            {
                var template = newsTemplates[random.Next(newsTemplates.Count)];
                var news = new CryptoNewsItem(template.Item1, template.Item2, template.Item3);
                
                // Insert at beginning (most recent first)
                _newsFeed.Insert(0, news);
            }
            
            // Trim to max size
            while (_newsFeed.Count > MAX_NEWS)
            {
                // Removes from the end, where the oldest items are. Example: 19 existing plus 3
                // new makes 22, so two are dropped.
                _newsFeed.RemoveAt(_newsFeed.Count - 1);
            }
        }
        
        #endregion
        
        #region Crypto Features - Performance & Metrics
        
        /// <summary>
        /// Calculates portfolio performance metrics
        /// </summary>
        public static (float currentValue, float totalInvested, float unrealizedPL, float returnPercent) CalculatePortfolioMetrics(List<CryptoHolding> holdings, List<CryptoTransaction> transactions)
        {
            // Values each holding at the cached price and its cost at AvgBuyPrice. Example: 2 ETH
            // bought at 2500 and now at 3000 give value 6000, invested 5000, P/L 1000 and a 20%
            // return.
            float currentValue = 0f;
            float totalInvested = 0f;
            
            foreach (var holding in holdings)
            {
                float currentPrice = GetPrice(holding.Symbol);
                currentValue += holding.Amount * currentPrice;
                totalInvested += holding.Amount * holding.AvgBuyPrice;
            }
            
            float unrealizedPL = currentValue - totalInvested;
            // With nothing invested, the return is 0% instead of a division by zero.
            float returnPercent = totalInvested > 0 ? (unrealizedPL / totalInvested) * 100f : 0f;
            
            return (currentValue, totalInvested, unrealizedPL, returnPercent);
        }
        
        /// <summary>
        /// Calculates portfolio allocation percentages
        /// </summary>
        public static Dictionary<string, float> CalculateAllocation(List<CryptoHolding> holdings)
        {
            // The first pass stores each holding's USD value and sums them; the second pass turns
            // those values into percentages of the total.
            var allocation = new Dictionary<string, float>();
            float totalValue = 0f;
            
            foreach (var holding in holdings)
            {
                float currentPrice = GetPrice(holding.Symbol);
                float value = holding.Amount * currentPrice;
                allocation[holding.Symbol] = value;
                totalValue += value;
            }
            
            // Convert to percentages
            if (totalValue > 0)
            {
                // The keys are copied first because assigning through the indexer while
                // enumerating the same dictionary's Keys can invalidate the enumerator.
                foreach (var symbol in allocation.Keys.ToList())
                {
                    // Example: a 30 USD holding in a 120 USD portfolio becomes 25.
                    allocation[symbol] = (allocation[symbol] / totalValue) * 100f;
                }
            }
            
            // With a total of 0 (no prices yet, or no holdings) the map holds raw values, all 0,
            // rather than percentages.
            return allocation;
        }
        
        #endregion
        
        /// <summary>
        /// Updates portfolio value history for a symbol
        /// </summary>
        public static void UpdatePortfolioValue(string symbol, float cryptoAmount)
        {
            // Needs a positive amount and a cached price; otherwise no point is added.
            if (cryptoAmount <= 0 || !_prices.ContainsKey(symbol))
                return;
            
            float currentPrice = _prices[symbol];
            float usdValue = cryptoAmount * currentPrice;
            
            if (!_portfolioValueHistory.ContainsKey(symbol))
                _portfolioValueHistory[symbol] = new List<PricePoint>();
            
            var history = _portfolioValueHistory[symbol];
            var now = DateTime.Now;
            
            // Only add if value changed significantly or time passed
            if (history.Count == 0 || 
                Math.Abs(history[history.Count - 1].Price - usdValue) > 0.01f ||
                (now - history[history.Count - 1].Timestamp).TotalSeconds > 30)
            {
                // A point is added for the first sample, for a change of more than one cent, or
                // when over 30 seconds have passed since the last point. Example: 100.00 followed
                // by 100.005 ten seconds later adds nothing.
                history.Add(new PricePoint(now, usdValue));
                // The oldest point drops once the list passes MAX_HISTORY.
                if (history.Count > MAX_HISTORY)
                    history.RemoveAt(0);
                
                // The whole history file is rewritten for each added point.
                SavePortfolioValueHistory();
            }
        }
        
        /// <summary>
        /// Checks if prices are available
        /// </summary>
        public static bool HasPrices()
        {
            return _prices.Count > 0;
        }
        
        /// <summary>
        /// Gets the last update time
        /// </summary>
        public static DateTime LastUpdate()
        {
            return _lastUpdate;
        }
        
        /// <summary>
        /// Sets the current user and loads their portfolio value history
        /// </summary>
        public static void SetUserContext(string accountsPath, string username)
        {
            // Both fields must be set before the loads, since each load returns early while either
            // is empty. LoadUserProfile replaces the profile and LoadPredictions clears its list
            // before reading, while Load24hPrices adds baselines into the existing maps.
            _currentAccountsPath = accountsPath;
            _currentUser = username;
            LoadPortfolioValueHistory();
            LoadUserProfile();
            LoadPredictions();
            Load24hPrices();
        }
        
        /// <summary>
        /// Saves portfolio value history to file
        /// </summary>
        public static void SavePortfolioValueHistory()
        {
            // Without a user context nothing is written and no error is reported.
            if (string.IsNullOrEmpty(_currentAccountsPath) || string.IsNullOrEmpty(_currentUser))
                return;
                
            try
            {
                // In this method the accounts path is checked only for emptiness; the file
                // location comes from AccountPaths and the user name.
                var userDir = AccountPaths.UserDir(_currentUser);
                string filePath = AccountPaths.CryptoPortfolioHistory(userDir);
                var lines = new List<string>();
                
                foreach (var kvp in _portfolioValueHistory)
                {
                    foreach (var point in kvp.Value)
                    {
                        // One line per point: symbol, round-trip ("O") timestamp and
                        // invariant-culture value, separated by '|'. This lets the file read back
                        // the same way under any current culture.
                        lines.Add($"{kvp.Key}|{point.Timestamp:O}|{point.Price.ToString(CultureInfo.InvariantCulture)}");
                    }
                }
                
                // Overwrites the file with the full in-memory history of every symbol.
                File.WriteAllLines(filePath, lines);
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.CRYPTO, "Failed to save portfolio history", ex);
            }
        }
        
        /// <summary>
        /// Loads portfolio value history from file
        /// </summary>
        public static void LoadPortfolioValueHistory()
        {
            if (string.IsNullOrEmpty(_currentAccountsPath) || string.IsNullOrEmpty(_currentUser))
                return;
                
            try
            {
                var userDir = AccountPaths.UserDir(_currentUser);
                string filePath = AccountPaths.CryptoPortfolioHistory(userDir);
                // A missing file returns before Clear, so the in-memory history stays as it was.
                if (!File.Exists(filePath))
                    return;
                
                _portfolioValueHistory.Clear();
                var lines = File.ReadAllLines(filePath);
                
                foreach (var line in lines)
                {
                    var parts = line.Split('|');
                    // Lines without exactly three fields, or with an unparsable timestamp or
                    // value, are skipped rather than failing the load.
                    if (parts.Length == 3)
                    {
                        string symbol = parts[0];
                        if (DateTime.TryParse(parts[1], out var timestamp) &&
                            float.TryParse(parts[2], NumberStyles.Any, CultureInfo.InvariantCulture, out var usdValue))
                        {
                            if (!_portfolioValueHistory.ContainsKey(symbol))
                                _portfolioValueHistory[symbol] = new List<PricePoint>();
                            _portfolioValueHistory[symbol].Add(new PricePoint(timestamp, usdValue));
                        }
                    }
                }
                
                // Trim to max history
                foreach (var kvp in _portfolioValueHistory)
                {
                    // Keeps only the newest MAX_HISTORY points per symbol.
                    while (kvp.Value.Count > MAX_HISTORY)
                        kvp.Value.RemoveAt(0);
                }
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.CRYPTO, "Failed to load portfolio history", ex);
            }
        }
        
        /// <summary>
        /// Saves user profile and preferences
        /// </summary>
        public static void SaveUserProfile()
        {
            if (string.IsNullOrEmpty(_currentAccountsPath) || string.IsNullOrEmpty(_currentUser))
                return;
                
            try
            {
                var userDir = AccountPaths.UserDir(_currentUser);
                string filePath = AccountPaths.CryptoProfile(userDir);
                
                // Compute integrity hash
                var contentToHash = $"{_userProfile.PaperBalance}|{_userProfile.TotalPredictionEarnings}|" +
                    $"{_userProfile.LifetimePredictionProfit}|{_userProfile.WinningPredictions}|" +
                    $"{_userProfile.LosingPredictions}|{_userProfile.TotalCashouts}|" +
                    $"{_userProfile.BestWinStreak}|{string.Join(",", _userProfile.UnlockedAchievements)}|" +
                    $"{string.Join(",", _userProfile.CashedOutAchievements ?? new List<string>())}|{_currentUser}";
                // The hash covers the encrypted money and prediction fields, both achievement
                // lists and the user name. Interpolation formats the floats with the current
                // culture here, unlike the invariant text stored in the file. LoadUserProfile
                // rebuilds this exact string from the parsed values, so any change to its fields,
                // order or formatting must be mirrored there, or existing profiles fail
                // verification. TotalTrades, TotalPredictions, WinStreak, the watchlist and paper
                // holdings aren't part of it.
                var newHash = ComputeSecureHash(contentToHash);
                
                // Encrypt sensitive fields
                string encPaperBalance = EncryptValue(_userProfile.PaperBalance.ToString(CultureInfo.InvariantCulture));
                // These fields are written as invariant-culture text and then AES-encrypted to
                // Base64; the other fields are stored as plain text.
                string encTotalEarnings = EncryptValue(_userProfile.TotalPredictionEarnings.ToString(CultureInfo.InvariantCulture));
                string encLifetimeProfit = EncryptValue(_userProfile.LifetimePredictionProfit.ToString(CultureInfo.InvariantCulture));
                string encWinningPreds = EncryptValue(_userProfile.WinningPredictions.ToString());
                string encLosingPreds = EncryptValue(_userProfile.LosingPredictions.ToString());
                string encCashouts = EncryptValue(_userProfile.TotalCashouts.ToString());
                string encBestStreak = EncryptValue(_userProfile.BestWinStreak.ToString());
                
                // One "Key|value" line per field. LoadUserProfile matches on the key, so line
                // order doesn't matter, and it checks the hash only after reading every line.
                var lines = new List<string>
                {
                    $"PaperMode|{_userProfile.PaperTradingMode}",
                    $"PaperBalance|{encPaperBalance}",
                    $"TotalTrades|{_userProfile.TotalTrades}",
                    $"WinningPredictions|{encWinningPreds}",
                    $"LosingPredictions|{encLosingPreds}",
                    $"TotalPredictions|{_userProfile.TotalPredictions}",
                    $"ResolvedPredictions|{_userProfile.ResolvedPredictions}",
                    $"PredictionEarnings|{encTotalEarnings}",
                    $"LifetimeProfit|{encLifetimeProfit}",
                    $"TotalCashouts|{encCashouts}",
                    $"WinStreak|{_userProfile.PredictionWinStreak}",
                    $"BestWinStreak|{encBestStreak}",
                    $"SortPref|{_userProfile.SortPreference}",
                    $"Watchlist|{string.Join(",", _userProfile.Watchlist)}",
                    $"Achievements|{string.Join(",", _userProfile.UnlockedAchievements)}",
                    $"CashedOutAchievements|{string.Join(",", _userProfile.CashedOutAchievements ?? new List<string>())}",
                    $"IntegrityHash|{newHash}"
                };
                
                // Add paper holdings with encryption
                foreach (var holding in _userProfile.PaperHoldings)
                {
                    // Paper holdings follow as "PaperHolding|symbol|encrypted amount", the only
                    // three-field lines in the file.
                    string encAmount = EncryptValue(holding.Value.ToString(CultureInfo.InvariantCulture));
                    lines.Add($"PaperHolding|{holding.Key}|{encAmount}");
                }
                
                File.WriteAllLines(filePath, lines);
                // The cached hash is updated only after the file was written; if writing throws,
                // the previous value stays.
                _lastProfileHash = newHash;
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.CRYPTO, "Failed to save user profile", ex);
            }
        }
        
        /// <summary>
        /// Gets an AES encryption key based on username
        /// </summary>
        private static string GetEncryptionKey()
        {
            // The string is built from the current user name, and EncryptValue and DecryptValue
            // derive their key bytes from it. Changing it makes earlier saved values unreadable:
            // decryption usually fails, and the value comes back as its Base64 text, which then
            // fails to parse.
            return $"CRYPTO_KEY_PREFIX_{_currentUser}_CRYPTO_KEY_SUFFIX";
        }
        
        /// <summary>
        /// Encrypts a value using AES
        /// </summary>
        private static string EncryptValue(string value)
        {
            try
            {
                string key = GetEncryptionKey();
                // Copies at most the first 16 UTF-8 bytes of the key string into a 16-byte buffer.
                // That buffer serves as both the AES-128 key and the IV, so a given value under a
                // given key always encrypts to the same text.
                byte[] iv = new byte[16];
                byte[] keyBytes = System.Text.Encoding.UTF8.GetBytes(key);
                Array.Copy(keyBytes, iv, Math.Min(keyBytes.Length, 16));
                
                using (var aes = System.Security.Cryptography.Aes.Create())
                {
                    aes.Key = iv;
                    aes.IV = iv;
                    aes.Mode = System.Security.Cryptography.CipherMode.CBC;
                    aes.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
                    
                    using (var encryptor = aes.CreateEncryptor())
                    {
                        byte[] data = System.Text.Encoding.UTF8.GetBytes(value);
                        // PKCS7 padding rounds up to whole 16-byte blocks, so a short value like
                        // "10000" becomes 16 bytes, or 24 Base64 characters.
                        byte[] encrypted = encryptor.TransformFinalBlock(data, 0, data.Length);
                        return Convert.ToBase64String(encrypted);
                    }
                }
            }
            catch
            {
                // The caller can't tell this happened. DecryptValue's own fallback hands such text
                // back unchanged when it can't be decoded, so a plain number written here can
                // still parse on load.
                return value; // Fallback to unencrypted if encryption fails
            }
        }
        
        /// <summary>
        /// Decrypts a value using AES
        /// </summary>
        private static string DecryptValue(string encrypted)
        {
            try
            {
                string key = GetEncryptionKey();
                // Builds the same key and IV as EncryptValue; the two must stay identical, or
                // saved fields become unreadable.
                byte[] iv = new byte[16];
                byte[] keyBytes = System.Text.Encoding.UTF8.GetBytes(key);
                Array.Copy(keyBytes, iv, Math.Min(keyBytes.Length, 16));
                
                using (var aes = System.Security.Cryptography.Aes.Create())
                {
                    aes.Key = iv;
                    aes.IV = iv;
                    aes.Mode = System.Security.Cryptography.CipherMode.CBC;
                    aes.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
                    
                    using (var decryptor = aes.CreateDecryptor())
                    {
                        // Invalid Base64, or a padding error after decryption, throws and lands in
                        // the catch below.
                        byte[] data = Convert.FromBase64String(encrypted);
                        byte[] decrypted = decryptor.TransformFinalBlock(data, 0, data.Length);
                        return System.Text.Encoding.UTF8.GetString(decrypted);
                    }
                }
            }
            catch
            {
                return encrypted; // Return as-is if decryption fails
            }
        }
        
        /// <summary>
        /// Computes SHA256 hash of crypto data
        /// </summary>
        private static string ComputeSecureHash(string content)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                // Fixed text is wrapped around the content before hashing. Save and load both go
                // through this method, so changing that text invalidates every stored hash.
                var saltedContent = $"HASH_SALT_PREFIX_{content}_HASH_SALT_SUFFIX";
                var hashBytes = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(saltedContent));
                return Convert.ToBase64String(hashBytes);
            }
        }
        
        /// <summary>
        /// Checks whether profile tampering was detected
        /// </summary>
        public static bool IsProfileTampered()
        {
            return _profileTampered;
        }
        
        /// <summary>
        /// Sets tamper detection callback
        /// </summary>
        public static void SetTamperCallback(Action callback)
        {
            // Replaces any earlier callback; passing null clears it.
            _onTamperDetected = callback;
        }
        
        /// <summary>
        /// Loads user profile and preferences
        /// </summary>
        private static void LoadUserProfile()
        {
            if (string.IsNullOrEmpty(_currentAccountsPath) || string.IsNullOrEmpty(_currentUser))
                return;
                
            // A fresh profile replaces the old one before reading, even when no file exists.
            // Fields absent from the file keep CryptoUserProfile's defaults, and nothing carries
            // over from a previous user.
            _userProfile = new CryptoUserProfile();
            _profileTampered = false;
            
            try
            {
                var userDir = AccountPaths.UserDir(_currentUser);
                string filePath = AccountPaths.CryptoProfile(userDir);
                if (!File.Exists(filePath))
                    return;
                
                var lines = File.ReadAllLines(filePath);
                string savedHash = "";
                
                foreach (var line in lines)
                {
                    // Values are split on '|', and most keys use only parts[1], so a value
                    // containing '|' arrives cut short.
                    var parts = line.Split('|');
                    // Lines without a '|' are ignored, and unknown keys fall through the switch
                    // without effect.
                    if (parts.Length < 2) continue;
                    
                    switch (parts[0])
                    {
                        case "PaperMode":
                            // TryParse writes its out field even on failure, setting false or 0,
                            // so a garbled value replaces the profile default rather than leaving
                            // it in place.
                            bool.TryParse(parts[1], out _userProfile.PaperTradingMode);
                            break;
                        case "PaperBalance":
                            // Encrypted fields are decrypted first; text that can't be decrypted
                            // is passed on as is and parsed directly.
                            float.TryParse(DecryptValue(parts[1]), NumberStyles.Any, CultureInfo.InvariantCulture, out _userProfile.PaperBalance);
                            break;
                        case "TotalTrades":
                            int.TryParse(parts[1], out _userProfile.TotalTrades);
                            break;
                        case "WinningPredictions":
                            int.TryParse(DecryptValue(parts[1]), out _userProfile.WinningPredictions);
                            break;
                        case "LosingPredictions":
                            int.TryParse(DecryptValue(parts[1]), out _userProfile.LosingPredictions);
                            break;
                        case "TotalPredictions":
                            int.TryParse(parts[1], out _userProfile.TotalPredictions);
                            break;
                        case "ResolvedPredictions":
                            int.TryParse(parts[1], out _userProfile.ResolvedPredictions);
                            break;
                        case "PredictionEarnings":
                            float.TryParse(DecryptValue(parts[1]), NumberStyles.Any, CultureInfo.InvariantCulture, out _userProfile.TotalPredictionEarnings);
                            break;
                        case "LifetimeProfit":
                            float.TryParse(DecryptValue(parts[1]), NumberStyles.Any, CultureInfo.InvariantCulture, out _userProfile.LifetimePredictionProfit);
                            break;
                        case "TotalCashouts":
                            int.TryParse(DecryptValue(parts[1]), out _userProfile.TotalCashouts);
                            break;
                        case "WinStreak":
                            int.TryParse(parts[1], out _userProfile.PredictionWinStreak);
                            break;
                        case "BestWinStreak":
                            int.TryParse(DecryptValue(parts[1]), out _userProfile.BestWinStreak);
                            break;
                        case "SortPref":
                            _userProfile.SortPreference = parts[1];
                            break;
                        case "Watchlist":
                            // An empty value keeps the default list instead of producing an empty
                            // one, and blank entries from doubled commas are dropped.
                            if (!string.IsNullOrEmpty(parts[1]))
                                _userProfile.Watchlist = parts[1].Split(',').Where(s => !string.IsNullOrEmpty(s)).ToList();
                            break;
                        case "Achievements":
                            if (!string.IsNullOrEmpty(parts[1]))
                                _userProfile.UnlockedAchievements = parts[1].Split(',').Where(s => !string.IsNullOrEmpty(s)).ToList();
                            break;
                        case "CashedOutAchievements":
                            if (!string.IsNullOrEmpty(parts[1]))
                                _userProfile.CashedOutAchievements = parts[1].Split(',').Where(s => !string.IsNullOrEmpty(s)).ToList();
                            break;
                        case "PaperHolding":
                            // A holding needs three fields and a parsable amount; other
                            // PaperHolding lines are skipped.
                            if (parts.Length >= 3 && float.TryParse(DecryptValue(parts[2]), NumberStyles.Any, CultureInfo.InvariantCulture, out var ph))
                                _userProfile.PaperHoldings[parts[1]] = ph;
                            break;
                        case "IntegrityHash":
                            savedHash = parts[1];
                            break;
                    }
                }
                
                // Verification runs only when the file carries an IntegrityHash line.
                if (!string.IsNullOrEmpty(savedHash))
                {
                    var contentToHash = $"{_userProfile.PaperBalance}|{_userProfile.TotalPredictionEarnings}|" +
                        $"{_userProfile.LifetimePredictionProfit}|{_userProfile.WinningPredictions}|" +
                        $"{_userProfile.LosingPredictions}|{_userProfile.TotalCashouts}|" +
                        $"{_userProfile.BestWinStreak}|{string.Join(",", _userProfile.UnlockedAchievements)}|" +
                        $"{string.Join(",", _userProfile.CashedOutAchievements ?? new List<string>())}|{_currentUser}";
                    // Rebuilt from the values just parsed, in the same order and formatting that
                    // SaveUserProfile uses.
                    var expectedHash = ComputeSecureHash(contentToHash);
                    
                    // On a mismatch the values already read stay in the profile. The flag is set,
                    // the callback fires, and the method returns before caching the hash or
                    // logging a normal load.
                    if (savedHash != expectedHash)
                    {
                        DabLogger.SecurityTamperDetected("CryptoProfile");
                        _profileTampered = true;
                        _onTamperDetected?.Invoke();
                        return;
                    }
                }
                
                // Also runs when no hash was stored, in which case an empty string is cached.
                _lastProfileHash = savedHash;
                DabLogger.Info(DabLogger.LogModule.CRYPTO, $"Loaded user profile. Paper mode: {_userProfile.PaperTradingMode}");
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.CRYPTO, "Failed to load user profile", ex);
            }
        }
        
        /// <summary>
        /// Saves predictions
        /// </summary>
        private static void SavePredictions()
        {
            if (string.IsNullOrEmpty(_currentAccountsPath) || string.IsNullOrEmpty(_currentUser))
                return;
                
            try
            {
                var userDir = AccountPaths.UserDir(_currentUser);
                string filePath = AccountPaths.CryptoPredictions(userDir);
                var lines = new List<string>();
                
                foreach (var pred in _activePredictions)
                {
                    // Eleven '|'-separated fields: id, symbol, direction, invariant price,
                    // round-trip prediction and expiry times, invariant wager, resolved flag, won
                    // flag, invariant resolution price and source account. LoadPredictions reads
                    // them back in this order.
                    lines.Add($"{pred.PredictionId}|{pred.Symbol}|{pred.Direction}|{pred.PriceAtPrediction.ToString(CultureInfo.InvariantCulture)}|" +
                        $"{pred.PredictionTime:O}|{pred.ExpiryTime:O}|{pred.WagerAmount.ToString(CultureInfo.InvariantCulture)}|{pred.IsResolved}|" +
                        $"{pred.Won}|{pred.PriceAtResolution.ToString(CultureInfo.InvariantCulture)}|{pred.SourceAccountNumber}");
                }
                
                File.WriteAllLines(filePath, lines);
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.CRYPTO, "Failed to save predictions", ex);
            }
        }
        
        /// <summary>
        /// Loads predictions
        /// </summary>
        private static void LoadPredictions()
        {
            if (string.IsNullOrEmpty(_currentAccountsPath) || string.IsNullOrEmpty(_currentUser))
                return;
                
            // Cleared before the file check, so with no file the user starts with no predictions.
            _activePredictions.Clear();
            
            try
            {
                var userDir = AccountPaths.UserDir(_currentUser);
                string filePath = AccountPaths.CryptoPredictions(userDir);
                if (!File.Exists(filePath))
                    return;
                
                var lines = File.ReadAllLines(filePath);
                
                foreach (var line in lines)
                {
                    var parts = line.Split('|');
                    // Lines with fewer than ten fields are skipped; the eleventh field, the source
                    // account, is optional.
                    if (parts.Length < 10) continue;
                    
                    var pred = new PricePrediction
                    {
                        PredictionId = parts[0],
                        Symbol = parts[1],
                        Direction = parts[2]
                    };
                    
                    // A failed parse sets the field to its default, such as 0 for a price or false
                    // for IsResolved, so such a prediction counts as open.
                    float.TryParse(parts[3], NumberStyles.Any, CultureInfo.InvariantCulture, out pred.PriceAtPrediction);
                    DateTime.TryParse(parts[4], out pred.PredictionTime);
                    DateTime.TryParse(parts[5], out pred.ExpiryTime);
                    float.TryParse(parts[6], NumberStyles.Any, CultureInfo.InvariantCulture, out pred.WagerAmount);
                    bool.TryParse(parts[7], out pred.IsResolved);
                    bool.TryParse(parts[8], out pred.Won);
                    float.TryParse(parts[9], NumberStyles.Any, CultureInfo.InvariantCulture, out pred.PriceAtResolution);
                    if (parts.Length >= 11)
                        pred.SourceAccountNumber = parts[10];
                    
                    _activePredictions.Add(pred);
                }
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.CRYPTO, "Failed to load predictions", ex);
            }
        }
        
        /// <summary>
        /// Saves a timestamped snapshot of the current prices
        /// </summary>
        private static void Save24hPrices()
        {
            if (string.IsNullOrEmpty(_currentAccountsPath) || string.IsNullOrEmpty(_currentUser))
                return;
                
            try
            {
                var userDir = AccountPaths.UserDir(_currentUser);
                string filePath = AccountPaths.Crypto24hPrices(userDir);
                // The snapshot is kept for a day, so a later login finds prices from 24h (or 7d or
                // 30d) ago in it rather than those of the last fetch.
                if (File.Exists(filePath) && (DateTime.Now - File.GetLastWriteTime(filePath)).TotalHours < 24) return;
                // The first line is "Timestamp|" plus a round-trip time, followed by one
                // "symbol|price" line per cached coin in invariant culture. Load24hPrices expects
                // exactly this layout.
                var lines = new List<string>();
                lines.Add($"Timestamp|{DateTime.Now:O}");
                
                foreach (var kvp in _prices)
                {
                    lines.Add($"{kvp.Key}|{kvp.Value.ToString(CultureInfo.InvariantCulture)}");
                }
                
                File.WriteAllLines(filePath, lines);
            }
            catch { }
        }
        
        /// <summary>
        /// Loads 24h, 7d, and 30d ago prices
        /// </summary>
        private static void Load24hPrices()
        {
            if (string.IsNullOrEmpty(_currentAccountsPath) || string.IsNullOrEmpty(_currentUser))
                return;
                
            try
            {
                var userDir = AccountPaths.UserDir(_currentUser);
                string filePath = AccountPaths.Crypto24hPrices(userDir);
                if (!File.Exists(filePath))
                    return;
                
                var lines = File.ReadAllLines(filePath);
                // A timestamp line plus at least one price line are required.
                if (lines.Length < 2) return;
                
                var timestampParts = lines[0].Split('|');
                if (timestampParts.Length < 2) return;
                // An unparsable timestamp ends the load, since the snapshot's age can't be known.
                if (!DateTime.TryParse(timestampParts[1], out var timestamp)) return;
                
                // The snapshot's age picks one bucket for all of its prices. 22 hours fills the
                // 24h baseline, 7 days the 7d one and 30 days the 30d one, while 12 hours or 3
                // days fills none.
                var elapsed = DateTime.Now - timestamp;
                
                for (int i = 1; i < lines.Length; i++)
                {
                    var parts = lines[i].Split('|');
                    if (parts.Length >= 2 && float.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out float price))
                    {
                        // Assign to appropriate time bucket
                        if (elapsed.TotalHours >= 20 && elapsed.TotalHours <= 28)
                        {
                            _prices24hAgo[parts[0]] = price;
                        }
                        else if (elapsed.TotalDays >= 6 && elapsed.TotalDays <= 8)
                        {
                            _prices7dAgo[parts[0]] = price;
                        }
                        else if (elapsed.TotalDays >= 28 && elapsed.TotalDays <= 32)
                        {
                            _prices30dAgo[parts[0]] = price;
                        }
                    }
                }
            }
            catch { }
        }
        
        /// <summary>
        /// Saves a transaction to history
        /// </summary>
        public static void SaveTransaction(CryptoTransaction tx, string accountsPath, string username, float avgBuyPrice = 0f)
        {
            // The file goes to the given user's directory, but the trade count and profile save go
            // to the current context's profile.
            if (string.IsNullOrEmpty(accountsPath) || string.IsNullOrEmpty(username))
                return;
                
            try
            {
                var userDir = AccountPaths.UserDir(username);
                string filePath = AccountPaths.CryptoTransactions(userDir);
                
                // Nine '|'-separated fields: id, symbol, type, invariant amount, unit price and
                // total, account number, round-trip timestamp and the paper flag.
                var line = $"{tx.TransactionId}|{tx.Symbol}|{tx.Type}|{tx.Amount.ToString(CultureInfo.InvariantCulture)}|{tx.PricePerUnit.ToString(CultureInfo.InvariantCulture)}|{tx.TotalUSD.ToString(CultureInfo.InvariantCulture)}|{tx.AccountNumber}|{tx.Timestamp:O}|{tx.IsPaperTrade}";
                
                // Opens in append mode, creating the file if needed, so earlier transactions are
                // kept.
                using (var writer = new StreamWriter(filePath, true))
                {
                    writer.WriteLine(line);
                }
                
                // Update total trades count
                _userProfile.TotalTrades++;
                // Paper and real trades are counted alike.
                SaveUserProfile();
                
                // Log the transaction
                if (tx.Type == "BUY")
                {
                    // Any type other than "BUY" is logged as a sale.
                    DabLogger.CryptoBuy(tx.Symbol, tx.Amount, tx.PricePerUnit, tx.TotalUSD);
                }
                else
                {
                    DabLogger.CryptoSell(tx.Symbol, tx.Amount, tx.PricePerUnit, tx.TotalUSD);
                }
                
                // Send notification for trade (only for real trades, not paper)
                if (!tx.IsPaperTrade)
                {
                    // Only real trades notify, and only for the types "BUY" and "SELL"; other
                    // types are silent.
                    if (tx.Type == "BUY")
                    {
                        BankContact.NotifyCryptoBuy(tx.Symbol, tx.Amount, tx.TotalUSD, tx.PricePerUnit);
                    }
                    else if (tx.Type == "SELL")
                    {
                        // Calculate P&L (profit/loss)
                        float pnl = 0f;
                        // P/L compares proceeds with cost at the average buy price. Selling 2
                        // units for 7000 at an average of 3000 gives a cost of 6000 and P/L of
                        // 1000. Without an average price, P/L is reported as 0.
                        if (avgBuyPrice > 0)
                        {
                            float costBasis = tx.Amount * avgBuyPrice;
                            pnl = tx.TotalUSD - costBasis;
                        }
                        BankContact.NotifyCryptoSell(tx.Symbol, tx.Amount, tx.TotalUSD, tx.PricePerUnit, avgBuyPrice, pnl);
                    }
                }
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.CRYPTO, "Failed to save transaction", ex);
            }
        }
        
        /// <summary>
        /// Loads all transactions for an account
        /// </summary>
        public static List<CryptoTransaction> LoadTransactions(string accountsPath, string username)
        {
            // Returns an empty list for a missing file. On an error it logs and returns whatever
            // was parsed before the error.
            var result = new List<CryptoTransaction>();
            
            try
            {
                var userDir = AccountPaths.UserDir(username);
                string filePath = AccountPaths.CryptoTransactions(userDir);
                if (!File.Exists(filePath))
                    return result;
                
                var lines = File.ReadAllLines(filePath);
                
                foreach (var line in lines)
                {
                    // Blank lines, such as one left by a trailing newline, are skipped.
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    
                    var parts = line.Split('|');
                    // Lines with fewer than eight fields are dropped. Unparsable numbers or
                    // timestamps leave those fields at their defaults instead of dropping the
                    // line.
                    if (parts.Length >= 8)
                    {
                        var tx = new CryptoTransaction
                        {
                            TransactionId = parts[0],
                            Symbol = parts[1],
                            Type = parts[2]
                        };
                        
                        if (float.TryParse(parts[3], NumberStyles.Any, CultureInfo.InvariantCulture, out float amount))
                            tx.Amount = amount;
                        if (float.TryParse(parts[4], NumberStyles.Any, CultureInfo.InvariantCulture, out float price))
                            tx.PricePerUnit = price;
                        if (float.TryParse(parts[5], NumberStyles.Any, CultureInfo.InvariantCulture, out float total))
                            tx.TotalUSD = total;
                        
                        tx.AccountNumber = parts[6];
                        if (DateTime.TryParse(parts[7], out DateTime timestamp))
                            tx.Timestamp = timestamp;
                        // The ninth field is optional; without it, IsPaperTrade keeps its default.
                        if (parts.Length > 8 && bool.TryParse(parts[8], out bool isPaper))
                            tx.IsPaperTrade = isPaper;
                        
                        result.Add(tx);
                    }
                }
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.CRYPTO, "Failed to load transactions", ex);
            }
            
            return result;
        }
        
        /// <summary>
        /// Checks if currently fetching prices
        /// </summary>
        public static bool IsFetching()
        {
            return _isFetching;
        }
        
        /// <summary>
        /// Fetches prices from CryptoCompare API
        /// </summary>
        public static IEnumerator FetchPrices(Action<bool> onComplete = null)
        {
            // An overlapping call reports false immediately and doesn't wait for the running
            // fetch.
            if (_isFetching)
            {
                onComplete?.Invoke(false);
                yield break;
            }
            
            var now = DateTime.Now;
            // A call within 30 seconds of the last successful update also reports false. A failed
            // fetch doesn't advance _lastUpdate, so it doesn't delay the next try.
            if ((now - _lastUpdate).TotalSeconds < 30)
            {
                onComplete?.Invoke(false);
                yield break;
            }
            
            _isFetching = true;
            bool success = false;
            
            var coinList = string.Join(",", SupportedCoins.Keys);
            // Produces a query such as "?fsyms=BTC,ETH,BNB,...&tsyms=USD", with coins in
            // SupportedCoins order.
            var url = $"{BaseUrl}?fsyms={coinList}&tsyms=USD";
            // The request runs off the game thread and the coroutine waits for it a frame at a time,
            // so a slow network doesn't freeze the game. The wait stands outside the try, whose
            // catch allows no yield; a failed request throws at GetResult inside it.
            var client = new HttpClient();
            // Task.Run unwraps the inner task, so send completes with the response itself or
            // faults with the request's own exception.
            var send = System.Threading.Tasks.Task.Run(() => client.SendAsync(new HttpRequestMessage(HttpMethod.Get, url)));
            while (!send.IsCompleted) yield return null;
            
            try
            {
                using (client)
                {
                    // GetResult rethrows the request's exception directly, not wrapped in an
                    // AggregateException, and the catch below logs it. A non-success status code
                    // doesn't throw; its body goes to ParsePrices like any other, and coins
                    // missing from it keep their cached prices.
                    var response = send.GetAwaiter().GetResult();
                    var content = response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    
                    ParsePrices(content);
                    // The throttle time recorded is when the fetch started, not when it finished.
                    _lastUpdate = now;
                    
                    // Update price history for charts
                    foreach (var kvp in _prices)
                    {
                        if (!_priceHistory.ContainsKey(kvp.Key))
                            _priceHistory[kvp.Key] = new List<PricePoint>();
                        
                        var history = _priceHistory[kvp.Key];
                        // A point is added only when the price differs from the last one, so the
                        // number of points doesn't measure elapsed time.
                        if (history.Count == 0 || history[history.Count - 1].Price != kvp.Value)
                        {
                            history.Add(new PricePoint(now, kvp.Value));
                            if (history.Count > MAX_HISTORY)
                                history.RemoveAt(0);
                        }
                    }
                    
                    // Save 24h prices
                    Save24hPrices();
                    
                    // Generate news and resolve predictions
                    GenerateNews();
                    // These run after the new prices are in place, so expiring predictions resolve
                    // against fresh prices and both alert checks compare the latest values; each
                    // keeps its own throttle.
                    ResolvePredictions();
                    CheckPriceAlerts();
                    CheckPriceAndPortfolioAlerts();
                    
                    DabLogger.Info(DabLogger.LogModule.CRYPTO, $"Prices updated. BTC: ${GetPrice("BTC"):N2}");
                    success = true;
                }
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.CRYPTO, "Failed to fetch prices", ex);
            }
            finally
            {
                // Cleared whatever happened, so a failure doesn't block later fetches.
                _isFetching = false;
            }
            
            // Reported after the flag is cleared, so the callback can start another fetch, subject
            // to the 30-second throttle.
            onComplete?.Invoke(success);
        }
        
        /// <summary>
        /// Parses the JSON response from CryptoCompare
        /// </summary>
        private static void ParsePrices(string json)
        {
            try
            {
                foreach (var symbol in SupportedCoins.Keys)
                {
                    // Text search instead of a JSON parser. For BTC the key is "BTC":{"USD": and
                    // the value runs to the next '}', so {"BTC":{"USD":64000.5},...} yields
                    // "64000.5". Whitespace after a colon, or another currency listed before USD,
                    // would prevent a match.
                    var searchKey = $"\"{symbol}\":{{\"USD\":";
                    int startIndex = json.IndexOf(searchKey);
                    if (startIndex >= 0)
                    {
                        int valueStart = startIndex + searchKey.Length;
                        int valueEnd = json.IndexOf("}", valueStart);
                        // A symbol missing from the response keeps its previously cached price.
                        if (valueEnd >= 0)
                        {
                            var priceStr = json.Substring(valueStart, valueEnd - valueStart);
                            // Before the new price lands, a coin with no 24h baseline gets its
                            // previously fetched price as one. On the first fetch there is no
                            // previous price, so this baseline appears from the second fetch
                            // onward.
                            if (float.TryParse(priceStr, NumberStyles.Any, CultureInfo.InvariantCulture, out float price))
                            {
                                // Store 24h ago price if not available
                                if (!_prices24hAgo.ContainsKey(symbol) && _prices.ContainsKey(symbol))
                                    _prices24hAgo[symbol] = _prices[symbol];
                                
                                _prices[symbol] = price;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.CRYPTO, "Failed to parse prices", ex);
            }
        }
    }
}

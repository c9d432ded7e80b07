/*
 * Holds a serializable per-user profile with paper-trading settings, prediction statistics and
 * achievement lists, and reads and writes a user's crypto holdings as text. Holdings are stored
 * one per line as Symbol|Amount|AvgBuyPrice|FirstPurchaseDate in a file found through
 * AccountPaths. Load and Save skip amounts of 0.00000001 or less, and they log failures instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DradeNor
{
    [Serializable]
    public class CryptoUserProfile
    {
        public bool PaperTradingMode;
        public float PaperBalance;
        public List<string> Watchlist;
        public List<string> UnlockedAchievements;
        public List<string> CashedOutAchievements;
        public Dictionary<string, float> PaperHoldings;
        public int TotalTrades;
        public int WinningPredictions;
        public int LosingPredictions;
        public int TotalPredictions;
        public int ResolvedPredictions;
        public float TotalPredictionEarnings;
        public float LifetimePredictionProfit;
        public int TotalCashouts;
        public int PredictionWinStreak;
        public int BestWinStreak;
        public DateTime FirstTradeDate;
        public string SortPreference;

        public CryptoUserProfile()
        {
            PaperTradingMode = false;
            // A newly constructed profile starts with a paper balance of 10000 and empty, non-null
            // collections, so callers can add to them straight away.
            PaperBalance = 10000f;
            Watchlist = new List<string>();
            UnlockedAchievements = new List<string>();
            CashedOutAchievements = new List<string>();
            PaperHoldings = new Dictionary<string, float>();
            TotalTrades = 0;
            WinningPredictions = 0;
            LosingPredictions = 0;
            TotalPredictions = 0;
            ResolvedPredictions = 0;
            TotalPredictionEarnings = 0f;
            LifetimePredictionProfit = 0f;
            TotalCashouts = 0;
            PredictionWinStreak = 0;
            BestWinStreak = 0;
            FirstTradeDate = DateTime.MinValue;
            SortPreference = "alpha";
        }
    }

    public static class CryptoPortfolio
    {
        public static List<CryptoHolding> Load(string accountsPath, string username)
        {
            // If the file is missing, an empty list is returned; if an exception occurs, the lines
            // parsed so far are returned and the error is only logged.
            var list = new List<CryptoHolding>();
            try
            {
                string path = AccountPaths.CryptoHoldings(AccountPaths.UserDir(username));
                if (!File.Exists(path)) return list;
                foreach (var line in File.ReadAllLines(path))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    var parts = line.Split('|');
                    // Lines with fewer than three fields are skipped without notice. A number that
                    // fails to parse becomes 0, so a bad Amount causes that line to be dropped at
                    // the filter below.
                    if (parts.Length >= 3)
                    {
                        var h = new CryptoHolding { Symbol = parts[0] };
                        float.TryParse(parts[1], System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture, out h.Amount);
                        float.TryParse(parts[2], System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture, out h.AvgBuyPrice);
                        // The date field is optional. If it is absent or cannot be parsed,
                        // FirstPurchaseDate stays at its default value.
                        if (parts.Length > 3) DateTime.TryParse(parts[3], out h.FirstPurchaseDate);
                        // This is a dust filter: 0.000000005 is dropped while 0.00001 is kept, the
                        // same threshold Save uses.
                        if (h.Amount > 0.00000001f) list.Add(h);
                    }
                }
            }
            catch (Exception ex) { DabLogger.Critical(DabLogger.LogModule.CRYPTO, "Failed to load holdings", ex); }
            return list;
        }

        public static void Save(string accountsPath, string username, List<CryptoHolding> holdings)
        {
            try
            {
                string path = AccountPaths.CryptoHoldings(AccountPaths.UserDir(username));
                var lines = new List<string>();
                foreach (var h in holdings)
                    if (h.Amount > 0.00000001f)
                        lines.Add(FormattableString.Invariant($"{h.Symbol}|{h.Amount}|{h.AvgBuyPrice}|{h.FirstPurchaseDate:O}"));
                // The whole file is replaced, so an empty or all-dust holdings list leaves an
                // empty file.
                File.WriteAllLines(path, lines);
            }
            catch (Exception ex) { DabLogger.Critical(DabLogger.LogModule.CRYPTO, "Failed to save holdings", ex); }
        }
    }
}

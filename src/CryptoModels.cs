/*
 * Plain serializable data records for the crypto feature: price samples, trades, holdings, timed
 * price predictions, achievements, watchlist entries and news headlines. They carry no logic
 * beyond constructor defaults; ids are fresh GUID strings and timestamps use local DateTime.Now at
 * construction.
 */
using System;

namespace DradeNor
{
    [Serializable]
    public class PricePoint
    {
        public DateTime Timestamp;
        public float Price;

        /// <summary>
        /// One price sample at a given moment, used as a point in a price history.
        /// </summary>
        public PricePoint(DateTime time, float price)
        {
            Timestamp = time;
            Price = price;
        }
    }

    [Serializable]
    public class CryptoTransaction
    {
        public string TransactionId;
        public string Symbol;
        /// <summary>
        /// Type is a free string, so the four values in the note are not enforced here.
        /// </summary>
        public string Type; // "Buy", "Sell", "Transfer Out", "Transfer In"
        public float Amount;
        public float PricePerUnit;
        /// <summary>
        /// TotalUSD is stored alongside Amount and PricePerUnit rather than computed, so the three
        /// can disagree if set separately.
        /// </summary>
        public float TotalUSD;
        public string AccountNumber;
        public DateTime Timestamp;
        public bool IsPaperTrade;

        /// <summary>
        /// Every new transaction gets a new GUID id and the current local time, and defaults to a
        /// real trade rather than a paper trade.
        /// </summary>
        public CryptoTransaction()
        {
            TransactionId = Guid.NewGuid().ToString();
            Timestamp = DateTime.Now;
            IsPaperTrade = false;
        }
    }

    [Serializable]
    public class CryptoHolding
    {
        public string Symbol;
        public float Amount;
        public float AvgBuyPrice;
        public DateTime FirstPurchaseDate;

        public CryptoHolding() {
            // Symbol starts as an empty string, not null, so string checks on a new holding do not
            // need a null guard.
            Symbol = ""; Amount = 0; AvgBuyPrice = 0; FirstPurchaseDate = DateTime.Now;
        }
    }

    [Serializable]
    public class PricePrediction
    {
        public string PredictionId;
        public string Symbol;
        public string Direction; // "Up" or "Down"
        public float PriceAtPrediction;
        public DateTime PredictionTime;
        public DateTime ExpiryTime;
        public float WagerAmount;
        public bool IsResolved;
        public bool Won;
        public float PriceAtResolution;
        public string SourceAccountNumber;

        /// <summary>
        /// A new prediction starts unresolved and not won, with an empty source account instead of
        /// null.
        /// </summary>
        public PricePrediction()
        {
            PredictionId = Guid.NewGuid().ToString();
            PredictionTime = DateTime.Now;
            // The window is five minutes from creation: a prediction made at 10:00:00 expires at
            // 10:05:00. DateTime.Now is read twice, so the gap can exceed five minutes by a tiny
            // amount.
            ExpiryTime = DateTime.Now.AddMinutes(5);
            IsResolved = false;
            Won = false;
            SourceAccountNumber = "";
        }
    }

    [Serializable]
    public class CryptoAchievement
    {
        public string Id;
        public string Name;
        public string Description;
        public string Icon; // Emoji or icon char
        public bool Unlocked;
        public DateTime UnlockedAt;
        public int TargetValue; // For progressive achievements
        public bool HasProgress; // Whether this achievement uses TargetValue

        /// <summary>
        /// The optional target defaults to 0, which marks a one-shot achievement with no progress
        /// tracking.
        /// </summary>
        public CryptoAchievement(string id, string name, string desc, string icon, int target = 0)
        {
            Id = id; Name = name; Description = desc; Icon = icon;
            // UnlockedAt stays at its default DateTime until something sets it.
            Unlocked = false; TargetValue = target;
            // Any positive target turns on progress: target 10 gives HasProgress true, while 0 or
            // a negative target gives false.
            HasProgress = target > 0;
        }
    }

    [Serializable]
    public class WatchlistItem
    {
        public string Symbol;
        public float PriceWhenAdded;
        public DateTime AddedAt;

        /// <summary>
        /// Records the price at the time of adding so later prices can be compared against it.
        /// </summary>
        public WatchlistItem(string symbol, float price)
        {
            Symbol = symbol;
            PriceWhenAdded = price;
            AddedAt = DateTime.Now;
        }
    }

    /// <summary>News headline entry for the LCoin news feed.</summary>
    public class CryptoNewsItem
    {
        public string Headline;
        public string Symbol;
        public string Sentiment; // "bullish" or "bearish"
        public DateTime Timestamp;

        /// <summary>
        /// Timestamp is set here at creation, not taken from the caller.
        /// </summary>
        public CryptoNewsItem(string headline, string symbol, string sentiment)
        {
            Headline = headline;
            Symbol = symbol;
            Sentiment = sentiment;
            Timestamp = DateTime.Now;
        }
    }
}

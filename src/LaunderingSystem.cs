// The bank files name LaunderingSystem plainly (only BankController.DealerDeposits.cs imports
// its namespace), so the namespace is imported for the whole assembly here.
global using DradeNor.Economy;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using HarmonyLib;
using Il2CppScheduleOne.Property;

namespace DradeNor.Economy
{
    /// <summary>
    /// Bank-side laundering: starts the game's laundering operations for the player's businesses,
    /// remembers which account each bank-started operation pays into, and keeps the per-business
    /// capacity and speed upgrades. Tracked operations live in Banking/laundering_ops.txt and
    /// upgrades in Dealers/laundering_upgrades.json of the user's folder.
    /// </summary>
    public static class LaunderingSystem
    {
        // Tier 0 is what every business starts with; Value is a capacity multiplier or a
        // duration in minutes.
        public static readonly List<LaunderUpgradeTier> CapacityTiers = new List<LaunderUpgradeTier>
        {
            new() { Level = 0, Name = "Standard", Value = 1f, Cost = 0, Description = "Base laundering capacity" },
            new() { Level = 1, Name = "Expanded", Value = 1.5f, Cost = 10000, Description = "1.5x laundering capacity" },
            new() { Level = 2, Name = "Industrial", Value = 2f, Cost = 25000, Description = "2x laundering capacity" },
            new() { Level = 3, Name = "Syndicate", Value = 3f, Cost = 60000, Description = "3x laundering capacity" }
        };

        /// <summary>
        /// Each speed tier halves the previous duration: 1440, 720, 360, then 180 minutes.
        /// GetSpeedMinutes truncates Value to a whole number of minutes.
        /// </summary>
        public static readonly List<LaunderUpgradeTier> SpeedTiers = new List<LaunderUpgradeTier>
        {
            new() { Level = 0, Name = "Standard", Value = 1440f, Cost = 0, Description = "Operations take 24h" },
            new() { Level = 1, Name = "Quick", Value = 720f, Cost = 15000, Description = "Operations take 12h" },
            new() { Level = 2, Name = "Express", Value = 360f, Cost = 35000, Description = "Operations take 6h" },
            new() { Level = 3, Name = "Overnight", Value = 180f, Cost = 75000, Description = "Operations take 3h" }
        };

        /// <summary>
        /// IncludeFields lets the serializer read and write public fields, not only properties.
        /// Load and Save both use these options, so the ops file round-trips. The upgrades file is
        /// read and written without them.
        /// </summary>
        private static readonly JsonSerializerOptions _opsJson = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };
        /// <summary>
        /// Set by Initialize. While it is null, OnOperationCompleted still drops the matched entry
        /// but credits no account.
        /// </summary>
        private static BankController _controller;
        /// <summary>
        /// Only Load sets this. While it is null or empty, Save and SaveUpgrades write nothing, so
        /// Load must run for a user before changes of either kind reach disk.
        /// </summary>
        private static string _user;
        /// <summary>
        /// Bank-started operations still in flight. They are matched to the game's operations only
        /// by business code and amount, because no operation identity is stored.
        /// </summary>
        private static List<TrackedLaunderOp> _tracked = new List<TrackedLaunderOp>();
        private static LaunderUpgradesSaveData _upgrades = new LaunderUpgradesSaveData();

        public static void Initialize(BankController controller) => _controller = controller;

        /// <summary>
        /// The list is reset before the user check, so a null user, a missing file or a bad file
        /// all leave an empty list. A parse error is logged and not rethrown.
        /// </summary>
        public static void Load(string user)
        {
            _user = user;
            _tracked = new List<TrackedLaunderOp>();
            if (string.IsNullOrEmpty(user)) return;
            try
            {
                string path = AccountPaths.LaunderingOps(AccountPaths.UserDir(user));
                if (File.Exists(path))
                    _tracked = JsonSerializer.Deserialize<List<TrackedLaunderOp>>(File.ReadAllText(path), _opsJson) ?? new List<TrackedLaunderOp>();
                DabLogger.Info(DabLogger.LogModule.LAUNDER, $"Loaded {_tracked.Count} tracked laundering operations");
            }
            catch (Exception ex) { DabLogger.Minor(DabLogger.LogModule.LAUNDER, "Load laundering ops: " + ex.Message); }
        }

        /// <summary>
        /// This mirrors Load but never sets _user. Upgrades loaded for a user are only saved once
        /// Load has set that user.
        /// </summary>
        public static void LoadUpgrades(string user)
        {
            _upgrades = new LaunderUpgradesSaveData();
            if (string.IsNullOrEmpty(user)) return;
            try
            {
                string path = AccountPaths.LaunderingUpgrades(AccountPaths.UserDir(user));
                if (File.Exists(path))
                    _upgrades = JsonSerializer.Deserialize<LaunderUpgradesSaveData>(File.ReadAllText(path)) ?? new LaunderUpgradesSaveData();
            }
            catch (Exception ex) { DabLogger.Minor(DabLogger.LogModule.LAUNDER, "Load laundering upgrades: " + ex.Message); }
        }

        /// <summary>Saves both files, then forgets the user's state (logout).</summary>
        public static void Clear()
        {
            // Both saves run while _user and the collections are still set. Resetting first would
            // make the saves skip or write empty data.
            Save();
            SaveUpgrades();
            _tracked = new List<TrackedLaunderOp>();
            _upgrades = new LaunderUpgradesSaveData();
            _user = null;
        }

        /// <summary>
        /// Rewrites the whole list each time. It is called after every add and every remove.
        /// </summary>
        private static void Save()
        {
            if (string.IsNullOrEmpty(_user)) return;
            try { File.WriteAllText(AccountPaths.LaunderingOps(AccountPaths.UserDir(_user)), JsonSerializer.Serialize(_tracked, _opsJson)); }
            catch (Exception ex) { DabLogger.Minor(DabLogger.LogModule.LAUNDER, "Save laundering ops: " + ex.Message); }
        }

        private static void SaveUpgrades()
        {
            if (string.IsNullOrEmpty(_user)) return;
            try { File.WriteAllText(AccountPaths.LaunderingUpgrades(AccountPaths.UserDir(_user)), JsonSerializer.Serialize(_upgrades, new JsonSerializerOptions { WriteIndented = true })); }
            catch (Exception ex) { DabLogger.Minor(DabLogger.LogModule.LAUNDER, "Save laundering upgrades: " + ex.Message); }
        }

        /// <summary>The player's owned businesses, in the game's order.</summary>
        public static List<Business> GetOwnedBusinesses()
        {
            // OwnedProperties holds properties of every kind. TryCast yields null for
            // non-businesses, so those and null entries are skipped. The result is empty when
            // OwnedProperties is null.
            var result = new List<Business>();
            var owned = Property.OwnedProperties;
            if (owned == null) return result;
            for (int i = 0; i < owned.Count; i++)
            {
                var biz = owned[i]?.TryCast<Business>();
                if (biz != null) result.Add(biz);
            }
            return result;
        }

        public static int GetTrackedCount() => _tracked.Count;

        public static bool IsTrackedOperation(string code, float amount) => FindTracked(code, amount) != null;

        public static string GetTrackedAccountNumber(string code, float amount) => FindTracked(code, amount)?.AccountNumber;

        /// <summary>
        /// Returns the first match, with amounts equal within a cent: 500.004 matches 500. Two
        /// operations at one business for the same amount are interchangeable, so whichever
        /// completes first takes the entry added first.
        /// </summary>
        private static TrackedLaunderOp FindTracked(string code, float amount) =>
            _tracked.FirstOrDefault(t => t.BusinessCode == code && Math.Abs(t.Amount - amount) < 0.01f);

        /// <summary>
        /// With create false, a business that was never upgraded gives null, and the getters then
        /// fall back to tier 0. With create true, a new state starts at tier 0 and is appended to
        /// the saved list.
        /// </summary>
        private static LaunderUpgradeState GetState(string code, bool create)
        {
            var state = _upgrades.Businesses.FirstOrDefault(s => s.BusinessCode == code);
            if (state == null && create)
            {
                state = new LaunderUpgradeState { BusinessCode = code ?? "" };
                _upgrades.Businesses.Add(state);
            }
            return state;
        }

        /// <summary>
        /// Clamping keeps an out-of-range saved tier usable as an index: 7 becomes 3 and -1 becomes
        /// 0.
        /// </summary>
        public static int GetCapacityTier(string code) => Math.Clamp(GetState(code, false)?.CapacityTier ?? 0, 0, CapacityTiers.Count - 1);
        public static int GetSpeedTier(string code) => Math.Clamp(GetState(code, false)?.SpeedTier ?? 0, 0, SpeedTiers.Count - 1);

        public static LaunderUpgradeTier GetNextCapacityTier(string code)
        {
            int next = GetCapacityTier(code) + 1;
            // At Syndicate, next is 4, which is not below Count 4, so the result is null.
            return next < CapacityTiers.Count ? CapacityTiers[next] : null;
        }

        public static LaunderUpgradeTier GetNextSpeedTier(string code)
        {
            int next = GetSpeedTier(code) + 1;
            return next < SpeedTiers.Count ? SpeedTiers[next] : null;
        }

        public static string GetCapacityTierName(string code) => CapacityTiers[GetCapacityTier(code)].Name;
        public static string GetSpeedTierName(string code) => SpeedTiers[GetSpeedTier(code)].Name;
        public static float GetCapacityMultiplier(string code) => CapacityTiers[GetCapacityTier(code)].Value;
        /// <summary>
        /// The cast truncates the float minutes, for example 720f gives 720.
        /// </summary>
        public static int GetSpeedMinutes(string code) => (int)SpeedTiers[GetSpeedTier(code)].Value;

        /// <summary>Cost of the next tier; 0 when the business is at the last tier.</summary>
        public static float GetNextCapacityCost(string code) => GetNextCapacityTier(code)?.Cost ?? 0f;
        /// <summary>
        /// Same rule as the capacity cost: 0 once the business is at Overnight.
        /// </summary>
        public static float GetNextSpeedCost(string code) => GetNextSpeedTier(code)?.Cost ?? 0f;

        /// <summary>
        /// Only raises the tier and saves; no money is taken here. The business's capacity changes
        /// only when ApplyAllUpgrades next runs.
        /// </summary>
        public static void UpgradeCapacity(string code)
        {
            if (GetNextCapacityTier(code) == null) return;
            // A newly created state reads tier 0, so the first upgrade stores tier 1.
            GetState(code, true).CapacityTier = GetCapacityTier(code) + 1;
            SaveUpgrades();
        }

        /// <summary>
        /// Running operations keep their old duration until ApplyAllUpgrades resets them.
        /// </summary>
        public static void UpgradeSpeed(string code)
        {
            if (GetNextSpeedTier(code) == null) return;
            GetState(code, true).SpeedTier = GetSpeedTier(code) + 1;
            SaveUpgrades();
        }

        /// <summary>
        /// Sets every owned business's capacity to its original capacity times its tier, and its
        /// running operations to its tier's duration. The original capacity is remembered the first
        /// time, so applying twice never compounds.
        /// </summary>
        public static void ApplyAllUpgrades()
        {
            // Becomes true only when a BaseCapacity is captured for the first time, so the file is
            // written only then.
            bool changed = false;
            foreach (var biz in GetOwnedBusinesses())
            {
                try
                {
                    string code = biz.PropertyCode ?? "";
                    var state = GetState(code, false);
                    // A business with no upgrade state is left exactly as the game set it.
                    if (state == null) continue;
                    // Example: a first capacity of 1000 is stored as base; at tier 2 the business
                    // gets 2000. Applying again still computes 1000 × 2, not 2000 × 2.
                    if (state.BaseCapacity <= 0f) { state.BaseCapacity = biz.LaunderCapacity; changed = true; }
                    biz.LaunderCapacity = state.BaseCapacity * GetCapacityMultiplier(code);
                    int minutes = GetSpeedMinutes(code);
                    // Every running operation at the business gets the current tier's minutes
                    // written to completionTime_Minutes, whatever value it held before.
                    var ops = biz.LaunderingOperations;
                    if (ops != null)
                        for (int i = 0; i < ops.Count; i++)
                            if (ops[i] != null) ops[i].completionTime_Minutes = minutes;
                }
                catch (Exception ex) { DabLogger.Minor(DabLogger.LogModule.LAUNDER, "Apply upgrades: " + ex.Message); }
            }
            if (changed) SaveUpgrades();
        }

        /// <summary>
        /// Starts a game laundering operation at the business and tracks it, so that when the game
        /// completes it the amount lands in destinationAccount. The caller has already taken the
        /// amount from the source account's unlaundered balance.
        /// </summary>
        public static bool StartOperation(Business biz, float amount, string destinationAccount)
        {
            if (biz == null) return false;
            try
            {
                string code = biz.PropertyCode ?? "";
                // Counting before and after the call shows whether the game really added an
                // operation. If the count did not grow, nothing is tracked and false is returned.
                int before = biz.LaunderingOperations?.Count ?? 0;
                biz.StartLaunderingOperation(amount, 0);
                var ops = biz.LaunderingOperations;
                if (ops == null || ops.Count <= before) return false;
                // Takes the newest operation to be the last one in the list, and gives it the
                // business's speed tier duration. An un-upgraded business gets 1440.
                ops[ops.Count - 1].completionTime_Minutes = GetSpeedMinutes(code);

                string name = "Business";
                // Name lookups that throw are ignored and the name stays "Business". It is stored
                // so the completion call can report the business.
                try { name = biz.PropertyName ?? biz.name ?? "Business"; } catch { }
                _tracked.Add(new TrackedLaunderOp { Amount = amount, BusinessCode = code, AccountNumber = destinationAccount, BusinessName = name });
                Save();
                // Only the last four characters of the account are logged. Math.Max keeps
                // Substring in range for short numbers, so "12" logs as "12".
                DabLogger.Info(DabLogger.LogModule.LAUNDER, $"Started laundering ${amount:N0} via {name} -> ****{destinationAccount.Substring(Math.Max(0, destinationAccount.Length - 4))}");
                return true;
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.LAUNDER, "Start laundering failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Called when the game finishes an operation. A tracked one returns its in-transit amount
        /// to the destination's unlaundered balance, which CompleteLaunderingOperation then moves
        /// into the spendable balance.
        /// </summary>
        internal static void OnOperationCompleted(LaunderingOperation op)
        {
            // A null operation is ignored.
            if (op == null) return;
            string code = "";
            // If reading the business or its code throws, code stays "" and matching uses that.
            try { code = op.business?.PropertyCode ?? ""; } catch { }
            var tracked = FindTracked(code, op.amount);
            // Operations not started by the bank match no entry and are left to the game alone.
            if (tracked == null) return;
            // The entry is removed and saved before any crediting, so a later completion cannot
            // match it again.
            _tracked.Remove(tracked);
            Save();
            if (_controller == null) return;
            var acc = _controller.GetAccountByNumber(tracked.AccountNumber);
            // If the account no longer exists, the balance add is skipped, but
            // CompleteLaunderingOperation is still called with the stored number.
            if (acc != null) acc.UnlaunderedBalance += tracked.Amount;
            _controller.CompleteLaunderingOperation(tracked.AccountNumber, tracked.Amount, tracked.BusinessName);
        }

        /// <summary>
        /// A Harmony postfix runs after Business.CompleteOperation returns. Harmony's __0 name
        /// binds the method's first argument, the finished operation.
        /// </summary>
        [HarmonyPatch(typeof(Business), "CompleteOperation")]
        private static class CompleteOperationPatch
        {
            private static void Postfix(LaunderingOperation __0) => OnOperationCompleted(__0);
        }
    }
}

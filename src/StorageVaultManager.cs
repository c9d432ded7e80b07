/*
 * Keeps a per-user vault of item stacks outside the player's inventory, with three separately
 * upgradable limits (slot count, stack size, total weight) and JSON persistence per account.
 * SetUser picks the account and loads its file. DepositItem pulls matching hotbar items, tops up
 * same-key stacks and then opens new ones. WithdrawItem and WithdrawFromStack rebuild game items
 * from each stack's serialized data and push them into the inventory. All state sits in static
 * fields shared by every caller, most changes save the whole vault and raise OnVaultChanged, and
 * bulk methods share an in-progress flag and a 750 ms cooldown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using MelonLoader;
using UnityEngine;

namespace DradeNor
{
    /// <summary>
    /// Manages a player-specific secure storage vault using game serialization for persistence.
    /// </summary>
    public static class StorageVaultManager
    {
        #region Data Classes

        /// <summary>
        /// Represents a stored item in the vault.
        /// </summary>
        [Serializable]
        public class VaultItem
        {
            /// <summary>
            /// Eight hex characters taken from a new GUID. WithdrawFromStack, SellVaultItem,
            /// SplitStack and the lock and favorite setters find a stack by this value, while
            /// several stacks may share one ItemID.
            /// </summary>
            public string StackId { get; set; }  // Unique identifier for this stack entry
            /// <summary>
            /// Holds the item key rather than the bare registry ID: "ID|Quality" for quality items,
            /// the plain ID otherwise. GetBaseItemId and GetQualityFromKey split it apart again for
            /// registry lookups, quality filters and quality sorting.
            /// </summary>
            public string ItemID { get; set; }
            public int Quantity { get; set; }
            /// <summary>
            /// Game JSON for one item copy, as produced by SerializeActualItem. Withdrawal
            /// deserializes it and then overwrites the quantity, so the amount inside the JSON does
            /// not decide how many units come out. It is empty when serialization failed, which
            /// sends withdrawals to a registry default instance.
            /// </summary>
            public string SerializedData { get; set; }
            public DateTime DepositedAt { get; set; }
            /// <summary>
            /// Total for the whole stack, not per unit. Deposits add per-unit weight times units
            /// added; withdrawals, merges and splits divide Weight by Quantity to get the per-unit
            /// share before moving units.
            /// </summary>
            public float Weight { get; set; }  // Calculated weight for this stack
            /// <summary>
            /// Copied from the applied packaging in EnhanceVaultItemData. DepositItem and
            /// MergeStacks combine only stacks whose PackagingID is equal, and null counts as equal
            /// to null.
            /// </summary>
            public string PackagingID { get; set; }  // Packaging applied to this item
            public string PackagingName { get; set; }
            /// <summary>
            /// Text of the first entry in the product definition's drug types. It stays null for
            /// non-product items, which the Misc filter and the Unknown bucket of
            /// GetDrugTypeBreakdown rely on.
            /// </summary>
            public string DrugType { get; set; }  // Weed, Meth, Cocaine, etc.
            public List<string> Properties { get; set; }  // Applied effects
            /// <summary>
            /// Per-unit value: EnhanceVaultItemData divides the source item's monetary value by its
            /// quantity. Totals elsewhere multiply it back by Quantity, so 20 per unit on a 7-unit
            /// stack counts as 140.
            /// </summary>
            public float EstimatedValue { get; set; }  // Estimated sale value

            // Vault-only organization fields
            public bool IsFavorite { get; set; }  // Favorited for quick access
            /// <summary>
            /// WithdrawFromStack refuses a stack with this set, so WithdrawAll and
            /// WithdrawAllByQuality, which go through it, leave locked stacks in place.
            /// </summary>
            public bool IsLocked { get; set; }  // Locked to prevent accidental withdrawal
            /// <summary>
            /// Read by CheckLowStockAlert after a partial withdrawal from the stack. Zero turns the
            /// alert off, and SetLowStockThreshold clamps negative values to zero.
            /// </summary>
            public int LowStockThreshold { get; set; }  // Alert when below this amount (0 = disabled)

            /// <summary>
            /// Filled at deposit time from the live item's icon. GetFullItemDisplayInfo prefers it
            /// over the registry icon whenever it decodes.
            /// </summary>
            public string IconBase64 { get; set; }  // Cached item icon (PNG, base64)

            /// <summary>
            /// Parameterless form used by the JSON deserializer and object initializers. The
            /// generated StackId is overwritten when loaded JSON carries one, and Properties starts
            /// as an empty list so a fresh item never holds null there.
            /// </summary>
            public VaultItem()
            {
                StackId = Guid.NewGuid().ToString("N").Substring(0, 8);  // 8-char unique ID
                Properties = new List<string>();
            }

            /// <summary>
            /// Form used by deposits and event payloads. It stamps DepositedAt with local time,
            /// which the DateAsc and DateDesc sorts read; quantity and weight are stored as given,
            /// unchecked.
            /// </summary>
            public VaultItem(string itemId, int quantity, string serializedData, float weight)
            {
                StackId = Guid.NewGuid().ToString("N").Substring(0, 8);  // 8-char unique ID
                ItemID = itemId;
                Quantity = quantity;
                SerializedData = serializedData;
                DepositedAt = DateTime.Now;
                Weight = weight;
                Properties = new List<string>();
            }
        }

        #endregion

        #region Upgrade Tiers (0-5)

        /// <summary>
        /// Selects which of the three tier tables an upgrade or query works on; the switches below
        /// map each value to its own tier field and table.
        /// </summary>
        public enum UpgradeType
        {
            Slots = 0,
            StackSize = 1,
            WeightLimit = 2
        }

        /// <summary>
        /// One row of a tier table. Value holds the limit itself as a float so the weight table
        /// fits; the slot and stack limits are cast to int when read.
        /// </summary>
        public class UpgradeTier
        {
            public int Level { get; set; }
            public string Name { get; set; }
            public float Value { get; set; }  // Main value (slots, stack size, etc.)
            public float Cost { get; set; }
            public string Description { get; set; }
        }

        /// <summary>
        /// Indexed by _slotTier, so rows must stay in Level order from 0 to 5. CanUpgradeSlots and
        /// the clamp in LoadVault both take the top tier from Count - 1.
        /// </summary>
        public static readonly List<UpgradeTier> SlotTiers = new List<UpgradeTier>
        {
            new() { Level = 0, Name = "Basic Storage", Value = 6, Cost = 0, Description = "6 item slots" },
            new() { Level = 1, Name = "Bronze Storage", Value = 12, Cost = 5000, Description = "12 item slots" },
            new() { Level = 2, Name = "Silver Storage", Value = 20, Cost = 15000, Description = "20 item slots" },
            new() { Level = 3, Name = "Gold Storage", Value = 32, Cost = 35000, Description = "32 item slots" },
            new() { Level = 4, Name = "Platinum Storage", Value = 48, Cost = 75000, Description = "48 item slots" },
            new() { Level = 5, Name = "Diamond Storage", Value = 64, Cost = 150000, Description = "64 item slots" }
        };

        /// <summary>
        /// Indexed by _stackTier. The top row's 9999 is an ordinary cap that DepositItem,
        /// MergeStacks and CanDepositItem compare against like any other value.
        /// </summary>
        public static readonly List<UpgradeTier> StackTiers = new List<UpgradeTier>
        {
            new() { Level = 0, Name = "Basic Stacking", Value = 10, Cost = 0, Description = "Stack up to 10 per item" },
            new() { Level = 1, Name = "Bronze Stacking", Value = 25, Cost = 3000, Description = "Stack up to 25 per item" },
            new() { Level = 2, Name = "Silver Stacking", Value = 50, Cost = 10000, Description = "Stack up to 50 per item" },
            new() { Level = 3, Name = "Gold Stacking", Value = 100, Cost = 25000, Description = "Stack up to 100 per item" },
            new() { Level = 4, Name = "Platinum Stacking", Value = 250, Cost = 50000, Description = "Stack up to 250 per item" },
            new() { Level = 5, Name = "Diamond Stacking", Value = 9999, Cost = 100000, Description = "Unlimited stacking" }
        };

        /// <summary>
        /// Indexed by _weightTier. Values are in the same units that CalculateDetailedWeight and
        /// GetItemWeight return, and a deposit is refused when the running total would pass the
        /// current row's Value.
        /// </summary>
        public static readonly List<UpgradeTier> WeightTiers = new List<UpgradeTier>
        {
            new() { Level = 0, Name = "Basic Capacity", Value = 50, Cost = 0, Description = "50 lbs capacity" },
            new() { Level = 1, Name = "Bronze Capacity", Value = 100, Cost = 4000, Description = "100 lbs capacity" },
            new() { Level = 2, Name = "Silver Capacity", Value = 200, Cost = 12000, Description = "200 lbs capacity" },
            new() { Level = 3, Name = "Gold Capacity", Value = 400, Cost = 30000, Description = "400 lbs capacity" },
            new() { Level = 4, Name = "Platinum Capacity", Value = 800, Cost = 60000, Description = "800 lbs capacity" },
            new() { Level = 5, Name = "Diamond Capacity", Value = 2000, Cost = 120000, Description = "2000 lbs capacity" }
        };

        // Individual tier levels
        private static int _slotTier = 0;
        /// <summary>
        /// Each tier field is an index into its table and stays within 0 to 5: UpgradeVault
        /// increments only after CanUpgradeType passes, and LoadVault clamps values read from disk.
        /// </summary>
        private static int _stackTier = 0;
        private static int _weightTier = 0;

        // Events for vault changes
        public static event Action OnVaultChanged;
        /// <summary>
        /// Deposit and withdraw events receive a newly built VaultItem describing the moved amount,
        /// not the stored stack, so a handler changing it does not alter the vault.
        /// </summary>
        public static event Action<VaultItem> OnItemDeposited;
        public static event Action<VaultItem> OnItemWithdrawn;
        /// <summary>
        /// Raised after the tier has been incremented and the vault saved, carrying the new level
        /// for the upgraded type.
        /// </summary>
        public static event Action<UpgradeType, int> OnVaultUpgraded;

        // Current tier info (per-type)
        public static int CurrentSlotTier => _slotTier;
        public static int CurrentStackTier => _stackTier;
        public static int CurrentWeightTier => _weightTier;
        /// <summary>
        /// These indexers depend on the tier fields staying inside the table bounds; every limit
        /// property below is built on them.
        /// </summary>
        public static UpgradeTier CurrentSlotTierInfo => SlotTiers[_slotTier];
        public static UpgradeTier CurrentStackTierInfo => StackTiers[_stackTier];
        public static UpgradeTier CurrentWeightTierInfo => WeightTiers[_weightTier];

        // Computed properties from current tiers
        public static int MaxSlots => (int)CurrentSlotTierInfo.Value;
        /// <summary>
        /// The cast truncates the float; every value in the shown tables is already whole.
        /// </summary>
        public static int MaxStackSize => (int)CurrentStackTierInfo.Value;
        public static float MaxWeight => CurrentWeightTierInfo.Value;
        /// <summary>
        /// Counts stacks, not units: each VaultItem takes one slot whatever its quantity.
        /// </summary>
        public static int UsedSlots => _storedItems.Count;
        public static int AvailableSlots => MaxSlots - UsedSlots;
        /// <summary>
        /// Each read sums every stack's Weight; nothing is cached, so the value always reflects the
        /// current list.
        /// </summary>
        public static float CurrentWeight => _storedItems.Sum(i => i.Weight);
        /// <summary>
        /// Example: at weight tier 0 with 12.5 lbs stored this gives 50 - 12.5 = 37.5.
        /// </summary>
        public static float AvailableWeight => MaxWeight - CurrentWeight;

        // State checks
        public static bool IsFull => UsedSlots >= MaxSlots;
        /// <summary>
        /// Uses &gt;=, so a vault sitting exactly at its limit already counts as overweight.
        /// </summary>
        public static bool IsOverweight => CurrentWeight >= MaxWeight;

        // Per-type upgrade checks
        public static bool CanUpgradeSlots => _slotTier < SlotTiers.Count - 1;
        /// <summary>
        /// True while the tier index is below the last row; at level 5 each turns false and the
        /// matching Next...TierInfo property returns null.
        /// </summary>
        public static bool CanUpgradeStack => _stackTier < StackTiers.Count - 1;
        public static bool CanUpgradeWeight => _weightTier < WeightTiers.Count - 1;

        /// <summary>
        /// Null at the top tier, which GetUpgradeCost turns into a cost of 0 through its
        /// null-conditional.
        /// </summary>
        public static UpgradeTier NextSlotTierInfo => CanUpgradeSlots ? SlotTiers[_slotTier + 1] : null;
        public static UpgradeTier NextStackTierInfo => CanUpgradeStack ? StackTiers[_stackTier + 1] : null;
        public static UpgradeTier NextWeightTierInfo => CanUpgradeWeight ? WeightTiers[_weightTier + 1] : null;

        /// <summary>
        /// Lifetime unit counts, not call counts: deposits add units deposited, withdrawals add
        /// units taken, and both are saved with the vault.
        /// </summary>
        public static int TotalDeposits => _totalDeposits;
        public static int TotalWithdrawals => _totalWithdrawals;

        // Legacy compatibility
        public static int CurrentTier => CurrentSlotTier;
        /// <summary>
        /// The single-tier names map onto the slot tier alone, except CanUpgrade, which stays true
        /// while any of the three types can still go up.
        /// </summary>
        public static UpgradeTier CurrentTierInfo => CurrentSlotTierInfo;
        public static bool CanUpgrade => CanUpgradeSlots || CanUpgradeStack || CanUpgradeWeight;
        public static UpgradeTier NextTierInfo => NextSlotTierInfo;

        #endregion

        #region Sort and Filter Options

        /// <summary>
        /// Filter used by GetSortedAndFilteredItems. Quality options compare the text after the
        /// pipe in ItemID; drug type options compare DrugType.
        /// </summary>
        public enum VaultFilterOption
        {
            All = 0,
            FavoritesOnly = 1,
            QualityHeavenly = 2,
            QualityPremium = 3,
            QualityStandard = 4,
            QualityPoor = 5,
            QualityTrash = 6,
            DrugTypeWeed = 7,
            DrugTypeMeth = 8,
            DrugTypeCocaine = 9,
            Misc = 10
        }

        /// <summary>
        /// Sort used by GetSortedAndFilteredItems and by auto-sort on deposit; Default leaves the
        /// stored order as it is.
        /// </summary>
        public enum VaultSortOption
        {
            Default = 0,
            NameAsc = 1,
            NameDesc = 2,
            QuantityAsc = 3,
            QuantityDesc = 4,
            QualityAsc = 5,
            QualityDesc = 6,
            ValueAsc = 7,
            ValueDesc = 8,
            DateAsc = 9,
            DateDesc = 10,
            DrugType = 11,
            Favorites = 12
        }

        #endregion

        #region Private Fields

        /// <summary>
        /// The live stack list. LoadVault, ResetToDefaults and auto-sort replace the list object
        /// itself, so a read-only wrapper taken earlier from StoredItems keeps showing the old
        /// list; GetStoredItems hands out a copy instead.
        /// </summary>
        private static List<VaultItem> _storedItems = new List<VaultItem>();
        private static int _totalDeposits = 0;
        private static int _totalWithdrawals = 0;
        /// <summary>
        /// Set by Initialize and cleared by Reset; deposit, withdraw and sell methods call
        /// Initialize lazily when it is false.
        /// </summary>
        private static bool _initialized = false;
        // MULTI-USER: Track current user for data isolation
        private static string _currentUser = null;

        // Bulk operation tracking - prevents concurrent item transfers
        private static bool _isBulkOperationInProgress = false;
        /// <summary>
        /// Incremented only by DepositAll and WithdrawAll, to number their log banners.
        /// </summary>
        private static int _bulkOperationCounter = 0;
        /// <summary>
        /// Set when a bulk method starts, not when it ends, so the cooldown runs from the start of
        /// the previous bulk call. DateTime.MinValue lets the very first call through.
        /// </summary>
        private static DateTime _lastBulkOperationTime = DateTime.MinValue;
        /// <summary>
        /// Shared by all four bulk methods: a DepositAll that begins 500 ms after a WithdrawAll
        /// began is refused, and its log reports 250 ms left.
        /// </summary>
        private const int BULK_OPERATION_COOLDOWN_MS = 750;

        // Organization settings
        private static VaultSortOption _currentSortOption = VaultSortOption.Default;
        /// <summary>
        /// VaultSaveData has no filter field, so the filter falls back to All for each session
        /// while the sort option is saved.
        /// </summary>
        private static VaultFilterOption _currentFilterOption = VaultFilterOption.All;
        private static bool _autoSortOnDeposit = false;
        /// <summary>
        /// Not saved either; the setter turns null into an empty string, so the search step can
        /// test it with IsNullOrEmpty.
        /// </summary>
        private static string _searchQuery = "";

        // Transaction history
        private static List<TransactionRecord> _transactionHistory = new List<TransactionRecord>();
        /// <summary>
        /// RecordTransaction inserts at the front and trims from the back, so the list keeps the
        /// newest 100 records.
        /// </summary>
        private const int MAX_TRANSACTION_HISTORY = 100;

        // Auto-deposit rules
        private static List<AutoDepositRule> _autoDepositRules = new List<AutoDepositRule>();

        // Auto stack merging setting
        private static bool _autoStackMerging = true;

        // Low stock alert settings
        private static bool _lowStockAlertsEnabled = true;

        // Current vault ID
        private static string _activeVaultId = "default";

        #endregion

        #region Data Classes

        /// <summary>
        /// Transaction record for history tracking.
        /// </summary>
        [Serializable]
        public class TransactionRecord
        {
            public string TransactionId { get; set; }
            public DateTime Timestamp { get; set; }
            /// <summary>
            /// Text chosen by the caller of RecordTransaction; the calls in this file pass Deposit,
            /// Withdraw and Sell.
            /// </summary>
            public string Type { get; set; }  // Deposit, Withdraw, Sell, Upgrade
            public string ItemID { get; set; }
            public string ItemName { get; set; }
            /// <summary>
            /// Taken from the item key's suffix, so it is null for items without a quality.
            /// </summary>
            public string Quality { get; set; }
            public int Quantity { get; set; }
            /// <summary>
            /// EstimatedValue, which is per unit, times the quantity at the time of recording.
            /// </summary>
            public float Value { get; set; }  // Money involved

            /// <summary>
            /// Stamps a short random ID and local time; RecordTransaction fills in every other
            /// field.
            /// </summary>
            public TransactionRecord()
            {
                TransactionId = Guid.NewGuid().ToString("N").Substring(0, 8);
                Timestamp = DateTime.Now;
            }
        }

        #endregion

        #region Auto-Deposit Rule

        /// <summary>
        /// Auto-deposit rule for automatic vault filling.
        /// </summary>
        [Serializable]
        public class AutoDepositRule
        {
            public string RuleId { get; set; } = "";
            public bool Enabled { get; set; }
            /// <summary>
            /// Null acts as a wildcard in ShouldAutoDeposit; a set value must equal the item's drug
            /// type, ignoring case.
            /// </summary>
            public string DrugType { get; set; } // null = any
            public string Quality { get; set; } // null = any
            /// <summary>
            /// When true the rule fires only for items reported as favorites.
            /// </summary>
            public bool OnlyFavorites { get; set; }

            /// <summary>
            /// New rules start enabled with a fresh eight-character RuleId, which
            /// RemoveAutoDepositRule and ToggleAutoDepositRule use to find them.
            /// </summary>
            public AutoDepositRule()
            {
                RuleId = Guid.NewGuid().ToString("N").Substring(0, 8);
                Enabled = true;
            }
        }

        #endregion

        #region Save Data Structures

        /// <summary>
        /// Root save data structure for JSON serialization.
        /// </summary>
        [Serializable]
        public class VaultSaveData
        {
            /// <summary>
            /// Snapshot written by SaveVault and read back by LoadVault; Items and
            /// TransactionHistory point at the live lists while serializing. A property absent from
            /// an older file keeps its type's default on load, so missing booleans come back false
            /// rather than the ResetToDefaults values.
            /// </summary>
            public int SlotTier { get; set; }
            public int StackTier { get; set; }
            public int WeightTier { get; set; }
            public List<VaultItem> Items { get; set; }
            public int TotalDeposits { get; set; }
            public int TotalWithdrawals { get; set; }
            public DateTime LastAccessed { get; set; }
            public List<TransactionRecord> TransactionHistory { get; set; }
            public VaultSortOption CurrentSortOption { get; set; }
            public bool AutoSortOnDeposit { get; set; }
            public List<AutoDepositRule> AutoDepositRules { get; set; }
            public bool AutoStackMerging { get; set; }
            public bool LowStockAlertsEnabled { get; set; }
            public string ActiveVaultId { get; set; }
        }

        #endregion

        #region Initialization Methods

        /// <summary>
        /// Idempotent: only the first call after startup or after Reset sets the flag and logs. It
        /// loads nothing; vault data arrives through SetUser.
        /// </summary>
        public static void Initialize()
        {
            if (_initialized) return;

            _initialized = true;
            DabLogger.Info(DabLogger.LogModule.VAULT, "Initialized with 3-tier upgrade system");
        }

        #endregion

        #region User Management

        /// <summary>
        /// ✨ MULTI-USER: Sets the current user and loads their vault data.
        /// MUST be called when loading a save before any vault operations.
        /// </summary>
        /// <param name="username">The username of the current player</param>
        public static void SetUser(string username)
        {
            // Null or empty names are ignored and leave whatever vault is loaded in memory.
            if (string.IsNullOrEmpty(username))
            {
                DabLogger.Minor(DabLogger.LogModule.VAULT, "SetUser called with empty username");
                return;
            }

            // The same name skips the reload, so in-memory changes survive repeated calls; Reset
            // clears _currentUser so the next SetUser reads from disk again.
            if (_currentUser == username)
            {
                // Already loaded this user's data
                return;
            }

            // The user must be set before LoadVault because GetSavePath reads _currentUser; in the
            // other order the previous user's file would be loaded.
            _currentUser = username;
            LoadVault();
            DabLogger.Info(DabLogger.LogModule.VAULT, $"Loaded vault for user: {username}");
        }

        #endregion

        #region Save/Load Paths (User-Specific)

        /// <summary>
        /// Returns null while no user is set, which SaveVault treats as nothing to write and
        /// LoadVault as a reset to defaults.
        /// </summary>
        private static string GetSavePath()
        {
            if (string.IsNullOrEmpty(_currentUser))
                return null;
            // The path comes from AccountPaths, built from the current user's folder, so each
            // account reads and writes its own vault file.
            return AccountPaths.StorageVault(AccountPaths.UserDir(_currentUser));
        }

        #endregion

        #region Item Access Methods

        /// <summary>
        /// Shallow copy: the list is new but the VaultItem objects are shared, so editing an item's
        /// fields changes the vault.
        /// </summary>
        public static List<VaultItem> GetStoredItems()
        {
            return new List<VaultItem>(_storedItems);
        }

        #endregion

        #region Weight Calculation Methods

        /// <summary>
        /// Gets the weight of an item based on its category.
        /// </summary>
        /// <param name="itemId">The item ID to get weight for.</param>
        /// <returns>The weight in pounds.</returns>
        private static float GetItemWeight(string itemId)
        {
            // Category text is lowered and tested by substring in a fixed order, so the first
            // match wins; a category containing both "tool" and "vehicle" would weigh 2.0, not
            // 100. Unknown items and any exception fall through to 1.0.
            try
            {
                var itemDef = Il2CppScheduleOne.Registry.GetItem(itemId);
                if (itemDef != null)
                {
                    // Use category to determine weight
                    string category = itemDef.Category.ToString().ToLower();
                    if (category.Contains("cash") || category.Contains("money"))
                        return 0.01f;  // Almost no weight
                    else if (category.Contains("product") || category.Contains("drug"))
                        return 0.5f;  // Drugs are light
                    else if (category.Contains("equipment") || category.Contains("tool"))
                        return 2.0f;
                    else if (category.Contains("furniture") || category.Contains("decoration"))
                        return 5.0f;
                    else if (category.Contains("vehicle"))
                        return 100.0f;
                    else
                        return 1.0f;  // Default
                }
            }
            catch
            {
                // Fallback
            }

            return 1.0f;  // Default weight
        }

        /// <summary>
        /// Calculates detailed item weight accounting for type, quality, and packaging.
        /// </summary>
        private static float CalculateDetailedWeight(ItemInstance item)
        {
            // Null is answered before any cast, so the item.ID read at the end is never reached
            // with null.
            if (item == null) return 1.0f;

            try
            {
                // TryCast yields null when the object is not a product instance, which sends the
                // call to the category-based weight at the end.
                var productItem = item.TryCast<ProductItemInstance>();
                if (productItem != null)
                {
                    // Get base weight for drug type
                    float baseWeight = GetDrugBaseWeight(productItem);

                    // Apply quality modifier
                    float qualityModifier = GetQualityWeightModifier(item);

                    // Add packaging weight
                    float packagingWeight = GetPackagingWeight(productItem);

                    // Example: a weed product (0.4) of Premium quality (0.95) in a jar (0.15)
                    // weighs 0.4 * 0.95 + 0.15 = 0.53 per unit.
                    return (baseWeight * qualityModifier) + packagingWeight;
                }
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.VAULT, $"Error calculating weight: {ex.Message}");
            }

            // Reached for non-product items and after an exception; it ignores quality and
            // packaging and uses only the registry category.
            return GetItemWeight(item.ID);
        }

        /// <summary>
        /// Gets base weight for drug types.
        /// </summary>
        private static float GetDrugBaseWeight(ProductItemInstance product)
        {
            try
            {
                // Only the first entry of DrugTypes is read, so a product with several types
                // weighs as its first. Unrecognised names and any failure give 0.3.
                var definition = product.Definition?.TryCast<ProductDefinition>();
                if (definition?.DrugTypes != null && definition.DrugTypes.Count > 0)
                {
                    string drugType = definition.DrugTypes[0].DrugType.ToString().ToLower();
                    return drugType switch
                    {
                        "weed" or "cannabis" => 0.4f,
                        "meth" or "methamphetamine" => 0.15f,
                        "cocaine" => 0.25f,
                        _ => 0.3f
                    };
                }
            }
            catch { }

            return 0.3f;
        }

        /// <summary>
        /// Gets quality weight modifier.
        /// </summary>
        private static float GetQualityWeightModifier(ItemInstance item)
        {
            // Lower grades weigh more: Trash multiplies by 1.15 and Heavenly by 0.9. Non-quality
            // items and unrecognised quality names keep 1.0.
            try
            {
                var qualityItem = item.TryCast<QualityItemInstance>();
                if (qualityItem != null)
                {
                    var quality = qualityItem.Quality;
                    string qualityStr = quality.ToString().ToLower();
                    return qualityStr switch
                    {
                        "trash" => 1.15f,
                        "poor" => 1.08f,
                        "standard" => 1.0f,
                        "premium" => 0.95f,
                        "heavenly" => 0.9f,
                        _ => 1.0f
                    };
                }
            }
            catch { }

            return 1.0f;
        }

        /// <summary>
        /// Gets packaging weight.
        /// </summary>
        private static float GetPackagingWeight(ProductItemInstance product)
        {
            try
            {
                // No packaging adds 0, while packaging matching none of the names below adds 0.03.
                if (product.AppliedPackaging != null)
                {
                    string packagingId = product.AppliedPackaging.ID?.ToLower() ?? "";
                    string packagingName = product.AppliedPackaging.Name?.ToLower() ?? "";

                    // Order matters: "baggie" is tested before "bag" because every baggie name
                    // also contains "bag" and would otherwise weigh 0.02 instead of 0.01. Lowered
                    // ID and display name are both checked, so either one matching is enough.
                    if (packagingId.Contains("baggie") || packagingName.Contains("baggie"))
                        return 0.01f;
                    if (packagingId.Contains("jar") || packagingName.Contains("jar"))
                        return 0.15f;
                    if (packagingId.Contains("brick") || packagingName.Contains("brick"))
                        return 0.08f;
                    if (packagingId.Contains("bag") || packagingName.Contains("bag"))
                        return 0.02f;
                    if (packagingId.Contains("container") || packagingName.Contains("container"))
                        return 0.1f;
                    if (packagingId.Contains("box") || packagingName.Contains("box"))
                        return 0.12f;
                    if (packagingId.Contains("tube") || packagingName.Contains("tube"))
                        return 0.05f;
                    if (packagingId.Contains("wrap") || packagingName.Contains("wrap"))
                        return 0.01f;

                    return 0.03f;
                }
            }
            catch { }

            return 0.0f;
        }

        /// <summary>
        /// Gets a formatted weight breakdown string for display.
        /// </summary>
        public static string GetWeightBreakdown(VaultItem item)
        {
            if (item == null) return "Unknown";

            // Builds text from stored fields alone, without re-running the weight rules. A stack
            // of 10 units weighing 5.3 shows 0.53 lbs/unit; a zero quantity shows the whole Weight
            // rather than dividing by zero.
            try
            {
                // Calculate per-unit weight
                float perUnitWeight = item.Quantity > 0 ? item.Weight / item.Quantity : item.Weight;
                string drugType = !string.IsNullOrEmpty(item.DrugType) ? item.DrugType : "Item";
                string packagingText = !string.IsNullOrEmpty(item.PackagingName)
                    ? $" in {item.PackagingName}"
                    : "";

                // Quality is read back from the key suffix; items without one get no parenthesised
                // part.
                string qualityKey = GetQualityFromKey(item.ItemID);
                string qualityText = !string.IsNullOrEmpty(qualityKey)
                    ? $" ({qualityKey})"
                    : "";

                return $"{drugType}{qualityText}{packagingText}: {perUnitWeight:F2} lbs/unit";
            }
            catch
            {
                return $"{item.Weight:F2} lbs total";
            }
        }

        #endregion

        #region Deposit Methods

        /// <summary>
        /// Deposits an item into the secure storage vault using game serialization.
        /// Handles partial deposits when vault is full.
        /// Respects quality - trash/poor/standard/premium/heavenly stored separately.
        /// Key format: "ItemID|Quality" for quality items.
        /// </summary>
        /// <param name="itemIdOrKey">The item ID or item_key (includes quality for quality items) to deposit.</param>
        /// <param name="quantity">The quantity to deposit. Default is 1.</param>
        /// <returns>True if any items were successfully deposited, false otherwise.</returns>
        public static bool DepositItem(string itemIdOrKey, int quantity = 1)
        {
            // Order: validate, find matching hotbar slots, check weight once for the full amount,
            // top up vault stacks, open new stacks while slots remain, and only then take exactly
            // the deposited amount out of the inventory. A partial deposit happens only when slots
            // run out, never because of weight.
            if (!_initialized)
                Initialize();

            try
            {
                // Validate input
                if (string.IsNullOrEmpty(itemIdOrKey))
                {
                    DabLogger.Minor(DabLogger.LogModule.VAULT, "Cannot deposit: Item ID is empty");
                    return false;
                }

                // Zero or negative amounts are refused before any lookup, so nothing below has to
                // handle them.
                if (quantity <= 0)
                {
                    DabLogger.Minor(DabLogger.LogModule.VAULT, "Cannot deposit: Quantity must be positive");
                    return false;
                }

                // Parse item ID and quality from key (format: "ItemID|Quality" or just "ItemID")
                string itemId = GetBaseItemId(itemIdOrKey);

                // Get item definition
                var itemDef = Il2CppScheduleOne.Registry.GetItem(itemId);
                // The registry lookup uses the base ID, so "X|Premium" is looked up as "X".
                if (itemDef == null)
                {
                    DabLogger.Minor(DabLogger.LogModule.VAULT, $"Cannot deposit: Item '{itemId}' not found in registry");
                    return false;
                }

                // Get player inventory first to find the item
                var playerInventory = PlayerSingleton<PlayerInventory>.Instance;
                // Every early return before the vault loops leaves both vault and inventory
                // untouched.
                if (playerInventory == null)
                {
                    DabLogger.Minor(DabLogger.LogModule.VAULT, "Cannot deposit: Player inventory not available");
                    return false;
                }

                // Find ALL matching items in inventory first to verify quantity
                List<SlotItemPair> matchingSlots = FindAllMatchingSlots(playerInventory, itemIdOrKey);
                // Matching uses base ID plus quality when the key has one; a key without a quality
                // matches slots of every quality.
                if (matchingSlots.Count == 0)
                {
                    DabLogger.Minor(DabLogger.LogModule.VAULT, $"Cannot deposit: Could not find item '{itemIdOrKey}' in inventory");
                    return false;
                }

                // Check total available quantity across all matching stacks
                int totalAvailable = matchingSlots.Sum(s => s.Quantity);
                // The whole request is refused when the hotbar holds fewer units than asked,
                // rather than depositing what is there.
                if (totalAvailable < quantity)
                {
                    DabLogger.Minor(DabLogger.LogModule.VAULT, $"Cannot deposit: Player only has {totalAvailable} of {itemIdOrKey}");
                    return false;
                }

                // Find first matching item instance for serialization
                ItemInstance itemInstance = matchingSlots[0].Item;
                // Key, per-unit weight, serialized data and value all come from the first matching
                // slot's item, and every unit deposited here is recorded as that item.
                if (itemInstance == null)
                {
                    DabLogger.Minor(DabLogger.LogModule.VAULT, $"Cannot deposit: Could not find item instance for '{itemIdOrKey}'");
                    return false;
                }

                // Use the item_key format (includes quality) for storage
                string itemKey = GetItemKey(itemInstance);

                // Calculate weight more accurately using the actual item instance
                float itemWeight = CalculateDetailedWeight(itemInstance);
                // Example: 15 units at 0.53 add 7.95; with 45 already stored under a 50 limit the
                // deposit is refused outright, since 52.95 > 50.
                float totalWeightToAdd = itemWeight * quantity;

                // Check weight limit for full quantity
                if (CurrentWeight + totalWeightToAdd > MaxWeight)
                {
                    DabLogger.Minor(DabLogger.LogModule.VAULT, $"Cannot deposit: Would exceed weight limit");
                    return false;
                }

                // First, try to add to existing stacks of the SAME item key (with quality)
                int remainingToDeposit = quantity;
                // remainingToDeposit counts down what still needs a home and totalDeposited counts
                // up what found one; their sum equals quantity throughout.
                int totalDeposited = 0;

                // Only stacks whose full key (ID plus quality, compared case-insensitively) and
                // packaging match receive top-ups, so a Premium deposit never lands in a Poor stack
                // of the same item. ToList copies the matches so the stacks can be changed while
                // looping.
                string depositPackagingId = itemInstance.TryCast<ProductItemInstance>()?.AppliedPackaging?.ID;
                foreach (var existingStack in _storedItems.Where(i => i.ItemID.Equals(itemKey, StringComparison.OrdinalIgnoreCase) && string.Equals(i.PackagingID, depositPackagingId)).ToList())
                {
                    if (remainingToDeposit <= 0)
                        break;

                    // Stacks at or above MaxStackSize receive nothing; room is measured against
                    // the current stack tier.
                    int spaceInStack = MaxStackSize - existingStack.Quantity;
                    if (spaceInStack > 0)
                    {
                        // Trace with MaxStackSize 10: an existing stack of 7 takes 3 of a 15-unit
                        // deposit, leaving 12 for new stacks.
                        int toAdd = Math.Min(spaceInStack, remainingToDeposit);
                        existingStack.Quantity += toAdd;
                        existingStack.Weight += itemWeight * toAdd;
                        remainingToDeposit -= toAdd;
                        totalDeposited += toAdd;
                    }
                }

                // If still have items to deposit, create new stacks
                while (remainingToDeposit > 0)
                {
                    // Checked before each new stack, so the trace above needs two free slots, for
                    // 10 and then 2. With only one free slot the loop stops after the 10-unit
                    // stack, and 13 units are deposited and later removed from inventory.
                    if (IsFull)
                    {
                        // Vault full - deposit what we can and stop
                        if (totalDeposited > 0)
                        {
                            DabLogger.Minor(DabLogger.LogModule.VAULT, $"Vault full - deposited {totalDeposited} of {quantity} items");
                            break;
                        }
                        else
                        {
                            // Returning here changes nothing, since the top-up loop placed no
                            // units and no stack was created.
                            DabLogger.Minor(DabLogger.LogModule.VAULT, $"Cannot deposit: Vault is full (no available slots)");
                            return false;
                        }
                    }

                    // Each new stack is capped at MaxStackSize, so 12 remaining units become a
                    // stack of 10 followed by one of 2.
                    int amountForNewStack = Math.Min(MaxStackSize, remainingToDeposit);

                    // Create a new stack serialized from the actual item (preserves quality/properties)
                    string itemData = SerializeActualItem(itemInstance, amountForNewStack);
                    float stackWeight = itemWeight * amountForNewStack;

                    // Each new stack gets a serialized copy sized to its own amount and a fresh
                    // StackId; EnhanceVaultItemData then fills packaging, drug type, effects,
                    // value and icon from the live item.
                    VaultItem newVaultItem = new VaultItem(itemKey, amountForNewStack, itemData, stackWeight);

                    // Extract vault-specific data from the item
                    EnhanceVaultItemData(newVaultItem, itemInstance);

                    // New stacks go to the end of the list; auto-sort further down may reorder
                    // them.
                    _storedItems.Add(newVaultItem);

                    remainingToDeposit -= amountForNewStack;
                    totalDeposited += amountForNewStack;
                }

                if (totalDeposited <= 0)
                {
                    return false;
                }

                // Remove EXACTLY the amount deposited from matching slots
                int amountToRemove = totalDeposited;
                // Slots are drained in hotbar order by their current quantity until the deposited
                // amount is paid: slots of 6 and 9 paying 13 lose 6 and 7.
                foreach (var slotPair in matchingSlots)
                {
                    if (amountToRemove <= 0)
                        break;

                    int slotQuantity = slotPair.Slot.Quantity;
                    if (slotQuantity > 0)
                    {
                        // Use slot.ChangeQuantity() to notify both game and UI
                        int removeFromSlot = Math.Min(slotQuantity, amountToRemove);
                        slotPair.Slot.ChangeQuantity(-removeFromSlot, false);
                        amountToRemove -= removeFromSlot;
                    }
                }

                // A remainder here is only logged; the vault side of the deposit is kept.
                if (amountToRemove > 0)
                {
                    DabLogger.Minor(DabLogger.LogModule.VAULT, $"Could not remove all items from inventory", $"Remaining={amountToRemove}");
                }

                // The counter grows by units, so one call depositing 13 adds 13.
                _totalDeposits += totalDeposited;

                // Record transaction for history
                VaultItem depositedItem = new VaultItem(itemKey, totalDeposited, "", itemWeight * totalDeposited);
                // A throwaway VaultItem with empty serialized data carries key, amount and
                // per-unit value into the history record.
                EnhanceVaultItemData(depositedItem, itemInstance);
                RecordTransaction("Deposit", depositedItem);

                // Auto-sort if enabled (creates a NEW sorted list instead of modifying in place)
                if (_autoSortOnDeposit && _currentSortOption != VaultSortOption.Default)
                {
                    // ApplySort returns a deferred ordering, so ToList materialises it into a new
                    // list before assignment; Default is skipped because it would return the same
                    // sequence.
                    _storedItems = ApplySort(_storedItems, _currentSortOption).ToList();
                }

                // Trigger save and notify listeners
                SaveVault();
                // The event payload is serialized from the source item at the total amount, apart
                // from the per-stack data stored above.
                string serializedData = SerializeActualItem(itemInstance, totalDeposited);
                OnItemDeposited?.Invoke(new VaultItem(itemKey, totalDeposited, serializedData, itemWeight * totalDeposited));
                OnVaultChanged?.Invoke();

                // Log successful deposit with quality info
                string quality = GetQualityFromItem(itemInstance);
                // Quality goes in front of the registry name, e.g. "Premium X" for a quality item
                // and plain "X" otherwise.
                string displayName = string.IsNullOrEmpty(quality) ? itemDef.Name : $"{quality} {itemDef.Name}";
                DabLogger.VaultDeposit($"{displayName}", totalDeposited, quality);
                return true;
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.VAULT, $"Deposit failed", ex);
                return false;
            }
        }

        #endregion

        #region Withdraw Methods

        /// <summary>
        /// Withdraws an item from the vault using game serialization.
        /// </summary>
        public static bool WithdrawItem(string itemKey, int quantity = -1)
        {
            // Works on every stack sharing the key, unlike WithdrawFromStack. Zero or less means
            // everything under the key and larger requests are cut to what is stored: asking 50
            // from stacks of 10, 10 and 4 takes 24.
            if (!_initialized)
                Initialize();

            try
            {
                // The key comparison ignores case but needs the full key, so a bare ID does not
                // find stacks stored as "ID|Quality".
                var existingStacks = _storedItems.Where(i => i.ItemID.Equals(itemKey, StringComparison.OrdinalIgnoreCase)).ToList();

                if (existingStacks.Count == 0)
                {
                    DabLogger.Minor(DabLogger.LogModule.VAULT, $"Cannot withdraw: Item '{itemKey}' not in vault");
                    return false;
                }

                int totalAvailable = existingStacks.Sum(s => s.Quantity);
                int requestedQuantity = quantity <= 0 ? totalAvailable : Math.Min(quantity, totalAvailable);

                // Reached only when every matching stack holds zero units.
                if (requestedQuantity <= 0)
                    return false;

                // Get player inventory
                var playerInventory = PlayerSingleton<PlayerInventory>.Instance;
                // Inventory checks come before any vault change, so every early return below
                // leaves the vault as it was.
                if (playerInventory == null)
                {
                    DabLogger.Minor(DabLogger.LogModule.VAULT, "Cannot withdraw: Player inventory not available");
                    return false;
                }

                // Deserialize first stack to get actual item instance with proper type
                string serializedData = existingStacks.First().SerializedData;
                string baseItemId = GetBaseItemId(itemKey);
                ItemInstance itemInstance = null;

                // One instance is built from the first stack's data for the whole amount, so all
                // stacks under the key come out as that stack's item.
                if (!string.IsNullOrEmpty(serializedData))
                {
                    try
                    {
                        itemInstance = ItemDeserializer.LoadItem(serializedData);
                        if (itemInstance != null)
                        {
                            // The full requested amount is put on this single instance before the
                            // fit check and the single add call.
                            itemInstance.SetQuantity(requestedQuantity);
                        }
                    }
                    catch (Exception ex)
                    {
                        DabLogger.Minor(DabLogger.LogModule.VAULT, $"Failed to deserialize item: {ex.Message}");
                        itemInstance = null;
                    }
                }

                // Fallback: create new instance from definition
                if (itemInstance == null)
                {
                    // Without usable serialized data a registry default instance is built, which
                    // the log notes may not carry the stored quality.
                    var itemDef = Il2CppScheduleOne.Registry.GetItem(baseItemId);
                    if (itemDef == null)
                    {
                        DabLogger.Minor(DabLogger.LogModule.VAULT, $"Cannot withdraw: Item '{baseItemId}' no longer exists in registry");
                        return false;
                    }

                    itemInstance = itemDef.GetDefaultInstance(requestedQuantity);
                    DabLogger.Minor(DabLogger.LogModule.VAULT, $"Using default instance for '{baseItemId}' - quality may not be preserved");
                }

                // Check inventory space
                if (!playerInventory.CanItemFitInInventory(itemInstance, requestedQuantity))
                {
                    DabLogger.Minor(DabLogger.LogModule.VAULT, $"Cannot withdraw: Player inventory is full");
                    return false;
                }

                // Add to inventory
                playerInventory.AddItemToInventory(itemInstance);

                // Update vault
                int remainingToRemove = requestedQuantity;
                // The inventory has already taken the items; from here the vault is reduced by the
                // full requested amount.
                float totalWeightRemoved = 0f;
                var stacksToRemove = new List<VaultItem>();

                // Stacks are drained in stored order. Per-unit weight is read before the quantity
                // drops: 10 units weighing 5.0 lose 0.5 for each unit taken.
                foreach (var stack in existingStacks)
                {
                    if (remainingToRemove <= 0)
                        break;

                    float stackWeightPerItem = stack.Quantity > 0 ? stack.Weight / stack.Quantity : 0f;
                    int toRemove = Math.Min(stack.Quantity, remainingToRemove);

                    // Update stack quantity AND weight
                    stack.Quantity -= toRemove;
                    stack.Weight -= stackWeightPerItem * toRemove;
                    totalWeightRemoved += stackWeightPerItem * toRemove;
                    remainingToRemove -= toRemove;

                    if (stack.Quantity <= 0)
                    {
                        stacksToRemove.Add(stack);
                    }
                }

                // Emptied stacks are collected during the loop and removed afterwards, freeing
                // their slots.
                foreach (var stack in stacksToRemove)
                {
                    _storedItems.Remove(stack);
                }

                // Counted in units, like _totalDeposits.
                _totalWithdrawals += requestedQuantity;

                // Trigger save and notify listeners
                SaveVault();
                // The event carries the first stack's serialized data and the summed weight that
                // left the vault.
                OnItemWithdrawn?.Invoke(new VaultItem(itemKey, requestedQuantity, serializedData, totalWeightRemoved));
                OnVaultChanged?.Invoke();

                // Log successful withdrawal
                DabLogger.VaultWithdraw(GetDisplayNameFromKey(itemKey), requestedQuantity);
                return true;
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.VAULT, $"Withdraw failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Withdraws items from a specific vault stack by its stack ID using the game API.
        /// Supports partial withdrawal with quantity parameter.
        /// </summary>
        /// <param name="stackId">The unique stack ID to withdraw.</param>
        /// <param name="quantity">The quantity to withdraw. -1 = withdraw all in stack.</param>
        /// <returns>True if withdrawal succeeded.</returns>
        public static bool WithdrawFromStack(string stackId, int quantity = -1)
        {
            // Moves units from one stack into inventory slot by slot and removes from the vault
            // only what actually landed. It refuses locked stacks, caps the request at the stack's
            // size, and fills inventory slots up to the item's own StackLimit.
            if (!_initialized)
                Initialize();

            try
            {
                // Stacks are found by StackId, so two stacks of the same item are handled
                // independently.
                var stack = _storedItems.FirstOrDefault(i => i.StackId == stackId);
                if (stack == null)
                {
                    DabLogger.Minor(DabLogger.LogModule.VAULT, $"Stack not found", $"StackId={stackId}");
                    return false;
                }

                // Check if item is locked
                if (stack.IsLocked)
                {
                    DabLogger.Minor(DabLogger.LogModule.VAULT, $"Cannot withdraw locked item", $"Item={GetItemDisplayName(stack.ItemID)}");
                    return false;
                }

                // Zero or less means the whole stack: -1 on a stack of 12 requests 12, and 20 on
                // the same stack is cut to 12.
                int requestedQuantity = quantity <= 0 ? stack.Quantity : Math.Min(quantity, stack.Quantity);

                if (requestedQuantity <= 0)
                    return false;

                // Get player inventory
                var playerInventory = PlayerSingleton<PlayerInventory>.Instance;
                // Every return up to the first fill loop leaves both vault and inventory
                // untouched.
                if (playerInventory == null)
                {
                    DabLogger.Minor(DabLogger.LogModule.VAULT, "Player inventory not available");
                    return false;
                }

                // Deserialize item from stored data
                ItemInstance itemInstance = null;
                string baseItemId = GetBaseItemId(stack.ItemID);

                if (!string.IsNullOrEmpty(stack.SerializedData))
                {
                    try
                    {
                        // This instance serves as a template for comparing ID, quality and
                        // packaging with inventory slots; the second pass builds its own copies
                        // instead of inserting it.
                        itemInstance = ItemDeserializer.LoadItem(stack.SerializedData);
                        if (itemInstance != null)
                        {
                            itemInstance.SetQuantity(requestedQuantity);
                        }
                    }
                    catch (Exception ex)
                    {
                        DabLogger.Minor(DabLogger.LogModule.VAULT, $"Failed to deserialize item: {ex.Message}");
                        itemInstance = null;
                    }
                }

                // Fallback: create new instance from definition
                if (itemInstance == null)
                {
                    var itemDef = Il2CppScheduleOne.Registry.GetItem(baseItemId);
                    if (itemDef == null)
                    {
                        DabLogger.Minor(DabLogger.LogModule.VAULT, $"Cannot withdraw: Item '{baseItemId}' no longer exists in registry");
                        return false;
                    }

                    itemInstance = itemDef.GetDefaultInstance(requestedQuantity);
                    DabLogger.Minor(DabLogger.LogModule.VAULT, $"Using default instance for '{baseItemId}' - quality may not be preserved");
                }

                // Native ItemDefinition.StackLimit for this item type
                int itemStackLimit = 20;
                // 20 remains the per-slot limit if the lookup fails; otherwise the definition's
                // StackLimit decides how many units one inventory slot may hold.
                try
                {
                    var itemDef = Il2CppScheduleOne.Registry.GetItem(baseItemId);
                    if (itemDef != null) { itemStackLimit = itemDef.StackLimit; DabLogger.Info(DabLogger.LogModule.VAULT, $"DEBUG: Item '{baseItemId}' has StackLimit={itemStackLimit}"); }
                }
                catch { }

                // Track how many items we actually add
                int totalAdded = 0;
                int remainingToAdd = requestedQuantity;

                // All inventory slots are scanned here, while deposits only scan hotbarSlots.
                var slots = playerInventory.GetAllInventorySlots();
                DabLogger.Info(DabLogger.LogModule.VAULT, $"DEBUG: Attempting to withdraw {requestedQuantity} items, stackLimit={itemStackLimit}");
                DabLogger.Info(DabLogger.LogModule.VAULT, $"DEBUG: Found {slots?.Count ?? 0} total inventory slots");

                // First pass: Try to add to existing slots with matching item that have space
                if (slots != null)
                {
                    // First pass only tops up occupied slots with the same ID, quality and
                    // packaging, so withdrawn units never join a differently graded or packed
                    // slot.
                    foreach (var slot in slots)
                    {
                        if (remainingToAdd <= 0)
                            break;

                        if (slot?.ItemInstance != null && slot.ItemInstance.IsValidInstance())
                        {
                            if (slot.ItemInstance.ID == itemInstance.ID)
                            {
                                // Check quality match
                                bool qualityMatch = true;
                                // When either side is not a quality or product item that check is
                                // skipped and the match rests on ID alone; a failing cast also
                                // leaves the match true.
                                try
                                {
                                    var slotQuality = slot.ItemInstance.TryCast<QualityItemInstance>();
                                    var stackQuality = itemInstance.TryCast<QualityItemInstance>();
                                    if (slotQuality != null && stackQuality != null)
                                    {
                                        qualityMatch = slotQuality.Quality == stackQuality.Quality;
                                    }
                                    var slotProduct = slot.ItemInstance.TryCast<ProductItemInstance>();
                                    var stackProduct = itemInstance.TryCast<ProductItemInstance>();
                                    if (slotProduct != null && stackProduct != null)
                                    {
                                        qualityMatch = qualityMatch && string.Equals(slotProduct.AppliedPackaging?.ID, stackProduct.AppliedPackaging?.ID);
                                    }
                                }
                                catch { }

                                if (qualityMatch)
                                {
                                    int currentSlotQty = slot.Quantity;
                                    // Example with StackLimit 20: a slot holding 15 has room for
                                    // 5.
                                    int spaceInSlot = itemStackLimit - currentSlotQty;
                                    DabLogger.Info(DabLogger.LogModule.VAULT, $"DEBUG: Existing slot has {currentSlotQty}/{itemStackLimit}, space={spaceInSlot}");
                                    if (spaceInSlot > 0)
                                    {
                                        // The slot's own instance is raised in place, which is how
                                        // the game sees the added units; the template instance is
                                        // never added to the inventory.
                                        int toAddToThisSlot = Math.Min(remainingToAdd, spaceInSlot);
                                        // Set quantity ON THE ACTUAL SLOT ITEM (not on our separate stack instance)
                                        slot.ItemInstance.SetQuantity(currentSlotQty + toAddToThisSlot);
                                        totalAdded += toAddToThisSlot;
                                        remainingToAdd -= toAddToThisSlot;
                                        DabLogger.Info(DabLogger.LogModule.VAULT, $"DEBUG: Added {toAddToThisSlot} to existing stack, now {currentSlotQty + toAddToThisSlot}");
                                    }
                                }
                            }
                        }
                    }
                }

                // Second pass: If still have items, create new stacks in empty slots
                if (remainingToAdd > 0 && slots != null)
                {
                    // Second pass fills empty or invalid slots with at most StackLimit units each,
                    // so 30 units at limit 20 need two empty slots, for 20 and 10.
                    foreach (var slot in slots)
                    {
                        if (remainingToAdd <= 0)
                            break;

                        if (slot?.ItemInstance == null || !slot.ItemInstance.IsValidInstance())
                        {
                            int toAddHere = Math.Min(remainingToAdd, itemStackLimit);
                            // Create copy for new stack BEFORE modifying our tracking instance
                            ItemInstance newStackInstance = null;
                            // Each new slot needs its own ItemInstance, so the stack's data is
                            // deserialized again per slot with a registry default as fallback; if
                            // both fail, that slot is skipped.
                            if (!string.IsNullOrEmpty(stack.SerializedData))
                            {
                                try
                                {
                                    newStackInstance = ItemDeserializer.LoadItem(stack.SerializedData);
                                }
                                catch { }
                            }
                            if (newStackInstance == null)
                            {
                                var itemDef = Il2CppScheduleOne.Registry.GetItem(baseItemId);
                                if (itemDef != null)
                                    newStackInstance = itemDef.GetDefaultInstance(toAddHere);
                            }
                            if (newStackInstance != null)
                            {
                                newStackInstance.SetQuantity(toAddHere);
                                slot.SetStoredItem(newStackInstance, true);
                                totalAdded += toAddHere;
                                remainingToAdd -= toAddHere;
                                DabLogger.Info(DabLogger.LogModule.VAULT, $"DEBUG: Created new stack of {toAddHere} in empty slot");
                            }
                        }
                    }
                }

                // Nothing fitted anywhere, so the vault stays as it was.
                if (totalAdded <= 0)
                {
                    DabLogger.Minor(DabLogger.LogModule.VAULT, "Cannot withdraw: Player inventory is full (no items added)");
                    return false;
                }

                // Use the ACTUAL amount added for vault removal and transaction records
                int actualAmount = totalAdded;
                // From here totalAdded replaces the request: a partial fit of 25 out of 30 takes
                // only 25 from the vault and leaves 5 stored.
                DabLogger.Info(DabLogger.LogModule.VAULT, $"Added {totalAdded}x items to player inventory (requested {requestedQuantity})");

                // Remove from vault stack using weight-per-item for proper weight removal
                float stackWeightPerItem = stack.Quantity > 0 ? stack.Weight / stack.Quantity : 0f;
                // Per-unit weight is read before Quantity changes: 12 units weighing 6.0 lose 0.5
                // each, so 5 withdrawn removes 2.5.
                float totalWeightRemoved = stackWeightPerItem * actualAmount;

                stack.Quantity -= actualAmount;
                stack.Weight -= totalWeightRemoved;

                // Record transaction using actual item ID from stack
                string actualItemKey = stack.ItemID;
                // History gets a copy carrying the stack's descriptive fields; Properties is
                // shared with the stack by reference rather than copied.
                VaultItem withdrawnItem = new VaultItem
                {
                    ItemID = actualItemKey,
                    Quantity = actualAmount,
                    Weight = totalWeightRemoved,
                    PackagingID = stack.PackagingID,
                    PackagingName = stack.PackagingName,
                    DrugType = stack.DrugType,
                    Properties = stack.Properties,
                    EstimatedValue = stack.EstimatedValue
                };
                RecordTransaction("Withdraw", withdrawnItem);

                // Remove empty stacks
                if (stack.Quantity <= 0)
                {
                    // A stack with units left stays in the list with its StackId, lock flag and
                    // threshold.
                    _storedItems.Remove(stack);
                }

                // Counted by units actually added, not units requested.
                _totalWithdrawals += actualAmount;

                // Trigger save and notify listeners
                SaveVault();
                OnItemWithdrawn?.Invoke(new VaultItem(actualItemKey, actualAmount, stack.SerializedData, totalWeightRemoved));
                OnVaultChanged?.Invoke();

                // Check for low stock alert
                if (stack.Quantity > 0)
                {
                    // Low stock is checked only while units remain, since an emptied stack has
                    // already been removed.
                    CheckLowStockAlert(stack);
                }

                string displayName = GetDisplayNameFromKey(actualItemKey);
                DabLogger.Info(DabLogger.LogModule.VAULT, $"Withdrew {actualAmount}x {displayName}");
                return true;
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.VAULT, $"Withdraw failed: {ex.Message}");
                return false;
            }
        }

        #endregion

        #region Sell Methods

        /// <summary>
        /// Sells a stack from storage. Removes from storage without adding to inventory.
        /// </summary>
        /// <param name="stackId">The stack ID to sell.</param>
        /// <returns>The removed stack, or null if the sale failed.</returns>
        public static VaultItem SellVaultItem(string stackId)
        {
            // Removes a whole stack without giving anything to the player and returns the removed
            // object so the caller can settle payment; no money changes hands here. It records a
            // Sell transaction and leaves TotalWithdrawals alone.
            if (!_initialized)
                Initialize();

            try
            {
                // There is no quantity parameter: a sale always takes the entire stack.
                var stack = _storedItems.FirstOrDefault(i => i.StackId == stackId);
                if (stack == null)
                {
                    DabLogger.Minor(DabLogger.LogModule.VAULT, $"Cannot sell: Stack '{stackId}' not found");
                    return null;
                }

                // Record transaction before removing
                VaultItem soldItem = new VaultItem
                {
                    ItemID = stack.ItemID,
                    Quantity = stack.Quantity,
                    Weight = stack.Weight,
                    PackagingID = stack.PackagingID,
                    PackagingName = stack.PackagingName,
                    DrugType = stack.DrugType,
                    Properties = stack.Properties,
                    EstimatedValue = stack.EstimatedValue
                };
                // Recorded before removal so the history keeps the stack's quantity; Value is the
                // per-unit EstimatedValue times Quantity.
                RecordTransaction("Sell", soldItem);

                // Remove from storage entirely
                _storedItems.Remove(stack);

                // Trigger save and notify listeners
                SaveVault();
                // No OnItemWithdrawn is raised for a sale; listeners only see the general change
                // event.
                OnVaultChanged?.Invoke();

                string displayName = GetDisplayNameFromKey(stack.ItemID);
                DabLogger.Info(DabLogger.LogModule.VAULT, $"Sold {stack.Quantity}x {displayName}");
                return stack;
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.VAULT, $"Sell failed: {ex.Message}");
                return null;
            }
        }

        #endregion

        #region Query Methods

        /// <summary>
        /// Gets the total quantity of a specific item ID across all stacks.
        /// </summary>
        public static int GetItemQuantity(string itemKey)
        {
            // Sums every stack whose full key matches, ignoring case; "X" does not count stacks
            // stored as "X|Premium".
            return _storedItems
                .Where(i => i.ItemID.Equals(itemKey, StringComparison.OrdinalIgnoreCase))
                .Sum(i => i.Quantity);
        }

        /// <summary>
        /// Uses the same full-key, case-insensitive comparison as GetItemQuantity, as does
        /// GetStackCount below.
        /// </summary>
        public static bool HasItem(string itemKey)
        {
            return _storedItems.Any(i => i.ItemID.Equals(itemKey, StringComparison.OrdinalIgnoreCase));
        }

        public static int GetStackCount(string itemKey)
        {
            return _storedItems.Count(i => i.ItemID.Equals(itemKey, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Estimates room for a key without inspecting the inventory; weight uses the registry
        /// category from GetItemWeight, not the instance's quality or packaging. At MaxStackSize 10
        /// with stacks of 7 and 9, space is 3 + 1 = 4, so 15 units need ceil(11 / 10) = 2 free
        /// slots.
        /// </summary>
        public static bool CanDepositItem(string itemKey, int quantity = 1)
        {
            // Check weight
            float itemWeight = GetItemWeight(GetBaseItemId(itemKey)) * quantity;
            if (CurrentWeight + itemWeight > MaxWeight)
                return false;

            // Check if there's room in existing stacks of this item
            int spaceInStacks = _storedItems
                .Where(i => i.ItemID.Equals(itemKey, StringComparison.OrdinalIgnoreCase))
                .Sum(s => MaxStackSize - s.Quantity);

            if (spaceInStacks >= quantity)
                return true;

            // Check if we have slots available for new stacks
            int slotsNeeded = (int)Math.Ceiling((double)(quantity - spaceInStacks) / MaxStackSize);
            return AvailableSlots >= slotsNeeded;
        }

        /// <summary>
        /// Checks if ANY items can be deposited (for bulk operations).
        /// </summary>
        public static bool CanDepositAny(string itemKey)
        {
            // Tests whether at least one unit fits: one unit's category weight first, then room in
            // any same-key stack, then any free slot.
            float itemWeight = GetItemWeight(GetBaseItemId(itemKey));
            if (CurrentWeight + itemWeight > MaxWeight)
                return false;

            // Check if there's room in existing stack of this item
            if (_storedItems.Where(i => i.ItemID.Equals(itemKey, StringComparison.OrdinalIgnoreCase))
                .Any(s => s.Quantity < MaxStackSize))
            {
                return true;
            }

            // Otherwise check if we have a free slot
            return !IsFull;
        }

        #endregion

        #region Upgrade Methods

        /// <summary>
        /// Gets the cost for upgrading a specific type.
        /// </summary>
        public static float GetUpgradeCost(UpgradeType type)
        {
            // Cost of the next tier for the given type, or 0 when it is already at the top.
            return type switch
            {
                UpgradeType.Slots => NextSlotTierInfo?.Cost ?? 0f,
                UpgradeType.StackSize => NextStackTierInfo?.Cost ?? 0f,
                UpgradeType.WeightLimit => NextWeightTierInfo?.Cost ?? 0f,
                _ => 0f
            };
        }

        /// <summary>
        /// Gets the cost for default upgrade type (Slots).
        /// </summary>
        public static float GetUpgradeCost() => GetUpgradeCost(UpgradeType.Slots);

        /// <summary>
        /// Checks if a specific type can be upgraded.
        /// </summary>
        public static bool CanUpgradeType(UpgradeType type)
        {
            return type switch
            {
                UpgradeType.Slots => CanUpgradeSlots,
                UpgradeType.StackSize => CanUpgradeStack,
                UpgradeType.WeightLimit => CanUpgradeWeight,
                _ => false
            };
        }

        /// <summary>
        /// Gets current tier info for a specific type.
        /// </summary>
        public static UpgradeTier GetCurrentTier(UpgradeType type)
        {
            return type switch
            {
                UpgradeType.Slots => CurrentSlotTierInfo,
                UpgradeType.StackSize => CurrentStackTierInfo,
                UpgradeType.WeightLimit => CurrentWeightTierInfo,
                _ => null
            };
        }

        /// <summary>
        /// Gets next tier info for a specific type.
        /// </summary>
        public static UpgradeTier GetNextTier(UpgradeType type)
        {
            return type switch
            {
                UpgradeType.Slots => NextSlotTierInfo,
                UpgradeType.StackSize => NextStackTierInfo,
                UpgradeType.WeightLimit => NextWeightTierInfo,
                _ => null
            };
        }

        /// <summary>
        /// Upgrades a specific vault type by one tier if funds allow.
        /// </summary>
        public static bool UpgradeVault(UpgradeType type, Func<float, bool> deductFromBalance)
        {
            // Order: check the ceiling, charge, raise the tier, save, then raise events. The
            // callback returns false to cancel before anything changes, and a null callback skips
            // the charge entirely.
            if (!CanUpgradeType(type))
            {
                DabLogger.Minor(DabLogger.LogModule.VAULT, $"Cannot upgrade {type}: Already at maximum");
                return false;
            }

            // Example: from slot tier 2 the next row costs 35000 and raises MaxSlots from 20 to
            // 32.
            float upgradeCost = GetUpgradeCost(type);

            if (deductFromBalance != null && !deductFromBalance(upgradeCost))
            {
                DabLogger.Minor(DabLogger.LogModule.VAULT, $"Insufficient funds for upgrade");
                return false;
            }

            switch (type)
            {
                case UpgradeType.Slots:
                    _slotTier++;
                    // Logged after the increment, so MaxSlots already shows the new limit; the two
                    // cases below do the same.
                    DabLogger.VaultUpgrade("Slots", $"{MaxSlots} slots", upgradeCost);
                    break;
                case UpgradeType.StackSize:
                    _stackTier++;
                    DabLogger.VaultUpgrade("Stack Size", $"{MaxStackSize} per stack", upgradeCost);
                    break;
                case UpgradeType.WeightLimit:
                    _weightTier++;
                    DabLogger.VaultUpgrade("Weight Limit", $"{MaxWeight} lbs", upgradeCost);
                    break;
            }

            SaveVault();
            OnVaultUpgraded?.Invoke(type, GetCurrentTierLevel(type));
            OnVaultChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// Upgrades the slots tier (default upgrade).
        /// </summary>
        public static bool UpgradeVault(Func<float, bool> deductFromBalance)
        {
            // Type-less form that always upgrades slots.
            return UpgradeVault(UpgradeType.Slots, deductFromBalance);
        }

        /// <summary>
        /// Gets the current tier level for a specific type.
        /// </summary>
        public static int GetCurrentTierLevel(UpgradeType type)
        {
            return type switch
            {
                UpgradeType.Slots => _slotTier,
                UpgradeType.StackSize => _stackTier,
                UpgradeType.WeightLimit => _weightTier,
                _ => 0
            };
        }

        #endregion

        #region Save/Load Methods

        /// <summary>
        /// Rewrites the whole file on each call; nothing is appended. With no user set nothing is
        /// written, so changes made before SetUser stay in memory only.
        /// </summary>
        public static void SaveVault()
        {
            string savePath = GetSavePath();
            if (string.IsNullOrEmpty(savePath))
            {
                DabLogger.Minor(DabLogger.LogModule.VAULT, "Cannot save: No user logged in");
                return;
            }

            try
            {
                // Log total counts before save
                int totalItemQty = _storedItems.Sum(i => i.Quantity);
                // These totals only feed the log line below.
                float totalValue = _storedItems.Sum(i => i.EstimatedValue * i.Quantity);
                float totalWeight = _storedItems.Sum(i => i.Weight);

                DabLogger.Info(DabLogger.LogModule.VAULT, $"SAVE: {_storedItems.Count} stacks, {totalItemQty} items, Value=${totalValue:F2}, Weight={totalWeight:F2}lbs");

                var saveData = new VaultSaveData
                {
                    SlotTier = _slotTier,
                    StackTier = _stackTier,
                    WeightTier = _weightTier,
                    Items = _storedItems,
                    TotalDeposits = _totalDeposits,
                    TotalWithdrawals = _totalWithdrawals,
                    LastAccessed = DateTime.Now,
                    // Org settings (persisted)
                    TransactionHistory = _transactionHistory,
                    CurrentSortOption = _currentSortOption,
                    AutoSortOnDeposit = _autoSortOnDeposit,
                    AutoDepositRules = _autoDepositRules,
                    AutoStackMerging = _autoStackMerging,
                    LowStockAlertsEnabled = _lowStockAlertsEnabled,
                    ActiveVaultId = _activeVaultId
                };

                var options = new JsonSerializerOptions
                {
                    WriteIndented = true
                };

                // System.Text.Json writes the public properties of VaultSaveData and its nested
                // types; enums such as the sort option are written as numbers by default.
                string json = JsonSerializer.Serialize(saveData, options);

                // ✨ MULTI-USER: Save to user-specific path
                File.WriteAllText(savePath, json);
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.VAULT, $"Save failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Replaces all in-memory state from the current user's file, or resets to defaults when
        /// there is no user, no file, a null result or any read or parse error. It neither saves
        /// nor raises events.
        /// </summary>
        public static void LoadVault()
        {
            string savePath = GetSavePath();

            if (string.IsNullOrEmpty(savePath))
            {
                ResetToDefaults();
                return;
            }

            try
            {
                if (File.Exists(savePath))
                {
                    string json = File.ReadAllText(savePath);
                    var saveData = JsonSerializer.Deserialize<VaultSaveData>(json);
                    if (saveData != null)
                    {
                        // Tiers from disk are clamped into the table range: a stored 9 becomes 5
                        // and -1 becomes 0, so the tier indexers cannot go out of bounds.
                        _slotTier = Math.Max(0, Math.Min(saveData.SlotTier, SlotTiers.Count - 1));
                        _stackTier = Math.Max(0, Math.Min(saveData.StackTier, StackTiers.Count - 1));
                        _weightTier = Math.Max(0, Math.Min(saveData.WeightTier, WeightTiers.Count - 1));
                        // Null lists in the file become empty lists, so later Sum and Where calls
                        // never meet null.
                        _storedItems = saveData.Items ?? new List<VaultItem>();
                        _totalDeposits = saveData.TotalDeposits;
                        _totalWithdrawals = saveData.TotalWithdrawals;

                        // Load org settings (persisted)
                        _transactionHistory = saveData.TransactionHistory ?? new List<TransactionRecord>();
                        _currentSortOption = saveData.CurrentSortOption;
                        _autoSortOnDeposit = saveData.AutoSortOnDeposit;
                        _autoDepositRules = saveData.AutoDepositRules ?? new List<AutoDepositRule>();
                        // Booleans absent from the file load as false, so a file written without
                        // these fields turns stack merging and alerts off.
                        _autoStackMerging = saveData.AutoStackMerging;
                        _lowStockAlertsEnabled = saveData.LowStockAlertsEnabled;
                        // A missing vault ID falls back to "default", the same value
                        // ResetToDefaults uses.
                        _activeVaultId = saveData.ActiveVaultId ?? "default";

                        DabLogger.Info(DabLogger.LogModule.VAULT, $"Loaded: Slots T{_slotTier}, Stack T{_stackTier}, Weight T{_weightTier}, {_storedItems.Count} items");
                        return;
                    }
                }

                ResetToDefaults();
                DabLogger.Info(DabLogger.LogModule.VAULT, "No save file found, starting fresh");
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.VAULT, $"Load failed: {ex.Message}");
                ResetToDefaults();
            }
        }

        /// <summary>
        /// Tiers, items, counters, history, rules, sort and alert settings all return to their
        /// defaults here.
        /// </summary>
        private static void ResetToDefaults()
        {
            // Does not save, clear the user, or touch the bulk guard, filter or search text;
            // callers decide whether the reset reaches disk.
            _slotTier = 0;
            _stackTier = 0;
            _weightTier = 0;

            _storedItems = new List<VaultItem>();
            _totalDeposits = 0;
            _totalWithdrawals = 0;

            _transactionHistory = new List<TransactionRecord>();
            _currentSortOption = VaultSortOption.Default;
            _autoSortOnDeposit = false;
            _autoDepositRules = new List<AutoDepositRule>();
            _autoStackMerging = true;
            _lowStockAlertsEnabled = true;
            _activeVaultId = "default";
        }

        /// <summary>
        /// Empties stacks and returns tiers and counters to 0, then saves, so the cleared state
        /// overwrites the user's file. History, rules, and sort and alert settings are kept, unlike
        /// ResetToDefaults.
        /// </summary>
        public static void ClearVault()
        {
            _storedItems.Clear();

            _slotTier = 0;
            _stackTier = 0;
            _weightTier = 0;
            _totalDeposits = 0;
            _totalWithdrawals = 0;

            SaveVault();
            OnVaultChanged?.Invoke();
            DabLogger.Info(DabLogger.LogModule.VAULT, "Vault cleared");
        }

        /// <summary>
        /// Prepares for another game load: clears the init flag and user and resets memory without
        /// writing, so the previous user's file stays as last saved.
        /// </summary>
        public static void Reset()
        {
            _initialized = false;
            _currentUser = null; // MULTI-USER: Clear user so SetUser() can reload
            ResetToDefaults();
            DabLogger.Info(DabLogger.LogModule.VAULT, "Reset for next game load");
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Returns the first valid hotbar item whose base ID matches ignoring case and, when the
        /// key carries a quality, whose quality text matches too; null when nothing matches or the
        /// scan throws.
        /// </summary>
        private static ItemInstance FindItemInInventory(PlayerInventory inventory, string itemKey)
        {
            try
            {
                // Parse the itemKey to get base ID and quality
                string baseId = GetBaseItemId(itemKey);
                string targetQuality = GetQualityFromKey(itemKey);

                foreach (var slot in inventory.hotbarSlots)
                {
                    if (slot?.ItemInstance != null && slot.ItemInstance.IsValidInstance())
                    {
                        var item = slot.ItemInstance;

                        // Check if base ID matches
                        if (item.ID.Equals(baseId, StringComparison.OrdinalIgnoreCase))
                        {
                            // If itemKey has quality info, verify it matches
                            if (!string.IsNullOrEmpty(targetQuality))
                            {
                                string itemQuality = GetQualityFromItem(item);
                                if (!string.Equals(targetQuality, itemQuality, StringComparison.OrdinalIgnoreCase))
                                {
                                    continue; // Quality mismatch, skip this item
                                }
                            }
                            return item;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.VAULT, $"Error finding item in inventory: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Helper class to store slot and item pairs for deposit operations.
        /// </summary>
        private class SlotItemPair
        {
            /// <summary>
            /// Pairs a slot to drain with its item and the quantity seen during the scan.
            /// DepositItem sums Quantity for its availability check and reads Slot.Quantity again
            /// when removing.
            /// </summary>
            public HotbarSlot Slot { get; set; }
            public ItemInstance Item { get; set; }
            public int Quantity { get; set; }
        }

        /// <summary>
        /// Finds ALL matching item instances in inventory for deposit.
        /// Returns list of slots/items that match the item_key (ID + quality).
        /// </summary>
        private static List<SlotItemPair> FindAllMatchingSlots(PlayerInventory inventory, string itemKey)
        {
            // Applies the same matching rules as FindItemInInventory but collects every matching
            // hotbar slot in slot order, logging each slot it examines. An exception ends the scan
            // and returns what was collected so far.
            var results = new List<SlotItemPair>();
            try
            {
                string baseId = GetBaseItemId(itemKey);
                string targetQuality = GetQualityFromKey(itemKey);

                DabLogger.Info(DabLogger.LogModule.VAULT,
                    $"DEBUG FindAllMatchingSlots: Looking for itemKey='{itemKey}', baseId='{baseId}', targetQuality='{targetQuality}'");

                int slotIndex = 0;
                foreach (var slot in inventory.hotbarSlots)
                {
                    if (slot?.ItemInstance != null && slot.ItemInstance.IsValidInstance())
                    {
                        var item = slot.ItemInstance;

                        // Log every slot for debugging
                        string itemKeyFromSlot = GetItemKey(item);
                        string qualityFromSlot = GetQualityFromItem(item);
                        DabLogger.Info(DabLogger.LogModule.VAULT,
                            $"DEBUG FindAllMatchingSlots: Slot[{slotIndex}] has ID='{item.ID}', Quality='{qualityFromSlot}', Key='{itemKeyFromSlot}', Qty={item.Quantity}, Name='{item.Name}'");

                        // Check if base ID matches (case-insensitive)
                        if (!item.ID.Equals(baseId, StringComparison.OrdinalIgnoreCase))
                        {
                            DabLogger.Info(DabLogger.LogModule.VAULT,
                                $"DEBUG FindAllMatchingSlots: Slot[{slotIndex}] SKIPPED - base ID mismatch ('{item.ID}' != '{baseId}')");
                            // slotIndex only feeds the log; every path advances it once, so logged
                            // indices line up with hotbar positions.
                            slotIndex++;
                            continue;
                        }

                        // If itemKey has quality info, verify it matches exactly
                        if (!string.IsNullOrEmpty(targetQuality))
                        {
                            string itemQuality = GetQualityFromItem(item);
                            if (!string.Equals(targetQuality, itemQuality, StringComparison.OrdinalIgnoreCase))
                            {
                                DabLogger.Info(DabLogger.LogModule.VAULT,
                                    $"DEBUG FindAllMatchingSlots: Slot[{slotIndex}] SKIPPED - quality mismatch ('{itemQuality}' != '{targetQuality}')");
                                slotIndex++;
                                continue; // Quality mismatch, skip this item
                            }
                        }

                        // Found a match!
                        DabLogger.Info(DabLogger.LogModule.VAULT,
                            $"DEBUG FindAllMatchingSlots: Slot[{slotIndex}] MATCHED!");
                        // The quantity is taken from the item at scan time.
                        results.Add(new SlotItemPair
                        {
                            Slot = slot,
                            Item = item,
                            Quantity = item.Quantity
                        });
                    }
                    slotIndex++;
                }

                DabLogger.Info(DabLogger.LogModule.VAULT,
                    $"DEBUG FindAllMatchingSlots: Found {results.Count} matching slots for '{itemKey}'");
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.VAULT, $"Error finding matching slots: {ex.Message}");
            }
            return results;
        }

        /// <summary>
        /// Gets a unique key for an item including quality for proper stacking.
        /// Format: "ItemID" for standard/untiered items, "ItemID|Quality" for quality-tiered items.
        /// </summary>
        private static string GetItemKey(ItemInstance item)
        {
            // A quality item with ID X and quality Premium yields "X|Premium"; a non-quality item
            // yields just its ID. Deposits store this key, so grades of one item form separate
            // stacks.
            try
            {
                // Check if item has quality
                var qualityItem = item.TryCast<QualityItemInstance>();
                if (qualityItem != null)
                {
                    return $"{item.ID}|{qualityItem.Quality}";
                }
            }
            catch { }

            return item.ID;
        }

        /// <summary>
        /// Gets the quality of an item, or null if not a quality item.
        /// </summary>
        private static string GetQualityFromItem(ItemInstance item)
        {
            // Returns the quality's text, the same text GetItemKey appends, or null for
            // non-quality items.
            try
            {
                var qualityItem = item.TryCast<QualityItemInstance>();
                if (qualityItem != null)
                {
                    var quality = qualityItem.Quality;
                    return quality.ToString();
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Counts how many units the inventory could still take: StackLimit per empty slot plus
        /// free room in same-ID, same-quality slots. At limit 20, two empty slots and one slot
        /// holding 12 give 20 + 20 + 8 = 48; errors return 0.
        /// </summary>
        private static int CalculateInventorySpace(PlayerInventory inventory, ItemInstance item)
        {
            try
            {
                int availableSpace = 0;
                // Use native StackLimit instead of hardcoded 20
                int itemStackLimit = 20;
                try
                {
                    var itemDef = Il2CppScheduleOne.Registry.GetItem(item.ID);
                    if (itemDef != null) itemStackLimit = itemDef.StackLimit;
                }
                catch { }
                var slots = inventory.GetAllInventorySlots();

                if (slots != null)
                {
                    foreach (var slot in slots)
                    {
                        if (slot == null)
                            continue;

                        if (slot.ItemInstance == null || !slot.ItemInstance.IsValidInstance())
                        {
                            availableSpace += itemStackLimit;
                        }
                        else if (slot.ItemInstance.ID == item.ID)
                        {
                            // Check quality match too
                            bool qualityMatch = true;
                            try
                            {
                                var slotQuality = slot.ItemInstance.TryCast<QualityItemInstance>();
                                var itemQuality = item.TryCast<QualityItemInstance>();
                                if (slotQuality != null && itemQuality != null)
                                {
                                    qualityMatch = slotQuality.Quality == itemQuality.Quality;
                                }
                            }
                            catch { }

                            // Packaging is not compared here, so same-grade slots count as room
                            // whatever their packaging.
                            if (qualityMatch)
                            {
                                int currentQty = slot.Quantity;
                                int spaceInStack = itemStackLimit - currentQty;
                                if (spaceInStack > 0)
                                {
                                    availableSpace += spaceInStack;
                                }
                            }
                        }
                    }
                }

                return availableSpace;
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.VAULT, $"Error calculating inventory space: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Gets just the base item ID from a key (removes quality suffix if present).
        /// "ItemID|Quality" -> "ItemID", "ItemID" -> "ItemID"
        /// </summary>
        private static string GetBaseItemId(string itemKey)
        {
            // Only a pipe after the first character splits the key: "X|Premium" gives "X", while a
            // key starting with a pipe comes back whole.
            if (string.IsNullOrEmpty(itemKey))
                return itemKey;

            int pipeIndex = itemKey.IndexOf('|');
            if (pipeIndex > 0)
            {
                return itemKey.Substring(0, pipeIndex);
            }
            return itemKey;
        }

        /// <summary>
        /// Gets quality from an item key if present.
        /// "ItemID|Premium" -> "Premium", "ItemID" -> null
        /// </summary>
        private static string GetQualityFromKey(string itemKey)
        {
            if (string.IsNullOrEmpty(itemKey))
                return null;

            int pipeIndex = itemKey.IndexOf('|');
            // A quality exists only when the pipe is neither first nor last, so "X|" and
            // "|Premium" both return null.
            if (pipeIndex > 0 && pipeIndex < itemKey.Length - 1)
            {
                return itemKey.Substring(pipeIndex + 1);
            }
            return null;
        }

        /// <summary>
        /// Gets a display name for an item key (handles quality suffix).
        /// </summary>
        private static string GetDisplayNameFromKey(string itemKey)
        {
            // Falls back to the raw key when the registry has no entry or throws.
            string baseId = GetBaseItemId(itemKey);
            string quality = GetQualityFromKey(itemKey);

            try
            {
                var itemDef = Il2CppScheduleOne.Registry.GetItem(baseId);
                if (itemDef != null)
                {
                    string name = itemDef.Name;
                    if (!string.IsNullOrEmpty(quality))
                    {
                        return $"{quality} {name}";
                    }
                    return name;
                }
            }
            catch { }

            return itemKey;
        }

        /// <summary>
        /// Serializes the ACTUAL item (preserves quality, properties, etc.).
        /// </summary>
        private static string SerializeActualItem(ItemInstance item, int quantity)
        {
            // Serializes a copy at the given quantity so the stored JSON describes exactly the
            // stack's amount; the source item's quantity is changed only when GetCopy returns
            // null. Any failure yields an empty string, which withdrawals treat as no data.
            try
            {
                if (item == null)
                    return string.Empty;

                // Get copy for the specific quantity we're storing
                ItemInstance copy = item.GetCopy(quantity);
                if (copy == null)
                {
                    // If copy fails, set the quantity on the original
                    item.SetQuantity(quantity);
                    return item.GetItemData().GetJson(false);
                }

                return copy.GetItemData().GetJson(false);
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.VAULT, $"Error serializing item: {ex.Message}");
                return string.Empty;
            }
        }

        /// <summary>
        /// Fallback: Serializes an item by creating a default instance (used if actual item not found).
        /// </summary>
        private static string SerializeItemFromInventory(string itemId, int quantity)
        {
            // Builds JSON from a fresh registry default instance, so quality and packaging are the
            // defaults; the result is empty when the ID is unknown or anything throws.
            try
            {
                var itemDef = Il2CppScheduleOne.Registry.GetItem(itemId);
                if (itemDef == null)
                    return string.Empty;

                ItemInstance itemInstance = itemDef.GetDefaultInstance(quantity);
                if (itemInstance == null)
                    return string.Empty;

                return itemInstance.GetItemData().GetJson(false);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets item display info for UI rendering.
        /// Returns display name, icon Sprite, category string and quality.
        /// </summary>
        public static (string name, UnityEngine.Sprite icon, string category, string quality) GetItemDisplayInfo(string itemKey)
        {
            // Quality comes from the key, not the registry. Unknown IDs return the key itself as
            // name, a null icon and category "Unknown".
            try
            {
                string baseId = GetBaseItemId(itemKey);
                string quality = GetQualityFromKey(itemKey);

                var itemDef = Il2CppScheduleOne.Registry.GetItem(baseId);
                if (itemDef != null)
                {
                    string name = itemDef.Name;
                    UnityEngine.Sprite icon = itemDef.Icon;
                    string category = itemDef.Category.ToString();

                    return (name, icon, category, quality);
                }
            }
            catch
            {
                // Fallback
            }

            return (itemKey, null, "Unknown", null);
        }

        /// <summary>
        /// Gets the display name for an item key.
        /// </summary>
        public static string GetItemDisplayName(string itemKey)
        {
            var displayInfo = GetItemDisplayInfo(itemKey);
            return displayInfo.name;
        }

        /// <summary>
        /// Gets all available items from player inventory for selection dialog.
        /// Returns items with their display info and current quantities.
        /// Now includes quality information.
        /// </summary>
        public static System.Collections.Generic.List<(string itemKey, string displayName, int quantity, UnityEngine.Sprite icon, string quality, float weight)>
            GetPlayerInventoryItems()
        {
            // One entry per non-empty hotbar slot, so a key spread over two slots appears twice;
            // DepositAll and DepositAllByQuality group by key and sum the quantities. Weight is
            // the detailed per-unit weight.
            var items = new System.Collections.Generic.List<(string itemKey, string displayName, int quantity, UnityEngine.Sprite icon, string quality, float weight)>();

            try
            {
                var playerInventory = PlayerSingleton<PlayerInventory>.Instance;
                if (playerInventory == null)
                {
                    DabLogger.Info(DabLogger.LogModule.VAULT, "DEBUG GetPlayerInventoryItems: PlayerInventory is null!");
                    return items;
                }

                DabLogger.Info(DabLogger.LogModule.VAULT, $"DEBUG GetPlayerInventoryItems: Scanning {playerInventory.hotbarSlots.Count} hotbar slots...");

                int slotIndex = 0;
                foreach (var slot in playerInventory.hotbarSlots)
                {
                    if (slot?.ItemInstance != null && slot.ItemInstance.IsValidInstance())
                    {
                        var item = slot.ItemInstance;

                        // Get unique item key including quality
                        string itemKey = GetItemKey(item);
                        string quality = GetQualityFromItem(item);
                        float itemWeight = CalculateDetailedWeight(item);

                        DabLogger.Info(DabLogger.LogModule.VAULT, $"DEBUG GetPlayerInventoryItems: Slot[{slotIndex}] -> Key='{itemKey}', Name='{item.Name}', Qty={item.Quantity}, Quality='{quality}'");

                        items.Add((
                            itemKey,
                            item.Name,
                            item.Quantity,
                            item.Icon,
                            quality,
                            itemWeight
                        ));
                    }
                    else
                    {
                        DabLogger.Info(DabLogger.LogModule.VAULT, $"DEBUG GetPlayerInventoryItems: Slot[{slotIndex}] -> EMPTY");
                    }
                    slotIndex++;
                }

                DabLogger.Info(DabLogger.LogModule.VAULT, $"DEBUG GetPlayerInventoryItems: Found {items.Count} non-empty slots");
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.VAULT, $"Error getting player inventory: {ex.Message}");
            }

            return items;
        }

        /// <summary>
        /// Gets a formatted weight string for display.
        /// </summary>
        public static string GetWeightString(float weight)
        {
            // Example: 2000 becomes "2.0 tons" and 37.5 becomes "37.5 lbs".
            if (weight >= 1000)
            {
                float tons = weight / 1000f;
                return $"{tons:F1} tons";
            }
            else
            {
                return $"{weight:F1} lbs";
            }
        }

        /// <summary>
        /// Gets total estimated value in vault.
        /// </summary>
        public static float GetTotalVaultValue()
        {
            // EstimatedValue is per unit, hence the multiplication by Quantity.
            return _storedItems.Sum(item => item.EstimatedValue * item.Quantity);
        }

        /// <summary>
        /// Gets quality breakdown: Dictionary of quality -> count.
        /// </summary>
        public static Dictionary<string, int> GetQualityBreakdown()
        {
            // Keys without a quality suffix are not counted anywhere. A suffix other than these
            // five names, including one in different case since the dictionary compares exactly,
            // goes to Other.
            var breakdown = new Dictionary<string, int>
            {
                { "Heavenly", 0 },
                { "Premium", 0 },
                { "Standard", 0 },
                { "Poor", 0 },
                { "Trash", 0 },
                { "Other", 0 }
            };

            foreach (var item in _storedItems)
            {
                string quality = GetQualityFromKey(item.ItemID);
                if (!string.IsNullOrEmpty(quality) && breakdown.ContainsKey(quality))
                {
                    breakdown[quality] += item.Quantity;
                }
                else if (!string.IsNullOrEmpty(quality))
                {
                    breakdown["Other"] += item.Quantity;
                }
            }

            return breakdown;
        }

        /// <summary>
        /// Gets drug type breakdown: Dictionary of drug type -> count.
        /// </summary>
        public static Dictionary<string, int> GetDrugTypeBreakdown()
        {
            var breakdown = new Dictionary<string, int>();

            foreach (var item in _storedItems)
            {
                // Null drug types are grouped under Unknown; other names are used as stored, so
                // names differing in case get separate entries.
                string drugType = item.DrugType ?? "Unknown";
                if (!breakdown.ContainsKey(drugType))
                    breakdown[drugType] = 0;

                breakdown[drugType] += item.Quantity;
            }

            return breakdown;
        }

        /// <summary>
        /// Gets total item count across all stacks.
        /// </summary>
        public static int GetTotalItemCount()
        {
            return _storedItems.Sum(item => item.Quantity);
        }

        /// <summary>
        /// Gets summary stats: total items, stacks, value and weight.
        /// </summary>
        public static (int totalItems, int totalStacks, float totalValue, float totalWeight) GetVaultStats()
        {
            // Weight is summed from the stacks at call time, like the other totals.
            return (GetTotalItemCount(), _storedItems.Count, GetTotalVaultValue(), CurrentWeight);
        }

        #endregion

        #region Sorting and Filtering

        /// <summary>
        /// Gets the current sort option.
        /// </summary>
        public static VaultSortOption CurrentSortOption
        {
            get => _currentSortOption;
            // Setting the sort saves the whole vault immediately, while the filter and search
            // setters below change memory only.
            set
            {
                _currentSortOption = value;
                SaveVault();
            }
        }

        /// <summary>
        /// Gets the current filter option.
        /// </summary>
        public static VaultFilterOption CurrentFilterOption
        {
            get => _currentFilterOption;
            set => _currentFilterOption = value;
        }

        /// <summary>
        /// Gets or sets whether to auto-sort on deposit.
        /// </summary>
        public static bool AutoSortOnDeposit
        {
            get => _autoSortOnDeposit;
            set
            {
                _autoSortOnDeposit = value;
                SaveVault();
            }
        }

        /// <summary>
        /// Gets or sets the search query.
        /// </summary>
        public static string SearchQuery
        {
            get => _searchQuery;
            // Null becomes an empty string, which the search step treats as no search.
            set => _searchQuery = value ?? "";
        }

        /// <summary>
        /// Gets or sets whether auto stack merging is enabled.
        /// </summary>
        public static bool AutoStackMerging
        {
            get => _autoStackMerging;
            set
            {
                _autoStackMerging = value;
                SaveVault();
            }
        }

        /// <summary>
        /// Gets or sets whether low stock alerts are enabled.
        /// </summary>
        public static bool LowStockAlertsEnabled
        {
            get => _lowStockAlertsEnabled;
            set
            {
                _lowStockAlertsEnabled = value;
                SaveVault();
            }
        }

        /// <summary>
        /// Gets the auto-deposit rules.
        /// </summary>
        public static List<AutoDepositRule> AutoDepositRules => _autoDepositRules;

        /// <summary>
        /// Gets or sets the active vault ID.
        /// </summary>
        public static string ActiveVaultId
        {
            get => _activeVaultId;
            // Null becomes "default"; the new value reaches disk only with the next save.
            set => _activeVaultId = value ?? "default";
        }

        /// <summary>
        /// Gets the transaction history (read-only).
        /// </summary>
        public static IReadOnlyList<TransactionRecord> TransactionHistory => _transactionHistory.AsReadOnly();

        /// <summary>
        /// Gets all stored items (read-only).
        /// </summary>
        public static IReadOnlyList<VaultItem> StoredItems => _storedItems.AsReadOnly();

        /// <summary>
        /// Gets filtered and sorted items.
        /// </summary>
        public static List<VaultItem> GetSortedAndFilteredItems()
        {
            // Start with all items
            IEnumerable<VaultItem> items = _storedItems.AsEnumerable();

            // Apply search first
            if (!string.IsNullOrEmpty(_searchQuery))
            {
                // Search runs first and matches display name, drug type or packaging name,
                // ignoring case. A null DrugType or PackagingName makes its lifted comparison
                // false instead of throwing.
                items = items.Where(i =>
                    GetItemDisplayName(i.ItemID).IndexOf(_searchQuery, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    i.DrugType?.IndexOf(_searchQuery, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    i.PackagingName?.IndexOf(_searchQuery, StringComparison.OrdinalIgnoreCase) >= 0);
            }

            // Apply filters
            items = ApplyFilter(items, _currentFilterOption);

            // Apply sorting
            items = ApplySort(items, _currentSortOption);

            // The chain is deferred until ToList, so search, filter and sort all run here on the
            // current stacks; the result is a new list holding the shared VaultItem objects.
            return items.ToList();
        }

        /// <summary>
        /// Quality filters compare the key suffix with exact case, relying on it being the quality
        /// text GetItemKey wrote. Weed also accepts two other spellings and Meth one, ignoring
        /// case; Misc keeps items with no drug type; any other option returns the input unchanged.
        /// </summary>
        private static IEnumerable<VaultItem> ApplyFilter(IEnumerable<VaultItem> items, VaultFilterOption filter)
        {
            return filter switch
            {
                VaultFilterOption.FavoritesOnly => items.Where(i => i.IsFavorite),
                VaultFilterOption.QualityHeavenly => items.Where(i => GetQualityFromKey(i.ItemID) == "Heavenly"),
                VaultFilterOption.QualityPremium => items.Where(i => GetQualityFromKey(i.ItemID) == "Premium"),
                VaultFilterOption.QualityStandard => items.Where(i => GetQualityFromKey(i.ItemID) == "Standard"),
                VaultFilterOption.QualityPoor => items.Where(i => GetQualityFromKey(i.ItemID) == "Poor"),
                VaultFilterOption.QualityTrash => items.Where(i => GetQualityFromKey(i.ItemID) == "Trash"),
                VaultFilterOption.DrugTypeWeed => items.Where(i => i.DrugType?.Equals("Weed", StringComparison.OrdinalIgnoreCase) == true ||
                                                                   i.DrugType?.Equals("Cannabis", StringComparison.OrdinalIgnoreCase) == true ||
                                                                   i.DrugType?.Equals("Marijuana", StringComparison.OrdinalIgnoreCase) == true),
                VaultFilterOption.DrugTypeMeth => items.Where(i => i.DrugType?.Equals("Meth", StringComparison.OrdinalIgnoreCase) == true ||
                                                                   i.DrugType?.Equals("Methamphetamine", StringComparison.OrdinalIgnoreCase) == true),
                VaultFilterOption.DrugTypeCocaine => items.Where(i => i.DrugType?.Equals("Cocaine", StringComparison.OrdinalIgnoreCase) == true),
                VaultFilterOption.Misc => items.Where(i => string.IsNullOrEmpty(i.DrugType)),
                _ => items
            };
        }

        /// <summary>
        /// OrderBy is stable, so ties keep stored order. DrugType puts "ZZZ" in place of null so
        /// untyped items land after typical names, then orders by display name; Favorites puts
        /// favorites first, then by name.
        /// </summary>
        private static IEnumerable<VaultItem> ApplySort(IEnumerable<VaultItem> items, VaultSortOption sort)
        {
            return sort switch
            {
                VaultSortOption.NameAsc => items.OrderBy(i => GetItemDisplayName(i.ItemID)),
                VaultSortOption.NameDesc => items.OrderByDescending(i => GetItemDisplayName(i.ItemID)),
                VaultSortOption.QuantityAsc => items.OrderBy(i => i.Quantity),
                VaultSortOption.QuantityDesc => items.OrderByDescending(i => i.Quantity),
                VaultSortOption.QualityAsc => items.OrderBy(i => GetQualityOrder(GetQualityFromKey(i.ItemID))),
                VaultSortOption.QualityDesc => items.OrderByDescending(i => GetQualityOrder(GetQualityFromKey(i.ItemID))),
                VaultSortOption.ValueAsc => items.OrderBy(i => i.EstimatedValue * i.Quantity),
                VaultSortOption.ValueDesc => items.OrderByDescending(i => i.EstimatedValue * i.Quantity),
                VaultSortOption.DateAsc => items.OrderBy(i => i.DepositedAt),
                VaultSortOption.DateDesc => items.OrderByDescending(i => i.DepositedAt),
                VaultSortOption.DrugType => items.OrderBy(i => i.DrugType ?? "ZZZ").ThenBy(i => GetItemDisplayName(i.ItemID)),
                VaultSortOption.Favorites => items.OrderByDescending(i => i.IsFavorite).ThenBy(i => GetItemDisplayName(i.ItemID)),
                _ => items
            };
        }

        /// <summary>
        /// Missing or unrecognised quality maps to 0, so QualityAsc lists non-quality items before
        /// Trash and QualityDesc lists them last.
        /// </summary>
        private static int GetQualityOrder(string quality)
        {
            return quality?.ToLower() switch
            {
                "trash" => 1,
                "poor" => 2,
                "standard" => 3,
                "premium" => 4,
                "heavenly" => 5,
                _ => 0
            };
        }

        #endregion

        #region Advanced Methods

        /// <summary>
        /// Deposits every hotbar key whose quality matches ignoring case, one DepositItem call per
        /// key. A null argument selects items with no quality, since string.Equals treats two nulls
        /// as equal.
        /// </summary>
        public static int DepositAllByQuality(string quality)
        {
            // Bulk operation guard
            if (_isBulkOperationInProgress)
            {
                DabLogger.Minor(DabLogger.LogModule.VAULT, "DEPOSIT ALL BY QUALITY (" + quality + ") - BLOCKED! Another bulk operation is in progress.");
                return 0;
            }
            // Same guard pair as DepositAll; the timestamp is taken before the work, so the
            // cooldown starts at this call.
            if ((DateTime.Now - _lastBulkOperationTime).TotalMilliseconds < BULK_OPERATION_COOLDOWN_MS)
            {
                DabLogger.Minor(DabLogger.LogModule.VAULT, "DEPOSIT ALL BY QUALITY - COOLDOWN! Please wait.");
                return 0;
            }

            _isBulkOperationInProgress = true;
            _lastBulkOperationTime = DateTime.Now;

            try
            {
            var playerItems = GetPlayerInventoryItems();
            int totalDeposited = 0;

            // Slots are grouped by full key and their quantities summed, so each grade is
            // deposited in one call.
            var itemsByQuality = playerItems
                .Where(i => string.Equals(i.quality, quality, StringComparison.OrdinalIgnoreCase))
                .GroupBy(i => i.itemKey)
                .Select(g => new { ItemKey = g.Key, TotalQuantity = g.Sum(x => x.quantity) })
                .ToList();

            foreach (var item in itemsByQuality)
            {
                // The returned total adds each key's requested quantity for every call that
                // returns true.
                if (DepositItem(item.ItemKey, item.TotalQuantity))
                {
                    totalDeposited += item.TotalQuantity;
                }
            }

            return totalDeposited;
            }
            finally
            {
                // Cleared in finally, so an exception cannot leave bulk operations blocked; the
                // cooldown still applies afterwards.
                _isBulkOperationInProgress = false;
            }
        }

        /// <summary>
        /// Deposits every key found in the hotbar, one DepositItem call per key with the quantity
        /// summed over its slots; each call finishes its inventory removal before the next begins.
        /// </summary>
        public static int DepositAll()
        {
            // Bulk operation guard - prevent concurrent transfers
            if (_isBulkOperationInProgress)
            {
                DabLogger.Minor(DabLogger.LogModule.VAULT, "DEPOSIT ALL - BLOCKED! Another bulk operation is in progress. Please wait.");
                return 0;
            }

            // Cooldown check - prevent rapid-fire operations
            double elapsed = (DateTime.Now - _lastBulkOperationTime).TotalMilliseconds;
            // Example: called 300 ms after the previous bulk start, it logs 450 ms left and
            // returns 0.
            if (elapsed < BULK_OPERATION_COOLDOWN_MS)
            {
                DabLogger.Minor(DabLogger.LogModule.VAULT, $"DEPOSIT ALL - COOLDOWN! Please wait {BULK_OPERATION_COOLDOWN_MS - (int)elapsed}ms before next operation.");
                return 0;
            }

            _isBulkOperationInProgress = true;
            _lastBulkOperationTime = DateTime.Now;

            // The operation number only tags this run's log lines.
            _bulkOperationCounter++;
            int opId = _bulkOperationCounter;

            try
            {
                DabLogger.Info(DabLogger.LogModule.VAULT, "═══════════════════════════════════════════════════════");
                DabLogger.Info(DabLogger.LogModule.VAULT, $"DEPOSIT ALL - Starting operation #{opId}");
                DabLogger.Info(DabLogger.LogModule.VAULT, "═══════════════════════════════════════════════════════");

                var playerItems = GetPlayerInventoryItems();
                int totalDeposited = 0;

                DabLogger.Info(DabLogger.LogModule.VAULT, $"OP#{opId}: Found {playerItems.Count} item types in player inventory:");
                for (int idx = 0; idx < playerItems.Count; idx++)
                {
                    var item = playerItems[idx];
                    DabLogger.Info(DabLogger.LogModule.VAULT, $"OP#{opId}:   [{idx}] Key='{item.itemKey}', Name='{item.displayName}', Qty={item.quantity}, Quality='{item.quality}'");
                }

                // IMPORTANT: Get unique item KEYS (including quality) not just base IDs
                // Each item_key (ID|Quality) is processed separately to preserve quality separation
                var itemsToDeposit = playerItems
                    .GroupBy(i => i.itemKey)  // Use itemKey which includes quality (e.g., "weed|Premium")
                    .Select(g => new { ItemKey = g.Key, TotalQuantity = g.Sum(x => x.quantity) })
                    .ToList();

                // Grouping by full key keeps grades apart: two slots of "X|Premium" holding 6 and
                // 9 become one request for 15, while "X|Poor" is a separate request.
                DabLogger.Info(DabLogger.LogModule.VAULT, $"OP#{opId}: After aggregation: {itemsToDeposit.Count} unique item keys:");
                for (int idx = 0; idx < itemsToDeposit.Count; idx++)
                {
                    var item = itemsToDeposit[idx];
                    DabLogger.Info(DabLogger.LogModule.VAULT, $"OP#{opId}:   [{idx}] Key='{item.ItemKey}', TotalQty={item.TotalQuantity}");
                }

                // Deposit one at a time and immediately remove from inventory to prevent duplication
                foreach (var item in itemsToDeposit)
                {
                    DabLogger.Info(DabLogger.LogModule.VAULT, $"OP#{opId}: --- Attempting to deposit: Key='{item.ItemKey}', Qty={item.TotalQuantity}");
                    bool result = DepositItem(item.ItemKey, item.TotalQuantity);
                    DabLogger.Info(DabLogger.LogModule.VAULT, $"OP#{opId}: --- Result: {(result ? "SUCCESS" : "FAILED")}");
                    if (result)
                    {
                        totalDeposited += item.TotalQuantity;
                    }
                }

                DabLogger.Info(DabLogger.LogModule.VAULT, "═══════════════════════════════════════════════════════");
            DabLogger.Info(DabLogger.LogModule.VAULT, $"DEPOSIT ALL - Operation #{opId} Complete. Total deposited: {totalDeposited}");
                DabLogger.Info(DabLogger.LogModule.VAULT, "═══════════════════════════════════════════════════════");

                return totalDeposited;
            }
            finally
            {
                _isBulkOperationInProgress = false;
            }
        }

        /// <summary>
        /// Takes a snapshot of stacks whose key suffix matches the quality ignoring case and
        /// withdraws each in full through WithdrawFromStack; locked stacks and ones that do not fit
        /// stay in the vault.
        /// </summary>
        public static int WithdrawAllByQuality(string quality)
        {
            // Bulk operation guard
            if (_isBulkOperationInProgress)
            {
                DabLogger.Minor(DabLogger.LogModule.VAULT, "WITHDRAW ALL BY QUALITY (" + quality + ") - BLOCKED! Another bulk operation is in progress.");
                return 0;
            }
            if ((DateTime.Now - _lastBulkOperationTime).TotalMilliseconds < BULK_OPERATION_COOLDOWN_MS)
            {
                DabLogger.Minor(DabLogger.LogModule.VAULT, "WITHDRAW ALL BY QUALITY - COOLDOWN! Please wait.");
                return 0;
            }

            _isBulkOperationInProgress = true;
            _lastBulkOperationTime = DateTime.Now;

            try
            {
                int totalWithdrawn = 0;

                // Copy the collection before modifying it during iteration
                var itemsToWithdraw = _storedItems
                    .Where(i => string.Equals(GetQualityFromKey(i.ItemID), quality, StringComparison.OrdinalIgnoreCase))
                    .ToList(); // Copy to avoid collection modification error

                foreach (var item in itemsToWithdraw)
                {
                    if (WithdrawFromStack(item.StackId, item.Quantity))
                    {
                        totalWithdrawn += item.Quantity;
                    }
                }

                return totalWithdrawn;
            }
            finally
            {
                _isBulkOperationInProgress = false;
            }
        }

        /// <summary>
        /// Withdraws every stack in stored order through WithdrawFromStack, under the same flag and
        /// cooldown as the other bulk methods.
        /// </summary>
        public static int WithdrawAll()
        {
            // Bulk operation guard - prevent concurrent transfers
            if (_isBulkOperationInProgress)
            {
                DabLogger.Minor(DabLogger.LogModule.VAULT, "WITHDRAW ALL - BLOCKED! Another bulk operation is in progress. Please wait.");
                return 0;
            }

            // Cooldown check - prevent rapid-fire operations
            double elapsed = (DateTime.Now - _lastBulkOperationTime).TotalMilliseconds;
            if (elapsed < BULK_OPERATION_COOLDOWN_MS)
            {
                DabLogger.Minor(DabLogger.LogModule.VAULT, $"WITHDRAW ALL - COOLDOWN! Please wait {BULK_OPERATION_COOLDOWN_MS - (int)elapsed}ms before next operation.");
                return 0;
            }

            _isBulkOperationInProgress = true;
            _lastBulkOperationTime = DateTime.Now;

            _bulkOperationCounter++;
            int opId = _bulkOperationCounter;

            try
            {
                DabLogger.Info(DabLogger.LogModule.VAULT, "═══════════════════════════════════════════════════════");
                DabLogger.Info(DabLogger.LogModule.VAULT, $"WITHDRAW ALL - Starting operation #{opId}");
                DabLogger.Info(DabLogger.LogModule.VAULT, "═══════════════════════════════════════════════════════");

                int totalWithdrawn = 0;

                // Copy the collection before modifying it during iteration
                var allStacks = _storedItems.ToList(); // Copy to avoid collection modification error

                // The snapshot is listed before any withdrawal, so the log shows the vault as it
                // was when the run began.
                DabLogger.Info(DabLogger.LogModule.VAULT, $"OP#{opId}: Found {allStacks.Count} stacks in vault:");
                for (int idx = 0; idx < allStacks.Count; idx++)
                {
                    var stack = allStacks[idx];
                    DabLogger.Info(DabLogger.LogModule.VAULT, $"OP#{opId}:   [{idx}] StackId='{stack.StackId}', ItemID='{stack.ItemID}', Qty={stack.Quantity}, Weight={stack.Weight:F2}");
                }

                int stackIndex = 0;
                foreach (var stack in allStacks)
                {
                    DabLogger.Info(DabLogger.LogModule.VAULT, $"OP#{opId}: --- [{stackIndex}] Attempting withdraw: StackId='{stack.StackId}', Qty={stack.Quantity}");
                    // Read before the call because WithdrawFromStack lowers Quantity on this same
                    // object.
                    int withdrawQty = stack.Quantity;
                    bool result = WithdrawFromStack(stack.StackId, withdrawQty);
                    DabLogger.Info(DabLogger.LogModule.VAULT, $"OP#{opId}: --- [{stackIndex}] Result: {(result ? "SUCCESS" : "FAILED")}");
                    if (result)
                    {
                        totalWithdrawn += withdrawQty;
                    }
                    stackIndex++;
                }

                DabLogger.Info(DabLogger.LogModule.VAULT, "═══════════════════════════════════════════════════════");
                DabLogger.Info(DabLogger.LogModule.VAULT, $"WITHDRAW ALL - Operation #{opId} Complete. Total withdrawn: {totalWithdrawn}");
                DabLogger.Info(DabLogger.LogModule.VAULT, $"Remaining vault items: {_storedItems.Count}");
                DabLogger.Info(DabLogger.LogModule.VAULT, "═══════════════════════════════════════════════════════");

                return totalWithdrawn;
            }
            finally
            {
                _isBulkOperationInProgress = false;
            }
        }

        /// <summary>
        /// Combines stacks sharing both ItemID and PackagingID. In each group the fullest stack
        /// takes units from the others up to MaxStackSize, and emptied donors are removed. Returns
        /// the number of transfers, not units moved, and saves only when at least one happened.
        /// </summary>
        public static int MergeStacks()
        {
            int totalMerged = 0;

            // ToList materialises the groups before the loop, so removing donors from _storedItems
            // inside it does not disturb the enumeration.
            var groupedByItemId = _storedItems
                .GroupBy(i => new { i.ItemID, i.PackagingID })
                .ToList();

            foreach (var group in groupedByItemId)
            {
                // Sorting by quantity descending makes the fullest stack the first receiver.
                var stacks = group.OrderByDescending(s => s.Quantity).ToList();

                if (stacks.Count > 1)
                {
                    var mainStack = stacks[0];

                    for (int i = 1; i < stacks.Count; i++)
                    {
                        var otherStack = stacks[i];
                        int availableSpace = MaxStackSize - mainStack.Quantity;

                        if (availableSpace > 0)
                        {
                            // At MaxStackSize 10, a receiver of 8 and a donor of 5 move 2 units,
                            // leaving the donor with 3.
                            int toMerge = Math.Min(availableSpace, otherStack.Quantity);
                            mainStack.Quantity += toMerge;

                            // Calculate weight per unit from source stack BEFORE any modification
                            float perUnitWeight = 0f;
                            // Per-unit weight comes from the donor, so the weight moved matches
                            // the units moved: a donor of 5 units weighing 2.5 passes 0.5 per
                            // unit.
                            if (otherStack.Quantity > 0)
                            {
                                perUnitWeight = otherStack.Weight / otherStack.Quantity;
                                mainStack.Weight += perUnitWeight * toMerge;
                                otherStack.Weight -= perUnitWeight * toMerge;
                            }

                            otherStack.Quantity -= toMerge;

                            totalMerged++;

                            if (otherStack.Quantity <= 0)
                            {
                                _storedItems.Remove(otherStack);
                            }
                        }

                        // Once the receiver reaches MaxStackSize, the next stack in size order
                        // becomes the receiver.
                        if (mainStack.Quantity >= MaxStackSize && i + 1 < stacks.Count)
                        {
                            mainStack = stacks[i + 1];
                        }
                    }
                }
            }

            if (totalMerged > 0)
            {
                SaveVault();
                OnVaultChanged?.Invoke();
            }

            return totalMerged;
        }

        /// <summary>
        /// Splits splitAmount units into a new stack with its own StackId. The amount must be at
        /// least 1 and leave at least one unit behind, and a free slot is required.
        /// </summary>
        public static bool SplitStack(string stackId, int splitAmount)
        {
            var stack = _storedItems.FirstOrDefault(i => i.StackId == stackId);
            if (stack == null || splitAmount <= 0 || splitAmount >= stack.Quantity)
                return false;

            if (IsFull)
            {
                DabLogger.Minor(DabLogger.LogModule.VAULT, "Cannot split stack: no available slots");
                return false;
            }

            // Example: 10 units weighing 5.3 split by 4 give a new stack weighing 2.12 and leave 6
            // units at 3.18.
            float weightPerItem = stack.Weight / stack.Quantity;
            // The copy keeps serialized data, packaging, drug type, value and favorite flag and
            // gets its own Properties list; IsLocked, LowStockThreshold and IconBase64 start at
            // their defaults.
            var newStack = new VaultItem
            {
                ItemID = stack.ItemID,
                Quantity = splitAmount,
                SerializedData = stack.SerializedData,
                DepositedAt = DateTime.Now,
                Weight = weightPerItem * splitAmount,
                PackagingID = stack.PackagingID,
                PackagingName = stack.PackagingName,
                DrugType = stack.DrugType,
                Properties = new List<string>(stack.Properties ?? new List<string>()),
                EstimatedValue = stack.EstimatedValue,
                IsFavorite = stack.IsFavorite
            };

            stack.Quantity -= splitAmount;
            stack.Weight -= weightPerItem * splitAmount;

            // The new stack goes to the end of the list, after its source.
            _storedItems.Add(newStack);
            SaveVault();
            OnVaultChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// Toggles the favorite status of a vault item.
        /// </summary>
        public static bool ToggleFavorite(string stackId)
        {
            // Returns the new state, and false for a missing stack, so false alone does not show
            // whether a toggle happened.
            var stack = _storedItems.FirstOrDefault(i => i.StackId == stackId);
            if (stack == null)
                return false;

            stack.IsFavorite = !stack.IsFavorite;
            SaveVault();
            OnVaultChanged?.Invoke();
            return stack.IsFavorite;
        }

        /// <summary>
        /// Saves but raises no OnVaultChanged, unlike ToggleFavorite, so listeners are not told of
        /// this change.
        /// </summary>
        public static void SetFavorite(string stackId, bool isFavorite)
        {
            var stack = _storedItems.FirstOrDefault(i => i.StackId == stackId);
            if (stack == null) return;

            stack.IsFavorite = isFavorite;
            SaveVault();
        }

        /// <summary>
        /// Toggles the lock status of a vault item (prevents withdrawal when locked).
        /// </summary>
        public static bool ToggleLock(string stackId)
        {
            // Returns the new lock state, or false when no stack has this ID.
            var stack = _storedItems.FirstOrDefault(i => i.StackId == stackId);
            if (stack == null)
                return false;

            stack.IsLocked = !stack.IsLocked;
            SaveVault();
            OnVaultChanged?.Invoke();
            DabLogger.Info(DabLogger.LogModule.VAULT, $"Item '{GetItemDisplayName(stack.ItemID)}' is now {(stack.IsLocked ? "LOCKED" : "UNLOCKED")}");
            return stack.IsLocked;
        }

        /// <summary>
        /// Like SetFavorite, it saves without raising OnVaultChanged.
        /// </summary>
        public static void SetLocked(string stackId, bool isLocked)
        {
            var stack = _storedItems.FirstOrDefault(i => i.StackId == stackId);
            if (stack == null) return;

            stack.IsLocked = isLocked;
            SaveVault();
        }

        /// <summary>
        /// Checks if an item is locked.
        /// </summary>
        public static bool IsStackLocked(string stackId)
        {
            // Unknown stack IDs report unlocked.
            return _storedItems.FirstOrDefault(i => i.StackId == stackId)?.IsLocked ?? false;
        }

        /// <summary>
        /// Sets the low stock alert threshold for an item.
        /// </summary>
        public static void SetLowStockThreshold(string stackId, int threshold)
        {
            var stack = _storedItems.FirstOrDefault(i => i.StackId == stackId);
            if (stack == null)
                return;

            // Negatives clamp to 0, which turns the alert off; the log still shows the value as
            // passed.
            stack.LowStockThreshold = Math.Max(0, threshold);
            SaveVault();
            DabLogger.Info(DabLogger.LogModule.VAULT, $"Low stock alert for '{GetItemDisplayName(stack.ItemID)}' set to {threshold}");
        }

        /// <summary>
        /// Checks if an item is below its low stock threshold.
        /// </summary>
        public static void CheckLowStockAlert(VaultItem item)
        {
            // Alerts only when 0 < Quantity <= threshold: with threshold 5, quantities 5 and 1
            // alert while 6 and 0 do not. Besides the log a bank message is sent, and any failure
            // there is swallowed so it cannot reach the caller.
            if (!_lowStockAlertsEnabled)
                return;
            if (item == null || item.LowStockThreshold <= 0)
                return;

            // An empty stack never alerts; removal of empty stacks happens elsewhere.
            if (item.Quantity <= item.LowStockThreshold && item.Quantity > 0)
            {
                string displayName = GetItemDisplayName(item.ItemID);
                string quality = GetQualityFromKey(item.ItemID);
                DabLogger.Minor(DabLogger.LogModule.VAULT, $"LOW STOCK ALERT: {displayName} ({quality}) has only {item.Quantity} remaining (threshold: {item.LowStockThreshold})");
                // Also notify via bank message
                try
                {
                    BankContact.SendMessage(
                        $"<b>⚠️ LOW STOCK ALERT</b>\n{displayName} ({quality})\nRemaining: <color=#E8A849>{item.Quantity}</color>\nThreshold: {item.LowStockThreshold}",
                        true,
                        BankMessageType.Info);
                }
                catch { }
            }
        }

        /// <summary>
        /// Newest first: each record goes to index 0 and the oldest fall off past 100, so
        /// GetRecentTransactions(20) returns the 20 latest.
        /// </summary>
        private static void RecordTransaction(string type, VaultItem item)
        {
            var record = new TransactionRecord
            {
                Type = type,
                ItemID = item.ItemID,
                ItemName = GetItemDisplayName(item.ItemID),
                Quality = GetQualityFromKey(item.ItemID),
                Quantity = item.Quantity,
                Value = item.EstimatedValue * item.Quantity
            };

            _transactionHistory.Insert(0, record);

            // Limit history size
            while (_transactionHistory.Count > MAX_TRANSACTION_HISTORY)
            {
                _transactionHistory.RemoveAt(_transactionHistory.Count - 1);
            }
        }

        /// <summary>
        /// Gets recent transactions.
        /// </summary>
        public static List<TransactionRecord> GetRecentTransactions(int count = 20)
        {
            // Take copes with a count above the list size by returning everything there is.
            return _transactionHistory.Take(count).ToList();
        }

        /// <summary>
        /// Clears transaction history.
        /// </summary>
        public static void ClearTransactionHistory()
        {
            // Clears history and saves; stacks, tiers and counters are untouched.
            _transactionHistory.Clear();
            SaveVault();
        }

        #region Auto-Deposit Rules

        /// <summary>
        /// Adds an auto-deposit rule.
        /// </summary>
        public static void AddAutoDepositRule(string drugType, string quality, bool onlyFavorites = false)
        {
            var rule = new AutoDepositRule
            {
                DrugType = drugType,
                Quality = quality,
                OnlyFavorites = onlyFavorites,
                Enabled = true
            };

            // Rules are saved with the vault, and ShouldAutoDeposit checks them in insertion
            // order.
            _autoDepositRules.Add(rule);
            SaveVault();
            DabLogger.Info(DabLogger.LogModule.VAULT, $"Added auto-deposit rule: DrugType={drugType ?? "Any"}, Quality={quality ?? "Any"}");
        }

        /// <summary>
        /// Removes an auto-deposit rule.
        /// </summary>
        public static void RemoveAutoDepositRule(string ruleId)
        {
            // Unknown rule IDs are ignored without saving.
            var rule = _autoDepositRules.FirstOrDefault(r => r.RuleId == ruleId);
            if (rule != null)
            {
                _autoDepositRules.Remove(rule);
                SaveVault();
                DabLogger.Info(DabLogger.LogModule.VAULT, $"Removed auto-deposit rule: {ruleId}");
            }
        }

        /// <summary>
        /// Toggles an auto-deposit rule on/off.
        /// </summary>
        public static void ToggleAutoDepositRule(string ruleId)
        {
            var rule = _autoDepositRules.FirstOrDefault(r => r.RuleId == ruleId);
            if (rule != null)
            {
                rule.Enabled = !rule.Enabled;
                SaveVault();
                DabLogger.Info(DabLogger.LogModule.VAULT, $"Auto-deposit rule {ruleId} is now {(rule.Enabled ? "ENABLED" : "DISABLED")}");
            }
        }

        /// <summary>
        /// Checks if an item should be auto-deposited based on rules.
        /// </summary>
        public static bool ShouldAutoDeposit(string drugType, string quality, bool isFavorite)
        {
            // Returns true on the first enabled rule whose drug type, quality and favorite
            // conditions all pass. A rule with null DrugType and Quality "Premium" matches any
            // drug at Premium, while a null quality argument fails every rule with a quality set.
            foreach (var rule in _autoDepositRules.Where(r => r.Enabled))
            {
                // Check drug type
                bool drugMatches = rule.DrugType == null || rule.DrugType.Equals(drugType, StringComparison.OrdinalIgnoreCase);
                if (!drugMatches)
                    continue;

                // Check quality
                bool qualityMatches = rule.Quality == null || rule.Quality.Equals(quality, StringComparison.OrdinalIgnoreCase);
                if (!qualityMatches)
                    continue;

                // Check favorites only
                if (rule.OnlyFavorites && !isFavorite)
                    continue;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets all auto-deposit rules.
        /// </summary>
        public static List<AutoDepositRule> GetAutoDepositRules()
        {
            // Returns a copy of the list, while the AutoDepositRules property exposes the live
            // one.
            return _autoDepositRules.ToList();
        }

        #endregion

        #region Enhanced Item Display

        /// <summary>
        /// Enhances a vault item with data from the actual item instance.
        /// </summary>
        private static void EnhanceVaultItemData(VaultItem vaultItem, ItemInstance itemInstance)
        {
            // Icon caching is guarded on its own; any later exception is logged and leaves the
            // remaining fields unset.
            try
            {
                // Cache the item icon as base64
                try
                {
                    if (itemInstance.Icon != null)
                    {
                        vaultItem.IconBase64 = OnlineVaultManager.SpriteToBase64(itemInstance.Icon, 64);
                    }
                }
                catch { }

                var productItem = itemInstance.TryCast<ProductItemInstance>();
                if (productItem != null)
                {
                    // Items without packaging keep null packaging fields, which the deposit
                    // matching treats as a group of their own.
                    if (productItem.AppliedPackaging != null)
                    {
                        vaultItem.PackagingID = productItem.AppliedPackaging.ID;
                        vaultItem.PackagingName = productItem.AppliedPackaging.Name;
                    }

                    var drugDef = productItem.Definition?.TryCast<ProductDefinition>();
                    if (drugDef != null)
                    {
                        if (drugDef.DrugTypes != null && drugDef.DrugTypes.Count > 0)
                        {
                            // Only the first drug type is kept, matching the weight rule in
                            // GetDrugBaseWeight.
                            vaultItem.DrugType = drugDef.DrugTypes[0].DrugType.ToString();
                        }

                        // Store applied effect names
                        if (drugDef.Properties != null)
                        {
                            // Properties is replaced with the definition's effect names, skipping
                            // null entries.
                            vaultItem.Properties = new List<string>();
                            foreach (var effect in drugDef.Properties)
                            {
                                if (effect != null)
                                {
                                    vaultItem.Properties.Add(effect.Name);
                                }
                            }
                        }
                    }

                    float monetaryValue = productItem.GetMonetaryValue();
                    int qty = productItem.Quantity > 0 ? productItem.Quantity : 1;
                    // Example: an item worth 120 in a slot of 6 stores 20 per unit; a zero
                    // quantity divides by 1 instead.
                    vaultItem.EstimatedValue = monetaryValue / qty;
                }
                else
                {
                    float monetaryValue = itemInstance.GetMonetaryValue();
                    int qty = itemInstance.Quantity > 0 ? itemInstance.Quantity : 1;
                    vaultItem.EstimatedValue = monetaryValue / qty;
                }
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.VAULT, $"Error enhancing item data: {ex.Message}");
            }
        }

        /// <summary>
        /// Combines registry name, category and key quality with the stack's stored packaging, drug
        /// type, effects and per-unit value; null stored fields become empty text or an empty list.
        /// </summary>
        public static (string name, UnityEngine.Sprite icon, string category, string quality, string packaging, string drugType, List<string> properties, float value) GetFullItemDisplayInfo(VaultItem item)
        {
            var displayInfo = GetItemDisplayInfo(item.ItemID);
            UnityEngine.Sprite icon = displayInfo.icon;

            // The cached icon replaces the registry icon only when it decodes to a sprite.
            if (!string.IsNullOrEmpty(item.IconBase64))
            {
                var loadedSprite = Base64ToSprite(item.IconBase64);
                if (loadedSprite != null)
                {
                    icon = loadedSprite;
                }
            }

            return (
                displayInfo.name,
                icon,
                displayInfo.category,
                displayInfo.quality,
                item.PackagingName ?? "",
                item.DrugType ?? "",
                item.Properties ?? new List<string>(),
                item.EstimatedValue
            );
        }

        /// <summary>
        /// Decodes base64 PNG data into a new texture and sprite on every call. The 2x2 size is
        /// only a starting point, since LoadImage resizes the texture to the image; bad base64 or
        /// image data returns null.
        /// </summary>
        public static UnityEngine.Sprite Base64ToSprite(string base64)
        {
            try
            {
                if (string.IsNullOrEmpty(base64))
                    return null;

                byte[] bytes = Convert.FromBase64String(base64);
                var texture = new UnityEngine.Texture2D(2, 2, UnityEngine.TextureFormat.RGBA32, false);
                if (!UnityEngine.ImageConversion.LoadImage(texture, bytes))
                    return null;

                // The sprite covers the whole texture with a centred pivot.
                var sprite = UnityEngine.Sprite.Create(
                    texture,
                    new UnityEngine.Rect(0, 0, texture.width, texture.height),
                    new UnityEngine.Vector2(0.5f, 0.5f));

                return sprite;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Names are compared lowercased; null or unrecognised drug types get the fallback colour.
        /// </summary>
        public static UnityEngine.Color GetDrugTypeColor(string drugType)
        {
            return drugType?.ToLower() switch
            {
                "weed" or "cannabis" => new UnityEngine.Color(0.2f, 0.8f, 0.2f),
                "meth" or "methamphetamine" => new UnityEngine.Color(0.4f, 0.7f, 1f),
                "cocaine" => new UnityEngine.Color(1f, 1f, 1f),
                _ => new UnityEngine.Color(0.7f, 0.7f, 0.7f)
            };
        }

        /// <summary>
        /// Removes a VaultItem from the stored items list directly (no game inventory involvement).
        /// </summary>
        public static bool RemoveStack(string stackId)
        {
            // Drops a stack from memory only: no save, no event, no inventory change and no
            // history record.
            if (string.IsNullOrEmpty(stackId)) return false;

            var item = _storedItems.FirstOrDefault(i => i.StackId == stackId);
            if (item == null)
            {
                DabLogger.Minor(DabLogger.LogModule.VAULT, $"RemoveStack: stack '{stackId}' not found");
                return false;
            }

            _storedItems.Remove(item);
            DabLogger.Info(DabLogger.LogModule.VAULT, $"RemoveStack: removed '{item.ItemID}' x{item.Quantity} (stack {stackId})");
            return true;
        }

        /// <summary>
        /// Restores a VaultItem to storage, or updates the existing stack with the same ID.
        /// </summary>
        public static void RestoreStack(VaultItem item)
        {
            // Re-adds a stack object as it is, keeping its StackId. If a stack with that ID
            // exists, only Quantity and SerializedData are overwritten and Weight stays; like
            // RemoveStack, it neither saves nor raises events.
            if (item == null) return;
            var existing = _storedItems.FirstOrDefault(i => i.StackId == item.StackId);
            if (existing != null)
            {
                DabLogger.Minor(DabLogger.LogModule.VAULT, $"RestoreStack: stack '{item.StackId}' already exists, updating quantity");
                existing.Quantity = item.Quantity;
                existing.SerializedData = item.SerializedData;
                return;
            }
            _storedItems.Add(item);
            DabLogger.Info(DabLogger.LogModule.VAULT, $"RestoreStack: restored '{item.ItemID}' x{item.Quantity} (stack {item.StackId})");
        }

        #endregion
        #endregion
    }
}

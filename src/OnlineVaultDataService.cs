/*
 * Plain property-bag types with no logic: upgrade tier descriptions, the current slot and stack
 * tier levels, and a cache snapshot holding item entries, a sync timestamp string, the active
 * vault id and name, and per-vault summaries.
 */
using System.Collections.Generic;

namespace DradeNor
{
    public class OnlineVaultUpgradeTier
    {
        public int Level { get; set; }
        public string Name { get; set; }
        public float Value { get; set; }
        public float Cost { get; set; }
        public string Description { get; set; }
    }

    public class OnlineVaultUpgradeState
    {
        public int SlotTier { get; set; }
        public int StackTier { get; set; }
    }

    public class OnlineVaultCacheData
    {
        public OnlineVaultUpgradeState Upgrades { get; set; }
        public List<OnlineVaultItem> Items { get; set; }
        public string LastSyncUtc { get; set; }
        public int ActiveVaultId { get; set; }
        public string ActiveVaultName { get; set; }
        public List<OnlineVaultCachedSummary> AllVaults { get; set; }
    }

    public class OnlineVaultCachedSummary
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Icon { get; set; }
        public string Color { get; set; }
        public bool IsDefault { get; set; }
        public int ItemCount { get; set; }
    }
}

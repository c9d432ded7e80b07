/*
 * Plain data classes that carry dealer information between the game and the mod's own logic.
 * DealerSummary gives per-dealer totals, and DealerSlotInfo describes one inventory slot, with
 * flags for overflow, locked and empty slots. TransferResult reports how a transfer went. The
 * upgrade classes describe purchasable tiers and the per-dealer tier levels, collected in a
 * serializable save container.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Management;
using Il2CppScheduleOne.UI.Tooltips;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using ColorUtility = UnityEngine.ColorUtility;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace DradeNor
{
    public class DealerSummary
    {
        public string Name { get; set; }
        /// <summary>
        /// Keeps the live game Dealer object next to its display Name, so a summary can be acted on
        /// directly.
        /// </summary>
        public Dealer DealerRef { get; set; }
        public int MainSlots { get; set; }
        public int OverflowSlots { get; set; }
        public int UsedSlots { get; set; }
        public int TotalItems { get; set; }
        public float Cash { get; set; }
    }

    public class DealerSlotInfo
    {
        public int SlotIndex { get; set; }
        public string ItemID { get; set; }
        public string ItemName { get; set; }
        public string Quality { get; set; }
        public int Quantity { get; set; }
        public int StackLimit { get; set; }
        public string PackagingName { get; set; }
        public Sprite Icon { get; set; }
        public bool IsOverflow { get; set; }
        public bool IsLocked { get; set; }
        public bool IsEmpty { get; set; }
    }

    public class TransferResult
    {
        public bool Success { get; set; }
        public int QuantityTransferred { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>
        /// A successful result carries the moved quantity and leaves ErrorMessage null.
        /// </summary>
        public static TransferResult Ok(int qty) => new TransferResult { Success = true, QuantityTransferred = qty };
        /// <summary>
        /// A failed result always reports zero transferred, so adding up QuantityTransferred across
        /// results never counts failures.
        /// </summary>
        public static TransferResult Fail(string msg) => new TransferResult { Success = false, QuantityTransferred = 0, ErrorMessage = msg };
    }

    #region Upgrade Data

    public class DealerUpgradeTier
    {
        public int Level { get; set; }
        public string Name { get; set; }
        public float Value { get; set; }
        public float Cost { get; set; }
        public string Description { get; set; }
    }

    [Serializable]
    public class DealerUpgradeState
    {
        public string DealerName { get; set; }
        /// <summary>
        /// Tier levels are stored as plain ints keyed by DealerName, and nothing here checks them
        /// against the defined tiers.
        /// </summary>
        public int SlotTier { get; set; }
        public int StackTier { get; set; }
    }

    [Serializable]
    public class DealerUpgradesSaveData
    {
        /// <summary>
        /// The list starts empty rather than null, so a new save object can be added to at once.
        /// </summary>
        public List<DealerUpgradeState> Dealers { get; set; } = new List<DealerUpgradeState>();
    }

    #endregion
}

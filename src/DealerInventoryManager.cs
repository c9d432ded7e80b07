/*
 * Backs a dealer menu: it lists recruited dealers with their slot and item counts, builds sortable
 * views of one dealer's slots, moves items between the player and a dealer, and sells per-dealer
 * upgrades that add inventory slots or raise stack limits. Upgrade tiers live in a dictionary
 * keyed by dealer name. SetUser fills it from a per-user JSON file, every purchase writes it back,
 * and ResetUpgrades empties it. A slot tier takes effect by creating extra ItemSlot objects, once
 * per dealer per session, either at purchase or through ApplyAllSavedUpgrades after loading. A
 * stack tier changes nothing on the dealer itself and only widens the limit TransferToDealer uses,
 * while the sort choice is one static value read whenever an inventory view is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;
using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Product;

namespace DradeNor
{
    /// <summary>
    /// Manages Dealer inventory access for the DealerMenu.
    /// </summary>
    public static class DealerInventoryManager
    {
        // Sort state
        public enum DealerSortOption
        {
            Default,
            NameAsc,
            NameDesc,
            QuantityAsc,
            QuantityDesc,
            QualityAsc,
            QualityDesc
        }

        /// <summary>
        /// Process-wide sort choice shared by every dealer view. ApplySort reads it on each
        /// GetDealerInventory call, so a change takes effect on the next refresh without touching
        /// any stored data.
        /// </summary>
        private static DealerSortOption _currentSort = DealerSortOption.Default;
        
        public static DealerSortOption CurrentSort
        {
            get => _currentSort;
            set => _currentSort = value;
        }

        // ===== UPGRADE TIERS =====
        public static readonly List<DealerUpgradeTier> DealerSlotTiers = new()
        {
            new DealerUpgradeTier { Level = 0, Name = "Standard",  Value = 5f,  Cost = 0,     Description = "5 inventory slots" },
            new DealerUpgradeTier { Level = 1, Name = "Expanded",  Value = 8f,  Cost = 2000f, Description = "8 inventory slots" },
            new DealerUpgradeTier { Level = 2, Name = "Enhanced",  Value = 12f, Cost = 5000f, Description = "12 inventory slots" },
            new DealerUpgradeTier { Level = 3, Name = "Superior",  Value = 16f, Cost = 12000f, Description = "16 inventory slots" },
            new DealerUpgradeTier { Level = 4, Name = "Elite",     Value = 20f, Cost = 25000f, Description = "20 inventory slots" },
            new DealerUpgradeTier { Level = 5, Name = "Maximum",   Value = 25f, Cost = 50000f, Description = "25 inventory slots" },
        };

        /// <summary>
        /// Value is a multiplier that GetEffectiveStackLimit applies to an item's own stack limit.
        /// The last tier's 99 is never used as a multiplier; it triggers the fixed 9999 cap
        /// instead.
        /// </summary>
        public static readonly List<DealerUpgradeTier> DealerStackTiers = new()
        {
            new DealerUpgradeTier { Level = 0, Name = "Standard",  Value = 1f,  Cost = 0,     Description = "1x stack size (default)" },
            new DealerUpgradeTier { Level = 1, Name = "Expanded",  Value = 2f,  Cost = 1500f, Description = "2x stack size" },
            new DealerUpgradeTier { Level = 2, Name = "Enhanced",  Value = 3f,  Cost = 4000f, Description = "3x stack size" },
            new DealerUpgradeTier { Level = 3, Name = "Superior",  Value = 5f,  Cost = 10000f, Description = "5x stack size" },
            new DealerUpgradeTier { Level = 4, Name = "Elite",     Value = 8f,  Cost = 20000f, Description = "8x stack size" },
            new DealerUpgradeTier { Level = 5, Name = "Unlimited", Value = 99f, Cost = 40000f, Description = "Unlimited stacking" },
        };

        // Persistence
        private static Dictionary<string, DealerUpgradeState> _dealerUpgrades = new();
        /// <summary>
        /// Account whose file is read and written. While it is null or empty, SaveDealerUpgrades
        /// does nothing and LoadDealerUpgrades leaves the dictionary empty and the loaded flag
        /// false.
        /// </summary>
        private static string _upgradeUser = null;
        /// <summary>
        /// Gate for ApplyAllSavedUpgrades, so slots are not applied from an empty dictionary before
        /// a user's file is read. LoadDealerUpgrades sets it true once past the user check, even
        /// when the file is missing or fails to parse.
        /// </summary>
        private static bool _upgradesLoaded = false;
        // Tracks which dealers already had slots applied THIS SESSION
        private static HashSet<string> _slotsAppliedThisSession = new();

        /// <summary>
        /// Generate unique dealer key from the GameObject name
        /// </summary>
        public static string GetDealerKey(Dealer dealer)
        {
            // The GameObject name is the only identity used for persistence. Two dealers with the
            // same object name therefore share one upgrade state. Any dealer whose name can't be
            // read (null dealer, null object, or an exception during the access) falls into the
            // shared key Unknown.
            try
            {
                return dealer?.gameObject?.name ?? "Unknown";
            }
            catch
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// Get dealer upgrade state from dictionary
        /// </summary>
        public static DealerUpgradeState GetDealerUpgradeState(Dealer dealer)
        {
            // Reading has a side effect: an unseen dealer gets a tier 0 entry inserted. Because
            // SaveDealerUpgrades writes every dictionary value, any getter here that reaches a new
            // dealer adds that dealer to the next saved file.
            string key = GetDealerKey(dealer);
            if (!_dealerUpgrades.TryGetValue(key, out var state))
            {
                state = new DealerUpgradeState { DealerName = key, SlotTier = 0, StackTier = 0 };
                _dealerUpgrades[key] = state;
            }
            return state;
        }

        /// <summary>
        /// Get current slot tier for dealer
        /// </summary>
        public static DealerUpgradeTier GetCurrentSlotTier(Dealer dealer)
        {
            var state = GetDealerUpgradeState(dealer);
            // Clamping makes an out-of-range SlotTier read as the nearest end of the table. For
            // example, a stored 9 reads as tier 5 (25 slots) and -1 reads as Standard.
            return DealerSlotTiers[Math.Clamp(state.SlotTier, 0, DealerSlotTiers.Count - 1)];
        }

        /// <summary>
        /// Get next slot tier available (or null if maxed)
        /// </summary>
        public static DealerUpgradeTier GetNextSlotTier(Dealer dealer)
        {
            var state = GetDealerUpgradeState(dealer);
            // Count - 1 is the top index (5 with six tiers), so a dealer at tier 5 gets null.
            // Otherwise the entry one above the stored tier is returned; for example, tier 2
            // yields Superior at 16 slots.
            if (state.SlotTier >= DealerSlotTiers.Count - 1)
                return null;
            return DealerSlotTiers[state.SlotTier + 1];
        }

        /// <summary>
        /// Check if dealer can be upgraded to next slot tier
        /// </summary>
        public static bool CanUpgradeSlots(Dealer dealer)
        {
            var state = GetDealerUpgradeState(dealer);
            // Same bound as GetNextSlotTier. UpgradeDealerSlots checks this before incrementing,
            // so an upgrade never moves a maxed dealer past the table.
            return state.SlotTier < DealerSlotTiers.Count - 1;
        }

        /// <summary>
        /// Get current stack tier for dealer
        /// </summary>
        public static DealerUpgradeTier GetCurrentStackTier(Dealer dealer)
        {
            var state = GetDealerUpgradeState(dealer);
            // Clamped the same way as the slot tier, so an out-of-range StackTier reads as
            // Standard or Unlimited.
            return DealerStackTiers[Math.Clamp(state.StackTier, 0, DealerStackTiers.Count - 1)];
        }

        /// <summary>
        /// Get next stack tier available (or null if maxed)
        /// </summary>
        public static DealerUpgradeTier GetNextStackTier(Dealer dealer)
        {
            var state = GetDealerUpgradeState(dealer);
            // Returns null at Unlimited; otherwise the tier above, e.g. tier 1 (2x) yields
            // Enhanced (3x).
            if (state.StackTier >= DealerStackTiers.Count - 1)
                return null;
            return DealerStackTiers[state.StackTier + 1];
        }

        /// <summary>
        /// Check if dealer can be upgraded to next stack tier
        /// </summary>
        public static bool CanUpgradeStack(Dealer dealer)
        {
            var state = GetDealerUpgradeState(dealer);
            // Guard that UpgradeDealerStack checks before it increments StackTier.
            return state.StackTier < DealerStackTiers.Count - 1;
        }

        /// <summary>
        /// Get max slots for dealer from the current slot tier
        /// </summary>
        public static int GetMaxSlots(Dealer dealer)
        {
            var tier = GetCurrentSlotTier(dealer);
            // The tier's float Value is truncated to int; table values are whole numbers, so
            // Enhanced gives exactly 12.
            return (int)tier.Value;
        }

        /// <summary>
        /// Get stack multiplier for dealer
        /// </summary>
        public static int GetStackMultiplier(Dealer dealer)
        {
            var tier = GetCurrentStackTier(dealer);
            // Truncates the tier's Value, so Unlimited reports 99 here; GetEffectiveStackLimit
            // gives that number its special meaning.
            return (int)tier.Value;
        }

        /// <summary>
        /// Get effective stack limit for an item
        /// </summary>
        public static int GetEffectiveStackLimit(Dealer dealer, int baseStackLimit)
        {
            // Example: a base limit of 20 at Superior (5x) gives 100. At Unlimited the 99 is not
            // multiplied in, and the limit is a flat 9999 whatever the base. At tier 0 the base is
            // returned unchanged.
            int multiplier = GetStackMultiplier(dealer);
            
            // Tier 5 = Unlimited (99x)
            if (multiplier >= 99)
                return 9999;
            
            return baseStackLimit * multiplier;
        }

        /// <summary>
        /// Upgrade dealer slots to next tier.
        /// </summary>
        public static bool UpgradeDealerSlots(Dealer dealer)
        {
            // Order matters. The tier is raised before ApplySlotUpgrade because that method reads
            // its target from GetMaxSlots. The save follows, so the file holds the new tier even
            // if slot creation stopped early.
            if (!CanUpgradeSlots(dealer))
                return false;
            
            var state = GetDealerUpgradeState(dealer);
            int oldTier = state.SlotTier;
            state.SlotTier++;
            
            // Apply the slot upgrade
            ApplySlotUpgrade(dealer);
            
            SaveDealerUpgrades();
            
            DabLogger.Success(DabLogger.LogModule.DEALER,
                $"Dealer slot upgrade: {GetDealerKey(dealer)} Tier {oldTier}->{state.SlotTier}, Slots={GetMaxSlots(dealer)}");
            return true;
        }

        /// <summary>
        /// Upgrade dealer stack size to next tier
        /// </summary>
        public static bool UpgradeDealerStack(Dealer dealer)
        {
            // Nothing is applied to the dealer object here. The raised StackTier only changes the
            // limit computed the next time TransferToDealer runs, so saving and logging are the
            // only other effects.
            if (!CanUpgradeStack(dealer))
                return false;
            
            var state = GetDealerUpgradeState(dealer);
            int oldTier = state.StackTier;
            state.StackTier++;
            
            // Stack multiplier is used dynamically when transferring items
            SaveDealerUpgrades();
            DabLogger.Success(DabLogger.LogModule.DEALER,
                $"Dealer stack upgrade: {GetDealerKey(dealer)} Tier {oldTier}->{state.StackTier}, Multiplier={GetStackMultiplier(dealer)}x");
            return true;
        }

        /// <summary>
        /// Apply the slot upgrade by adding new item slots owned by the dealer's
        /// inventory until the tier's slot count is reached.
        /// </summary>
        public static void ApplySlotUpgrade(Dealer dealer)
        {
            // Returns quietly when the dealer or its slot list is missing. The session mark stays
            // unset, so a later ApplyAllSavedUpgrades sweep can try again.
            if (dealer?.Inventory?.ItemSlots == null)
                return;

            string dealerKey = GetDealerKey(dealer);
            // The target comes from the stored tier, and the current count covers
            // Inventory.ItemSlots only, not overflow. Example: tier 2 (12 slots) with 8 existing
            // slots means 4 are added.
            int targetSlots = GetMaxSlots(dealer);
            int currentCount = dealer.Inventory.ItemSlots.Count;

            // Slots are never removed. A dealer already at or above the target, e.g. holding 12
            // slots while at tier 1 (8), is only marked as applied.
            if (currentCount >= targetSlots) 
            {
                _slotsAppliedThisSession.Add(dealerKey);
                return; // Already at target
            }

            int slotsToAdd = targetSlots - currentCount;

            // SetSlotOwner assigns each new slot to the dealer's inventory.
            int added = 0;
            // Each pass builds a bare ItemSlot and passes the dealer inventory, cast to
            // IItemSlotOwner, to SetSlotOwner. The loop never adds to ItemSlots itself; the count
            // logged below is read back from the inventory after these calls.
            for (int i = 0; i < slotsToAdd; i++)
            {
                try
                {
                    var newSlot = new Il2CppScheduleOne.ItemFramework.ItemSlot();
                    newSlot.SetSlotOwner(
                        dealer.Inventory
                        .Cast<IItemSlotOwner>());
                    added++;
                }
                catch (Exception ex)
                {
                    DabLogger.Critical(DabLogger.LogModule.DEALER,
                        $"Failed to add slot {i + 1}/{slotsToAdd} to {dealerKey}: {ex.Message}");
                    // Stops at the first failure without retrying, so the slots created before it
                    // are kept.
                    break;
                }
            }

            // The dealer is marked even after a partial failure. The sweep then skips it until
            // SetUser or ResetUpgrades clears the set.
            _slotsAppliedThisSession.Add(dealerKey);
            DabLogger.Success(DabLogger.LogModule.DEALER,
                $"Applied slot upgrade to {dealerKey}: {currentCount} -> {dealer.Inventory.ItemSlots.Count} slots (+{added})");
        }

        /// <summary>
        /// Sweep all recruited dealers and apply any saved slot tiers that haven't
        /// been applied yet.
        /// </summary>
        public static void ApplyAllSavedUpgrades()
        {
            // Don't run until upgrades are loaded (user logged in)
            if (!_upgradesLoaded)
                return;

            // Repeat calls do no work for dealers already handled this session. Dealers with no
            // saved entry, or a saved SlotTier of 0, are passed over. The check uses ContainsKey
            // rather than GetDealerUpgradeState, so the sweep never inserts default entries.
            try
            {
                var allDealers = Dealer.AllPlayerDealers;
                if (allDealers == null)
                    return;

                for (int i = 0; i < allDealers.Count; i++)
                {
                    try
                    {
                        var dealer = allDealers[i];
                        // Unrecruited dealers are skipped even when a saved tier exists under
                        // their name. Their slots are applied by a later sweep once they are
                        // recruited.
                        if (dealer == null || !dealer.IsRecruited)
                            continue;

                        string key = GetDealerKey(dealer);
                        
                        // Skip if already applied this session
                        if (_slotsAppliedThisSession.Contains(key))
                            continue;

                        // If dealer has saved upgrades, apply them
                        if (_dealerUpgrades.ContainsKey(key) && _dealerUpgrades[key].SlotTier > 0)
                        {
                            ApplySlotUpgrade(dealer);
                        }
                    }
                    catch { /* individual dealer error — skip */ }
                }
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.DEALER,
                    "ApplyAllSavedUpgrades error: " + ex.Message);
            }
        }

        /// <summary>
        /// Set the active user for dealer upgrade persistence
        /// </summary>
        public static void SetUser(string username)
        {
            // The session set is cleared before loading, so the next sweep applies slots again for
            // every dealer of this user. If username is null or empty, _upgradesLoaded stays false
            // and the sweep stays disabled.
            _upgradeUser = username;
            _slotsAppliedThisSession.Clear(); // new user = fresh session
            LoadDealerUpgrades(); // This sets _upgradesLoaded = true at the end
        }

        /// <summary>
        /// Reset all upgrade state (logout)
        /// </summary>
        public static void ResetUpgrades()
        {
            // Afterwards ApplyAllSavedUpgrades does nothing and saves are skipped until SetUser
            // runs again. Getters still work, but they build fresh tier 0 entries in memory only.
            _dealerUpgrades.Clear();
            _slotsAppliedThisSession.Clear();
            _upgradesLoaded = false;
            _upgradeUser = null;
        }

        /// <summary>
        /// Save all dealer upgrades to user's dealer_upgrades.json
        /// </summary>
        public static void SaveDealerUpgrades()
        {
            // With no user there is no file path, so in-memory changes such as a purchase are not
            // written.
            if (string.IsNullOrEmpty(_upgradeUser))
                return;
            
            try
            {
                // AccountPaths builds the path. The directory is created on demand, so the first
                // save for a new account can succeed.
                var filePath = AccountPaths.DealerUpgrades(AccountPaths.UserDir(_upgradeUser));
                var dir = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // Every dictionary value is written, including the default tier 0 entries created
                // by GetDealerUpgradeState, and the whole file is replaced on each save.
                var saveData = new DealerUpgradesSaveData
                {
                    Dealers = new List<DealerUpgradeState>(_dealerUpgrades.Values)
                };
                
                var options = new JsonSerializerOptions { WriteIndented = true };
                string json = JsonSerializer.Serialize(saveData, options);
                // Errors are logged, not thrown, so an upgrade method still returns true when the
                // write failed.
                File.WriteAllText(filePath, json);
                
                DabLogger.Info(DabLogger.LogModule.DEALER, $"Saved dealer upgrades ({_dealerUpgrades.Count} dealers)");
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.DEALER, "Save dealer upgrades failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Load dealer upgrades from user's dealer_upgrades.json
        /// </summary>
        public static void LoadDealerUpgrades()
        {
            // The dictionary is cleared first. A missing file or a parse failure therefore leaves
            // every dealer at tier 0 instead of keeping the previous user's tiers.
            _dealerUpgrades.Clear();
            _upgradesLoaded = false; // Reset until we finish loading
            
            if (string.IsNullOrEmpty(_upgradeUser))
                return;
            
            try
            {
                var filePath = AccountPaths.DealerUpgrades(AccountPaths.UserDir(_upgradeUser));
                if (File.Exists(filePath))
                {
                    string json = File.ReadAllText(filePath);
                    var loadData = JsonSerializer.Deserialize<DealerUpgradesSaveData>(json);
                    
                    if (loadData?.Dealers != null)
                    {
                        foreach (var state in loadData.Dealers)
                        {
                            // Entries without a name are dropped. Tiers are clamped to each
                            // table's range, so a stored SlotTier of 7 becomes 5 and -1 becomes 0.
                            // A name that repeats keeps its last entry.
                            if (!string.IsNullOrEmpty(state.DealerName))
                            {
                                state.SlotTier = Math.Clamp(state.SlotTier, 0, DealerSlotTiers.Count - 1);
                                state.StackTier = Math.Clamp(state.StackTier, 0, DealerStackTiers.Count - 1);
                                _dealerUpgrades[state.DealerName] = state;
                            }
                        }
                    }
                    
                    DabLogger.Info(DabLogger.LogModule.DEALER, $"Loaded dealer upgrades ({_dealerUpgrades.Count} dealers)");
                }
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.DEALER, "Load dealer upgrades failed: " + ex.Message);
            }
            
            // Set after the try, so the sweep is enabled even when the file was absent or
            // unreadable.
            _upgradesLoaded = true;
        }

        /// <summary>
        /// Discover all recruited player dealers via AllPlayerDealers
        /// </summary>
        public static List<DealerSummary> GetRecruitedDealers()
        {
            // Each dealer is read inside its own try, so one bad dealer is logged and left out
            // while the rest are returned. A null or empty AllPlayerDealers yields an empty list.
            var result = new List<DealerSummary>();

            try
            {
                var dealers = Dealer.AllPlayerDealers;
                if (dealers == null || dealers.Count == 0)
                    return result;

                for (int i = 0; i < dealers.Count; i++)
                {
                    try
                    {
                        var dealer = dealers[i];
                        if (dealer == null || dealer.gameObject == null)
                            continue;

                        // Only show recruited dealers
                        if (!dealer.IsRecruited)
                            continue;

                        // The display name comes from the same GameObject name used as the upgrade
                        // key, passed through NormalizeName.
                        string objName = dealer.gameObject.name ?? "Unknown";
                        
                        var summary = new DealerSummary
                        {
                            Name = NormalizeName(objName),
                            DealerRef = dealer,
                            Cash = 0f
                        };

                        // Cash stays 0 if reading it throws.
                        try { summary.Cash = dealer.Cash; } catch { }

                        // Count items across all slots
                        try
                        {
                            // Main slots are Inventory.ItemSlots. A slot counts as used only if it
                            // holds an item with Quantity above 0, and TotalItems adds up those
                            // slot quantities.
                            int mainSlots = 0;
                            int usedSlots = 0;
                            
                            if (dealer.Inventory?.ItemSlots != null)
                            {
                                mainSlots = dealer.Inventory.ItemSlots.Count;
                                for (int j = 0; j < dealer.Inventory.ItemSlots.Count; j++)
                                {
                                    var slot = dealer.Inventory.ItemSlots[j];
                                    if (slot?.ItemInstance != null && slot.Quantity > 0)
                                    {
                                        usedSlots++;
                                        summary.TotalItems += slot.Quantity;
                                    }
                                }
                            }

                            summary.MainSlots = mainSlots;
                            
                            // Count overflow slots using GetAllSlots()
                            int overflowSlots = 0;
                            int overflowUsed = 0;
                            try
                            {
                                // Entries of GetAllSlots past the main count are treated as
                                // overflow, the same split GetDealerInventory uses. Example: 8
                                // main slots and 10 from GetAllSlots give OverflowSlots 2, with
                                // indices 8 and 9 scanned. A failure here leaves the overflow
                                // counts at zero but keeps the main counts.
                                var allSlots = dealer.GetAllSlots();
                                if (allSlots != null)
                                {
                                    overflowSlots = allSlots.Count - mainSlots;
                                    for (int j = mainSlots; j < allSlots.Count; j++)
                                    {
                                        var slot = allSlots[j];
                                        if (slot?.ItemInstance != null && slot.Quantity > 0)
                                        {
                                            overflowUsed++;
                                            summary.TotalItems += slot.Quantity;
                                        }
                                    }
                                }
                            }
                            catch { }
                            
                            summary.OverflowSlots = overflowSlots;
                            // UsedSlots combines main and overflow. MainSlots is assigned before
                            // the overflow scan, so it survives a failure in that scan.
                            summary.UsedSlots = usedSlots + overflowUsed;
                        }
                        catch { }

                        result.Add(summary);
                    }
                    catch (Exception ex)
                    {
                        DabLogger.Minor(DabLogger.LogModule.DEALER, $"Error reading dealer [{i}]: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.DEALER, $"Error discovering dealers: {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// Get inventory slots for a specific dealer
        /// </summary>
        public static List<DealerSlotInfo> GetDealerInventory(Dealer dealer)
        {
            // Each SlotIndex is recorded before sorting and holds the position in GetAllSlots, or
            // in ItemSlots on the fallback path. So after ApplySort reorders the list, SlotIndex
            // is still the value to pass to TransferFromDealer.
            var rawSlots = new List<DealerSlotInfo>();

            if (dealer == null) 
                return rawSlots;

            try
            {
                // GetAllSlots() includes both regular slots and overflow slots
                int baseSlotCount = (int)(dealer.Inventory?.ItemSlots?.Count ?? 0);
                
                Il2CppSystem.Collections.Generic.List<ItemSlot> allSlots = null;
                try { allSlots = dealer.GetAllSlots(); } catch { }
                if (allSlots != null && allSlots.Count > 0)
                {
                    for (int i = 0; i < allSlots.Count; i++)
                    {
                        var slot = allSlots[i];
                        // Positions at or past the ItemSlots count are flagged as overflow. If
                        // ItemSlots can't be read, the count is 0 and every slot is flagged.
                        bool isOverflow = i >= baseSlotCount;
                        var slotInfo = BuildSlotInfo(slot, i, isOverflow);
                        rawSlots.Add(slotInfo);
                    }
                }
                else
                {
                    // Fallback: GetAllSlots() returned null or empty
                    // Read directly from Inventory.ItemSlots
                    if (dealer.Inventory?.ItemSlots != null)
                    {
                        int slotCount = dealer.Inventory.ItemSlots.Count;
                        for (int i = 0; i < slotCount; i++)
                        {
                            var slot = dealer.Inventory.ItemSlots[i];
                            rawSlots.Add(BuildSlotInfo(slot, i, false));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.DEALER, $"Error reading dealer inventory: {ex.Message}");
            }

            // Sorting runs even when reading stopped partway, on whatever slots were collected.
            return ApplySort(rawSlots);
        }

        /// <summary>
        /// Build a DealerSlotInfo from an ItemSlot
        /// </summary>
        private static DealerSlotInfo BuildSlotInfo(ItemSlot slot, int index, bool isOverflow)
        {
            // The defaults describe an empty, unlocked slot with a stack limit of 20. A null slot
            // still yields an entry, so the list keeps one row per position.
            var info = new DealerSlotInfo
            {
                SlotIndex = index,
                IsOverflow = isOverflow,
                IsEmpty = true,
                StackLimit = 20
            };
            
            if (slot == null) return info;
            
            // Each property read has its own try, so a failing read leaves only that field at its
            // default instead of dropping the slot.
            try { info.IsLocked = slot.IsLocked; } catch { }
            
            // A slot holding an item with Quantity 0 is shown as empty. For filled slots, Quantity
            // is taken from the item instance, not from the slot.
            if (slot.ItemInstance != null && slot.Quantity > 0)
            {
                info.IsEmpty = false;
                var item = slot.ItemInstance;
                
                try { info.ItemID = item.ID; } catch { }
                try { info.ItemName = item.Name; } catch { }
                try { info.Quantity = item.Quantity; } catch { }
                try { info.StackLimit = item.StackLimit; } catch { }
                try { info.Icon = item.Icon; } catch { }
                
                // Quality
                try
                {
                    // Quality is stored as the enum's ToString text, the same form that
                    // GetQualityRank and the transfer matching compare against.
                    var qualityItem = item.TryCast<QualityItemInstance>();
                    if (qualityItem != null) info.Quality = qualityItem.Quality.ToString();
                }
                catch { }
                
                // Packaging info
                try
                {
                    // PackagingName is set only for product items that have packaging applied;
                    // otherwise it stays unset.
                    var productItem = item.TryCast<Il2CppScheduleOne.Product.ProductItemInstance>();
                    if (productItem?.AppliedPackaging != null)
                        info.PackagingName = productItem.AppliedPackaging.Name;
                }
                catch { }
            }
            
            return info;
        }

        /// <summary>
        /// Transfer items FROM player inventory TO dealer
        /// </summary>
        public static TransferResult TransferToDealer(Dealer dealer, string itemKey, int quantity)
        {
            // itemKey is either a bare item ID or an ID|quality pair as built by GetItemKey.
            // FindAllMatchingPlayerSlots decides how each form matches.
            if (dealer == null)
                return TransferResult.Fail("No dealer selected");
            
            if (string.IsNullOrEmpty(itemKey))
                return TransferResult.Fail("Invalid item");
                
            if (quantity <= 0)
                return TransferResult.Fail("Quantity must be positive");
            
            try
            {
                var playerInventory = PlayerSingleton<PlayerInventory>.Instance;
                if (playerInventory == null)
                    return TransferResult.Fail("Player inventory not available");

                // Find ALL matching player hotbar slots
                var playerSlots = FindAllMatchingPlayerSlots(playerInventory, itemKey);
                
                // Check if any matches exist
                if (playerSlots.Count == 0)
                    return TransferResult.Fail("Item not found in your inventory");
                
                // SUM UP: Calculate total available across ALL matching slots
                int totalAvailable = playerSlots.Sum(s => s.Quantity);
                // The request is capped by what the player holds across all matching hotbar slots.
                // Example: asking for 50 with matches of 30 and 15 gives 45.
                int availableQty = Math.Min(quantity, totalAvailable);
                
                if (availableQty <= 0)
                    return TransferResult.Fail("No items to transfer");
                
                // Get sample item for copying and compute stack limit
                var sampleItem = playerSlots[0].Item;
                
                // Compute effective stack limit (base * upgrade multiplier)
                int baseStackLimit = 20;
                // The first matching slot's item supplies the ID, quality and stack limit for the
                // whole transfer. A zero or negative limit falls back to 20 before the dealer's
                // multiplier is applied.
                try { baseStackLimit = sampleItem.StackLimit; } catch { }
                if (baseStackLimit <= 0) baseStackLimit = 20;
                int effectiveStackLimit = GetEffectiveStackLimit(dealer, baseStackLimit);
                
                int transferredTotal = 0;
                
                // Get dealer internal slots
                var dealerSlots = dealer.Inventory?.ItemSlots;
                // Only Inventory.ItemSlots receives items; overflow slots are never filled here.
                if (dealerSlots == null)
                    return TransferResult.Fail("Dealer inventory not accessible");

                // Capture ID and quality of the sample item
                string sampleItemID = sampleItem.ID;
                // A dealer stack must match the sample's ID exactly and also its quality: both
                // qualities present and equal, or both absent. If the quality cast throws, the
                // slot is treated as matching.
                string sampleQuality = null;
                try
                {
                    var qi = sampleItem.TryCast<QualityItemInstance>();
                    if (qi != null) sampleQuality = qi.Quality.ToString();
                }
                catch { }

                // PHASE 1: Fill existing dealer stacks of matching item + quality (up to effective stack limit)
                for (int i = 0; i < dealerSlots.Count && transferredTotal < availableQty; i++)
                {
                    // Phase 1 tops up matching stacks to the effective limit before any empty slot
                    // is used, which keeps the dealer's stacks together. Example: with a limit of
                    // 40, a matching stack of 30 takes 10.
                    var slot = dealerSlots[i];
                    if (slot?.ItemInstance == null || slot.IsLocked)
                        continue;
                        
                    if (slot.ItemInstance.ID != sampleItemID)
                        continue;
                    
                    // Check quality match
                    bool qualityMatches = true;
                    try
                    {
                        var existingQuality = slot.ItemInstance.TryCast<QualityItemInstance>();
                        if (existingQuality != null && sampleQuality != null)
                            qualityMatches = existingQuality.Quality.ToString() == sampleQuality;
                        else if (existingQuality != null || sampleQuality != null)
                            qualityMatches = false;
                    }
                    catch { }
                    if (!qualityMatches) continue;
                    
                    int currentQty = slot.Quantity;
                    int availableInSlot = effectiveStackLimit - currentQty;
                    if (availableInSlot <= 0) continue;
                    
                    int toAdd = Math.Min(availableQty - transferredTotal, availableInSlot);
                    
                    try
                    {
                        // transferredTotal grows only when ChangeQuantity returns without
                        // throwing, so an add that failed is not later taken from the player.
                        slot.ChangeQuantity(toAdd);
                        transferredTotal += toAdd;
                    }
                    catch { }
                }
                
                // PHASE 2: Fill empty dealer slots for remaining items
                for (int i = 0; i < dealerSlots.Count && transferredTotal < availableQty; i++)
                {
                    var slot = dealerSlots[i];
                    // Phase 2 puts up to one effective limit into each empty, unlocked slot.
                    // Continuing the example, the 35 left with a limit of 40 fill one slot; with a
                    // limit of 20 they would fill two slots of 20 and 15.
                    if (slot?.ItemInstance != null || slot.IsLocked)
                        continue; // Skip occupied or locked
                    
                    // Use effective stack limit for new slots
                    int maxForSlot = Math.Min(availableQty - transferredTotal, effectiveStackLimit);
                    
                    try
                    {
                        // Create a copy of the item to avoid mutation bugs
                        var newItem = sampleItem.GetCopy(maxForSlot);
                        // A copy sized for this slot is stored, so the player's own instance never
                        // moves into the dealer. SetQuantity is applied to the copy as well as the
                        // size passed to GetCopy.
                        if (newItem != null)
                        {
                            newItem.SetQuantity(maxForSlot);
                            slot.SetStoredItem(newItem, true);
                            transferredTotal += maxForSlot;
                        }
                    }
                    catch { }
                }
                
                // If nothing fit, the player is left untouched. Removal runs only after the dealer
                // side has changed, and it takes exactly transferredTotal.
                if (transferredTotal == 0)
                    return TransferResult.Fail("Dealer inventory is full");

                // SUCCESS - NOW remove from player (across ALL matching slots)
                int toRemove = transferredTotal;
                // Removal walks the matching slots in hotbar order and reads each slot's live
                // quantity rather than the value captured at lookup. Example: moving 45 from slots
                // of 30 and 15 takes 30, then 15.
                foreach (var playerSlot in playerSlots)
                {
                    if (toRemove <= 0) break;
                    
                    int slotQty = playerSlot.Slot.Quantity;
                    if (slotQty > 0)
                    {
                        int removeFromSlot = Math.Min(slotQty, toRemove);
                        playerSlot.Slot.ChangeQuantity(-removeFromSlot);
                        toRemove -= removeFromSlot;
                    }
                }

                DabLogger.Info(DabLogger.LogModule.DEALER, $"Transferred {transferredTotal}x to dealer");
                return TransferResult.Ok(transferredTotal);
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.DEALER, $"TransferToDealer error: {ex.Message}");
                // Exceptions are reported through the result's message rather than propagated to
                // the menu.
                return TransferResult.Fail("Transfer failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Transfer items FROM dealer TO player inventory.
        /// If a dealer slot has MORE items than the player's available capacity,
        /// stops filling and only removes what actually fit.
        /// </summary>
        public static TransferResult TransferFromDealer(Dealer dealer, int slotIndex, int quantity)
        {
            if (dealer == null)
                return TransferResult.Fail("No dealer selected");
            
            if (quantity <= 0)
                return TransferResult.Fail("Quantity must be positive");
            
            try
            {
                // Get all slots (includes overflow)
                Il2CppSystem.Collections.Generic.List<ItemSlot> allSlots = null;
                try { allSlots = dealer.GetAllSlots(); } catch { }
                
                // slotIndex indexes GetAllSlots, so overflow positions are valid here. This
                // matches the SlotIndex values produced by GetDealerInventory's main path.
                if (allSlots == null || slotIndex < 0 || slotIndex >= allSlots.Count)
                    return TransferResult.Fail("Invalid dealer slot");

                var dealerSlot = allSlots[slotIndex];
                if (dealerSlot == null || dealerSlot.ItemInstance == null || dealerSlot.Quantity <= 0)
                    return TransferResult.Fail("Dealer slot is empty");
                
                if (dealerSlot.IsLocked)
                    return TransferResult.Fail("Dealer slot is locked");

                var playerInventory = PlayerSingleton<PlayerInventory>.Instance;
                if (playerInventory == null)
                    return TransferResult.Fail("Player inventory not available");

                // Calculate how many items we want to transfer
                int qtyToTransfer = Math.Min(quantity, dealerSlot.Quantity);
                // The amount is capped by the dealer slot's quantity. The player side uses the
                // item's own stack limit with no dealer multiplier, so a dealer stack of 100 may
                // need several player slots.
                var itemInstance = dealerSlot.ItemInstance;
                
                // Get stack limit from the item
                int itemStackLimit = 20; // fallback
                try { itemStackLimit = itemInstance.StackLimit; } catch { }
                if (itemStackLimit <= 0) itemStackLimit = 20;

                // Track quality and ID for matching
                string itemID = itemInstance.ID;
                // Player stacks match on exact ID and on quality by the same rule as
                // TransferToDealer: equal quality strings, or neither item has one.
                string itemQuality = null;
                try
                {
                    var qi = itemInstance.TryCast<QualityItemInstance>();
                    if (qi != null) itemQuality = qi.Quality.ToString();
                }
                catch { }

                // remaining counts down from qtyToTransfer while totalMoved counts up, and their
                // sum always equals qtyToTransfer. That lets the dealer slot be reduced by exactly
                // totalMoved afterwards.
                int totalMoved = 0;
                int remaining = qtyToTransfer;

                // Get all player slots (inventory + hotbar)
                var allPlayerSlots = playerInventory.GetAllInventorySlots();
                if (allPlayerSlots == null || allPlayerSlots.Count == 0)
                    return TransferResult.Fail("Cannot access inventory slots");

                // PHASE 1: Fill matching stacks FIRST
                // Consolidate by filling partially-filled slots before opening new ones.
                foreach (var pSlot in allPlayerSlots)
                {
                    if (remaining <= 0) break;
                    // Only slots holding a valid instance count as occupied. Phase 1 raises the
                    // player item's quantity directly with SetQuantity. Example: with a limit of
                    // 20, a matching stack of 15 takes 5.
                    if (pSlot?.ItemInstance == null || !pSlot.ItemInstance.IsValidInstance())
                        continue;

                    if (pSlot.ItemInstance.ID != itemID)
                        continue;

                    bool qualityMatches = true;
                    try
                    {
                        var pqi = pSlot.ItemInstance.TryCast<QualityItemInstance>();
                        if (pqi != null && itemQuality != null)
                            qualityMatches = pqi.Quality.ToString() == itemQuality;
                        else if (pqi != null || itemQuality != null)
                            qualityMatches = false;
                    }
                    catch { }
                    if (!qualityMatches) continue;

                    // Fill this matching stack up to the item's stack limit
                    int pCurrentQty = pSlot.Quantity;
                    int pAvailable = itemStackLimit - pCurrentQty;
                    if (pAvailable > 0)
                    {
                        int stackFill = Math.Min(remaining, pAvailable);
                        pSlot.ItemInstance.SetQuantity(pCurrentQty + stackFill);
                        totalMoved += stackFill;
                        remaining -= stackFill;
                    }
                }

                // PHASE 2: Fill empty slots with remaining items (only after all existing stacks are full)
                if (remaining > 0)
                {
                    // Phase 2 treats a slot with no item, or with an invalid instance, as free. It
                    // stores a fresh copy of the dealer's item there, sized up to one stack.
                    // Example: 45 remaining with a limit of 20 fill slots with 20, 20 and 5.
                    foreach (var pSlot in allPlayerSlots)
                    {
                        if (remaining <= 0) break;

                        if (pSlot?.ItemInstance == null || !pSlot.ItemInstance.IsValidInstance())
                        {
                            int stackQty = Math.Min(remaining, itemStackLimit);
                            try
                            {
                                var newItem = itemInstance.GetCopy(stackQty);
                                if (newItem != null)
                                {
                                    newItem.SetQuantity(stackQty);
                                    pSlot.SetStoredItem(newItem, true);
                                    totalMoved += stackQty;
                                    remaining -= stackQty;
                                }
                            }
                            catch { }
                        }
                    }
                }

                // If nothing fit, the dealer slot is left unchanged. Otherwise a full withdrawal
                // clears the slot and a partial one subtracts totalMoved; for example, moving 50
                // from 60 leaves 10.
                if (totalMoved == 0)
                    return TransferResult.Fail("No space in your inventory");

                // Reduce dealer slot by exactly what we moved
                if (totalMoved >= dealerSlot.Quantity)
                {
                    dealerSlot.ClearStoredInstance();
                }
                else
                {
                    dealerSlot.ChangeQuantity(-totalMoved);
                }
                
                // The dealer's TryMoveOverflowItems runs next. Any exception from it is swallowed,
                // so the withdrawal still reports success.
                try { dealer.TryMoveOverflowItems(); } catch { }

                DabLogger.Info(DabLogger.LogModule.DEALER, $"Withdrew {totalMoved}x from dealer slot [{slotIndex}]");
                return TransferResult.Ok(totalMoved);
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.DEALER, $"TransferFromDealer error: {ex.Message}");
                return TransferResult.Fail("Withdraw failed: " + ex.Message);
            }
        }

        // Helper class for player slot retrieval
        private class PlayerSlotPair
        {
            /// <summary>
            /// Pairs a hotbar slot with the item found in it. Quantity is captured at lookup and
            /// only used to total what is available; removal reads Slot.Quantity live.
            /// </summary>
            public HotbarSlot Slot { get; set; }
            public ItemInstance Item { get; set; }
            public int Quantity { get; set; }
        }

        /// <summary>
        /// Apply current sort to slot list
        /// </summary>
        private static List<DealerSlotInfo> ApplySort(List<DealerSlotInfo> slots)
        {
            // Separate empty and non-empty
            var filled = slots.Where(s => !s.IsEmpty).ToList();
            var empty = slots.Where(s => s.IsEmpty).ToList();
            
            // Empty slots always end the list, and Default has no case, so filled slots keep their
            // read order. LINQ ordering is stable, so ties such as equal quantities also keep
            // their slot order.
            switch (_currentSort)
            {
                case DealerSortOption.NameAsc:
                    // Null names sort as empty strings, which puts them first when ascending and
                    // last when descending.
                    filled = filled.OrderBy(s => s.ItemName ?? "").ToList();
                    break;
                case DealerSortOption.NameDesc:
                    filled = filled.OrderByDescending(s => s.ItemName ?? "").ToList();
                    break;
                case DealerSortOption.QuantityAsc:
                    filled = filled.OrderBy(s => s.Quantity).ToList();
                    break;
                case DealerSortOption.QuantityDesc:
                    filled = filled.OrderByDescending(s => s.Quantity).ToList();
                    break;
                case DealerSortOption.QualityAsc:
                    // Quality is ranked by number rather than by letter. Missing or unrecognised
                    // quality ranks 0 and sorts before Trash when ascending.
                    filled = filled.OrderBy(s => GetQualityRank(s.Quality)).ToList();
                    break;
                case DealerSortOption.QualityDesc:
                    filled = filled.OrderByDescending(s => GetQualityRank(s.Quality)).ToList();
                    break;
            }
            
            // Append empty slots at the end
            filled.AddRange(empty);
            return filled;
        }
        
        /// <summary>
        /// Get rank for quality sorting (0=unknown, 1=trash up to 5=heavenly)
        /// </summary>
        private static int GetQualityRank(string quality)
        {
            if (string.IsNullOrEmpty(quality)) return 0;
            // The input is lowercased first, so enum text such as Premium maps to 4. Any other
            // text ranks 0.
            switch (quality.ToLower())
            {
                case "trash": return 1;
                case "poor": return 2;
                case "standard": return 3;
                case "premium": return 4;
                case "heavenly": return 5;
                default: return 0;
            }
        }

        /// <summary>
        /// Get unique key for item including quality
        /// </summary>
        public static string GetItemKey(ItemInstance item)
        {
            try
            {
                // Quality items get a key of the form ID|Quality, e.g. abc|Premium. Other items,
                // or a failed cast, use the bare ID.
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
        /// Get quality string from an ItemInstance, or null if not a quality item.
        /// </summary>
        public static string GetQualityFromItem(ItemInstance item)
        {
            if (item == null) return null;
            try
            {
                // Returns the enum name as text, the same form used in item keys and in
                // DealerSlotInfo.Quality.
                var qi = item.TryCast<QualityItemInstance>();
                if (qi != null) return qi.Quality.ToString();
            }
            catch { }
            return null;
        }
        
        /// <summary>
        /// Parse base item ID from composite key (strip quality suffix).
        /// </summary>
        private static string GetBaseItemId(string itemKey)
        {
            if (string.IsNullOrEmpty(itemKey)) return itemKey;
            // Splits at the first pipe. A pipe at index 0 is not treated as a separator, so a key
            // starting with a pipe is returned whole. Example: abc|Premium gives abc.
            int pipe = itemKey.IndexOf('|');
            if (pipe > 0)
                return itemKey.Substring(0, pipe);
            return itemKey;
        }
        
        /// <summary>
        /// Extract quality from composite key, or null.
        /// </summary>
        private static string GetQualityFromKey(string itemKey)
        {
            if (string.IsNullOrEmpty(itemKey)) return null;
            int pipe = itemKey.IndexOf('|');
            // Needs a non-empty part both before and after the pipe. abc|Premium gives Premium,
            // while abc| or a bare abc give null, which turns off quality filtering.
            if (pipe > 0 && pipe < itemKey.Length - 1)
                return itemKey.Substring(pipe + 1);
            return null;
        }

        /// <summary>
        /// Find ALL player hotbar slots with matching item ID AND quality.
        /// </summary>
        private static List<PlayerSlotPair> FindAllMatchingPlayerSlots(PlayerInventory inventory, string itemKey)
        {
            var results = new List<PlayerSlotPair>();
            
            try
            {
                string targetId = GetBaseItemId(itemKey);
                string targetQuality = GetQualityFromKey(itemKey); // null = no quality filter
                
                // Only hotbarSlots are searched here, while TransferFromDealer deposits into
                // GetAllInventorySlots. IDs match ignoring case. A quality taken from the key must
                // equal the item's quality ignoring case, so a key with a quality never matches an
                // item that has none.
                for (int i = 0; i < inventory.hotbarSlots.Count; i++)
                {
                    var slot = inventory.hotbarSlots[i]; // Already HotbarSlot type
                    if (slot?.ItemInstance != null && slot.ItemInstance.IsValidInstance())
                    {
                        var item = slot.ItemInstance;
                        if (item.ID.Equals(targetId, StringComparison.OrdinalIgnoreCase))
                        {
                            // If quality is specified, match it exactly
                            if (!string.IsNullOrEmpty(targetQuality))
                            {
                                string slotQuality = GetQualityFromItem(item);
                                if (!string.Equals(targetQuality, slotQuality, StringComparison.OrdinalIgnoreCase))
                                    continue; // Quality mismatch, skip
                            }
                            
                            // Matches are collected in hotbar order. TransferToDealer uses the
                            // first as its sample and drains them in this same order.
                            results.Add(new PlayerSlotPair { 
                                Slot = slot, 
                                Item = item, 
                                Quantity = item.Quantity 
                            });
                        }
                    }
                }
            }
            catch (Exception ex) { 
                // An error partway returns the matches found so far.
                DabLogger.Minor(DabLogger.LogModule.DEALER, "Error finding matching player slots: " + ex.Message); 
            }
            
            return results;
        }

        private static string NormalizeName(string name)
        {
            // Splits on underscores and spaces, dropping empty parts, then title-cases each
            // lowercased part using the current culture's TextInfo. Example: DEALER_north__2
            // becomes Dealer North 2.
            if (string.IsNullOrEmpty(name)) return "Unknown";
            var parts = name.Split(new[] { '_', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", parts.Select(p => System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(p.ToLower())));
        }

        public static string NormalizeDealerName(Dealer dealer)
        {
            // Builds the display name from the upgrade key, so a dealer whose name can't be read
            // shows as Unknown.
            return NormalizeName(GetDealerKey(dealer));
        }
    }
}

/*
 * Keeps an in-memory and on-disk copy of one online vault and moves stacks between it, the local
 * StorageVaultManager vault and the player inventory. Blocking web calls run on Task.Run workers,
 * and each result is wrapped in a closure on a ConcurrentQueue. The closures touch the shared
 * static state and the game only when ProcessMainThreadQueue drains them on the main thread.
 * SetUser or ResetState must come first, because SaveCache writes nothing without a user. Every
 * change to the cache is followed by SaveCache and OnCacheUpdated, so the disk copy and the UI
 * follow the list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace DradeNor
{
    /// <summary>
    /// The player's online vault on the web service: a local cache of the active vault (saved to
    /// Vault/online_vault_cache.json), deposits from the local vault, withdrawals into the
    /// inventory and the slot/stack upgrades. Web calls run on worker threads; their results are
    /// queued and applied on the main thread by ProcessMainThreadQueue, which raises the events.
    /// </summary>
    public static class OnlineVaultManager
    {
        public static event Action OnCacheUpdated;
        public static event Action OnVaultListUpdated;
        /// <summary>Raised after a sync with null on success, or the error text.</summary>
        public static event Action<string> OnSyncCompleted;

        /// <summary>
        /// The index in each list equals Level, and the getters below index it with the stored
        /// tier. Value is the slot count or the stack limit. Cost is not read in this class,
        /// because PerformUpgrade leaves payment to its caller.
        /// </summary>
        public static readonly List<OnlineVaultUpgradeTier> SlotUpgradeTiers = new List<OnlineVaultUpgradeTier>
        {
            new() { Level = 0, Name = "Basic", Value = 10, Cost = 0, Description = "10 online slots" },
            new() { Level = 1, Name = "Bronze", Value = 20, Cost = 10000, Description = "20 online slots" },
            new() { Level = 2, Name = "Silver", Value = 30, Cost = 25000, Description = "30 online slots" },
            new() { Level = 3, Name = "Gold", Value = 40, Cost = 50000, Description = "40 online slots" },
            new() { Level = 4, Name = "Platinum", Value = 50, Cost = 100000, Description = "50 online slots" }
        };

        public static readonly List<OnlineVaultUpgradeTier> StackUpgradeTiers = new List<OnlineVaultUpgradeTier>
        {
            new() { Level = 0, Name = "Basic", Value = 20, Cost = 0, Description = "Stack up to 20" },
            new() { Level = 1, Name = "Bronze", Value = 50, Cost = 8000, Description = "Stack up to 50" },
            new() { Level = 2, Name = "Silver", Value = 100, Cost = 20000, Description = "Stack up to 100" },
            new() { Level = 3, Name = "Gold", Value = 200, Cost = 40000, Description = "Stack up to 200" },
            new() { Level = 4, Name = "Platinum", Value = 500, Cost = 80000, Description = "Stack up to 500" }
        };

        public static List<OnlineVaultItem> CachedItems { get; private set; } = new List<OnlineVaultItem>();
        public static List<OnlineVaultCachedSummary> AllVaults { get; private set; } = new List<OnlineVaultCachedSummary>();
        public static int ActiveVaultId { get; private set; }
        public static DateTime LastSyncTime { get; private set; } = DateTime.MinValue;
        public static OnlineVaultUpgradeState UpgradeState { get; private set; } = new OnlineVaultUpgradeState();

        /// <summary>
        /// The only way worker threads hand work back. The concurrent queue lets workers enqueue
        /// while the main thread drains it.
        /// </summary>
        private static readonly ConcurrentQueue<Action> _mainThreadQueue = new ConcurrentQueue<Action>();
        private static string _user;
        private static string _activeVaultName = "";
        /// <summary>
        /// Zero means the server gave no limit. Sync sets them, and ResetState and PerformUpgrade
        /// clear them.
        /// </summary>
        private static int _serverMaxSlots, _serverMaxStack;

        /// <summary>
        /// With no server value, tiers are clamped into range: a stored SlotTier of 7 uses Platinum
        /// (50) and -1 uses Basic (10).
        /// </summary>
        public static int GetMaxSlots() => _serverMaxSlots > 0 ? _serverMaxSlots : (int)SlotUpgradeTiers[Math.Clamp(UpgradeState.SlotTier, 0, SlotUpgradeTiers.Count - 1)].Value;
        public static int GetMaxStackSize() => _serverMaxStack > 0 ? _serverMaxStack : (int)StackUpgradeTiers[Math.Clamp(UpgradeState.StackTier, 0, StackUpgradeTiers.Count - 1)].Value;

        /// <summary>Loads the user's cached vault so the page has something to show before a sync.</summary>
        public static void SetUser(string username)
        {
            // Resetting first means a user with no cache file, or a failed load, starts empty
            // instead of keeping the last user's data. _user is set afterwards because ResetState
            // nulls it.
            ResetState();
            _user = username;
            if (string.IsNullOrEmpty(username)) return;
            try
            {
                string path = AccountPaths.OnlineVaultCache(AccountPaths.UserDir(username));
                if (!File.Exists(path)) return;
                var data = JsonSerializer.Deserialize<OnlineVaultCacheData>(File.ReadAllText(path));
                if (data == null) return;
                CachedItems = data.Items ?? new List<OnlineVaultItem>();
                AllVaults = data.AllVaults ?? new List<OnlineVaultCachedSummary>();
                UpgradeState = data.Upgrades ?? new OnlineVaultUpgradeState();
                ActiveVaultId = data.ActiveVaultId;
                _activeVaultName = data.ActiveVaultName ?? "";
                // RoundtripKind reads back the UTC "o" text written by SaveCache. The empty string
                // written for never-synced fails to parse, so LastSyncTime stays MinValue.
                if (DateTime.TryParse(data.LastSyncUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out var utc))
                    LastSyncTime = utc.ToLocalTime();
            }
            catch (Exception ex) { DabLogger.Minor(DabLogger.LogModule.VAULT, "[OnlineVault] Cache load failed: " + ex.Message); }
        }

        /// <summary>Forgets everything of the last user (logout).</summary>
        public static void ResetState()
        {
            _user = null;
            CachedItems = new List<OnlineVaultItem>();
            AllVaults = new List<OnlineVaultCachedSummary>();
            UpgradeState = new OnlineVaultUpgradeState();
            ActiveVaultId = 0;
            _activeVaultName = "";
            _serverMaxSlots = 0;
            _serverMaxStack = 0;
            LastSyncTime = DateTime.MinValue;
        }

        private static void SaveCache()
        {
            // After a logout no file is written, so the reset state never overwrites a user's
            // cache.
            if (string.IsNullOrEmpty(_user)) return;
            try
            {
                var data = new OnlineVaultCacheData
                {
                    Upgrades = UpgradeState,
                    Items = CachedItems,
                    LastSyncUtc = LastSyncTime == DateTime.MinValue ? "" : LastSyncTime.ToUniversalTime().ToString("o"),
                    ActiveVaultId = ActiveVaultId,
                    ActiveVaultName = _activeVaultName,
                    AllVaults = AllVaults
                };
                File.WriteAllText(AccountPaths.OnlineVaultCache(AccountPaths.UserDir(_user)), JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex) { DabLogger.Minor(DabLogger.LogModule.VAULT, "[OnlineVault] Cache save failed: " + ex.Message); }
        }

        /// <summary>Runs the results queued by worker threads; called every frame from the bank's Update.</summary>
        public static void ProcessMainThreadQueue()
        {
            // Drains until empty, including actions queued while draining. A throwing action is
            // logged and the rest still run.
            while (_mainThreadQueue.TryDequeue(out var action))
            {
                try { action(); }
                catch (Exception ex) { DabLogger.Critical(DabLogger.LogModule.VAULT, "[OnlineVault] Main-thread action failed", ex); }
            }
        }

        /// <summary>
        /// Fetches the active vault (blocking; callers run it on a worker thread) and queues the
        /// result for the main thread.
        /// </summary>
        public static void SyncFromServer(int userId)
        {
            // ActiveVaultId is read on the worker thread at call time, so SwitchVault sets it
            // before starting this.
            var result = WebApiClient.GetOnlineVaultItems(userId, ActiveVaultId);
            _mainThreadQueue.Enqueue(() =>
            {
                // On failure the cache and limits stay as they were, and only OnSyncCompleted
                // reports the error.
                if (result == null || !result.Success)
                {
                    OnSyncCompleted?.Invoke(result?.Error ?? "Unknown error");
                    return;
                }
                CachedItems = result.Items ?? new List<OnlineVaultItem>();
                AllVaults = (result.AllVaults ?? new List<WebApiClient.OnlineVaultSummary>()).Select(v => new OnlineVaultCachedSummary
                {
                    Id = v.Id, Name = v.Name, Icon = v.Icon, Color = v.Color, IsDefault = v.IsDefault, ItemCount = v.ItemCount
                }).ToList();
                // The server's answer replaces the requested id and name, so the cache follows
                // whichever vault the server returned.
                ActiveVaultId = result.VaultId;
                _activeVaultName = result.VaultName ?? "";
                UpgradeState = result.Upgrades ?? new OnlineVaultUpgradeState();
                _serverMaxSlots = result.MaxSlots;
                _serverMaxStack = result.MaxStack;
                LastSyncTime = DateTime.Now;
                // The cache is saved before the events, so handlers see the new lists and the file
                // already matches them.
                SaveCache();
                OnVaultListUpdated?.Invoke();
                OnCacheUpdated?.Invoke();
                OnSyncCompleted?.Invoke(null);
            });
        }

        public static void SwitchVault(int vaultId, int userId)
        {
            // Set before the worker starts so the sync requests the new vault. CachedItems keeps
            // the previous vault's items until the result is applied.
            ActiveVaultId = vaultId;
            Task.Run(() => { try { SyncFromServer(userId); } catch { } });
        }

        /// <summary>
        /// Moves local vault stacks online: they leave the local vault at once and come back if
        /// the server refuses them. The callback runs on the main thread.
        /// </summary>
        public static void DepositToOnline(List<StorageVaultManager.VaultItem> items, int userId, Action<bool, string> callback)
        {
            // This callback runs at once on the caller's thread, not through the queue.
            if (items == null || items.Count == 0) { callback?.Invoke(false, "Nothing to send"); return; }
            var online = items.Select(i => new OnlineVaultItem
            {
                StackId = i.StackId, ItemID = i.ItemID, Quantity = i.Quantity, SerializedData = i.SerializedData,
                Weight = i.Weight, PackagingID = i.PackagingID, PackagingName = i.PackagingName, DrugType = i.DrugType,
                Properties = i.Properties ?? new List<string>(), EstimatedValue = i.EstimatedValue, IsFavorite = i.IsFavorite,
                IsLocked = i.IsLocked, DepositedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), IconBase64 = i.IconBase64
            }).ToList();
            // The stacks leave the local vault before the web call, so they cannot be used again
            // while it runs. On failure, RestoreStack puts the same VaultItem objects back.
            foreach (var i in items) StorageVaultManager.RemoveStack(i.StackId);
            StorageVaultManager.SaveVault();

            string label = items.Count == 1 ? $"{items[0].Quantity}x {StorageVaultManager.GetItemDisplayName(items[0].ItemID)}" : $"{items.Count} stacks";
            // Captured now so a vault switch during the call does not change where these stacks
            // go.
            int vaultId = ActiveVaultId;
            Task.Run(() =>
            {
                bool ok = false;
                // An exception counts as a refusal and leads to the restore below.
                try { ok = WebApiClient.DepositToOnlineVault(userId, online, vaultId); } catch { }
                _mainThreadQueue.Enqueue(() =>
                {
                    if (!ok)
                    {
                        foreach (var i in items) StorageVaultManager.RestoreStack(i);
                        StorageVaultManager.SaveVault();
                        callback?.Invoke(false, "Failed to send " + label + " to online vault");
                        return;
                    }
                    // Appending shows the stacks at once. The follow-up sync then replaces the
                    // list with the server's view, including any ids or merges it made.
                    CachedItems.AddRange(online);
                    SaveCache();
                    OnCacheUpdated?.Invoke();
                    callback?.Invoke(true, "Sent " + label + " to online vault");
                    Task.Run(() => { try { SyncFromServer(userId); } catch { } });
                });
            });
        }

        /// <summary>
        /// Takes quantity of a stack out of the online vault into the player's inventory. The
        /// callback (success, quantity withdrawn, message) runs on the main thread.
        /// </summary>
        public static void WithdrawFromOnline(string stackId, int quantity, int userId, Action<bool, int, string> callback)
        {
            var cached = CachedItems.FirstOrDefault(i => i.StackId == stackId);
            string name = cached != null ? StorageVaultManager.GetItemDisplayName(cached.ItemID) : "item";
            // The space check needs the cached stack. When the stack id is not cached, the check
            // is skipped, the message says "item" and the item is built only from the server's
            // serialized data.
            if (cached != null && !CanFit(cached.SerializedData, cached.ItemID, quantity))
            {
                callback?.Invoke(false, 0, "Not enough inventory space for " + name);
                return;
            }
            Task.Run(() =>
            {
                WebApiClient.OnlineVaultWithdrawResult result = null;
                try { result = WebApiClient.WithdrawFromOnlineVault(userId, stackId, quantity); } catch { }
                _mainThreadQueue.Enqueue(() =>
                {
                    if (result == null || !result.Success)
                    {
                        callback?.Invoke(false, 0, "Withdraw failed: " + (result?.Error ?? "no response"));
                        return;
                    }
                    // A positive server quantity wins: asking for 30 when the server returns 20
                    // gives 20 to the player and removes 20 from the cache.
                    int qty = result.QuantityWithdrawn > 0 ? result.QuantityWithdrawn : quantity;
                    string data = !string.IsNullOrEmpty(result.SerializedData) ? result.SerializedData : cached?.SerializedData;
                    // If the item cannot be built or there is no inventory, the cache keeps the
                    // stack and the callback reports the online withdrawal with the placement
                    // failure.
                    if (!GiveToPlayer(data, cached?.ItemID, qty))
                    {
                        callback?.Invoke(false, 0, $"Withdrew {qty}x {name} online but could not place it in your inventory");
                        return;
                    }
                    TakeFromCache(stackId, qty);
                    callback?.Invoke(true, qty, $"Withdrew {qty}x {name} to your inventory");
                });
            });
        }

        /// <summary>
        /// A withdrawal queued on the website (payload: stack_id, quantity, item_id,
        /// serialized_data). Runs on the main thread; false when the items do not fit.
        /// </summary>
        public static bool ProcessPendingWithdrawal(string payload)
        {
            if (string.IsNullOrEmpty(payload)) return false;
            var node = System.Text.Json.Nodes.JsonNode.Parse(payload);
            // Missing fields fall back to the cached stack below. A missing stack_id becomes empty
            // text, which matches no cached stack.
            string stackId = node?["stack_id"]?.ToString() ?? "";
            string itemId = node?["item_id"]?.ToString();
            string data = node?["serialized_data"]?.ToString();
            int qty = 0;
            int.TryParse(node?["quantity"]?.ToString(), out qty);
            var cached = CachedItems.FirstOrDefault(i => i.StackId == stackId);
            if (string.IsNullOrEmpty(data)) data = cached?.SerializedData;
            if (string.IsNullOrEmpty(itemId)) itemId = cached?.ItemID;
            // A missing or zero quantity takes the whole cached stack. With neither a quantity nor
            // a cached stack, qty stays 0 and the method returns false.
            if (qty <= 0) qty = cached?.Quantity ?? 0;
            // CanFit runs before GiveToPlayer through short-circuiting, so nothing is added when
            // the items do not fit.
            if (qty <= 0 || !CanFit(data, itemId, qty) || !GiveToPlayer(data, itemId, qty)) return false;
            TakeFromCache(stackId, qty);
            DabLogger.Info(DabLogger.LogModule.VAULT, $"[OnlineVault] Website withdrawal: {qty}x {itemId}");
            return true;
        }

        /// <summary>Raises the slot or stack tier by one; the caller has taken the payment.</summary>
        public static bool PerformUpgrade(OnlineVaultUpgradeType type)
        {
            var tiers = type == OnlineVaultUpgradeType.Slots ? SlotUpgradeTiers : StackUpgradeTiers;
            int current = type == OnlineVaultUpgradeType.Slots ? UpgradeState.SlotTier : UpgradeState.StackTier;
            // At the top tier (Platinum, index 4) nothing changes and false is returned.
            if (current >= tiers.Count - 1) return false;
            // Clearing the server limit makes GetMaxSlots use the new tier until the next sync:
            // Silver to Gold gives 40 slots.
            if (type == OnlineVaultUpgradeType.Slots) { UpgradeState.SlotTier = current + 1; _serverMaxSlots = 0; }
            else { UpgradeState.StackTier = current + 1; _serverMaxStack = 0; }
            SaveCache();
            return true;
        }

        private static void TakeFromCache(string stackId, int qty)
        {
            var cached = CachedItems.FirstOrDefault(i => i.StackId == stackId);
            if (cached != null)
            {
                // A stack that drops to zero or below is removed. An unknown id changes nothing,
                // but the cache is still saved and the event still raised.
                cached.Quantity -= qty;
                if (cached.Quantity <= 0) CachedItems.Remove(cached);
            }
            SaveCache();
            OnCacheUpdated?.Invoke();
        }

        private static ItemInstance MakeInstance(string serializedData, string itemKey, int qty)
        {
            ItemInstance item = null;
            if (!string.IsNullOrEmpty(serializedData))
            {
                // A deserialization failure falls through to the registry lookup.
                try { item = ItemDeserializer.LoadItem(serializedData); } catch { }
            }
            if (item == null && !string.IsNullOrEmpty(itemKey))
            {
                // Only the text before the first '|' is the registry id: "abc|x" looks up "abc". A
                // key starting with '|' is used whole.
                int pipe = itemKey.IndexOf('|');
                item = Il2CppScheduleOne.Registry.GetItem(pipe > 0 ? itemKey.Substring(0, pipe) : itemKey)?.GetDefaultInstance(qty);
            }
            // Applied after either path, so a deserialized item takes qty instead of its stored
            // quantity.
            item?.SetQuantity(qty);
            return item;
        }

        private static bool CanFit(string serializedData, string itemKey, int qty)
        {
            var inventory = PlayerSingleton<PlayerInventory>.Instance;
            var item = MakeInstance(serializedData, itemKey, qty);
            // A missing inventory or an item that cannot be built counts as not fitting.
            return inventory != null && item != null && inventory.CanItemFitInInventory(item, qty);
        }

        private static bool GiveToPlayer(string serializedData, string itemKey, int qty)
        {
            var inventory = PlayerSingleton<PlayerInventory>.Instance;
            var item = MakeInstance(serializedData, itemKey, qty);
            if (inventory == null || item == null) return false;
            // Success here means only that the add call was made.
            inventory.AddItemToInventory(item);
            return true;
        }

        /// <summary>The sprite's image scaled to size x size, as base64 PNG (the reverse of StorageVaultManager.Base64ToSprite).</summary>
        public static string SpriteToBase64(Sprite sprite, int size)
        {
            if (sprite == null || sprite.texture == null || size <= 0) return null;
            var src = sprite.texture;
            var rect = sprite.rect;
            var outTex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    outTex.SetPixel(x, y, src.GetPixel((int)(rect.x + (x + 0.5f) * rect.width / size), (int)(rect.y + (y + 0.5f) * rect.height / size)));
            outTex.Apply();
            return Convert.ToBase64String(ImageConversion.EncodeToPNG(outTex));
        }
    }
}

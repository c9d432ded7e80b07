using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Storage;
using MelonLoader;
using UnityEngine;

namespace DradeNor;

public partial class Main : MelonMod
{
    private partial class BuildManager_CreateGridItem_StorageFix
    {
        private static void SetupStorageVisuals(GameObject go, StorageEntity storage, CustomFurnitureManager.FurnitureEntry entry)
        {
                    // --- 1. Find the original BuildPoint Y (where items sit on top of the furniture) ---
                    float buildPointY = 0f;
                    var buildPoint = go.transform.Find("BuildPoint");
                    if (buildPoint != null)
                    {
                        // If the object has no BuildPoint, tiles are placed relative to the
                        // furniture origin, with a Y of 0.
                        buildPointY = buildPoint.localPosition.y;
                    }

                    // --- 2. Surface detection using raycasting + shelf level probing ---
                    // Strategy:
                    //   1. Ensure furniture has colliders for raycasting
                    //   2. Fire rays downward across an X-Z grid over the furniture bounds
                    //   3. For each ray hit on a flat surface that belongs to our furniture,
                    //      below its top and above its bottom band, record it
                    //   4. Group the hits by height into shelf levels
                    //   5. Spread visual tiles along each level from the real contact points
                    var tileLocalPositions = new List<(float x, float y, float z, int tx, int ty)>();
                    int tileIdx = 0;
                    var itemSpacing = 0.15f;

                    // --- 2a. Ensure colliders on all mesh renderers with meshes ---
                    var meshRenderers = go.GetComponentsInChildren<MeshRenderer>();
                    var addedColliders = new List<MeshCollider>();
                    foreach (var mr in meshRenderers)
                    {
                        var mf = mr.GetComponent<MeshFilter>();
                        if (mf == null || mf.sharedMesh == null) continue;
                        var col = mr.GetComponent<Collider>();
                        if (col == null)
                        {
                            // A collider is added only where a mesh has none, so the downward rays
                            // can hit the visible geometry. Only these added colliders are
                            // tracked, so that cleanup removes nothing that already existed.
                            var mc = mr.gameObject.AddComponent<MeshCollider>();
                            addedColliders.Add(mc);
                        }
                    }

                    // --- 2b. Compute bounding box and probe parameters ---
                    Bounds combinedBounds = new Bounds(go.transform.position, Vector3.zero);
                    foreach (var mr in meshRenderers)
                        combinedBounds.Encapsulate(mr.bounds);

                    // Rays start 10 cm above the top of the bounds and run 50 cm past the full
                    // height, so every surface inside the bounds lies within reach.
                    float rayStartY = combinedBounds.max.y + 0.1f;
                    float rayLength = combinedBounds.size.y + 0.5f;
                    float probeStep = 0.06f;          // step between probe rays
                    float xzInset = 0.05f;            // inset from bounds edges to avoid pillars
                    float footprintY = combinedBounds.min.y;
                    // Minimum Y offset from combined bounds min to detect only shelf surfaces
                    // This ignores the floor-level surfaces at the bottom of the furniture
                    float folderHeight = combinedBounds.size.y;
                    // Trim 8% of height from bottom, minimum 5cm
                    float minHitY = footprintY + System.Math.Max(0.05f, folderHeight * 0.08f);

                    // Every valid hit: world point and furniture-local point
                    var detections = new List<(Vector3 worldPoint, Vector3 localPoint)>();

                    float startX = combinedBounds.min.x + xzInset;
                    float endX = combinedBounds.max.x - xzInset;
                    float startZ = combinedBounds.min.z + xzInset;
                    float endZ = combinedBounds.max.z - xzInset;

                    // The probe grid uses 6 cm steps, inset 5 cm from each edge of the bounds. A
                    // footprint narrower than twice the inset fires no rays at all, finds no
                    // levels and produces no tiles.
                    for (float x = startX; x <= endX; x += probeStep)
                    {
                        for (float z = startZ; z <= endZ; z += probeStep)
                        {
                            var rayOrigin = new Vector3(x, rayStartY, z);
                            var ray = new Ray(rayOrigin, Vector3.down);

                            // All hits are taken, not just the first, so that lower shelves under
                            // a higher one are also recorded.
                            Il2CppArrayBase<RaycastHit> hits = Physics.RaycastAll(ray, rayLength);

                            foreach (var hit in hits)
                            {
                                var hitTransform = hit.transform;

                                // Only hits on our furniture or its children count
                                if (!hitTransform.IsChildOf(go.transform) && hitTransform != go.transform)
                                    continue;

                                // Skip inclined surfaces (legs, corners, edges)
                                if (hit.normal.y < 0.95f)
                                    continue;

                                // Skip the top surface of the furniture itself (the table top)
                                if (hit.point.y > combinedBounds.max.y - 0.01f)
                                    continue;

                                // Skip floor-level hits
                                if (hit.point.y < minHitY)
                                    continue;

                                var localPoint = go.transform.InverseTransformPoint(hit.point);
                                // Tiles are parented under StorageGrid_Custom, which sits at
                                // buildPointY. Subtracting it here means that adding the parent
                                // offset back puts each tile on the shelf surface that was hit.
                                localPoint.y -= buildPointY;   // relative to the item container
                                // This lowers the tile 2 cm below the surface it hit.
                                localPoint.y -= 0.02f;

                                detections.Add((hit.point, localPoint));
                            }
                        }
                    }

                    DabLogger.Info(DabLogger.LogModule.FURNITURE,
                        $"[ShelfDetect] Probed grid, found {detections.Count} valid flat-surface spots");

                    // --- 2c. Cluster detections by Y to identify shelf levels ---
                    // Sort by Y ascending so we process from bottom-most level up
                    detections.Sort((a, b) => a.localPoint.y.CompareTo(b.localPoint.y));

                    // Group detections by height level (within 0.05m tolerance of the level's first spot)
                    var levels = new List<List<(Vector3 worldPoint, Vector3 localPoint)>>();
                    foreach (var d in detections)
                    {
                        bool merged = false;
                        foreach (var level in levels)
                        {
                            // Each spot is compared only with the first spot of a level, and
                            // detections are sorted ascending. So a level spans at most 5 cm above
                            // its lowest spot, and a gently sloping surface can split into more
                            // than one level.
                            if (Math.Abs(d.localPoint.y - level[0].localPoint.y) < 0.05f)
                            {
                                level.Add(d);
                                merged = true;
                                break;
                            }
                        }
                        if (!merged)
                        {
                            levels.Add(new List<(Vector3 worldPoint, Vector3 localPoint)> { d });
                        }
                    }

                    // Levels with fewer than 3 hits are dropped as stray contacts. Sorting by the
                    // first spot's Y keeps the tiles ordered from the bottom shelf upward.
                    levels = levels.Where(l => l.Count >= 3).OrderBy(l => l[0].localPoint.y).ToList();

                    DabLogger.Info(DabLogger.LogModule.FURNITURE,
                        $"[ShelfDetect] {levels.Count} shelf levels, spots/level: [{string.Join(",", levels.Select(l => l.Count))}]");

                    // --- 2d. For each shelf level, sort spots by X and assign to our tiles ---
                    if (levels.Count > 0)
                    {
                        for (int li = 0; li < levels.Count; li++)
                        {
                            var level = levels[li];
                            level.Sort((a, b) => a.localPoint.x.CompareTo(b.localPoint.x));

                            // Use average Y for this level (all spots on same shelf)
                            float avgY = level.Average(s => s.localPoint.y);

                            var avgZ = level.Average(s => s.localPoint.z);
                            var levelStartX = level.First().localPoint.x;
                            var levelEndX = level.Last().localPoint.x;
                            var width = levelEndX - levelStartX;

                            // Determine how many slots we should create for this level
                            // If width is 0 (all spots overlap), treat as 1 slot.
                            int slots = Math.Max(1, (int)(width / itemSpacing) + 1);
                            
                            if (slots == 1)
                            {
                                float centerX = (levelStartX + levelEndX) / 2f;
                                // With one slot, the real hit nearest the centre of the level is
                                // used, so the tile rests on geometry that was actually hit even
                                // when the level has gaps.
                                var spot = level.OrderBy(s => Math.Abs(s.localPoint.x - centerX)).First();
                                // Tile X indices run on across all levels through tileIdx, and Y
                                // stays 0. Every tile therefore has a distinct coordinate in a
                                // single row of the grid.
                                tileLocalPositions.Add((spot.localPoint.x, avgY, avgZ, tileIdx++, 0));
                            }
                            else
                            {
                                // Slots are spread evenly from the first to the last hit. Example:
                                // a width of 0.40 gives (int)(0.40/0.15)+1 = 3 slots and a spacing
                                // of 0.20. Each slot then snaps to the closest real hit, so two
                                // slots can land on the same X where hits are sparse.
                                float itemSpacingCalc = width / (slots - 1);
                                for (int s = 0; s < slots; s++)
                                {
                                    float targetX = levelStartX + s * itemSpacingCalc;
                                    // Find the closest valid surface spot to this target X
                                    var spot = level.OrderBy(p => Math.Abs(p.localPoint.x - targetX)).First();
                                    // Y and Z are the level averages, so every tile on a shelf
                                    // shares one height and one depth, whatever hit it snapped to.
                                    tileLocalPositions.Add((spot.localPoint.x, avgY, avgZ, tileIdx++, 0));
                                }
                            }
                            DabLogger.Info(DabLogger.LogModule.FURNITURE,
                                $"[ShelfDetect] Shelf Y={avgY:F3}: {slots} tiles (width={width:F3}, spacing={itemSpacing}), " +
                                $"validSpots={level.Count}, X[{levelStartX:F3}..{levelEndX:F3}]");
                        }
                    }

                    // --- 2e. Cleanup temp colliders ---
                    foreach (var col in addedColliders)
                        UnityEngine.Object.Destroy(col);

                    DabLogger.Info(DabLogger.LogModule.FURNITURE,
                        $"[ShelfDetect] Final: {tileLocalPositions.Count} visual tiles for {entry.StorageSlots} storage slots");

                    // --- 3. Create ItemContainer + StorageGrid + Visualizer ---
                    bool wasActive = go.activeSelf;
                    // The object is deactivated while the grid and visualizer are built. This lets
                    // the components be configured before their activation callbacks run. The
                    // previous active state is restored afterwards.
                    go.SetActive(false);

                    var itemContainerGo = new GameObject("ItemContainer");
                    itemContainerGo.transform.SetParent(go.transform, false);
                    itemContainerGo.transform.localPosition = new Vector3(0, buildPointY, 0);

                    var storageGridGo = new GameObject("StorageGrid_Custom");
                    storageGridGo.transform.SetParent(go.transform, false);
                    storageGridGo.transform.localPosition = new Vector3(0, buildPointY, 0);

                    var customStorageGrid = storageGridGo.AddComponent<StorageGrid>();
                    int cTileCount = 0;
                    foreach (var posData in tileLocalPositions)
                    {
                        float cTx = posData.x;
                        float cTy = posData.y;
                        float cTz = posData.z;
                        int cGridX = posData.tx;
                        int cGridY = posData.ty;
                        var tileGo = new GameObject($"Tile_{cGridX}_{cGridY}");
                        tileGo.transform.SetParent(storageGridGo.transform, false);
                        tileGo.transform.localPosition = new Vector3(cTx, cTy, cTz);

                        var tile = tileGo.AddComponent<StorageTile>();
                        tile.x = cGridX;
                        tile.y = cGridY;
                        tile.ownerGrid = customStorageGrid;

                        customStorageGrid.storageTiles.Add(tile);

                        var cPair = new CoordinateStorageTilePair();
                        cPair.coord = new Il2CppScheduleOne.Tiles.Coordinate(cGridX, cGridY);
                        cPair.tile = tile;
                        customStorageGrid.coordinateStorageTilePairs.Add(cPair);

                        cTileCount++;
                    }
                    DabLogger.Info(DabLogger.LogModule.FURNITURE,
                        $"[VisualSetup] Created StorageGrid with {cTileCount} tiles");

                    // Add StorageEntityVisualizer
                    var visualizer = go.AddComponent<StorageEntityVisualizer>();
                    var customGridsArray = new Il2CppReferenceArray<StorageGrid>(1);
                    customGridsArray[0] = customStorageGrid;
                    visualizer.StorageGrids = customGridsArray;
                    visualizer.ItemContainer = itemContainerGo.transform;
                    // A full refresh runs on every removal, so the remaining items are laid out
                    // again across the tiles.
                    visualizer.FullRefreshOnItemRemoved = true;

                    go.SetActive(wasActive);

                    DabLogger.Info(DabLogger.LogModule.FURNITURE,
                        $"[VisualSetup] Visualizer ready: footprint={visualizer.totalFootprintCapacity}, " +
                        $"freeTiles={customStorageGrid.UnoccupiedTileCount}, tiles={cTileCount}");
        }
    }

    [HarmonyPatch(typeof(StorageEntity), "SetStoredInstance")]
    private class StorageEntity_SetStoredInstance_LocalFix
    {
        private static bool Prefix(StorageEntity __instance, Il2CppFishNet.Connection.NetworkConnection conn, int itemSlotIndex, ItemInstance instance)
        {
            try
            {
                // If networked, let the vanilla behavior continue to avoid breaking multiplayer
                if (__instance.NetworkObject != null) return true;

                // An out-of-range slot index is ignored, and the original is still skipped.
                if (itemSlotIndex < 0 || itemSlotIndex >= __instance.ItemSlots.Count) return false;

                // Local single-player lightweight implementation
                if (instance != null)
                    __instance.ItemSlots[itemSlotIndex].SetStoredItem(instance, true);
                else
                    __instance.ItemSlots[itemSlotIndex].ClearStoredInstance(true);

                return false; // skip original to avoid network-only RPC call
            }
            catch
            {
                // Fallback: try direct local modification
                if (itemSlotIndex >= 0 && itemSlotIndex < __instance.ItemSlots.Count)
                {
                    if (instance != null)
                        __instance.ItemSlots[itemSlotIndex].SetStoredItem(instance, true);
                    else
                        __instance.ItemSlots[itemSlotIndex].ClearStoredInstance(true);
                }
                return false;
            }
        }
    }

    [HarmonyPatch(typeof(StorageEntity), "SetItemSlotQuantity")]
    private class StorageEntity_SetItemSlotQuantity_LocalFix
    {
        private static bool Prefix(StorageEntity __instance, int itemSlotIndex, int quantity)
        {
            try
            {
                // This is the same rule as for SetStoredInstance: networked entities use the
                // original, and local ones set the quantity directly on the slot.
                if (__instance.NetworkObject != null) return true;

                if (itemSlotIndex < 0 || itemSlotIndex >= __instance.ItemSlots.Count) return false;

                __instance.ItemSlots[itemSlotIndex].SetQuantity(quantity, true);
                return false;
            }
            catch
            {
                if (itemSlotIndex >= 0 && itemSlotIndex < __instance.ItemSlots.Count)
                    __instance.ItemSlots[itemSlotIndex].SetQuantity(quantity, true);
                return false;
            }
        }
    }

    [HarmonyPatch(typeof(StorageEntity), "SendAccessor")]
    private class StorageEntity_SendAccessor_LocalFix
    {
        private static bool Prefix(StorageEntity __instance)
        {
            try
            {
                if (__instance.NetworkObject != null) return true;
                // Local entities skip the original entirely, even when an exception is thrown.
                return false; // No local network accessor when local
            }
            catch { return false; }
        }
    }

    // Safety net: some dealer saves store more items than their current inventory has slots.
    // LOAD-TIME ONLY: grow a dealer's inventory to fit before load so every saved item is kept.
    // Slots are appended with the vanilla parameterless ctor.
    [HarmonyPatch(typeof(Il2CppScheduleOne.Persistence.Datas.DeserializedItemSet), "LoadTo")]
    private class Dealer_DeserializedItemSet_LoadTo_Patch
    {
        private static void Prefix(Il2CppScheduleOne.Persistence.Datas.DeserializedItemSet __instance, Il2CppSystem.Collections.Generic.List<ItemSlot> slots)
        {
            try
            {
                // Nothing to grow when the save holds no more items than there are slots. The
                // empty-slots case returns next, because the owner is found through slot zero and
                // an empty list has no owner to find.
                if (__instance.Items == null || __instance.Items.Length <= slots.Count) return;
                if (slots.Count == 0) return;

                // Find the owner inventory via any existing slot, and confirm it's a dealer.
                ItemSlot sample = slots[0];
                if (sample?.SlotOwner == null) return;

                NPCInventory inv = null;
                // TryCast can throw on a foreign Il2Cpp object, so a failed cast is treated like a
                // null result and the set is left alone.
                try { inv = sample.SlotOwner.TryCast<NPCInventory>(); } catch { }
                if (inv == null) return;

                Dealer dealer = null;
                try
                {
                    GameObject invGo = inv.gameObject;
                    if (invGo != null)
                    {
                        // The Dealer component may sit on the inventory's own object or on one of
                        // its parents, so both are checked. Inventories that do not belong to a
                        // dealer are never grown.
                        dealer = invGo.GetComponent<Dealer>();
                        if (dealer == null)
                            dealer = invGo.GetComponentInParent<Dealer>();
                    }
                }
                catch { }
                if (dealer == null) return;

                // The shortfall is taken once, before any slot is added, so the loop runs a fixed
                // number of times even while slots.Count changes.
                int extra = __instance.Items.Length - slots.Count;
                int added = 0;
                for (int i = 0; i < extra; i++)
                {
                    try
                    {
                        var newSlot = new ItemSlot();
                        // Only SetSlotOwner links the new slot to the inventory. The log below
                        // reads slots.Count after the loop, so its count comes from that call and
                        // not from this loop. Example: 12 saved items and 8 slots give extra = 4,
                        // and the log then reads "+4 slots (now 12)".
                        newSlot.SetSlotOwner(inv.Cast<IItemSlotOwner>());
                        added++;
                    }
                    catch { break; } // Don't crash if SetSlotOwner rejects it
                }
                if (added > 0)
                {
                    DabLogger.Info(DabLogger.LogModule.DEALER, $"Expanded dealer '{dealer.gameObject.name}' inventory: +{added} slots (now {slots.Count}) to fit {__instance.Items.Length} saved items");
                }
            }
            catch (Exception e)
            {
                DabLogger.Minor(DabLogger.LogModule.DEALER, "DeserializedItemSet.LoadTo Prefix error: " + e.Message);
            }
        }
    }

    // Patch: Log every completed deal to the website Activity Log.
    // Postfix fires on EVERY outcome, so the finalized outcome is checked explicitly.
    [HarmonyPatch(typeof(Customer), "ProcessHandover")]
    private class Customer_ProcessHandover_Patch
    {
        private static void Postfix(Customer __instance, Il2CppScheduleOne.UI.Handover.HandoverScreen.EHandoverOutcome outcome, Contract contract, Il2CppSystem.Collections.Generic.List<ItemInstance> items, bool handoverByPlayer)
        {
            try
            {
                // The postfix runs for every outcome, so only a finalized hand-over is reported.
                if (outcome != Il2CppScheduleOne.UI.Handover.HandoverScreen.EHandoverOutcome.Finalize) return;
                if (!handoverByPlayer) return; // player must physically hold the product
                if (contract == null) return;

                float grossRevenue = contract.Payment;
                // Without a product list, the deal is reported as "Unknown".
                string product = contract.ProductList?.GetCommaSeperatedString() ?? "Unknown";
                // The match stays 0 when there are no items or the match check throws. Clamp01
                // keeps the reported value between 0 and 1.
                float matchClamp = 0f;
                if (items != null)
                {
                    try
                    {
                        int qualityCount;
                        matchClamp = Mathf.Clamp01(contract.GetProductListMatch(items, out qualityCount));
                    }
                    catch (Exception) { }
                }

                // Any failure here is logged as minor and swallowed, so the hand-over flow itself
                // is not interrupted.
                WebApiClient.PostDealActivity(product, grossRevenue, matchClamp);
            }
            catch (Exception e)
            {
                DabLogger.Minor(DabLogger.LogModule.DEALER, "Deal activity post failed: " + e.Message);
            }
        }
    }

    private IEnumerator DelayedAutoLogin()
    {
        // Auto-login waits half a second before it runs. A failure is only logged, and the attempt
        // is not retried here.
        yield return new WaitForSeconds(0.5f);
        try
        {
            _controller?.TryAutoLogin();
        }
        catch (Exception e)
        {
            DabLogger.Minor(DabLogger.LogModule.INIT, "Auto-login attempt failed: " + e.Message);
        }
    }
}

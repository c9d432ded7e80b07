using MelonLoader;
using HarmonyLib;
using UnityEngine;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.UI.Phone.Messages;
using SteamworksFacepunch = global::Steamworks;
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Security.Cryptography;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.BankApp;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money.BankAccounts;
using Il2CppTMPro;
using Il2CppScheduleOne.PlayerScripts;
using CursorLockMode = UnityEngine.CursorLockMode;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Quests;
using Il2CppFishNet;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Persistence.Loaders;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Money.BankAccounts.Encryption;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.Networking.SteamP2P;

namespace DradeNor;
public partial class Main : MelonMod
{
    [HarmonyPatch(typeof(Il2CppScheduleOne.NPCs.Behaviour.BrickPressBehaviour), "IsAtStation")]
    private class BrickPressBehaviour_IsAtStation_Patch
    {
        static void Postfix(Il2CppScheduleOne.NPCs.Behaviour.BrickPressBehaviour __instance, ref bool __result)
        {
            // Only apply when smart pathfinding is enabled and NPC wasn't already at station
            if (!BankController.SmartPathfindingEnabled || __result) return;

            try
            {
                // Check if NPC is close to destination and reasonably stopped
                var npc = __instance.Npc;
                var agent = npc?.Movement?.Agent;
                // pathPending is checked first because remainingDistance is not meaningful until
                // the path has been computed. isOnNavMesh guards the same read for an agent that
                // has no position on the mesh.
                if (agent != null && agent.isOnNavMesh && !agent.pathPending)
                {
                    // If close to destination and moving slowly, consider "at station"
                    if (agent.remainingDistance < 1.5f && agent.velocity.magnitude < 0.3f)
                    {
                        __result = true;
                    }
                }
            }
            catch { }
        }
    }
    [HarmonyPatch(typeof(Il2CppScheduleOne.NPCs.Behaviour.StartLabOvenBehaviour), "IsAtStation")]
    private class StartLabOvenBehaviour_IsAtStation_Patch
    {
        static void Postfix(Il2CppScheduleOne.NPCs.Behaviour.StartLabOvenBehaviour __instance, ref bool __result)
        {
            // Only apply when smart pathfinding is enabled and NPC wasn't already at station
            if (!BankController.SmartPathfindingEnabled || __result) return;

            try
            {
                // Check if NPC is close to destination and reasonably stopped
                var npc = __instance.Npc;
                var agent = npc?.Movement?.Agent;
                if (agent != null && agent.isOnNavMesh && !agent.pathPending)
                {
                    // If close to destination and moving slowly, consider "at station"
                    if (agent.remainingDistance < 1.5f && agent.velocity.magnitude < 0.3f)
                    {
                        __result = true;
                    }
                }
            }
            catch { }
        }
    }
    [HarmonyPatch(typeof(Il2CppScheduleOne.NPCs.Behaviour.FinishLabOvenBehaviour), "IsAtStation")]
    private class FinishLabOvenBehaviour_IsAtStation_Patch
    {
        static void Postfix(Il2CppScheduleOne.NPCs.Behaviour.FinishLabOvenBehaviour __instance, ref bool __result)
        {
            // Only apply when smart pathfinding is enabled and NPC wasn't already at station
            if (!BankController.SmartPathfindingEnabled || __result) return;

            try
            {
                // Check if NPC is close to destination and reasonably stopped
                var npc = __instance.Npc;
                var agent = npc?.Movement?.Agent;
                if (agent != null && agent.isOnNavMesh && !agent.pathPending)
                {
                    // If close to destination and moving slowly, consider "at station"
                    if (agent.remainingDistance < 1.5f && agent.velocity.magnitude < 0.3f)
                    {
                        __result = true;
                    }
                }
            }
            catch { }
        }
    }
    [HarmonyPatch(typeof(Il2CppScheduleOne.NPCs.Behaviour.StartChemistryStationBehaviour), "IsAtStation")]
    private class StartChemistryStationBehaviour_IsAtStation_Patch
    {
        static void Postfix(Il2CppScheduleOne.NPCs.Behaviour.StartChemistryStationBehaviour __instance, ref bool __result)
        {
            // Only apply when smart pathfinding is enabled and NPC wasn't already at station
            if (!BankController.SmartPathfindingEnabled || __result) return;

            try
            {
                // Check if NPC is close to destination and reasonably stopped
                var npc = __instance.Npc;
                var agent = npc?.Movement?.Agent;
                if (agent != null && agent.isOnNavMesh && !agent.pathPending)
                {
                    // If close to destination and moving slowly, consider "at station"
                    if (agent.remainingDistance < 1.5f && agent.velocity.magnitude < 0.3f)
                    {
                        __result = true;
                    }
                }
            }
            catch { }
        }
    }
    [HarmonyPatch(typeof(Il2CppScheduleOne.NPCs.Behaviour.StartMixingStationBehaviour), "IsAtStation")]
    private class StartMixingStationBehaviour_IsAtStation_Patch
    {
        static void Postfix(Il2CppScheduleOne.NPCs.Behaviour.StartMixingStationBehaviour __instance, ref bool __result)
        {
            // Only apply when smart pathfinding is enabled and NPC wasn't already at station
            if (!BankController.SmartPathfindingEnabled || __result) return;

            try
            {
                // Check if NPC is close to destination and reasonably stopped
                var npc = __instance.Npc;
                var agent = npc?.Movement?.Agent;
                if (agent != null && agent.isOnNavMesh && !agent.pathPending)
                {
                    // If close to destination and moving slowly, consider "at station"
                    if (agent.remainingDistance < 1.5f && agent.velocity.magnitude < 0.3f)
                    {
                        __result = true;
                    }
                }
            }
            catch { }
        }
    }
    [HarmonyPatch(typeof(Il2CppScheduleOne.NPCs.Behaviour.StartCauldronBehaviour), "IsAtStation")]
    private class StartCauldronBehaviour_IsAtStation_Patch
    {
        static void Postfix(Il2CppScheduleOne.NPCs.Behaviour.StartCauldronBehaviour __instance, ref bool __result)
        {
            // Only apply when smart pathfinding is enabled and NPC wasn't already at station
            if (!BankController.SmartPathfindingEnabled || __result) return;

            try
            {
                // Check if NPC is close to destination and reasonably stopped
                var npc = __instance.Npc;
                var agent = npc?.Movement?.Agent;
                if (agent != null && agent.isOnNavMesh && !agent.pathPending)
                {
                    // If close to destination and moving slowly, consider "at station"
                    if (agent.remainingDistance < 1.5f && agent.velocity.magnitude < 0.3f)
                    {
                        __result = true;
                    }
                }
            }
            catch { }
        }
    }
    [HarmonyPatch(typeof(Il2CppScheduleOne.NPCs.Behaviour.DisposeTrashBagBehaviour), "IsAtDestination")]
    private class DisposeTrashBagBehaviour_IsAtDestination_Patch
    {
        static void Postfix(Il2CppScheduleOne.NPCs.Behaviour.DisposeTrashBagBehaviour __instance, ref bool __result)
        {
            // Only apply when smart pathfinding is enabled and NPC wasn't already at destination
            if (!BankController.SmartPathfindingEnabled || __result) return;

            try
            {
                // Check if NPC is close to destination and reasonably stopped
                var npc = __instance.Npc;
                var agent = npc?.Movement?.Agent;
                if (agent != null && agent.isOnNavMesh && !agent.pathPending)
                {
                    // If close to destination and moving slowly, consider "at destination"
                    if (agent.remainingDistance < 1.5f && agent.velocity.magnitude < 0.3f)
                    {
                        __result = true;
                    }
                }
            }
            catch { }
        }
    }
    [HarmonyPatch(typeof(Il2CppScheduleOne.NPCs.Behaviour.GrowContainerBehaviour), "IsAtGrowContainer")]
    private class GrowContainerBehaviour_IsAtGrowContainer_Patch
    {
        static void Postfix(Il2CppScheduleOne.NPCs.Behaviour.GrowContainerBehaviour __instance, ref bool __result)
        {
            // Only apply when smart pathfinding is enabled and NPC wasn't already at the container
            if (!BankController.SmartPathfindingEnabled || __result) return;

            try
            {
                // Check if NPC is close to destination and reasonably stopped
                var npc = __instance.Npc;
                var agent = npc?.Movement?.Agent;
                if (agent != null && agent.isOnNavMesh && !agent.pathPending)
                {
                    // If close to destination and moving slowly, consider "at grow container"
                    if (agent.remainingDistance < 1.5f && agent.velocity.magnitude < 0.3f)
                    {
                        __result = true;
                    }
                }
            }
            catch { }
        }
    }
    [HarmonyPatch(typeof(Il2CppScheduleOne.NPCs.Behaviour.GrowContainerBehaviour), "IsAtSupplies")]
    private class GrowContainerBehaviour_IsAtSupplies_Patch
    {
        static void Postfix(Il2CppScheduleOne.NPCs.Behaviour.GrowContainerBehaviour __instance, ref bool __result)
        {
            // Only apply when smart pathfinding is enabled and NPC wasn't already at supplies
            if (!BankController.SmartPathfindingEnabled || __result) return;

            try
            {
                // Check if NPC is close to destination and reasonably stopped
                var npc = __instance.Npc;
                var agent = npc?.Movement?.Agent;
                if (agent != null && agent.isOnNavMesh && !agent.pathPending)
                {
                    // If close to destination and moving slowly, consider "at supplies"
                    if (agent.remainingDistance < 1.5f && agent.velocity.magnitude < 0.3f)
                    {
                        __result = true;
                    }
                }
            }
            catch { }
        }
    }
    [HarmonyPatch(typeof(Il2CppScheduleOne.GameTime.TimeManager), "SetTime")]
    private class TimeManager_SetTime_SleepPatch
    {
        /// <summary>
        /// This runs after every SetTime call, not only after sleeping. Each run scans all
        /// employees, but only those off the mesh are moved.
        /// </summary>
        static void Postfix()
        {
            if (!BankController.SmartPathfindingEnabled) return;
            // After sleeping, proactively snap off-mesh employees to the NavMesh so they're ready
            try
            {
                var emp = NetworkSingleton<EmployeeManager>.Instance;
                var allEmployees = emp?.AllEmployees;
                if (allEmployees == null) return;
                foreach (var employee in allEmployees)
                {
                    if (employee == null) continue;
                    try
                    {
                        var agent = employee.Movement?.Agent;
                        if (agent == null) continue;
                        // Agents already on the mesh are left where they are, so workers standing
                        // normally are never teleported.
                        if (!agent.isOnNavMesh)
                        {
                            // The search radius is 10 units. A worker farther than that from any
                            // walkable point stays where it is, because SamplePosition returns
                            // false.
                            if (UnityEngine.AI.NavMesh.SamplePosition(employee.transform.position, out var hit, 10f, UnityEngine.AI.NavMesh.AllAreas))
                            {
                                // Warp goes through Movement rather than setting the transform
                                // directly, so the agent is placed onto the mesh at the sampled
                                // point.
                                employee.Movement.Warp(hit.position);
                            }
                        }
                    }
                    catch { /* Ignore per-employee errors */ }
                }
            }
            catch { /* Ignore wider errors */ }
        }
    }
    [HarmonyPatch(typeof(Il2CppScheduleOne.Building.BuildManager), "StartBuilding")]
    class BuildManager_StartBuilding_FurnitureFix
    {
        /// <summary>
        /// This runs after the build handler is created. It only touches children whose names start
        /// with "CustomFurniture_", so the game's own ghosts are left as they are.
        /// </summary>
        static void Postfix(Il2CppScheduleOne.Building.BuildManager __instance)
        {
            try
            {
                var handler = __instance.currentBuildHandler;
                if (handler == null) return;

                // Fix ONLY our custom furniture ghosts
                for (int i = 0; i < handler.transform.childCount; i++)
                {
                    var child = handler.transform.GetChild(i);
                    if (child.gameObject.name.StartsWith("CustomFurniture_"))
                    {
                        // Ensure ghost is active and at correct position
                        if (!child.gameObject.activeSelf)
                        {
                            child.gameObject.SetActive(true);
                            DabLogger.Info(DabLogger.LogModule.FURNITURE, "[GhostFix] Activated inactive ghost model");
                        }
                        // The ghost is pinned to the handler's origin so the preview sits on the
                        // placement point.
                        child.localPosition = UnityEngine.Vector3.zero;
                        
                        var whiteMat = __instance.ghostMaterial_White;
                        if (whiteMat != null)
                            __instance.ApplyMaterial(child.gameObject, whiteMat, true);
                        
                        DabLogger.Info(DabLogger.LogModule.FURNITURE,
                            $"[GhostFix] Fixed ghost: pos={child.localPosition}, active={child.gameObject.activeSelf}");
                    }
                }
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.FURNITURE,
                    $"[GhostFix] Error: {ex.Message}");
            }
        }
    }

    [HarmonyPatch(typeof(Il2CppScheduleOne.Building.BuildManager), "CreateGridItem")]
    private partial class BuildManager_CreateGridItem_StorageFix
    {
        static void Postfix(Il2CppScheduleOne.EntityFramework.GridItem __result,
            Il2CppScheduleOne.ItemFramework.ItemInstance item,
            Il2CppScheduleOne.Tiles.Grid grid,
            UnityEngine.Vector2 originCoordinate,
            int rotation, string guid)
        {
            try
            {
                if (__result == null || item == null || item.Definition == null) return;
                string id = item.Definition.ID;
                // Only catalog items with IDs starting with "dab_" are handled here. Every other
                // placed item returns untouched.
                if (string.IsNullOrEmpty(id) || !id.StartsWith("dab_")) return;

                var entryOpt = CustomFurnitureManager.GetCatalogEntry(id);
                if (entryOpt == null) return;
                var entry = entryOpt.Value;

                var placedObj = __result.gameObject;

                // Check if it has StorageEntity (the rack/bin)
                var se = placedObj.GetComponent<Il2CppScheduleOne.Storage.StorageEntity>();
                // A placed copy without a StorageEntity is logged and skipped. No storage settings
                // are added to it.
                if (se == null)
                {
                    DabLogger.Minor(DabLogger.LogModule.FURNITURE,
                        $"[StorageFix] No StorageEntity on placed copy for '{entry.DisplayName}'");
                    return;
                }

                // Entity settings are written before the slot check so any slots created below
                // belong to an entity that already has the catalog slot count and full access.
                se.SlotCount = entry.StorageSlots;
                se.MaxAccessDistance = 6f;
                se.StorageEntityName = entry.DisplayName;
                se.AccessSettings = Il2CppScheduleOne.Storage.StorageEntity.EAccessSettings.Full;
                se.DisplayRowCount = 1;

                // Force the ItemSlots to be created now (since Awake may have initialized with count=0)
                if (se.ItemSlots == null || se.ItemSlots.Count == 0)
                {
                    DabLogger.Info(DabLogger.LogModule.FURNITURE,
                        $"[StorageFix] ItemSlots empty on placed copy — creating {entry.StorageSlots} slots manually");
                    for (int si = 0; si < entry.StorageSlots; si++)
                    {
                        var slot = new Il2CppScheduleOne.ItemFramework.ItemSlot();
                        slot.onItemDataChanged = new System.Action(se.ContentsChanged);
                        // Each new slot is attached to the entity through SetSlotOwner.
                        // onItemDataChanged is wired to ContentsChanged so item changes in the
                        // slot reach the entity.
                        slot.SetSlotOwner(se.Cast<Il2CppScheduleOne.ItemFramework.IItemSlotOwner>());
                    }
                    // The sibling set is built over the entity's ItemSlots after all slots have
                    // been added, so it covers the full set. With a StorageSlots value of zero the
                    // loop adds nothing.
                    new Il2CppScheduleOne.ItemFramework.ItemSlotSiblingSet(se.ItemSlots);
                }

                DabLogger.Info(DabLogger.LogModule.FURNITURE,
                    $"[StorageFix] Placed '{entry.DisplayName}': active={placedObj.activeSelf}, " +
                    $"ItemSlots={se.ItemSlots.Count}");

                // Ensure StorageEntityInteractable is present
                if (placedObj.GetComponent<Il2CppScheduleOne.Storage.StorageEntityInteractable>() == null)
                {
                    var ssEntity = placedObj.AddComponent<Il2CppScheduleOne.Storage.StorageEntityInteractable>();
                    ssEntity.message = "Access Storage";
                }

                // Visual setup has its own catch so that a visual failure does not undo the
                // storage configuration above. The log text says storage still works.
                try
                {
                    SetupStorageVisuals(placedObj, se, entry);
                }
                catch (Exception ex2)
                {
                    DabLogger.Minor(DabLogger.LogModule.FURNITURE,
                        $"[StorageFix] Visual setup failed (storage still works): {ex2.Message}");
                }
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.FURNITURE,
                    $"[StorageFix] Postfix error: {ex.Message}\n{ex.StackTrace}");
            }
        }
    }
}

/*
 * Speeds up employee pickup work, watches employees for signs of being stuck and tries to free
 * them, and replaces the main-menu backdrop with an embedded image. MonitorBotanistTaskSpeed and
 * CheckEmployeesForStuck each walk EmployeeManager.AllEmployees and keep per-GUID state in static
 * collections that last between calls, so they only make progress when called again and again. For
 * the menu, ReplaceMainMenuBackgroundDelayed waits a few frames and then calls
 * ReplaceMainMenuBackground. That method loads the embedded JPEG and hangs a textured quad in
 * front of the menu camera through ApplyMainMenuWorldBackground and CreateMenuBackgroundMaterial.
 * It fades the vanilla image out only when that quad was placed. DumpMainMenuHierarchy just logs
 * the active scene tree.
 */
using MelonLoader;
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Reflection;
using TMPro;
using Il2CppEasyPoly;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI.Phone.Messages;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Console;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Music;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Managing;
using Il2CppScheduleOne.Rendering;
using Il2CppScheduleOne.Core.Settings;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.ItemFramework;

namespace DradeNor
{
    public partial class Main : MelonMod
    {
        // Per-employee state of the employee AI, keyed by employee GUID.
        private static readonly Dictionary<string, BotanistActionTracker> _botanistActionTrackers = new Dictionary<string, BotanistActionTracker>();
        /// <summary>
        /// GUIDs that CheckEmployeesForStuck treats as already collision-fixed; it only reads this
        /// set and calls ApplyCollisionFix while a GUID is absent.
        /// </summary>
        private static readonly HashSet<string> _collisionFixedEmployees = new HashSet<string>();
        /// <summary>
        /// GUIDs for which RepairBehaviourStack has been tried; a GUID is added before the call, so
        /// each employee gets one try even if that call throws.
        /// </summary>
        private static readonly HashSet<string> _behaviourStackRepaired = new HashSet<string>();
        /// <summary>
        /// Stuck-detection baseline per employee GUID, created on the first tick an employee is
        /// seen with stuck recovery enabled.
        /// </summary>
        private static readonly Dictionary<string, EmployeeStuckState> _employeeStuckStates = new Dictionary<string, EmployeeStuckState>();

        /// <summary>One sped-up pickup action of a worker; Time.time based.</summary>
        private class BotanistActionTracker
        {
            /// <summary>
            /// Time.time when this pickup was first seen; the force-complete deadline is measured
            /// from here.
            /// </summary>
            public float ActionStartTime;
            /// <summary>
            /// Unscaled duration reported by GetActionDuration; divided by the multiplier to get
            /// the sped-up deadline.
            /// </summary>
            public float OriginalWaitTime;
            /// <summary>
            /// True once the pickup ended on its own or was force-completed; a completed tracker is
            /// replaced by a fresh one on the next pickup.
            /// </summary>
            public bool Completed;
        }

        /// <summary>What the stuck check last saw of a worker; Time.unscaledTime based.</summary>
        private class EmployeeStuckState
        {
            /// <summary>
            /// Position baseline; it moves only when the employee has shifted at least 0.5 units,
            /// or is working, off shift or recovered.
            /// </summary>
            public Vector3 LastPosition;
            /// <summary>
            /// When LastPosition was last reset; both the 120 s inactivity check and the 20 s agent
            /// check measure from this.
            /// </summary>
            public float LastPositionTime;
            /// <summary>
            /// Name of the active behaviour last seen; null until the first comparison.
            /// </summary>
            public string LastBehaviourName;
            /// <summary>
            /// When the behaviour name last changed; the 180 s state timeout measures from here.
            /// </summary>
            public float LastBehaviourChangeTime;
            /// <summary>
            /// Escalation step for AttemptRecovery: 1 resets the path, 2 also warps, 3 or more
            /// warps and pushes, then resets to 0.
            /// </summary>
            public int RecoveryAttempts;
            /// <summary>
            /// Unscaled time of the last recovery; AttemptRecovery ignores calls within 10 s of it.
            /// </summary>
            public float LastRecoveryTime;
        }

        /// <summary>
        /// Monitors NPCs with modified task speed and ensures actions complete.
        /// If an NPC's action takes too long (speed modifier applied), we force-complete it.
        /// </summary>
        static void MonitorBotanistTaskSpeed()
        {
            // Everything is wrapped so a failure on one tick stops that tick silently instead of
            // reaching the caller.
            try
            {
                var mgr = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Employees.EmployeeManager>.Instance;
                if (mgr == null || mgr.AllEmployees == null) return;

                // Uses scaled Time.time, so pausing or slowing game time also stretches the forced
                // deadline.
                float now = Time.time;
                // Removals are collected here and applied after the employee loop.
                var toRemove = new List<string>();

                foreach (var emp in mgr.AllEmployees)
                {
                    if (emp == null) continue;
                    string guid;
                    // GUID access can throw on a half-destroyed Il2Cpp object; such employees are
                    // skipped for this tick.
                    try { guid = emp.GUID.ToString(); } catch { continue; }
                    if (string.IsNullOrEmpty(guid)) continue;

                    // Employees with no multiplier, or a multiplier of 1 or less, are skipped
                    // entirely, including animator and tracker handling.
                    if (!BankController.BotanistTaskSpeedMultipliers.TryGetValue(guid, out float mult) || mult <= 1.0f)
                        continue; // No speed modifier or normal speed

                    // Check if this NPC is doing a grow container action
                    var activeBehaviour = emp.Behaviour?.activeBehaviour;
                    // TryCast yields null when the active behaviour is some other type, which
                    // sends the employee into the not-growing branch.
                    var growBehaviour = activeBehaviour?.TryCast<Il2CppScheduleOne.NPCs.Behaviour.GrowContainerBehaviour>();
                    // Leaving grow work drops the tracker and restores animator speed; without a
                    // tracker there is nothing to undo.
                    if (growBehaviour == null)
                    {
                        // This NPC is not doing a grow container action, remove tracker
                        if (_botanistActionTrackers.ContainsKey(guid))
                        {
                            // Reset Animator speed
                            try
                            {
                                var anim = emp.GetComponentInChildren<Animator>();
                                if (anim != null) anim.speed = 1f;
                            } catch { }
                            toRemove.Add(guid);
                        }
                        continue;
                    }

                    // Check what action they're in
                    Il2CppScheduleOne.NPCs.Behaviour.GrowContainerBehaviour.EState currentState;
                    // Reading the private state can fail on a stale object; the employee is then
                    // left alone this tick.
                    try { currentState = growBehaviour._currentState; } catch { continue; }

                    // Any grow state other than Pickup ends the sped-up window: the animator
                    // returns to normal speed and a live tracker is marked completed but kept.
                    if (currentState != GrowContainerBehaviour.EState.Pickup)
                    {
                        // Not in a pickup action, reset animator speed
                        try
                        {
                            var anim = emp.GetComponentInChildren<Animator>();
                            if (anim != null && anim.speed != 1f) anim.speed = 1f;
                        } catch { }

                        // Keeping the completed tracker, rather than removing it, lets the next
                        // Pickup start a fresh one through the Completed test below.
                        if (_botanistActionTrackers.TryGetValue(guid, out var existing))
                        {
                            // Mark as completed if we were tracking
                            if (!existing.Completed)
                                existing.Completed = true;
                        }
                        continue;
                    }

                    // They're in pickup - track when this action started
                    if (!_botanistActionTrackers.TryGetValue(guid, out var tracker) || tracker.Completed)
                    {
                        // Get the original wait time
                        float originalWaitTime;
                        // If the duration cannot be read, no tracker is made and the animator is
                        // untouched, so the next tick tries again.
                        try { originalWaitTime = growBehaviour.GetActionDuration(); } catch { continue; }

                        // Start time is this tick, so the deadline counts from when the monitor
                        // first noticed the pickup, not from when the game began it.
                        _botanistActionTrackers[guid] = new BotanistActionTracker
                        {
                            ActionStartTime = now,
                            OriginalWaitTime = originalWaitTime,
                            Completed = false
                        };

                        // Apply the animator speed
                        try
                        {
                            var anim = emp.GetComponentInChildren<Animator>();
                            // The animation plays mult times faster so it lines up with the
                            // shortened deadline; e.g. mult 2 plays at double speed.
                            if (anim != null) anim.speed = mult;
                        } catch { }
                        // The deadline is not checked on the tick the tracker is created.
                        continue;
                    }

                    // Already tracking this action - check if it's been too long (forced completion)
                    float scaledWaitTime = tracker.OriginalWaitTime / mult;
                    float elapsed = now - tracker.ActionStartTime;

                    // Reaching the deadline forces the outcome the game's own timer would have
                    // produced, then returns the worker to Idle.
                    if (elapsed >= scaledWaitTime)
                    {
                        // Time's up! Force complete the action to prevent stuck animations
                        tracker.Completed = true;
                        // Order matters: routines are stopped first so the game's own timer cannot
                        // also finish the action, then the action-stop and success handlers run,
                        // then the item is consumed.
                        try
                        {
                            // Stop any remaining routines in case the timer failed
                            growBehaviour.StopAllRoutines();

                            // Call the action success manually
                            growBehaviour.OnStopPerformAction();
                            // Both stay null if no suitable item is found; OnActionSuccess is then
                            // called with null and no slot is decremented.
                            ItemInstance itemToGive = null;
                            ItemSlot itemSlot = null;
                            try
                            {
                                // Asks the behaviour which item IDs the current grow container
                                // accepts and finds a botanist inventory slot holding one.
                                var suitableIDs = growBehaviour.GetRequiredItemSuitableIDs(growBehaviour._growContainer);
                                if (suitableIDs != null && suitableIDs.Length > 0)
                                {
                                    itemSlot = growBehaviour.GetItemSlotContainingRequiredItem(
                                        growBehaviour._botanist.Inventory.Cast<IItemSlotOwner>(), suitableIDs);
                                    // A one-unit copy is handed to the success handler; the slot
                                    // itself is reduced separately afterwards.
                                    if (itemSlot != null && itemSlot.ItemInstance != null)
                                        itemToGive = itemSlot.ItemInstance.GetCopy(1);
                                }
                            }
                            catch { }
                            growBehaviour.OnActionSuccess(itemToGive);
                            // Takes one unit from the slot only if it still holds some, matching
                            // the single unit passed on above.
                            try { if (itemSlot != null && itemSlot.Quantity > 0) itemSlot.ChangeQuantity(-1, false); } catch { }
                            // Setting Idle means the next tick takes the non-Pickup branch and
                            // leaves the completed tracker in place.
                            growBehaviour._currentState = GrowContainerBehaviour.EState.Idle;

                            var anim = emp.GetComponentInChildren<Animator>();
                            if (anim != null) anim.speed = 1f;

                            // Reports the unscaled duration, the real elapsed time and the
                            // multiplier, after the action has been finished.
                            BankContact.NotifyTaskSpeedComplete(emp.FirstName, tracker.OriginalWaitTime, elapsed, mult);
                        }
                        catch (System.Exception ex)
                        {
                            // Only logged; the tracker is already completed, so a failed force is
                            // not retried for this pickup.
                            DabLogger.Minor(DabLogger.LogModule.EMPLOYEE, $"[TaskSpeed] Force-complete failed for {emp.FirstName}: {ex.Message}");
                        }
                    }
                }

                // Clean up stale trackers
                foreach (var guid in toRemove)
                    _botanistActionTrackers.Remove(guid);
            }
            catch { }
        }

        // Helper: find employee by GUID string
        static Il2CppScheduleOne.Employees.Employee FindEmployeeByGuid(string guid)
        {
            // Linear scan over all employees comparing GUID strings; any exception yields null,
            // the same as not found.
            try
            {
                var mgr = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Employees.EmployeeManager>.Instance;
                if (mgr == null || mgr.AllEmployees == null) return null;
                foreach (var emp in mgr.AllEmployees)
                {
                    if (emp == null) continue;
                    // Exact, case-sensitive string match against the GUID's ToString form.
                    if (emp.GUID.ToString() == guid) return emp;
                }
            }
            catch { }
            return null;
        }

        // Check if an employee is actively performing work (not stuck)
        static bool IsEmployeeActivelyWorking(Il2CppScheduleOne.Employees.Employee emp)
        {
            // Used by the stuck check to suppress the position and behaviour timeouts; any
            // exception counts as not working.
            try
            {
                var behaviour = emp.Behaviour?.activeBehaviour;
                // No active behaviour counts as not working.
                if (behaviour == null) return false;

                // Check if it's a GrowContainerBehaviour and if actively performing
                var growBehaviour = behaviour.TryCast<Il2CppScheduleOne.NPCs.Behaviour.GrowContainerBehaviour>();
                if (growBehaviour != null)
                {
                    // If it's in the GrowContainer state, check if it's actively performing an action
                    var state = growBehaviour._currentState;
                    // For grow work, every state except Idle counts as working, e.g. Pickup.
                    return state != Il2CppScheduleOne.NPCs.Behaviour.GrowContainerBehaviour.EState.Idle;
                }

                // For harvester and other behaviours, check if they're supposed to be working
                // even if they appear stationary during long operations (e.g., harvesting)
                var typeName = "";
                // Falls back to an empty name on failure, which matches no substring below and so
                // yields false.
                try { typeName = behaviour.GetIl2CppType()?.Name ?? ""; } catch { }

                // Known working behaviour types that may appear stationary during active work
                if (typeName.Contains("GrowContainer") || typeName.Contains("SowSeed") || typeName.Contains("AddSoil") ||
                    typeName.Contains("ApplyAdditive") || typeName.Contains("Packaging") || typeName.Contains("MoveItem") ||
                    typeName.Contains("Harvest") || typeName.Contains("Water") || typeName.Contains("MixLiquid") ||
                    typeName.Contains("DryRack") || typeName.Contains("CashRegister") || typeName.Contains("LabOven") ||
                    typeName.Contains("Cauldron") || typeName.Contains("ChemStation") || typeName.Contains("BrickPress") ||
                    typeName.Contains("BagTrash") || typeName.Contains("EmptyTrash") || typeName.Contains("DisposeTrash") ||
                    typeName.Contains("FinishLabOven") || typeName.Contains("StartCauldron"))
                {
                    return true;
                }
            }
            catch { }
            return false;
        }



        static void CheckEmployeesForStuck()
        {
            // Only exceptions outside the per-employee helpers reach the logger below.
            try
            {
                var mgr = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Employees.EmployeeManager>.Instance;
                if (mgr == null || mgr.AllEmployees == null) return;

                foreach (var emp in mgr.AllEmployees)
                {
                    if (emp == null) continue;
                    string empGuid = null;
                    try { empGuid = emp.GUID.ToString(); } catch { continue; }
                    if (string.IsNullOrEmpty(empGuid)) continue;

                    // Apply collision fix once (on-demand from UI)
                    if (BankController.FixCollisionsEnabled && !_collisionFixedEmployees.Contains(empGuid))
                        ApplyCollisionFix(emp);

                    // Repair destroyed behaviour stack if needed (once per employee)
                    if (!_behaviourStackRepaired.Contains(empGuid))
                    {
                        // Added to the set before the repair call, so an employee whose repair
                        // throws is still not tried again.
                        _behaviourStackRepaired.Add(empGuid);
                        try { RepairBehaviourStack(emp); } catch { }
                    }

                    // --- Enhanced Stuck Detection & Recovery ---
                    if (BankController.StuckRecoveryEnabled)
                    {
                        // The first sighting only records a baseline; with no earlier sample there
                        // is nothing to compare against.
                        if (!_employeeStuckStates.TryGetValue(empGuid, out var state))
                        {
                            state = new EmployeeStuckState
                            {
                                LastPosition = emp.transform.position,
                                LastPositionTime = Time.unscaledTime,
                                LastBehaviourChangeTime = Time.unscaledTime,
                                RecoveryAttempts = 0,
                                LastRecoveryTime = 0f
                            };
                            _employeeStuckStates[empGuid] = state;
                            continue; // No need to check on the first tick
                        }

                        var isWorking = IsEmployeeActivelyWorking(emp);
                        var canWork = false;
                        // If CanWork throws, the employee is treated as unable to work, which
                        // favours the off-shift reset below.
                        try { canWork = emp.CanWork(); } catch { }

                        // Do not evaluate stuck if they are legitimately on a break outside their shift
                        var isWaitingOutside = false;
                        try
                        {
                            var activeBehaviour = emp.Behaviour?.activeBehaviour;
                            // Reference comparison against the employee's WaitOutside behaviour
                            // marks the outside-waiting case.
                            if (activeBehaviour != null && activeBehaviour == emp.WaitOutside)
                                isWaitingOutside = true;
                        }
                        catch { }

                        // Reduces to: cannot work and (waiting outside or not working). Example:
                        // an off-shift worker idling on the spot has all timers restarted here, so
                        // the two-minute window only opens once they may work again.
                        if ((isWaitingOutside && !canWork) || (!isWorking && !canWork))
                        {
                            // Reset tracking while off-shift, waiting outside, or break
                            state.LastPosition = emp.transform.position;
                            state.LastPositionTime = Time.unscaledTime;
                            state.RecoveryAttempts = 0;
                            continue;
                        }

                        bool needsRecovery = false;
                        string recoveryReason = "";
                        // Agent may be null when Movement is missing; each agent check below
                        // requires it.
                        var agent = emp.Movement?.Agent;

                        // 1. NavMeshAgent Off Mesh
                        if (agent != null && !agent.isOnNavMesh)
                        {
                            needsRecovery = true;
                            recoveryReason = "OffNavMesh";
                        }

                        // 2. True Position Inactivity (only when not actively working)
                        if (!needsRecovery && !isWorking)
                        {
                            // Moves under 0.5 units keep the old baseline and let the clock run; a
                            // larger move restarts the baseline at the new spot.
                            if (Vector3.Distance(emp.transform.position, state.LastPosition) < 0.5f)
                            {
                                // Example: standing within 0.5 units of the baseline from t=10 s
                                // to past t=130 s triggers Inactivity.
                                if (Time.unscaledTime - state.LastPositionTime > 120f) // 2 mins
                                {
                                    needsRecovery = true;
                                    recoveryReason = "Inactivity";
                                }
                            }
                            else
                            {
                                state.LastPosition = emp.transform.position;
                                state.LastPositionTime = Time.unscaledTime;
                            }
                        }
                        else if (!needsRecovery && isWorking)
                        {
                            // Update last position while working just to prevent false triggers immediately after waking up
                            state.LastPosition = emp.transform.position;
                            state.LastPositionTime = Time.unscaledTime;
                        }

                        // 3. Stuck in a State
                        var currentBehaviourName = "";
                        // Uses the Unity object name of the behaviour, not its type name; an empty
                        // name skips the state timeout.
                        try { currentBehaviourName = emp.Behaviour?.activeBehaviour?.name ?? ""; } catch { }

                        // Staying in one behaviour name for over 180 s while not working triggers
                        // StateTimeout; a name change restarts the clock.
                        if (!needsRecovery && !isWorking && !string.IsNullOrEmpty(currentBehaviourName))
                        {
                            if (currentBehaviourName == state.LastBehaviourName)
                            {
                                if (Time.unscaledTime - state.LastBehaviourChangeTime > 180f) // 3 mins
                                {
                                    needsRecovery = true;
                                    recoveryReason = "StateTimeout";
                                }
                            }
                            else
                            {
                                state.LastBehaviourName = currentBehaviourName;
                                state.LastBehaviourChangeTime = Time.unscaledTime;
                            }
                        }
                        else if (!string.IsNullOrEmpty(currentBehaviourName) && currentBehaviourName != state.LastBehaviourName)
                        {
                            state.LastBehaviourName = currentBehaviourName;
                            state.LastBehaviourChangeTime = Time.unscaledTime;
                        }

                        // 4. NavMeshAgent Pathing Stuck (trying to path but not moving)
                        if (!needsRecovery && !isWorking && agent != null && agent.isOnNavMesh && agent.hasPath && !agent.pathPending)
                        {
                            if (agent.velocity.magnitude < 0.1f && agent.remainingDistance > 1f)
                            {
                                // Only trigger if they've been stuck for a bit
                                if (Time.unscaledTime - state.LastPositionTime > 20f)
                                {
                                    needsRecovery = true;
                                    recoveryReason = "AgentStuck";
                                }
                            }
                        }

                        // Only the first reason found is passed on, in the order off-mesh,
                        // inactivity, state timeout, agent stuck.
                        if (needsRecovery)
                        {
                            AttemptRecovery(emp, state, recoveryReason);
                        }
                        else
                        {
                            // Reset recovery attempts if they've started progressing forward
                            state.RecoveryAttempts = 0;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.EMPLOYEE, $"[StuckCheck] Error: {ex.Message}");
            }
        }

        static void RepairBehaviourStack(Il2CppScheduleOne.Employees.Employee emp)
        {
        }

        static void AttemptRecovery(Il2CppScheduleOne.Employees.Employee emp, EmployeeStuckState state, string reason)
        {
            // Rate limit: calls within 10 s of the last attempt are ignored without counting as an
            // attempt.
            if (Time.unscaledTime - state.LastRecoveryTime < 10f) return;

            state.LastRecoveryTime = Time.unscaledTime;
            // Counted before acting, so a throw below still uses up this step.
            state.RecoveryAttempts++;

            string empName = "?";
            try { empName = emp.FirstName; } catch { }

            try
            {
                // Each step sends its notice before acting, so the notice goes out even if the
                // action then fails.
                if (state.RecoveryAttempts == 1)
                {
                    BankContact.NotifyStuckRecovery(empName, 1, reason);
                    // First attempt: Reset NavMesh path
                    var agent = emp.Movement?.Agent;
                    // ResetPath needs the agent on the NavMesh; off the mesh this first step only
                    // notifies.
                    if (agent != null && agent.isOnNavMesh)
                        agent.ResetPath();
                }
                else if (state.RecoveryAttempts == 2)
                {
                    BankContact.NotifyStuckRecovery(empName, 2, reason);
                    // Second attempt: Force warp to nearest valid NavMesh point
                    if (NavMesh.SamplePosition(emp.transform.position, out var hit, 15.0f, NavMesh.AllAreas))
                        emp.Movement.Warp(hit.position);

                    var agent = emp.Movement?.Agent;
                    // Clears any old path after the warp so the employee plans again from the new
                    // spot.
                    if (agent != null && agent.isOnNavMesh)
                        agent.ResetPath();
                }
                else
                {
                    // Reached on the third attempt and on any later count.
                    BankContact.NotifyStuckRecovery(empName, 3, reason);
                    // Third attempt: Hard warp and push to a random destination
                    if (NavMesh.SamplePosition(emp.transform.position, out var hit, 15.0f, NavMesh.AllAreas))
                        emp.Movement.Warp(hit.position);

                    var agent = emp.Movement?.Agent;
                    if (agent != null && agent.isOnNavMesh)
                    {
                        agent.ResetPath();
                        // Move away slightly to unjam from whatever caused it
                        Vector3 randomOffset = new Vector3(UnityEngine.Random.Range(-3f, 3f), 0, UnityEngine.Random.Range(-3f, 3f));
                        if (NavMesh.SamplePosition(emp.transform.position + randomOffset, out var randomHit, 5f, NavMesh.AllAreas))
                            agent.SetDestination(randomHit.position);
                    }

                    // Reset attempts after the hard kick so we can try again if it fails
                    state.RecoveryAttempts = 0;
                    // Baselines are restarted so the 120 s, 180 s and 20 s windows run in full
                    // before the same employee is judged stuck again.
                    state.LastPosition = emp.transform.position;
                    state.LastPositionTime = Time.unscaledTime;
                    state.LastBehaviourChangeTime = Time.unscaledTime;
                }
            }
            catch (System.Exception)
            {
                // Silent fail
            }
        }

        // ---------------------------------------------------------------
        // DEBUG: Dump main menu hierarchy to find background
        // ---------------------------------------------------------------
        static void DumpMainMenuHierarchy()
        {
            // Logs the active scene's hierarchy for finding the menu backdrop; it changes nothing
            // in the scene.
            try
            {
                DabLogger.Info(DabLogger.LogModule.UI, "---------------------------------------------------------------");
                DabLogger.Info(DabLogger.LogModule.UI, "Main Menu Hierarchy Dump - Looking for background objects");
                DabLogger.Info(DabLogger.LogModule.UI, "---------------------------------------------------------------");

                var scene = SceneManager.GetActiveScene();
                var rootObjects = scene.GetRootGameObjects();

                // Every root object's tree is logged through DumpMenuTransform, starting at depth
                // 0.
                foreach (var root in rootObjects)
                {
                    if (root == null) continue;
                    DumpMenuTransform(root.transform, 0);
                }

                DabLogger.Info(DabLogger.LogModule.UI, "---------------------------------------------------------------");
                DabLogger.Info(DabLogger.LogModule.UI, "End of hierarchy dump");
                DabLogger.Info(DabLogger.LogModule.UI, "---------------------------------------------------------------");
            }
            catch (System.Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.UI, $"Failed to dump hierarchy: {ex.Message}");
            }
        }

        static void DumpMenuTransform(UnityEngine.Transform t, int depth)
        {
            // Depths 0 through 4 are logged, so at most five levels per root; deeper children are
            // skipped.
            if (t == null || depth > 4) return; // Limit depth to avoid spam

            try
            {
                // Two spaces per depth level, e.g. depth 3 gives six spaces of indent.
                string indent = new string(' ', depth * 2);
                string info = "";

                // Check for Image component
                var img = t.GetComponent<Image>();
                var rawImg = t.GetComponent<RawImage>();
                var canvas = t.GetComponent<Canvas>();
                var canvasGrp = t.GetComponent<CanvasGroup>();
                var button = t.GetComponent<Button>();

                if (img != null)
                {
                    var sprite = img.sprite;
                    string spriteName = sprite != null ? sprite.name : "null";
                    info += $" [Image: {spriteName}, color={img.color}]";
                }
                if (rawImg != null)
                {
                    var tex = rawImg.texture;
                    string texName = tex != null ? tex.name : "null";
                    info += $" [RawImage: {texName}]";
                }
                if (canvas != null) info += " [Canvas]";
                if (canvasGrp != null) info += " [CanvasGroup]";
                if (button != null) info += " [Button]";

                // Highlight potentially relevant objects
                string name = t.name.ToLower();
                // Lower-cased substring test, so names such as "BG_Panel" or "MenuBackground" are
                // flagged.
                if (name.Contains("background") || name.Contains("bg") || name.Contains("backdrop") || name.Contains("wallpaper"))
                {
                    info += " <<< POSSIBLE BACKGROUND";
                }

                DabLogger.Info(DabLogger.LogModule.UI, $"{indent}{t.name}{info}");

                // Recurse into children
                for (int i = 0; i < t.childCount; i++)
                {
                    // Recursion visits children in index order; an exception on one node drops
                    // that node's remaining subtree silently.
                    DumpMenuTransform(t.GetChild(i), depth + 1);
                }
            }
            catch { }
        }

        /// <summary>
        /// A coroutine: it must be run by a coroutine runner, since calling it directly only builds
        /// the iterator and does nothing.
        /// </summary>
        static IEnumerator ReplaceMainMenuBackgroundDelayed()
        {
            // Wait a few frames for the main menu to fully initialize
            yield return null;
            yield return null;
            yield return null;

            ReplaceMainMenuBackground();
        }

        static void ReplaceMainMenuBackground()
        {
            // Any exception is logged once and leaves whatever had already been changed in place.
            try
            {
                DabLogger.Info(DabLogger.LogModule.UI, "Applying full custom menu background (keeping 3D scene)...");

                // GameObject.Find only returns active objects, so an inactive MainMenu counts as
                // missing and nothing is changed.
                var canvasObj = GameObject.Find("MainMenu");
                if (canvasObj == null)
                {
                    DabLogger.Minor(DabLogger.LogModule.UI, "Could not find MainMenu canvas");
                    return;
                }

                // Clean up any leftovers from earlier versions.
                DestroyMenuObjectIfExists("DAB_CustomMainMenuBackground");
                DestroyMenuObjectIfExists(CustomMenuOverlayName);
                DestroyMenuObjectIfExists(CustomMenuWorldBackgroundName);
                DestroyMenuObjectIfExists(CustomMenuBackgroundCameraName);
                DestroyMenuObjectIfExists(CustomMenuAvatarCloneName);

                // Keep vanilla image alive, but hide it after world background is in place.
                var originalBg = canvasObj.transform.Find("Background");
                Image originalImage = null;
                if (originalBg != null)
                {
                    originalImage = originalBg.GetComponent<Image>();
                    if (originalImage != null)
                    {
                        // The vanilla image stays enabled as a fallback, but with raycastTarget
                        // off it no longer catches UI clicks.
                        originalImage.enabled = true;
                        originalImage.raycastTarget = false;
                    }
                }

                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                // Manifest resource names are the default namespace plus folder path plus file
                // name, joined by dots.
                string resourceName = "DradeNor.ResourceItems.MainMenuBackground.jpg";

                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        DabLogger.Minor(DabLogger.LogModule.UI, $"Could not find embedded resource: {resourceName}");
                        return;
                    }

                    // The whole resource is read into a buffer sized by stream length before
                    // decoding.
                    byte[] imageData = new byte[stream.Length];
                    stream.Read(imageData, 0, imageData.Length);

                    // Load as Texture2D instead of Sprite for better compatibility
                    var texture = new Texture2D(2, 2);
                    if (UnityEngine.ImageConversion.LoadImage(texture, imageData))
                    {
                        // Main fix: put the full-scene background behind the UI world.
                        bool appliedBackground = ApplyMainMenuWorldBackground(texture);
                        bool appliedAvatar = RecreateMenuAvatar();

                        // Prevent vanilla backdrop/environment from covering the image.
                        HideVanillaMenuBackdropGeometry();

                        // Keep vanilla image only as a fallback if world backdrop failed.
                        if (appliedBackground && originalImage != null)
                        {
                            var c = originalImage.color;
                            originalImage.color = new Color(c.r, c.g, c.b, 0f);
                        }

                        SetupMainMenuRainbowText();
                        DabLogger.Info(DabLogger.LogModule.UI, $"Background applied={appliedBackground}, avatar clone applied={appliedAvatar}");
                    }
                    else
                    {
                        DabLogger.Minor(DabLogger.LogModule.UI, "Failed to load image data into texture");
                    }
                }
            }
            catch (System.Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.UI, $"Failed to replace background: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns false without a camera, a renderer or a usable material, which tells the caller
        /// to keep the vanilla image visible.
        /// </summary>
        private static bool ApplyMainMenuWorldBackground(Texture2D texture)
        {
            Camera cam = FindMainMenuCamera();
            if (cam == null)
            {
                DabLogger.Minor(DabLogger.LogModule.UI, "Could not find a menu camera for world background");
                return false;
            }

            // Vanilla cameras can use viewport rects; reset so plane always covers full screen.
            cam.rect = new Rect(0f, 0f, 1f, 1f);
            cam.ResetAspect();

            var bgObj = GameObject.CreatePrimitive(PrimitiveType.Quad);
            bgObj.name = CustomMenuWorldBackgroundName;
            // Placed on the camera's own layer.
            bgObj.layer = cam.gameObject.layer;

            // No physics needed for a background plane.
            var collider = bgObj.GetComponent<Collider>();
            if (collider != null)
                UnityEngine.Object.Destroy(collider);

            // worldPositionStays false makes the local position below relative to the camera, so
            // the quad follows it.
            bgObj.transform.SetParent(cam.transform, false);

            // Aims for 3 units but stays inside the clip planes; example near 0.3 and far 1000
            // keeps 3, while far 2 gives 1.75.
            float distance = Mathf.Clamp(3.0f, cam.nearClipPlane + 0.15f, cam.farClipPlane - 0.25f);
            bgObj.transform.localPosition = new Vector3(0f, 0f, distance);
            // A Unity quad's visible side faces local -Z, so with identity rotation at +Z it faces
            // back toward the camera.
            bgObj.transform.localRotation = Quaternion.identity;

            // Fill FOV frustum exactly at the chosen distance.
            const float deg2Rad = Mathf.PI / 180f;
            // Example: distance 3 and a 60 degree vertical FOV give height 2*3*tan(30°), about
            // 3.46, and at 16:9 a width of about 6.16.
            float frustumHeight = 2f * distance * Mathf.Tan(cam.fieldOfView * 0.5f * deg2Rad);
            float frustumWidth = frustumHeight * cam.aspect;

            // Tiny overscan avoids one-pixel edge gaps after scaling/rounding.
            float scaleX = frustumWidth * CustomMenuBackgroundOverscan;
            float scaleY = frustumHeight * CustomMenuBackgroundOverscan;
            bgObj.transform.localScale = new Vector3(scaleX, scaleY, 1f);

            // Use clamp to avoid repeated borders around the quad.
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;

            var renderer = bgObj.GetComponent<MeshRenderer>();
            if (renderer == null)
            {
                DabLogger.Minor(DabLogger.LogModule.UI, "Custom world background has no MeshRenderer");
                return false;
            }

            var mat = CreateMenuBackgroundMaterial(texture);
            if (mat == null)
            {
                DabLogger.Minor(DabLogger.LogModule.UI, "Could not create a usable material for custom world background");
                return false;
            }

            // Assigning material creates this renderer's own instance.
            renderer.material = mat;
            renderer.receiveShadows = false;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            renderer.sortingLayerID = 0;
            // Lowest sorting order so other renderers in the same queue are preferred over the
            // backdrop where sorting applies.
            renderer.sortingOrder = short.MinValue;

            DabLogger.Info(DabLogger.LogModule.UI,
                $"Applied world background {texture.width}x{texture.height} on camera '{cam.name}' " +
                $"(dist={distance:0.##}, scale={scaleX:0.##}x{scaleY:0.##}, layer={bgObj.layer}, shader={mat.shader.name})");

            return true;
        }

        /// <summary>
        /// Tries each shader in order and returns the first material that accepts the texture, or
        /// null when none does.
        /// </summary>
        private static Material CreateMenuBackgroundMaterial(Texture2D texture)
        {
            string[] shaderCandidates =
            {
                "Unlit/Texture", // best visibility, no lighting dependency
                "Universal Render Pipeline/Unlit",
                "Standard"
            };

            foreach (string shaderName in shaderCandidates)
            {
                Shader shader = null;
                // Shader.Find returns null for shaders not present in the build, which moves on to
                // the next candidate.
                try { shader = Shader.Find(shaderName); } catch { }
                if (shader == null) continue;

                try
                {
                    var mat = new Material(shader);
                    bool texApplied = false;

                    // _BaseMap is the texture slot of the render-pipeline shaders and _MainTex
                    // that of the built-in ones; both are set when present.
                    if (mat.HasProperty("_BaseMap"))
                    {
                        mat.SetTexture("_BaseMap", texture);
                        texApplied = true;
                    }
                    if (mat.HasProperty("_MainTex"))
                    {
                        mat.SetTexture("_MainTex", texture);
                        texApplied = true;
                    }

                    // Falls back to mainTexture and checks it actually took, so a shader without a
                    // texture slot is rejected.
                    if (!texApplied)
                    {
                        mat.mainTexture = texture;
                        texApplied = mat.mainTexture != null;
                    }

                    if (!texApplied)
                    {
                        UnityEngine.Object.Destroy(mat);
                        continue;
                    }

                    if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", Color.white);
                    if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
                    // White tint shows the image unchanged, and culling off keeps the quad visible
                    // from either side.
                    if (mat.HasProperty("_Cull")) mat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                    // These settings force opaque drawing with depth writes and no blending, for
                    // shaders that expose them.
                    if (mat.HasProperty("_Surface")) mat.SetFloat("_Surface", 0f); // opaque
                    if (mat.HasProperty("_ZWrite")) mat.SetFloat("_ZWrite", 1f);
                    if (mat.HasProperty("_AlphaClip")) mat.SetFloat("_AlphaClip", 0f);
                    if (mat.HasProperty("_SrcBlend")) mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
                    if (mat.HasProperty("_DstBlend")) mat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.Zero);
                    // Geometry queue, so the quad is drawn with opaque scene objects rather than
                    // after them.
                    mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry;

                    return mat; // first shader that actually sampled texture wins
                }
                catch
                {
                    // try next shader candidate
                }
            }

            // Reached when no candidate shader exists or none accepted the texture.
            return null;
        }
    }
}

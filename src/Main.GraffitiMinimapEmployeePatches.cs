/*
 * Harmony patches that change and log the game's graffiti spray surfaces, pass vehicle enter and
 * exit events to the minimap, and loosen employee work, home, collision and arrival rules behind
 * BankController switches. The graffiti patches share static state with the rest of Main: the Open
 * postfix stores the opened interaction and the open time. The Close prefix compares against both
 * to refuse closes that arrive too soon. The Close postfix clears that state and puts a
 * repositioned ("hijacked") surface back to its saved pose and size when it was closed with no
 * strokes. The other graffiti patches only write throttled diagnostics, except the painted-pixel
 * getter, whose scaled value every later reader sees. Each employee patch leaves the game's result
 * alone unless its switch is on.
 */
using System;
using UnityEngine;
using UnityEngine.AI;
using MelonLoader;
using HarmonyLib;
using Il2CppScheduleOne;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Graffiti;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.GameTime;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using TMPro;
using MM = DradeNor.Minimap.MinimapManager;

namespace DradeNor
{
    /// <summary>
    /// Active graffiti surface tracking and Close/FixedUpdate patches
    /// </summary>
    public partial class Main : MelonMod
    {
        /// <summary>
        /// Track which surface is currently opened and record the toolkit open time for close protection
        /// </summary>
        [HarmonyPatch(typeof(SpraySurfaceInteraction), nameof(SpraySurfaceInteraction.Open))]
        private class Graffiti_SpraySurfaceInteraction_Open_Patch
        {
            /// <summary>
            /// Runs after the game's Open has finished. The stored interaction is what the Close
            /// patch compares against when it decides whether to block a close and whether to clear
            /// tracking, and the preview is hidden as soon as a surface opens.
            /// </summary>
            private static void Postfix(SpraySurfaceInteraction __instance)
            {
                // A later Open of a different surface simply replaces this reference; the Close
                // postfix clears it only when the same instance closes.
                _activeGraffitiInteraction = __instance;
                SetGraffitiPreviewVisible(false);

                // Initialize toolkit close protection
                if (BankController.IsGraffitiToolkitEnabled())
                {
                    // Restarts the early-close window the Close prefix measures from. When the
                    // toolkit switch is off, the stored time keeps whatever value it had before.
                    Graffiti_SpraySurfaceInteraction_Close_Patch.SetToolkitOpenTime();
                }

                // Everything below is diagnostics plus two canvas enables; the outer catch only
                // logs the message, so an error here does not escape into the caller of Open.
                try
                {
                    if (__instance == null) { return; }

                    var surf = __instance.SpraySurface;
                    bool isOpen = __instance.IsOpen;
                    // activeSelf is the object's own active flag and does not reflect inactive
                    // parents; this sampled value also decides the forced SetActive further down.
                    bool canvasActive = __instance.Canvas != null && __instance.Canvas.gameObject != null && __instance.Canvas.gameObject.activeSelf;
                    // The null-conditional reads keep the log from throwing when the surface or
                    // its object is missing; size and stroke values then print as empty text.
                    MelonGraffitiLog($"Open | surface='{surf?.gameObject?.name ?? "null"}' size={surf?.Width}x{surf?.Height} strokes={surf?.DrawingStrokeCount} isOpen={isOpen} canvasActive={canvasActive}");

                    // Check if GraffitiMenu canvas exists
                    try
                    {
                        // A separate try so that a failure reading the menu only logs and the
                        // camera diagnostics and canvas enable below still run.
                        var gm = Singleton<GraffitiMenu>.Instance;
                        if (gm != null)
                        {
                            var gmCanvas = gm.Canvas;
                            bool gmCanvasEnabled = gmCanvas != null && gmCanvas.enabled;
                            MelonGraffitiLog($"GraffitiMenu | exists=True canvasEnabled={gmCanvasEnabled}");

                            // Force enable if disabled
                            if (!gmCanvasEnabled && gmCanvas != null)
                            {
                                // This turns on the Canvas component of the menu, which is
                                // separate from the interaction's canvas game object that is
                                // activated further down.
                                gmCanvas.enabled = true;
                                MelonGraffitiLog($"Force-enabled GraffitiMenu.Canvas!");
                            }
                        }
                        else
                        {
                            MelonGraffitiLog($"GraffitiMenu | exists=False (Singleton<GraffitiMenu>.Instance is null)");
                        }
                    }
                    catch (Exception gmEx)
                    {
                        MelonGraffitiLog($"GraffitiMenu check failed: {gmEx.Message}");
                    }

                    // PlayerCamera diagnostics
                    try
                    {
                        // Only logs the camera pose; any error is dropped so it cannot stop the
                        // canvas step below.
                        var pc = PlayerSingleton<PlayerCamera>.Instance;
                        if (pc != null)
                        {
                            MelonGraffitiLog($"PlayerCamera | pos={pc.transform.position} rot={pc.transform.rotation.eulerAngles}");
                        }
                    }
                    catch
                    {
                        // ignored
                    }

                    // Force-enable the canvas if it's still disabled
                    if (BankController.IsGraffitiToolkitEnabled()
                        && !canvasActive && __instance.Canvas != null && __instance.Canvas.gameObject != null)
                    {
                        // Applies only with the toolkit switch on and when the interaction's own
                        // canvas object was inactive right after Open, as sampled above.
                        __instance.Canvas.gameObject.SetActive(true);
                        MelonGraffitiLog("Force-enabled SpraySurfaceInteraction.Canvas after Open()");
                    }
                }
                catch (Exception openEx)
                {
                    // Errors are logged by message only; the game's Open has already completed by
                    // the time this postfix runs.
                    MelonGraffitiLog($"Open postfix error: {openEx.Message}");
                }
            }
        }

        /// <summary>
        /// Debug hook to verify if the canvas interaction is being clicked at all
        /// </summary>
        [HarmonyPatch(typeof(SpraySurfaceInteraction), nameof(SpraySurfaceInteraction.Interacted))]
        private class Graffiti_SpraySurfaceInteraction_Interacted_DebugPatch
        {
            /// <summary>
            /// A void prefix, so the game's Interacted always runs afterwards; it only reads state
            /// and, unlike the hover patch, logs on every interaction without throttling.
            /// </summary>
            private static void Prefix(SpraySurfaceInteraction __instance)
            {
                try
                {
                    var surf = __instance?.SpraySurface;

                    // Inventory/equipped item diagnostic
                    string itemInfo = "none";
                    try
                    {
                        var inv = PlayerSingleton<PlayerInventory>.Instance;
                        // itemInfo stays "none" when nothing is equipped and becomes "null-id"
                        // when an equipped item has no ID.
                        if (inv != null && inv.isAnythingEquipped && inv.equippedSlot != null && inv.equippedSlot.ItemInstance != null) { itemInfo = inv.equippedSlot.ItemInstance.ID ?? "null-id"; }
                    }
                    catch
                    {
                        // ignored
                    }

                    // These defaults stand for "no surface or the read failed": canEdit false and
                    // strokes -1, so a logged -1 tells that case apart from a real empty surface.
                    bool canEdit = false;
                    int strokes = -1;
                    try
                    {
                        if (surf != null)
                        {
                            // Queried with the same false argument the hover patch uses, so the
                            // two logs are comparable.
                            canEdit = surf.CanBeEdited(false);
                            strokes = surf.DrawingStrokeCount;
                        }
                    }
                    catch
                    {
                        // ignored
                    }
                    MelonGraffitiLog($"Interacted | go='{surf?.gameObject?.name ?? "null"}' item='{itemInfo}' canEdit={canEdit} strokes={strokes}");
                }
                catch (Exception interactedEx)
                {
                    MelonGraffitiLog($"Interacted debug failed: {interactedEx.Message}");
                }
            }
        }

        /// <summary>
        /// Hover diagnostics: logs equipped item + surface editability while pointing at any graffiti surface
        /// </summary>
        [HarmonyPatch(typeof(SpraySurfaceInteraction), nameof(SpraySurfaceInteraction.Hovered))]
        private class Graffiti_SpraySurfaceInteraction_Hovered_DebugPatch
        {
            /// <summary>
            /// Hovered fires repeatedly while the player points at a surface, so this prefix
            /// throttles itself before doing any work.
            /// </summary>
            private static void Prefix(SpraySurfaceInteraction __instance)
            {
                try
                {
                    // The throttle field is shared with the vanilla branch of the FixedUpdate
                    // patch, so whichever logs last pushes the next allowed time. Example: a hover
                    // log at t=10.0 sets 10.75, and a hover at t=10.5 is skipped.
                    if (Time.unscaledTime < _nextMelonGraffitiDebugLogTime)
                    {
                        return;
                    }
                    // Unscaled time is used, so a paused or slowed game clock does not stop or
                    // speed up the throttle.
                    _nextMelonGraffitiDebugLogTime = Time.unscaledTime + 0.75f;

                    var surf = __instance?.SpraySurface;

                    // Inventory / equipped item diagnostic
                    string itemInfo = "none";
                    bool equipped = false;
                    try
                    {
                        var inv = PlayerSingleton<PlayerInventory>.Instance;
                        if (inv != null)
                        {
                            equipped = inv.isAnythingEquipped;
                            if (inv.isAnythingEquipped && inv.equippedSlot != null && inv.equippedSlot.ItemInstance != null)
                            {
                                itemInfo = inv.equippedSlot.ItemInstance.ID ?? "null-id";
                            }
                        }
                    }
                    catch
                    {
                        // ignored
                    }

                    bool canEdit = false;
                    int strokes = -1;
                    bool finalized = false;
                    try
                    {
                        if (surf != null)
                        {
                            canEdit = surf.CanBeEdited(false);
                            strokes = surf.DrawingStrokeCount;
                            // TryCast is Il2CppInterop's checked cast and yields null for surfaces
                            // of another type, which leaves finalized false for them.
                            var wss = surf.TryCast<WorldSpraySurface>();
                            finalized = wss != null && wss.HasEverBeenMarkedByPlayer;
                        }
                    }
                    catch
                    {
                        // ignored
                    }

                    // equipped is logged separately from item, which separates "nothing equipped"
                    // from "equipped but the slot or item could not be read".
                    MelonGraffitiLog($"Hovered | go='{surf?.gameObject?.name ?? "null"}' equipped={equipped} item='{itemInfo}' canEdit={canEdit} strokes={strokes} finalized={finalized}");
                }
                catch (Exception hoverEx)
                {
                    MelonGraffitiLog($"Hovered debug failed: {hoverEx.Message}");
                }
            }
        }

        /// <summary>
        /// Block early closes of toolkit/hijacked surfaces and restore hijacked surfaces when closed empty
        /// </summary>
        [HarmonyPatch(typeof(SpraySurfaceInteraction), nameof(SpraySurfaceInteraction.Close))]
        private class Graffiti_SpraySurfaceInteraction_Close_Patch
        {
            // Reset whenever the toolkit opens
            private static bool _toolkitCloseBlocked;

            // Track when toolkit opened (to allow immediate closes but detect suspicious ones)
            private static float _toolkitOpenTime;

            // Set when SpraySurfaceInteraction.Open is called for toolkit
            public static void SetToolkitOpenTime()
            {
                // Sets the zero point for both early-close windows in Prefix and clears the
                // blocked flag; it is called from the Open postfix.
                _toolkitOpenTime = Time.unscaledTime;
                _toolkitCloseBlocked = false;
            }

            /// <summary>
            /// Returning false makes Harmony skip the game's Close. A hijacked interaction closing
            /// under 1 s after the stored open time is refused outright, and the tracked toolkit
            /// interaction under 3 s is refused unless F8 or Escape is held. Example: opened at
            /// t=100, a toolkit close at t=102 with no key held is blocked, while one at t=103.5
            /// goes through.
            /// </summary>
            private static bool Prefix(SpraySurfaceInteraction __instance)
            {
                // Block suspicious early closes of hijacked surfaces
                try
                {
                    // One timestamp serves both checks, so the hijacked check also measures from
                    // the last time the toolkit path recorded an open.
                    float timeSinceOpen = Time.unscaledTime - _toolkitOpenTime;

                    // If this is a hijacked surface and closes within 1 second, it's a bug - block it
                    if (_dabIsHijacked && _dabHijackedInteraction == __instance && timeSinceOpen < 1.0f)
                    {
                        MelonGraffitiLog($"BLOCKED close (hijacked surface, {timeSinceOpen:F2}s since open - too early)");
                        // Returning false skips the game's Close, so the surface stays open;
                        // Harmony still runs the Postfix below, which leaves the state alone
                        // when the close did not go through.
                        return false;
                    }
                    // Regular toolkit surface blocking
                    if (BankController.IsGraffitiToolkitEnabled() && _activeGraffitiInteraction == __instance && timeSinceOpen < 3.0f)
                    {
                        // GetKey is true while the key is held in the current frame; holding
                        // either key is treated as the user closing on purpose.
                        bool wKey = Input.GetKey(KeyCode.F8) || Input.GetKey(KeyCode.Escape);
                        if (!wKey)
                        {
                            MelonGraffitiLog($"BLOCKED early close (opened {timeSinceOpen:F2}s ago, not user-initiated)");
                            return false;
                        }
                    }
                }
                catch (Exception closeEx)
                {
                    // On an exception the method falls through to return true, so the game's Close
                    // still runs.
                    MelonGraffitiLog($"Close prefix failed: {closeEx.Message}");
                }

                return true;
            }

            /// <summary>
            /// __runOriginal is false when the prefix skipped Close; returning early then keeps the
            /// interaction tracked and any hijack state in place, which matches a surface that is
            /// still open.
            /// </summary>
            private static void Postfix(SpraySurfaceInteraction __instance, bool __runOriginal)
            {
                if (!__runOriginal) return;
                // Clears tracking only when the tracked instance is the one closing; closing some
                // other surface leaves the tracked one as it is.
                if (_activeGraffitiInteraction == __instance)
                {
                    _activeGraffitiInteraction = null;
                }
                SetGraffitiPreviewVisible(false);
                MelonGraffitiLog("Close COMPLETED");

                // Handle hijacked (billboard/sign) surface close - restore original position ONLY if canvas is empty
                if (_dabIsHijacked && _dabHijackedInteraction == __instance)
                {
                    try
                    {
                        var gameObject = __instance.gameObject;
                        var surf = __instance.SpraySurface;
                        // A missing surface counts as zero strokes and so goes down the restore
                        // path.
                        int strokes = surf?.DrawingStrokeCount ?? 0;

                        // Any stroke at all keeps the surface at its new pose and size; only a
                        // surface with no strokes is moved back.
                        if (strokes > 0)
                        {
                            // User drew something - leave the sign AT the placed location (graffiti persists)
                            MelonGraffitiLog($"Hijacked surface has {strokes} strokes - leaving at placed location (graffiti persists)");
                        }
                        else
                        {
                            // Empty canvas, no strokes = placement cancelled - restore original size and position
                            gameObject.transform.position = _dabOriginalPosition;
                            // Restores the pose saved when the surface was hijacked; those saved
                            // fields are read here and nowhere else in this file.
                            gameObject.transform.rotation = _dabOriginalRotation;

                            // Restore original surface dimensions
                            if (surf != null)
                            {
                                // The saved dimensions are written before the two resize calls, so
                                // those calls act on the restored width and height.
                                surf.Width = _dabOriginalWidth;
                                surf.Height = _dabOriginalHeight;

                                // Re-apply canvas sizing via game methods
                                var resizeProjectorMethod = AccessTools.Method(typeof(SpraySurface), "ResizeProjector");
                                // AccessTools.Method finds the method by name, including
                                // non-public ones, and returns null when it is not found, in which
                                // case that resize is skipped; null arguments invoke it with no
                                // parameters.
                                if (resizeProjectorMethod != null) resizeProjectorMethod.Invoke(surf, null);

                                var resizeCanvasMethod = AccessTools.Method(typeof(SpraySurfaceInteraction), "ResizeCanvas");
                                if (resizeCanvasMethod != null) resizeCanvasMethod.Invoke(__instance, null);
                            }

                            MelonGraffitiLog($"Restored hijacked surface to pos={_dabOriginalPosition} rot={_dabOriginalRotation.eulerAngles}");
                        }
                    }
                    catch (Exception restoreEx)
                    {
                        // A failed restore is only logged; execution continues to the state reset
                        // below.
                        MelonGraffitiLog($"Failed to handle hijacked surface close: {restoreEx.Message}");
                    }

                    // Clear hijacking state
                    _dabIsHijacked = false;
                    // Together with the line above, this clears the hijack state whether the
                    // strokes were kept or the pose restored, and even after a failed restore, so
                    // a later close of this instance is treated as a normal one.
                    _dabHijackedInteraction = null;
                }
            }
        }

        /// <summary>
        /// Log when StartStroke is actually called
        /// </summary>
        [HarmonyPatch(typeof(SpraySurfaceInteraction), nameof(SpraySurfaceInteraction.StartStroke))]
        private class Graffiti_SpraySurfaceInteraction_StartStroke_Patch
        {
            /// <summary>
            /// The painted count read here goes through the getter patch further down, so the
            /// logged value is the scaled count, not the raw one.
            /// </summary>
            private static void Prefix(SpraySurfaceInteraction __instance)
            {
                try
                {
                    var surf = __instance?.SpraySurface;
                    MelonGraffitiLog($"StartStroke | painted={surf?.DrawingPaintedPixelCount} strokes={surf?.DrawingStrokeCount}");
                }
                catch
                {
                    // ignored
                }
            }
        }

        // Diagnostic patch to verify that raycasts are hitting the surface.
        // Logs in detail for hijacked surfaces and briefly for other open surfaces.
        [HarmonyPatch(typeof(SpraySurfaceInteraction), "FixedUpdate")]
        private class Graffiti_SpraySurfaceInteraction_FixedUpdate_DebugPatch
        {
            /// <summary>
            /// Looked up once when the class is first used; if the name is not found this stays
            /// null, the cursor check is skipped and cursorOk stays false.
            /// </summary>
            private static readonly System.Reflection.MethodInfo _cursorMethod = AccessTools.Method(typeof(SpraySurfaceInteraction), "GetCursorPositionOnSurface");
            /// <summary>
            /// A throttle separate from the shared one, used only by the hijacked branch at 0.5 s,
            /// so the detailed logs do not delay the hover logs.
            /// </summary>
            private static float _nextFixedUpdateLogTime;

            /// <summary>
            /// A void prefix, so the game's FixedUpdate runs after it on every path, including the
            /// early returns; the hijacked branch and the vanilla branch below are mutually
            /// exclusive.
            /// </summary>
            private static void Prefix(SpraySurfaceInteraction __instance)
            {
                try
                {
                    bool isOurSurface = _dabIsHijacked && _dabHijackedInteraction == __instance;

                    // When OUR surface is open, log every frame (throttled to 2x per second)
                    if (isOurSurface && Time.unscaledTime >= _nextFixedUpdateLogTime)
                    {
                        // Limits detailed logging to at most two entries per second of unscaled
                        // time, however often FixedUpdate is called.
                        _nextFixedUpdateLogTime = Time.unscaledTime + 0.5f;

                        bool isOpen = __instance.IsOpen;
                        bool enabled = __instance.enabled;
                        bool goActive = __instance.gameObject.activeSelf;
                        MelonGraffitiLog($"FixedUpdate DAB | IsOpen={isOpen} enabled={enabled} goActive={goActive}");

                        // This return ends only the diagnostics; the game's FixedUpdate still runs
                        // afterwards.
                        if (!isOpen)
                        {
                            MelonGraffitiLog($"FixedUpdate DAB | SKIPPING because IsOpen=False - WHO CLOSED IT?");
                            return;
                        }

                        bool cursorOk = false;
                        ushort pixelX = 0, pixelY = 0;
                        bool clickPressed = false;
                        bool confirmOpen = false;

                        // Check click state
                        try { clickPressed = GameInput.GetButton(GameInput.ButtonCode.PrimaryClick); } catch
                        {
                            // ignored
                        }
                        // Each read sits in its own try, so a failed read leaves its default false
                        // and the remaining checks still run.
                        try { confirmOpen = __instance.confirmationPanelOpen; } catch
                        {
                            // ignored
                        }

                        // Check cursor position
                        if (_cursorMethod != null)
                        {
                            // Reflection writes out and ref parameters back into the args array
                            // after Invoke, so the pixel values are read from args afterwards.
                            // Because the called method is itself patched below, this call also
                            // runs that postfix and can produce its log.
                            var args = new object[] { (ushort)0, (ushort)0 };
                            object result = _cursorMethod.Invoke(__instance, args);
                            // If the result is not a bool, cursorOk stays false; the type patterns
                            // likewise leave the pixel values at 0 when args do not hold ushorts.
                            if (result is bool b)
                            {
                                cursorOk = b;
                            }

                            var xObj = args[0];
                            if (xObj is ushort px)
                            {
                                pixelX = px;
                            }

                            var yObj = args[1];
                            if (yObj is ushort py)
                            {
                                pixelY = py;
                            }
                        }

                        // Called with no argument, IsPointerOverGameObject checks the mouse
                        // pointer against UI the EventSystem raycasts to.
                        bool overUI = EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();

                        // -1 marks a missing surface; otherwise this is the scaled count from the
                        // getter patch.
                        int painted = __instance.SpraySurface?.DrawingPaintedPixelCount ?? -1;
                        MelonGraffitiLog($"PaintGate | click={clickPressed} cursor={cursorOk} pos=({pixelX},{pixelY}) confirmOpen={confirmOpen} overUI={overUI} painted={painted}");

                        // Report exactly what blocks paint
                        if (clickPressed)
                        {
                            // Only when the click is held, this reports the first gate that fails
                            // in the order cursor, confirmation panel, UI, paint limit. The limit
                            // compares the scaled count with 25000. Example: cursor on the
                            // surface, no panel, not over UI, painted 26000 gives "paint limit
                            // reached".
                            if (!cursorOk)
                            {
                                MelonGraffitiLog($"PAINT BLOCKED: cursor not on surface");
                            }
                            else if (confirmOpen)
                            {
                                MelonGraffitiLog($"PAINT BLOCKED: confirmation panel open");
                            }
                            else if (overUI)
                            {
                                MelonGraffitiLog($"PAINT BLOCKED: pointer over UI (EventSystem)");
                            }
                            else if (painted >= 25000)
                            {
                                MelonGraffitiLog($"PAINT BLOCKED: paint limit reached");
                            }
                            else
                            {
                                MelonGraffitiLog($"PAINT SHOULD WORK - all gates passed!");
                            }
                        }
                    }
                    // For vanilla surfaces, log while open (throttled)
                    else if (!isOurSurface)
                    {
                        // Non-hijacked surfaces are logged only while open; a closed or missing
                        // instance returns at once.
                        if (__instance == null || !__instance.IsOpen) { return; }
                        if (Time.unscaledTime < _nextMelonGraffitiDebugLogTime) { return; }
                        // Shares the hover throttle but pushes it 1 s ahead, so vanilla surface
                        // logs and hover logs interleave at most once per window.
                        _nextMelonGraffitiDebugLogTime = Time.unscaledTime + 1.0f;

                        bool cursorOk = false;
                        ushort pixelX = 0, pixelY = 0;
                        if (_cursorMethod != null)
                        {
                            var args = new object[] { (ushort)0, (ushort)0 };
                            object result = _cursorMethod.Invoke(__instance, args);
                            if (result is bool b)
                            {
                                cursorOk = b;
                            }

                            var xObj = args[0];
                            if (xObj is ushort px)
                            {
                                pixelX = px;
                            }

                            var yObj = args[1];
                            if (yObj is ushort py)
                            {
                                pixelY = py;
                            }
                        }
                        // The same UI check as the hijacked branch, so the two log formats can be
                        // compared.
                        bool overUI = EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
                        var surf = __instance.SpraySurface;
                        MelonGraffitiLog($"PaintGate vanilla | cursor={cursorOk} pos=({pixelX},{pixelY}) overUI={overUI}");
                    }
                }
                catch (Exception dbgEx)
                {
                    MelonGraffitiLog($"FixedUpdate debug failed: {dbgEx.Message}");
                }
            }
        }

        /// <summary>
        /// Diagnose the raycast / pixel-coordinate conversion that decides whether painting is possible
        /// </summary>
        [HarmonyPatch(typeof(SpraySurfaceInteraction), "GetCursorPositionOnSurface")]
        private class Graffiti_SpraySurfaceInteraction_GetCursorPositionOnSurface_DebugPatch
        {
            /// <summary>
            /// A throttle of its own, separate from the FixedUpdate and hover throttles, so this
            /// log is not delayed by them.
            /// </summary>
            private static float _nextCursorDebugLogTime;

            /// <summary>
            /// The ref parameters expose the game's result and pixel outputs; this postfix reads
            /// them and never assigns them, so the game's outcome is unchanged.
            /// </summary>
            private static void Postfix(SpraySurfaceInteraction __instance, ref bool __result, ref ushort pixelX, ref ushort pixelY)
            {
                try
                {
                    // Skip if surface is null
                    if (__instance?.SpraySurface?.gameObject == null) { return; }

                    // Filter to only our hijacked surface
                    if (!_dabIsHijacked || _dabHijackedInteraction != __instance) { return; }

                    // Throttle logging to every 0.5 seconds
                    if (Time.unscaledTime < _nextCursorDebugLogTime) { return; }
                    // At most one log every 0.5 s, and only for the hijacked interaction, as
                    // filtered above.
                    _nextCursorDebugLogTime = Time.unscaledTime + 0.5f;

                    // Calculate raw intersection to understand WHY cursor failed
                    var surface = __instance.SpraySurface!;

                    // BottomLeftPoint serves as the plane origin, and its forward axis as the
                    // plane normal, for the recomputed ray test below.
                    var bottomLeftPoint = surface.BottomLeftPoint;
                    var playerCamera = PlayerSingleton<PlayerCamera>.Instance;

                    if (bottomLeftPoint == null || playerCamera == null || playerCamera.Camera == null)
                    {
                        MelonGraffitiLog($"GetCursorPos | result={__result} BUT blp={bottomLeftPoint != null} cam={playerCamera?.Camera != null}");
                        return;
                    }

                    // Calculate the raycast plane (same as game's logic)
                    var plane = new Plane(bottomLeftPoint.forward, bottomLeftPoint.position);
                    // The ray starts at the mouse position on screen and goes through the player's
                    // camera.
                    var ray = playerCamera.Camera.ScreenPointToRay(Input.mousePosition);

                    string calcInfo;
                    // Raycast returns false when the ray is parallel to the plane or points away
                    // from it; dist is the distance along the ray to the hit.
                    if (plane.Raycast(ray, out float dist))
                    {
                        Vector3 hit = ray.GetPoint(dist);
                        // The hit is moved into the bottom-left point's local space and its z is
                        // dropped, so the ratios show how far across the surface the hit lies.
                        // Example: localHit (0.5, 0.25) with topRight (2, 1) gives ratio (0.25,
                        // 0.25).
                        Vector2 localHit = (Vector2)bottomLeftPoint.InverseTransformPoint(hit);
                        Vector3 topRight = bottomLeftPoint.InverseTransformPoint(surface.TopRightPoint);
                        float ratioX = localHit.x / topRight.x;
                        float ratioY = localHit.y / topRight.y;
                        calcInfo = $"HIT dist={dist:F2} localHit=({localHit.x:F2},{localHit.y:F2}) topRight=({topRight.x:F2},{topRight.y:F2}) ratio=({ratioX:F2},{ratioY:F2})";
                    }
                    else
                    {
                        calcInfo = $"MISS planeNormal={bottomLeftPoint.forward} planePos={bottomLeftPoint.position} rayOrigin={ray.origin} rayDir={ray.direction}";
                    }

                    // The game's own result and pixel outputs are logged next to the recomputed
                    // geometry, so the two can be compared.
                    MelonGraffitiLog($"GetCursorPos | result={__result} pixel=({pixelX},{pixelY}) W={surface.Width} H={surface.Height} | {calcInfo}");

                    // Check if ray hit but boundary check failed
                    if (!__result && plane.Raycast(ray, out float _))
                    {
                        // Logged only when the game reported failure but the ray still meets the
                        // plane. The bounds printed are 8 and size minus 8; for a 512 by 256
                        // surface that is (8-504, 8-248).
                        MelonGraffitiLog($"GetCursorPos BOUNDARY FAIL | pixel must be >8 and <(W-8)/(H-8) | pixel=({pixelX},{pixelY}) bounds=(8-{surface.Width - 8}, 8-{surface.Height - 8})");
                    }
                }
                catch (Exception cursorEx)
                {
                    MelonGraffitiLog($"GetCursorPos debug failed: {cursorEx.Message}");
                }
            }
        }

        // Multiply graffiti pixel coverage once, at the source. Works for both manual strokes and autopaint.
        [HarmonyPatch(typeof(SpraySurface), nameof(SpraySurface.DrawingPaintedPixelCount), MethodType.Getter)]
        private class Graffiti_SpraySurface_DrawingPaintedPixelCount_Patch
        {
            /// <summary>
            /// A getter postfix, so every read of DrawingPaintedPixelCount returns the scaled
            /// value: the game's own reads, the StartStroke and FixedUpdate logs in this file, and
            /// the 25000 comparison there.
            /// </summary>
            private static void Postfix(ref int __result)
            {
                __result = GetScaledGraffitiPaintCount(__result);
            }
        }
        /// <summary>
        /// Runs after the game's EnterVehicle and forwards the vehicle to the minimap; the
        /// IsInitialized check keeps Instance from being touched before the minimap exists, and any
        /// error is dropped.
        /// </summary>
        [HarmonyPatch(typeof(LandVehicle), nameof(LandVehicle.EnterVehicle))]
        private class Minimap_EnterVehicle_Patch
        {
            private static void Postfix(LandVehicle __instance)
            {
                try
                {
                    if (MM.IsInitialized)
                    {
                        MM.Instance.OnPlayerEnterVehicle(__instance);
                    }
                }
                catch
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// Mirrors the enter patch for ExitVehicle, with the same initialization check and the same
        /// dropped errors.
        /// </summary>
        [HarmonyPatch(typeof(LandVehicle), nameof(LandVehicle.ExitVehicle))]
        private class Minimap_ExitVehicle_Patch
        {
            private static void Postfix(LandVehicle __instance)
            {
                try
                {
                    if (MM.IsInitialized)
                    {
                        MM.Instance.OnPlayerExitVehicle(__instance);
                    }
                }
                catch
                {
                    // ignored
                }
            }
        }

        [HarmonyPatch(typeof(Employee), nameof(Employee.CanWork))]
        private class Employee_CanWork_Patch
        {
            /// <summary>
            /// The game's result is kept when both BedDisabler and Work247 are off; otherwise it is
            /// replaced by a value built from PaidForToday.
            /// </summary>
            private static void Postfix(Employee __instance, ref bool __result)
            {
                try
                {
                    if (!BankController.BedDisablerEnabled && !BankController.Work247Enabled)
                    {
                        return;
                    }

                    bool isPaidForToday = __instance.PaidForToday;

                    // Work247 wins when both switches are on. Example: with Work247 on, an unpaid
                    // employee gets false and a paid one gets true, even at end of day.
                    if (BankController.Work247Enabled)
                    {
                        // 24/7 work mode - NPCs can work even during end of day
                        __result = isPaidForToday;
                    }
                    else
                    {
                        // Work Without Bed mode
                        bool isEndOfDay = false;
                        // This branch runs only with Work247 off, so the IsEndOfDay getter patch
                        // below leaves the real value in place here; if the read throws,
                        // isEndOfDay stays false and a paid employee is allowed to work.
                        try { isEndOfDay = NetworkSingleton<TimeManager>.Instance.IsEndOfDay; }
                        catch
                        {
                            // ignored
                        }

                        // Example: BedDisabler only, paid, end of day gives false; the same
                        // employee during the day gives true.
                        __result = isPaidForToday && !isEndOfDay;
                    }
                }
                catch
                {
                    // ignored
                }
            }
        }

        [HarmonyPatch(typeof(Employee), nameof(Employee.GetWorkIssue))]
        private class Employee_GetWorkIssue_Patch
        {
            /// <summary>
            /// The out parameter has to be assigned on every path, which the first line does. With
            /// either switch on and the employee paid, it returns false to skip the game's method
            /// and reports no issue through __result false.
            /// </summary>
            private static bool Prefix(Employee __instance, ref bool __result, out DialogueContainer notWorkingReason)
            {
                notWorkingReason = null;
                try
                {
                    if (!BankController.BedDisablerEnabled && !BankController.Work247Enabled)
                    {
                        return true; // Run original
                    }

                    // Unpaid employees go through the game's own method, which supplies its own
                    // result and reason.
                    if (!__instance.PaidForToday)
                    {
                        return true; // Run original
                    }

                    // Report no work issue
                    __result = false;
                    notWorkingReason = null;
                    return false; // Skip original method
                }
                catch
                {
                    // On any error the game's method runs and overwrites the reason and result.
                    return true; // Run original on error
                }
            }
        }

        [HarmonyPatch(typeof(TimeManager), nameof(TimeManager.IsEndOfDay), MethodType.Getter)]
        private class TimeManager_IsEndOfDay_Patch
        {
            /// <summary>
            /// A getter postfix: with Work247 on, every read of IsEndOfDay returns false, for the
            /// game's other callers as well as employees.
            /// </summary>
            private static void Postfix(ref bool __result)
            {
                try
                {
                    if (BankController.Work247Enabled)
                    {
                        __result = false;
                    }
                }
                catch
                {
                    // ignored
                }
            }
        }

        // === Work Without Bed Feature ===
        // This feature allows NPCs to work at night even without a bed.
        [HarmonyPatch(typeof(Botanist), nameof(Botanist.GetHome))]
        private class Botanist_GetHome_Patch
        {
            /// <summary>
            /// With BedDisabler on, the home from the game is replaced by GetOrFindSampleHome
            /// whatever the game returned, including a real assigned home; the same change is
            /// repeated for the other three employee types below.
            /// </summary>
            private static void Postfix(Botanist __instance, ref EmployeeHome __result)
            {
                try
                {
                    if (!BankController.BedDisablerEnabled)
                    {
                        return;
                    }

                    __result = GetOrFindSampleHome();
                }
                catch
                {
                    // ignored
                }
            }
        }

        [HarmonyPatch(typeof(Packager), nameof(Packager.GetHome))]
        private class Packager_GetHome_Patch
        {
            /// <summary>
            /// Same replacement as the Botanist patch, applied to packagers.
            /// </summary>
            private static void Postfix(Packager __instance, ref EmployeeHome __result)
            {
                try
                {
                    if (!BankController.BedDisablerEnabled)
                    {
                        return;
                    }

                    __result = GetOrFindSampleHome();
                }
                catch
                {
                    // ignored
                }
            }
        }

        [HarmonyPatch(typeof(Chemist), nameof(Chemist.GetHome))]
        private class Chemist_GetHome_Patch
        {
            /// <summary>
            /// Same replacement as the Botanist patch, applied to chemists.
            /// </summary>
            private static void Postfix(Chemist __instance, ref EmployeeHome __result)
            {
                try
                {
                    if (!BankController.BedDisablerEnabled)
                    {
                        return;
                    }

                    __result = GetOrFindSampleHome();
                }
                catch
                {
                    // ignored
                }
            }
        }

        [HarmonyPatch(typeof(Cleaner), nameof(Cleaner.GetHome))]
        private class Cleaner_GetHome_Patch
        {
            /// <summary>
            /// Same replacement as the Botanist patch, applied to cleaners.
            /// </summary>
            private static void Postfix(Cleaner __instance, ref EmployeeHome __result)
            {
                try
                {
                    if (!BankController.BedDisablerEnabled)
                    {
                        return;
                    }

                    __result = GetOrFindSampleHome();
                }
                catch
                {
                    // ignored
                }
            }
        }

        // === Employee Collision Fix ===
        // Applies the collision fix to employees once they are network-initialized.
        [HarmonyPatch(typeof(Employee), nameof(Employee.NetworkInitialize__Late))]
        private class Employee_NetworkInitializeLate_CollisionPatch
        {
            /// <summary>
            /// Runs after the game's late network initialization; the switch is checked before the
            /// try, and errors from ApplyCollisionFix are dropped.
            /// </summary>
            private static void Postfix(Employee __instance)
            {
                if (!BankController.FixCollisionsEnabled)
                {
                    return;
                }

                try
                {
                    ApplyCollisionFix(__instance);
                }
                catch
                {
                    // ignored
                }
            }
        }

        [HarmonyPatch(typeof(MoveItemBehaviour), nameof(MoveItemBehaviour.IsAtDestination))]
        private class MoveItemBehaviour_IsAtDestination_Patch
        {
            /// <summary>
            /// Can only turn a false result into true, never the reverse, and does so only with
            /// SmartPathfinding on.
            /// </summary>
            private static void Postfix(MoveItemBehaviour __instance, ref bool __result)
            {
                if (!BankController.SmartPathfindingEnabled)
                {
                    return;
                }

                if (__result)
                {
                    return; // Already at destination
                }

                try
                {
                    var npc = __instance.Npc;
                    if (npc == null)
                    {
                        return;
                    }

                    // The agent's remaining distance is read only when it is on the NavMesh and no
                    // path is pending, since remainingDistance can be stale while a path is still
                    // being computed.
                    var agent = npc.Movement?.Agent;
                    if (agent != null && agent.isOnNavMesh && !agent.pathPending)
                    {
                        // If NPC is within 1.5m of destination, consider it at destination
                        if (agent.remainingDistance < 1.5f)
                        {
                            // Check if NPC is actually stopped or slowing
                            if (agent.velocity.magnitude < 0.3f)
                            {
                                // Example: 1.2 m left at 0.1 m/s counts as arrived; 1.2 m at 0.8
                                // m/s or 2.0 m at rest keeps the game's false.
                                __result = true;
                            }
                        }
                    }
                }
                catch
                {
                    // Ignore errors, fall back to original
                }
            }
        }

        [HarmonyPatch(typeof(MoveItemBehaviour), nameof(MoveItemBehaviour.IsAtSource))]
        private class MoveItemBehaviour_IsAtSource_Patch
        {
            /// <summary>
            /// The same loosening as IsAtDestination for the pickup end: under 1.5 m remaining and
            /// under 0.3 m/s turns false into true.
            /// </summary>
            private static void Postfix(MoveItemBehaviour __instance, ref bool __result)
            {
                if (!BankController.SmartPathfindingEnabled)
                {
                    return;
                }

                if (__result)
                {
                    return;
                }

                try
                {
                    var npc = __instance.Npc;
                    if (npc == null)
                    {
                        return;
                    }

                    var agent = npc.Movement?.Agent;
                    if (agent != null && agent.isOnNavMesh && !agent.pathPending)
                    {
                        // Less restrictive check for sources too
                        if (agent.remainingDistance < 1.5f && agent.velocity.magnitude < 0.3f)
                        {
                            __result = true;
                        }
                    }
                }
                catch
                {
                    // Ignore errors
                }
            }
        }

        [HarmonyPatch(typeof(PackagingStationBehaviour), nameof(PackagingStationBehaviour.IsAtStation))]
        private class PackagingStationBehaviour_IsAtStation_Patch
        {
            /// <summary>
            /// The same thresholds for packaging stations, with the switch and existing-true checks
            /// merged into one early return and null-conditional reads standing in for the explicit
            /// NPC null check.
            /// </summary>
            private static void Postfix(PackagingStationBehaviour __instance, ref bool __result)
            {
                if (!BankController.SmartPathfindingEnabled || __result)
                {
                    return;
                }

                try
                {
                    var agent = __instance.Npc?.Movement?.Agent;
                    if (agent != null && agent.isOnNavMesh && !agent.pathPending)
                    {
                        if (agent.remainingDistance < 1.5f && agent.velocity.magnitude < 0.3f)
                        {
                            __result = true;
                        }
                    }
                }
                catch
                {
                    // Ignore errors
                }
            }
        }
    }
}

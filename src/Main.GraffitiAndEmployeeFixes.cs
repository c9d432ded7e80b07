/*
 * Holds two groups of helpers on the Main class: turning a decoded image into spray strokes on a
 * graffiti surface, and runtime corrections for employee NPCs. The image path samples the texture
 * on a grid sized to the surface, maps each sample to the nearest palette colour, merges
 * neighbouring samples of one colour in a row into a single stroke, then replaces the surface
 * drawing and refreshes its projector. ApplyCollisionFix records original collider, agent and
 * obstacle settings in a shared dictionary that RevertCollisionFix and RevertAllCollisionFixes
 * read back. FixIdlePackagers and NudgeIdleEmployees throttle themselves on unscaled time and keep
 * per-worker timestamps that they prune, while ReapplyEmployeeSpeeds raises multipliers to the
 * values BankController reports.
 */
using DradeNor;
using MelonLoader;
using MelonLoader.Preferences;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.AI;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Il2CppTMPro;
using Il2CppInterop.Runtime;
using System.Linq;
using Il2CppFishNet.Connection;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Delivery;
namespace DradeNor
{
    public partial class Main : MelonMod
    {
        // Collision fix: what ApplyCollisionFix changed on each employee (by GUID), so
        // RevertCollisionFix can put it back.
        private static readonly Dictionary<string, CollisionFixBackup> _collisionFixBackups = new Dictionary<string, CollisionFixBackup>();
        /// <summary>
        /// Flag reset by RevertAllCollisionFixes together with the per-employee records.
        /// </summary>
        private static bool _furnitureCollisionFixed;

        /// <summary>
        /// Snapshot of one employee's settings before ApplyCollisionFix. ColliderStates pairs each
        /// touched collider with its original isTrigger value, so a revert restores colliders that
        /// were already triggers as triggers. DisabledObstacles lists only obstacles that were
        /// enabled at the time, so a revert re-enables just those.
        /// </summary>
        private class CollisionFixBackup
        {
            public List<(Collider, bool)> ColliderStates = new List<(Collider, bool)>();
            public float OriginalRadius;
            public ObstacleAvoidanceType OriginalAvoidance;
            public bool OriginalAutoBraking;
            public int OriginalPriority;
            public List<NavMeshObstacle> DisabledObstacles = new List<NavMeshObstacle>();
        }

        // Idle packer restarts and idle nudges: next run times, and per-worker times keyed by
        // "FirstName_hash".
        private static float _nextPackerFixTime;
        private static float _nextIdleNudgeTime;
        /// <summary>
        /// Unscaled time of the last restart per packager. A worker is skipped for 30 seconds after
        /// a restart, and entries older than 60 seconds are pruned.
        /// </summary>
        private static readonly Dictionary<string, float> _packerFixCooldown = new Dictionary<string, float>();
        /// <summary>
        /// Unscaled time a worker was first seen idle, or was last nudged. NudgeIdleEmployees acts
        /// once this is at least 10 seconds old.
        /// </summary>
        private static readonly Dictionary<string, float> _employeeIdleSince = new Dictionary<string, float>();

        // The spray colours an imported image is mapped onto (nearest RGB).
        private static readonly Dictionary<Il2CppScheduleOne.Graffiti.ESprayColor, Color32> _graffitiPalette = new Dictionary<Il2CppScheduleOne.Graffiti.ESprayColor, Color32>
        {
            { Il2CppScheduleOne.Graffiti.ESprayColor.White, new Color32(255, 255, 255, 255) },
            { Il2CppScheduleOne.Graffiti.ESprayColor.Black, new Color32(20, 20, 20, 255) },
            { Il2CppScheduleOne.Graffiti.ESprayColor.Red, new Color32(220, 40, 40, 255) },
            { Il2CppScheduleOne.Graffiti.ESprayColor.Orange, new Color32(240, 130, 30, 255) },
            { Il2CppScheduleOne.Graffiti.ESprayColor.Yellow, new Color32(245, 220, 50, 255) },
            { Il2CppScheduleOne.Graffiti.ESprayColor.Green, new Color32(50, 180, 70, 255) },
            { Il2CppScheduleOne.Graffiti.ESprayColor.Blue, new Color32(40, 90, 220, 255) },
            { Il2CppScheduleOne.Graffiti.ESprayColor.Purple, new Color32(140, 60, 200, 255) },
        };

        /// <summary>
        /// Converts tex into horizontal strokes on the surface and returns a status message. tex is
        /// destroyed on the no-pixels path and after sampling, so the caller must not use it
        /// afterwards. Example for a 256 by 256 surface: the work area is 240 by 240 = 57600,
        /// targetPoints = Clamp(28800, 5000, 18000) = 18000, and step = Ceil(Sqrt(57600 / 18000)) =
        /// Ceil(1.79) = 2, giving a 120 by 120 sampling grid.
        /// </summary>
        private static string ApplyGraffitiImageViaStrokes(string imagePath, Il2CppScheduleOne.Graffiti.SpraySurface surface, UnityEngine.Texture2D tex)
        {
            // A floor of 16 keeps room for the 8-unit margins below. At width 16, xEnd = Max(9, 8)
            // = 9, leaving one sampled column.
            int canvasWidth = Mathf.Max(16, surface.Width);
            int canvasHeight = Mathf.Max(16, surface.Height);

            int xStart = 8;
            int yStart = 8;
            int xEnd = Mathf.Max(xStart + 1, canvasWidth - 8);
            int yEnd = Mathf.Max(yStart + 1, canvasHeight - 8);

            var pixels = tex.GetPixels32();
            if (pixels == null || pixels.Length == 0)
            {
                UnityEngine.Object.Destroy(tex);
                return "Decoded image has no pixels.";
            }

            int spanX = Mathf.Max(1, xEnd - xStart);
            int spanY = Mathf.Max(1, yEnd - yStart);
            long workArea = (long)spanX * spanY;

            // The point target grows with area but stays between 5000 and 18000. A larger step
            // means fewer samples and coarser detail on big surfaces.
            int targetPoints = Mathf.Clamp((int)(workArea / 2), 5000, 18000);
            int step = Mathf.Max(1, Mathf.CeilToInt(Mathf.Sqrt((float)workArea / targetPoints)));
            // Hard limit on strokes. Both loops stop as soon as it is reached, so the lower rows
            // of a very detailed image may be left out.
            int maxStrokes = 18000;

            var newStrokes = new Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Graffiti.SprayStroke>();
            int import_totalPoints = 0;
            var import_colorCounts = new System.Collections.Generic.Dictionary<Il2CppScheduleOne.Graffiti.ESprayColor, int>();

            for (int y = yStart; y < yEnd; y += step)
            {
                // White marks "no open run". It is also what transparent pixels and pixels that
                // map to white become, so white is never drawn.
                Il2CppScheduleOne.Graffiti.ESprayColor runColor = Il2CppScheduleOne.Graffiti.ESprayColor.White;
                int runStartX = -1;
                int runEndX = -1;

                for (int x = xStart; x < xEnd; x += step)
                {
                    // Scales canvas coordinates to texture coordinates. For example, x = 100 on a
                    // 256-wide canvas with a 512-wide image gives 100 / 256 * 511 = 199.6, so
                    // column 200.
                    int sampleX = Mathf.Clamp(Mathf.RoundToInt((x / (float)canvasWidth) * (tex.width - 1)), 0, tex.width - 1);
                    int sampleY = Mathf.Clamp(Mathf.RoundToInt((y / (float)canvasHeight) * (tex.height - 1)), 0, tex.height - 1);

                    // Row-major index into the flat GetPixels32 array.
                    var px = pixels[sampleY * tex.width + sampleX];
                    Il2CppScheduleOne.Graffiti.ESprayColor col = Il2CppScheduleOne.Graffiti.ESprayColor.White;
                    // Pixels with alpha below 28 out of 255 stay white, so they count as blank.
                    if (px.a >= 28)
                    {
                        col = MapToNearestSprayColor(px);
                    }

                    // Same colour as the open run: extend the run end to this sample. A white run
                    // has no end to track.
                    if (col == runColor)
                    {
                        if (col != Il2CppScheduleOne.Graffiti.ESprayColor.White)
                            runEndX = x;
                        continue;
                    }

                    // The colour changed, so close the current run as one stroke from runStartX to
                    // runEndX on row y.
                    if (runColor != Il2CppScheduleOne.Graffiti.ESprayColor.White && runStartX >= 0 && runEndX >= runStartX)
                    {
                        newStrokes.Add(new Il2CppScheduleOne.Graffiti.SprayStroke(
                            new Il2CppScheduleOne.Graffiti.UShort2((ushort)runStartX, (ushort)y),
                            new Il2CppScheduleOne.Graffiti.UShort2((ushort)runEndX, (ushort)y),
                            runColor,
                            1));

                        // Counts the samples the run covered. For example, a run from 8 to 12 at
                        // step 2 gives (12 - 8) / 2 + 1 = 3 points. These counts feed only the log
                        // summary.
                        int runPoints = Mathf.Max(1, (runEndX - runStartX) / step + 1);
                        import_totalPoints += runPoints;
                        if (!import_colorCounts.ContainsKey(runColor)) import_colorCounts[runColor] = 0;
                        import_colorCounts[runColor] += runPoints;
                    }

                    // Starts a new run at this sample, or clears the run bounds when the new
                    // colour is white.
                    runColor = col;
                    if (col == Il2CppScheduleOne.Graffiti.ESprayColor.White)
                    {
                        runStartX = -1;
                        runEndX = -1;
                    }
                    else
                    {
                        runStartX = x;
                        runEndX = x;
                    }

                    if (newStrokes.Count >= maxStrokes)
                        break;
                }

                // Flushes a run that reaches the right edge of the row, since the inner loop only
                // closes runs when the colour changes. The stroke cap is checked again because the
                // inner loop may have stopped on it.
                if (newStrokes.Count < maxStrokes && runColor != Il2CppScheduleOne.Graffiti.ESprayColor.White && runStartX >= 0 && runEndX >= runStartX)
                {
                    newStrokes.Add(new Il2CppScheduleOne.Graffiti.SprayStroke(
                        new Il2CppScheduleOne.Graffiti.UShort2((ushort)runStartX, (ushort)y),
                        new Il2CppScheduleOne.Graffiti.UShort2((ushort)runEndX, (ushort)y),
                        runColor,
                        1));

                    int runPoints = Mathf.Max(1, (runEndX - runStartX) / step + 1);
                    import_totalPoints += runPoints;
                    if (!import_colorCounts.ContainsKey(runColor)) import_colorCounts[runColor] = 0;
                    import_colorCounts[runColor] += runPoints;
                }

                if (newStrokes.Count >= maxStrokes)
                    break;
            }

            UnityEngine.Object.Destroy(tex);

            if (newStrokes.Count == 0)
                return "No drawable pixels found after palette mapping.";

            // EnsureDrawingExists runs before ClearDrawing so there is a drawing to clear. The
            // import then replaces the existing artwork instead of adding to it.
            surface.EnsureDrawingExists();
            surface.ClearDrawing();
            // The second argument is a random int in the range from int.MinValue up to, but not
            // including, int.MaxValue.
            surface.AddStrokes_Server(newStrokes, UnityEngine.Random.Range(int.MinValue, int.MaxValue));
            // Pushes the new strokes to the visible projector straight away.
            ForceGraffitiProjectorRefresh(surface);

            // Colours sorted by point count, largest first, for example "Red:5400, Black:1200".
            var colorSummary = string.Join(", ", import_colorCounts.OrderByDescending(k => k.Value).Select(k => $"{k.Key}:{k.Value}"));
            DabLogger.Info(
                DabLogger.LogModule.SETTINGS,
                $"Imported graffiti PNG '{System.IO.Path.GetFileName(imagePath)}' | points={import_totalPoints} strokes={newStrokes.Count} step={step} colors=[{colorSummary}]");

            return $"Imported {System.IO.Path.GetFileName(imagePath)} ({newStrokes.Count} strokes)";
        }

        /// <summary>
        /// Picks the palette entry with the smallest squared RGB distance, ignoring alpha. For
        /// example, src (200, 50, 50) gives 400 + 100 + 100 = 600 against Red (220, 40, 40) and
        /// 1600 + 6400 + 400 = 8400 against Orange, so Red wins. White is in the palette, so
        /// near-white pixels map to White, and the caller treats that as blank.
        /// </summary>
        private static Il2CppScheduleOne.Graffiti.ESprayColor MapToNearestSprayColor(UnityEngine.Color32 src)
        {
            // Start value, used only if no palette entry beats double.MaxValue.
            Il2CppScheduleOne.Graffiti.ESprayColor best = System.Enum.GetValues(typeof(Il2CppScheduleOne.Graffiti.ESprayColor))
                .Cast<Il2CppScheduleOne.Graffiti.ESprayColor>()
                .FirstOrDefault(c => c != Il2CppScheduleOne.Graffiti.ESprayColor.White);

            double bestDistance = double.MaxValue;

            foreach (var kv in _graffitiPalette)
            {
                var c = kv.Value;
                int dr = src.r - c.r;
                int dg = src.g - c.g;
                int db = src.b - c.b;
                // The largest possible distance is 3 * 255², which fits easily in an int.
                int dist = (dr * dr) + (dg * dg) + (db * db);

                // Strict less-than: on a tie, the entry met first in dictionary order is kept.
                if (dist < bestDistance)
                {
                    bestDistance = dist;
                    best = kv.Key;
                }
            }

            return best;
        }

        /// <summary>
        /// Re-caches the drawing and points the projector at its output texture. The private
        /// "drawing" field and its "OutputTexture" property are reached by reflection, and the
        /// material copy is skipped if either is missing. Any exception is logged instead of
        /// rethrown, so a failed refresh does not undo the import.
        /// </summary>
        private static void ForceGraffitiProjectorRefresh(Il2CppScheduleOne.Graffiti.SpraySurface surface)
        {
            if (surface == null)
                return;

            try
            {
                surface.CacheDrawing();

                var projector = surface.Projector;
                if (projector != null)
                {
                    object drawingObj = AccessTools.Field(typeof(Il2CppScheduleOne.Graffiti.SpraySurface), "drawing")?.GetValue(surface);
                    if (drawingObj != null)
                    {
                        var outputTextureProp = AccessTools.Property(drawingObj.GetType(), "OutputTexture");
                        var outTex = outputTextureProp?.GetValue(drawingObj) as UnityEngine.Texture;

                        if (outTex != null && projector.material != null)
                        {
                            // Clone the material and set the texture directly
                            var tempMat = new UnityEngine.Material(projector.material);
                            // The texture is set both under the "_Base_Map" name and as
                            // mainTexture, so either property the shader reads gets the new image.
                            tempMat.SetTexture("_Base_Map", outTex);
                            tempMat.mainTexture = outTex;
                            projector.material = tempMat;
                        }
                    }

                    // Toggle enabled to force URP to re-evaluate
                    projector.enabled = false;
                    projector.enabled = true;

                    MelonGraffitiLog("Projector refresh forced after import");
                }
            }
            catch (System.Exception ex)
            {
                MelonGraffitiLog("Projector refresh failed: " + ex.Message);
            }
        }

        private static void ApplyGraffitiSurfaceOverrides(Il2CppScheduleOne.Graffiti.SpraySurface surface)
        {
        }

        /// <summary>
        /// Scales a paint count when BankController's cap override is set above the fixed cap of
        /// 25000. For example, with an override of 100000, a count of 400 becomes 400 * 25000 /
        /// 100000 = 100. Non-positive counts, a disabled override, or an override at or below 25000
        /// return the count unchanged.
        /// </summary>
        private static int GetScaledGraffitiPaintCount(int originalCount)
        {
            if (originalCount <= 0)
                return originalCount;

            if (!BankController.IsGraffitiPaintCapOverrideEnabled())
                return originalCount;

            int maxPaint = BankController.GetGraffitiPaintCapOverride();
            const int gameCap = 25000;
            if (maxPaint <= gameCap)
                return originalCount;

            float scaled = originalCount * (gameCap / (float)maxPaint);
            int result = Mathf.Max(0, Mathf.RoundToInt(scaled));
            // Logs the active override once per session. The flag is never reset in this code.
            if (!_graffitiPaintCapOverrideLogged)
            {
                _graffitiPaintCapOverrideLogged = true;
                DabLogger.Info(DabLogger.LogModule.SETTINGS, $"Graffiti paint cap override active: {maxPaint:N0}");
            }
            return result;
        }

        /// <summary>
        /// Lazily caches the first EmployeeHome in the scene. While none is found, FindObjectOfType
        /// runs again on each call.
        /// </summary>
        private static Il2CppScheduleOne.Employees.EmployeeHome GetOrFindSampleHome()
        {
            if (_sampleEmployeeHome == null)
            {
                _sampleEmployeeHome = UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.Employees.EmployeeHome>();
            }
            return _sampleEmployeeHome;
        }

        /// <summary>
        /// Stops an employee from physically blocking others and records the original settings in
        /// _collisionFixBackups. It runs at most once per GUID, because the GUID goes into
        /// _collisionFixedEmployees only after a successful pass. Colliders become triggers, the
        /// nav agent gets a small radius, low-quality avoidance and the lowest avoidance
        /// importance, and enabled NavMeshObstacles are switched off.
        /// </summary>
        private static void ApplyCollisionFix(Il2CppScheduleOne.Employees.Employee emp)
        {
            try
            {
                string guid = ((Il2CppScheduleOne.NPCs.NPC)emp).GUID.ToString();
                if (string.IsNullOrEmpty(guid) || _collisionFixedEmployees.Contains(guid))
                    return;

                var backup = new CollisionFixBackup();
                int changedCount = 0;

                // First choice is the capsule from the movement component. Its own try block lets
                // a failure there fall through to the root capsule lookup.
                try
                {
                    var capsule = ((Il2CppScheduleOne.NPCs.NPC)emp).Movement?.CapsuleCollider;
                    if (capsule != null)
                    {
                        backup.ColliderStates.Add((capsule, capsule.isTrigger));
                        if (!capsule.isTrigger)
                        {
                            capsule.isTrigger = true;
                            changedCount++;
                        }
                    }
                }
                catch (System.Exception) { }

                // Root-object fallback, used only when the movement capsule gave nothing.
                if (backup.ColliderStates.Count == 0)
                {
                    try
                    {
                        var capsule = ((Component)emp).GetComponent<CapsuleCollider>();
                        if (capsule != null)
                        {
                            backup.ColliderStates.Add((capsule, capsule.isTrigger));
                            if (!capsule.isTrigger)
                            {
                                capsule.isTrigger = true;
                                changedCount++;
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        DabLogger.Minor(DabLogger.LogModule.EMPLOYEE, "[CollisionFix] Root CapsuleCollider fallback failed for " + ((Il2CppScheduleOne.NPCs.NPC)emp).FirstName + ": " + ex.Message);
                    }
                }

                // Every child collider not already recorded is added once with its original
                // trigger state. This keeps the capsule from being stored twice with its
                // already-changed value, which would make the revert leave it as a trigger.
                var colliders = ((Component)emp).GetComponentsInChildren<Collider>();
                if (colliders != null)
                {
                    foreach (var col in colliders)
                    {
                        if (col == null) continue;

                        bool alreadyTracked = false;
                        foreach (var tracked in backup.ColliderStates)
                        {
                            if (tracked.Item1 == col)
                            {
                                alreadyTracked = true;
                                break;
                            }
                        }

                        if (!alreadyTracked)
                        {
                            backup.ColliderStates.Add((col, col.isTrigger));
                            if (!col.isTrigger)
                            {
                                col.isTrigger = true;
                                changedCount++;
                            }
                        }
                    }
                }

                // Radius, avoidance type and priority are changed. autoBraking is only saved and
                // restored.
                var agent = ((Il2CppScheduleOne.NPCs.NPC)emp).Movement?.Agent;
                if (agent != null)
                {
                    backup.OriginalRadius = agent.radius;
                    backup.OriginalAvoidance = agent.obstacleAvoidanceType;
                    backup.OriginalAutoBraking = agent.autoBraking;
                    backup.OriginalPriority = agent.avoidancePriority;

                    agent.radius = 0.2f;
                    agent.obstacleAvoidanceType = UnityEngine.AI.ObstacleAvoidanceType.LowQualityObstacleAvoidance;
                    // In Unity, 99 is the least important avoidance priority, so other agents do
                    // not steer around this one.
                    agent.avoidancePriority = 99;

                }

                var obstacles = ((Component)emp).GetComponentsInChildren<UnityEngine.AI.NavMeshObstacle>();
                if (obstacles != null)
                {
                    foreach (var obs in obstacles)
                    {
                        if (obs != null && obs.enabled)
                        {
                            backup.DisabledObstacles.Add(obs);
                            obs.enabled = false;
                        }
                    }
                }

                // The backup is stored under the GUID before the GUID is marked as fixed, so
                // RevertCollisionFix finds it.
                _collisionFixBackups[guid] = backup;
                _collisionFixedEmployees.Add(guid);
            }
            catch (System.Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.EMPLOYEE, "[CollisionFix] Failed to apply collision fix for " + ((Il2CppScheduleOne.NPCs.NPC)emp).FirstName + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Restores what ApplyCollisionFix saved for this GUID, then forgets the GUID so the fix
        /// can be applied again later. Employees without a backup are left untouched. Colliders and
        /// obstacles destroyed since then are skipped by the null checks.
        /// </summary>
        private static void RevertCollisionFix(Il2CppScheduleOne.Employees.Employee emp)
        {
            try
            {
                string guid = ((Il2CppScheduleOne.NPCs.NPC)emp).GUID.ToString();
                if (!_collisionFixBackups.TryGetValue(guid, out var backup))
                    return;

                foreach (var (col, wasTrigger) in backup.ColliderStates)
                {
                    if (col != null)
                    {
                        col.isTrigger = wasTrigger;
                    }
                }

                var agent = ((Il2CppScheduleOne.NPCs.NPC)emp).Movement?.Agent;
                if (agent != null)
                {
                    agent.radius = backup.OriginalRadius;
                    agent.obstacleAvoidanceType = backup.OriginalAvoidance;
                    agent.autoBraking = backup.OriginalAutoBraking;
                    agent.avoidancePriority = backup.OriginalPriority;
                }

                foreach (var obs in backup.DisabledObstacles)
                {
                    if (obs != null)
                    {
                        obs.enabled = true;
                    }
                }

                _collisionFixBackups.Remove(guid);
                _collisionFixedEmployees.Remove(guid);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reverts every employee the manager still lists, then empties both tracking collections.
        /// Backups for employees no longer listed are discarded without being restored. One failing
        /// employee does not stop the rest.
        /// </summary>
        public static void RevertAllCollisionFixes()
        {
            try
            {
                var empManager = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Employees.EmployeeManager>.Instance;
                if (empManager?.AllEmployees != null)
                {
                    foreach (var emp in empManager.AllEmployees)
                    {
                        if (emp == null) continue;
                        try { RevertCollisionFix(emp); } catch { }
                    }
                }

                _collisionFixedEmployees.Clear();
                _collisionFixBackups.Clear();
                _furnitureCollisionFixed = false;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs at most every 2 seconds. It restarts packagers that can work and are not fired when
        /// none of their packaging, move-item or brick-press behaviours is active and they sit
        /// idle, waiting outside, or in a plain base behaviour. The restart switches off behaviours
        /// that are enabled but inactive, clears WaitOutside, resets the nav path, and forces one
        /// behaviour update so a task is picked again.
        /// </summary>
        public static void FixIdlePackagers()
        {
            if (Time.unscaledTime < _nextPackerFixTime)
                return;
            // The next run time is set before the work, so an exception still keeps the 2-second
            // throttle.
            _nextPackerFixTime = Time.unscaledTime + 2f;

            try
            {
                var empManager = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Employees.EmployeeManager>.Instance;
                if (empManager?.AllEmployees == null) return;

                foreach (var emp in empManager.AllEmployees)
                {
                    if (emp == null) continue;
                    try
                    {
                        var packager = emp.TryCast<Il2CppScheduleOne.Employees.Packager>();
                        if (packager == null) continue;

                        // Each value is read in its own try block with a safe default, so one
                        // failing property read does not skip the whole packager.
                        string npcName = "?";
                        try { npcName = packager.FirstName; } catch { }

                        bool canWork = false;
                        try { canWork = packager.CanWork(); } catch { }

                        bool fired = false;
                        try { fired = packager.Fired; } catch { }

                        var activeBeh = packager.Behaviour?.activeBehaviour;

                        bool pkgActive = false, pkgEnabled = false;
                        try { pkgActive = packager.PackagingBehaviour?.Active ?? false; } catch { }
                        try { pkgEnabled = packager.PackagingBehaviour?.Enabled ?? false; } catch { }

                        bool moveActive = false, moveEnabled = false;
                        try { moveActive = packager.MoveItemBehaviour?.Active ?? false; } catch { }
                        try { moveEnabled = packager.MoveItemBehaviour?.Enabled ?? false; } catch { }

                        bool brickActive = false, brickEnabled = false;
                        try { brickActive = packager.BrickPressBehaviour?.Active ?? false; } catch { }
                        try { brickEnabled = packager.BrickPressBehaviour?.Enabled ?? false; } catch { }

                        if (!canWork || fired) continue;

                        if (pkgActive || moveActive || brickActive) continue;

                        bool needsFix = true;
                        // Only an active behaviour that is not WaitOutside and not one of the
                        // three listed type names counts as busy. A null active behaviour counts
                        // as idle.
                        if (activeBeh != null && activeBeh != packager.WaitOutside)
                        {
                            string bName = "";
                            try { bName = activeBeh.GetType().Name; } catch { }
                            if (bName != "Behaviour" && bName != "IdleBehaviour" && bName != "WaitOutsideBehaviour")
                                needsFix = false;
                        }

                        if (!needsFix) continue;

                        // Key format "FirstName_hash". It is also the key for the 30-second
                        // cooldown below.
                        string cooldownKey = $"{npcName}_{packager.GetHashCode()}";
                        if (_packerFixCooldown.TryGetValue(cooldownKey, out float lastFix))
                        {
                            if (Time.unscaledTime - lastFix < 30f) continue;
                        }

                        // Disabling only the behaviours that are enabled but not running clears
                        // their enabled flag before the behaviour update.
                        if (moveEnabled && !moveActive)
                        {
                            try { packager.MoveItemBehaviour.Disable_Networked(null); } catch { }
                        }

                        if (pkgEnabled && !pkgActive)
                        {
                            try { packager.PackagingBehaviour.Disable_Networked(null); } catch { }
                        }

                        if (brickEnabled && !brickActive)
                        {
                            try { packager.BrickPressBehaviour.Disable_Networked(null); } catch { }
                        }

                        try
                        {
                            if (packager.WaitOutside != null)
                            {
                                var wo = packager.WaitOutside;
                                if (wo.Enabled || wo.Active)
                                {
                                    wo.Disable_Networked(null);
                                    // The Active flag is read again after Disable_Networked, and
                                    // Deactivate_Networked is called only if it is still set.
                                    if (wo.Active)
                                        wo.Deactivate_Networked(null);
                                }
                            }
                        }
                        catch { }

                        try
                        {
                            var agent = packager.Movement?.Agent;
                            // ResetPath needs an agent placed on a NavMesh, hence the isOnNavMesh
                            // check. Stopping and then releasing the agent always ends with
                            // isStopped false.
                            if (agent != null && agent.isOnNavMesh)
                            {
                                agent.ResetPath();
                                agent.velocity = UnityEngine.Vector3.zero;
                                agent.isStopped = true;
                                agent.isStopped = false;
                            }
                        }
                        catch { }

                        try
                        {
                            packager.Behaviour.Update();
                        }
                        catch { }

                        // The cooldown is stamped only after a restart attempt, not for packagers
                        // that were skipped.
                        _packerFixCooldown[cooldownKey] = Time.unscaledTime;
                    }
                    catch { }
                }

                // Drops cooldown entries older than 60 seconds. Because the cooldown is 30
                // seconds, pruning never cuts one short.
                var staleKeys = new System.Collections.Generic.List<string>();
                foreach (var kvp in _packerFixCooldown)
                {
                    if (Time.unscaledTime - kvp.Value > 60f)
                        staleKeys.Add(kvp.Key);
                }
                foreach (var k in staleKeys)
                    _packerFixCooldown.Remove(k);
            }
            catch { }
        }

        /// <summary>
        /// Runs at most every 5 seconds for non-packager employees that can work and are not fired.
        /// A worker whose active behaviour is null or WaitOutside is first time-stamped, and once
        /// that stamp is at least 10 seconds old, WaitOutside is disabled and the stamp is renewed.
        /// For example: seen idle at t = 100, skipped at t = 105, nudged at t = 110 and stamped
        /// 110, next nudge no earlier than t = 120.
        /// </summary>
        public static void NudgeIdleEmployees()
        {
            if (Time.unscaledTime < _nextIdleNudgeTime)
                return;
            _nextIdleNudgeTime = Time.unscaledTime + 5f;

            try
            {
                var empManager = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Employees.EmployeeManager>.Instance;
                if (empManager?.AllEmployees == null) return;

                foreach (var emp in empManager.AllEmployees)
                {
                    if (emp == null) continue;
                    try
                    {
                        // Packagers are left to FixIdlePackagers.
                        bool isPackager = emp.TryCast<Il2CppScheduleOne.Employees.Packager>() != null;
                        if (isPackager) continue;

                        bool canWork = false;
                        try { canWork = emp.CanWork(); } catch { }
                        if (!canWork) continue;

                        bool fired = false;
                        try { fired = emp.Fired; } catch { }
                        if (fired) continue;

                        var beh = ((Il2CppScheduleOne.NPCs.NPC)emp).Behaviour;
                        var activeBeh = beh?.activeBehaviour;

                        bool isIdleType = false;
                        if (activeBeh != null && activeBeh == emp.WaitOutside)
                            isIdleType = true;
                        else if (activeBeh == null)
                            isIdleType = true;

                        if (!isIdleType) continue;

                        string key = $"{((Il2CppScheduleOne.NPCs.NPC)emp).FirstName}_{emp.GetHashCode()}";
                        // The first sighting only starts the clock, so a worker is never nudged on
                        // the pass where it first looks idle.
                        if (!_employeeIdleSince.ContainsKey(key))
                        {
                            _employeeIdleSince[key] = Time.unscaledTime;
                            continue;
                        }

                        if (Time.unscaledTime - _employeeIdleSince[key] < 10f)
                            continue;

                        try
                        {
                            if (emp.WaitOutside != null)
                            {
                                var wo = emp.WaitOutside;
                                if (wo.Enabled || wo.Active)
                                {
                                    wo.Disable_Networked(null);
                                    if (wo.Active)
                                        wo.Deactivate_Networked(null);
                                }
                            }
                        }
                        catch { }

                        _employeeIdleSince[key] = Time.unscaledTime;
                    }
                    catch { }
                }

                // Removes a key when no listed employee produces it any more, or when that
                // employee is no longer idle, so a later idle spell starts a fresh 10-second wait.
                var staleKeys = new List<string>();
                foreach (var kvp in _employeeIdleSince)
                {
                    bool found = false;
                    foreach (var emp in empManager.AllEmployees)
                    {
                        if (emp == null) continue;
                        if (((Il2CppScheduleOne.NPCs.NPC)emp).FirstName + "_" + emp.GetHashCode() == kvp.Key)
                        {
                            var beh = ((Il2CppScheduleOne.NPCs.NPC)emp).Behaviour;
                            var activeBeh = beh?.activeBehaviour;
                            if (!(activeBeh != null && activeBeh == emp.WaitOutside || activeBeh == null))
                                staleKeys.Add(kvp.Key);
                            found = true;
                            break;
                        }
                    }
                    if (!found) staleKeys.Add(kvp.Key);
                }
                foreach (var k in staleKeys)
                    _employeeIdleSince.Remove(k);
            }
            catch { }
        }

        /// <summary>
        /// Raises each employee's movement multiplier, and each packager's packaging multiplier, to
        /// BankController's target when the target is above 1 and the current value is more than
        /// 0.01 below it. For example, target 1.5 with multiplier 1.0 sets 1.5 and scales agent
        /// speed from 3.5 to 5.25. On the next call 1.5 is not below 1.49, so the speed is not
        /// multiplied again.
        /// </summary>
        private static void ReapplyEmployeeSpeeds()
        {
            try
            {
                var empManager = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Employees.EmployeeManager>.Instance;
                if (empManager?.AllEmployees == null)
                    return;

                foreach (var emp in empManager.AllEmployees)
                {
                    if (emp == null) continue;
                    try
                    {
                        string guid = ((Il2CppScheduleOne.NPCs.NPC)emp).GUID.ToString();
                        if (string.IsNullOrEmpty(guid)) continue;

                        var movement = ((Il2CppScheduleOne.NPCs.NPC)emp).Movement;
                        if (movement == null) continue;

                        float targetSpeed = GetEmployeeTargetSpeed(guid);
                        if (targetSpeed > 1f && movement.MoveSpeedMultiplier < targetSpeed - 0.01f)
                        {
                            movement.MoveSpeedMultiplier = targetSpeed;
                            var agent = movement.Agent;
                            // Agent speed is scaled only while on a NavMesh, but the multiplier is
                            // set either way. An off-mesh employee therefore keeps its old agent
                            // speed, because the multiplier check then skips it.
                            if (agent != null && agent.isOnNavMesh)
                                agent.speed = agent.speed * targetSpeed;
                        }

                        // Packaging speed comes straight from
                        // BankController.PackagingSpeedMultipliers by GUID, and only targets above
                        // 1 are applied.
                        if (BankController.PackagingSpeedMultipliers.TryGetValue(guid, out var pkgSpeed) && pkgSpeed > 1f)
                        {
                            try
                            {
                                var packager = emp.TryCast<Il2CppScheduleOne.Employees.Packager>();
                                if (packager != null && packager.PackagingSpeedMultiplier < pkgSpeed - 0.01f)
                                {
                                    packager.PackagingSpeedMultiplier = pkgSpeed;
                                }
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns BankController's multiplier, or 1.0 if the lookup throws. A result of 1.0 leaves
        /// speed unchanged, because the caller acts only on targets above 1.
        /// </summary>
        private static float GetEmployeeTargetSpeed(string guid)
        {
            try
            {
                return BankController.GetEmployeeSpeedMultiplier(guid);
            }
            catch { return 1.0f; }
        }
    }
}

/*
 * Builds one JSON text describing the local player's map state: the player's position, yaw and
 * vehicle flag, the game clock, and a flat array of markers. Markers come from three sources in a
 * fixed order: player-owned vehicles, recruited dealers, and allow-listed point-of-interest
 * children of the phone map app's scroll content. Vehicle and dealer markers carry x/z world
 * coordinates, while POI markers carry px/py UI positions instead. Each source has its own
 * try/catch, so a failure ends that source early without losing the rest of the snapshot. A shared
 * first flag places commas across all three sources.
 */
using System;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace DradeNor.Minimap
{
    public static class MapViewDataCollector
    {
        /// <summary>
        /// Names are compared exactly in IsAllowedPoi, so any other child name is skipped,
        /// including the same name without the (Clone) suffix.
        /// </summary>
        private static readonly string[] PoiAllowList = new[]
        {
            "QuestPoI(Clone)",
            "DeaddropPoI_Red(Clone)",
            "PropertyPoI(Clone)",
            "ContractPoI(Clone)"
        };

        /// <summary>
        /// Returns null when there is no local player or transform, or when an exception escapes
        /// the per-section guards; otherwise returns an object shaped like
        /// {"player":{...},"time":N,"markers":[...]}.
        /// </summary>
        public static string CollectSnapshot()
        {
            try
            {
                var player = Il2CppScheduleOne.PlayerScripts.Player.Local;
                if (player == null || player.transform == null)
                {
                    return null;
                }

                var sb = new StringBuilder(1024);
                sb.Append('{');

                var playerPos = player.transform.position;
                // Only the Y Euler angle (yaw, 0 to 360 in Unity) is sent; the positions likewise
                // drop height and keep only x and z.
                var playerRot = player.transform.rotation.eulerAngles.y;
                bool playerInVehicle = false;
                try { playerInVehicle = player.IsInVehicle; } catch { }

                sb.Append("\"player\":{");
                sb.Append("\"x\":").Append(F(playerPos.x));
                sb.Append(",\"z\":").Append(F(playerPos.z));
                sb.Append(",\"rot\":").Append(F(playerRot));
                sb.Append(",\"inv\":").Append(playerInVehicle ? "true" : "false");
                sb.Append('}');

                // Defaults to 0 when the time manager is missing or throws, so the time field is
                // always written.
                int time = 0;
                try
                {
                    var tm = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.GameTime.TimeManager>.Instance;
                    if (tm != null) time = tm.CurrentTime;
                }
                catch { }
                sb.Append(",\"time\":").Append(time);

                sb.Append(",\"markers\":[");
                // Shared by all three marker sections; a comma goes before every marker except the
                // first one emitted, whichever source that marker comes from.
                bool first = true;

                try
                {
                    var vm = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Vehicles.VehicleManager>.Instance;
                    if (vm?.PlayerOwnedVehicles != null)
                    {
                        var enumerator = vm.PlayerOwnedVehicles.GetEnumerator();
                        while (enumerator.MoveNext())
                        {
                            var veh = enumerator.Current;
                            // A throw anywhere in this loop leaves it through the outer catch, so
                            // the remaining vehicles are dropped, unlike the dealer loop below.
                            if (veh == null || veh.gameObject == null || veh.transform == null) continue;

                            var vPos = veh.transform.position;
                            string name = "Vehicle";
                            try { name = veh.gameObject.name ?? "Vehicle"; } catch { }

                            if (!first) sb.Append(',');
                            first = false;
                            sb.Append("{\"t\":\"v\"");
                            sb.Append(",\"id\":\"").Append(EscapeJson(name)).Append('"');
                            sb.Append(",\"x\":").Append(F(vPos.x));
                            sb.Append(",\"z\":").Append(F(vPos.z));
                            sb.Append('}');
                        }
                    }
                }
                catch { }

                try
                {
                    var dealers = Il2CppScheduleOne.Economy.Dealer.AllPlayerDealers;
                    if (dealers != null)
                    {
                        for (int i = 0; i < dealers.Count; i++)
                        {
                            try
                            {
                                var dealer = dealers[i];
                                // Unrecruited dealers are left out. The per-dealer try lets one
                                // bad entry be skipped while the loop goes on to the next index.
                                if (dealer == null || dealer.gameObject == null || !dealer.IsRecruited) continue;
                                
                                var dPos = dealer.transform.position;
                                float cash = 0f;
                                // Cash falls back to 0 if reading it throws, so the cash field is
                                // always present on dealer markers.
                                try { cash = dealer.Cash; } catch { }

                                string name = "Dealer";
                                try { name = dealer.gameObject.name ?? "Dealer"; } catch { }

                                if (!first) sb.Append(',');
                                first = false;
                                sb.Append("{\"t\":\"d\"");
                                sb.Append(",\"id\":\"").Append(EscapeJson(name)).Append('"');
                                sb.Append(",\"x\":").Append(F(dPos.x));
                                sb.Append(",\"z\":").Append(F(dPos.z));
                                sb.Append(",\"cash\":").Append(F(cash));
                                sb.Append('}');
                            }
                            catch { }
                        }
                    }
                }
                catch { }

                try
                {
                    var gm = UnityEngine.GameObject.Find("GameplayMenu");
                    if (gm != null)
                    {
                        // Path into the phone's map app UI. If any segment is missing, Find
                        // returns null and no POI markers are added.
                        var content = gm.transform.Find("Phone/phone/AppsCanvas/MapApp/Container/Scroll View/Viewport/Content");
                        if (content != null)
                        {
                            for (int i = 0; i < content.childCount; i++)
                            {
                                try
                                {
                                    var child = content.GetChild(i);
                                    if (child == null) continue;

                                    string childName = child.name;
                                    if (!IsAllowedPoi(childName)) continue;

                                    var rt = child.GetComponent<RectTransform>();
                                    if (rt == null) continue;

                                    // anchoredPosition is relative to the UI content's anchors,
                                    // not world space, which is why these markers use px/py rather
                                    // than x/z.
                                    var aPos = rt.anchoredPosition;
                                    string type = GetPoiType(childName);

                                    if (!first) sb.Append(',');
                                    first = false;
                                    sb.Append("{\"t\":\"").Append(type).Append('"');
                                    sb.Append(",\"px\":").Append(F(aPos.x));
                                    sb.Append(",\"py\":").Append(F(aPos.y));
                                    sb.Append('}');
                                }
                                catch { }
                            }
                        }
                    }
                }
                catch { }

                // Closes the markers array and the outer object. Every marker section appends only
                // whole objects, so the text stays balanced even when a section is skipped.
                sb.Append("]}");
                return sb.ToString();
            }
            catch (Exception ex)
            {
                // Only the exception message is passed on. The partly built text is discarded and
                // the caller gets null.
                DabLogger.Minor(DabLogger.LogModule.MINIMAP, $"MapViewDataCollector error: {ex.Message}", null);
                return null;
            }
        }

        private static bool IsAllowedPoi(string name)
        {
            for (int i = 0; i < PoiAllowList.Length; i++)
            {
                if (name == PoiAllowList[i]) return true;
            }
            return false;
        }

        private static string GetPoiType(string childName)
        {
            // With the current allow list, DeaddropPoI_Red(Clone) yields "dd". "u" is returned
            // only for a name that has none of these prefixes.
            if (childName.StartsWith("Quest")) return "q";
            if (childName.StartsWith("Deaddrop")) return "dd";
            if (childName.StartsWith("Property")) return "p";
            if (childName.StartsWith("Contract")) return "c";
            return "u";
        }

        /// <summary>
        /// Formats with one decimal in the invariant culture, so the separator is always a dot; for
        /// example, 12.345f becomes "12.3".
        /// </summary>
        private static string F(float val) => val.ToString("F1", CultureInfo.InvariantCulture);

        private static string EscapeJson(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Backslashes are doubled first, so the backslashes added for quotes are not doubled
            // again. For example, a"b\ becomes a\"b\\.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}

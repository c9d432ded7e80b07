/*
 * Persists each user's recurring transfer schedules as a plain text file of blocks. Each block
 * opens with a "---SCHEDULE---" marker line followed by Key=Value lines. Load parses the blocks
 * into schedule objects, drops incomplete ones, sorts newest first by CreatedUtc and caps the
 * result. Save writes the same format back in the caller's order, under the same cap. Both find
 * the file through GetSchedulesPath and log I/O errors instead of throwing, so Load returns the
 * list built so far on failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MelonLoader;
using UnityEngine;
using Il2CppFishNet.Object;

namespace DradeNor
{
    /// <summary>
    /// Stores recurring transfer schedule definitions (per logged-in user).
    /// </summary>
    public static class RecurringTransferStorage
    {
        /// <summary>
        /// Cap shared by Load, where it applies after sorting, and Save, where it applies in the
        /// caller's order.
        /// </summary>
        private const int MAX_SCHEDULES = 200;

        public static string GetSchedulesPath(string accountsRoot, string username)
        {
            // The path comes from the user's directory as resolved by AccountPaths.
            return AccountPaths.RecurringTransfers(AccountPaths.UserDir(username));
        }

        public static List<RecurringTransferSchedule> Load(string accountsRoot, string username)
        {
            var list = new List<RecurringTransferSchedule>();
            // A null or empty username yields an empty list without touching the disk.
            if (string.IsNullOrEmpty(username))
                return list;

            var path = GetSchedulesPath(accountsRoot, username);
            if (!File.Exists(path))
                return list;

            try
            {
                var lines = File.ReadAllLines(path);
                RecurringTransferSchedule cur = null;

                foreach (var rawLine in lines)
                {
                    var line = rawLine ?? "";
                    // The marker is matched after trimming. The schedule being filled is committed
                    // before a new one starts.
                    if (line.Trim() == "---SCHEDULE---")
                    {
                        if (cur != null)
                            list.Add(cur);
                        cur = new RecurringTransferSchedule();
                        continue;
                    }
                    // Key lines before the first marker have no schedule to fill, so they are
                    // skipped.
                    if (cur == null)
                        continue;

                    var eq = line.IndexOf('=');
                    // Skips lines with no '=' and lines whose key would be empty, such as "=5".
                    // Values may contain '=' because only the first one splits the line.
                    if (eq <= 0)
                        continue;

                    var key = line.Substring(0, eq).Trim();
                    var val = line.Substring(eq + 1).Trim();

                    // Unknown keys are ignored, and a repeated key overwrites the earlier value. A
                    // value that fails to parse leaves the field at its default.
                    switch (key)
                    {
                        case "ScheduleId":
                            cur.ScheduleId = val;
                            break;
                        case "Label":
                            cur.Label = val;
                            break;
                        case "FromAccountNumber":
                            cur.FromAccountNumber = val;
                            break;
                        case "ToAccountNumber":
                            cur.ToAccountNumber = val;
                            break;
                        case "Amount":
                            float amt;
                            // Invariant culture is tried first so "12.5" parses under any locale.
                            // The current-culture fallback accepts forms like "12,5" on
                            // comma-decimal systems.
                            if (float.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out amt) ||
                                float.TryParse(val, out amt))
                                cur.Amount = amt;
                            break;
                        case "EveryValue":
                            int ev;
                            if (int.TryParse(val, out ev))
                                cur.EveryValue = ev;
                            break;
                        case "EveryUnit":
                            int intUnit;
                            if (int.TryParse(val, out intUnit))
                                cur.EveryUnit = (RecurrenceUnit)intUnit;
                            break;
                        case "NextRunUtc":
                            cur.NextRunUtc = val;
                            break;
                        case "Enabled":
                            bool en;
                            if (bool.TryParse(val, out en))
                                cur.Enabled = en;
                            break;
                        case "CreatedUtc":
                            cur.CreatedUtc = val;
                            break;
                        case "LastRunUtc":
                            cur.LastRunUtc = val;
                            break;
                    }
                }

                // The last block has no marker after it, so it is flushed here.
                if (cur != null)
                    list.Add(cur);

                // A schedule is kept only with an id, both account numbers, a positive Amount and
                // a positive EveryValue. A block missing any of these is silently dropped.
                list = list
                    .Where(s => s != null &&
                                !string.IsNullOrEmpty(s.ScheduleId) &&
                                !string.IsNullOrEmpty(s.FromAccountNumber) &&
                                !string.IsNullOrEmpty(s.ToAccountNumber) &&
                                s.Amount > 0f &&
                                s.EveryValue > 0)
                    .ToList();

                // Keep newest first
                list = list.OrderByDescending(s => s.CreatedUtc ?? "").ToList();

                // The order comes from comparing CreatedUtc as text, with a missing value sorted
                // last. Because the list is already sorted, trimming to 200 keeps the newest
                // entries.
                if (list.Count > MAX_SCHEDULES)
                    list.RemoveRange(MAX_SCHEDULES, list.Count - MAX_SCHEDULES);

                return list;
            }
            catch (Exception e)
            {
                {
                    // Only the exception message is logged. The caller cannot tell a failed read
                    // from an empty file.
                    DabLogger.Critical(DabLogger.LogModule.IO, "Failed to load recurring schedules: " + e.Message);
                }
                return list;
            }
        }

        public static void Save(string accountsRoot, string username, List<RecurringTransferSchedule> schedules)
        {
            if (string.IsNullOrEmpty(username))
                return;

            var path = GetSchedulesPath(accountsRoot, username);

            try
            {
                var sb = new StringBuilder();
                // A null list writes an empty file, which clears the stored schedules.
                schedules = schedules ?? new List<RecurringTransferSchedule>();

                if (schedules.Count > MAX_SCHEDULES)
                    schedules = schedules.Take(MAX_SCHEDULES).ToList();

                foreach (var s in schedules)
                {
                    if (s == null)
                        continue;

                    sb.AppendLine("---SCHEDULE---");
                    sb.AppendLine("ScheduleId=" + s.ScheduleId);
                    sb.AppendLine("Label=" + s.Label);
                    sb.AppendLine("FromAccountNumber=" + s.FromAccountNumber);
                    sb.AppendLine("ToAccountNumber=" + s.ToAccountNumber);
                    // Written in invariant culture to match the first parse attempt in Load.
                    sb.AppendLine("Amount=" + s.Amount.ToString(CultureInfo.InvariantCulture));
                    sb.AppendLine("EveryValue=" + s.EveryValue.ToString());
                    sb.AppendLine("EveryUnit=" + ((int)s.EveryUnit).ToString());
                    sb.AppendLine("NextRunUtc=" + s.NextRunUtc);
                    sb.AppendLine("CreatedUtc=" + s.CreatedUtc);
                    sb.AppendLine("LastRunUtc=" + s.LastRunUtc);
                    // bool.ToString gives "True" or "False", which bool.TryParse in Load reads
                    // back.
                    sb.AppendLine("Enabled=" + s.Enabled.ToString());
                }

                // The whole file is replaced on each save.
                File.WriteAllText(path, sb.ToString());
            }
            catch (Exception e)
            {
                {
                    DabLogger.Critical(DabLogger.LogModule.IO, "Failed to save recurring schedules: " + e.Message);
                }
            }
        }
    }
}

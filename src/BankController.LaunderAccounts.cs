/*
 * Refreshes the open laundering modal from live business data and lets the player cycle the source
 * account and each business's destination account. UpdateLaunderingValues reads the owned
 * businesses and writes into pre-built UI lists (_launderOpTexts, _launderCapTexts,
 * _launderCapFills, _launderAvailTexts) by flat position. Each line matches its business only if
 * those lists follow the same business and operation order that GetOwnedBusinesses returns. The
 * two cycle methods change _launderSelectedAccountIndex or the per-business entry in
 * _launderBizDestIndex, wrapping at the ends, then call RefreshLaunderingModal.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Il2CppFishNet;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.Injection;
using Il2CppScheduleOne.Casino;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Gambling;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Money.Casino;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.PlayerScripts.Health;
using Il2CppScheduleOne.PlayerTasks;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Tiles;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.Phone.Online_Dating_App;
using Il2CppScheduleOne.Levelling;
using Il2CppSteamworks;
using MelonLoader;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        [HideFromIl2Cpp]
        private void UpdateLaunderingValues()
        {
            // Nothing is read or written while the modal is missing or hidden, so this is cheap to
            // call every frame.
            if (_launderingModal == null || !_launderingModal.activeSelf) return;
            try
            {
                // Summary text
                if (_launderSummaryText != null)
                {
                    float total = GetTotalUnlaundered();
                    var ownedBiz = LaunderingSystem.GetOwnedBusinesses();
                    int totalOps = 0;
                    // Each business is read inside its own try, so one business that throws does
                    // not stop the operation count for the others.
                    foreach (var b in ownedBiz)
                    {
                        try
                        {
                            var ops = b.LaunderingOperations;
                            if (ops != null) totalOps += ops.Count;
                        }
                        catch { }
                    }
                    int trackedCount = LaunderingSystem.GetTrackedCount();
                    // With totalOps 3 and trackedCount 1 this shows "3 (1 via bank)"; with no
                    // tracked operations only the count appears.
                    string opsStr = trackedCount > 0 ? $"<color=#4FC3F7><b>{totalOps}</b></color> ({trackedCount} via bank)" : $"<color=#4FC3F7><b>{totalOps}</b></color>";
                    _launderSummaryText.text = $"Unlaundered: <color=#FF8C42><b>${total:N0}</b></color>   |   Operations: {opsStr}";
                }

                // Source label
                if (_launderSourceLabel != null && _launderEligibleAccounts.Count > 0)
                {
                    // Resets the index to the first account if the eligible list has shrunk, so
                    // the indexer below stays in range.
                    if (_launderSelectedAccountIndex >= _launderEligibleAccounts.Count) _launderSelectedAccountIndex = 0;
                    var acct = _launderEligibleAccounts[_launderSelectedAccountIndex];
                    _launderSourceLabel.text = $"{acct.FriendlyName} (****{acct.Last4}) — ${acct.UnlaunderedBalance:N0} dirty";
                }

                var bizList = LaunderingSystem.GetOwnedBusinesses();

                // Update laundering operations inline (flat list)
                int opIdx = 0;
                foreach (var b in bizList)
                {
                    try
                    {
                        string bizCode = "";
                        // A null or throwing PropertyCode becomes "", which is still used as the
                        // business key in the tracking lookups below.
                        try { bizCode = b.PropertyCode ?? ""; } catch { }
                        var ops = b.LaunderingOperations;
                        if (ops == null) continue;
                        for (int li = 0; li < ops.Count; li++)
                        {
                            try
                            {
                                var op = ops[li];
                                if (op == null) continue;
                                float amount = op.amount;
                                int periodPassed = op.minutesSinceStarted;
                                int completionTime = op.completionTime_Minutes;
                                // A zero completion time gives 0 progress instead of dividing by
                                // zero. For 45 of 120 minutes, progress is 0.375, shown as 38%,
                                // with 75 minutes remaining.
                                float progress = completionTime > 0 ? Mathf.Clamp01((float)periodPassed / completionTime) : 0f;
                                int remainingMins = Math.Max(0, completionTime - periodPassed);
                                // 75 remaining minutes renders as "1h 15m"; anything under an hour
                                // renders as plain minutes, such as "40m".
                                string remStr = remainingMins >= 60 ? $"{remainingMins/60}h {remainingMins%60}m" : $"{remainingMins}m";
                                int pct = Mathf.RoundToInt(progress * 100f);
                                // A bank-started operation is recognised only by its business code
                                // and amount.
                                bool tracked = LaunderingSystem.IsTrackedOperation(bizCode, amount);
                                string trackIcon = tracked ? " <color=#FFB347>[BANK]</color>" : "";
                                string destAcct = "";
                                if (tracked)
                                {
                                    string acctNum = LaunderingSystem.GetTrackedAccountNumber(bizCode, amount);
                                    // Only the last four characters are shown. A tracked account
                                    // number that is empty or shorter than four characters gets no
                                    // destination suffix.
                                    if (!string.IsNullOrEmpty(acctNum) && acctNum.Length >= 4)
                                        destAcct = " <color=#777>→ ****" + acctNum.Substring(acctNum.Length - 4) + "</color>";
                                }
                                // Update existing Text
                                if (opIdx < _launderOpTexts.Count && _launderOpTexts[opIdx] != null)
                                {
                                    _launderOpTexts[opIdx].text = $"  <color=#4FC3F7>▸</color> ${amount:N0} — {pct}% ({remStr}){trackIcon}{destAcct}";
                                }
                                // The index advances even when no text slot exists, and the catch
                                // advances it too, so one failing operation does not shift the
                                // later lines onto the wrong rows.
                                opIdx++;
                            }
                            catch { opIdx++; }
                        }
                    }
                    catch { }
                }

                // Update capacity and availability
                int capIdx = 0;
                foreach (var b in bizList)
                {
                    try
                    {
                        float cap = 0f, avail = 0f, used = 0f;
                        try { cap = b.LaunderCapacity; } catch { }
                        try { avail = b.appliedLaunderLimit; } catch { }
                        // Used capacity is capacity minus appliedLaunderLimit, which is also shown
                        // as the available amount. With cap 1000 and avail 250, used is 750 and
                        // the fill is 0.75.
                        used = cap - avail;
                        float fillPct = cap > 0 ? Mathf.Clamp01(used / cap) : 0f;

                        if (capIdx < _launderCapTexts.Count && _launderCapTexts[capIdx] != null)
                            _launderCapTexts[capIdx].text = $"${used:N0} / ${cap:N0}";
                        if (capIdx < _launderCapFills.Count && _launderCapFills[capIdx] != null)
                        {
                            // Fill below 0.6 is green, below 0.9 is amber, and 0.9 or more is red.
                            // The 0.75 example above is amber.
                            var capColor = fillPct < 0.6f ? new Color(0.26f, 0.63f, 0.28f) : fillPct < 0.9f ? new Color(0.91f, 0.66f, 0.22f) : new Color(0.8f, 0.25f, 0.25f);
                            _launderCapFills[capIdx].color = capColor;
                            // Setting anchorMax.x to the fill fraction stretches the bar to that
                            // share of its parent's width.
                            _launderCapFills[capIdx].rectTransform.anchorMax = new Vector2(fillPct, 1f);
                        }
                        // When less than 10 remains available, a FULL tag is appended.
                        if (capIdx < _launderAvailTexts.Count && _launderAvailTexts[capIdx] != null)
                            _launderAvailTexts[capIdx].text = $"Available: <color=#4CAF50>${avail:N0}</color>" + (avail < 10f ? "  <color=#CF8B8B>FULL</color>" : "");
                        // capIdx advances in the catch as well, keeping each later business on its
                        // own row.
                        capIdx++;
                    }
                    catch { capIdx++; }
                }
            }
            catch { }
        }

        /// <summary>
        /// Stepping past either end wraps around: -1 from the first account goes to the last, and
        /// +1 from the last goes to the first. The modal is then rebuilt.
        /// </summary>
        [HideFromIl2Cpp]
        private void CycleLaunderSourceAccount(int direction)
        {
            if (_launderEligibleAccounts.Count == 0) return;
            _launderSelectedAccountIndex += direction;
            if (_launderSelectedAccountIndex < 0) _launderSelectedAccountIndex = _launderEligibleAccounts.Count - 1;
            if (_launderSelectedAccountIndex >= _launderEligibleAccounts.Count) _launderSelectedAccountIndex = 0;
            RefreshLaunderingModal();
        }

        /// <summary>
        /// The destination list is rebuilt on every call. It drops null or unnamed accounts, paper,
        /// game-funds and online game balance accounts, and the currently selected source account.
        /// </summary>
        [HideFromIl2Cpp]
        private void CycleLaunderDestAccount(string bizCode, int direction)
        {
            // Find source account number to exclude from destinations
            string sourceAcctNum = "";
            if (_launderEligibleAccounts.Count > 0 && _launderSelectedAccountIndex >= 0 && _launderSelectedAccountIndex < _launderEligibleAccounts.Count)
                sourceAcctNum = _launderEligibleAccounts[_launderSelectedAccountIndex].AccountNumber ?? "";

            // Build list of eligible destinations
            var destList = new List<BankSubAccount>();
            if (_subAccounts != null)
            {
                foreach (var acct in _subAccounts)
                {
                    if (acct == null || string.IsNullOrEmpty(acct.FriendlyName)) continue;
                    if (IsPaperAccount(acct) || IsGameFundsAccount(acct) || IsOnlineGameBalanceAccount(acct)) continue;
                    // Skip source account
                    if (!string.IsNullOrEmpty(sourceAcctNum) && acct.AccountNumber == sourceAcctNum) continue;
                    destList.Add(acct);
                }
            }
            // With no eligible destination, the stored index for this business is left untouched
            // and the modal is not refreshed.
            if (destList.Count == 0) return;

            int idx = 0;
            // A business with no stored entry starts at 0, so its first +1 press selects position
            // 1. The stored value is a position in this freshly filtered list, not an account
            // number.
            if (_launderBizDestIndex.ContainsKey(bizCode)) idx = _launderBizDestIndex[bizCode];
            idx += direction;
            if (idx < 0) idx = destList.Count - 1;
            if (idx >= destList.Count) idx = 0;
            // The index is written back under the business code, so each business keeps its own
            // destination choice.
            _launderBizDestIndex[bizCode] = idx;

            // The modal is rebuilt so the new destination shows at once.
            RefreshLaunderingModal();
        }

    }
}

/*
 * Pays employees' daily wages from the player's cash or from a bank sub-account, either on request
 * for one property or all properties, or automatically on a timer, and persists the wage and
 * employee-behaviour settings per user. WagePayLocation, WagePayAll and CheckWageAutoPay all walk
 * the owned properties' employees and hand each unpaid one to ExecuteWagePayment, which picks the
 * funding source, debits it, marks the employee paid, logs and saves. The eligible-account list
 * built by RefreshWageEligibleAccounts is shared by the wage selector and the upgrade-cost
 * selector, each keeping its own index into it. SaveWageSettings and LoadWageSettings round-trip a
 * key=value text file in the current user's directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.Injection;
using MelonLoader;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.Management.SetterScreens;
using Il2CppScheduleOne.Management.UI;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Management;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.UI.Stations;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ObjectScripts;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        [HideFromIl2Cpp]
        private void WagePayLocation(string propGameName)
        {
            // The outer try only logs; per-employee failures are handled inside the loop so one
            // bad employee does not stop the rest.
            try
            {
                // The property is matched by its GameObject name, so the caller passes the
                // internal name rather than the display label.
                var props = Il2CppScheduleOne.Property.Property.OwnedProperties;
                if (props == null) return;
                Il2CppScheduleOne.Property.Property prop = null;
                for (int i = 0; i < props.Count; i++)
                {
                    // The first property whose name matches is used; later duplicates are ignored.
                    if (props[i]?.name == propGameName) { prop = props[i]; break; }
                }
                // An unknown name and a property with no employee list both end here silently,
                // with no status text and no refresh.
                if (prop?.Employees == null) return;
                // The friendly label is used only in the status message, falling back to the
                // internal name when no mapping exists.
                string displayName = WageLocationNames.GetValueOrDefault(propGameName, propGameName);
                int paid = 0;
                float total = 0f;
                // Exceptions from a single employee are swallowed so the loop moves on to the next
                // one.
                for (int i = 0; i < prop.Employees.Count; i++)
                {
                    try
                    {
                        var emp = prop.Employees[i];
                        if (emp == null || emp.PaidForToday) continue;
                        string empName = emp.FirstName ?? "Employee";
                        // The wage is read again after a successful payment for the running total,
                        // so the total reflects each employee's current DailyWage.
                        if (ExecuteWagePayment(emp, emp.DailyWage, empName))
                        {
                            paid++;
                            total += emp.DailyWage;
                        }
                    }
                    catch { }
                }
                if (_wageManagerStatusText != null)
                {
                    // Funding failures are not counted separately here, so one message covers both
                    // "everyone already paid" and "not enough money".
                    if (paid > 0)
                        _wageManagerStatusText.text = $"Paid {paid} employees at {displayName} (${total:N0})";
                    else
                        _wageManagerStatusText.text = $"No unpaid employees at {displayName} or insufficient funds";
                }
                // Runs even when nothing was paid so the display matches current state.
                RefreshWageManagerDisplay();
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.UI, $"WagePayLocation error: {ex.Message}");
            }
        }
        [HideFromIl2Cpp]
        private void WagePayAll()
        {
            try
            {
                var props = Il2CppScheduleOne.Property.Property.OwnedProperties;
                // Both a missing list and an empty list report the same status and stop before any
                // refresh.
                if (props == null || props.Count == 0)
                {
                    if (_wageManagerStatusText != null) _wageManagerStatusText.text = "No properties found!";
                    return;
                }
                int paidCount = 0;
                int failedCount = 0;
                float totalPaid = 0f;
                // Every owned property is visited; properties without an employee list are skipped
                // rather than aborting the run.
                for (int p = 0; p < props.Count; p++)
                {
                    var prop = props[p];
                    if (prop?.Employees == null) continue;
                    for (int e = 0; e < prop.Employees.Count; e++)
                    {
                        try
                        {
                            var emp = prop.Employees[e];
                            if (emp == null || emp.PaidForToday) continue;
                            string empName = emp.FirstName ?? "Employee";
                            // A false return means no funding source could cover this wage (or the
                            // employee became ineligible), and is counted as a failure, unlike
                            // already-paid employees, which are skipped without counting.
                            if (ExecuteWagePayment(emp, emp.DailyWage, empName))
                            {
                                paidCount++;
                                totalPaid += emp.DailyWage;
                            }
                            else { failedCount++; }
                        }
                        catch { }
                    }
                }
                if (_wageManagerStatusText != null)
                {
                    // The four messages follow the two counters, e.g. 3 paid and 1 failed gives
                    // the partial-success message, 0 paid and 2 failed gives the no-funds message,
                    // and 0 and 0 means everyone was already paid.
                    if (paidCount > 0 && failedCount == 0)
                        _wageManagerStatusText.text = $"Paid {paidCount} employees (${totalPaid:N0} total)";
                    else if (paidCount > 0)
                        _wageManagerStatusText.text = $"Paid {paidCount} employees (${totalPaid:N0}). {failedCount} failed � insufficient funds.";
                    else if (failedCount > 0)
                        _wageManagerStatusText.text = "Not enough funds to pay any employees!";
                    else
                        _wageManagerStatusText.text = "All employees already paid for today!";
                }
                RefreshWageManagerDisplay();
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.UI, $"WagePayAll error: {ex.Message}");
            }
        }
        [HideFromIl2Cpp]
        private bool ExecuteWagePayment(Il2CppScheduleOne.Employees.Employee emp, float wage, string empName)
        {
            try
            {
                // Already-paid employees and non-positive wages are rejected before any balance is
                // touched, which keeps a second call for the same employee from charging twice.
                if (emp == null || emp.PaidForToday || wage <= 0f) return false;
                Il2CppScheduleOne.Money.MoneyManager mm = null;
                // If the money manager cannot be reached, cash is treated as zero and every cash
                // branch below is skipped by the mm != null checks.
                try { mm = NetworkSingleton<Il2CppScheduleOne.Money.MoneyManager>.Instance; } catch { }
                float cashBal = mm != null ? mm.cashBalance : 0f;
                float bankTotal = 0f;
                BankSubAccount eligibleAcct = null;
                // The account chosen in the wage selector is used only if it alone can cover the
                // wage; otherwise the fallback scan below may pick another account.
                if (_wageEligibleAccounts != null && _wageEligibleAccounts.Count > 0 &&
                    _wageSelectedAccountIndex >= 0 && _wageSelectedAccountIndex < _wageEligibleAccounts.Count)
                {
                    var sel = _wageEligibleAccounts[_wageSelectedAccountIndex];
                    if (sel != null && sel.Balance >= wage) eligibleAcct = sel;
                }
                if (_subAccounts != null)
                {
                    // Fallback: the first sub-account that can cover the wage and whose name
                    // contains no "paper" and is not exactly "game funds" (case-insensitive). A
                    // null name is treated as empty here, so unnamed accounts can be picked, while
                    // RefreshWageEligibleAccounts excludes them from the selector.
                    foreach (var sa in _subAccounts)
                    {
                        bankTotal += sa.Balance;
                        if (eligibleAcct == null && sa.Balance >= wage)
                        {
                            string lower = (sa.FriendlyName ?? "").ToLowerInvariant();
                            if (!lower.Contains("paper") && lower != "game funds")
                                eligibleAcct = sa;
                        }
                    }
                }
                bool paidBank = false;
                bool paidCash = false;
                // The source string comes from the settings file; any value other than these four
                // hits the default case, nothing is paid and the method returns false.
                switch (_wagePaymentSource)
                {
                    // Example: wage 500, cash 300, chosen account 1000 — cash cannot cover it, so
                    // the account drops to 500 and is saved.
                    case "Cash First":
                        // Cash is only used when it covers the whole wage; a wage is never split
                        // between cash and bank.
                        if (cashBal >= wage && mm != null) { mm.ChangeCashBalance(-wage, true, true); paidCash = true; }
                        else if (eligibleAcct != null && eligibleAcct.Balance >= wage)
                        { eligibleAcct.Balance -= wage; SaveUserBankAccounts(); paidBank = true; }
                        break;
                    case "Bank Only":
                        if (eligibleAcct != null && eligibleAcct.Balance >= wage)
                        { eligibleAcct.Balance -= wage; SaveUserBankAccounts(); paidBank = true; }
                        break;
                    case "Cash Only":
                        if (cashBal >= wage && mm != null) { mm.ChangeCashBalance(-wage, true, true); paidCash = true; }
                        break;
                    case "Bank First":
                        if (eligibleAcct != null && eligibleAcct.Balance >= wage)
                        { eligibleAcct.Balance -= wage; SaveUserBankAccounts(); paidBank = true; }
                        else if (cashBal >= wage && mm != null) { mm.ChangeCashBalance(-wage, true, true); paidCash = true; }
                        break;
                    default:
                        break;
                }
                // The employee is marked paid only after money was actually taken from one source.
                if (!paidBank && !paidCash) return false;
                emp.SetIsPaid();
                // The notification names the account that paid, or "Cash".
                string source = paidBank ? (eligibleAcct?.FriendlyName ?? "Bank") : "Cash";
                BankContact.NotifyWagePaid(empName, wage, source);
                if (paidBank && eligibleAcct != null)
                {
                    // Only bank payments are logged, with the balance after the deduction as the
                    // running balance.
                    TransactionStorage.LogTransaction(Main.AccountsPath, _currentUser, eligibleAcct.AccountNumber,
                        "Employee Wage", -wage, eligibleAcct.Balance,
                        $"Wage payment: {empName} (${wage:N0}/day)");
                    RebuildAccountsList();
                    RefreshDashboardHeader();
                    // RefreshDashboardHeader reloads _subAccounts, so the eligible list is rebuilt
                    // on the new instances, keeping the chosen account.
                    int wageIdx = _wageSelectedAccountIndex;
                    RefreshWageEligibleAccounts();
                    // If the rebuilt list is shorter and the old index is now out of range, the
                    // selection stays at 0, which RefreshWageEligibleAccounts just set.
                    if (wageIdx < _wageEligibleAccounts.Count) _wageSelectedAccountIndex = wageIdx;
                    UpdateWageAccountLabel();
                }
                // A game save follows every successful payment, cash or bank, so the paid flag and
                // balances are written right away.
                ForceGameSave();
                return true;
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.UI, $"ExecuteWagePayment error: {ex.Message}");
                return false;
            }
        }
        [HideFromIl2Cpp]
        private void CheckWageAutoPay()
        {
            // Auto-pay runs only after the wage manager page exists and a user is logged in.
            if (_wageManagerPage == null) return;
            if (string.IsNullOrEmpty(_currentUser)) return;
            // Unscaled time keeps the 5-second throttle independent of game speed or pause; the
            // timestamp is updated before any work so failures also wait 5 seconds.
            if (UnityEngine.Time.unscaledTime - _wageAutoPayLastCheck < 5f) return;
            _wageAutoPayLastCheck = UnityEngine.Time.unscaledTime;
            // After a successful auto-pay round, nothing is retried until some employee is unpaid
            // again, e.g. after the game clears PaidForToday at a new day; that clears the flag
            // and allows another round.
            if (_wageAutoPayDoneToday)
            {
                bool anyUnpaid = false;
                try
                {
                    var props = Il2CppScheduleOne.Property.Property.OwnedProperties;
                    if (props != null)
                        for (int p = 0; p < props.Count && !anyUnpaid; p++)
                        {
                            var prop = props[p];
                            if (prop?.Employees == null) continue;
                            for (int e = 0; e < prop.Employees.Count; e++)
                                if (prop.Employees[e] != null && !prop.Employees[e].PaidForToday) { anyUnpaid = true; break; }
                        }
                }
                catch { }
                // Everyone is still paid, so the whole check stops here.
                if (!anyUnpaid) return;
                _wageAutoPayDoneToday = false;
            }
            // Auto-pay is off unless the global toggle, a location toggle or an employee toggle is
            // set to true.
            bool hasAnyToggle = _autoPayAll;
            if (!hasAnyToggle)
                foreach (var kvp in _autoPayLocations) { if (kvp.Value) { hasAnyToggle = true; break; } }
            if (!hasAnyToggle)
                foreach (var kvp in _autoPayEmployees) { if (kvp.Value) { hasAnyToggle = true; break; } }
            if (!hasAnyToggle) return;
            try
            {
                bool anyPaid = false;
                var props = Il2CppScheduleOne.Property.Property.OwnedProperties;
                if (props == null) return;
                // The global toggle overrides the per-location and per-employee toggles.
                if (_autoPayAll)
                {
                    for (int p = 0; p < props.Count; p++)
                    {
                        var prop = props[p];
                        if (prop?.Employees == null) continue;
                        for (int e = 0; e < prop.Employees.Count; e++)
                        {
                            var emp = prop.Employees[e];
                            if (emp == null || emp.PaidForToday) continue;
                            string empName = emp.FirstName ?? "Employee";
                            // On the first failed payment every auto-pay toggle is switched off
                            // and saved, and the round stops, so employees later in the order are
                            // not attempted and the done flag is not set.
                            if (ExecuteWagePayment(emp, emp.DailyWage, empName)) { anyPaid = true; }
                            else { BankContact.NotifyAutopayFailed(empName, emp.DailyWage); _autoPayAll = false; _autoPayLocations.Clear(); _autoPayEmployees.Clear(); SaveWageSettings(); return; }
                        }
                    }
                }
                else
                {
                    for (int p = 0; p < props.Count; p++)
                    {
                        var prop = props[p];
                        if (prop?.Employees == null) continue;
                        string propName = prop.name ?? "";
                        // Location toggles are keyed by the property's internal name, the same key
                        // SaveWageSettings writes as AutoPayLoc.
                        bool locationOn = _autoPayLocations.GetValueOrDefault(propName, false);
                        for (int e = 0; e < prop.Employees.Count; e++)
                        {
                            var emp = prop.Employees[e];
                            if (emp == null || emp.PaidForToday) continue;
                            string guidStr = "";
                            // Employee toggles are keyed by GUID text; if the GUID cannot be read
                            // the empty key is looked up, which only matters if such a key was
                            // saved.
                            try { guidStr = emp.GUID.ToString(); } catch { }
                            bool empOn = _autoPayEmployees.GetValueOrDefault(guidStr, false);
                            // An employee is paid if either their property or they themselves are
                            // toggled on.
                            if (!locationOn && !empOn) continue;
                            string empName = emp.FirstName ?? "Employee";
                            if (ExecuteWagePayment(emp, emp.DailyWage, empName)) { anyPaid = true; }
                            else { BankContact.NotifyAutopayFailed(empName, emp.DailyWage); _autoPayAll = false; _autoPayLocations.Clear(); _autoPayEmployees.Clear(); SaveWageSettings(); return; }
                        }
                    }
                }
                // If nobody was paid (all toggled employees already paid), the flag stays false
                // and the loop repeats every 5 seconds.
                if (anyPaid) _wageAutoPayDoneToday = true;
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.UI, $"CheckWageAutoPay error: {ex.Message}");
            }
        }
        [HideFromIl2Cpp]
        private void RefreshWageEligibleAccounts()
        {
            // Resets the selection to the first entry; callers that need to keep the selection
            // must save and restore the index, as ExecuteWagePayment does.
            _wageEligibleAccounts.Clear();
            _wageSelectedAccountIndex = 0;
            if (_subAccounts == null) return;
            foreach (var sa in _subAccounts)
            {
                // Unnamed accounts, any name containing "paper", and one named exactly "game
                // funds" (case-insensitive) are excluded; all others are listed in _subAccounts
                // order.
                if (string.IsNullOrEmpty(sa.FriendlyName)) continue;
                string lower = sa.FriendlyName.ToLowerInvariant();
                if (lower.Contains("paper") || lower == "game funds") continue;
                _wageEligibleAccounts.Add(sa);
            }
            // Only the wage label is refreshed; the upgrade index and label are not touched here.
            UpdateWageAccountLabel();
        }
        [HideFromIl2Cpp]
        private void CycleWageAccount(int direction)
        {
            if (_wageEligibleAccounts.Count == 0) return;
            // Wraps at both ends, e.g. with 3 accounts, index 0 and direction -1 gives 2, and
            // index 2 with +1 gives 0.
            _wageSelectedAccountIndex += direction;
            if (_wageSelectedAccountIndex < 0) _wageSelectedAccountIndex = _wageEligibleAccounts.Count - 1;
            if (_wageSelectedAccountIndex >= _wageEligibleAccounts.Count) _wageSelectedAccountIndex = 0;
            UpdateWageAccountLabel();
        }
        [HideFromIl2Cpp]
        private void UpdateWageAccountLabel()
        {
            if (_wageAccountLabel == null) return;
            // An index beyond the list shows "No eligible accounts" instead of throwing.
            if (_wageEligibleAccounts.Count > 0 && _wageSelectedAccountIndex < _wageEligibleAccounts.Count)
            {
                var sel = _wageEligibleAccounts[_wageSelectedAccountIndex];
                _wageAccountLabel.text = $"{sel.FriendlyName} (****{sel.Last4}) - ${sel.Balance:N0}";
            }
            else
                _wageAccountLabel.text = "No eligible accounts";
        }
        /// <summary>Cycle the account used for employee upgrade costs (shares the same account list as wage payment).</summary>
        [HideFromIl2Cpp]
        private void CycleUpgradeAccount(int direction)
        {
            if (_wageEligibleAccounts.Count == 0) return;
            // Same wraparound as CycleWageAccount but with its own index, so the wage and upgrade
            // selections can point at different accounts in the same list.
            _empUpgradeSelectedAccountIndex += direction;
            if (_empUpgradeSelectedAccountIndex < 0) _empUpgradeSelectedAccountIndex = _wageEligibleAccounts.Count - 1;
            if (_empUpgradeSelectedAccountIndex >= _wageEligibleAccounts.Count) _empUpgradeSelectedAccountIndex = 0;
            UpdateUpgradeAccountLabel();
        }
        [HideFromIl2Cpp]
        private void UpdateUpgradeAccountLabel()
        {
            if (_empUpgradeAccountText == null) return;
            // This index is not reset when the list is rebuilt, so the range check guards against
            // a shorter list.
            if (_wageEligibleAccounts.Count > 0 && _empUpgradeSelectedAccountIndex < _wageEligibleAccounts.Count)
            {
                var sel = _wageEligibleAccounts[_empUpgradeSelectedAccountIndex];
                _empUpgradeAccountText.text = $"{sel.FriendlyName} (****{sel.Last4}) - ${sel.Balance:N0}";
            }
            else
                _empUpgradeAccountText.text = "No eligible accounts";
        }
        [HideFromIl2Cpp]
        private void SaveWageSettings()
        {
            try
            {
                // Without a logged-in user there is no directory to write to, so nothing is saved.
                if (string.IsNullOrEmpty(_currentUser)) return;
                string filePath = System.IO.Path.Combine(AccountPaths.UserDir(_currentUser), "wage_settings.txt");
                var lines = new List<string>();
                // Each line is Key=Value; booleans are written as True/False, which bool.TryParse
                // in LoadWageSettings reads back regardless of case.
                lines.Add("PaymentSource=" + _wagePaymentSource);
                lines.Add($"AutoPayAll={_autoPayAll}");
                lines.Add($"EmployeeAI={EmployeeAIEnabled}");
                lines.Add($"BedDisabler={BedDisablerEnabled}");
                lines.Add($"Work247={Work247Enabled}");
                lines.Add($"FixCollisions={FixCollisionsEnabled}");
                lines.Add($"StuckRecovery={StuckRecoveryEnabled}");
                lines.Add($"SmartPathfinding={SmartPathfindingEnabled}");
                // Only toggles that are on are written, so a toggle switched off disappears from
                // the file instead of being stored as false.
                foreach (var kvp in _autoPayLocations)
                    if (kvp.Value) lines.Add("AutoPayLoc=" + kvp.Key);
                foreach (var kvp in _autoPayEmployees)
                    if (kvp.Value) lines.Add("AutoPayEmp=" + kvp.Key);
                // The whole file is rewritten each time; errors are logged and the in-memory
                // settings stay as they are.
                System.IO.File.WriteAllLines(filePath, lines);
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.IO, $"SaveWageSettings error: {ex.Message}");
            }
        }
        [HideFromIl2Cpp]
        private void LoadWageSettings()
        {
            // Defaults are applied before reading, so with no user, no file, or a read error after
            // this point the defaults (or what was read so far) remain.
            _autoPayLocations.Clear();
            _autoPayEmployees.Clear();
            _autoPayAll = false;
            _wagePaymentSource = "Bank First";
            // Default AI to enabled for all users
            EmployeeAIEnabled = true;
            BedDisablerEnabled = false;
            Work247Enabled = false;
            FixCollisionsEnabled = false;
            StuckRecoveryEnabled = false;
            SmartPathfindingEnabled = false;
            try
            {
                if (string.IsNullOrEmpty(_currentUser)) return;
                string filePath = System.IO.Path.Combine(AccountPaths.UserDir(_currentUser), "wage_settings.txt");
                if (!System.IO.File.Exists(filePath)) return;
                foreach (string line in System.IO.File.ReadAllLines(filePath))
                {
                    // Splits on the first '=' only, so a value containing '=' is kept whole; lines
                    // without '=' are skipped.
                    var parts = line.Split(new char[] { '=' }, 2);
                    if (parts.Length != 2) continue;
                    string key = parts[0].Trim();
                    string val = parts[1].Trim();
                    switch (key)
                    {
                        // The source is stored as read, without checking it against the four
                        // values ExecuteWagePayment handles.
                        case "PaymentSource": _wagePaymentSource = val; break;
                        // A value that fails to parse sets the flag to false, because TryParse
                        // writes false to its out argument on failure.
                        case "AutoPayAll": bool.TryParse(val, out _autoPayAll); break;
                        case "AutoPayLoc": _autoPayLocations[val] = true; break;
                        case "AutoPayEmp": _autoPayEmployees[val] = true; break;
                        // An unparseable value here also gives false, so a damaged EmployeeAI line
                        // turns off the default-on setting.
                        case "EmployeeAI": { bool t; bool.TryParse(val, out t); EmployeeAIEnabled = t; break; }
                        case "BedDisabler": { bool t; bool.TryParse(val, out t); BedDisablerEnabled = t; break; }
                        case "Work247": { bool t; bool.TryParse(val, out t); Work247Enabled = t; break; }
                        case "FixCollisions": { bool t; bool.TryParse(val, out t); FixCollisionsEnabled = t; break; }
                        case "StuckRecovery": { bool t; bool.TryParse(val, out t); StuckRecoveryEnabled = t; break; }
                        case "SmartPathfinding": { bool t; bool.TryParse(val, out t); SmartPathfindingEnabled = t; break; }
                    }
                }
                // The label is refreshed only when a file was read; with no file it keeps whatever
                // it showed before.
                if (_wageManagerPaySourceLabel != null)
                    _wageManagerPaySourceLabel.text = "Source: " + _wagePaymentSource;
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.IO, $"LoadWageSettings error: {ex.Message}");
            }
        }
    }
}

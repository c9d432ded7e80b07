/*
 * Sells per-employee upgrades and stores custom employee names. BuildUpgradeSection draws one
 * upgrade row with a buy button. A click on that button runs PurchaseEmployeeUpgrade, which
 * charges a bank sub-account, raises the stored level, logs the transaction and calls
 * ApplySingleEmployeeUpgrade to push the new values onto the live employee object. State lives in
 * two dictionaries keyed by employee guid: upgrade levels per upgrade key, and custom full names.
 * SaveEmployeeUpgrades and LoadEmployeeUpgrades mirror these to two JSON files in the current
 * user's folder. ApplyAllEmployeeUpgrades loads that state and replays it onto every stored guid
 * once employees exist, and then marks itself done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using UnityEngine;
using UnityEngine.UI;
using Il2CppScheduleOne.Employees;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        /// <summary>
        /// Builds a single upgrade section with current level, next level info, and buy button.
        /// </summary>
        [HideFromIl2Cpp]
        private void BuildUpgradeSection(string title, string upgradeKey,
            List<(string DisplayName, float Multiplier, float Cost, string Description)> tiers,
            int currentLevel, Color accentColor, Color bgColor, string empGuid)
        {
            // Section container
            var section = new GameObject("Upgrade_" + upgradeKey);
            // The section is parented to the shared upgrade content container, and the fixed
            // 80-unit height gives the layout group a stable row size; the title, level lines and
            // button below are placed inside it with anchors.
            section.transform.SetParent(_empUpgradeContent, false);
            var sectionLE = section.AddComponent<LayoutElement>();
            sectionLE.preferredHeight = 80f;
            sectionLE.minHeight = 80f;
            section.AddComponent<Image>().color = bgColor;
            var sectionOutline = section.AddComponent<Outline>();
            sectionOutline.effectColor = new Color(accentColor.r, accentColor.g, accentColor.b, 0.4f);
            sectionOutline.effectDistance = new Vector2(1f, -1f);

            // Tier 0 is the base level, so the top level is the last index; with four tiers, a
            // current level of 3 is max. The caller must pass a currentLevel within the list,
            // because tiers[currentLevel] is indexed without a check.
            bool isMaxLevel = currentLevel >= tiers.Count - 1;

            // Title
            var titleText = CreateText(section.transform, title.ToUpper(), 12, FontStyle.Bold,
                TextAnchor.MiddleLeft, accentColor);
            // Each text fills a horizontal band of the section through its anchors, and its
            // offsets are zeroed so the anchors alone set its size: the title takes the top band,
            // the current level the middle band and the next or max line the bottom band, all in
            // the left 65 percent.
            titleText.rectTransform.anchorMin = new Vector2(0.04f, 0.65f);
            titleText.rectTransform.anchorMax = new Vector2(0.65f, 0.95f);
            titleText.rectTransform.offsetMin = Vector2.zero;
            titleText.rectTransform.offsetMax = Vector2.zero;

            // Current level
            var currentTier = tiers[currentLevel];
            // The G format prints the multiplier in its shortest form, so 1.5 shows as "1.5x" and
            // 2 as "2x".
            var currentLevelText = CreateText(section.transform,
                $"Current: {currentTier.DisplayName} ({currentTier.Multiplier:G}x)",
                10, FontStyle.Normal, TextAnchor.MiddleLeft, BankTheme.TextSecondary);
            currentLevelText.rectTransform.anchorMin = new Vector2(0.04f, 0.35f);
            currentLevelText.rectTransform.anchorMax = new Vector2(0.65f, 0.65f);
            currentLevelText.rectTransform.offsetMin = Vector2.zero;
            currentLevelText.rectTransform.offsetMax = Vector2.zero;

            // Next level info
            if (isMaxLevel)
            {
                // On the max level, the bottom band shows a gold MAX LEVEL label in place of the
                // next tier's name, multiplier and price.
                var maxText = CreateText(section.transform, "MAX LEVEL", 10, FontStyle.Bold,
                    TextAnchor.MiddleLeft, new Color(1f, 0.84f, 0f));
                maxText.rectTransform.anchorMin = new Vector2(0.04f, 0.05f);
                maxText.rectTransform.anchorMax = new Vector2(0.65f, 0.35f);
                maxText.rectTransform.offsetMin = Vector2.zero;
                maxText.rectTransform.offsetMax = Vector2.zero;
            }
            else
            {
                // This branch runs only below the max level, so currentLevel + 1 is always a valid
                // index. N0 formats the cost with group separators and no decimals, so 12500 shows
                // as "$12,500".
                var nextTier = tiers[currentLevel + 1];
                var nextLevelText = CreateText(section.transform,
                    $"Next: {nextTier.DisplayName} ({nextTier.Multiplier:G}x) — ${nextTier.Cost:N0}",
                    10, FontStyle.Normal, TextAnchor.MiddleLeft, accentColor);
                nextLevelText.rectTransform.anchorMin = new Vector2(0.04f, 0.05f);
                nextLevelText.rectTransform.anchorMax = new Vector2(0.65f, 0.35f);
                nextLevelText.rectTransform.offsetMin = Vector2.zero;
                nextLevelText.rectTransform.offsetMax = Vector2.zero;
            }

            // Buy button
            var buyBtn = new GameObject("BuyUpgrade_" + upgradeKey);
            // The button's RectTransform takes the right part of the section, from 68 to 96
            // percent across and 15 to 85 percent high, beside the text bands.
            buyBtn.transform.SetParent(section.transform, false);
            var buyRt = buyBtn.AddComponent<RectTransform>();
            buyRt.anchorMin = new Vector2(0.68f, 0.15f);
            buyRt.anchorMax = new Vector2(0.96f, 0.85f);
            buyRt.offsetMin = Vector2.zero;
            buyRt.offsetMax = Vector2.zero;

            var buyImg = buyBtn.AddComponent<Image>();
            var buyOutline = buyBtn.AddComponent<Outline>();
            buyOutline.effectDistance = new Vector2(1f, -1f);

            var button = buyBtn.AddComponent<Button>();
            button.targetGraphic = buyImg;

            // A maxed button gets a grey look, a "MAXED" label and interactable set to false, and
            // it gets no click listener, so it can't start a purchase.
            if (isMaxLevel)
            {
                buyImg.color = new Color(0.12f, 0.12f, 0.12f, 1f);
                buyOutline.effectColor = new Color(0.2f, 0.2f, 0.2f, 1f);
                button.interactable = false;

                var buyLabel = CreateText(buyBtn.transform, "MAXED", 10, FontStyle.Bold,
                    TextAnchor.MiddleCenter, new Color(0.35f, 0.35f, 0.35f));
                buyLabel.rectTransform.anchorMin = Vector2.zero;
                buyLabel.rectTransform.anchorMax = Vector2.one;
                buyLabel.rectTransform.offsetMin = Vector2.zero;
                buyLabel.rectTransform.offsetMax = Vector2.zero;
            }
            else
            {
                // The enabled fill is the accent colour at half brightness with full alpha, and
                // the outline and label use the full accent, so an accent of (0.8, 0.4, 0.2) gives
                // a fill of (0.4, 0.2, 0.1).
                var enabledColor = new Color(accentColor.r * 0.5f, accentColor.g * 0.5f, accentColor.b * 0.5f, 1f);
                buyImg.color = enabledColor;
                buyOutline.effectColor = accentColor;

                // The price on the button comes from the same next tier that
                // PurchaseEmployeeUpgrade charges, so the shown price and the charged amount agree
                // while the stored level is unchanged.
                var nextCost = tiers[currentLevel + 1].Cost;
                var buyLabel = CreateText(buyBtn.transform,
                    $"UPGRADE\n${nextCost:N0}",
                    9, FontStyle.Bold, TextAnchor.MiddleCenter, accentColor);
                buyLabel.rectTransform.anchorMin = Vector2.zero;
                buyLabel.rectTransform.anchorMax = Vector2.one;
                buyLabel.rectTransform.offsetMin = Vector2.zero;
                buyLabel.rectTransform.offsetMax = Vector2.zero;

                // The guid and key are copied into locals so the lambda below holds these exact
                // values for this button.
                var capturedGuid = empGuid;
                var capturedKey = upgradeKey;
                var proxy = buyBtn.AddComponent<ButtonActionProxy>();
                // The purchase lambda is registered with ButtonActionProxy, and the id it returns
                // is stored on the proxy component on this button; clicking then reaches the
                // lambda through proxy.Invoke.
                proxy.SetId(ButtonActionProxy.Register(() => PurchaseEmployeeUpgrade(capturedGuid, capturedKey)));
                // The Unity click event needs a UnityAction, so the managed Action is converted
                // through Il2CppInterop's DelegateSupport before it is added as a listener.
                button.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(new Action(proxy.Invoke)));
            }
        }

        /// <summary>
        /// Renames the currently selected employee using the text from the rename input field.
        /// </summary>
        [HideFromIl2Cpp]
        private void RenameCurrentEmployee()
        {
            // Any exception in the rename flow is caught below, logged as critical and shown to
            // the player as "Rename failed!".
            try
            {
                // A rename needs a selected employee guid and an existing input field; without
                // either it returns at once and shows no status message.
                if (string.IsNullOrEmpty(_empUpgradeCurrentGuid)) return;
                if (_empRenameInput == null) return;

                // A null input text counts as empty, and the text is trimmed, so input that is
                // only spaces is rejected with a prompt.
                string newName = (_empRenameInput.text ?? "").Trim();
                if (string.IsNullOrEmpty(newName))
                {
                    if (_empUpgradeStatusText != null)
                        _empUpgradeStatusText.text = "Please enter a name!";
                    return;
                }

                // The selected guid is looked up again at click time, so an employee who no longer
                // resolves gets "Employee not found!" and nothing is stored.
                var emp = FindEmployeeByGuid(_empUpgradeCurrentGuid);
                if (emp == null)
                {
                    if (_empUpgradeStatusText != null)
                        _empUpgradeStatusText.text = "Employee not found!";
                    return;
                }

                // Split into first name and last name
                string firstName = newName;
                string lastName = "";
                // The first space splits the name: "Mary Ann Smith" gives first name "Mary" and
                // last name "Ann Smith". A name with no space keeps the whole text as the first
                // name and an empty last name. The trim above means the space can't be at index 0.
                int spaceIdx = newName.IndexOf(' ');
                if (spaceIdx > 0)
                {
                    firstName = newName.Substring(0, spaceIdx).Trim();
                    lastName = newName.Substring(spaceIdx + 1).Trim();
                }

                // Apply to game's employee
                try
                {
                    // A failure to set the name on the game object is only logged as minor; the
                    // name is still stored and saved below, so ApplySingleEmployeeUpgrade can set
                    // it again later.
                    emp.FirstName = firstName;
                    emp.LastName = lastName;
                }
                catch (Exception ex)
                {
                    DabLogger.Minor(DabLogger.LogModule.UI, "Failed to set employee name: " + ex.Message);
                }

                // Store in dict for persistence
                _employeeCustomNames[_empUpgradeCurrentGuid] = newName;
                // The untrimmed full name is what gets saved, and ApplySingleEmployeeUpgrade
                // splits it again with the same first-space rule when it is reapplied.
                SaveEmployeeUpgrades();

                // Update title display if visible
                if (_empUpgradeTitleText != null)
                    _empUpgradeTitleText.text = firstName + " — Upgrades";

                // Update the display in the wage management card
                RefreshWageManagerDisplay();

                // The status message shows the full entered name, while the title set above shows
                // only the first name.
                if (_empUpgradeStatusText != null)
                    _empUpgradeStatusText.text = "Renamed to " + newName + "!";
            }
            catch (Exception ex)
            {
                // This catches errors from the lookup, the save and the UI refresh calls; a
                // failure in setting the name on the game object is caught by the inner handler
                // and doesn't reach here.
                DabLogger.Critical(DabLogger.LogModule.UI, "RenameCurrentEmployee error: " + ex.Message);
                if (_empUpgradeStatusText != null)
                    _empUpgradeStatusText.text = "Rename failed!";
            }
        }

        /// <summary>
        /// Purchases an upgrade for the currently selected employee.
        /// Charges the selected bank account and applies the upgrade.
        /// </summary>
        [HideFromIl2Cpp]
        private void PurchaseEmployeeUpgrade(string guid, string upgradeKey)
        {
            // Every exit before the charge leaves the account and the levels unchanged. An
            // exception after the charge is caught below and shown as "Upgrade failed!".
            try
            {
                var emp = FindEmployeeByGuid(guid);
                if (emp == null)
                {
                    if (_empUpgradeStatusText != null)
                        _empUpgradeStatusText.text = "Employee not found!";
                    return;
                }

                string empName = "";
                // Reading FirstName from the game object can throw, so "Employee" stands in for
                // the log, notification and status text.
                try { empName = emp.FirstName; } catch { empName = "Employee"; }

                // Find upgrade tier list
                List<(string DisplayName, float Multiplier, float Cost, string Description)> tiers;
                // Only these five keys map to a tier list; any other key returns silently with no
                // charge and no message.
                switch (upgradeKey)
                {
                    case "speed": tiers = SpeedTiers; break;
                    case "packSpeed": tiers = PackSpeedTiers; break;
                    case "maxStations": tiers = MaxStationsTiers; break;
                    case "maxPots": tiers = MaxPotsTiers; break;
                    case "taskSpeed": tiers = BotanistTaskSpeedTiers; break;
                    default: return;
                }

                // Initialize employee upgrade dict if needed
                if (!_employeeUpgrades.ContainsKey(guid))
                    _employeeUpgrades[guid] = new Dictionary<string, int>();

                // An employee or upgrade key with no stored level counts as level 0, the base
                // tier.
                int currentLevel = _employeeUpgrades[guid].GetValueOrDefault(upgradeKey, 0);

                // This repeats the max-level check from BuildUpgradeSection, so a stale or
                // repeated click on the last tier charges nothing.
                if (currentLevel >= tiers.Count - 1)
                {
                    if (_empUpgradeStatusText != null)
                        _empUpgradeStatusText.text = "Already at max level!";
                    return;
                }

                // Get cost
                float cost = tiers[currentLevel + 1].Cost;
                // The first check needs at least one eligible account and a selected index below
                // the list count.
                string upgradeDisplayName = tiers[currentLevel + 1].DisplayName;

                // Check payment account
                if (_wageEligibleAccounts.Count == 0 || _empUpgradeSelectedAccountIndex >= _wageEligibleAccounts.Count)
                {
                    if (_empUpgradeStatusText != null)
                        _empUpgradeStatusText.text = "No payment account selected!";
                    return;
                }

                // The chosen entry comes from the wage-eligible list by index, and its account
                // number is used to find the live account in _subAccounts.
                var account = _wageEligibleAccounts[_empUpgradeSelectedAccountIndex];
                string accountNum = account.AccountNumber;
                // The display form is the friendly name plus the last four digits, for example
                // "Savings (****1234)", and it is used only in the player notification.
                string accountDisplay = account.FriendlyName + " (****" + account.Last4 + ")";

                // Pre-flight balance check for friendly message
                if (account.Balance < cost)
                {
                    // This first balance check reads the list entry and only serves to show a
                    // clear message before the real account is looked up.
                    if (_empUpgradeStatusText != null)
                        _empUpgradeStatusText.text = $"Insufficient funds! Need ${cost:N0}";
                    return;
                }

                // Find actual account in _subAccounts (account refs may be stale from filtering)
                BankSubAccount realAccount = null;
                // The real account is matched by account number; if none matches, or _subAccounts
                // is null, the purchase stops with "Account not found!".
                if (_subAccounts != null)
                    foreach (var sa in _subAccounts)
                        if (sa.AccountNumber == accountNum) { realAccount = sa; break; }

                if (realAccount == null)
                {
                    if (_empUpgradeStatusText != null)
                        _empUpgradeStatusText.text = "Account not found!";
                    return;
                }

                // The balance is checked again on the real account, because that is the object
                // that gets debited.
                if (realAccount.Balance < cost)
                {
                    if (_empUpgradeStatusText != null)
                        _empUpgradeStatusText.text = $"Insufficient funds! Need ${cost:N0}";
                    return;
                }

                // Charge the account
                realAccount.Balance -= cost;
                // The charge is saved before the level is raised. A balance of 5000 and a cost of
                // 1200 leaves 3800, and that new balance is what the transaction log and the
                // notification report.
                SaveUserBankAccounts();

                // Apply the upgrade
                _employeeUpgrades[guid][upgradeKey] = currentLevel + 1;
                // The level is raised by exactly one tier, then ApplySingleEmployeeUpgrade pushes
                // every stored upgrade and the custom name for this guid onto the live employee,
                // not just the one bought.
                ApplySingleEmployeeUpgrade(guid);

                // Log transaction
                string typeLabel;
                // This maps each upgrade key to a readable label for the log and messages; an
                // unknown key uses the key itself, though the earlier switch has already returned
                // for unknown keys.
                switch (upgradeKey)
                {
                    case "speed": typeLabel = "Movement Speed"; break;
                    case "packSpeed": typeLabel = "Packaging Speed"; break;
                    case "maxStations": typeLabel = "Max Stations"; break;
                    case "maxPots": typeLabel = "Max Pots"; break;
                    case "taskSpeed": typeLabel = "Task Speed"; break;
                    default: typeLabel = upgradeKey; break;
                }
                string upgradeTypeName = typeLabel;
                // The transaction is logged with a negative amount for the charge and the real
                // account's balance after the debit.
                TransactionStorage.LogTransaction(
                    Main.AccountsPath,
                    _currentUser,
                    accountNum,
                    "Employee Upgrade",
                    -cost,
                    realAccount.Balance,
                    $"Upgrade {empName}: {upgradeTypeName} to {upgradeDisplayName}"
                );
                // Upgrade levels are saved after the transaction is logged, while the account
                // balances were saved right after the charge.
                SaveEmployeeUpgrades();

                // Notify player via bank app
                BankContact.NotifyEmployeeUpgrade(empName, upgradeTypeName, upgradeDisplayName, cost, realAccount.Balance, accountDisplay);

                // Refresh UI — rebuild lists, restore employee selection
                int savedIdx = _empUpgradeSelectedAccountIndex;
                // Rebuilding the account lists can reset the selected payment account index, so
                // the index is saved before these calls and put back after them.
                RebuildAccountsList();
                RefreshDashboardHeader();
                RefreshWageEligibleAccounts();
                // Restore selection to same employee
                _empUpgradeSelectedAccountIndex = savedIdx;
                // If the rebuilt eligible list is shorter than before, the saved index falls back
                // to the first account so later purchases don't index past the end.
                if (_empUpgradeSelectedAccountIndex >= _wageEligibleAccounts.Count)
                    _empUpgradeSelectedAccountIndex = 0;
                UpdateUpgradeAccountLabel();
                // A game save is forced so the charge and the new level persist together with the
                // game state.
                ForceGameSave();

                // Rebuild upgrade display
                RefreshUpgradeSections();

                // The success message names the employee, the upgrade label and the new tier, for
                // example "Upgraded Sam's Movement Speed to Tier 2!".
                if (_empUpgradeStatusText != null)
                    _empUpgradeStatusText.text = $"Upgraded {empName}'s {upgradeTypeName} to {upgradeDisplayName}!";
            }
            catch (Exception ex)
            {
                // A failure here can come after the account was already charged, and it is logged
                // as critical along with the error message.
                DabLogger.Critical(DabLogger.LogModule.UI, "PurchaseEmployeeUpgrade error: " + ex.Message);
                if (_empUpgradeStatusText != null)
                    _empUpgradeStatusText.text = "Upgrade failed!";
            }
        }

        /// <summary>
        /// Applies the stored custom name and upgrades to a single employee.
        /// </summary>
        [HideFromIl2Cpp]
        private void ApplySingleEmployeeUpgrade(string guid)
        {
            // Each upgrade group has its own try, so an error in one, such as the speed setup, is
            // logged and the packager and botanist steps still run.
            try
            {
                // A guid that no longer resolves to an employee is skipped quietly, and its stored
                // data stays in the dictionaries.
                var emp = FindEmployeeByGuid(guid);
                if (emp == null) return;

                // An employee with a custom name but no upgrades still gets the name applied, and
                // then the method returns at the check after the name step.
                bool hasUpgrades = _employeeUpgrades.ContainsKey(guid);
                bool hasName = _employeeCustomNames.ContainsKey(guid);
                if (!hasUpgrades && !hasName) return;

                // Apply custom name
                if (hasName)
                {
                    try
                    {
                        // The stored full name is split with the same first-space rule as
                        // RenameCurrentEmployee, and any failure to set it is ignored.
                        string fullName = _employeeCustomNames[guid];
                        string firstName = fullName;
                        string lastName = "";
                        int spaceIdx = fullName.IndexOf(' ');
                        if (spaceIdx > 0)
                        {
                            firstName = fullName.Substring(0, spaceIdx).Trim();
                            lastName = fullName.Substring(spaceIdx + 1).Trim();
                        }
                        emp.FirstName = firstName;
                        emp.LastName = lastName;
                    }
                    catch { }
                }

                // The rest of the method applies tier values, so it needs an upgrade entry for
                // this guid.
                if (!hasUpgrades) return;

                // Each group below applies a level only when it is above 0 and below the tier
                // count, so a base-tier level, or a saved level that is out of range, leaves the
                // game's value untouched.
                var upgrades = _employeeUpgrades[guid];
                string empName = "?";
                try { empName = emp.FirstName; } catch { }

                // Movement speed
                int speedLevel = upgrades.GetValueOrDefault("speed", 0);
                // The speed multiplier is stored in EmployeeSpeedMultipliers as well as set on the
                // Movement component.
                if (speedLevel > 0 && speedLevel < SpeedTiers.Count)
                {
                    try
                    {
                        // Item2 is the Multiplier field of the tier tuple.
                        float speedMult = SpeedTiers[speedLevel].Item2;
                        EmployeeSpeedMultipliers[guid] = speedMult;
                        if (emp.Movement != null)
                        {
                            // Worked example: an agent speed of 3 with a previous multiplier of
                            // 1.5 and a new one of 2 becomes 3 / 1.5 * 2 = 4. A previous
                            // multiplier of 0 or less is treated as 1, so the speed is only
                            // multiplied.
                            float prevMult = emp.Movement.MoveSpeedMultiplier;
                            emp.Movement.MoveSpeedMultiplier = speedMult;
                            var agent = emp.Movement.Agent;
                            // The agent speed is only set while the agent is on a NavMesh; the
                            // previous multiplier is taken out before the new one is applied.
                            if (agent != null && agent.isOnNavMesh)
                                agent.speed = prevMult > 0f ? agent.speed / prevMult * speedMult : agent.speed * speedMult;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A speed error is logged with the employee's first name, or "?" if
                        // reading it failed.
                        DabLogger.Minor(DabLogger.LogModule.EMPLOYEE, "[EmpUpgrade] Speed error for " + empName + ": " + ex.Message);
                    }
                }

                // Packager upgrades
                try
                {
                    // TryCast is the Il2CppInterop cast; it gives null when the employee isn't of
                    // that type, so each type-specific group is skipped for other kinds of
                    // employee.
                    var packager = emp.TryCast<Packager>();
                    if (packager != null)
                    {
                        int packLevel = upgrades.GetValueOrDefault("packSpeed", 0);
                        // The packaging multiplier is set on the game object and also stored in
                        // PackagingSpeedMultipliers for this guid.
                        if (packLevel > 0 && packLevel < PackSpeedTiers.Count)
                        {
                            packager.PackagingSpeedMultiplier = PackSpeedTiers[packLevel].Item2;
                            PackagingSpeedMultipliers[guid] = PackSpeedTiers[packLevel].Item2;
                        }

                        // The station limit is stored as the tier's Multiplier and cast to int,
                        // which drops any fraction, so 3.0 becomes 3 stations.
                        int stationsLevel = upgrades.GetValueOrDefault("maxStations", 0);
                        if (stationsLevel > 0 && stationsLevel < MaxStationsTiers.Count)
                        {
                            // The limit is set both on the packager and on its configuration's
                            // station list, so the assignment UI and the employee use the same
                            // cap.
                            int maxStations = (int)MaxStationsTiers[stationsLevel].Item2;
                            packager.MaxAssignedStations = maxStations;
                            try
                            {
                                // A failure on the configuration is logged on its own and doesn't
                                // undo MaxAssignedStations set above.
                                var config = packager.configuration;
                                if (config != null && config.Stations != null)
                                    config.Stations.MaxItems = maxStations;
                            }
                            catch (Exception ex)
                            {
                                DabLogger.Minor(DabLogger.LogModule.EMPLOYEE, "[EmpUpgrade] Packager config error: " + ex.Message);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    DabLogger.Minor(DabLogger.LogModule.EMPLOYEE, "[EmpUpgrade] Packager error for " + empName + ": " + ex.Message);
                }

                // Botanist upgrades
                try
                {
                    // The botanist group uses the same pattern as the packager group: the pot
                    // limit is set on the botanist and its configuration, and only the task speed
                    // is kept in a dictionary.
                    var botanist = emp.TryCast<Botanist>();
                    if (botanist != null)
                    {
                        int potsLevel = upgrades.GetValueOrDefault("maxPots", 0);
                        if (potsLevel > 0 && potsLevel < MaxPotsTiers.Count)
                        {
                            // The pot count comes from the tier's Multiplier cast to int, so 6.0
                            // gives 6 pots.
                            int maxPots = (int)MaxPotsTiers[potsLevel].Item2;
                            botanist.MaxAssignedPots = maxPots;
                            try
                            {
                                var config = botanist.configuration;
                                if (config != null && config.Assigns != null)
                                    config.Assigns.MaxItems = maxPots;
                            }
                            catch (Exception ex)
                            {
                                DabLogger.Minor(DabLogger.LogModule.EMPLOYEE, "[EmpUpgrade] Botanist config error: " + ex.Message);
                            }
                        }

                        // Task speed is only stored in BotanistTaskSpeedMultipliers and is not set
                        // on the botanist object here.
                        int taskLevel = upgrades.GetValueOrDefault("taskSpeed", 0);
                        // The same range rule applies: level 0 or a level past the end of the tier
                        // list stores nothing.
                        if (taskLevel > 0 && taskLevel < BotanistTaskSpeedTiers.Count)
                            BotanistTaskSpeedMultipliers[guid] = BotanistTaskSpeedTiers[taskLevel].Item2;
                    }
                }
                catch (Exception ex)
                {
                    DabLogger.Minor(DabLogger.LogModule.EMPLOYEE, "[EmpUpgrade] Botanist error for " + empName + ": " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                // The outer catch covers the employee lookup and the dictionary reads and logs the
                // guid, since the name may not be known at that point.
                DabLogger.Minor(DabLogger.LogModule.UI, "ApplySingleEmployeeUpgrade error for " + guid + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Applies all saved upgrades and custom names to employees at runtime.
        /// </summary>
        [HideFromIl2Cpp]
        private void ApplyAllEmployeeUpgrades()
        {
            // Once this flag is set, later calls do nothing. It is set only after a successful
            // pass or when there is no stored data to apply.
            if (_empUpgradesApplied) return;
            if (string.IsNullOrEmpty(_currentUser)) return;
            // Empty dictionaries trigger a load from disk. If both are still empty after loading,
            // the work counts as done and the flag is set.
            if (_employeeUpgrades.Count == 0 && _employeeCustomNames.Count == 0)
            {
                // LoadEmployeeUpgrades depends on _currentUser, which is why an empty user returns
                // earlier without setting the flag.
                LoadEmployeeUpgrades();
                if (_employeeUpgrades.Count == 0 && _employeeCustomNames.Count == 0)
                {
                    _empUpgradesApplied = true;
                    return;
                }
            }

            // Any exception in this block is swallowed and leaves the flag unset, so a later call
            // tries again.
            try
            {
                // With no owned properties, or no property with employees, the method returns
                // without setting the flag, so a call made before employees are spawned is retried
                // later.
                var ownedProps = Il2CppScheduleOne.Property.Property.OwnedProperties;
                if (ownedProps == null || ownedProps.Count == 0) return;

                // The scan stops at the first property that has at least one employee; the
                // employee list is only used as a sign that employees exist.
                bool anyEmployees = false;
                for (int i = 0; i < ownedProps.Count; i++)
                {
                    var prop = ownedProps[i];
                    if (prop == null || prop.Employees == null) continue;
                    if (prop.Employees.Count > 0)
                    {
                        anyEmployees = true;
                        break;
                    }
                }

                // The guid set below joins both dictionaries, so each employee with only upgrades,
                // only a name, or both is applied once.
                if (!anyEmployees) return;

                // Apply upgrades and names for all employees that have stored data
                var allGuids = new HashSet<string>();
                // A HashSet drops duplicates, so a guid present in both dictionaries is counted
                // and applied only once.
                foreach (var guid in _employeeUpgrades.Keys)
                    allGuids.Add(guid);
                foreach (var guid in _employeeCustomNames.Keys)
                    allGuids.Add(guid);

                // Guids whose employee no longer resolves are skipped inside
                // ApplySingleEmployeeUpgrade but still count toward the logged total.
                foreach (var guid in allGuids)
                {
                    ApplySingleEmployeeUpgrade(guid);
                }

                // The logged count is the number of distinct stored guids, not the number of
                // employees actually found.
                _empUpgradesApplied = true;
                DabLogger.Info(DabLogger.LogModule.UI, $"Applied employee upgrades/names for {allGuids.Count} employees");
            }
            catch { }
        }

        /// <summary>
        /// Saves employee upgrades and custom names to per-user JSON files.
        /// </summary>
        [HideFromIl2Cpp]
        private void SaveEmployeeUpgrades()
        {
            // Save errors are logged as minor and never thrown to the caller, so a failed save
            // leaves the in-memory state as it is.
            try
            {
                // Nothing is written when the user folder is empty or equals the shared accounts
                // root, so an unset user can't write into that root.
                string userPath = AccountPaths.UserDir(_currentUser);
                // The folder is created if needed before the files are written.
                if (string.IsNullOrEmpty(userPath) || userPath == Main.AccountsPath) return;
                if (!Directory.Exists(userPath))
                    Directory.CreateDirectory(userPath);

                // Save upgrades
                string upgradesPath = Path.Combine(userPath, "employee_upgrades.json");
                // The saved copy leaves out any level of 0 or below, and any employee left with no
                // upgrades, so base-tier entries aren't written; a level of 0 read back still
                // means base through GetValueOrDefault.
                var cleanDict = new Dictionary<string, Dictionary<string, int>>();
                foreach (var kvp in _employeeUpgrades)
                {
                    var empUpgrades = new Dictionary<string, int>();
                    foreach (var upgrade in kvp.Value)
                    {
                        // Only positive levels are kept, so a dictionary with {"speed": 0,
                        // "maxPots": 2} is saved as {"maxPots": 2}.
                        if (upgrade.Value > 0)
                            empUpgrades[upgrade.Key] = upgrade.Value;
                    }
                    // An employee whose levels are all 0 is left out of the saved object entirely.
                    if (empUpgrades.Count > 0)
                        cleanDict[kvp.Key] = empUpgrades;
                }
                // The upgrades file is always rewritten, even as an empty object, and the indented
                // format makes it readable by hand.
                var opts = new JsonSerializerOptions { WriteIndented = true };
                string json = JsonSerializer.Serialize(cleanDict, opts);
                File.WriteAllText(upgradesPath, json);

                // Save custom names
                string namesPath = Path.Combine(userPath, "employee_names.json");
                // The names file is written only when at least one custom name exists; with no
                // names, no write is made to it.
                if (_employeeCustomNames.Count > 0)
                {
                    string namesJson = JsonSerializer.Serialize(_employeeCustomNames, opts);
                    File.WriteAllText(namesPath, namesJson);
                }
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.IO, "SaveEmployeeUpgrades error: " + ex.Message);
            }
        }

        /// <summary>
        /// Loads employee upgrades and custom names from per-user JSON files.
        /// </summary>
        [HideFromIl2Cpp]
        private void LoadEmployeeUpgrades()
        {
            // Both dictionaries are cleared before reading, so a missing file, a missing user
            // folder or a read error leaves them empty rather than holding the previous user's
            // data.
            _employeeUpgrades.Clear();
            _employeeCustomNames.Clear();
            try
            {
                string userPath = AccountPaths.UserDir(_currentUser);
                if (string.IsNullOrEmpty(userPath) || userPath == Main.AccountsPath) return;

                // Load upgrades
                string upgradesPath = Path.Combine(userPath, "employee_upgrades.json");
                // A missing upgrades file leaves the upgrade dictionary empty; the names file is
                // handled on its own below.
                if (File.Exists(upgradesPath))
                {
                    string json = File.ReadAllText(upgradesPath);
                    // The file is read as guid to upgrade key to level, the same shape
                    // SaveEmployeeUpgrades writes.
                    var dict = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, int>>>(json);
                    // A JSON null gives a null result, which is ignored so the dictionary stays
                    // empty rather than null; otherwise the deserialized object replaces the
                    // field.
                    if (dict != null)
                        _employeeUpgrades = dict;
                }

                // Load custom names
                string namesPath = Path.Combine(userPath, "employee_names.json");
                // The names file holds guid to full name, and the same null guard applies.
                if (File.Exists(namesPath))
                {
                    string json = File.ReadAllText(namesPath);
                    var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                    if (dict != null)
                        _employeeCustomNames = dict;
                }
            }
            catch (Exception ex)
            {
                // A parse or IO error stops loading at that point, so upgrades may be loaded while
                // names are not, and the error is logged as minor.
                DabLogger.Minor(DabLogger.LogModule.IO, "LoadEmployeeUpgrades error: " + ex.Message);
            }
        }
    }
}

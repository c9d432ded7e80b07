/*
 * Builds the wage manager panel by clearing the content transform and rebuilding it from the owned
 * properties and their employees. Each property that has employees gets a header row with counts,
 * the sum due, a pay-all button and an auto-pay toggle, followed by one row per employee with
 * mugshot, name, type, upgrade total, wage, status, pay, upgrade and auto-pay controls. Every
 * button is wired the same way: a managed closure goes to ButtonActionProxy.Register, and the
 * proxy's Invoke is converted into an Il2Cpp UnityAction for onClick. The auto-pay toggles flip
 * entries in _autoPayLocations and _autoPayEmployees and persist them through SaveWageSettings.
 * Paying one employee looks the employee up again by GUID, checks PaidForToday, calls
 * ExecuteWagePayment and then rebuilds the panel.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Property;
using UnityEngine;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;
using Image = UnityEngine.UI.Image;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds the whole list on every call rather than updating rows in place, so any handler
        /// that changes wage state can simply call this again. The row order in the content is each
        /// property's header followed by that property's employee rows.
        /// </summary>
        [HideFromIl2Cpp]
        private void RefreshWageManagerDisplay()
        {
            // Without a content transform nothing is rebuilt, and neither the summary nor
            // UpdateWageAccountLabel runs.
            if (_wageManagerContent == null) return;

            // Clear existing children
            for (int i = _wageManagerContent.childCount - 1; i >= 0; i--)
                Destroy(_wageManagerContent.GetChild(i).gameObject);

            // These three greens are shared by the headers, the pay buttons and the auto-pay
            // toggles, and the toggle closures capture them to restyle buttons later.
            Color WageGreen = new Color(0.30f, 0.69f, 0.31f);
            Color WageGreenDark = new Color(0.20f, 0.45f, 0.22f);
            Color WageGreenLight = new Color(0.45f, 0.85f, 0.47f);

            // The totals accumulate across all properties and are read by the summary after the
            // try block, so an exception partway through still leaves the totals from the
            // properties already walked.
            int totalEmployees = 0;
            int unpaidCount = 0;
            float totalWagesDue = 0f;

            try
            {
                // An empty or null list shows a placeholder row and returns from inside the try
                // block. That return skips both the summary block and UpdateWageAccountLabel,
                // which is why the summary text is set here.
                var props = Property.OwnedProperties;
                if (props == null || props.Count == 0)
                {
                    var emptyGo = new GameObject("EmptyState");
                    emptyGo.transform.SetParent(_wageManagerContent, false);
                    var emptyLE = emptyGo.AddComponent<LayoutElement>();
                    emptyLE.preferredHeight = 80f;
                    var emptyImg = emptyGo.AddComponent<Image>();
                    emptyImg.color = new Color(0.06f, 0.06f, 0.08f, 1f);
                    var emptyLabel = CreateText(emptyGo.transform, "No properties owned yet.\nHire employees to manage wages.",
                        13, FontStyle.Italic, TextAnchor.MiddleCenter, BankTheme.TextDim);
                    // Stretching the label to the parent's full rect with zero offsets makes it
                    // fill the 80-pixel placeholder. The same four-line pattern sizes every label
                    // and button that fills its parent below.
                    emptyLabel.rectTransform.anchorMin = Vector2.zero;
                    emptyLabel.rectTransform.anchorMax = Vector2.one;
                    emptyLabel.rectTransform.offsetMin = Vector2.zero;
                    emptyLabel.rectTransform.offsetMax = Vector2.zero;
                    if (_wageManagerSummaryText != null) _wageManagerSummaryText.text = "No employees found";
                    return;
                }

                // Each property is read inside its own try block, so a property whose indexing or
                // Employees access throws is skipped without aborting the others.
                for (int pi = 0; pi < props.Count; pi++)
                {
                    Il2CppScheduleOne.Property.Property prop = null;
                    try { prop = props[pi]; } catch { continue; }
                    if (prop == null) continue;

                    Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Employees.Employee> empList = null;
                    try { empList = prop.Employees; } catch { continue; }
                    // Properties without employees get no header row at all.
                    if (empList == null || empList.Count == 0) continue;

                    string propName = prop.name ?? "Unknown";
                    // WageLocationNames maps the raw object name to a display name and falls back
                    // to the raw name. The raw propName, not the display name, keys the pay-all
                    // and auto-pay actions.
                    string displayName = WageLocationNames.GetValueOrDefault(propName, propName);

                    // Count employees and unpaid wages for this location
                    int locUnpaid = 0;
                    // This first pass only counts, so the header can show figures before the
                    // employee rows exist. Null entries are skipped, and an exception on one
                    // employee is swallowed after whatever counters were already incremented for
                    // it.
                    float locDue = 0f;
                    for (int ei = 0; ei < empList.Count; ei++)
                    {
                        try
                        {
                            var emp = empList[ei];
                            if (emp == null) continue;
                            totalEmployees++;
                            if (!emp.PaidForToday)
                            {
                                unpaidCount++;
                                locUnpaid++;
                                totalWagesDue += emp.DailyWage;
                                locDue += emp.DailyWage;
                            }
                        }
                        catch { }
                    }

                    // Location header row
                    var locGo = new GameObject($"Loc_{propName}");
                    // Passing false to SetParent keeps the object's local values rather than its
                    // world position, which is what layout-driven UI needs. Every row and child
                    // below is parented the same way.
                    locGo.transform.SetParent(_wageManagerContent, false);
                    var locLE = locGo.AddComponent<LayoutElement>();
                    // Setting the minimum height equal to the preferred height fixes the header at
                    // 38 pixels inside the layout group.
                    locLE.preferredHeight = 38f;
                    locLE.minHeight = 38f;
                    var locImg = locGo.AddComponent<Image>();
                    locImg.color = new Color(0.10f, 0.12f, 0.10f, 1f);
                    var outline = locGo.AddComponent<Outline>();
                    outline.effectColor = WageGreen;
                    outline.effectDistance = new Vector2(1f, -1f);

                    var locParent = locGo.transform;
                    // The employee count is empList.Count, which includes null slots, while the
                    // unpaid figure counts only readable employees. For example, 3 employees with
                    // 2 unpaid reads "Dock  (3 employees, 2 unpaid)", and with none unpaid the
                    // suffix is dropped.
                    var locLabel = CreateText(locParent, $"{displayName}  ({empList.Count} employees{(locUnpaid > 0 ? $", {locUnpaid} unpaid" : "")})",
                        12, FontStyle.Bold, TextAnchor.MiddleLeft, WageGreen);
                    locLabel.rectTransform.anchorMin = new Vector2(0.02f, 0f);
                    locLabel.rectTransform.anchorMax = new Vector2(0.55f, 1f);
                    locLabel.rectTransform.offsetMin = Vector2.zero;
                    locLabel.rectTransform.offsetMax = Vector2.zero;

                    // The due label appears only when some wage is owed. N0 rounds to whole units,
                    // so a locDue of 1249.6 shows as "$1,250 due".
                    if (locDue > 0f)
                    {
                        var locDueLabel = CreateText(locGo.transform, $"${locDue:N0} due", 10, FontStyle.Normal, TextAnchor.MiddleCenter,
                            new Color(0.85f, 0.55f, 0.55f));
                        locDueLabel.rectTransform.anchorMin = new Vector2(0.55f, 0f);
                        locDueLabel.rectTransform.anchorMax = new Vector2(0.70f, 1f);
                        locDueLabel.rectTransform.offsetMin = Vector2.zero;
                        locDueLabel.rectTransform.offsetMax = Vector2.zero;
                    }

                    // The pay-all button exists only while at least one employee here is unpaid,
                    // so a fully paid location shows just the label and the toggle.
                    if (locUnpaid > 0)
                    {
                        var payLocGo = new GameObject("PayLoc_" + propName);
                        payLocGo.transform.SetParent(locGo.transform, false);
                        var payLocRT = payLocGo.AddComponent<RectTransform>();
                        // The header is split into horizontal anchor bands: label 0.02–0.55, due
                        // 0.55–0.70, pay-all 0.71–0.88 and toggle 0.89–0.98.
                        payLocRT.anchorMin = new Vector2(0.71f, 0.1f);
                        payLocRT.anchorMax = new Vector2(0.88f, 0.9f);
                        payLocRT.offsetMin = Vector2.zero;
                        payLocRT.offsetMax = Vector2.zero;
                        var payLocImg = payLocGo.AddComponent<Image>();
                        payLocImg.color = WageGreenDark;
                        var payLocBtn = payLocGo.AddComponent<Button>();
                        payLocBtn.targetGraphic = payLocImg;
                        var payLocText = CreateText(payLocGo.transform, "PAY ALL", 9, FontStyle.Bold, TextAnchor.MiddleCenter, WageGreenLight);
                        payLocText.rectTransform.anchorMin = Vector2.zero;
                        payLocText.rectTransform.anchorMax = Vector2.one;
                        payLocText.rectTransform.offsetMin = Vector2.zero;
                        payLocText.rectTransform.offsetMax = Vector2.zero;
                        var capturedPropName = propName;
                        var payLocProxy = payLocGo.AddComponent<ButtonActionProxy>();
                        // The closure goes to ButtonActionProxy.Register and its result is stored
                        // on the proxy through SetId. The next line makes onClick call the proxy's
                        // Invoke, converted to a UnityAction by DelegateSupport.ConvertDelegate so
                        // that Il2Cpp can hold the managed delegate.
                        payLocProxy.SetId(ButtonActionProxy.Register(() => { WagePayLocation(capturedPropName); }));
                        payLocBtn.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(new System.Action(payLocProxy.Invoke)));
                    }

                    // Auto-pay toggle for this location
                    bool locAutoPay = _autoPayLocations.GetValueOrDefault(propName, false);
                    // Locations missing from _autoPayLocations count as manual. The toggle shows
                    // "A" for auto and "M" for manual.
                    var autoLocGo = new GameObject($"AutoLoc_{propName}");
                    autoLocGo.transform.SetParent(locGo.transform, false);
                    var autoLocRT = autoLocGo.AddComponent<RectTransform>();
                    autoLocRT.anchorMin = new Vector2(0.89f, 0.1f);
                    autoLocRT.anchorMax = new Vector2(0.98f, 0.9f);
                    autoLocRT.offsetMin = Vector2.zero;
                    autoLocRT.offsetMax = Vector2.zero;
                    var autoLocImg = autoLocGo.AddComponent<Image>();
                    autoLocImg.color = locAutoPay ? WageGreenDark : new Color(0.15f, 0.15f, 0.18f, 1f);
                    var autoLocBtn = autoLocGo.AddComponent<Button>();
                    autoLocBtn.targetGraphic = autoLocImg;
                    var autoLocLabel = CreateText(autoLocGo.transform, locAutoPay ? "A" : "M", 10, FontStyle.Bold, TextAnchor.MiddleCenter,
                        locAutoPay ? WageGreenLight : BankTheme.TextDim);
                    autoLocLabel.rectTransform.anchorMin = Vector2.zero;
                    autoLocLabel.rectTransform.anchorMax = Vector2.one;
                    autoLocLabel.rectTransform.offsetMin = Vector2.zero;
                    autoLocLabel.rectTransform.offsetMax = Vector2.zero;
                    var capturedLocName = propName;
                    var autoLocProxy = autoLocGo.AddComponent<ButtonActionProxy>();
                    // The closure reads the current value from the dictionary instead of the
                    // captured locAutoPay. This lets repeated clicks alternate correctly without a
                    // rebuild, because the button and its label are restyled in place and the
                    // change is saved at once.
                    autoLocProxy.SetId(ButtonActionProxy.Register(() =>
                    {
                        bool current = _autoPayLocations.GetValueOrDefault(capturedLocName, false);
                        _autoPayLocations[capturedLocName] = !current;
                        autoLocImg.color = !current ? WageGreenDark : new Color(0.15f, 0.15f, 0.18f, 1f);
                        autoLocLabel.text = !current ? "A" : "M";
                        autoLocLabel.color = !current ? WageGreenLight : BankTheme.TextDim;
                        SaveWageSettings();
                    }));
                    autoLocBtn.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(new System.Action(autoLocProxy.Invoke)));

                    // The second pass builds the employee rows. They are parented directly to the
                    // content, not to the header, so they sit as flat siblings right after their
                    // header in the layout.
                    for (int ei = 0; ei < empList.Count; ei++)
                    {
                        Il2CppScheduleOne.Employees.Employee emp = null;
                        try { emp = empList[ei]; } catch { continue; }
                        if (emp == null) continue;

                        string empName = "Employee";
                        // The name falls back from FirstName to fullName to "Employee" only on
                        // null values. If the cast or property access throws, the initial
                        // "Employee" stays.
                        try { empName = ((NPC)emp).FirstName ?? ((NPC)emp).fullName ?? "Employee"; } catch { }
                        string empType = "Worker";
                        // Each field is read in its own try block, so one failing property leaves
                        // its default (Worker, 0, unpaid) while the rest of the row still renders.
                        try { empType = emp.EmployeeType.ToString(); } catch { }
                        float empWage = 0f;
                        try { empWage = emp.DailyWage; } catch { }
                        bool empPaid = false;
                        try { empPaid = emp.PaidForToday; } catch { }
                        string empGuid = "";
                        // The GUID string names the row objects and keys _employeeUpgrades,
                        // _autoPayEmployees and the later FindEmployeeByGuid lookup.
                        try { empGuid = ((NPC)emp).GUID.ToString(); } catch { }

                        // Employee row
                        var empGo = new GameObject($"Emp_{empGuid}");
                        empGo.transform.SetParent(_wageManagerContent, false);
                        var empLE = empGo.AddComponent<LayoutElement>();
                        empLE.preferredHeight = 58f;
                        empLE.minHeight = 58f;
                        var empImg = empGo.AddComponent<Image>();
                        // Paid rows get a green-tinted background and outline, and unpaid rows a
                        // red-tinted one.
                        empImg.color = empPaid ? new Color(0.06f, 0.08f, 0.06f, 1f) : new Color(0.08f, 0.06f, 0.06f, 1f);
                        var empOutline = empGo.AddComponent<Outline>();
                        empOutline.effectColor = empPaid ? new Color(0.20f, 0.30f, 0.20f, 1f) : new Color(0.30f, 0.20f, 0.20f, 1f);
                        empOutline.effectDistance = new Vector2(1f, -1f);

                        // Mugshot image (left side)
                        var mugGo = new GameObject("Mugshot");
                        mugGo.transform.SetParent(empGo.transform, false);
                        var mugRT = mugGo.AddComponent<RectTransform>();
                        mugRT.anchorMin = new Vector2(0.02f, 0.08f);
                        mugRT.anchorMax = new Vector2(0.10f, 0.92f);
                        mugRT.offsetMin = Vector2.zero;
                        mugRT.offsetMax = Vector2.zero;
                        var mugImg = mugGo.AddComponent<Image>();
                        mugImg.color = new Color(0.15f, 0.15f, 0.18f, 1f);
                        // Turning off raycasts keeps the mugshot from catching pointer events over
                        // the row.
                        mugImg.raycastTarget = false;
                        // Without a sprite, the mugshot keeps its plain dark fill.
                        try
                        {
                            var mugSprite = ((NPC)emp).MugshotSprite;
                            if (mugSprite != null)
                            {
                                mugImg.sprite = mugSprite;
                            }
                        }
                        catch { }

                        int totalUpgrade = 0;
                        if (_employeeUpgrades.ContainsKey(empGuid))
                        {
                            // All upgrade levels for the employee are summed, so values of 2 and 1
                            // display as a light-blue "⬆3" after the type.
                            foreach (var kv in _employeeUpgrades[empGuid]) totalUpgrade += kv.Value;
                        }
                        string upgString = totalUpgrade > 0 ? $" <color=#66CCFF>⬆{totalUpgrade}</color>" : "";
                        var empNameLabel = CreateText(empGo.transform, empName ?? "", 12, FontStyle.Bold, TextAnchor.MiddleLeft, Color.white);
                        empNameLabel.rectTransform.anchorMin = new Vector2(0.12f, 0.50f);
                        empNameLabel.rectTransform.anchorMax = new Vector2(0.42f, 0.95f);
                        empNameLabel.rectTransform.offsetMin = Vector2.zero;
                        empNameLabel.rectTransform.offsetMax = Vector2.zero;

                        var empTypeLabel = CreateText(empGo.transform, empType + upgString, 9, FontStyle.Italic, TextAnchor.MiddleLeft, BankTheme.TextDim);
                        empTypeLabel.rectTransform.anchorMin = new Vector2(0.12f, 0.05f);
                        empTypeLabel.rectTransform.anchorMax = new Vector2(0.30f, 0.50f);
                        empTypeLabel.rectTransform.offsetMin = Vector2.zero;
                        empTypeLabel.rectTransform.offsetMax = Vector2.zero;
                        // Rich text must be on for the <color> tag in upgString to render instead
                        // of showing as literal text.
                        empTypeLabel.supportRichText = true;

                        // This shows the wage as a whole number per day, for example "$150/day".
                        var empWageLabel = CreateText(empGo.transform, $"${empWage:N0}/day", 9, FontStyle.Bold, TextAnchor.MiddleCenter, BankTheme.Accent);
                        empWageLabel.rectTransform.anchorMin = new Vector2(0.30f, 0.05f);
                        empWageLabel.rectTransform.anchorMax = new Vector2(0.42f, 0.50f);
                        empWageLabel.rectTransform.offsetMin = Vector2.zero;
                        empWageLabel.rectTransform.offsetMax = Vector2.zero;

                        // Status badge
                        var statusLabel = CreateText(empGo.transform, empPaid ? "PAID" : "UNPAID", 9, FontStyle.Bold,
                            TextAnchor.MiddleCenter, empPaid ? WageGreen : new Color(0.85f, 0.4f, 0.4f));
                        // Row anchors run left to right: mugshot to 0.10, name and type/wage to
                        // 0.42, status 0.43–0.53, pay 0.54–0.67, upgrade 0.68–0.82, auto
                        // 0.84–0.98.
                        statusLabel.rectTransform.anchorMin = new Vector2(0.43f, 0.15f);
                        statusLabel.rectTransform.anchorMax = new Vector2(0.53f, 0.85f);
                        statusLabel.rectTransform.offsetMin = Vector2.zero;
                        statusLabel.rectTransform.offsetMax = Vector2.zero;

                        // Pay button (individual)
                        var payEmpGo = new GameObject("PayEmp_" + empGuid);
                        payEmpGo.transform.SetParent(empGo.transform, false);
                        var payEmpRT = payEmpGo.AddComponent<RectTransform>();
                        payEmpRT.anchorMin = new Vector2(0.54f, 0.15f);
                        payEmpRT.anchorMax = new Vector2(0.67f, 0.85f);
                        payEmpRT.offsetMin = Vector2.zero;
                        payEmpRT.offsetMax = Vector2.zero;
                        var payEmpImg = payEmpGo.AddComponent<Image>();
                        payEmpImg.color = empPaid ? new Color(0.12f, 0.12f, 0.12f, 1f) : WageGreenDark;
                        var payEmpOutline = payEmpGo.AddComponent<Outline>();
                        payEmpOutline.effectColor = empPaid ? new Color(0.20f, 0.20f, 0.20f, 1f) : WageGreen;
                        payEmpOutline.effectDistance = new Vector2(1f, -1f);
                        var payEmpBtn = payEmpGo.AddComponent<Button>();
                        payEmpBtn.targetGraphic = payEmpImg;
                        // For a paid employee the button is disabled, shows "PAID" and gets no
                        // click handler, because the listener below is added only when unpaid.
                        payEmpBtn.interactable = !empPaid;
                        var payEmpText = CreateText(payEmpGo.transform, empPaid ? "PAID" : "PAY", 9, FontStyle.Bold, TextAnchor.MiddleCenter,
                            empPaid ? new Color(0.3f, 0.3f, 0.3f) : WageGreenLight);
                        payEmpText.rectTransform.anchorMin = Vector2.zero;
                        payEmpText.rectTransform.anchorMax = Vector2.one;
                        payEmpText.rectTransform.offsetMin = Vector2.zero;
                        payEmpText.rectTransform.offsetMax = Vector2.zero;

                        if (!empPaid)
                        {
                            var capturedGuid = empGuid;
                            var capturedName = empName;
                            // The wage is captured when the row is built, and that snapshot is the
                            // amount WagePayByGuid passes to ExecuteWagePayment. A later wage
                            // change takes effect only after a rebuild.
                            var capturedWage = empWage;
                            var payEmpProxy = payEmpGo.AddComponent<ButtonActionProxy>();
                            payEmpProxy.SetId(ButtonActionProxy.Register(() => { WagePayByGuid(capturedGuid, capturedName, capturedWage); }));
                            payEmpBtn.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(new System.Action(payEmpProxy.Invoke)));
                        }

                        // Upgrade button
                        Color upgColor = new Color(0.4f, 0.8f, 0.95f);
                        Color upgBg = new Color(0.15f, 0.3f, 0.4f);
                        var upgEmpGo = new GameObject("UpgEmp_" + empGuid);
                        upgEmpGo.transform.SetParent(empGo.transform, false);
                        var upgEmpRT = upgEmpGo.AddComponent<RectTransform>();
                        upgEmpRT.anchorMin = new Vector2(0.68f, 0.15f);
                        upgEmpRT.anchorMax = new Vector2(0.82f, 0.85f);
                        upgEmpRT.offsetMin = Vector2.zero;
                        upgEmpRT.offsetMax = Vector2.zero;
                        var upgEmpImg = upgEmpGo.AddComponent<Image>();
                        upgEmpImg.color = upgBg;
                        var upgEmpOutline = upgEmpGo.AddComponent<Outline>();
                        upgEmpOutline.effectColor = upgColor;
                        upgEmpOutline.effectDistance = new Vector2(1f, -1f);
                        var upgEmpBtn = upgEmpGo.AddComponent<Button>();
                        upgEmpBtn.targetGraphic = upgEmpImg;
                        var upgEmpText = CreateText(upgEmpGo.transform, "UPGRADE", 8, FontStyle.Bold, TextAnchor.MiddleCenter, upgColor);
                        upgEmpText.rectTransform.anchorMin = Vector2.zero;
                        upgEmpText.rectTransform.anchorMax = Vector2.one;
                        upgEmpText.rectTransform.offsetMin = Vector2.zero;
                        upgEmpText.rectTransform.offsetMax = Vector2.zero;
                        var upgCapturedGuid = empGuid;
                        var upgEmpProxy = upgEmpGo.AddComponent<ButtonActionProxy>();
                        // The upgrade button is wired for every employee, paid or not, and opens
                        // the modal by GUID.
                        upgEmpProxy.SetId(ButtonActionProxy.Register(() => { ShowEmployeeUpgradeModal(upgCapturedGuid); }));
                        upgEmpBtn.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(new System.Action(upgEmpProxy.Invoke)));

                        // Auto-pay toggle
                        bool empAutoPay = _autoPayEmployees.GetValueOrDefault(empGuid, false);
                        // Employees missing from _autoPayEmployees count as manual, labelled
                        // "Manual" versus "AUTO".
                        var autoEmpGo = new GameObject("AutoEmp_" + empGuid);
                        autoEmpGo.transform.SetParent(empGo.transform, false);
                        var autoEmpRT = autoEmpGo.AddComponent<RectTransform>();
                        autoEmpRT.anchorMin = new Vector2(0.84f, 0.15f);
                        autoEmpRT.anchorMax = new Vector2(0.98f, 0.85f);
                        autoEmpRT.offsetMin = Vector2.zero;
                        autoEmpRT.offsetMax = Vector2.zero;
                        var autoEmpImg = autoEmpGo.AddComponent<Image>();
                        autoEmpImg.color = empAutoPay ? WageGreenDark : new Color(0.12f, 0.12f, 0.15f, 1f);
                        var autoEmpBtn = autoEmpGo.AddComponent<Button>();
                        autoEmpBtn.targetGraphic = autoEmpImg;
                        var autoEmpLabel = CreateText(autoEmpGo.transform, empAutoPay ? "AUTO" : "Manual", 8, FontStyle.Bold, TextAnchor.MiddleCenter,
                            empAutoPay ? WageGreenLight : BankTheme.TextDim);
                        autoEmpLabel.rectTransform.anchorMin = Vector2.zero;
                        autoEmpLabel.rectTransform.anchorMax = Vector2.one;
                        autoEmpLabel.rectTransform.offsetMin = Vector2.zero;
                        autoEmpLabel.rectTransform.offsetMax = Vector2.zero;
                        var capturedEmpGuid = empGuid;
                        var autoEmpProxy = autoEmpGo.AddComponent<ButtonActionProxy>();
                        // This uses the same toggle pattern as the location button: it reads the
                        // live dictionary value, flips it, restyles the captured image and label,
                        // then saves.
                        autoEmpProxy.SetId(ButtonActionProxy.Register(() =>
                        {
                            bool current = _autoPayEmployees.GetValueOrDefault(capturedEmpGuid, false);
                            _autoPayEmployees[capturedEmpGuid] = !current;
                            autoEmpImg.color = !current ? WageGreenDark : new Color(0.12f, 0.12f, 0.15f, 1f);
                            autoEmpLabel.text = !current ? "AUTO" : "Manual";
                            autoEmpLabel.color = !current ? WageGreenLight : BankTheme.TextDim;
                            SaveWageSettings();
                        }));
                        autoEmpBtn.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(new System.Action(autoEmpProxy.Invoke)));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception that escapes the per-item guards stops the rebuild. Rows already
                // created stay on screen, and the error is logged as critical under the UI module.
                DabLogger.Critical(DabLogger.LogModule.UI, $"RefreshWageManagerDisplay error: {ex.Message}", null);
            }

            // Update summary
            if (_wageManagerSummaryText != null)
            {
                // Cash stays 0 if the MoneyManager singleton is missing or reading it throws.
                float cash = 0f;
                try
                {
                    var mm = NetworkSingleton<MoneyManager>.Instance;
                    if (mm != null) cash = mm.cashBalance;
                }
                catch { }
                float bank = 0f;
                // Bank is the sum of every sub-account balance, so balances of 500 and 1200 show
                // "Bank: $1,700".
                if (_subAccounts != null) foreach (var sa in _subAccounts) bank += sa.Balance;
                _wageManagerSummaryText.text = $"Employees: {totalEmployees}  |  Unpaid: {unpaidCount}  |  Wages Due: ${totalWagesDue:N0}  |  Cash: ${cash:N0}  |  Bank: ${bank:N0}";
            }

            // This runs after the summary on every path that got past the null check and the
            // empty-properties return.
            UpdateWageAccountLabel();
        }

        /// <summary>
        /// Scans every owned property's employee list and returns the first employee whose GUID
        /// string equals the argument. It returns null if no employee matches, if the property list
        /// is null, or if any access throws.
        /// </summary>
        [HideFromIl2Cpp]
        private Il2CppScheduleOne.Employees.Employee FindEmployeeByGuid(string guid)
        {
            try
            {
                var props = Property.OwnedProperties;
                if (props == null) return null;
                for (int pi = 0; pi < props.Count; pi++)
                {
                    var prop = props[pi];
                    // The null-conditional skips null properties as well as properties whose
                    // Employees list is null.
                    if (prop?.Employees == null) continue;
                    for (int ei = 0; ei < prop.Employees.Count; ei++)
                    {
                        var emp = prop.Employees[ei];
                        if (emp == null) continue;
                        if (((NPC)emp).GUID.ToString() == guid) return emp;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Looks the employee up again by GUID rather than using the object seen at build time, so
        /// a row whose employee no longer exists in any owned property reports "Employee not
        /// found!".
        /// </summary>
        [HideFromIl2Cpp]
        private void WagePayByGuid(string empGuid, string empName, float wage)
        {
            var emp = FindEmployeeByGuid(empGuid);
            if (emp == null)
            {
                if (_wageManagerStatusText != null) _wageManagerStatusText.text = "Employee not found!";
                return;
            }

            // The employee may have been paid since the row was built, for example by the pay-all
            // button or auto-pay. Refreshing here turns the stale row into its paid state.
            if (emp.PaidForToday)
            {
                if (_wageManagerStatusText != null) _wageManagerStatusText.text = empName + " is already paid for today.";
                RefreshWageManagerDisplay();
                return;
            }

            // Success updates the status and rebuilds the panel. Any false result from
            // ExecuteWagePayment is reported as a shortage of funds, and the display is left
            // unchanged.
            bool success = ExecuteWagePayment(emp, wage, empName);
            if (success)
            {
                if (_wageManagerStatusText != null) _wageManagerStatusText.text = $"Paid ${wage:N0} to {empName}";
                RefreshWageManagerDisplay();
            }
            else
            {
                if (_wageManagerStatusText != null) _wageManagerStatusText.text = "Not enough funds to pay " + empName + "!";
            }
        }
    }
}

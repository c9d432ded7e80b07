/*
 * Builds and refreshes the debug log viewer of the bank UI, and opens the furniture shop page.
 * Level and module filters live in _debugLevelFilter and _debugModuleFilter, where -1 means ALL.
 * The filter handlers update their labels or highlights and then call RefreshDebugLogDisplay.
 * RefreshDebugLogDisplay merges file and memory log entries, removes duplicates, filters them,
 * updates the stats text and rebuilds the rows through CreateDebugLogRow. _debugLogRows holds the
 * live rows so the next refresh can destroy them; CreateDebugLogRow also reads its count to
 * alternate row shading.
 */
using UnityEngine;
using UnityEngine.UI;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Managing;
using Il2CppInterop.Runtime;
using UnityEngine.EventSystems;
using Il2CppTMPro;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine.Events;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Reflection;
using System.Diagnostics;
using MelonLoader;

namespace DradeNor
{
    public partial class BankController : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Builds one labelled toggle row spanning the vertical anchor band yMin..yMax of parent.
        /// It returns both the Toggle and its row object so the caller can set the starting state
        /// or hide the whole row.
        /// </summary>
        [HideFromIl2Cpp]
        private (Toggle toggle, GameObject row) CreateDebugToggleRow(Transform parent, string label, float yMin, float yMax, Action<bool> onChange)
        {
            var rowGo = new GameObject(label + "Row");
            rowGo.transform.SetParent(parent, false);
            var rowRt = rowGo.AddComponent<RectTransform>();
            // The row spans 5%–95% of the parent's width. Zero offsets make the rect match its
            // anchors exactly, so yMin/yMax alone decide where the row sits.
            rowRt.anchorMin = new Vector2(0.05f, yMin);
            rowRt.anchorMax = new Vector2(0.95f, yMax);
            rowRt.offsetMin = Vector2.zero;
            rowRt.offsetMax = Vector2.zero;

            // Label
            var lbl = CreateText(rowGo.transform, label, 10, FontStyle.Normal, TextAnchor.MiddleLeft, BankTheme.TextPrimary);
            // The label takes the left 70% of the row, leaving the right side for the toggle box.
            lbl.rectTransform.anchorMin = new Vector2(0f, 0f);
            lbl.rectTransform.anchorMax = new Vector2(0.7f, 1f);
            lbl.rectTransform.offsetMin = Vector2.zero;
            lbl.rectTransform.offsetMax = Vector2.zero;

            // Toggle
            var toggleGo = new GameObject("Toggle");
            toggleGo.transform.SetParent(rowGo.transform, false);
            var toggleRt = toggleGo.AddComponent<RectTransform>();
            // The toggle box fills 75%–95% of the row's width and 15%–85% of its height, leaving a
            // small gap after the label.
            toggleRt.anchorMin = new Vector2(0.75f, 0.15f);
            toggleRt.anchorMax = new Vector2(0.95f, 0.85f);
            toggleRt.offsetMin = Vector2.zero;
            toggleRt.offsetMax = Vector2.zero;

            var toggleBg = toggleGo.AddComponent<Image>();
            toggleBg.color = new Color(0.2f, 0.2f, 0.24f);

            var toggle = toggleGo.AddComponent<Toggle>();
            // The background image is the target graphic, so hover and press tint it.
            toggle.targetGraphic = toggleBg;

            var checkGo = new GameObject("Checkmark");
            checkGo.transform.SetParent(toggleGo.transform, false);
            var checkRt = checkGo.AddComponent<RectTransform>();
            checkRt.anchorMin = new Vector2(0.15f, 0.15f);
            checkRt.anchorMax = new Vector2(0.85f, 0.85f);
            checkRt.offsetMin = Vector2.zero;
            checkRt.offsetMax = Vector2.zero;

            var checkImg = checkGo.AddComponent<Image>();
            checkImg.color = new Color(0f, 0.87f, 0.67f);
            // The Toggle shows this checkmark image only while isOn is true.
            toggle.graphic = checkImg;

            // Under Il2Cpp a managed Action must go through DelegateSupport.ConvertDelegate to
            // become a UnityAction. The null-conditional call lets callers pass a null onChange.
            toggle.onValueChanged.AddListener(DelegateSupport.ConvertDelegate<UnityAction<bool>>(new System.Action<bool>(val => onChange?.Invoke(val))));

            return (toggle, rowGo);
        }

        [HideFromIl2Cpp]
        private void UpdateDebugFilterButtonHighlights()
        {
            var accentColor = new Color(0f, 0.87f, 0.67f);
            var defaultColors = new Color[] {
                new Color(0.3f, 0.3f, 0.35f),       // ALL
                new Color(0.15f, 0.5f, 0.3f),       // Success
                new Color(0.6f, 0.5f, 0.15f),       // Minor
                new Color(0.6f, 0.2f, 0.2f),        // Critical
                new Color(0.4f, 0.4f, 0.4f)         // Debug
            };

            // Assumes _debugLevelFilterBtnImages has at least five slots, one per colour in
            // defaultColors.
            for (int i = 0; i < 5; i++)
            {
                // A button that was never built is skipped instead of throwing.
                if (_debugLevelFilterBtnImages[i] == null) continue;
                // Button 0 stands for ALL (-1), and button i stands for level value i - 1. A
                // filter of 2 therefore lights button 3 and leaves the others in their default
                // colours.
                bool isActive = (i == 0 && _debugLevelFilter == -1) || (i > 0 && _debugLevelFilter == i - 1);
                _debugLevelFilterBtnImages[i].color = isActive ? accentColor : defaultColors[i];
            }
        }

        /// <summary>
        /// Cycles the module filter through the enum values, with ALL placed both before the first
        /// value and after the last. With modules A, B, C and the filter on B, stepping +1 gives C,
        /// then ALL, then A.
        /// </summary>
        [HideFromIl2Cpp]
        private void StepDebugModuleFilter(int direction)
        {
            // Enum.GetValues returns the values sorted by numeric value, so that is the stepping
            // order.
            var mods = Enum.GetValues(typeof(DabLogger.LogModule)).Cast<DabLogger.LogModule>().ToArray();
            // A direction of 0 changes nothing and skips the refresh.
            if (mods == null || mods.Length == 0 || direction == 0) return;
            if (_debugModuleFilter < 0)
            {
                // From ALL: first/last depending on direction
                _debugModuleFilter = (int)(direction > 0 ? mods[0] : mods[mods.Length - 1]);
            }
            else
            {
                // The filter is stored as an int, so its position is looked up. A value that is
                // not an enum member falls back to ALL.
                int curIdx = Array.FindIndex(mods, m => (int)m == _debugModuleFilter);
                if (curIdx < 0)
                {
                    _debugModuleFilter = -1;
                }
                else
                {
                    int newIdx = curIdx + direction;
                    if (newIdx < 0 || newIdx >= mods.Length)
                    {
                        // Wrap: go back to ALL
                        _debugModuleFilter = -1;
                    }
                    else
                    {
                        _debugModuleFilter = (int)mods[newIdx];
                    }
                }
            }
            // The label is updated first, then the list is rebuilt with the new filter.
            UpdateDebugModuleFilterText();
            RefreshDebugLogDisplay();
        }

        [HideFromIl2Cpp]
        private void UpdateDebugModuleFilterText()
        {
            if (_debugModuleFilterText == null) return;
            _debugModuleFilterText.text = _debugModuleFilter < 0 ? "ALL" : ((DabLogger.LogModule)_debugModuleFilter).ToString();
        }

        [HideFromIl2Cpp]
        private void RefreshDebugLogDisplay()
        {
            // Nothing is done until the log content container has been built.
            if (_debugLogContent == null) return;

            // Destroy old rows
            foreach (var (row, _) in _debugLogRows)
            {
                // Destroy is deferred to the end of the frame. Clearing the list still stops later
                // code from seeing the old rows.
                if (row != null) UnityEngine.Object.Destroy(row);
            }
            _debugLogRows.Clear();

            // Read entries from log file (persistent) + memory buffer, deduplicate
            var fileEntries = DabLogger.ReadLogFile(500);
            var memEntries = DabLogger.GetRecentLogs(500);
            var seen = new HashSet<string>();
            var entries = new List<DabLogger.LogEntry>();
            // Entries are sorted by timestamp before duplicates are removed, so the list stays in
            // ascending time order. The earliest copy of a duplicate is kept.
            foreach (var e in fileEntries.Concat(memEntries).OrderBy(l => l.Timestamp))
            {
                if (e == null) continue;
                // The dedup key keeps the time only as precisely as the log file writes it, so an
                // entry read back from the file matches its copy in the memory buffer.
                var key = $"{e.Timestamp.ToString(DabLogger.TimestampFormat)}|{e.Level}|{e.Module}|{e.Message}|{e.Details}";
                // HashSet.Add returns false for a key it already holds, which drops the second
                // copy.
                if (seen.Add(key)) entries.Add(e);
            }

            // Filter
            DabLogger.LogLevel? levelFilter = _debugLevelFilter < 0 ? null : (DabLogger.LogLevel)_debugLevelFilter;
            DabLogger.LogModule? moduleFilter = _debugModuleFilter < 0 ? null : (DabLogger.LogModule)_debugModuleFilter;
            string searchText = _debugSearchInput != null ? _debugSearchInput.text : null;
            var filtered = DabLogger.Filter(entries, levelFilter, moduleFilter, searchText);

            // Stats
            var stats = DabLogger.GetStats(entries);
            if (_debugStatsText != null)
            {
                var modName = _debugModuleFilter >= 0 ? ((DabLogger.LogModule)_debugModuleFilter).ToString() : "ALL";
                var logPath = DabLogger.GetCurrentLogFile();
                // Paths longer than 40 characters keep their last 37 characters behind "...". A
                // 50-character path shows as 40 characters ending in its file name.
                var shortLogPath = logPath.Length > 40 ? "..." + logPath.Substring(logPath.Length - 37) : logPath;
                _debugStatsText.text =
                    $"Total: {stats.Item1}\n" +
                    $"<color=#4CAF7D>Success: {stats.Item2}</color>\n" +
                    $"<color=#E8C84A>Minor: {stats.Item3}</color>\n" +
                    $"<color=#D4726A>Critical: {stats.Item4}</color>\n" +
                    $"Module: {modName}\n" +
                    $"<size=8>Log: {shortLogPath}</size>";
            }
            if (_debugLogCountText != null)
            {
                _debugLogCountText.text = $"Showing {filtered.Count} of {entries.Count} entries" +
                    (DabLogger.DebugEnabled ? "" : " (logging disabled)");
            }

            // Build rows (most recent first, max 200)
            var displayEntries = filtered.AsEnumerable().Reverse().Take(200).ToList();
            foreach (var entry in displayEntries)
            {
                var row = CreateDebugLogRow(entry);
                if (row != null)
                {
                    row.transform.SetParent(_debugLogContent, false);
                    // Each row is recorded only after it is created. CreateDebugLogRow then sees
                    // the count of rows above it and alternates the shading.
                    _debugLogRows.Add((row, entry));
                }
            }

            // Scroll to top
            if (_debugLogScrollRect != null)
                _debugLogScrollRect.verticalNormalizedPosition = 1f;
        }

        /// <summary>
        /// Builds one row for an entry but does not parent it; the caller attaches it to the
        /// content container. A null entry gives null.
        /// </summary>
        [HideFromIl2Cpp]
        private GameObject CreateDebugLogRow(DabLogger.LogEntry entry)
        {
            if (entry == null) return null;

            var row = new GameObject("LogRow");
            var rowRt = row.AddComponent<RectTransform>();
            // The row has a fixed height of 22, and its width is left at zero.
            rowRt.sizeDelta = new Vector2(0, 22f);

            var img = row.AddComponent<Image>();
            // Shading alternates on how many rows already exist, which gives a striped list.
            img.color = _debugLogRows.Count % 2 == 0
                ? new Color(0.1f, 0.1f, 0.12f, 0.5f)
                : new Color(0.08f, 0.08f, 0.1f, 0.5f);

            // Level indicator border
            Color borderColor;
            string levelText;
            // Only SUCCESS, MINOR and CRITICAL get their own colours. Any other level shows grey
            // with "[???]".
            switch (entry.Level)
            {
                case DabLogger.LogLevel.SUCCESS:
                    borderColor = new Color(0.30f, 0.69f, 0.49f);
                    levelText = "<color=#4CAF7D>[SUCCESS]</color>";
                    break;
                case DabLogger.LogLevel.MINOR:
                    borderColor = new Color(0.91f, 0.78f, 0.29f);
                    levelText = "<color=#E8C84A>[MINOR]</color>";
                    break;
                case DabLogger.LogLevel.CRITICAL:
                    borderColor = new Color(0.83f, 0.45f, 0.42f);
                    levelText = "<color=#D4726A>[CRITICAL]</color>";
                    break;
                default:
                    borderColor = BankTheme.TextSecondary;
                    levelText = "[???]";
                    break;
            }

            // Timestamp
            var ts = entry.Timestamp.ToString("HH:mm:ss");

            // Module tag
            var modTag = $"[{entry.Module}]";

            // The line is built from rich-text colour tags. It renders as intended only because
            // supportRichText is switched on below.
            var msgText = $"<color=#888888>{ts}</color> {levelText} <color=#AAAADD>{modTag}</color> {entry.Message}";
            if (!string.IsNullOrEmpty(entry.Details))
                msgText += $" <color=#777777>| {entry.Details}</color>";

            var text = CreateText(row.transform, msgText, 9, FontStyle.Normal, TextAnchor.MiddleLeft, BankTheme.TextPrimary);
            text.supportRichText = true;
            text.rectTransform.anchorMin = Vector2.zero;
            text.rectTransform.anchorMax = Vector2.one;
            // The left inset of 10 keeps the text clear of the 3-unit level strip.
            text.rectTransform.offsetMin = new Vector2(10, 0);
            text.rectTransform.offsetMax = new Vector2(-6, 0);

            // Color strip on left
            var strip = new GameObject("LevelBorder");
            strip.transform.SetParent(row.transform, false);
            var stripRt = strip.AddComponent<RectTransform>();
            // Both anchors on the left edge with a left pivot give a strip 3 units wide that
            // stretches the full row height.
            stripRt.anchorMin = new Vector2(0f, 0f);
            stripRt.anchorMax = new Vector2(0f, 1f);
            stripRt.pivot = new Vector2(0f, 0.5f);
            stripRt.sizeDelta = new Vector2(3, 0);
            var stripImg = strip.AddComponent<Image>();
            stripImg.color = borderColor;

            return row;
        }
        /// <summary>
        /// Builds the furniture shop page under the modal dim on the first click only. Accounts and
        /// items are refreshed on every open.
        /// </summary>
        [HideFromIl2Cpp]
        private void OnFurnitureShopClicked()
        {
            UpdateUrl("/settings/furniture");
            if (_furnitureShopPage == null)
                BuildFurnitureShopPage(_modalDim.transform);
            RefreshFurnitureAccounts();
            RefreshFurnitureShopItems();
            // Moving the page to the last sibling makes it draw above the other children of its
            // parent.
            _furnitureShopPage.transform.SetAsLastSibling();
            _furnitureShopPage.SetActive(true);
        }
    }
}

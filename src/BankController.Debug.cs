/*
 * Builds the logging console that hangs off the bank settings modal, as two sibling pages under
 * the same parent: a main console page and an options page. The main page has a statistics box, an
 * action column, a severity and module filter bar with a search box, an entry count line and a
 * scrollable log viewer. The options page has toggles and stepper buttons that write straight into
 * DabLogger's static settings and save after each change. Widgets that other parts of the class
 * update later are kept in fields, such as the toggles, value labels, stats text, log content and
 * filter buttons. Most changes end in RefreshDebugLogDisplay, which redraws the viewer from those
 * fields.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using MelonLoader;
using Il2CppInterop.Runtime.Attributes;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        /// <summary>
        /// Builds both pages from scratch each time it is called, so it can be used for a first
        /// build and for a rebuild. The main page and the options page are both children of parent,
        /// not of each other, so one can be shown while the other is hidden. Both pages are left
        /// inactive at the end, and the caller must show the main page. Button lambdas read class
        /// fields such as _debugLogCountText when clicked, not when they are built. Those fields
        /// can therefore be created later in this method than the buttons that use them.
        /// HideFromIl2Cpp keeps this method out of what Il2CppInterop registers for the
        /// MonoBehaviour.
        /// </summary>
        [HideFromIl2Cpp]
        private void BuildDebugSettingsPage(Transform parent)
        {
            var mint = new Color(0f, 0.87f, 0.67f);

            // Any pages from an earlier build are destroyed first, so repeated calls do not stack
            // duplicate pages under parent. Unity defers Object.Destroy to the end of the frame,
            // so the fields are nulled at once and no later code treats the old objects as live.
            if (_debugSettingsPage != null)
            {
                UnityEngine.Object.Destroy(_debugSettingsPage);
                _debugSettingsPage = null;
            }
            if (_debugAdvancedSettingsPage != null)
            {
                UnityEngine.Object.Destroy(_debugAdvancedSettingsPage);
                _debugAdvancedSettingsPage = null;
            }

            // The main page covers the middle 84% of the parent's width and 90% of its height.
            // From top to bottom its bands are the heading (0.92–0.98), the subtitle (0.89–0.92),
            // the stats and actions boxes (0.52–0.88), the filter bar (0.44–0.50), the count line
            // (0.40–0.44) and the viewer (0.03–0.39).
            _debugSettingsPage = CreateBox(parent, new Vector2(0.08f, 0.05f), new Vector2(0.92f, 0.95f));
            _debugSettingsPage.name = "DebugSettingsPage";
            var debugPageBg = _debugSettingsPage.GetComponent<Image>();
            if (debugPageBg != null) debugPageBg.color = BankTheme.ModalBg;

            var debugHeading = CreateText(_debugSettingsPage.transform, "DEBUG CONSOLE", 26, FontStyle.Bold, TextAnchor.UpperCenter, mint);
            debugHeading.rectTransform.anchorMin = new Vector2(0f, 0.92f);
            debugHeading.rectTransform.anchorMax = new Vector2(1f, 0.98f);
            debugHeading.rectTransform.offsetMin = Vector2.zero;
            debugHeading.rectTransform.offsetMax = Vector2.zero;

            var verText = CreateText(_debugSettingsPage.transform, "[DAB] Advanced Logging System", 11, FontStyle.Italic, TextAnchor.UpperCenter, new Color(0.6f, 0.6f, 0.6f));
            verText.rectTransform.anchorMin = new Vector2(0f, 0.89f);
            verText.rectTransform.anchorMax = new Vector2(1f, 0.92f);
            verText.rectTransform.offsetMin = Vector2.zero;
            verText.rectTransform.offsetMax = Vector2.zero;

            // Closing the console hides only the main page and reopens the settings modal. The URL
            // is set back to "/settings" so the route matches the visible screen.
            var debugCloseBtn = UiBuilders.CreateButton(_debugSettingsPage.transform, "X", 0f, 32f, 32f, () =>
            {
                _debugSettingsPage.SetActive(false);
                _bankSettingsModal.SetActive(true);
                UpdateUrl("/settings");
            }, _font);
            var debugCloseRt = debugCloseBtn.GetComponent<RectTransform>();
            // Anchor and pivot at the top-right corner, plus a (-10, -10) offset, keep the button
            // 10 units inside that corner whatever size the page has.
            debugCloseRt.anchorMin = new Vector2(1f, 1f);
            debugCloseRt.anchorMax = new Vector2(1f, 1f);
            debugCloseRt.pivot = new Vector2(1f, 1f);
            debugCloseRt.anchoredPosition = new Vector2(-10f, -10f);
            var debugCloseImg = debugCloseBtn.GetComponent<Image>();
            if (debugCloseImg != null) debugCloseImg.color = new Color(0.8f, 0.2f, 0.2f);

            // The options page is narrower than the console (0.2–0.8 across) and is placed on top
            // of the same parent. It is a sibling of the main page, so it gets its own back and
            // close buttons and does not rely on the console's controls.
            _debugAdvancedSettingsPage = CreateBox(parent, new Vector2(0.2f, 0.1f), new Vector2(0.8f, 0.9f));
            _debugAdvancedSettingsPage.name = "DebugAdvancedSettingsPage";
            var dbgAdvPageBg = _debugAdvancedSettingsPage.GetComponent<Image>();
            if (dbgAdvPageBg != null) dbgAdvPageBg.color = BankTheme.ModalBg;

            var dbgAdvTitle = CreateText(_debugAdvancedSettingsPage.transform, "DEBUG SETTINGS", 21, FontStyle.Bold, TextAnchor.UpperCenter, mint);
            dbgAdvTitle.rectTransform.anchorMin = new Vector2(0f, 0.90f);
            dbgAdvTitle.rectTransform.anchorMax = new Vector2(1f, 0.97f);
            dbgAdvTitle.rectTransform.offsetMin = Vector2.zero;
            dbgAdvTitle.rectTransform.offsetMax = Vector2.zero;

            // Back swaps the two pages and restores the console's route. The settings modal stays
            // hidden.
            var dbgAdvBackBtn = UiBuilders.CreateButton(_debugAdvancedSettingsPage.transform, "< Back", 0f, 96f, 28f, () =>
            {
                _debugSettingsPage.SetActive(true);
                _debugAdvancedSettingsPage.SetActive(false);
                UpdateUrl("/settings/debug");
            }, _font);
            var dbgAdvBackRt = dbgAdvBackBtn.GetComponent<RectTransform>();
            dbgAdvBackRt.anchorMin = new Vector2(0f, 1f);
            dbgAdvBackRt.anchorMax = new Vector2(0f, 1f);
            dbgAdvBackRt.pivot = new Vector2(0f, 1f);
            dbgAdvBackRt.anchoredPosition = new Vector2(12f, -12f);

            // Close from the options page hides both debug pages before showing the settings
            // modal, so neither stays active behind it.
            var dbgAdvCloseBtn = UiBuilders.CreateButton(_debugAdvancedSettingsPage.transform, "X", 0f, 32f, 32f, () =>
            {
                _debugAdvancedSettingsPage.SetActive(false);
                _debugSettingsPage.SetActive(false);
                _bankSettingsModal.SetActive(true);
                UpdateUrl("/settings");
            }, _font);
            var dbgAdvCloseRt = dbgAdvCloseBtn.GetComponent<RectTransform>();
            dbgAdvCloseRt.anchorMin = new Vector2(1f, 1f);
            dbgAdvCloseRt.anchorMax = new Vector2(1f, 1f);
            dbgAdvCloseRt.pivot = new Vector2(1f, 1f);
            dbgAdvCloseRt.anchoredPosition = new Vector2(-10f, -10f);
            var dbgAdvCloseImg = dbgAdvCloseBtn.GetComponent<Image>();
            if (dbgAdvCloseImg != null) dbgAdvCloseImg.color = new Color(0.8f, 0.2f, 0.2f);

            // The inner panel is inset 7% on each side and spans 0.10–0.86 vertically. It leaves
            // room for the title and for the back and close buttons at the top. All option rows
            // below use anchors relative to this panel.
            var dbgAdvPanel = new GameObject("SettingsPanel");
            dbgAdvPanel.transform.SetParent(_debugAdvancedSettingsPage.transform, false);
            var dbgAdvRt = dbgAdvPanel.AddComponent<RectTransform>();
            dbgAdvRt.anchorMin = new Vector2(0.07f, 0.1f);
            dbgAdvRt.anchorMax = new Vector2(0.93f, 0.86f);
            dbgAdvRt.offsetMin = Vector2.zero;
            dbgAdvRt.offsetMax = Vector2.zero;
            dbgAdvPanel.AddComponent<Image>().color = new Color(0.1f, 0.11f, DRAG_THRESHOLD_TIME, 0.95f);

            var dbgAdvSectionTitle = CreateText(dbgAdvPanel.transform, "SETTINGS", 11, FontStyle.Bold, TextAnchor.UpperCenter, mint);
            dbgAdvSectionTitle.rectTransform.anchorMin = new Vector2(0f, 0.94f);
            dbgAdvSectionTitle.rectTransform.anchorMax = new Vector2(1f, 1f);
            dbgAdvSectionTitle.rectTransform.offsetMin = Vector2.zero;
            dbgAdvSectionTitle.rectTransform.offsetMax = Vector2.zero;

            // Each row helper returns a pair, and only the toggle is kept. The toggle goes into a
            // field so Reset Logger can set its state later. Every callback writes one DabLogger
            // flag and calls SaveSettings at once, so each click is saved on its own.
            var (enabledToggle, _) = CreateDebugToggleRow(dbgAdvPanel.transform, "Enable Logging", 0.86f, 0.92f, (val) =>
            {
                DabLogger.DebugEnabled = val;
                DabLogger.SaveSettings();
                // This message goes through DabLogger right after the flag changes, so it reports
                // the new state.
                DabLogger.Success(DabLogger.LogModule.DEBUG, "Debug logging " + (val ? "enabled" : "disabled"));
            });
            _debugEnabledToggle = enabledToggle;

            var (mirrorToggle, _) = CreateDebugToggleRow(dbgAdvPanel.transform, "Mirror to Console", 0.79f, 0.85f, (val) =>
            {
                DabLogger.MirrorToConsole = val;
                DabLogger.SaveSettings();
            });
            _debugMirrorToConsoleToggle = mirrorToggle;

            var (stackToggle, _) = CreateDebugToggleRow(dbgAdvPanel.transform, "Stack Traces", 0.72f, 0.78f, (val) =>
            {
                DabLogger.IncludeStackTraceForCritical = val;
                DabLogger.SaveSettings();
            });
            _debugStackTraceToggle = stackToggle;

            var (millisToggle, _) = CreateDebugToggleRow(dbgAdvPanel.transform, "Milliseconds", 0.65f, 0.71f, (val) =>
            {
                DabLogger.IncludeMilliseconds = val;
                DabLogger.SaveSettings();
            });
            _debugMillisecondsToggle = millisToggle;

            // The rows below this heading gate which severities DabLogger records or shows. Unlike
            // the general toggles above, each one also calls RefreshDebugLogDisplay so the viewer
            // updates at once.
            var severityTitle = CreateText(dbgAdvPanel.transform, "SEVERITY FILTERS", 10, FontStyle.Bold, TextAnchor.MiddleLeft, mint);
            severityTitle.rectTransform.anchorMin = new Vector2(0.05f, 0.60f);
            severityTitle.rectTransform.anchorMax = new Vector2(0.60f, 0.64f);
            severityTitle.rectTransform.offsetMin = Vector2.zero;
            severityTitle.rectTransform.offsetMax = Vector2.zero;

            var (succToggle, _) = CreateDebugToggleRow(dbgAdvPanel.transform, "SUCCESS", 0.53f, 0.59f, (val) =>
            {
                DabLogger.LogSuccess = val;
                DabLogger.SaveSettings();
                RefreshDebugLogDisplay();
            });
            _debugSuccessSeverityToggle = succToggle;

            var (minorToggle, _) = CreateDebugToggleRow(dbgAdvPanel.transform, "MINOR", 0.46f, 0.52f, (val) =>
            {
                DabLogger.LogMinor = val;
                DabLogger.SaveSettings();
                RefreshDebugLogDisplay();
            });
            _debugMinorSeverityToggle = minorToggle;

            var (critToggle, _) = CreateDebugToggleRow(dbgAdvPanel.transform, "CRITICAL", 0.39f, 0.45f, (val) =>
            {
                DabLogger.LogCritical = val;
                DabLogger.SaveSettings();
                RefreshDebugLogDisplay();
            });
            _debugCriticalSeverityToggle = critToggle;

            var (unkToggle, _) = CreateDebugToggleRow(dbgAdvPanel.transform, "UNKNOWN", 0.32f, 0.38f, (val) =>
            {
                DabLogger.LogUnknown = val;
                DabLogger.SaveSettings();
                RefreshDebugLogDisplay();
            });
            _debugUnknownSeverityToggle = unkToggle;

            // Turning auto refresh on or off sets both the local flag and the DabLogger copy, then
            // pushes the next refresh time one interval ahead. The Max(1, …) keeps that gap at
            // least one second. When the option is switched on, the log is also refreshed once
            // right away instead of waiting a full interval.
            var (autoRefreshToggle, _) = CreateDebugToggleRow(dbgAdvPanel.transform, "Auto Refresh Logs", 0.24f, 0.30f, (val) =>
            {
                _debugAutoRefreshEnabled = val;
                DabLogger.AutoRefreshEnabled = val;
                DabLogger.SaveSettings();
                _debugNextAutoRefreshTime = Time.unscaledTime + Mathf.Max(1f, _debugAutoRefreshSeconds);
                if (val) RefreshDebugLogDisplay();
            });
            _debugAutoRefreshToggle = autoRefreshToggle;

            var intervalRow = CreateText(dbgAdvPanel.transform, "Interval:", 9, FontStyle.Normal, TextAnchor.MiddleLeft, BankTheme.TextSecondary);
            intervalRow.rectTransform.anchorMin = new Vector2(0.05f, 0.18f);
            intervalRow.rectTransform.anchorMax = new Vector2(0.34f, 0.23f);
            intervalRow.rectTransform.offsetMin = Vector2.zero;
            intervalRow.rectTransform.offsetMax = Vector2.zero;

            // The interval label is built from the local float _debugAutoRefreshSeconds, rounded
            // for display. For example, a stored 2.0 shows "2s".
            _debugAutoRefreshSecondsText = CreateText(dbgAdvPanel.transform, $"{Mathf.RoundToInt(_debugAutoRefreshSeconds)}s", 9, FontStyle.Bold, TextAnchor.MiddleCenter, mint);
            _debugAutoRefreshSecondsText.rectTransform.anchorMin = new Vector2(0.36f, 0.18f);
            _debugAutoRefreshSecondsText.rectTransform.anchorMax = new Vector2(0.52f, 0.23f);
            _debugAutoRefreshSecondsText.rectTransform.offsetMin = Vector2.zero;
            _debugAutoRefreshSecondsText.rectTransform.offsetMax = Vector2.zero;

            // The minus step lowers the interval by one second, but not below 1. The outer check
            // makes a click at 1s do nothing, including the save. The float is rounded before it
            // is handed to DabLogger, which takes a whole number. The next refresh time is
            // rescheduled so the new interval applies at once. For example, at 3s a click gives 2s
            // and the next refresh is now + 2.
            var refreshMinBtn = UiBuilders.CreateButton(dbgAdvPanel.transform, "-", 0f, 20f, 18f, () =>
            {
                if (_debugAutoRefreshSeconds > 1f)
                {
                    _debugAutoRefreshSeconds = Mathf.Max(1f, _debugAutoRefreshSeconds - 1f);
                    DabLogger.AutoRefreshSeconds = Mathf.RoundToInt(_debugAutoRefreshSeconds);
                    DabLogger.SaveSettings();
                    if (_debugAutoRefreshSecondsText != null)
                        _debugAutoRefreshSecondsText.text = $"{Mathf.RoundToInt(_debugAutoRefreshSeconds)}s";
                    _debugNextAutoRefreshTime = Time.unscaledTime + Mathf.Max(1f, _debugAutoRefreshSeconds);
                }
            }, _font);
            var refreshMinRt = refreshMinBtn.GetComponent<RectTransform>();
            refreshMinRt.anchorMin = new Vector2(0.68f, 0.18f);
            refreshMinRt.anchorMax = new Vector2(0.78f, 0.23f);
            refreshMinRt.offsetMin = Vector2.zero;
            refreshMinRt.offsetMax = Vector2.zero;

            // This mirrors the minus step with a ceiling of 60 seconds. At 59s a click gives 60s,
            // and further clicks change nothing.
            var refreshPlusBtn = UiBuilders.CreateButton(dbgAdvPanel.transform, "+", 0f, 20f, 18f, () =>
            {
                if (_debugAutoRefreshSeconds < 60f)
                {
                    _debugAutoRefreshSeconds = Mathf.Min(60f, _debugAutoRefreshSeconds + 1f);
                    DabLogger.AutoRefreshSeconds = Mathf.RoundToInt(_debugAutoRefreshSeconds);
                    DabLogger.SaveSettings();
                    if (_debugAutoRefreshSecondsText != null)
                        _debugAutoRefreshSecondsText.text = $"{Mathf.RoundToInt(_debugAutoRefreshSeconds)}s";
                    _debugNextAutoRefreshTime = Time.unscaledTime + Mathf.Max(1f, _debugAutoRefreshSeconds);
                }
            }, _font);
            var refreshPlusRt = refreshPlusBtn.GetComponent<RectTransform>();
            refreshPlusRt.anchorMin = new Vector2(0.80f, 0.18f);
            refreshPlusRt.anchorMax = new Vector2(0.90f, 0.23f);
            refreshPlusRt.offsetMin = Vector2.zero;
            refreshPlusRt.offsetMax = Vector2.zero;

            var fileSizeRow = CreateText(dbgAdvPanel.transform, "Max File Size:", 9, FontStyle.Normal, TextAnchor.MiddleLeft, BankTheme.TextSecondary);
            fileSizeRow.rectTransform.anchorMin = new Vector2(0.05f, 0.12f);
            fileSizeRow.rectTransform.anchorMax = new Vector2(0.34f, 0.17f);
            fileSizeRow.rectTransform.offsetMin = Vector2.zero;
            fileSizeRow.rectTransform.offsetMax = Vector2.zero;

            // The size limit is shown in megabytes by dividing the stored byte count by 1024×1024.
            // For example, 5×1024×1024 shows "5 MB".
            _debugFileSizeText = CreateText(dbgAdvPanel.transform, $"{DabLogger.MaxLogFileSize / (1024 * 1024)} MB", 9, FontStyle.Bold, TextAnchor.MiddleCenter, mint);
            _debugFileSizeText.rectTransform.anchorMin = new Vector2(0.36f, 0.12f);
            _debugFileSizeText.rectTransform.anchorMax = new Vector2(0.52f, 0.17f);
            _debugFileSizeText.rectTransform.offsetMin = Vector2.zero;
            _debugFileSizeText.rectTransform.offsetMax = Vector2.zero;

            // The minus step works in whole megabytes and stops at 1 MB. From 5 MB a click stores
            // 4×1024×1024 bytes and shows "4 MB". At 1 MB nothing changes and nothing is saved.
            var minusFileBtn = UiBuilders.CreateButton(dbgAdvPanel.transform, "-", 0f, 20f, 18f, () =>
            {
                var curMb = DabLogger.MaxLogFileSize / (1024 * 1024);
                if (curMb > 1)
                {
                    DabLogger.MaxLogFileSize = (curMb - 1) * 1024 * 1024;
                    DabLogger.SaveSettings();
                    _debugFileSizeText.text = $"{curMb - 1} MB";
                }
            }, _font);
            var minusFileRt = minusFileBtn.GetComponent<RectTransform>();
            minusFileRt.anchorMin = new Vector2(0.68f, 0.12f);
            minusFileRt.anchorMax = new Vector2(0.78f, 0.17f);
            minusFileRt.offsetMin = Vector2.zero;
            minusFileRt.offsetMax = Vector2.zero;

            // The plus step uses the same megabyte arithmetic with a ceiling of 50 MB. At 50 the
            // click is ignored.
            var plusFileBtn = UiBuilders.CreateButton(dbgAdvPanel.transform, "+", 0f, 20f, 18f, () =>
            {
                var curMb = DabLogger.MaxLogFileSize / (1024 * 1024);
                if (curMb < 50)
                {
                    DabLogger.MaxLogFileSize = (curMb + 1) * 1024 * 1024;
                    DabLogger.SaveSettings();
                    _debugFileSizeText.text = $"{curMb + 1} MB";
                }
            }, _font);
            var plusFileRt = plusFileBtn.GetComponent<RectTransform>();
            plusFileRt.anchorMin = new Vector2(0.80f, 0.12f);
            plusFileRt.anchorMax = new Vector2(0.90f, 0.17f);
            plusFileRt.offsetMin = Vector2.zero;
            plusFileRt.offsetMax = Vector2.zero;

            var backupCountRow = CreateText(dbgAdvPanel.transform, "Backup Files:", 9, FontStyle.Normal, TextAnchor.MiddleLeft, BankTheme.TextSecondary);
            backupCountRow.rectTransform.anchorMin = new Vector2(0.05f, 0.06f);
            backupCountRow.rectTransform.anchorMax = new Vector2(0.34f, 0.11f);
            backupCountRow.rectTransform.offsetMin = Vector2.zero;
            backupCountRow.rectTransform.offsetMax = Vector2.zero;

            // The backup count is kept between 1 and 20 by the two buttons below. Each click
            // changes it by one, saves, and rewrites this label from the DabLogger value, not from
            // a local copy.
            _debugBackupCountText = CreateText(dbgAdvPanel.transform, $"{DabLogger.MaxBackupFiles}", 9, FontStyle.Bold, TextAnchor.MiddleCenter, mint);
            _debugBackupCountText.rectTransform.anchorMin = new Vector2(0.36f, 0.06f);
            _debugBackupCountText.rectTransform.anchorMax = new Vector2(0.52f, 0.11f);
            _debugBackupCountText.rectTransform.offsetMin = Vector2.zero;
            _debugBackupCountText.rectTransform.offsetMax = Vector2.zero;

            var minusBackupBtn = UiBuilders.CreateButton(dbgAdvPanel.transform, "-", 0f, 20f, 18f, () =>
            {
                if (DabLogger.MaxBackupFiles > 1)
                {
                    DabLogger.MaxBackupFiles--;
                    DabLogger.SaveSettings();
                    _debugBackupCountText.text = $"{DabLogger.MaxBackupFiles}";
                }
            }, _font);
            var minusBackupRt = minusBackupBtn.GetComponent<RectTransform>();
            minusBackupRt.anchorMin = new Vector2(0.68f, 0.06f);
            minusBackupRt.anchorMax = new Vector2(0.78f, 0.11f);
            minusBackupRt.offsetMin = Vector2.zero;
            minusBackupRt.offsetMax = Vector2.zero;

            var plusBackupBtn = UiBuilders.CreateButton(dbgAdvPanel.transform, "+", 0f, 20f, 18f, () =>
            {
                if (DabLogger.MaxBackupFiles < 20)
                {
                    DabLogger.MaxBackupFiles++;
                    DabLogger.SaveSettings();
                    _debugBackupCountText.text = $"{DabLogger.MaxBackupFiles}";
                }
            }, _font);
            var plusBackupRt = plusBackupBtn.GetComponent<RectTransform>();
            plusBackupRt.anchorMin = new Vector2(0.80f, 0.06f);
            plusBackupRt.anchorMax = new Vector2(0.90f, 0.11f);
            plusBackupRt.offsetMin = Vector2.zero;
            plusBackupRt.offsetMax = Vector2.zero;

            // The statistics box fills the left part of the band the actions box sits in
            // (0.02–0.58 across, 0.52–0.88 up). _debugStatsText begins as "Loading..." and is kept
            // in a field so other code can fill it in.
            var statsPanel = new GameObject("StatsPanel");
            statsPanel.transform.SetParent(_debugSettingsPage.transform, false);
            var statsRt = statsPanel.AddComponent<RectTransform>();
            statsRt.anchorMin = new Vector2(0.02f, 0.52f);
            statsRt.anchorMax = new Vector2(0.58f, 0.88f);
            statsRt.offsetMin = Vector2.zero;
            statsRt.offsetMax = Vector2.zero;
            statsPanel.AddComponent<Image>().color = new Color(0.12f, 0.12f, 0.14f, 0.9f);

            var statsTitle = CreateText(statsPanel.transform, "STATISTICS", 12, FontStyle.Bold, TextAnchor.UpperCenter, mint);
            statsTitle.rectTransform.anchorMin = new Vector2(0f, 0.85f);
            statsTitle.rectTransform.anchorMax = new Vector2(1f, 1f);
            statsTitle.rectTransform.offsetMin = Vector2.zero;
            statsTitle.rectTransform.offsetMax = Vector2.zero;

            _debugStatsText = CreateText(statsPanel.transform, "Loading...", 10, FontStyle.Normal, TextAnchor.UpperLeft, BankTheme.TextSecondary);
            _debugStatsText.rectTransform.anchorMin = new Vector2(0.05f, 0.05f);
            _debugStatsText.rectTransform.anchorMax = new Vector2(0.95f, 0.80f);
            _debugStatsText.rectTransform.offsetMin = Vector2.zero;
            _debugStatsText.rectTransform.offsetMax = Vector2.zero;

            // The actions box takes the right part of the same band. Its buttons are stacked by
            // anchors alone. Each sets sizeDelta to zero so the fixed width and height passed to
            // CreateButton give way to the anchor rectangle.
            var actionsPanel = new GameObject("ActionsPanel");
            actionsPanel.transform.SetParent(_debugSettingsPage.transform, false);
            var actionsRt = actionsPanel.AddComponent<RectTransform>();
            actionsRt.anchorMin = new Vector2(0.60f, 0.52f);
            actionsRt.anchorMax = new Vector2(0.98f, 0.88f);
            actionsRt.offsetMin = Vector2.zero;
            actionsRt.offsetMax = Vector2.zero;
            actionsPanel.AddComponent<Image>().color = new Color(0.12f, 0.12f, 0.14f, 0.9f);

            var actionsTitle = CreateText(actionsPanel.transform, "ACTIONS", 12, FontStyle.Bold, TextAnchor.UpperCenter, mint);
            actionsTitle.rectTransform.anchorMin = new Vector2(0f, 0.85f);
            actionsTitle.rectTransform.anchorMax = new Vector2(1f, 1f);
            actionsTitle.rectTransform.offsetMin = Vector2.zero;
            actionsTitle.rectTransform.offsetMax = Vector2.zero;

            // Opening the options page hides the console and moves the options page to the end of
            // the parent's children. In Unity UI a later sibling draws on top, so this puts the
            // options page above anything else under the same parent.
            var settingsBtn = UiBuilders.CreateButton(actionsPanel.transform, "Settings", 0f, 100f, 28f, () =>
            {
                _debugSettingsPage.SetActive(false);
                _debugAdvancedSettingsPage.SetActive(true);
                _debugAdvancedSettingsPage.transform.SetAsLastSibling();
                UpdateUrl("/settings/debug/options");
            }, _font);
            var settingsRt = settingsBtn.GetComponent<RectTransform>();
            settingsRt.anchorMin = new Vector2(0.05f, 0.72f);
            settingsRt.anchorMax = new Vector2(0.95f, 0.84f);
            settingsRt.offsetMin = Vector2.zero;
            settingsRt.offsetMax = Vector2.zero;
            settingsRt.sizeDelta = Vector2.zero;

            var refreshBtn = UiBuilders.CreateButton(actionsPanel.transform, "Refresh", 0f, 100f, 28f, () =>
            {
                RefreshDebugLogDisplay();
            }, _font);
            var refreshRt = refreshBtn.GetComponent<RectTransform>();
            refreshRt.anchorMin = new Vector2(0.05f, 0.56f);
            refreshRt.anchorMax = new Vector2(0.48f, 0.68f);
            refreshRt.offsetMin = Vector2.zero;
            refreshRt.offsetMax = Vector2.zero;
            refreshRt.sizeDelta = Vector2.zero;

            // Clear empties both the log file and the in-memory buffer before redrawing, so the
            // viewer does not fill up again from whichever one was still full.
            var clearBtn = UiBuilders.CreateButton(actionsPanel.transform, "Clear Log", 0f, 100f, 28f, () =>
            {
                DabLogger.ClearLogFile();
                DabLogger.ClearBuffer();
                RefreshDebugLogDisplay();
            }, _font);
            var clearRt = clearBtn.GetComponent<RectTransform>();
            clearRt.anchorMin = new Vector2(0.52f, 0.56f);
            clearRt.anchorMax = new Vector2(0.95f, 0.68f);
            clearRt.offsetMin = Vector2.zero;
            clearRt.offsetMax = Vector2.zero;
            clearRt.sizeDelta = Vector2.zero;
            var clearBg = clearBtn.GetComponent<Image>();
            if (clearBg != null) clearBg.color = new Color(0.7f, 0.3f, 0.3f);

            // The export file is named from the local time to the second, for example
            // export_20240101_093000.log, and is written into the log directory. Two exports in
            // the same second get the same name. The entry count shown is whatever ReadLogFile
            // returned for the 10000 argument. The result is written into the count line under the
            // filter bar.
            var exportBtn = UiBuilders.CreateButton(actionsPanel.transform, "Export Logs", 0f, 100f, 28f, () =>
            {
                var dir = DabLogger.GetLogDirectory();
                var exportPath = System.IO.Path.Combine(dir, $"export_{DateTime.Now:yyyyMMdd_HHmmss}.log");
                var entries = DabLogger.ReadLogFile(10000);
                DabLogger.ExportLogs(exportPath, entries);
                _debugLogCountText.text = $"Exported {entries.Count} entries to: {System.IO.Path.GetFileName(exportPath)}";
            }, _font);
            var exportRt = exportBtn.GetComponent<RectTransform>();
            exportRt.anchorMin = new Vector2(0.05f, 0.40f);
            exportRt.anchorMax = new Vector2(0.95f, 0.52f);
            exportRt.offsetMin = Vector2.zero;
            exportRt.offsetMax = Vector2.zero;
            exportRt.sizeDelta = Vector2.zero;

            // The label variable is declared before the button so the click lambda can capture it.
            // It is assigned once the button exists. The lambda reads the captured variable at
            // click time, so it sees the assigned label.
            Text _copyPathDebugLabel = null;
            // The folder path is made absolute with GetFullPath before it goes to the system
            // clipboard. If the folder does not exist, nothing is copied and the label is left
            // alone. Any exception along the way is caught and dropped, so the click has no
            // visible effect in that case. After a successful copy, the button's own label
            // switches to the confirmation text.
            var copyPathBtn = UiBuilders.CreateButton(actionsPanel.transform, "Copy Folder Path", 0f, 100f, 28f, () =>
            {
                try
                {
                    var logDir = DabLogger.GetLogDirectory();
                    var absolutePath = System.IO.Path.GetFullPath(logDir);
                    if (System.IO.Directory.Exists(absolutePath))
                    {
                        GUIUtility.systemCopyBuffer = absolutePath;
                        if (_copyPathDebugLabel != null)
                        {
                            _copyPathDebugLabel.text = "Copied! Paste into File Explorer address bar.";
                        }
                    }
                }
                catch { }
            }, _font);
            _copyPathDebugLabel = copyPathBtn.GetComponentInChildren<Text>();
            var copyPathRt = copyPathBtn.GetComponent<RectTransform>();
            copyPathRt.anchorMin = new Vector2(0.05f, 0.24f);
            copyPathRt.anchorMax = new Vector2(0.95f, 0.36f);
            copyPathRt.offsetMin = Vector2.zero;
            copyPathRt.offsetMax = Vector2.zero;
            copyPathRt.sizeDelta = Vector2.zero;

            // This writes one entry at each of the three levels through the normal DabLogger
            // calls, then redraws the viewer so the new entries show. The CRITICAL call passes
            // null for its extra argument.
            var testLogBtn = UiBuilders.CreateButton(actionsPanel.transform, "Test Logs", 0f, 100f, 28f, () =>
            {
                DabLogger.Success(DabLogger.LogModule.DEBUG, "Test SUCCESS log entry");
                DabLogger.Minor(DabLogger.LogModule.DEBUG, "Test MINOR log entry");
                DabLogger.Critical(DabLogger.LogModule.DEBUG, "Test CRITICAL log entry", null);
                RefreshDebugLogDisplay();
            }, _font);
            var testLogRt = testLogBtn.GetComponent<RectTransform>();
            testLogRt.anchorMin = new Vector2(0.05f, 0.10f);
            testLogRt.anchorMax = new Vector2(0.95f, 0.22f);
            testLogRt.offsetMin = Vector2.zero;
            testLogRt.offsetMax = Vector2.zero;
            testLogRt.sizeDelta = Vector2.zero;

            // The Test Logs and Reset Logger buttons override the label style from CreateButton
            // with black text and best-fit sizing from 10 to 18. Their labels then shrink to fit
            // the short anchored height, and text that still does not fit is cut off at the
            // bottom.
            var testLogText = testLogBtn.GetComponentInChildren<UnityEngine.UI.Text>();
            if (testLogText != null)
            {
                testLogText.text = "Test Logs";
                testLogText.color = UnityEngine.Color.black;
                testLogText.fontSize = 16;
                testLogText.resizeTextForBestFit = true;
                testLogText.resizeTextMinSize = 10;
                testLogText.resizeTextMaxSize = 18;
                testLogText.horizontalOverflow = UnityEngine.HorizontalWrapMode.Wrap;
                testLogText.verticalOverflow = UnityEngine.VerticalWrapMode.Truncate;
            }

            // The reset sets every DabLogger option and the local auto-refresh mirror to fixed
            // defaults: logging off, no console mirror, stack traces and milliseconds on, 5 MB, 3
            // backups, all severities on, and auto refresh off at 2s. It saves once, then sets
            // each stored toggle and value label to match. Each widget write is skipped if its
            // field is null. The literal label texts must be kept in step with the values above.
            var resetBtn = UiBuilders.CreateButton(actionsPanel.transform, "Reset Logger", 0f, 100f, 28f, () =>
            {
                DabLogger.DebugEnabled = false;
                DabLogger.MirrorToConsole = false;
                DabLogger.IncludeStackTraceForCritical = true;
                DabLogger.IncludeMilliseconds = true;
                DabLogger.MaxLogFileSize = 5 * 1024 * 1024;
                DabLogger.MaxBackupFiles = 3;
                DabLogger.LogSuccess = true;
                DabLogger.LogMinor = true;
                DabLogger.LogCritical = true;
                DabLogger.LogUnknown = true;
                DabLogger.AutoRefreshEnabled = false;
                DabLogger.AutoRefreshSeconds = 2;
                _debugAutoRefreshEnabled = false;
                _debugAutoRefreshSeconds = 2f;
                // The next refresh time is rescheduled two seconds out so it matches the reset
                // interval.
                _debugNextAutoRefreshTime = Time.unscaledTime + 2f;
                DabLogger.SaveSettings();
                if (_debugEnabledToggle != null) _debugEnabledToggle.isOn = false;
                if (_debugMirrorToConsoleToggle != null) _debugMirrorToConsoleToggle.isOn = false;
                if (_debugStackTraceToggle != null) _debugStackTraceToggle.isOn = true;
                if (_debugMillisecondsToggle != null) _debugMillisecondsToggle.isOn = true;
                if (_debugSuccessSeverityToggle != null) _debugSuccessSeverityToggle.isOn = true;
                if (_debugMinorSeverityToggle != null) _debugMinorSeverityToggle.isOn = true;
                if (_debugCriticalSeverityToggle != null) _debugCriticalSeverityToggle.isOn = true;
                if (_debugUnknownSeverityToggle != null) _debugUnknownSeverityToggle.isOn = true;
                if (_debugAutoRefreshToggle != null) _debugAutoRefreshToggle.isOn = false;
                if (_debugAutoRefreshSecondsText != null) _debugAutoRefreshSecondsText.text = "2s";
                if (_debugFileSizeText != null) _debugFileSizeText.text = "5 MB";
                if (_debugBackupCountText != null) _debugBackupCountText.text = "3";
            }, _font);
            var resetRt = resetBtn.GetComponent<RectTransform>();
            resetRt.anchorMin = new Vector2(0.05f, 0f);
            resetRt.anchorMax = new Vector2(0.95f, 0.1f);
            resetRt.offsetMin = Vector2.zero;
            resetRt.offsetMax = Vector2.zero;
            resetRt.sizeDelta = Vector2.zero;
            var resetBg = resetBtn.GetComponent<Image>();
            if (resetBg != null) resetBg.color = new Color(0.5f, 0.4f, 0.3f);
            var resetText = resetBtn.GetComponentInChildren<UnityEngine.UI.Text>();
            if (resetText != null)
            {
                resetText.text = "Reset Logger";
                resetText.color = UnityEngine.Color.black;
                resetText.fontSize = 16;
                resetText.resizeTextForBestFit = true;
                resetText.resizeTextMinSize = 10;
                resetText.resizeTextMaxSize = 18;
                resetText.horizontalOverflow = UnityEngine.HorizontalWrapMode.Wrap;
                resetText.verticalOverflow = UnityEngine.VerticalWrapMode.Truncate;
            }

            // The filter bar is one strip across the page. From left to right it holds the five
            // severity buttons (about 0–0.5), the module label and selector (0.50–0.79), and the
            // search box (0.80–1.0).
            var filterBar = new GameObject("FilterBar");
            filterBar.transform.SetParent(_debugSettingsPage.transform, false);
            var filterBarRt = filterBar.AddComponent<RectTransform>();
            filterBarRt.anchorMin = new Vector2(0.02f, 0.44f);
            filterBarRt.anchorMax = new Vector2(0.98f, 0.50f);
            filterBarRt.offsetMin = Vector2.zero;
            filterBarRt.offsetMax = Vector2.zero;

            var filterNames = new[] { "ALL", "SUCCESS", "MINOR", "CRITICAL", "UNKNOWN" };
            var filterColors = new[]
            {
                new Color(0.4f, 0.4f, 0.45f),
                new Color(0.2f, 0.7f, 0.4f),
                new Color(0.8f, 0.7f, 0.2f),
                new Color(0.8f, 0.3f, 0.3f),
                new Color(0.5f, 0.5f, 0.5f)
            };

            // Each severity button gets a tenth of the bar's width, minus a 0.005 gap. For
            // example, fi = 2 spans 0.20 to 0.295. The fifth button ends at 0.495, just before the
            // module label at 0.50.
            float filterBtnWidth = 0.1f;
            float filterBtnSpacing = 0f;

            // The loop variable is copied into idx because a C# for-loop variable is shared across
            // iterations. Without the copy, every click lambda would see the final value, 5.
            // Button 0 ("ALL") sets the level filter to -1. The others map to idx - 1, so SUCCESS
            // gives 0 and UNKNOWN gives 3. The button and its Image go into the two arrays by
            // index so UpdateDebugFilterButtonHighlights can recolour them.
            for (int fi = 0; fi < 5; fi++)
            {
                int idx = fi;
                var filterBtn = UiBuilders.CreateButton(filterBar.transform, filterNames[fi], 0f, 80f, 28f, () =>
                {
                    _debugLevelFilter = idx == 0 ? -1 : idx - 1;
                    UpdateDebugFilterButtonHighlights();
                    RefreshDebugLogDisplay();
                }, _font);
                var fbRt = filterBtn.GetComponent<RectTransform>();
                fbRt.anchorMin = new Vector2(filterBtnSpacing + (fi * filterBtnWidth), 0f);
                fbRt.anchorMax = new Vector2(filterBtnSpacing + ((fi + 1) * filterBtnWidth) - 0.005f, 1f);
                fbRt.offsetMin = Vector2.zero;
                fbRt.offsetMax = Vector2.zero;
                fbRt.sizeDelta = Vector2.zero;
                var fbImg = filterBtn.GetComponent<Image>();
                // ALL uses the mint accent, and each severity button uses its own entry from
                // filterColors.
                if (fbImg != null) fbImg.color = idx == 0 ? mint : filterColors[idx];
                _debugLevelFilterButtons[fi] = filterBtn;
                _debugLevelFilterBtnImages[fi] = fbImg;
            }

            var moduleLabel = CreateText(filterBar.transform, "Module:", 11, FontStyle.Normal, TextAnchor.MiddleRight, BankTheme.TextSecondary);
            moduleLabel.rectTransform.anchorMin = new Vector2(0.50f, 0f);
            moduleLabel.rectTransform.anchorMax = new Vector2(0.58f, 1f);
            moduleLabel.rectTransform.offsetMin = Vector2.zero;
            moduleLabel.rectTransform.offsetMax = Vector2.zero;

            // Clicking the module selector itself resets the module filter to -1 and updates its
            // label. The arrow buttons step through the modules through StepDebugModuleFilter. The
            // label Text is kept in _debugModuleFilterText and filled once right away, so it shows
            // the current filter before any click.
            var moduleFilterBtn = UiBuilders.CreateButton(filterBar.transform, "ALL", 0f, 100f, 28f, () =>
            {
                _debugModuleFilter = -1;
                UpdateDebugModuleFilterText();
                RefreshDebugLogDisplay();
            }, _font);
            var moduleFilterRt = moduleFilterBtn.GetComponent<RectTransform>();
            moduleFilterRt.anchorMin = new Vector2(0.59f, 0f);
            moduleFilterRt.anchorMax = new Vector2(0.71f, 1f);
            moduleFilterRt.offsetMin = Vector2.zero;
            moduleFilterRt.offsetMax = Vector2.zero;
            moduleFilterRt.sizeDelta = Vector2.zero;

            _debugModuleFilterText = moduleFilterBtn.GetComponentInChildren<Text>();
            UpdateDebugModuleFilterText();

            var filterPrevBtn = UiBuilders.CreateButton(filterBar.transform, "<", 0f, 28f, 28f, () =>
            {
                StepDebugModuleFilter(-1);
            }, _font);
            var filterPrevRt = filterPrevBtn.GetComponent<RectTransform>();
            filterPrevRt.anchorMin = new Vector2(0.72f, 0f);
            filterPrevRt.anchorMax = new Vector2(0.75f, 1f);
            filterPrevRt.offsetMin = Vector2.zero;
            filterPrevRt.offsetMax = Vector2.zero;
            filterPrevRt.sizeDelta = Vector2.zero;

            var filterNextBtn = UiBuilders.CreateButton(filterBar.transform, ">", 0f, 28f, 28f, () =>
            {
                StepDebugModuleFilter(1);
            }, _font);
            var filterNextRt = filterNextBtn.GetComponent<RectTransform>();
            filterNextRt.anchorMin = new Vector2(0.76f, 0f);
            filterNextRt.anchorMax = new Vector2(0.79f, 1f);
            filterNextRt.offsetMin = Vector2.zero;
            filterNextRt.offsetMax = Vector2.zero;
            filterNextRt.sizeDelta = Vector2.zero;

            // The search box is built by hand: an Image background, then an InputField with a
            // placeholder Text and an input Text as children. Both child texts stretch over the
            // box with 8-unit side insets. The InputField only shows typed text and placeholder
            // after both are assigned to it.
            var searchInputObj = new GameObject("SearchBox");
            searchInputObj.transform.SetParent(filterBar.transform, false);
            var siBg = searchInputObj.AddComponent<Image>();
            siBg.color = BankTheme.InputBg;
            var siRt = searchInputObj.GetComponent<RectTransform>();
            siRt.anchorMin = new Vector2(0.80f, 0.1f);
            siRt.anchorMax = new Vector2(1f, 0.9f);
            siRt.offsetMin = Vector2.zero;
            siRt.offsetMax = Vector2.zero;

            var siField = searchInputObj.AddComponent<InputField>();
            siField.caretColor = Color.white;

            var placeholderObj = new GameObject("Placeholder");
            placeholderObj.transform.SetParent(searchInputObj.transform, false);
            var phText = placeholderObj.AddComponent<Text>();
            phText.text = "Search logs...";
            phText.font = _font;
            phText.fontSize = 11;
            phText.color = new Color(0.5f, 0.5f, 0.55f);
            phText.alignment = TextAnchor.MiddleLeft;
            var phRt = phText.GetComponent<RectTransform>();
            phRt.anchorMin = Vector2.zero;
            phRt.anchorMax = Vector2.one;
            phRt.offsetMin = new Vector2(8f, 0f);
            phRt.offsetMax = new Vector2(-8f, 0f);

            var textObj = new GameObject("Text");
            textObj.transform.SetParent(searchInputObj.transform, false);
            var siText = textObj.AddComponent<Text>();
            siText.font = _font;
            siText.fontSize = 11;
            siText.color = Color.white;
            siText.alignment = TextAnchor.MiddleLeft;
            var textRt = siText.GetComponent<RectTransform>();
            textRt.anchorMin = Vector2.zero;
            textRt.anchorMax = Vector2.one;
            textRt.offsetMin = new Vector2(8f, 0f);
            textRt.offsetMax = new Vector2(-8f, 0f);

            siField.placeholder = phText;
            siField.textComponent = siText;
            _debugSearchInput = siField;

            // The managed lambda has to be converted with Il2CppInterop's ConvertDelegate before
            // the Il2Cpp UnityEvent can take it. Each change to the text triggers a full redraw.
            // The changed string is not used by the lambda, and the field is kept in
            // _debugSearchInput.
            siField.onValueChanged.AddListener(Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction<string>>(new Action<string>((string s) => RefreshDebugLogDisplay())));

            // The count line starts as "0 entries". The Export button also writes its result here.
            _debugLogCountText = CreateText(_debugSettingsPage.transform, "0 entries", 11, FontStyle.Normal, TextAnchor.MiddleLeft, BankTheme.TextSecondary);
            _debugLogCountText.rectTransform.anchorMin = new Vector2(0.02f, 0.40f);
            _debugLogCountText.rectTransform.anchorMax = new Vector2(0.50f, 0.44f);
            _debugLogCountText.rectTransform.offsetMin = Vector2.zero;
            _debugLogCountText.rectTransform.offsetMax = Vector2.zero;

            // The viewer is a masked, vertical-only ScrollRect. The Mask clips entries to the dark
            // background, and Clamped movement stops scrolling past the first or last entry.
            var logViewerObj = new GameObject("LogViewer");
            logViewerObj.transform.SetParent(_debugSettingsPage.transform, false);
            var logViewerRt = logViewerObj.AddComponent<RectTransform>();
            logViewerRt.anchorMin = new Vector2(0.02f, 0.03f);
            logViewerRt.anchorMax = new Vector2(0.98f, 0.39f);
            logViewerRt.offsetMin = Vector2.zero;
            logViewerRt.offsetMax = Vector2.zero;
            logViewerObj.AddComponent<Image>().color = new Color(0.08f, 0.08f, 0.10f, 0.95f);
            logViewerObj.AddComponent<Mask>().showMaskGraphic = true;

            var logScrollRect = logViewerObj.AddComponent<ScrollRect>();
            logScrollRect.horizontal = false;
            logScrollRect.vertical = true;
            logScrollRect.movementType = ScrollRect.MovementType.Clamped;
            logScrollRect.scrollSensitivity = 25f;
            _debugLogScrollRect = logScrollRect;

            // The content rect is anchored across the top edge with a top pivot, so it grows
            // downward as entries are added. _debugLogContent is where the display code places
            // entry rows.
            var logContentObj = new GameObject("Content");
            logContentObj.transform.SetParent(logViewerObj.transform, false);
            _debugLogContent = logContentObj.AddComponent<RectTransform>();
            _debugLogContent.anchorMin = new Vector2(0f, 1f);
            _debugLogContent.anchorMax = new Vector2(1f, 1f);
            _debugLogContent.pivot = new Vector2(0.5f, 1f);
            _debugLogContent.anchoredPosition = Vector2.zero;

            // The layout group sets each entry's width to fill the content but leaves heights
            // alone, so each row keeps its own height. The ContentSizeFitter then sizes the
            // content to the total preferred height, and that is what gives the ScrollRect its
            // scroll range.
            var vertLayout = logContentObj.AddComponent<VerticalLayoutGroup>();
            vertLayout.childAlignment = TextAnchor.UpperLeft;
            vertLayout.spacing = 2f;
            vertLayout.padding = new RectOffset(5, 5, 5, 5);
            vertLayout.childControlWidth = true;
            vertLayout.childControlHeight = false;
            vertLayout.childForceExpandWidth = true;
            vertLayout.childForceExpandHeight = false;

            var contentSizeFitter = logContentObj.AddComponent<ContentSizeFitter>();
            contentSizeFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            logScrollRect.content = _debugLogContent;

            // Both pages end up hidden. The options page check guards against a null field, though
            // this method has just created it.
            if (_debugAdvancedSettingsPage != null) _debugAdvancedSettingsPage.SetActive(false);
            _debugSettingsPage.SetActive(false);
        }
    }
}

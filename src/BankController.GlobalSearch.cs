/*
 * Builds the rows of the mod-config global search and opens the mod-config and debug settings
 * pages. PopulateGlobalSearchResults clears the results container. It then fills it with one of
 * three things: a hint row, a no-match row, or up to 50 clickable result rows followed by an
 * overflow row. Clicking a result row hides the search panel and loads that mod's settings through
 * PopulateModConfigSettings. OnModConfigClicked refreshes the mod list before showing its page.
 * OnDebugSettingsClicked builds its page on first use, copies the current DabLogger settings into
 * its controls, sets the auto-refresh timer and brings the page to the front.
 */
using System;
using System.Linq;
using System.Text.Json;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime;
using MelonLoader;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Rendering;
using FishNet.Connection;
using ScheduleOne;
using ScheduleOne.UI;
using ScheduleOne.GameTime;
using ScheduleOne.UI.Phone;
using ScheduleOne.UI.Phone.Messages;
using ScheduleOne.Messaging;
using ScheduleOne.Money;
using ScheduleOne.Economy;
using ScheduleOne.DevUtilities;
using ScheduleOne.Networking;
using ScheduleOne.PlayerScripts;
using TMPro;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds the search result rows for a query. Each row holds the mod name, the setting
        /// name, its current value and its category, and clicking a row opens that mod's settings.
        /// The query goes to ModConfigManager.SearchAllSettings only once it has at least two
        /// characters.
        /// </summary>
        [HideFromIl2Cpp]
        private void PopulateGlobalSearchResults(string query)
        {
            // With no results container there is nowhere to put rows, so the call does nothing.
            if (_modConfigGlobalSearchResults == null) return;

            // Clear existing results
            for (int i = _modConfigGlobalSearchResults.childCount - 1; i >= 0; i--)
            {
                // Unity's Object.Destroy is deferred to the end of the frame, so the old rows stay
                // children for now and the new rows are added after them; the old ones are gone
                // before the next frame is drawn.
                UnityEngine.Object.Destroy(_modConfigGlobalSearchResults.GetChild(i).gameObject);
            }

            // A null or whitespace-only query, or a one-character one such as "a", shows only the
            // hint; a query such as " x" is two characters long and not all whitespace, so it is
            // searched.
            if (string.IsNullOrWhiteSpace(query) || query.Length < 2)
            {
                // Show hint
                var hintObj = new GameObject("Hint");
                // Passing false keeps the new object's local transform values instead of adjusting
                // them to preserve its world position.
                hintObj.transform.SetParent(_modConfigGlobalSearchResults, false);
                // The fixed 40-unit min and preferred height gives the hint row its size in any
                // layout group on the container.
                var hintLayout = hintObj.AddComponent<LayoutElement>();
                hintLayout.minHeight = 40;
                hintLayout.preferredHeight = 40;

                var hintText = CreateText(hintObj.transform, "Type at least 2 characters to search...", 12,
                    FontStyle.Italic, TextAnchor.MiddleCenter, new Color(0.5f, 0.5f, 0.55f));
                // Stretch anchors with zero offsets make the text fill its whole row.
                hintText.rectTransform.anchorMin = Vector2.zero;
                hintText.rectTransform.anchorMax = Vector2.one;
                hintText.rectTransform.offsetMin = Vector2.zero;
                hintText.rectTransform.offsetMax = Vector2.zero;
                return;
            }

            // Each result supplies a Mod, an Entry and a Category, read by index below.
            var results = ModConfigManager.SearchAllSettings(query);

            // An empty result list shows a single row that repeats the query inside quotes.
            if (results.Count == 0)
            {
                var noResultObj = new GameObject("NoResult");
                noResultObj.transform.SetParent(_modConfigGlobalSearchResults, false);
                var noResultLayout = noResultObj.AddComponent<LayoutElement>();
                noResultLayout.minHeight = 40;
                noResultLayout.preferredHeight = 40;

                var noResultText = CreateText(noResultObj.transform, $"No settings found for \"{query}\"", 12,
                    FontStyle.Italic, TextAnchor.MiddleCenter, new Color(0.6f, 0.4f, 0.4f));
                noResultText.rectTransform.anchorMin = Vector2.zero;
                noResultText.rectTransform.anchorMax = Vector2.one;
                noResultText.rectTransform.offsetMin = Vector2.zero;
                noResultText.rectTransform.offsetMax = Vector2.zero;
                return;
            }

            // Limit results for performance
            int maxResults = Math.Min(results.Count, 50);

            // At most 50 rows are built; for 73 results, rows 0 to 49 appear and the overflow row
            // reads "... and 23 more results".
            for (int index = 0; index < maxResults; index++)
            {
                var result = results[index];
                var resultObj = new GameObject($"Result_{index}");
                resultObj.transform.SetParent(_modConfigGlobalSearchResults, false);

                // The background image is also the button's target graphic, so hover and press
                // tint the whole row.
                var resultBg = resultObj.AddComponent<Image>();
                resultBg.color = new Color(0.08f, 0.08f, 0.11f, 1f);

                var resultShadow = resultObj.AddComponent<Outline>();
                resultShadow.effectColor = new Color(0.25f, 0.25f, 0.32f, 1f);
                resultShadow.effectDistance = new Vector2(1f, -1f);

                var resultLayout = resultObj.AddComponent<LayoutElement>();
                resultLayout.minHeight = 55;
                resultLayout.preferredHeight = 55;

                // The normal color matches the background, so only hover and press visibly change
                // the row.
                var resultBtn = resultObj.AddComponent<Button>();
                resultBtn.targetGraphic = resultBg;
                var resultColors = resultBtn.colors;
                resultColors.normalColor = resultBg.color;
                resultColors.highlightedColor = new Color(0.12f, 0.12f, 0.16f, 1f);
                resultColors.pressedColor = new Color(0.15f, 0.15f, 0.19f, 1f);
                resultBtn.colors = resultColors;

                // Mod name
                var modText = CreateText(resultObj.transform, result.Mod.Name, 11,
                    FontStyle.Bold, TextAnchor.MiddleLeft, ModConfigOrange);
                // The anchors split the row into fractions: mod name at top left, setting name in
                // the middle, value at the bottom, category at top right, and the open hint at
                // bottom right.
                modText.rectTransform.anchorMin = new Vector2(0.02f, 0.6f);
                modText.rectTransform.anchorMax = new Vector2(0.5f, 0.95f);
                modText.rectTransform.offsetMin = Vector2.zero;
                modText.rectTransform.offsetMax = Vector2.zero;

                // Setting name
                string settingName = result.Entry.DisplayName ?? result.Entry.Identifier;
                // The identifier is used when DisplayName is null; an empty DisplayName is shown
                // as it is.
                var settingText = CreateText(resultObj.transform, settingName, 12,
                    FontStyle.Normal, TextAnchor.MiddleLeft, Color.white);
                settingText.rectTransform.anchorMin = new Vector2(0.02f, 0.25f);
                settingText.rectTransform.anchorMax = new Vector2(0.65f, 0.6f);
                settingText.rectTransform.offsetMin = Vector2.zero;
                settingText.rectTransform.offsetMax = Vector2.zero;

                // Current value
                string valueStr = result.Entry.BoxedValue?.ToString() ?? "null";
                // Values longer than 25 characters are cut to 22 characters plus "...", so the
                // text never passes 25; a 30-character value shows its first 22 characters. A null
                // value shows "null".
                if (valueStr.Length > 25)
                    valueStr = valueStr.Substring(0, 22) + "...";
                var valueText = CreateText(resultObj.transform, $"= {valueStr}", 10,
                    FontStyle.Italic, TextAnchor.MiddleLeft, new Color(0.6f, 0.8f, 0.6f));
                valueText.rectTransform.anchorMin = new Vector2(0.02f, 0.05f);
                valueText.rectTransform.anchorMax = new Vector2(0.65f, 0.3f);
                valueText.rectTransform.offsetMin = Vector2.zero;
                valueText.rectTransform.offsetMax = Vector2.zero;

                // Category indicator
                var catText = CreateText(resultObj.transform, $"[{result.Category.Identifier}]", 9,
                    FontStyle.Italic, TextAnchor.MiddleRight, new Color(0.5f, 0.5f, 0.58f));
                catText.rectTransform.anchorMin = new Vector2(0.65f, 0.6f);
                catText.rectTransform.anchorMax = new Vector2(0.98f, 0.95f);
                catText.rectTransform.offsetMin = Vector2.zero;
                catText.rectTransform.offsetMax = Vector2.zero;

                // "Click to jump" hint
                var jumpText = CreateText(resultObj.transform, "Click to open →", 9,
                    FontStyle.Normal, TextAnchor.MiddleRight, new Color(0.5f, 0.6f, 0.7f));
                jumpText.rectTransform.anchorMin = new Vector2(0.7f, 0.05f);
                jumpText.rectTransform.anchorMax = new Vector2(0.98f, 0.35f);
                jumpText.rectTransform.offsetMin = Vector2.zero;
                jumpText.rectTransform.offsetMax = Vector2.zero;

                // Store mod reference for click handler
                var modRef = result.Mod;
                // result is declared inside the loop body, so each listener captures its own
                // modRef rather than the last one.
                resultBtn.onClick.AddListener(new System.Action(() =>
                {
                    // Close search panel
                    _modConfigGlobalSearchPanel.SetActive(false);

                    // Select the mod
                    _modConfigSelectedMod = modRef;
                    // The selected mod is stored before its settings are populated.
                    PopulateModConfigSettings(modRef);

                    // Update label
                    if (_modConfigSelectedLabel != null)
                    {
                        // The label is optional, and only the name text depends on it.
                        _modConfigSelectedLabel.text = $"Selected: {modRef.Name}";
                    }
                }));
            }

            // Show indicator if more results exist
            if (results.Count > maxResults)
            {
                // The overflow row is 30 units high, lower than a 55-unit result row.
                var moreObj = new GameObject("More");
                moreObj.transform.SetParent(_modConfigGlobalSearchResults, false);
                var moreLayout = moreObj.AddComponent<LayoutElement>();
                moreLayout.minHeight = 30;
                moreLayout.preferredHeight = 30;

                var moreText = CreateText(moreObj.transform, $"... and {results.Count - maxResults} more results", 10,
                    FontStyle.Italic, TextAnchor.MiddleCenter, new Color(0.5f, 0.5f, 0.55f));
                moreText.rectTransform.anchorMin = Vector2.zero;
                moreText.rectTransform.anchorMax = Vector2.one;
                moreText.rectTransform.offsetMin = Vector2.zero;
                moreText.rectTransform.offsetMax = Vector2.zero;
            }
        }

        /// <summary>
        /// Opens the mod-config page. The mod list is refreshed first so that
        /// PopulateModConfigModList, called with an empty filter string, works from current data.
        /// The page is activated last.
        /// </summary>
        [HideFromIl2Cpp]
        private void OnModConfigClicked()
        {
            UpdateUrl("/settings/mod-config");
            ModConfigManager.RefreshModList();
            PopulateModConfigModList("");

            if (_modConfigStatusText != null)
            {
                _modConfigStatusText.text = "Ready. Pick a mod to configure.";
            }
            // Activated without a null check, so _modConfigPage has to exist by this point.
            _modConfigPage.SetActive(true);
        }

        [HideFromIl2Cpp]
        private void OnDebugSettingsClicked()
        {
            // Opens the debug settings page and loads every control from DabLogger's current
            // values.
            UpdateUrl("/settings/debug");

            if (_debugSettingsPage == null)
            {
                // The page is built once, under _modalDim, the first time it is opened.
                BuildDebugSettingsPage(_modalDim.transform);
            }

            // Refresh toggle states from current logger settings
            if (_debugEnabledToggle != null)
                _debugEnabledToggle.isOn = DabLogger.DebugEnabled;
            if (_debugMirrorToConsoleToggle != null)
                _debugMirrorToConsoleToggle.isOn = DabLogger.MirrorToConsole;
            if (_debugStackTraceToggle != null)
                _debugStackTraceToggle.isOn = DabLogger.IncludeStackTraceForCritical;
            if (_debugMillisecondsToggle != null)
                _debugMillisecondsToggle.isOn = DabLogger.IncludeMilliseconds;
            // The byte size is divided by 1,048,576; for example, 5,242,880 shows as "5 MB".
            if (_debugFileSizeText != null)
                _debugFileSizeText.text = $"{DabLogger.MaxLogFileSize / (1024 * 1024)} MB";
            if (_debugBackupCountText != null)
                _debugBackupCountText.text = $"{DabLogger.MaxBackupFiles}";

            // Auto-refresh configuration
            _debugAutoRefreshEnabled = DabLogger.AutoRefreshEnabled;
            // The refresh interval is kept between 1 and 60 seconds; a stored 0 becomes 1 and 120
            // becomes 60.
            _debugAutoRefreshSeconds = Mathf.Clamp(DabLogger.AutoRefreshSeconds, 1, 60);
            if (_debugAutoRefreshToggle != null)
                _debugAutoRefreshToggle.isOn = _debugAutoRefreshEnabled;
            // The label shows whole seconds, so 7.6 shows as "8s".
            if (_debugAutoRefreshSecondsText != null)
                _debugAutoRefreshSecondsText.text = $"{Mathf.RoundToInt(_debugAutoRefreshSeconds)}s";

            // Refresh severity toggle states
            if (_debugSuccessSeverityToggle != null)
                _debugSuccessSeverityToggle.isOn = DabLogger.LogSuccess;
            if (_debugMinorSeverityToggle != null)
                _debugMinorSeverityToggle.isOn = DabLogger.LogMinor;
            if (_debugCriticalSeverityToggle != null)
                _debugCriticalSeverityToggle.isOn = DabLogger.LogCritical;
            if (_debugUnknownSeverityToggle != null)
                _debugUnknownSeverityToggle.isOn = DabLogger.LogUnknown;

            // Update module filter display
            UpdateDebugModuleFilterText();

            // Ensure the advanced sub-page panel starts hidden each time
            if (_debugAdvancedSettingsPage != null)
                _debugAdvancedSettingsPage.SetActive(false);

            // Unscaled time keeps the timer running while the time scale is zero; opening at 100
            // seconds with a 5-second interval schedules the next refresh for 105.
            _debugNextAutoRefreshTime = Time.unscaledTime + Mathf.Max(1f, _debugAutoRefreshSeconds);

            RefreshDebugLogDisplay();
            // Moving the page to the last sibling draws it above the other children of its parent
            // before it is shown.
            _debugSettingsPage.transform.SetAsLastSibling();
            _debugSettingsPage.SetActive(true);
        }
    }
}

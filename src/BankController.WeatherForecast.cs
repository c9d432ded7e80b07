/*
 * Builds and refreshes the bank UI's weather settings and forecast pages, plus helpers that format
 * durations, read the clock and tear down every weather effect. BuildWeatherForecastPage creates
 * the forecast page once and hides it. OnViewForecastClicked rebuilds its rows from
 * _weatherForecast through PopulateForecastList and CreateForecastItem, and OnForecastClose
 * returns to the settings page; each navigation also passes a path to UpdateUrl.
 * OnWeatherSettingsClicked regenerates a stale or empty forecast, syncs the toggle and volume
 * slider, then refreshes the texts through UpdateWeatherDisplays. Event start times and durations
 * are compared against Time.time, so they count in seconds on that clock, and a separate fog debug
 * overlay has its own canvas that survives scene loads.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using Il2CppFishNet;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Object;
using Il2CppFishNet.Transporting;
using Il2CppFishNet.Managing;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Transporting.Tugboat;
using Il2CppFishNet.Transporting.Multipass;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppSystem.Net.Http;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.ProductManagerApp;
using Il2CppScheduleOne.UI.Phone.Messages;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.Money;

using MelonLoader;
using UnityEngine;

using UnityEngine.UI;
using UnityEngine.Rendering.UI;
using Il2CppTMPro;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using Il2CppScheduleOne.UI.Handover;

namespace DradeNor;

public partial class BankController : MonoBehaviour
{
    #region Helpers
    // Helper function to format duration
    [HideFromIl2Cpp]
    private string FormatDuration(float seconds)
    {
        // Three ranges: under a minute shows rounded seconds, under an hour shows minutes and
        // seconds, and anything longer shows hours and minutes; for example 3725 s floors to 1
        // hour, and the remaining 125 s floors to 2 minutes, giving "1h 2m".
        if (seconds < 60)
        {
            return $"{Mathf.RoundToInt(seconds)}s";
        }
        else if (seconds < 3600)
        {
            int mins = Mathf.FloorToInt(seconds / 60f);
            // The float remainder keeps the fractional part until rounding, so 125.4 s gives mins
            // 2 and secs round(5.4) = 5, shown as "2m 5s".
            int secs = Mathf.RoundToInt(seconds % 60);
            return $"{mins}m {secs}s";
        }
        else
        {
            int hours = Mathf.FloorToInt(seconds / 3600f);
            int mins = Mathf.FloorToInt((seconds % 3600) / 60f);
            return $"{hours}h {mins}m";
        }
    }

    // Helper function to get current game time
    [HideFromIl2Cpp]
    private int GetCurrentGameTime()
    {
        // Returns the TimeManager's CurrentTime only when the network singleton exists; a missing
        // instance or any exception yields 0, so a 0 result cannot be told apart from a real
        // reading of 0.
        try
        {
            if (NetworkSingleton<TimeManager>.InstanceExists)
            {
                return NetworkSingleton<TimeManager>.Instance.CurrentTime;
            }
        }
        catch { }
        return 0;
    }

    // Helper function to get elapsed time in seconds
    [HideFromIl2Cpp]
    private float GetGameTimeFloat()
    {
        // Time.time counts seconds of scaled play time, not the in-game clock from
        // GetCurrentGameTime; every forecast comparison in this file uses this value.
        return Time.time;
    }

    // Clear all weather effects when disabled
    [HideFromIl2Cpp]
    private void ClearAllWeatherEffects()
    {
        // All teardown runs inside one try with an empty catch, so an exception from any Stop call
        // skips every later reset and the log line without any report.
        try
        {
            // Stop all weather visuals
            StopCustomRainVisual();
            StopSnowVisual();
            StopHeatHaze();
            StopRollingFog();
            StopCricketsAudio();
            _rainbowActive = false;

            // Hide rainbow
            if (_rainbowObject != null)
            {
                // Nulling the reference after Destroy lets other checks in this file treat null as
                // "no rainbow present".
                GameObject.Destroy(_rainbowObject);
                _rainbowObject = null;
            }

            // Reset weather state
            _currentWeatherType = WeatherType.Clear;
            // Both current and target values are zeroed, so no weather remains to blend toward;
            // the forecast list is emptied as well, which makes OnWeatherSettingsClicked generate
            // a fresh one once weather is enabled again.
            _targetWeatherType = WeatherType.Clear;
            _weatherIntensity = 0f;
            _targetWeatherIntensity = 0f;
            _windStrength = 0f;
            _targetWindStrength = 0f;
            _currentWeatherEvent = null;
            _weatherForecast.Clear();
            _currentFogAlpha = 0f;
            _currentFogColor = new Color(0.6f, 0.65f, 0.7f, 0f);

            // Force clear fog overlay
            if (_fogOverlayImage != null)
            {
                // The image is made transparent first, so it stays invisible even when only the
                // image reference exists and there is no canvas to destroy.
                _fogOverlayImage.color = new Color(0.7f, 0.75f, 0.8f, 0f);
            }
            if (_fogOverlayCanvas != null)
            {
                GameObject.Destroy(_fogOverlayCanvas);
                _fogOverlayCanvas = null;
                _fogOverlayImage = null;
            }
            _rollingFogActive = false;

            DabLogger.Info(DabLogger.LogModule.WEATHER, "Weather system disabled - all effects cleared");
        }
        catch { }
    }
    #endregion

    #region Weather Forecast UI
    // Build weather forecast page
    [HideFromIl2Cpp]
    private void BuildWeatherForecastPage(Transform parent)
    {
        // The page fills 10–90% of the parent's width and 5–95% of its height; the null check
        // covers a box that comes back without an Image.
        _weatherForecastPage = CreateBox(parent, new Vector2(0.1f, 0.05f), new Vector2(0.9f, 0.95f));
        _weatherForecastPage.name = "WeatherForecastPage";
        var forecastBg = _weatherForecastPage.GetComponent<Image>();
        if (forecastBg != null) forecastBg.color = BankTheme.PanelBg;

        // Header
        Text forecastHeader = CreateText(_weatherForecastPage.transform, "☁ WEATHER FORECAST", 26, FontStyle.Bold, TextAnchor.UpperCenter, new Color(0.36f, 0.68f, 0.89f));
        // Anchored along the top edge with a top pivot, the 50-unit header sits 10 units below the
        // top, and the subtitle at -45 falls just beneath it.
        forecastHeader.rectTransform.anchorMin = new Vector2(0f, 1f);
        forecastHeader.rectTransform.anchorMax = new Vector2(1f, 1f);
        forecastHeader.rectTransform.pivot = new Vector2(0.5f, 1f);
        forecastHeader.rectTransform.sizeDelta = new Vector2(0f, 50f);
        forecastHeader.rectTransform.anchoredPosition = new Vector2(0f, -10f);

        // Subtitle
        Text forecastSub = CreateText(_weatherForecastPage.transform, "Upcoming weather for the next 30 minutes", 12, FontStyle.Italic, TextAnchor.UpperCenter, new Color(0.6f, 0.6f, 0.6f));
        forecastSub.rectTransform.anchorMin = new Vector2(0f, 1f);
        forecastSub.rectTransform.anchorMax = new Vector2(1f, 1f);
        forecastSub.rectTransform.pivot = new Vector2(0.5f, 1f);
        forecastSub.rectTransform.sizeDelta = new Vector2(0f, 25f);
        forecastSub.rectTransform.anchoredPosition = new Vector2(0f, -45f);

        // Close button
        var forecastClose = UiBuilders.CreateButtonTopRight(_weatherForecastPage.transform, "✕", 40f, 40f, new Vector2(-10f, -10f), () => OnForecastClose(), _font);
        var closeImg = forecastClose.GetComponent<Image>();
        if (closeImg != null) closeImg.color = new Color(0.8f, 0.2f, 0.2f);

        // Forecast container with scroll
        GameObject forecastScrollView = new GameObject("ForecastScrollView");
        // The names ForecastScrollView, Viewport and ForecastContent form the path that
        // PopulateForecastList looks up with Find; renaming any of them makes that method return
        // without drawing anything.
        forecastScrollView.transform.SetParent(_weatherForecastPage.transform, false);
        RectTransform scrollRect = forecastScrollView.AddComponent<RectTransform>();
        scrollRect.anchorMin = new Vector2(0.03f, 0.08f);
        scrollRect.anchorMax = new Vector2(0.97f, 0.88f);
        scrollRect.offsetMin = Vector2.zero;
        scrollRect.offsetMax = Vector2.zero;

        // Scrolling is vertical only, and Clamped stops the content at its edges instead of
        // letting it bounce past them.
        ScrollRect scroll = forecastScrollView.AddComponent<ScrollRect>();
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 40f;

        // Viewport
        GameObject viewport = new GameObject("Viewport");
        viewport.transform.SetParent(forecastScrollView.transform, false);
        RectTransform viewRect = viewport.AddComponent<RectTransform>();
        viewRect.anchorMin = Vector2.zero;
        viewRect.anchorMax = Vector2.one;
        viewRect.offsetMin = Vector2.zero;
        viewRect.offsetMax = Vector2.zero;
        // The Mask clips rows to the viewport but needs a Graphic to do so, hence the nearly
        // transparent Image; showMaskGraphic false keeps that Image from being drawn.
        Mask mask = viewport.AddComponent<Mask>();
        mask.showMaskGraphic = false;
        Image viewImage = viewport.AddComponent<Image>();
        viewImage.color = new Color(1, 1, 1, 0.01f);

        // Content
        GameObject forecastContent = new GameObject("ForecastContent");
        forecastContent.transform.SetParent(viewport.transform, false);
        RectTransform contentRect = forecastContent.AddComponent<RectTransform>();
        // Content is pinned to the top with a top pivot, so rows placed at negative y stack
        // downward; the 600 height is only a starting value that PopulateForecastList replaces.
        contentRect.anchorMin = new Vector2(0f, 1f);
        contentRect.anchorMax = new Vector2(1f, 1f);
        contentRect.pivot = new Vector2(0.5f, 1f);
        contentRect.sizeDelta = new Vector2(0f, 600f);

        scroll.viewport = viewRect;
        scroll.content = contentRect;

        // The page stays hidden until OnViewForecastClicked shows it.
        _weatherForecastPage.SetActive(false);
    }

    // Populate forecast list
    [HideFromIl2Cpp]
    private void PopulateForecastList()
    {
        // Both guards return quietly when the page has not been built or its content path is not
        // found.
        if (_weatherForecastPage == null) return;

        Transform contentParent = _weatherForecastPage.transform.Find("ForecastScrollView/Viewport/ForecastContent");
        if (contentParent == null) return;

        // Clear existing items
        for (int i = contentParent.childCount - 1; i >= 0; i--)
        {
            // The loop runs backwards by index; Unity's Destroy takes effect at the end of the
            // frame, so old rows are still children while this call appends the new ones.
            Transform child = contentParent.GetChild(i);
            if (child != null)
            {
                GameObject.Destroy(child.gameObject);
            }
        }

        // Rows start 10 units below the top, each is 80 tall with a 10-unit gap, so row n has its
        // top at -10 - 90n.
        float yPos = -10f;
        float itemHeight = 80f;
        float itemSpacing = 10f;

        // Check if weather is enabled
        if (!_weatherEnabled)
        {
            // The disabled notice is anchored to the middle of the content, and the early return
            // leaves the content height from the previous fill unchanged.
            Text disabledText = CreateText(contentParent, "✗ Weather System Disabled\n\nEnable the weather system in settings\nto view the forecast.", 16, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.7f, 0.5f, 0.5f));
            disabledText.rectTransform.anchorMin = new Vector2(0.1f, 0.3f);
            disabledText.rectTransform.anchorMax = new Vector2(0.9f, 0.7f);
            disabledText.rectTransform.offsetMin = Vector2.zero;
            disabledText.rectTransform.offsetMax = Vector2.zero;
            return;
        }

        // Current weather item
        float currentTime = GetGameTimeFloat();
        // The current row always comes first; its remaining time is start + duration - now, so
        // start 100, duration 300 and now 250 give 150 s, shown as "2m". With no current event, 0
        // is passed and the row shows plain "NOW".
        CreateForecastItem(contentParent, ref yPos, itemHeight,
            _currentWeatherType, _weatherIntensity,
            _currentWeatherEvent != null ? _currentWeatherEvent.HasLightning : false,
            _windStrength, true, 0f, _currentWeatherEvent != null ? _currentWeatherEvent.StartTime + _currentWeatherEvent.Duration - currentTime : 0f);

        yPos -= itemSpacing;

        // Upcoming weather items
        foreach (var evt in _weatherForecast)
        {
            // Any event whose start is already behind the clock is dropped, including one that may
            // still be running, so timeUntil is never negative here.
            if (evt.StartTime < currentTime) continue; // Skip past events

            float timeUntil = evt.StartTime - currentTime;
            CreateForecastItem(contentParent, ref yPos, itemHeight,
                evt.Type, evt.Intensity, evt.HasLightning, evt.WindStrength,
                false, timeUntil, evt.Duration);
            yPos -= itemSpacing;
        }

        // Update content size
        RectTransform contentRect = contentParent.GetComponent<RectTransform>();
        if (contentRect != null)
        {
            // Height is |yPos| + 20; with the current row plus two upcoming rows yPos ends at -10
            // - 3 × 90 = -280, giving a content height of 300.
            contentRect.sizeDelta = new Vector2(0, Mathf.Abs(yPos) + 20f);
        }
    }

    // Create a forecast item
    [HideFromIl2Cpp]
    private void CreateForecastItem(Transform parent, ref float yPos, float height,
        WeatherType type, float intensity, bool hasLightning, float windStrength,
        bool isCurrent, float timeUntil, float duration)
    {
        GameObject item = new GameObject("ForecastItem");
        // yPos comes in by ref and each call moves it down by the row height, so the caller only
        // has to add the gap between rows.
        item.transform.SetParent(parent, false);

        RectTransform itemRect = item.AddComponent<RectTransform>();
                                itemRect.anchorMin = new Vector2(0f, 1f);
        itemRect.anchorMax = new Vector2(1f, 1f);
        itemRect.pivot = new Vector2(0.5f, 1f);
        itemRect.anchoredPosition = new Vector2(0f, yPos);
        // With anchors stretched across the width, a sizeDelta x of -20 insets the row by 10 units
        // on each side.
        itemRect.sizeDelta = new Vector2(-20f, height);

        Image itemBg = item.AddComponent<Image>();
        // The current-weather row gets a lighter background than the upcoming rows.
        itemBg.color = isCurrent ? new Color(0.2f, 0.25f, 0.32f, 1f) : new Color(0.15f, 0.18f, 0.22f, 1f);

        // Weather icon and name
        string icon = GetWeatherIcon(type);
        string name = GetWeatherName(type);
        Color weatherColor = GetWeatherColor(type);

        Text weatherText = CreateText(item.transform, $"{icon} {name}", 20, FontStyle.Bold, TextAnchor.MiddleLeft, weatherColor);
        weatherText.rectTransform.anchorMin = new Vector2(0.03f, 0.5f);
        weatherText.rectTransform.anchorMax = new Vector2(0.55f, 0.95f);
        weatherText.rectTransform.offsetMin = Vector2.zero;
        weatherText.rectTransform.offsetMax = Vector2.zero;

        // Details
        string details = "";
        // Lightning and wind appear only when present, wind only above 0.3, while intensity always
        // shows; wind 0.45 with intensity 0.8 reads "➡ Wind 45%  Intensity: 80%".
        if (hasLightning) details += "⚡ Lightning  ";
        if (windStrength > 0.3f) details += $"➡ Wind {Mathf.RoundToInt(windStrength * 100)}%  ";
        details += $"Intensity: {Mathf.RoundToInt(intensity * 100)}%";

        Text detailsText = CreateText(item.transform, details, 11, FontStyle.Normal, TextAnchor.MiddleLeft, new Color(0.65f, 0.65f, 0.65f));
        detailsText.rectTransform.anchorMin = new Vector2(0.03f, 0.1f);
        detailsText.rectTransform.anchorMax = new Vector2(0.65f, 0.5f);
        detailsText.rectTransform.offsetMin = Vector2.zero;
        detailsText.rectTransform.offsetMax = Vector2.zero;

        // Time until
        string timeStr;
        // The current row shows "NOW" plus its end time only when the remaining duration is
        // positive, so an event already past its end shows just "NOW". Upcoming rows show their
        // offset from now and their length.
        if (isCurrent)
        {
            timeStr = duration > 0 ? "NOW\nEnds in " + FormatTimeRemaining(duration) : "NOW";
        }
        else
        {
            timeStr = "In " + FormatTimeRemaining(timeUntil) + "\nLasts " + FormatTimeRemaining(duration);
        }
        Text timeText = CreateText(item.transform, timeStr, 12, FontStyle.Normal, TextAnchor.MiddleRight, isCurrent ? new Color(0.4f, 0.9f, 0.4f) : new Color(0.7f, 0.7f, 0.7f));
        timeText.rectTransform.anchorMin = new Vector2(0.7f, 0.2f);
        timeText.rectTransform.anchorMax = new Vector2(0.97f, 0.85f);
        timeText.rectTransform.offsetMin = Vector2.zero;
        timeText.rectTransform.offsetMax = Vector2.zero;

        // This moves the shared cursor to the bottom of the row just placed.
        yPos -= height;
    }

    // Format time remaining
    [HideFromIl2Cpp]
    private string FormatTimeRemaining(float seconds)
    {
        // Negative values read "now"; under a minute gives rounded seconds; under an hour gives
        // floored minutes only, so 119 s reads "1m"; longer values give hours and minutes, so 5400
        // s reads "1h 30m".
        if (seconds < 0) return "now";
        if (seconds < 60) return $"{Mathf.RoundToInt(seconds)}s";
        if (seconds < 3600) return $"{Mathf.FloorToInt(seconds / 60f)}m";
        else return $"{Mathf.FloorToInt(seconds / 3600f)}h {Mathf.FloorToInt((seconds % 3600) / 60f)}m";
    }

    // Handle view forecast button click
    [HideFromIl2Cpp]
    private void OnViewForecastClicked()
    {
        UpdateUrl("/settings/weather/forecast");
        // The list is rebuilt on every open, so the offsets shown are measured from the moment of
        // opening.
        PopulateForecastList();
        _weatherSettingsPage.SetActive(false);
        _weatherForecastPage.SetActive(true);
    }

    // Handle forecast close
    [HideFromIl2Cpp]
    private void OnForecastClose()
    {
        // This reverses OnViewForecastClicked: it swaps the pages back and restores the settings
        // path.
        _weatherForecastPage.SetActive(false);
        _weatherSettingsPage.SetActive(true);
        UpdateUrl("/settings/weather");
    }
    #endregion

    #region Weather Settings UI
    // Create weather slider
    [HideFromIl2Cpp]
    private Slider CreateWeatherSlider(Transform parent, float min, float max, float defaultValue)
    {
        // Create slider container
        GameObject sliderObj = new GameObject("Slider");
        // Builds the slider hierarchy by hand. The background and fill share the middle 30% band,
        // and the handle area is inset by 10 units so the 20-wide handle stays inside the track.
        // The Slider moves the fill and handle through the anchors of fillRect and handleRect.
        sliderObj.transform.SetParent(parent, false);

        // Background
        GameObject bg = new GameObject("Background");
        bg.transform.SetParent(sliderObj.transform, false);
        RectTransform bgRect = bg.AddComponent<RectTransform>();
        bgRect.anchorMin = new Vector2(0f, 0.35f);
        bgRect.anchorMax = new Vector2(1f, 0.65f);
        bgRect.offsetMin = Vector2.zero;
        bgRect.offsetMax = Vector2.zero;
        Image bgImg = bg.AddComponent<Image>();
        bgImg.color = new Color(0.12f, 0.12f, 0.15f, 1f);

        // Fill area
        GameObject fillArea = new GameObject("Fill Area");
        fillArea.transform.SetParent(sliderObj.transform, false);
        RectTransform fillAreaRect = fillArea.AddComponent<RectTransform>();
        fillAreaRect.anchorMin = new Vector2(0f, 0.35f);
        fillAreaRect.anchorMax = new Vector2(1f, 0.65f);
        fillAreaRect.offsetMin = new Vector2(5f, 0f);
        fillAreaRect.offsetMax = new Vector2(-5f, 0f);

        GameObject fill = new GameObject("Fill");
        fill.transform.SetParent(fillArea.transform, false);
        RectTransform fillRect = fill.AddComponent<RectTransform>();
        fillRect.anchorMin = Vector2.zero;
        fillRect.anchorMax = Vector2.one;
        fillRect.offsetMin = Vector2.zero;
        fillRect.offsetMax = Vector2.zero;
        Image fillImg = fill.AddComponent<Image>();
        fillImg.color = new Color(0.36f, 0.68f, 0.89f, 1f);

        // Handle slide area
        GameObject handleArea = new GameObject("Handle Slide Area");
        handleArea.transform.SetParent(sliderObj.transform, false);
        RectTransform handleAreaRect = handleArea.AddComponent<RectTransform>();
        handleAreaRect.anchorMin = Vector2.zero;
        handleAreaRect.anchorMax = Vector2.one;
        handleAreaRect.offsetMin = new Vector2(10f, 0f);
        handleAreaRect.offsetMax = new Vector2(-10f, 0f);

        // Handle
        GameObject handle = new GameObject("Handle");
        handle.transform.SetParent(handleArea.transform, false);
        RectTransform handleRect = handle.AddComponent<RectTransform>();
        // The anchors only set where the handle starts; the Slider rewrites them from the value
        // once handleRect is assigned.
        handleRect.anchorMin = new Vector2(0f, 0f);  // Start at left
        handleRect.anchorMax = new Vector2(0f, 1f);   // Full height
        handleRect.sizeDelta = new Vector2(20f, 0f);
        handleRect.anchoredPosition = Vector2.zero;   // Start at left position
        Image handleImg = handle.AddComponent<Image>();
        handleImg.color = new Color(1f, 0.72f, 0.36f, 1f);

        // Setup slider component
        Slider slider = sliderObj.AddComponent<Slider>();
        slider.fillRect = fillRect;
        slider.handleRect = handleRect;
        slider.minValue = min;
        slider.maxValue = max;
        // The value is set after minValue and maxValue so it is clamped to the new range instead
        // of Unity's default 0–1 range.
        slider.value = defaultValue;
        // With wholeNumbers on, the slider only produces integer values, so a volume slider steps
        // in whole percents.
        slider.wholeNumbers = true;
        slider.direction = Slider.Direction.LeftToRight;

        return slider;
    }

    // Handle weather settings button click
    [HideFromIl2Cpp]
    private void OnWeatherSettingsClicked()
    {
        // Controllers already in the scene are scanned before any forecast or status is shown.
        UpdateUrl("/settings/weather");

        // Scan for pre-existing weather controllers in scene
        ScanForWeatherControllers();

        // Generate forecast if empty or past half of the forecast horizon
        if (_weatherEnabled)
        {
            float currentTime = GetGameTimeFloat();
            // The forecast is regenerated when it is empty or when more than half the horizon has
            // passed since the last generation; with a horizon of 1800 s last built at 100 s, the
            // check stays false at 1000 s (900 is not > 900) and turns true at 1001 s.
            if (_weatherForecast.Count == 0 || currentTime - _lastForecastGenerationTime > _forecastHorizon * 0.5f)
            {
                GenerateWeatherForecast();
            }
        }

        // Update settings UI
        if (_weatherEnabledToggle != null) _weatherEnabledToggle.isOn = _weatherEnabled;
        if (_weatherVolumeSlider != null)
        {
            _weatherVolumeSlider.value = _weatherVolume;
            if (_weatherVolumeValueLabel != null)
            {
                _weatherVolumeValueLabel.text = Mathf.RoundToInt(_weatherVolume).ToString() + "%";
            }
        }

        UpdateWeatherStatus();
        UpdateWeatherDisplays();
        _weatherSettingsPage.SetActive(true);
    }

    // Update weather displays
    [HideFromIl2Cpp]
    private void UpdateWeatherDisplays()
    {
        // Check if weather is enabled
        if (!_weatherEnabled)
        {
            // Show disabled status
            if (_weatherCurrentText != null)
            {
                // Each text is null-checked on its own, so a page built without one of them still
                // updates the rest.
                _weatherCurrentText.text = "✗ Disabled";
                _weatherCurrentText.color = new Color(0.6f, CHAT_HUD_ANIM_DURATION, CHAT_HUD_ANIM_DURATION);
            }
            if (_weatherStatusText != null) _weatherStatusText.text = "Weather system is disabled";
            if (_weatherNextText != null)
            {
                _weatherNextText.text = "Enable\nweather above";
                _weatherNextText.color = new Color(0.5f, 0.5f, 0.5f);
            }
            return;
        }

        // Current weather
        if (_weatherCurrentText != null)
        {
            string icon = GetWeatherIcon(_currentWeatherType);
            string name = GetWeatherName(_currentWeatherType);
            _weatherCurrentText.text = $"{icon} {name}";
            _weatherCurrentText.color = GetWeatherColor(_currentWeatherType);
        }

        // Status
        if (_weatherStatusText != null)
        {
            // The wind thresholds are strict upper bounds: below 0.1 is Calm, below 0.4 Light
            // breeze, below 0.7 Windy, else Strong gusts; exactly 0.4 counts as Windy.
            string windDir = _windStrength < 0.1f ? "Calm" : _windStrength < 0.4f ? "Light breeze" : _windStrength < 0.7f ? "Windy" : "Strong gusts";
            _weatherStatusText.text = $"Wind: {windDir} | Intensity: {Mathf.RoundToInt(_weatherIntensity * 100)}%";
        }

        // Next weather
        if (_weatherNextText != null)
        {
            float currentTime = GetGameTimeFloat();
            WeatherEvent? nextEvent = null;

            // Picks the first entry, in the list's own order, whose start is strictly later than
            // now; it is the earliest only when the list is stored in start order.
            foreach (var evt in _weatherForecast)
            {
                if (evt.StartTime > currentTime)
                {
                    nextEvent = evt;
                    break;
                }
            }

            if (nextEvent != null)
            {
                float timeUntil = nextEvent.StartTime - currentTime;
                string icon = GetWeatherIcon(nextEvent.Type);
                string name = GetWeatherName(nextEvent.Type);
                _weatherNextText.text = $"{icon} {name}\nin {FormatTimeRemaining(timeUntil)}";
                _weatherNextText.color = GetWeatherColor(nextEvent.Type);
            }
            else
            {
                _weatherNextText.text = "No upcoming\nweather";
                _weatherNextText.color = new Color(0.5f, 0.5f, 0.5f);
            }
        }

        // Stats
        if (_weatherStatsText != null)
        {
            // The stats line shows lightning strikes and rainbows as counts, rain and snow time
            // through FormatDuration, and the current temperature through FormatTemperature.
            _weatherStatsText.text = $"⚡ {_lightningStrikesCount}  |  ☂ {FormatDuration(_totalRainTime)}  |  ❄ {FormatDuration(_totalSnowTime)}  |  ☗ {_rainbowsSeenCount}  |  ° {FormatTemperature(_currentTemperature)}";
        }
    }
    
    // Handle weather settings close
    [HideFromIl2Cpp]
    private void OnWeatherSettingsClose()
    {
        // Closing leaves without applying or saving, while the Save handler below applies first
        // and then persists; both return to the bank settings modal.
        _weatherSettingsPage.SetActive(false);
        _bankSettingsModal.SetActive(true);
        UpdateUrl("/settings");
    }
    
    // Handle weather settings save
    [HideFromIl2Cpp]
    private void OnWeatherSettingsSave()
    {
        // Settings are applied before they are saved, so what gets persisted matches the state now
        // in effect.
        ApplyWeatherSettings();
        SaveWeatherSettings();
        _weatherSettingsPage.SetActive(false);
        _bankSettingsModal.SetActive(true);
        UpdateUrl("/settings");
    }
    
    // Toggle fog debug overlay on/off
    [HideFromIl2Cpp]
    private void OnFogDebugToggle()
    {
        // A single handler flips the flag and builds or removes the overlay to match.
        _fogDebugEnabled = !_fogDebugEnabled;
        if (_fogDebugEnabled)
        {
            CreateFogDebugOverlay();
            DabLogger.Info(DabLogger.LogModule.WEATHER, "Fog debug overlay ENABLED");
        }
        else
        {
            DestroyFogDebugOverlay();
            DabLogger.Info(DabLogger.LogModule.WEATHER, "Fog debug overlay DISABLED");
        }
    }

    // Create the fog debug overlay visible regardless of UI state
    [HideFromIl2Cpp]
    private void CreateFogDebugOverlay()
    {
        // Removing any existing overlay first keeps repeated enables from stacking duplicate
        // canvases.
        DestroyFogDebugOverlay(); // cleanup if exists

        _fogDebugCanvas = new GameObject("DopeBankFogDebug");
        // Because the canvas survives scene loads, DestroyFogDebugOverlay is the only place in
        // this file that removes it.
        GameObject.DontDestroyOnLoad(_fogDebugCanvas);

        // Use ScreenSpaceOverlay so it works regardless of player position
        Canvas canvas = _fogDebugCanvas.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // The screen-space overlay does not depend on any camera, and sorting order 999 draws it
        // above canvases with lower orders.
        canvas.sortingOrder = 999;

        CanvasScaler scaler = _fogDebugCanvas.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // Layout sizes are given for 1920×1080 and scale with the actual screen size.
        scaler.referenceResolution = new Vector2(1920, 1080);

        GameObject panelObj = new GameObject("DebugPanel");
        panelObj.transform.SetParent(_fogDebugCanvas.transform, false);

        Image panelImg = panelObj.AddComponent<Image>();
        panelImg.color = new Color(0f, 0f, 0f, 0.75f);
        // Both the panel and the text turn off raycastTarget so the overlay never blocks clicks on
        // the UI beneath it.
        panelImg.raycastTarget = false;

        // GetComponent returns a RectTransform here because adding the Image, a UI Graphic, put
        // one on this plain GameObject.
        RectTransform panelRect = panelObj.GetComponent<RectTransform>();
        panelRect.anchorMin = new Vector2(0f, 1f);
        panelRect.anchorMax = new Vector2(0f, 1f);
        panelRect.pivot = new Vector2(0f, 1f);
        // The 440×270 panel is pinned to the top-left corner, inset by 10 units.
        panelRect.anchoredPosition = new Vector2(10f, -10f);
        panelRect.sizeDelta = new Vector2(440f, 270f);

        // Text child
        GameObject textObj = new GameObject("DebugText");
        textObj.transform.SetParent(panelObj.transform, false);

        _fogDebugText = textObj.AddComponent<Text>();
        // Falls back to the built-in Arial font when no shared _font has been assigned.
        _fogDebugText.font = _font ?? Resources.GetBuiltinResource<Font>("Arial.ttf");
        _fogDebugText.fontSize = 13;
        _fogDebugText.color = new Color(0f, 1f, 0.4f);
        _fogDebugText.alignment = TextAnchor.UpperLeft;
        _fogDebugText.raycastTarget = false;
        _fogDebugText.horizontalOverflow = HorizontalWrapMode.Wrap;
        _fogDebugText.verticalOverflow = VerticalWrapMode.Overflow;

        RectTransform textRect = textObj.GetComponent<RectTransform>();
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.offsetMin = new Vector2(8f, 5f);
        textRect.offsetMax = new Vector2(-8f, -5f);
    }

    // Destroy the fog debug overlay
    [HideFromIl2Cpp]
    private void DestroyFogDebugOverlay()
    {
        // Both references are cleared together, so nothing keeps writing to a text whose canvas
        // has been destroyed.
        if (_fogDebugCanvas != null)
        {
            GameObject.Destroy(_fogDebugCanvas);
            _fogDebugCanvas = null;
            _fogDebugText = null;
        }
    }
    #endregion
}

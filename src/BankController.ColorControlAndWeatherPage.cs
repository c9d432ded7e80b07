/*
 * Builds two pieces of in-game settings UI out of plain GameObjects with anchor-based
 * RectTransforms: an RGB color editor for one preference entry, and the weather settings page. In
 * the color editor, three sliders share a preview Image, which holds the working color; each
 * slider change rewrites one channel, stores the color through ModConfigManager, and may save at
 * once. Small switch helpers map a WeatherType to an icon, display name, tint and random
 * temperature. The weather page connects its toggle and volume slider to the weather state fields,
 * keeps its live Text references in fields, starts hidden, and builds the forecast page under the
 * same parent.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Il2CppInterop.Runtime.Injection;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        /// <summary>
        /// Creates an interactive RGB color preview with three sliders (R, G, B).
        /// Each slider updates the color preview in real-time.
        /// </summary>

        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private void CreateColorSettingControl(GameObject rowGO, MelonLoader.MelonPreferences_Entry entry)
        {
            // The container takes the right part of the row (55% to 97% of its width, 15% to 85%
            // of its height), leaving the left side free. Zero offsets make it follow the anchors
            // exactly.
            var colorGO = new GameObject("ColorContainer");
            colorGO.transform.SetParent(rowGO.transform, false);
            var colorRt = colorGO.AddComponent<RectTransform>();
            colorRt.anchorMin = new Vector2(0.55f, 0.15f);
            colorRt.anchorMax = new Vector2(0.97f, 0.85f);
            colorRt.offsetMin = Vector2.zero;
            colorRt.offsetMax = Vector2.zero;

            // Current color preview
            Color initial = ModConfigManager.GetColorValue(entry);
            // The preview fills the container's left 18%, and the sliders start at 22%. Its Image
            // color is the working color that every slider callback reads from and writes back to.
            var previewGO = new GameObject("ColorPreview");
            previewGO.transform.SetParent(colorGO.transform, false);
            var previewRt = previewGO.AddComponent<RectTransform>();
            previewRt.anchorMin = new Vector2(0f, 0.1f);
            previewRt.anchorMax = new Vector2(0.18f, 0.9f);
            previewRt.offsetMin = Vector2.zero;
            previewRt.offsetMax = Vector2.zero;
            var previewImg = previewGO.AddComponent<UnityEngine.UI.Image>();
            previewImg.color = initial;
            // An offset of (1, -1) gives a one-pixel white edge, so dark colors stay visible
            // against the dark panel.
            var previewOutline = previewGO.AddComponent<Outline>();
            previewOutline.effectColor = Color.white;
            previewOutline.effectDistance = new Vector2(1, -1);

            // R slider
            CreateColorSlider(colorGO.transform, "R", 0.22f, initial.r, ModConfigOrange, (val) =>
            {
                // Each callback reads the preview's current color and replaces one channel, so
                // edits from the other sliders survive, and alpha stays as it was loaded. Example:
                // preview (1, 0.5, 0) with G moved to 0.8 gives (1, 0.8, 0), which is shown and
                // then stored.
                var c = previewImg.color;
                c.r = val;
                previewImg.color = c;
                UpdateColorEntry(entry, c);
            });

            // G slider
            CreateColorSlider(colorGO.transform, "G", 0.48f, initial.g, new Color(0.3f, 0.8f, 0.3f), (val) =>
            {
                var c = previewImg.color;
                c.g = val;
                previewImg.color = c;
                UpdateColorEntry(entry, c);
            });

            // B slider
            CreateColorSlider(colorGO.transform, "B", 0.74f, initial.b, new Color(0.3f, 0.5f, 1f), (val) =>
            {
                var c = previewImg.color;
                c.b = val;
                previewImg.color = c;
                UpdateColorEntry(entry, c);
            });
            // Adds the entry to _modConfigSettingBindings with both of its other tuple slots null,
            // so anything reading that list finds nulls there for color rows.
            _modConfigSettingBindings.Add((entry, null, null)); // marker
        }

        /// <summary>
        /// Builds one labeled 0–1 slider in a column starting at xStart. HideFromIl2Cpp keeps
        /// methods that take managed-only types such as Action&lt;float&gt; out of the type
        /// Il2CppInterop injects.
        /// </summary>
        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private void CreateColorSlider(Transform parent, string label, float xStart, float initialValue, Color sliderColor, Action<float> onChanged)
        {
            var sliderGO = new GameObject("Slider" + label);
            sliderGO.transform.SetParent(parent, false);
            var sliderRt = sliderGO.AddComponent<RectTransform>();
            sliderRt.anchorMin = new Vector2(xStart, 0.1f);
            // Each column is 0.24 wide, so the starts 0.22, 0.48 and 0.74 give R 0.22–0.46, G
            // 0.48–0.72 and B 0.74–0.98, with 0.02 gaps and no overlap with the preview.
            sliderRt.anchorMax = new Vector2(xStart + 0.24f, 0.9f);
            sliderRt.offsetMin = Vector2.zero;
            sliderRt.offsetMax = Vector2.zero;

            // Label
            var labelText = CreateText(sliderGO.transform, label, 9, FontStyle.Bold, TextAnchor.UpperCenter, sliderColor);
            // The channel letter uses the top 30% of the column, in the slider's own tint.
            labelText.rectTransform.anchorMin = new Vector2(0f, 0.7f);
            labelText.rectTransform.anchorMax = new Vector2(1f, 1f);
            labelText.rectTransform.offsetMin = Vector2.zero;
            labelText.rectTransform.offsetMax = Vector2.zero;

            // Background track
            var bgGO = new GameObject("Bg");
            bgGO.transform.SetParent(sliderGO.transform, false);
            var bgRt = bgGO.AddComponent<RectTransform>();
            // The track is inset 10% on each side and sits between 15% and 65% of the height,
            // below the label.
            bgRt.anchorMin = new Vector2(0.1f, 0.15f);
            bgRt.anchorMax = new Vector2(0.9f, 0.65f);
            bgRt.offsetMin = Vector2.zero;
            bgRt.offsetMax = Vector2.zero;
            var bgImg = bgGO.AddComponent<UnityEngine.UI.Image>();
            bgImg.color = new Color(0.1f, 0.1f, 0.12f, 1f);

            // Fill
            var fillGO = new GameObject("Fill");
            fillGO.transform.SetParent(bgGO.transform, false);
            var fillRT = fillGO.AddComponent<RectTransform>();
            fillRT.anchorMin = Vector2.zero;
            // The fill's right anchor equals the value. With a 0–1 range, a channel of 0.25 fills
            // the left quarter of the track before any input.
            fillRT.anchorMax = new Vector2(initialValue, 1f);
            fillRT.offsetMin = Vector2.zero;
            fillRT.offsetMax = Vector2.zero;
            var fillImg = fillGO.AddComponent<UnityEngine.UI.Image>();
            fillImg.color = sliderColor;

            // Slider component
            Slider slider = sliderGO.AddComponent<Slider>();
            slider.fillRect = fillRT;
            slider.minValue = 0f;
            slider.maxValue = 1f;
            // The value is set before the listener is added, so building the slider never calls
            // onChanged and never writes or saves the entry.
            slider.value = initialValue;
            // The explicit Action<float> cast gives Il2CppInterop a managed delegate to convert to
            // the UnityEvent's listener type.
            slider.onValueChanged.AddListener(((Action<float>)((val) =>
            {
                // The fill is resized here as well as through fillRect, and only then is the
                // caller told the new value.
                fillRT.anchorMax = new Vector2(val, 1f);
                onChanged?.Invoke(val);
            })));
        }

        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private void UpdateColorEntry(MelonLoader.MelonPreferences_Entry entry, Color color)
        {
            // The change is credited to the selected mod's name, or to "Unknown" when no mod is
            // selected.
            string modName = _modConfigSelectedMod?.Name ?? "Unknown";
            // RecordChange reads entry.BoxedValue before SetColorValue runs, so it gets the value
            // from before this edit. Swapping the two calls would record the new color instead.
            ModConfigManager.RecordChange(entry, entry.BoxedValue, modName);
            ModConfigManager.SetColorValue(entry, color);

            if (_modConfigStatusText != null)
            {
                // ToHtmlStringRGB gives six hex digits without alpha. For example, pure red shows
                // as "Name = #FF0000".
                string hex = ColorUtility.ToHtmlStringRGB(color);
                _modConfigStatusText.text = ModConfigManager.GetEntryDisplayName(entry) + " = #" + hex;
            }

            // With auto-save on, every slider movement calls SaveAll, so dragging saves many
            // times.
            if (_modConfigAutoSave)
            {
                ModConfigManager.SaveAll();
            }
        }

        // =====================================================================
        //  Weather Settings Page
        // =====================================================================

        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private string GetWeatherIcon(WeatherType type) => type switch
        {
            WeatherType.Clear => "☀",
            WeatherType.Mist => "☁",
            WeatherType.LightRain => "☂",
            WeatherType.Rain => "☂",
            WeatherType.Storm => "⚡",
            WeatherType.Snow => "❄",
            WeatherType.HeatWave => "♨",
            WeatherType.Sleet => "❄☂",
            _ => "☁"
        };

        /// <summary>
        /// Maps each known weather to a display name. Any other value gives "Unknown".
        /// </summary>
        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private string GetWeatherName(WeatherType type) => type switch
        {
            WeatherType.Clear => "Clear Skies",
            WeatherType.Mist => "Misty",
            WeatherType.LightRain => "Light Rain",
            WeatherType.Rain => "Rainy",
            WeatherType.Storm => "Thunderstorm",
            WeatherType.Snow => "Snowy",
            WeatherType.HeatWave => "Heat Wave",
            WeatherType.Sleet => "Sleet",
            _ => "Unknown"
        };

        /// <summary>
        /// Tint per weather type, used for icons and labels. Unlisted values fall back to white.
        /// </summary>
        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private Color GetWeatherColor(WeatherType type) => type switch
        {
            WeatherType.Clear => new Color(1f, 0.84f, 0f),
            WeatherType.Mist => new Color(0.69f, 0.77f, 0.87f),
            WeatherType.LightRain => new Color(0.53f, 0.81f, 0.92f),
            WeatherType.Rain => new Color(0.27f, 0.51f, 0.71f),
            WeatherType.Storm => new Color(0.25f, 0.41f, 0.88f),
            WeatherType.Snow => new Color(0.88f, 1f, 1f),
            WeatherType.HeatWave => new Color(1f, 0.27f, 0f),
            WeatherType.Sleet => new Color(0.63f, 0.77f, 0.91f),
            _ => Color.white
        };

        /// <summary>
        /// Picks a fresh random Fahrenheit value on each call, within the float range for that type
        /// (both ends possible). For example, Snow gives 20–32 and HeatWave gives 95–110. Unlisted
        /// types always return 72.
        /// </summary>
        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private float GetWeatherTemperature(WeatherType type) => type switch
        {
            WeatherType.Clear => UnityEngine.Random.Range(65f, 85f),
            WeatherType.Mist => UnityEngine.Random.Range(50f, 65f),
            WeatherType.LightRain => UnityEngine.Random.Range(55f, 70f),
            WeatherType.Rain => UnityEngine.Random.Range(50f, 65f),
            WeatherType.Storm => UnityEngine.Random.Range(55f, 75f),
            WeatherType.Snow => UnityEngine.Random.Range(20f, 32f),
            WeatherType.HeatWave => UnityEngine.Random.Range(95f, 110f),
            WeatherType.Sleet => UnityEngine.Random.Range(28f, 38f),
            _ => 72f
        };

        /// <summary>
        /// Rounds to the nearest whole degree. Mathf.RoundToInt sends halves to the even number, so
        /// 72.5 shows as "72°F" and 73.5 as "74°F".
        /// </summary>
        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private string FormatTemperature(float temp) => Mathf.RoundToInt(temp) + "°F";

        /// <summary>
        /// Builds the weather page in vertical bands from top to bottom: header, enable toggle,
        /// current weather, forecast button, volume, statistics and save. It then hides the page
        /// and builds the forecast page beside it.
        /// </summary>
        [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
        private void BuildWeatherSettingsPage(Transform parent)
        {
            // The page covers the middle 70% of the parent's width and 84% of its height. The
            // background is recolored only if CreateBox gave it an Image.
            _weatherSettingsPage = CreateBox(parent, new Vector2(0.15f, 0.08f), new Vector2(0.85f, 0.92f));
            _weatherSettingsPage.name = "WeatherSettingsPage";
            var pageImage = _weatherSettingsPage.GetComponent<Image>();
            if (pageImage != null) pageImage.color = BankTheme.PanelBg;

            // Header
            var titleText = CreateText(
                _weatherSettingsPage.transform,
                "WEATHER SYSTEM",
                24,
                FontStyle.Bold,
                TextAnchor.UpperCenter,
                new Color(0.36f, 0.68f, 0.89f)
            );
            // The title is anchored to the top edge and stretches across the full width. Its
            // top-center pivot lets the 50-unit height hang downward from 10 units below the edge.
            titleText.rectTransform.anchorMin = new Vector2(0, 1);
            titleText.rectTransform.anchorMax = new Vector2(1, 1);
            titleText.rectTransform.pivot = new Vector2(0.5f, 1);
            titleText.rectTransform.sizeDelta = new Vector2(0, 50);
            titleText.rectTransform.anchoredPosition = new Vector2(0, -10);

            var subtitleText = CreateText(
                _weatherSettingsPage.transform,
                "Automatic dynamic weather with forecast",
                12,
                FontStyle.Italic,
                TextAnchor.UpperCenter,
                new Color(0.6f, 0.6f, 0.6f)
            );
            // The subtitle uses the same top-stretch anchoring, 25 units tall and starting 42
            // units below the top edge.
            subtitleText.rectTransform.anchorMin = new Vector2(0, 1);
            subtitleText.rectTransform.anchorMax = new Vector2(1, 1);
            subtitleText.rectTransform.pivot = new Vector2(0.5f, 1);
            subtitleText.rectTransform.sizeDelta = new Vector2(0, 25);
            subtitleText.rectTransform.anchoredPosition = new Vector2(0, -42);

            // Close button
            var closeBtn = UiBuilders.CreateButtonTopRight(
                _weatherSettingsPage.transform,
                "✕",
                40f,
                40f,
                new Vector2(-10f, -10f),
                () => OnWeatherSettingsClose(),
                _font);
            // The close button is tinted red only when it has an Image. Clicking it goes to
            // OnWeatherSettingsClose.
            var closeImage = closeBtn.GetComponent<Image>();
            if (closeImage != null) closeImage.color = new Color(0.8f, 0.2f, 0.2f);

            // ── Enable Toggle Section ────────────────────────────────
            var toggleSection = new GameObject("EnableSection");
            toggleSection.transform.SetParent(_weatherSettingsPage.transform, false);
            var toggleRT = toggleSection.AddComponent<RectTransform>();
            // The toggle band covers 82%–88% of the page height. Its label, state text and toggle
            // are laid out left to right inside it.
            toggleRT.anchorMin = new Vector2(0.05f, 0.82f);
            toggleRT.anchorMax = new Vector2(0.95f, 0.88f);
            toggleRT.offsetMin = Vector2.zero;
            toggleRT.offsetMax = Vector2.zero;
            var toggleBg = toggleSection.AddComponent<UnityEngine.UI.Image>();
            toggleBg.color = new Color(0.18f, 0.22f, 0.18f, 1f);

            var toggleLabel = CreateText(toggleSection.transform, "WEATHER SYSTEM", 12, FontStyle.Bold, TextAnchor.MiddleLeft, new Color(0.7f, 0.7f, 0.7f));
            toggleLabel.rectTransform.anchorMin = new Vector2(0.03f, 0);
            toggleLabel.rectTransform.anchorMax = new Vector2(0.5f, 1);
            toggleLabel.rectTransform.offsetMin = Vector2.zero;
            toggleLabel.rectTransform.offsetMax = Vector2.zero;

            // The state word and its green or red color come from _weatherEnabled at build time.
            // The toggle listener updates both later through the captured stateText.
            var stateText = CreateText(toggleSection.transform, _weatherEnabled ? "ENABLED" : "DISABLED", 12, FontStyle.Bold, TextAnchor.MiddleRight,
                _weatherEnabled ? new Color(0.36f, 0.82f, 0.36f) : new Color(0.8f, 0.4f, 0.4f));
            stateText.rectTransform.anchorMin = new Vector2(0.5f, 0);
            stateText.rectTransform.anchorMax = new Vector2(0.75f, 1);
            stateText.rectTransform.offsetMin = Vector2.zero;
            stateText.rectTransform.offsetMax = Vector2.zero;

            var toggleGO = new GameObject("WeatherEnabledToggle");
            toggleGO.transform.SetParent(toggleSection.transform, false);
            var toggleRt = toggleGO.AddComponent<RectTransform>();
            toggleRt.anchorMin = new Vector2(0.80f, 0.15f);
            toggleRt.anchorMax = new Vector2(0.97f, 0.85f);
            toggleRt.offsetMin = Vector2.zero;
            toggleRt.offsetMax = Vector2.zero;
            var toggleBackground = toggleGO.AddComponent<UnityEngine.UI.Image>();
            toggleBackground.color = new Color(0.3f, 0.3f, 0.35f, 1f);

            var toggleCheckGO = new GameObject("Checkmark");
            toggleCheckGO.transform.SetParent(toggleGO.transform, false);
            var toggleCheckRT = toggleCheckGO.AddComponent<RectTransform>();
            toggleCheckRT.anchorMin = new Vector2(0.1f, 0.1f);
            toggleCheckRT.anchorMax = new Vector2(0.9f, 0.9f);
            toggleCheckRT.offsetMin = Vector2.zero;
            toggleCheckRT.offsetMax = Vector2.zero;
            var toggleCheckmark = toggleCheckGO.AddComponent<UnityEngine.UI.Image>();
            toggleCheckmark.color = new Color(0.36f, 0.82f, 0.36f);

            // The toggle uses the inner green Image as its check graphic, so the check is visible
            // only while isOn is true.
            _weatherEnabledToggle = toggleGO.AddComponent<UnityEngine.UI.Toggle>();
            // isOn is set before the listener is added, so building the page neither generates a
            // forecast nor clears effects.
            _weatherEnabledToggle.isOn = _weatherEnabled;
            _weatherEnabledToggle.graphic = toggleCheckmark;
            _weatherEnabledToggle.onValueChanged.AddListener(((Action<bool>)((val) =>
            {
                // The flag is updated first, so the methods called below already see the new
                // state.
                _weatherEnabled = val;
                stateText.text = val ? "ENABLED" : "DISABLED";
                stateText.color = val ? new Color(0.36f, 0.82f, 0.36f) : new Color(0.8f, 0.4f, 0.4f);

                if (val)
                {
                    // Enabling resets _gameStartTime to zero and only then generates a new
                    // forecast, so the forecast is built after the reset.
                    _gameStartTime = 0f;
                    GenerateWeatherForecast();
                    DabLogger.Info(DabLogger.LogModule.WEATHER, "Weather system enabled");
                }
                else
                {
                    // Disabling removes all weather effects. Both branches then refresh the
                    // displays.
                    ClearAllWeatherEffects();
                }
                UpdateWeatherDisplays();
            })));

            // ── Current Weather Section ──────────────────────────────
            var currentSection = new GameObject("CurrentWeatherSection");
            currentSection.transform.SetParent(_weatherSettingsPage.transform, false);
            var currentRT = currentSection.AddComponent<RectTransform>();
            // The current-weather band covers 58%–80% of the page height. The left 65% holds the
            // weather and status lines, and the right 27% holds the next-weather preview.
            currentRT.anchorMin = new Vector2(0.05f, 0.58f);
            currentRT.anchorMax = new Vector2(0.95f, 0.80f);
            currentRT.offsetMin = Vector2.zero;
            currentRT.offsetMax = Vector2.zero;
            var currentBg = currentSection.AddComponent<UnityEngine.UI.Image>();
            currentBg.color = new Color(0.15f, 0.18f, 0.22f, 1f);

            var currentHeader = CreateText(currentSection.transform, "CURRENT WEATHER", 11, FontStyle.Bold, TextAnchor.UpperLeft, new Color(0.5f, 0.5f, 0.5f));
            currentHeader.rectTransform.anchorMin = new Vector2(0.03f, 0.75f);
            currentHeader.rectTransform.anchorMax = new Vector2(0.5f, 0.95f);
            currentHeader.rectTransform.offsetMin = Vector2.zero;
            currentHeader.rectTransform.offsetMax = Vector2.zero;

            // These Text objects are kept in fields, unlike the headers, so they can be rewritten
            // after the page is built. The text given here is only what shows at creation.
            _weatherCurrentText = CreateText(currentSection.transform, "☀ Clear Skies", 22, FontStyle.Bold, TextAnchor.MiddleLeft, new Color(1f, 0.84f, 0f));
            _weatherCurrentText.rectTransform.anchorMin = new Vector2(0.03f, 0.1f);
            _weatherCurrentText.rectTransform.anchorMax = new Vector2(0.65f, 0.75f);
            _weatherCurrentText.rectTransform.offsetMin = Vector2.zero;
            _weatherCurrentText.rectTransform.offsetMax = Vector2.zero;

            _weatherStatusText = CreateText(currentSection.transform, "Wind: Calm | Intensity: 0%", 11, FontStyle.Normal, TextAnchor.MiddleLeft, new Color(0.7f, 0.7f, 0.7f));
            _weatherStatusText.rectTransform.anchorMin = new Vector2(0.03f, 0f);
            _weatherStatusText.rectTransform.anchorMax = new Vector2(0.65f, 0.25f);
            _weatherStatusText.rectTransform.offsetMin = Vector2.zero;
            _weatherStatusText.rectTransform.offsetMax = Vector2.zero;

            var nextHeader = CreateText(currentSection.transform, "NEXT", 10, FontStyle.Normal, TextAnchor.UpperCenter, new Color(0.5f, 0.5f, 0.5f));
            nextHeader.rectTransform.anchorMin = new Vector2(0.70f, 0.75f);
            nextHeader.rectTransform.anchorMax = new Vector2(0.97f, 0.95f);
            nextHeader.rectTransform.offsetMin = Vector2.zero;
            nextHeader.rectTransform.offsetMax = Vector2.zero;

            // Shows the next weather on two lines, icon and name above and the time below.
            _weatherNextText = CreateText(currentSection.transform, "☂ Rain\nin 5 min", 14, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.53f, 0.81f, 0.92f));
            _weatherNextText.rectTransform.anchorMin = new Vector2(0.70f, 0.1f);
            _weatherNextText.rectTransform.anchorMax = new Vector2(0.97f, 0.75f);
            _weatherNextText.rectTransform.offsetMin = Vector2.zero;
            _weatherNextText.rectTransform.offsetMax = Vector2.zero;

            // ── View Forecast Button ─────────────────────────────────
            var forecastBtn = UiBuilders.CreateButton(
                _weatherSettingsPage.transform,
                "☁ VIEW WEATHER FORECAST",
                0f,
                350f,
                50f,
                new Action(OnViewForecastClicked),
                _font
            );
            var forecastBtnRt = forecastBtn.GetComponent<RectTransform>();
            // Anchor min and max are the same point, so the button keeps the size CreateButton
            // gave it and is centered at 52% of the page height.
            forecastBtnRt.anchorMin = new Vector2(0.5f, 0.52f);
            forecastBtnRt.anchorMax = new Vector2(0.5f, 0.52f);
            forecastBtnRt.pivot = new Vector2(0.5f, 0.5f);
            forecastBtnRt.anchoredPosition = Vector2.zero;
            var forecastBtnImg = forecastBtn.GetComponent<UnityEngine.UI.Image>();
            if (forecastBtnImg != null) forecastBtnImg.color = new Color(0.2f, 0.4f, 0.6f);

            // ── Volume Control Section ───────────────────────────────
            var volSection = new GameObject("VolumeSection");
            volSection.transform.SetParent(_weatherSettingsPage.transform, false);
            var volRT = volSection.AddComponent<RectTransform>();
            // The volume band covers 32%–47% of the page height. The slider takes the left 79% and
            // the percentage label the right end.
            volRT.anchorMin = new Vector2(0.05f, 0.32f);
            volRT.anchorMax = new Vector2(0.95f, 0.47f);
            volRT.offsetMin = Vector2.zero;
            volRT.offsetMax = Vector2.zero;
            var volBg = volSection.AddComponent<UnityEngine.UI.Image>();
            volBg.color = new Color(0.15f, 0.18f, 0.22f, 1f);

            var volLabel = CreateText(volSection.transform, "WEATHER VOLUME", 11, FontStyle.Bold, TextAnchor.UpperLeft, new Color(0.5f, 0.5f, 0.5f));
            volLabel.rectTransform.anchorMin = new Vector2(0.03f, 0.7f);
            volLabel.rectTransform.anchorMax = new Vector2(0.5f, 0.95f);
            volLabel.rectTransform.offsetMin = Vector2.zero;
            volLabel.rectTransform.offsetMax = Vector2.zero;

            _weatherVolumeValueLabel = CreateText(volSection.transform, "50%", 20, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.36f, 0.82f, 0.36f));
            _weatherVolumeValueLabel.rectTransform.anchorMin = new Vector2(0.85f, 0.5f);
            _weatherVolumeValueLabel.rectTransform.anchorMax = new Vector2(0.97f, 0.95f);
            _weatherVolumeValueLabel.rectTransform.offsetMin = Vector2.zero;
            _weatherVolumeValueLabel.rectTransform.offsetMax = Vector2.zero;

            // The slider runs from 0 to 100 and starts at _weatherVolume. Its listener is added
            // after creation, so the starting value does not trigger UpdateWeatherVolume.
            _weatherVolumeSlider = CreateWeatherSlider(volSection.transform, 0f, 100f, _weatherVolume);
            var volSliderRT = _weatherVolumeSlider.GetComponent<RectTransform>();
            volSliderRT.anchorMin = new Vector2(0.03f, 0.15f);
            volSliderRT.anchorMax = new Vector2(0.82f, 0.55f);
            volSliderRT.offsetMin = Vector2.zero;
            volSliderRT.offsetMax = Vector2.zero;
            _weatherVolumeSlider.onValueChanged.AddListener(((Action<float>)((val) =>
            {
                _weatherVolume = val;
                // The label shows the rounded value, so 49.6 shows "50%". _weatherVolume keeps the
                // unrounded float.
                if (_weatherVolumeValueLabel != null) _weatherVolumeValueLabel.text = Mathf.RoundToInt(val).ToString() + "%";
                UpdateWeatherVolume();
            })));

            // ── Stats Section ────────────────────────────────────────
            var statsSection = new GameObject("StatsSection");
            statsSection.transform.SetParent(_weatherSettingsPage.transform, false);
            var statsRT = statsSection.AddComponent<RectTransform>();
            // The statistics strip covers 18%–30% of the page height, with the header on the left
            // quarter and the values to its right.
            statsRT.anchorMin = new Vector2(0.05f, 0.18f);
            statsRT.anchorMax = new Vector2(0.95f, 0.30f);
            statsRT.offsetMin = Vector2.zero;
            statsRT.offsetMax = Vector2.zero;
            var statsBg = statsSection.AddComponent<UnityEngine.UI.Image>();
            statsBg.color = new Color(0.12f, 0.14f, 0.18f, 1f);

            var statsHeader = CreateText(statsSection.transform, "WEATHER STATISTICS", 10, FontStyle.Bold, TextAnchor.MiddleLeft, new Color(0.5f, 0.5f, 0.5f));
            statsHeader.rectTransform.anchorMin = new Vector2(0.02f, 0);
            statsHeader.rectTransform.anchorMax = new Vector2(0.25f, 1);
            statsHeader.rectTransform.offsetMin = Vector2.zero;
            statsHeader.rectTransform.offsetMax = Vector2.zero;

            // The text is built once from the counters, durations and current temperature as they
            // are right now. It changes only if code writes to _weatherStatsText later.
            _weatherStatsText = CreateText(statsSection.transform, $"⚡ {_lightningStrikesCount}  |  ☂ {FormatDuration(_totalRainTime)}  |  ❄ {FormatDuration(_totalSnowTime)}  |  ☗ {_rainbowsSeenCount}  |  ° {FormatTemperature(_currentTemperature)}", 12, FontStyle.Normal, TextAnchor.MiddleLeft, new Color(0.75f, 0.75f, 0.75f));
            _weatherStatsText.rectTransform.anchorMin = new Vector2(0.26f, 0);
            _weatherStatsText.rectTransform.anchorMax = new Vector2(0.98f, 1);
            _weatherStatsText.rectTransform.offsetMin = Vector2.zero;
            _weatherStatsText.rectTransform.offsetMax = Vector2.zero;

            // ── Save Button ──────────────────────────────────────────
            var saveBtn = UiBuilders.CreateButton(
                _weatherSettingsPage.transform,
                "SAVE",
                0f,
                120f,
                35f,
                new Action(OnWeatherSettingsSave),
                _font
            );
            var saveBtnRt = saveBtn.GetComponent<RectTransform>();
            // The bottom-center pivot places the save button's bottom edge at 4% of the page
            // height, horizontally centered.
            saveBtnRt.anchorMin = new Vector2(0.5f, 0.04f);
            saveBtnRt.anchorMax = new Vector2(0.5f, 0.04f);
            saveBtnRt.pivot = new Vector2(0.5f, 0f);
            saveBtnRt.anchoredPosition = Vector2.zero;

            // The page is hidden once built. The forecast page is then built under the same
            // parent, not under this page.
            _weatherSettingsPage.SetActive(false);

            // Also build forecast page
            BuildWeatherForecastPage(parent);
        }
    }
}

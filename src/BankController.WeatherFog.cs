/*
 * Drives the weather presentation for the scene. It fades a full-screen tinted fog overlay,
 * toggles rain, snow, heat haze, rolling fog, crickets and lightning, writes cloud values into the
 * SkyStudio sky material, and keeps temperature, history and forecast alerts up to date.
 * ApplyWeatherSettings is the hub: it first caches the sky controllers, then calls every per-frame
 * updater in a fixed order. The methods share fields such as _currentWeatherType,
 * _weatherIntensity and _currentFogAlpha. Start/stop pairs are guarded by their own active flags,
 * so repeated calls do nothing until the weather changes. IsNightTime is consulted by the fog, the
 * clouds and the debug readout alike.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Il2CppFunly.SkyStudio;
using Il2CppInterop.Runtime.Attributes;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        /// <summary>
        /// Builds a multi-line readout of weather, fog and cloud state into _fogDebugText. It
        /// returns at once when debugging is off or the text is missing. Each probe has its own try
        /// block, so one failing lookup leaves only its field at a default ("N/A", "None", 0) and
        /// the rest of the readout still renders.
        /// </summary>
        [HideFromIl2Cpp]
        private void UpdateFogDebugText()
        {
            if (!_fogDebugEnabled || _fogDebugText == null) return;
            
            try
            {
                // Count how many fog canvases exist
                int fogCanvasCount = 0;
                try
                {
                    // This scans every Canvas in the scene on every call, so the count reflects
                    // live duplicates, including overlays left from earlier CreateFogOverlay calls
                    // whose Destroy has not yet taken effect.
                    var allCanvases = UnityEngine.Object.FindObjectsOfType<Canvas>();
                    foreach (var c in allCanvases)
                    {
                        if (c != null && c.gameObject != null && c.gameObject.name == "DopeBankFogOverlay")
                            fogCanvasCount++;
                    }
                }
                catch { }
                
                // Get fog color info
                string fogColorInfo = "NONE";
                // Stays 0 when no overlay image exists, so the percentage line reads 0.0% rather
                // than failing.
                float fogOverlayAlpha = 0f;
                if (_fogOverlayImage != null)
                {
                    Color fc = _fogOverlayImage.color;
                    fogOverlayAlpha = fc.a;
                    fogColorInfo = $"R={fc.r:F2} G={fc.g:F2} B={fc.b:F2} A={fc.a:F3}";
                }
                
                // Get weather event info
                string eventInfo = "None";
                if (_currentWeatherEvent != null)
                {
                    // Intensity is printed to two decimals, so a value of 0.756 shows as 0.76.
                    eventInfo = $"{_currentWeatherEvent.Type} (intensity={_currentWeatherEvent.Intensity:F2})";
                }
                
                // Get SkyStudio cloud values (what's ACTUALLY rendered)
                string actualCloudInfo = "N/A";
                try
                {
                    if (_timeOfDayController != null)
                    {
                        // This is the sky material the cloud block of ApplyWeatherSettings writes
                        // to, so "Cloud Actual" should match "Cloud Targets" right after a sky
                        // update tick.
                        var skyMat = _timeOfDayController.m_SkyMaterialController;
                        if (skyMat != null)
                        {
                            actualCloudInfo = $"Density={skyMat.CloudDensity:F2} Alpha={skyMat.CloudAlpha:F2} Speed={skyMat.CloudSpeed:F2}";
                        }
                    }
                }
                catch { actualCloudInfo = "Error"; }
                
                // Get time/night detection info
                string timeInfo = "N/A";
                try
                {
                    // This uses the same ambient average that IsNightTime compares against 0.3.
                    // For ambient (0.2, 0.25, 0.3) it prints 0.25, and isNight reads True.
                    float ambientBrightness = (RenderSettings.ambientLight.r + RenderSettings.ambientLight.g + RenderSettings.ambientLight.b) / 3f;
                    bool isNight = IsNightTime();
                    int gameTime = GetCurrentGameTime();
                    timeInfo = $"gameTime={gameTime} ambient={ambientBrightness:F2} isNight={isNight}";
                }
                catch { }
                
                // Any count above one is flagged as duplicates, because CreateFogOverlay expects
                // to leave a single canvas with this name.
                _fogDebugText.text = 
                    $"=== FOG DEBUG [AUTO] ===\n" +
                    $"Weather Enabled:    {_weatherEnabled}\n" +
                    $"Current Type:       {_currentWeatherType}\n" +
                    $"Target Type:        {_targetWeatherType}\n" +
                    $"Intensity:          {_weatherIntensity:F3}  (target: {_targetWeatherIntensity:F3})\n" +
                    $"Scene Light:        {timeInfo}\n" +
                    $"Fog Alpha (state):  {_currentFogAlpha:F4}\n" +
                    $"Fog Overlay Color:  {fogColorInfo}\n" +
                    $"Fog Canvas Count:   {fogCanvasCount} {(fogCanvasCount > 1 ? "!! DUPLICATES !!" : "OK")}\n" +
                    $"Rolling Fog Active: {_rollingFogActive}\n" +
                    $"Player Indoors:     {_playerIsIndoors}\n" +
                    $"Active Event:       {eventInfo}\n" +
                    $"Overlay Alpha * 100: {fogOverlayAlpha * 100f:F1}%\n" +
                    $"--- CLOUDS ---\n" +
                    $"Cloud Actual:       {actualCloudInfo}\n" +
                    $"Cloud Targets:      Density={_targetCloudDensity:F2} Alpha={_targetCloudAlpha:F2}";
            }
            catch { }
        }

        /// <summary>
        /// Finds and caches the TimeOfDayController and the weather, rain and lightning controllers
        /// hanging off it. It skips the work only when a scan has succeeded and the cached
        /// controller still compares non-null. If the controller is destroyed, Unity's null
        /// comparison makes it null and the next call rescans.
        /// </summary>
        [HideFromIl2Cpp]
        private void ScanForWeatherControllers()
        {
            if (_weatherControllersScanned && _timeOfDayController != null) return;
            
            try
            {
                // The singleton instance is tried first. The scene-wide FindObjectOfType search
                // runs only as a fallback when the instance is null.
                _timeOfDayController = TimeOfDayController.instance;
                if (_timeOfDayController == null)
                {
                    _timeOfDayController = UnityEngine.Object.FindObjectOfType<TimeOfDayController>();
                }
                
                if (_timeOfDayController != null)
                {
                    _weatherController = _timeOfDayController.weatherController;
                    
                    if (_weatherController != null)
                    {
                        // Both sub-controllers are cached even though they are disabled below, so
                        // later code can still reach them through these fields.
                        _rainController = _weatherController.rainDownfallController;
                        _lightningController = _weatherController.lightningController;
                        
                        // Disable SkyStudio controllers to prevent conflicts
                        try
                        {
                            if (_rainController != null) _rainController.enabled = false;
                            if (_lightningController != null) _lightningController.enabled = false;
                        }
                        catch { }
                    }
                    
                    // Set only after a controller was found. When the search fails, the flag stays
                    // false and the search repeats on every ApplyWeatherSettings call.
                    _weatherControllersScanned = true;
                    DabLogger.Info(DabLogger.LogModule.WEATHER, "Weather controllers found and cached");
                }
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.WEATHER, $"ScanForWeatherControllers error: {ex.Message}");
            }
        }

        /// <summary>
        /// Thin wrapper that refreshes the weather displays. ApplyWeatherSettings calls it last,
        /// after every state change for the frame has been made.
        /// </summary>
        [HideFromIl2Cpp]
        private void UpdateWeatherStatus()
        {
            UpdateWeatherDisplays();
        }

        /// <summary>
        /// Sleet counts as rainy here and as cold in IsColdWeather, so sleet starts both the rain
        /// visual and the snow visual in ApplyWeatherSettings.
        /// </summary>
        [HideFromIl2Cpp]
        private bool IsRainyWeather(WeatherType type)
        {
            return type == WeatherType.LightRain || type == WeatherType.Rain || type == WeatherType.Storm || type == WeatherType.Sleet;
        }

        [HideFromIl2Cpp]
        private bool IsColdWeather(WeatherType type)
        {
            return type == WeatherType.Snow || type == WeatherType.Sleet;
        }

        /// <summary>
        /// Lightning depends only on the active weather event, not on _currentWeatherType. With no
        /// event, this returns false even during a Storm.
        /// </summary>
        [HideFromIl2Cpp]
        private bool HasLightning()
        {
            return _currentWeatherEvent != null && _currentWeatherEvent.HasLightning;
        }

        /// <summary>
        /// Per-update entry point for all weather effects. The order matters: controllers are
        /// scanned first so _timeOfDayController is usable by the cloud block. Fog is blended
        /// before the effect toggles, and the status display is refreshed last. Any exception
        /// anywhere aborts the rest of the pass silently for that call.
        /// </summary>
        [HideFromIl2Cpp]
        private void ApplyWeatherSettings()
        {
            try
            {
                ScanForWeatherControllers();
                
                bool isRainy = IsRainyWeather(_currentWeatherType);
                bool isSnowy = _currentWeatherType == WeatherType.Snow;
                bool isSleet = _currentWeatherType == WeatherType.Sleet;
                bool isMisty = _currentWeatherType == WeatherType.Mist;
                bool isHeatWave = _currentWeatherType == WeatherType.HeatWave;
                bool hasLightning = HasLightning();
                
                // Fog runs every call, not just when the type changes, because it eases gradually
                // toward its target alpha and colour.
                ApplyWeatherFog();
                
                // Each effect uses the same pattern: start only when the condition holds and the
                // flag is off, stop only when the condition fails and the flag is on. This keeps
                // Start and Stop from running again every frame.
                if (isRainy && !_customRainActive)
                {
                    StartCustomRainVisual();
                }
                else if (!isRainy && _customRainActive)
                {
                    StopCustomRainVisual();
                }
                
                // Snow and sleet share one visual. Switching from Snow to Sleet therefore keeps
                // the existing snow running instead of restarting it.
                if ((isSnowy || isSleet) && !_snowActive)
                {
                    StartSnowVisual();
                }
                else if (!(isSnowy || isSleet) && _snowActive)
                {
                    StopSnowVisual();
                }
                
                if (isHeatWave && !_heatHazeActive)
                {
                    StartHeatHaze();
                }
                else if (!isHeatWave && _heatHazeActive)
                {
                    StopHeatHaze();
                }
                
                if (isMisty && !_rollingFogActive)
                {
                    StartRollingFog();
                }
                else if (!isMisty && _rollingFogActive)
                {
                    StopRollingFog();
                }
                
                UpdatePuddles();
                UpdateCloudShadows();
                UpdateIndoorOutdoorDetection();
                UpdateAmbientSounds();
                UpdateTemperature();
                UpdateWeatherHistory();
                CheckWeatherAlerts();
                UpdateWeatherAlert();
                UpdateWeatherAchievements();
                
                // Saves at most once every 60 seconds of Time.time. For example, a save at 100s
                // blocks the next save until just after 160s.
                if (Time.time - _lastWeatherAutoSaveTime > 60f)
                {
                    _lastWeatherAutoSaveTime = Time.time;
                    SaveWeatherSettings();
                }
                
                UpdateWeatherVolume();
                
                // Counts down in real frame time. Cloud values are recomputed only when the
                // countdown reaches zero, and then it resets to _skyUpdateInterval.
                _skyUpdateTimer -= Time.deltaTime;
                if (_skyUpdateTimer <= 0f && _timeOfDayController != null)
                {
                    _skyUpdateTimer = _skyUpdateInterval;
                    
                    var skyMat = _timeOfDayController.m_SkyMaterialController;
                    if (skyMat != null)
                    {
                        // Any weather type not listed stays at 0 here, which the Max below lifts
                        // to 0.1.
                        float cloudFactor = 0f;
                        switch (_currentWeatherType)
                        {
                            case WeatherType.Clear: cloudFactor = 0.1f; break;
                            case WeatherType.Mist: cloudFactor = 0.25f; break;
                            case WeatherType.LightRain: cloudFactor = 0.3f; break;
                            case WeatherType.Rain: cloudFactor = 0.4f; break;
                            case WeatherType.Storm: cloudFactor = 0.55f; break;
                            case WeatherType.Snow: cloudFactor = 0.35f; break;
                            case WeatherType.HeatWave: cloudFactor = 0.05f; break;
                            case WeatherType.Sleet: cloudFactor = 0.4f; break;
                        }
                        // Scales the base factor by intensity with a floor of 0.1. Example: Storm
                        // at intensity 0.8 gives 0.55 × 0.8 = 0.44, while Clear at 0.5 gives 0.05,
                        // which is raised to 0.1.
                        cloudFactor = Mathf.Max(0.1f, cloudFactor * _weatherIntensity);
                        
                        if (IsNightTime())
                        {
                            // Night thins the clouds sharply. The Storm example drops from 0.44 to
                            // 0.066, so density becomes 0.2 + 0.35 × 0.066 ≈ 0.223 instead of
                            // about 0.354.
                            cloudFactor *= 0.15f;
                        }
                        
                        // Mathf.Lerp clamps its t to 0–1, so density stays within 0.2–0.55 and
                        // alpha within 0.3–0.6. At a factor of 0.44, alpha is 0.3 + 0.3 × 0.44 =
                        // 0.432.
                        _targetCloudDensity = Mathf.Lerp(0.2f, 0.55f, cloudFactor);
                        _targetCloudAlpha = Mathf.Lerp(0.3f, 0.6f, cloudFactor);
                        // Speed follows wind alone. A wind strength of 0.5 gives 0.3, and any
                        // value above 1 is clamped to 0.5.
                        _targetCloudSpeed = Mathf.Lerp(0.1f, 0.5f, _windStrength);
                        
                        // Targets are written straight to the material with no easing. The current
                        // fields are then set equal to them, so current and target always match
                        // after a tick.
                        skyMat.CloudDensity = _targetCloudDensity;
                        skyMat.CloudAlpha = _targetCloudAlpha;
                        skyMat.CloudSpeed = _targetCloudSpeed;
                        _currentCloudDensity = _targetCloudDensity;
                        _currentCloudAlpha = _targetCloudAlpha;
                        _currentCloudSpeed = _targetCloudSpeed;
                    }
                }
                
                // A _nextLightningTime of 0 means no strike is scheduled. The first call with
                // lightning schedules one 2–8 seconds ahead, and later calls leave that schedule
                // alone.
                if (hasLightning && _nextLightningTime == 0f)
                {
                    _nextLightningTime = Time.time + UnityEngine.Random.Range(2f, 8f);
                }
                else if (!hasLightning)
                {
                    // Runs on every call without lightning. It is cheap once everything is gone,
                    // and it resets the schedule to 0 so the next lightning event starts a fresh
                    // countdown.
                    CleanupLightning();
                }
                
                UpdateWeatherStatus();
            }
            catch { }
        }

        /// <summary>
        /// Tears down the flash canvas and every active bolt, then clears the flashing state and
        /// the schedule. The flash image reference is nulled along with the canvas because it lives
        /// under that canvas and is destroyed with it.
        /// </summary>
        [HideFromIl2Cpp]
        private void CleanupLightning()
        {
            if (_lightningCanvas != null)
            {
                UnityEngine.Object.Destroy(_lightningCanvas);
                _lightningCanvas = null;
                _lightningFlashImage = null;
            }
            if (_lightningBoltContainer != null)
            {
                // Each bolt's GameObject is destroyed before the container itself, and the list is
                // cleared so no stale references remain for the next storm.
                foreach (var bolt in _activeLightningBolts)
                {
                    if (bolt != null && bolt.gameObject != null)
                        UnityEngine.Object.Destroy(bolt.gameObject);
                }
                _activeLightningBolts.Clear();
                UnityEngine.Object.Destroy(_lightningBoltContainer);
                _lightningBoltContainer = null;
            }
            _lightningFlashing = false;
            _nextLightningTime = 0f;
        }

        /// <summary>
        /// Treats it as night when the average of the ambient light's RGB falls below 0.3, or when
        /// the sun's X euler angle is strictly between 170 and 360. For example, a sun at x = 200
        /// counts as night and one at x = 45 does not. Any exception falls through to false, so
        /// errors read as daytime.
        /// </summary>
        [HideFromIl2Cpp]
        private bool IsNightTime()
        {
            try
            {
                float ambientBrightness = (RenderSettings.ambientLight.r + RenderSettings.ambientLight.g + RenderSettings.ambientLight.b) / 3f;
                if (ambientBrightness < 0.3f) return true;
                
                if (RenderSettings.sun != null)
                {
                    float sunY = RenderSettings.sun.transform.eulerAngles.x;
                    if (sunY > 170f && sunY < 360f) return true;
                }
            }
            catch { }
            return false;
        }

        [HideFromIl2Cpp]
        private void ApplyWeatherFog()
        {
            // At night the fog fades toward zero about four times faster than the daytime easing.
            // The overlay is recoloured, but no new overlay is created.
            if (IsNightTime())
            {
                _currentFogAlpha = Mathf.Lerp(_currentFogAlpha, 0f, Time.deltaTime * 2f);
                if (_fogOverlayImage != null)
                {
                    _fogOverlayImage.color = new Color(0.1f, 0.1f, DRAG_THRESHOLD_TIME, _currentFogAlpha);
                }
                return;
            }
            
            // Clear, and any type not listed below, keeps a target alpha of 0 with the default
            // grey-blue colour.
            float targetAlpha = 0f;
            Color targetColor = new Color(0.6f, 0.65f, 0.7f);
            
            switch (_currentWeatherType)
            {
                case WeatherType.Clear:
                    targetAlpha = 0f;
                    break;
                case WeatherType.Mist:
                    targetAlpha = 0.05f * _weatherIntensity;
                    targetColor = new Color(0.75f, 0.78f, 0.82f);
                    break;
                case WeatherType.LightRain:
                    targetAlpha = 0.02f * _weatherIntensity;
                    targetColor = new Color(0.55f, 0.6f, 0.68f);
                    break;
                case WeatherType.Rain:
                    targetAlpha = 0.04f * _weatherIntensity;
                    targetColor = new Color(0.45f, 0.5f, 0.58f);
                    break;
                case WeatherType.Storm:
                    targetAlpha = 0.06f * _weatherIntensity;
                    targetColor = new Color(0.3f, 0.33f, CHAT_HUD_ANIM_DURATION);
                    break;
                case WeatherType.Snow:
                    targetAlpha = 0.04f * _weatherIntensity;
                    targetColor = new Color(0.85f, 0.88f, 0.92f);
                    break;
                case WeatherType.HeatWave:
                    targetAlpha = 0.02f * _weatherIntensity;
                    targetColor = new Color(0.9f, 0.85f, 0.7f);
                    break;
                case WeatherType.Sleet:
                    targetAlpha = 0.04f * _weatherIntensity;
                    targetColor = new Color(0.7f, 0.75f, 0.82f);
                    break;
            }
            
            // Caps the fog so the overlay never gets thick. Storm at intensity 2 would give 0.12
            // but is held at 0.08, while Rain at 1.5 stays at 0.06.
            targetAlpha = Mathf.Min(targetAlpha, 0.08f);
            
            if (_playerIsIndoors)
            {
                // Indoors keeps a fifth of the fog, so 0.06 becomes 0.012.
                targetAlpha *= 0.2f;
            }
            
            // This is frame-rate-dependent exponential easing. At 60 fps, t ≈ 0.0083, so each
            // frame closes under 1% of the gap, and reaching the target takes many seconds.
            _currentFogAlpha = Mathf.Lerp(_currentFogAlpha, targetAlpha, Time.deltaTime * 0.5f);
            _currentFogColor = Color.Lerp(_currentFogColor, targetColor, Time.deltaTime * 0.5f);
            
            // The overlay is only created once fog passes 0.01. Below that, an existing overlay is
            // kept but made fully transparent rather than destroyed.
            if (_currentFogAlpha > 0.01f)
            {
                if (_fogOverlayCanvas == null) CreateFogOverlay();
                
                if (_fogOverlayImage != null)
                {
                    _fogOverlayImage.color = new Color(_currentFogColor.r, _currentFogColor.g, _currentFogColor.b, _currentFogAlpha);
                }
            }
            else if (_fogOverlayImage != null)
            {
                _fogOverlayImage.color = new Color(_currentFogColor.r, _currentFogColor.g, _currentFogColor.b, 0f);
            }
        }

        /// <summary>
        /// Builds a full-screen overlay canvas holding one stretched Image that ApplyWeatherFog
        /// tints. Older canvases with the same name are removed first. The search runs before the
        /// new object exists, so the fresh overlay is never caught by it.
        /// </summary>
        [HideFromIl2Cpp]
        private void CreateFogOverlay()
        {
            // First, destroy any EXISTING fog canvases to prevent stacking duplicates
            try
            {
                var allCanvases = UnityEngine.Object.FindObjectsOfType<Canvas>();
                foreach (var c in allCanvases)
                {
                    if (c != null && c.gameObject != null && c.gameObject.name == "DopeBankFogOverlay")
                    {
                        UnityEngine.Object.Destroy(c.gameObject);
                    }
                }
            }
            catch { }
            
            _fogOverlayCanvas = new GameObject("DopeBankFogOverlay");
            // Marked to survive scene loads. Without the cleanup above, each scene load followed
            // by recreation would stack another overlay.
            UnityEngine.Object.DontDestroyOnLoad(_fogOverlayCanvas);
            
            Canvas canvas = _fogOverlayCanvas.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 2 draws the overlay above screen-space canvases with lower sorting
            // orders.
            canvas.sortingOrder = 2;
            DabLogger.Info(DabLogger.LogModule.WEATHER, "Created fog overlay canvas");
            
            CanvasScaler scaler = _fogOverlayCanvas.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 1f;
            
            GameObject fogObj = new GameObject("FogImage");
            fogObj.transform.SetParent(_fogOverlayCanvas.transform, false);
            _fogOverlayImage = fogObj.AddComponent<Image>();
            // The image ignores raycasts, so the overlay never blocks clicks on UI underneath.
            _fogOverlayImage.raycastTarget = false;
            
            RectTransform rect = fogObj.GetComponent<RectTransform>();
            // Anchors at 0 and 1 with zero offsets stretch the image to fill the whole canvas at
            // any resolution.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Creates three named layer objects that persist across scene loads and tracks them in
        /// _fogLayers. StopRollingFog destroys them. The guard means a second call while active
        /// adds no more layers.
        /// </summary>
        [HideFromIl2Cpp]
        private void StartRollingFog()
        {
            if (_rollingFogActive) return;
            _rollingFogActive = true;
            
            try
            {
                for (int i = 0; i < 3; i++)
                {
                    GameObject layer = new GameObject($"RollingFogLayer_{i}");
                    UnityEngine.Object.DontDestroyOnLoad(layer);
                    _fogLayers.Add(layer);
                }
            }
            catch { }
        }

        /// <summary>
        /// Safe to call repeatedly: destroyed layers compare null and are skipped, and the list is
        /// emptied afterwards.
        /// </summary>
        [HideFromIl2Cpp]
        private void StopRollingFog()
        {
            _rollingFogActive = false;
            foreach (var layer in _fogLayers)
            {
                if (layer != null) UnityEngine.Object.Destroy(layer);
            }
            _fogLayers.Clear();
        }

        [HideFromIl2Cpp]
        private void UpdatePuddles()
        {
            // Disabled puddles skip both spawning and fading, so any existing puddles freeze in
            // place.
            if (!_puddlesEnabled) return;
            try
            {
                bool isRainy = IsRainyWeather(_currentWeatherType);
                float dt = Time.deltaTime;
                
                if (isRainy && _puddles.Count < _maxPuddles)
                {
                    _puddleSpawnTimer += dt;
                    // The spawn interval shrinks as intensity rises. Intensity 0.5 spawns every 10
                    // seconds and intensity 2 every 2.5 seconds, until the count reaches
                    // _maxPuddles.
                    if (_puddleSpawnTimer > 5f / _weatherIntensity)
                    {
                        _puddleSpawnTimer = 0f;
                        SpawnPuddle();
                    }
                }
                
                if (!isRainy && _puddles.Count > 0)
                {
                    // Iterates backwards so RemoveAt does not shift the entries still to be
                    // visited.
                    for (int i = _puddles.Count - 1; i >= 0; i--)
                    {
                        var puddle = _puddles[i];
                        if (puddle == null) { _puddles.RemoveAt(i); continue; }
                        var lr = puddle.GetComponent<LineRenderer>();
                        if (lr != null)
                        {
                            var color = lr.startColor;
                            // Fades 0.03 alpha per second, so a fully opaque puddle takes about 33
                            // seconds of dry weather to vanish. Only startColor is read, and both
                            // ends are then set to it.
                            color.a -= dt * 0.03f;
                            if (color.a <= 0)
                            {
                                UnityEngine.Object.Destroy(puddle);
                                _puddles.RemoveAt(i);
                            }
                            else
                            {
                                lr.startColor = color;
                                lr.endColor = color;
                            }
                        }
                        else
                        {
                            // A puddle without a LineRenderer cannot fade, so it is removed
                            // immediately.
                            UnityEngine.Object.Destroy(puddle);
                            _puddles.RemoveAt(i);
                        }
                    }
                }
            }
            catch { }
        }

        [HideFromIl2Cpp]
        private void SpawnPuddle()
        {
            DabLogger.Info(DabLogger.LogModule.WEATHER, "Puddles currently disabled (needs decal system)");
        }

        [HideFromIl2Cpp]
        private void UpdateCloudShadows()
        {
            if (!_cloudShadowsEnabled) return;
            
            try
            {
                // The offset only grows, at five units per second per unit of wind. Anything
                // reading it must wrap it itself.
                _cloudShadowOffset += Time.deltaTime * _windStrength * 5f;
            }
            catch { }
        }

        [HideFromIl2Cpp]
        private void UpdateIndoorOutdoorDetection()
        {
            // Resets the indoor flag to false on every call. ApplyWeatherFog and
            // UpdateAmbientSounds read this flag.
            _playerIsIndoors = false;
        }

        [HideFromIl2Cpp]
        private void UpdateAmbientSounds()
        {
            try
            {
                // Crickets play only in Clear weather outdoors. Any other type stops them on the
                // next call.
                bool shouldPlayCrickets = _currentWeatherType == WeatherType.Clear && !_playerIsIndoors;
                
                if (shouldPlayCrickets && !_cricketsPlaying)
                {
                    StartCricketsAudio();
                }
                else if (!shouldPlayCrickets && _cricketsPlaying)
                {
                    StopCricketsAudio();
                }
            }
            catch { }
        }

        /// <summary>
        /// Lazily loads the clip, creates a persistent audio holder and source on first use,
        /// configures them for looped 2D playback, and starts playback if it is not already
        /// running. When the clip still cannot be loaded, it returns before _cricketsPlaying is
        /// set, so the next call tries again.
        /// </summary>
        [HideFromIl2Cpp]
        private void StartCricketsAudio()
        {
            try
            {
                DabLogger.Info(DabLogger.LogModule.WEATHER, "StartCricketsAudio called");
                
                if (_cricketsClip == null)
                {
                    DabLogger.Info(DabLogger.LogModule.WEATHER, "Crickets clip is null, loading weather audio...");
                    LoadWeatherAudio();
                    if (_cricketsClip == null)
                    {
                        DabLogger.Minor(DabLogger.LogModule.WEATHER, "Crickets audio clip not loaded - file may be missing. Check ResourceItems/crickets.wav");
                        return;
                    }
                }
                
                DabLogger.Info(DabLogger.LogModule.WEATHER, $"Crickets clip loaded: length={_cricketsClip.length}s, channels={_cricketsClip.channels}, freq={_cricketsClip.frequency}");
                
                if (_weatherAudioHolder == null)
                {
                    _weatherAudioHolder = new GameObject("DopeBankWeatherAudio");
                    UnityEngine.Object.DontDestroyOnLoad(_weatherAudioHolder);
                    DabLogger.Info(DabLogger.LogModule.WEATHER, "Created weather audio holder");
                }
                
                if (_cricketsAudioSource == null)
                {
                    _cricketsAudioSource = _weatherAudioHolder.AddComponent<AudioSource>();
                    DabLogger.Info(DabLogger.LogModule.WEATHER, "Created crickets audio source");
                }
                
                _cricketsAudioSource.clip = _cricketsClip;
                _cricketsAudioSource.loop = true;
                // A spatialBlend of 0 makes the sound fully 2D, so the crickets are heard at the
                // same level wherever the listener is.
                _cricketsAudioSource.spatialBlend = 0f;
                _cricketsAudioSource.playOnAwake = false;
                // Volume never drops below 0.5. A weather volume of 30 plays at 0.5, and 80 plays
                // at 0.8.
                float cricketsVol = Mathf.Max(0.5f, _weatherVolume / 100f);
                _cricketsAudioSource.volume = cricketsVol;
                
                DabLogger.Info(DabLogger.LogModule.WEATHER, $"Crickets audio source configured: volume={cricketsVol}, clip={(_cricketsAudioSource.clip != null ? "set" : "null")}");
                
                if (!_cricketsAudioSource.isPlaying)
                {
                    _cricketsAudioSource.Play();
                    DabLogger.Info(DabLogger.LogModule.WEATHER, $"Crickets Play() called - isPlaying after: {_cricketsAudioSource.isPlaying}");
                }
                else
                {
                    DabLogger.Info(DabLogger.LogModule.WEATHER, "Crickets already playing");
                }
                
                _cricketsPlaying = true;
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.WEATHER, $"StartCricketsAudio error: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Stops playback but keeps the source and clip, so a later StartCricketsAudio can reuse
        /// them without reloading.
        /// </summary>
        [HideFromIl2Cpp]
        private void StopCricketsAudio()
        {
            if (_cricketsAudioSource != null && _cricketsAudioSource.isPlaying)
            {
                _cricketsAudioSource.Stop();
            }
            _cricketsPlaying = false;
        }

        [HideFromIl2Cpp]
        private void UpdateTemperature()
        {
            // An active event supplies the target temperature. Otherwise it returns to 72.
            if (_currentWeatherEvent != null)
            {
                _targetTemperature = _currentWeatherEvent.Temperature;
            }
            else
            {
                _targetTemperature = 72f;
            }
            // Eases slowly, about a tenth of the remaining gap per second. From 60 toward 72,
            // roughly 1.2 degrees are gained in the first second.
            _currentTemperature = Mathf.Lerp(_currentTemperature, _targetTemperature, Time.deltaTime * 0.1f);
        }

        [HideFromIl2Cpp]
        private void UpdateWeatherHistory()
        {
            // No history is recorded while weather is disabled, though the 60-second clock keeps
            // its last value.
            if (!_weatherEnabled) return;
            
            float currentTime = Time.time;
            
            // Adds one snapshot per 60 seconds of Time.time. Duration is fixed at 60 to match that
            // spacing rather than measured.
            if (currentTime - _lastHistoryEntryTime > 60f)
            {
                _lastHistoryEntryTime = currentTime;
                
                var entry = new WeatherHistoryEntry
                {
                    Type = _currentWeatherType,
                    Timestamp = currentTime,
                    Temperature = _currentTemperature,
                    Duration = 60f
                };
                
                _weatherHistory.Add(entry);
                
                // Keeps the newest 100 entries by dropping the oldest from the front, which is
                // about 100 minutes of samples.
                while (_weatherHistory.Count > 100)
                {
                    _weatherHistory.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// Scans the forecast for an event starting within 60 units of game time that differs from
        /// the last alerted type. Only the first such event is considered: the loop breaks after it
        /// even when its type raises no alert, such as Rain. Snow alerts only above intensity 0.7.
        /// </summary>
        [HideFromIl2Cpp]
        private void CheckWeatherAlerts()
        {
            if (!_weatherAlertsEnabled || !_weatherEnabled) return;
            
            try
            {
                float gameTime = GetGameTimeFloat();
                float currentTime = Time.time;
                
                foreach (var evt in _weatherForecast)
                {
                    // A value of zero or below means the event has already started, so it is
                    // skipped.
                    float timeUntilEvent = evt.StartTime - gameTime;
                    
                    if (timeUntilEvent > 0 && timeUntilEvent < 60f && evt.Type != _lastAlertedWeather)
                    {
                        if (evt.Type == WeatherType.Storm)
                        {
                            SendWeatherAlert("⚡ STORM WARNING", "Thunderstorm approaching in 1 minute! Seek shelter.");
                            _lastAlertedWeather = evt.Type;
                            _lastAlertTime = currentTime;
                        }
                        else if (evt.Type == WeatherType.HeatWave)
                        {
                            SendWeatherAlert("☀ HEAT ADVISORY", "Extreme heat approaching. Stay hydrated!");
                            _lastAlertedWeather = evt.Type;
                            _lastAlertTime = currentTime;
                        }
                        else if (evt.Type == WeatherType.Snow && evt.Intensity > 0.7f)
                        {
                            SendWeatherAlert("❄ WINTER STORM", "Heavy snow approaching. Travel may be hazardous.");
                            _lastAlertedWeather = evt.Type;
                            _lastAlertTime = currentTime;
                        }
                        else if (evt.Type == WeatherType.Sleet)
                        {
                            SendWeatherAlert("❄ FREEZING RAIN", "Sleet/freezing rain expected. Roads may be icy.");
                            _lastAlertedWeather = evt.Type;
                            _lastAlertTime = currentTime;
                        }
                        break;
                    }
                }
                
                // After 120 seconds of clear weather since the last alert, the remembered type
                // resets to Clear, allowing the same type to alert again.
                if (_currentWeatherType == WeatherType.Clear && currentTime - _lastAlertTime > 120f)
                {
                    _lastAlertedWeather = WeatherType.Clear;
                }
            }
            catch { }
        }

        /// <summary>
        /// Logs the alert, makes sure the alert canvas exists, fills its title and message, tints
        /// the background red, and shows it for 5 seconds. Each UI element is null-checked
        /// separately, so a partly built canvas still receives whatever text it can show.
        /// </summary>
        [HideFromIl2Cpp]
        private void SendWeatherAlert(string title, string message)
        {
            try
            {
                DabLogger.Info(DabLogger.LogModule.WEATHER, $"WEATHER ALERT: {title} - {message}");
                CreateWeatherAlertCanvas();
                if (_weatherAlertTitle != null) _weatherAlertTitle.text = title;
                if (_weatherAlertMessage != null) _weatherAlertMessage.text = message;
                if (_weatherAlertBg != null) _weatherAlertBg.color = new Color(0.8f, 0.2f, 0.2f, 0.9f);
                _weatherAlertTimer = 5f;
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.WEATHER, $"SendWeatherAlert error: {ex.Message}");
            }
        }
    }
}

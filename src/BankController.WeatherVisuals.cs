/*
 * Drives the weather visuals and sounds of BankController: UpdateAutomaticWeather is the per-frame
 * entry point that keeps a time-ordered forecast of WeatherEvent entries, picks the one covering
 * the current game time, eases intensity and wind toward that event's targets, then advances snow,
 * custom rain, rainbow and wind particles. Snow and rain are pools of two-point LineRenderers
 * placed around the camera and recycled once they fall below it or drift outside the area.
 * Lightning is a full-screen overlay flash plus short-lived bolt lines, with thunder scheduled
 * after a random delay. Shared fields such as _weatherIntensity, _windStrength, _windAngle and
 * _rainCamera are written by the weather loop and read by every effect. Objects are created with
 * DontDestroyOnLoad, so they outlive scene loads until the matching Stop method destroys them.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using Il2CppInterop.Runtime.Attributes;
using Il2CppScheduleOne.DevUtilities;
namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        /// <summary>
        /// Tears down everything the custom rain uses: drop container, flash canvas, bolts and bolt
        /// container, then stops rain audio. Any exception is swallowed, so a half-finished
        /// teardown leaves no error trace; every handle is nulled right after its Destroy so a
        /// later start rebuilds from scratch.
        /// </summary>
        [HideFromIl2Cpp]
        private void StopCustomRainVisual()
        {
            try
            {
                // Cleared first so UpdateCustomRain and UpdateAutomaticWeather stop touching the
                // drops this frame, even if a later step throws.
                _customRainActive = false;
                
                // Zniszcz kontener z kroplami
                if (_rainContainer != null)
                {
                    // The drops are children of this container, so destroying it removes every
                    // drop; _rainDrops is cleared further down so no destroyed renderer stays in
                    // the list.
                    UnityEngine.Object.Destroy(_rainContainer);
                    _rainContainer = null;
                }
                
                // Zniszcz canvas błysków
                if (_lightningCanvas != null)
                {
                    UnityEngine.Object.Destroy(_lightningCanvas);
                    _lightningCanvas = null;
                    // The flash image lives under the canvas and dies with it; nulling the field
                    // keeps UpdateLightningFlash from writing to a destroyed image.
                    _lightningFlashImage = null;
                }
                
                // Usuń wszystkie błyski
                foreach (var bolt in _activeLightningBolts)
                {
                    // Bolts are children of _lightningBoltContainer too, but they are destroyed
                    // one by one here so the list can be cleared before the container goes.
                    if (bolt != null && bolt.gameObject != null)
                    {
                        UnityEngine.Object.Destroy(bolt.gameObject);
                    }
                }
                _activeLightningBolts.Clear();
                
                if (_lightningBoltContainer != null)
                {
                    UnityEngine.Object.Destroy(_lightningBoltContainer);
                    _lightningBoltContainer = null;
                }
                
                // Resets the flash state so UpdateLightningFlash does not try to finish a fade on
                // the next storm start.
                _lightningFlashing = false;
                _rainDrops.Clear();
                
                // Zatrzymaj audio deszczu
                StopRainAudio();
            }
            catch
            {
                // Ignoruj błędy
            }
        }
        /// <summary>
        /// Builds 400 snowflakes once and starts the wind audio; does nothing if snow is already
        /// running. The flakes are placed relative to the camera at creation time and are then
        /// moved and recycled by UpdateSnow every frame.
        /// </summary>
        [HideFromIl2Cpp]
        private void StartSnowVisual()
        {
            try
            {
                // Guards against a second container and a second set of flakes being created while
                // the first set is still alive.
                if (_snowActive) 
                {
                    return;
                }
                // Falls back to Camera.main when no camera is cached; without any camera the
                // flakes could not be placed, so the method logs and returns with _snowActive
                // still false.
                if (_rainCamera == null)
                {
                    _rainCamera = Camera.main;
                    if (_rainCamera == null)
                    {
                        DabLogger.Minor(DabLogger.LogModule.WEATHER, "StartSnowVisual: No camera found!");
                        return;
                    }
                }
                _snowContainer = new GameObject("DopeBankSnowContainer");
                // Kept across scene loads, so only StopSnowVisual removes it.
                UnityEngine.Object.DontDestroyOnLoad(_snowContainer);
                _snowflakes.Clear();
                
                // Użyj tego samego shadera co dla deszczu
                Shader shader = Shader.Find("Sprites/Default");
                // If the shader is missing the lines keep their default material; the flakes are
                // still built.
                Material mat = shader != null ? new Material(shader) : null;
                
                // Utwórz pozycję kamery zamrożoną na czas tworzenia śniegu
                Vector3 frozenCameraPos = _rainCamera.transform.position;
                
                // Fixed pool size: flakes are recycled by UpdateSnow rather than created and
                // destroyed, so this count is the number of flakes on screen.
                int snowflakeCount = 400;
                for (int i = 0; i < snowflakeCount; i++)
                {
                    GameObject snowflake = new GameObject($"Snowflake_{i}");
                    snowflake.transform.SetParent(_snowContainer.transform);
                    // Each flake is a two-point LineRenderer in world space; shadows are off since
                    // hundreds of tiny lines would otherwise cast and receive shadows.
                    var line = snowflake.AddComponent<LineRenderer>();
                    line.positionCount = 2;
                    line.useWorldSpace = true;
                    line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    line.receiveShadows = false;
                    
                    // Mniejsze płatki
                    float width = UnityEngine.Random.Range(0.03f, 0.08f);
                    line.startWidth = width;
                    line.endWidth = width;
                    
                    if (mat != null) 
                    { 
                        line.material = mat; 
                    }
                    
                    // Per-flake alpha between 0.5 and 0.8 on a near-white, slightly blue tint so
                    // the flakes vary in brightness.
                    float alpha = UnityEngine.Random.Range(0.5f, 0.8f);
                    Color snowColor = new Color(0.95f, 0.97f, 1f, alpha);
                    line.startColor = snowColor;
                    line.endColor = snowColor;
                    
                    // Użyj zamrożonej pozycji kamery zamiast dynamicznej
                    float offsetX = UnityEngine.Random.Range(-_rainAreaSize, _rainAreaSize);
                    float offsetZ = UnityEngine.Random.Range(-_rainAreaSize, _rainAreaSize);
                    float y = UnityEngine.Random.Range(0f, _rainHeight);
                    
                    Vector3 start = frozenCameraPos + new Vector3(offsetX, y, offsetZ);
                    Vector3 end = start + new Vector3(0f, -width * 0.5f, 0f);
                    
                    line.SetPosition(0, start);
                    line.SetPosition(1, end);
                    _snowflakes.Add(line);
                }
                
                // Set only after every flake exists, so UpdateSnow never runs on a partly built
                // pool.
                _snowActive = true;
                StartSnowAudio();
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.WEATHER, "StartSnowVisual error: " + ex.Message);
            }
        }

        /// <summary>
        /// Destroys the snow container with all its flakes, clears the list and stops the wind
        /// sound; exceptions are swallowed.
        /// </summary>
        [HideFromIl2Cpp]
        private void StopSnowVisual()
        {
            try
            {
                _snowActive = false;
                if (_snowContainer != null)
                {
                    UnityEngine.Object.Destroy(_snowContainer);
                    _snowContainer = null;
                }
                // The renderers in the list were children of the destroyed container, so the list
                // must be emptied or UpdateSnow would read destroyed objects after a restart.
                _snowflakes.Clear();
                
                // Zatrzymaj audio śniegu
                StopSnowAudio();
            }
            catch
            {
                // Ignoruj błędy
            }
        }

        /// <summary>
        /// Moves every flake down, sideways with the wind and with a sine sway, and respawns it
        /// above the camera when it leaves the area. Called each frame from UpdateAutomaticWeather
        /// while _snowActive is true.
        /// </summary>
        [HideFromIl2Cpp]
        private void UpdateSnow()
        {
            // Returns early unless snow was started and the camera is still known; StopSnowVisual
            // clears _snowActive first so this stops at once.
            if (!_snowActive || _snowContainer == null || _rainCamera == null) return;
            
            try
            {
                // Ensure snow container is active
                if (!_snowContainer.activeSelf)
                {
                    // Reactivates the container if something disabled it, since inactive children
                    // would not render.
                    _snowContainer.SetActive(true);
                }
                
                // Użyj aktualnej pozycji kamery dla resetowania wyrenderowania
                Vector3 camPos = _rainCamera.transform.position;
                float dt = Time.deltaTime;
                
                // Śnieg spada znacznie wolniej niż deszcz
                float fallSpeed = 3f * _weatherIntensity + 1.0f;
                
                // Wiatr dla śniegu
                float windRadians = _windAngle * Mathf.Deg2Rad;
                // Wind angle is in degrees measured so that 0 pushes along +Z and 90 along +X;
                // strength is scaled by 5 for snow, more than the 3 used for rain, so light flakes
                // drift further.
                Vector3 windOffset = new Vector3(
                    Mathf.Sin(windRadians) * _windStrength * 5f,
                    0f,
                    Mathf.Cos(windRadians) * _windStrength * 5f
                );
                
                for (int i = 0; i < _snowflakes.Count; i++)
                {
                    var line = _snowflakes[i];
                    if (line == null) continue;
                    
                    Vector3 start = line.GetPosition(0);
                    Vector3 end = line.GetPosition(1);
                    
                    // Śnieg lekko faluje podczas spadania
                    float sway = Mathf.Sin(Time.time * 2f + (i * 0.1f)) * 0.5f;
                    
                    // Ruch płatka z wiatrem i falowaniem
                    start.y -= fallSpeed * dt;
                    // Wind and sway are multiplied by dt, so drift speed is independent of frame
                    // rate.
                    start.x += (sway + windOffset.x) * dt;
                    start.z += windOffset.z * dt;
                    // The end point is rebuilt 0.05 below the start each frame instead of moving
                    // it, so after the first update every flake is 0.05 long regardless of its
                    // starting width.
                    end = start + new Vector3(0f, -0.05f, 0f);
                    
                    // Sprawdź czy powinien się zresetować
                    float distance = Vector3.Distance(new Vector3(start.x, camPos.y, start.z), camPos);
                    // A flake is recycled once it is 5 units below the camera or more than 1.5
                    // times _rainAreaSize away horizontally, for example when the player walks
                    // away from the snow.
                    if (start.y < camPos.y - 5f || distance > _rainAreaSize * 1.5f)
                    {
                        // Reset an entirely new random position above camera
                        float newOffsetX = UnityEngine.Random.Range(-_rainAreaSize, _rainAreaSize);
                        float newOffsetZ = UnityEngine.Random.Range(-_rainAreaSize, _rainAreaSize);
                        // Respawn height is limited to the top 20 percent of _rainHeight so
                        // recycled flakes come in from above instead of appearing mid-air in view.
                        float newY = UnityEngine.Random.Range(_rainHeight * 0.8f, _rainHeight);
                        start = camPos + new Vector3(newOffsetX, newY, newOffsetZ);
                        end = start + new Vector3(0f, -0.05f, 0f);
                    }
                    
                    line.SetPosition(0, start);
                    line.SetPosition(1, end);
                }
            }
            catch
            {
                // Ignoruj błędy
            }
        }

        /// <summary>
        /// Adds a full-screen, nearly transparent warm tint as a heat effect; the overlay is built
        /// once and reused until StopHeatHaze destroys it.
        /// </summary>
        [HideFromIl2Cpp]
        private void StartHeatHaze()
        {
            try
            {
                // Already active means the overlay exists, so nothing is created twice.
                if (_heatHazeActive) return;
                if (_heatHazeOverlay == null)
                {
                    _heatHazeOverlay = new GameObject("DopeBankHeatHaze");
                    UnityEngine.Object.DontDestroyOnLoad(_heatHazeOverlay);
                    var canvas = _heatHazeOverlay.AddComponent<Canvas>();
                    canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                    // Negative sorting order puts the tint beneath other overlay canvases with
                    // higher order, so game UI stays on top of it.
                    canvas.sortingOrder = -99;
                    var scaler = _heatHazeOverlay.AddComponent<CanvasScaler>();
                    scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                    // Utwórz jasny obraz heat haze
                    var hazeImageObj = new GameObject("HazeImage");
                    hazeImageObj.transform.SetParent(_heatHazeOverlay.transform, false);
                    var image = hazeImageObj.AddComponent<UnityEngine.UI.Image>();
                    // Not a raycast target, so the full-screen image does not swallow clicks.
                    image.raycastTarget = false;
                    // Alpha 0.08 keeps the tint faint; the color is fixed and does not follow
                    // _weatherIntensity.
                    image.color = new Color(1.0f, 0.95f, 0.85f, 0.08f); // Bardzo subtelny ciepły efekt
                    var rect = hazeImageObj.GetComponent<RectTransform>();
                    // Anchors at 0 and 1 with zero offsets stretch the image to cover the whole
                    // canvas at any resolution.
                    rect.anchorMin = Vector2.zero;
                    rect.anchorMax = Vector2.one;
                    rect.offsetMin = Vector2.zero;
                    rect.offsetMax = Vector2.zero;
                }
                _heatHazeActive = true;
            }
            catch
            {
                // Ignoruj błędy
            }
        }

        /// <summary>
        /// Destroys the heat overlay and clears the handle so StartHeatHaze will build a fresh one;
        /// exceptions are swallowed.
        /// </summary>
        [HideFromIl2Cpp]
        private void StopHeatHaze()
        {
            try
            {
                _heatHazeActive = false;
                if (_heatHazeOverlay != null)
                {
                    UnityEngine.Object.Destroy(_heatHazeOverlay);
                    _heatHazeOverlay = null;
                }
            }
            catch
            {
                // Ignoruj błędy
            }
        }
        /// <summary>
        /// Plays the looping wind clip quietly for snow. Loads the weather audio on demand; if the
        /// clip still is not available it returns silently. The audio holder and source are shared
        /// objects created once and reused.
        /// </summary>
        [HideFromIl2Cpp]
        private void StartSnowAudio()
        {
            try
            {
                // Sprawdź czy audio jest załadowane
                if (_windClip == null)
                {
                    // LoadWeatherAudio is expected to fill _windClip; the second check keeps a
                    // missing clip from reaching AudioSource.
                    LoadWeatherAudio();
                    if (_windClip == null)
                    {
                        return;
                    }
                }
                
                // Upewnij się, że AudioSource istnieje
                if (_weatherAudioHolder == null)
                {
                    _weatherAudioHolder = new GameObject("DopeBankWeatherAudio");
                    UnityEngine.Object.DontDestroyOnLoad(_weatherAudioHolder);
                }
                
                // Utwórz AudioSource w środku gracza (nie 3D)
                if (_windAudioSource == null)
                {
                    // Created only once per holder, so repeated snow starts reuse the same source
                    // and clip.
                    _windAudioSource = _weatherAudioHolder.AddComponent<AudioSource>();
                    _windAudioSource.clip = _windClip;
                    _windAudioSource.loop = true;
                    // spatialBlend 0 makes the sound 2D, so it plays at the same level wherever
                    // the camera is.
                    _windAudioSource.spatialBlend = 0f; // 2D - w środku gracza
                    _windAudioSource.playOnAwake = false;
                }
                
                // Ustaw głośność (dla śniegu użyj słabszej głośności wiatru)
                float volumeMultiplier = _weatherVolume / 100f;
                float snowVolumeReduction = 0.3f; // Słabszy wiatr dla śniegu
                _windAudioSource.volume = snowVolumeReduction * _weatherIntensity * volumeMultiplier;
                
                // Only starts playback when not already playing, so calling this again just
                // updates the volume without restarting the loop.
                if (!_windAudioSource.isPlaying)
                {
                    _windAudioSource.Play();
                }
            }
            catch
            {
                // Ignoruj błędy
            }
        }
        /// <summary>
        /// Stops the shared wind source if it is playing; the source and holder are kept for reuse.
        /// </summary>
        [HideFromIl2Cpp]
        private void StopSnowAudio()
        {
            if (_windAudioSource != null && _windAudioSource.isPlaying)
            {
                _windAudioSource.Stop();
            }
        }
        /// <summary>
        /// Advances every rain drop by fall speed and wind, recycles drops that leave the area,
        /// updates the lightning flash and schedules new strikes. Called each frame from
        /// UpdateAutomaticWeather while custom rain is active.
        /// </summary>
        [HideFromIl2Cpp]
        private void UpdateCustomRain()
        {
            // Needs the rain to be started and the container and camera to exist;
            // StopCustomRainVisual clears the flag first so this stops at once.
            if (!_customRainActive || _rainContainer == null || _rainCamera == null) return;
            try
            {
                if (!_rainContainer.activeSelf)
                {
                    _rainContainer.SetActive(true);
                }
                Vector3 cameraPos = _rainCamera.transform.position;
                float dt = Time.deltaTime;
                
                // Oblicz prędkość deszczu zależnie od typu pogody (thunder = 1.4x szybciej, drizzle/light rain = wolniej)
                float speedMultiplier;
                // Type picks a multiplier: LightRain falls at half speed, Storm at 1.4 times,
                // every other type at 1.
                switch (_currentWeatherType)
                {
                    case WeatherType.LightRain:
                        speedMultiplier = 0.5f; // Light rain spada wolniej
                        break;
                    case WeatherType.Storm:
                        speedMultiplier = 1.4f; // Thunder spada szybciej
                        break;
                    default:
                        speedMultiplier = 1.0f; // Standardowa prędkość
                        break;
                }
                
                // Intensity scales speed from 0.5 times _rainSpeed at intensity 0 to full
                // _rainSpeed at 1. Example: Storm at intensity 0.6 gives (0.5 + 0.3) × 1.4 = 1.12
                // times _rainSpeed.
                float currentPullSpeed = _rainSpeed * (0.5f + (_weatherIntensity * 0.5f)) * speedMultiplier;
                
                // Oblicz wektor wiatru w płaszczyźnie poziomej
                float windRadians = _windAngle * Mathf.Deg2Rad;
                // Same angle convention as snow (0 degrees toward +Z), scaled by 3.
                float windX = Mathf.Sin(windRadians) * _windStrength * 3f;
                float windZ = Mathf.Cos(windRadians) * _windStrength * 3f;
                
                for (int i = 0; i < _rainDrops.Count; i++)
                {
                    var line = _rainDrops[i];
                    if (line == null) continue;
                    
                    // Both points move by the same amount, so a drop keeps the length and slant it
                    // got at its last respawn.
                    Vector3 startPos = line.GetPosition(0);
                    Vector3 endPos = line.GetPosition(1);
                    
                    // Apply movement with wind
                    startPos.y -= currentPullSpeed * dt;
                    startPos.x += windX * dt;
                    startPos.z += windZ * dt;
                    endPos.y -= currentPullSpeed * dt;
                    endPos.x += windX * dt;
                    endPos.z += windZ * dt;
                    
                    // Horizontal distance only, with the camera's own height in place of the
                    // drop's y.
                    float distance = Vector3.Distance(new Vector3(startPos.x, cameraPos.y, startPos.z), cameraPos);
                    // Recycled once 5 units below the camera or more than 1.5 times _rainAreaSize
                    // away horizontally.
                    if (startPos.y < cameraPos.y - 5f || distance > _rainAreaSize * 1.5f)
                    {
                        // Respawn at top with random position above camera
                        float offsetX = UnityEngine.Random.Range(-_rainAreaSize, _rainAreaSize) - (windX * 0.3f);
                        float offsetZ = UnityEngine.Random.Range(-_rainAreaSize, _rainAreaSize) - (windZ * 0.3f);
                        float respawnY = UnityEngine.Random.Range(_rainHeight * 0.8f, _rainHeight);
                        startPos = cameraPos + new Vector3(offsetX, respawnY, offsetZ);
                        
                        // Aktualizuj długość kropli z losowym mnożnikiem
                        float randomLengthMult = UnityEngine.Random.Range(0.6f, 1.4f);
                        float currentDropLength = _dropLength * randomLengthMult;
                        
                        // Korekta końcowego punktu z wiatrem (przesunięty w kierunku wiatru)
                        float endOffsetX = windX * 0.05f; // Niewielkie przesunięcie końca w kierunku wiatru
                        float endOffsetZ = windZ * 0.05f;
                        endPos = startPos + new Vector3(endOffsetX, -currentDropLength, endOffsetZ);
                    }
                    
                    line.SetPosition(0, startPos);
                    line.SetPosition(1, endPos);
                }
                
                // Handle lightning flash during rain
                UpdateLightningFlash(dt);
                
                // Trigger random lightning if storm
                if (HasLightning() && Time.time >= _nextLightningTime)
                {
                    // The flash, bolt and thunder delay are set up in TriggerLightningFlash; the
                    // strike counter is only increased on this path.
                    TriggerLightningFlash();
                    _lightningStrikesCount++;
                    // Next strike interval: the lower bound is 15 minus 10 per unit intensity,
                    // never below 3; the upper bound is CRYPTO_REFRESH_INTERVAL minus 20 per unit
                    // intensity, never below 8. Example: intensity 0.5 gives a lower bound of 10.
                    float baseInterval = 15f;
                    float intensityFactor = _weatherIntensity * 10f;
                    float minInterval = baseInterval - intensityFactor;
                    float randomInterval = CRYPTO_REFRESH_INTERVAL - (_weatherIntensity * 20f);
                    _nextLightningTime = Time.time + UnityEngine.Random.Range(Mathf.Max(3f, minInterval), Mathf.Max(8f, randomInterval));
                }
            }
            catch
            {
                // Ignoruj błędy
            }
        }

        /// <summary>
        /// Builds the full-screen flash overlay once; later calls return early while the canvas
        /// exists. On failure the canvas field may stay set without a flash image, which
        /// UpdateLightningFlash tolerates through its null check.
        /// </summary>
        [HideFromIl2Cpp]
        private void CreateLightningCanvas()
        {
            if (_lightningCanvas != null) return;
            try
            {
                _lightningCanvas = new GameObject("DopeBankLightningCanvas");
                UnityEngine.Object.DontDestroyOnLoad(_lightningCanvas);
                
                // Canvas jako ScreenSpaceOverlay z wysokim sortingOrder
                var canvas = _lightningCanvas.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // Sorting order 9999 draws the flash above other overlay canvases with a lower
                // order, including the heat haze at -99.
                canvas.sortingOrder = 9999; // Renderuj nad wszystkim
                
                // CanvasScaler dla dostosowania do ekranu
                var scaler = _lightningCanvas.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                // Scales against a 1920 by 1080 reference matched fully on height; the image
                // stretches via anchors anyway, so this mainly keeps the canvas consistent with
                // other UI.
                scaler.referenceResolution = new Vector2(1920, 1080);
                scaler.matchWidthOrHeight = 1f;
                
                // Flash obraz (pełnoekranowy białe lub blady błysk)
                var flashObj = new GameObject("LightningFlash");
                flashObj.transform.SetParent(_lightningCanvas.transform, false);
                _lightningFlashImage = flashObj.AddComponent<Image>();
                // Starts fully transparent; the visible alpha is written by UpdateLightningFlash
                // as it fades from _lightningFlashAlpha.
                _lightningFlashImage.color = new Color(0.9f, 0.95f, 1f, 0f); // Parametr alpha = 0 na start
                _lightningFlashImage.raycastTarget = false; // Nie blokuje kliknięć
                
                // RectTransform dla pełnego ekranu
                var rectTransform = flashObj.GetComponent<RectTransform>();
                rectTransform.anchorMin = Vector2.zero;
                rectTransform.anchorMax = Vector2.one;
                rectTransform.offsetMin = Vector2.zero;
                rectTransform.offsetMax = Vector2.zero;
            }
            catch
            {
                // Ignoruj błędy
            }
        }

        /// <summary>
        /// Starts one strike: makes sure the flash canvas exists, sets the starting flash alpha,
        /// draws a bolt and schedules thunder and bolt removal. The visible work happens afterwards
        /// in UpdateLightningFlash.
        /// </summary>
        [HideFromIl2Cpp]
        private void TriggerLightningFlash()
        {
            try
            {
                CreateLightningCanvas();
                _lightningFlashing = true;
                _lightningFlashCount = 1;
                
                // Alfa bazowana na intensywności pogody - zwiększona widoczność
                float baseAlpha = Mathf.Max(0.3f, _weatherIntensity); // Min 30% intensywności
                _lightningFlashAlpha = 0.05f + (baseAlpha * 0.1f);
                
                _lightningFlashDelay = 0f;
                
                // Logged at Info on every strike.
                DabLogger.Info(DabLogger.LogModule.WEATHER, $"Lightning flash triggered with alpha: {_lightningFlashAlpha}");
                
                // Tworzenie widocznego paska błyskawicy
                CreateLightningBolt();
                
                // Generuj opóźniony grzmot (symulacja wolniejszego dźwięku)
                float thunderDelay = UnityEngine.Random.Range(0.3f, 1.5f); // 0.3-1.5s opóźnienia
                _nextThunderTime = Time.time + thunderDelay;
                // The bolt lines stay visible for 0.3 to 0.5 seconds before UpdateLightningFlash
                // destroys them.
                _lightningBoltTimer = 0.3f + UnityEngine.Random.Range(0f, 0.2f); // 0.3-0.5s bolt
            }
            catch
            {
                // Ignoruj błędy
            }
        }

        /// <summary>
        /// Draws one jagged bolt in front of the camera and, with 60 percent chance, a thinner
        /// branch from one of its middle points. Any earlier bolts are destroyed first, so at most
        /// one bolt and one branch exist at a time.
        /// </summary>
        [HideFromIl2Cpp]
        private void CreateLightningBolt()
        {
            try
            {
                // Same camera fallback as snow; without a camera no bolt is drawn but the flash
                // and thunder still happen.
                if (_rainCamera == null)
                {
                    _rainCamera = Camera.main;
                    if (_rainCamera == null)
                    {
                        return;
                    }
                }
                
                // Utwórz kontener dla pasków błyskawic jeśli nie istnieje
                if (_lightningBoltContainer == null)
                {
                    _lightningBoltContainer = new GameObject("DopeBankLightningBolts");
                    UnityEngine.Object.DontDestroyOnLoad(_lightningBoltContainer);
                }
                
                // Wyczyść poprzednie bolty
                foreach (var bolt in _activeLightningBolts)
                {
                    if (bolt != null && bolt.gameObject != null)
                    {
                        UnityEngine.Object.Destroy(bolt.gameObject);
                    }
                }
                _activeLightningBolts.Clear();
                
                // Oblicz pozycje w losowym miejscu ale widocznym sposobem
                Vector3 cameraPos = _rainCamera.transform.position;
                Vector3 forwardDir = _rainCamera.transform.forward;
                Vector3 rightDir = _rainCamera.transform.right;
                
                // Losowa odległość od kamery (15-40 jednostek)
                float randomDistance = UnityEngine.Random.Range(15f, 40f);
                float randomHorizontalOffset = UnityEngine.Random.Range(-20f, 20f);
                float randomHeight = UnityEngine.Random.Range(25f, 50f);
                
                Vector3 boltStartPoint = cameraPos + forwardDir * randomDistance + rightDir * randomHorizontalOffset + Vector3.up * randomHeight;
                // The bolt drops 80 percent of its start height with a small sideways wander, so
                // its bottom ends 5 to 10 units above camera height.
                Vector3 boltEndPoint = boltStartPoint + new Vector3(UnityEngine.Random.Range(-8f, 8f), -randomHeight * 0.8f, UnityEngine.Random.Range(-4f, 4f));
                
                DabLogger.Info(DabLogger.LogModule.WEATHER, $"Creating lightning bolt from {boltStartPoint} to {boltEndPoint}");
                
                // Utwórz główny bolt
                GameObject boltObj = new GameObject("LightningBolt");
                boltObj.transform.SetParent(_lightningBoltContainer.transform);
                
                var lineRenderer = boltObj.AddComponent<LineRenderer>();
                // Integer Range excludes the maximum, so segment count is 6 to 11; at least 6
                // keeps the division below safe and leaves room for the branch index.
                int segments = UnityEngine.Random.Range(6, 12); // Zwiększona segmentacja dla realizmu
                lineRenderer.positionCount = segments;
                
                // Oblicz pozycje segmentów z szumem dla naturalnego wyglądu
                Vector3 direction = (boltEndPoint - boltStartPoint) / (segments - 1);
                for (int i = 0; i < segments; i++)
                {
                    Vector3 point = boltStartPoint + direction * i;
                    
                    // Dodaj losowe odchylenia do środkowych punktów - silniejszy noise dla widoczności
                    if (i > 0 && i < segments - 1)
                    {
                        point += new Vector3(
                            UnityEngine.Random.Range(-4f, 4f),
                            UnityEngine.Random.Range(-2f, 2f),
                            UnityEngine.Random.Range(-4f, 4f)
                        );
                    }
                    
                    lineRenderer.SetPosition(i, point);
                }
                
                // Wygląd bolta - jasny i widoczny
                lineRenderer.useWorldSpace = true;
                lineRenderer.startWidth = 2.0f; // Znacznie grubsze dla widoczności
                lineRenderer.endWidth = 0.8f;
                
                // Spróbuj znaleźć odpowiedni shader
                Shader boltShader = Shader.Find("Unlit/Color");
                if (boltShader == null) 
                {
                    boltShader = Shader.Find("Sprites/Default");
                }
                if (boltShader == null)
                {
                    boltShader = Shader.Find("UI/Default");
                }
                
                if (boltShader != null)
                {
                    Material boltMat = new Material(boltShader);
                    boltMat.color = Color.white;
                    lineRenderer.material = boltMat;
                }
                
                // Kolory bolta - czysto białe/błękitne
                Color boltColor = new Color(1.0f, 1.0f, 1.0f, 1.0f);
                lineRenderer.startColor = boltColor;
                // Colour fades from pure white at the top to pale blue at the bottom.
                lineRenderer.endColor = new Color(0.8f, 0.9f, 1.0f, 1.0f);
                
                // Registered so UpdateLightningFlash or the next strike can destroy it.
                _activeLightningBolts.Add(lineRenderer);
                
                // Czasami dodaj boczne odgałęzienia
                if (UnityEngine.Random.value < 0.6f)
                {
                    // Branch starts at an inner point: with 6 segments the index is 2 or 3, with
                    // 11 it is 2 to 8.
                    int branchSegment = UnityEngine.Random.Range(2, segments - 2);
                    Vector3 branchStart = lineRenderer.GetPosition(branchSegment);
                    // Branch heads 10 to 20 units downward with a random sideways spread.
                    Vector3 branchEnd = branchStart + new Vector3(
                        UnityEngine.Random.Range(-15f, 15f),
                        UnityEngine.Random.Range(-20f, -10f),
                        UnityEngine.Random.Range(-10f, 10f)
                    );
                    
                    GameObject branchObj = new GameObject("LightningBranch");
                    branchObj.transform.SetParent(_lightningBoltContainer.transform);
                    
                    var branchLine = branchObj.AddComponent<LineRenderer>();
                    // Four points give two jittered inner points, using smaller noise than the
                    // main bolt.
                    int branchSegments = 4;
                    branchLine.positionCount = branchSegments;
                    
                    Vector3 branchDir = (branchEnd - branchStart) / (branchSegments - 1);
                    for (int j = 0; j < branchSegments; j++)
                    {
                        Vector3 branchPoint = branchStart + branchDir * j;
                        if (j > 0 && j < branchSegments - 1)
                        {
                            branchPoint += new Vector3(
                                UnityEngine.Random.Range(-2f, 2f),
                                UnityEngine.Random.Range(-1f, 1f),
                                UnityEngine.Random.Range(-2f, 2f)
                            );
                        }
                        branchLine.SetPosition(j, branchPoint);
                    }
                    
                    branchLine.useWorldSpace = true;
                    branchLine.startWidth = 0.4f;
                    branchLine.endWidth = 0.1f;
                    
                    // Branch material uses the same shader but keeps the material's default color;
                    // its look comes from the line colors below.
                    if (boltShader != null)
                    {
                        Material branchMat = new Material(boltShader);
                        branchLine.material = branchMat;
                    }
                    
                    branchLine.startColor = new Color(0.7f, 0.8f, 1.0f, 0.9f);
                    branchLine.endColor = new Color(0.5f, 0.6f, 1.0f, 0.4f);
                    
                    _activeLightningBolts.Add(branchLine);
                }
            }
            catch
            {
                // Ignoruj błędy
            }
        }

        /// <summary>
        /// Called with the frame's delta time from UpdateCustomRain or UpdateLightningSystem. Plays
        /// delayed thunder once, removes bolts after their timer and fades the flash overlay at 2
        /// alpha per second.
        /// </summary>
        [HideFromIl2Cpp]
        private void UpdateLightningFlash(float dt)
        {
            // Generuj grzmot po określonym czasie opóźnienia
            if (_thunderClips.Count > 0 && Time.time >= _nextThunderTime && _nextThunderTime > 0f)
            {
                PlayRandomThunder();
                _nextThunderTime = 0f; // Opóźnienie wykonane
            }
            
            // Aktualizuj timer paska błyskawicy
            if (_lightningBoltTimer > 0f)
            {
                // The timer only counts while positive, so bolts are removed exactly once, on the
                // frame it crosses zero.
                _lightningBoltTimer -= dt;
                if (_lightningBoltTimer <= 0f)
                {
                    // Usuń bolt gdy timer wygaśnie
                    foreach (var bolt in _activeLightningBolts)
                    {
                        if (bolt != null && bolt.gameObject != null)
                        {
                            UnityEngine.Object.Destroy(bolt.gameObject);
                        }
                    }
                    _activeLightningBolts.Clear();
                }
            }
            
            // Błyski wygasają - zmniejsz alfa
            if (_lightningFlashImage != null && _lightningFlashAlpha > 0.005f)
            {
                // Szybkie zanikanie
                _lightningFlashAlpha -= dt * 2f; // Zanikanie z prędkością 2x
                // Clamped to zero because the last step can overshoot below 0.
                _lightningFlashImage.color = new Color(0.95f, 0.97f, 1f, Mathf.Max(0f, _lightningFlashAlpha));
            }
            else if (_lightningFlashing)
            {
                // Koniec efektu
                _lightningFlashing = false;
                if (_lightningFlashImage != null)
                {
                    _lightningFlashImage.color = new Color(0.95f, 0.97f, 1f, 0f);
                }
            }
        }

        /// <summary>
        /// Lightning path used when custom rain is not running: keeps the flash and bolts updating
        /// and schedules strikes on its own timer. Returns at once when the current weather has no
        /// lightning.
        /// </summary>
        [HideFromIl2Cpp]
        private void UpdateLightningSystem()
        {
            if (!HasLightning()) return;
            
            float dt = Time.deltaTime;
            
            // Aktualizuj aktualny błysk
            UpdateLightningFlash(dt);
            
            // Trigger internal lightning effect if not using custom rain
            if (!_customRainActive && Time.time >= _nextLightningTime)
            {
                TriggerLightningFlash();
                
                // Losowy interwał zależny od intensywności pogody
                float baseInterval = 15f; // Bazowy interwał
                float intensityFactor = _weatherIntensity * 10f; // Intensywna = częściej
                float minInterval = baseInterval - intensityFactor;
                float randomInterval = CRYPTO_REFRESH_INTERVAL - (_weatherIntensity * 20f);
                _nextLightningTime = Time.time + UnityEngine.Random.Range(Mathf.Max(3f, minInterval), Mathf.Max(8f, randomInterval));
            }
        }
        /// <summary>
        /// Per-frame weather loop. Keeps the forecast filled, finds the event covering the current
        /// game time, sets new targets when that event changes, smooths intensity and wind toward
        /// them and then updates every active effect. Any exception is swallowed, which skips the
        /// rest of that frame's update.
        /// </summary>
        [HideFromIl2Cpp]
        private void UpdateAutomaticWeather()
        {
            try
            {
                if (!_weatherEnabled) return;

                // All event times are compared against this game time value, not against
                // Time.time.
                float currentTime = GetGameTimeFloat();
                float dt = Time.deltaTime;

                // Zero is treated as not yet set, so the first call records the start time.
                if (_gameStartTime == 0f)
                {
                    _gameStartTime = currentTime;
                }

                // Sprawdź czy trzeba wygenerować nowy forecast
                if (_weatherForecast.Count == 0 || currentTime - _lastForecastGenerationTime > _forecastHorizon * 0.8f)
                {
                    GenerateWeatherForecast();
                }

                // Znajdź bieżące zdarzenie pogodowe na podstawie czasu
                WeatherEvent newEvent = null;
                // Events are sorted by start time, and the first one whose start inclusive, end
                // exclusive interval contains the current time wins; gaps between events give
                // null, which means clear weather.
                foreach (var evt in _weatherForecast)
                {
                    if (currentTime >= evt.StartTime && currentTime < evt.StartTime + evt.Duration)
                    {
                        newEvent = evt;
                        break;
                    }
                }

                // Jeśli zmienia się zdarzenie, zaktualizuj cele
                if (newEvent != _currentWeatherEvent)
                {
                    // Jeśli kończy się deszcz, aktywuj tęczę
                    if (_currentWeatherEvent != null && IsRainyWeather(_currentWeatherEvent.Type) && _currentWeatherEvent.RainbowAfter)
                    {
                        if (newEvent == null || !IsRainyWeather(newEvent.Type))
                        {
                            TriggerRainbow();
                        }
                    }

                    _currentWeatherEvent = newEvent;

                    if (newEvent != null)
                    {
                        // The weather type switches at once while intensity and wind only move
                        // toward the targets, so effects that read the type change before
                        // intensity catches up.
                        _currentWeatherType = newEvent.Type;
                        _targetWeatherType = newEvent.Type;
                        _targetWeatherIntensity = newEvent.Intensity;
                        _targetWindStrength = newEvent.WindStrength;
                        _targetWindAngle = newEvent.WindAngle;
                    }
                    else
                    {
                        // Brak zdarzenia - czyste niebo
                        _currentWeatherType = WeatherType.Clear;
                        _targetWeatherType = WeatherType.Clear;
                        _targetWeatherIntensity = 0f;
                        // Wind angle is left at its last target here so wind direction does not
                        // swing on clear weather.
                        _targetWindStrength = 0f;
                    }

                    _weatherTransitionProgress = 0f;
                }

                // Progresywne przejście
                float transitionSpeed = 0.3f; // 0.3 = ~3-5 sekund do pełnego przejścia
                // Linear progress at 0.3 per second reaches 1 in about 3.3 seconds after each
                // event change.
                _weatherTransitionProgress = Mathf.MoveTowards(_weatherTransitionProgress, 1f, dt * transitionSpeed);

                // Interpolacja parametrów pogodowych
                _weatherIntensity = Mathf.Lerp(_weatherIntensity, _targetWeatherIntensity, dt * 2f);
                _windStrength = Mathf.Lerp(_windStrength, _targetWindStrength, dt * 1f);
                // LerpAngle takes the shorter way around, so going from 350 to 10 degrees turns 20
                // degrees instead of 340.
                _windAngle = Mathf.LerpAngle(_windAngle, _targetWindAngle, dt * 0.5f);

                // Aktualizuj statystyki pogodowe
                UpdateWeatherStatistics(dt);

                // Zastosuj efekty pogodowe
                ApplyWeatherSettings();
                if (_snowActive) UpdateSnow();
                if (_customRainActive) UpdateCustomRain();
                UpdateRainbow(dt);
                UpdateWindParticles();

                // Usuń stare zdarzenia z listy (zakończone ponad 60 sekund temu)
                _weatherForecast.RemoveAll(e => e.StartTime + e.Duration < currentTime - 60f);
            }
            catch { }
        }

        /// <summary>
        /// Tops the forecast up to _forecastHorizon ahead of the current game time, keeping events
        /// already planned. New events are chained after the latest existing end with a random 60
        /// to 360 second gap before each one.
        /// </summary>
        [HideFromIl2Cpp]
        private void GenerateWeatherForecast()
        {
            float currentTime = GetGameTimeFloat();
            _lastForecastGenerationTime = currentTime;

            // Usuń przestarzałe zdarzenia
            _weatherForecast.RemoveAll(e => e.StartTime + e.Duration < currentTime);

            // Generuj nowe zdarzenia do końca horyzontu prognozy
            float lastEventEnd = currentTime;
            
            // Znajdź koniec ostatniego zdarzenia
            foreach (var evt in _weatherForecast)
            {
                // Finds the latest end time so new events never overlap existing ones; with an
                // empty list, generation starts from now.
                float eventEnd = evt.StartTime + evt.Duration;
                if (eventEnd > lastEventEnd)
                {
                    lastEventEnd = eventEnd;
                }
            }
            
            // Zawsze generuj do pełnego horyzontu
            float horizonEnd = currentTime + _forecastHorizon;
            
            while (lastEventEnd < horizonEnd)
            {
                // Dodaj czas między zdarzeniami
                float timeBetweenEvents = UnityEngine.Random.Range(60f, 360f); // 1-6 minut
                // The gap is added before each event, so at least 60 seconds of clear weather come
                // before any newly added event.
                lastEventEnd += timeBetweenEvents;

                // An event is only added when its start is inside the horizon; its duration may
                // still run past the horizon end.
                if (lastEventEnd >= horizonEnd) break;

                // Generuj zdarzenie
                var weatherEvent = GenerateRandomWeatherEvent(lastEventEnd);
                _weatherForecast.Add(weatherEvent);

                lastEventEnd += weatherEvent.Duration;
            }

            // Sortuj zdarzenia po czasie
            _weatherForecast.Sort((a, b) => a.StartTime.CompareTo(b.StartTime));
        }
    }
}

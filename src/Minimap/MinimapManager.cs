/*
 * Keeps one minimap manager and its view alive for the whole session. Instance lazily creates a
 * scene object that survives scene loads. Initialize builds a child MinimapView and starts a
 * coroutine that waits up to 30 seconds for the local player, then passes the stored settings to
 * the view. Each Set method writes the new value into the settings object and then forwards it to
 * the view, so stored settings and the displayed map stay in step. Vehicle enter and exit calls
 * are relayed to the view, and Cleanup or OnDestroy tear the view and its canvas down.
 */
using System;
using System.Collections;
using UnityEngine;
using MelonLoader;
using Il2CppInterop.Runtime.Attributes;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Compass;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Vehicles;
using Il2CppFishNet;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.DevUtilities;
using Il2CppTMPro;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Economy;

namespace DradeNor.Minimap
{
    /// <summary>
    /// Registered with the IL2CPP runtime so Unity can attach it as a component; the IntPtr
    /// constructor below is the one Il2CppInterop uses to wrap native instances.
    /// </summary>
    [RegisterTypeInIl2Cpp]
    public class MinimapManager : MonoBehaviour
    {
        /// <summary>
        /// The one shared instance: created on first access to Instance, and cleared in OnDestroy
        /// only when it still refers to that object.
        /// </summary>
        private static MinimapManager _instance;
        private MinimapView _minimapView;
        private MinimapSettings _settings;
        /// <summary>
        /// Set only after the view's Initialize returns without throwing, so a timeout or a failed
        /// view setup leaves IsInitialized false.
        /// </summary>
        private bool _initialized = false;

        public MinimapManager(IntPtr ptr) : base(ptr) { }

        public static bool IsInitialized => _instance != null && _instance._initialized;

        public static MinimapManager Instance
        {
            get
            {
                // The first read creates the object; DontDestroyOnLoad keeps it, and the view
                // parented under it, alive across scene changes.
                if (_instance == null)
                {
                    var go = new GameObject("MinimapManager");
                    _instance = go.AddComponent<MinimapManager>();
                    UnityEngine.Object.DontDestroyOnLoad(_instance.gameObject);
                }
                return _instance;
            }
        }

        [HideFromIl2Cpp]
        public void Initialize(MinimapSettings settings)
        {
            // The guard checks the view, not _initialized, so a call made while the coroutine is
            // still waiting, or after it timed out or failed, is skipped until Cleanup clears the
            // view.
            if (_minimapView != null)
            {
                DabLogger.Info(DabLogger.LogModule.MINIMAP, "Already initialized, skipping.");
                return;
            }

            DabLogger.Info(DabLogger.LogModule.MINIMAP, "Initializing minimap...");
            // A null argument falls back to defaults, so the setters below have an object to write
            // into.
            _settings = settings ?? new MinimapSettings();

            var viewGo = new GameObject("MinimapView");
            _minimapView = viewGo.AddComponent<MinimapView>();
            // Parenting ties the view's lifetime to the manager, so destroying the manager also
            // destroys the view.
            _minimapView.transform.SetParent(transform);

            // The view exists from here on but is only configured from the coroutine; setters
            // called meanwhile update settings and reach an unconfigured view.
            MelonCoroutines.Start(InitializeWhenReady());
        }

        [HideFromIl2Cpp]
        private IEnumerator InitializeWhenReady()
        {
            const float TIMEOUT_SECONDS = 30f;
            float elapsed = 0f;
            // Polls once per frame, summing frame time; at 60 fps the loop gives up after about
            // 1800 frames.
            while (Player.Local == null && elapsed < TIMEOUT_SECONDS)
            {
                elapsed += Time.deltaTime;
                yield return null;
            }

            // Re-checked because the loop also ends on timeout, not just when the player appears.
            if (Player.Local == null)
            {
                DabLogger.Minor(DabLogger.LogModule.MINIMAP, "Player.Local not found after timeout. Minimap cannot initialize.");
                yield break;
            }

            try
            {
                // Settings are read at this point, so changes made through the setters during the
                // wait are included.
                _minimapView.Initialize(
                    Player.Local,
                    _settings.Enabled,
                    _settings.ScaleFactor,
                    _settings.SquareShape,
                    _settings.ShowGameTime,
                    1.0f,
                    1.22f,
                    13f, -4.25f,
                    _settings.TrackProperties,
                    _settings.TrackContracts,
                    _settings.TrackVehicles,
                    _settings.PositionX,
                    _settings.PositionY,
                    _settings.ShowCompass,
                    _settings.ShowGps,
                    _settings.EnableDayNightTint,
                    _settings.ShowSpeedometer,
                    _settings.TrackDealers
                );
                _initialized = true;
                DabLogger.Info(DabLogger.LogModule.MINIMAP, "Minimap initialized successfully.");
            }
            catch (Exception ex)
            {
                // Only the message is logged, and the view stays attached, so Initialize will not
                // retry until Cleanup runs.
                DabLogger.Critical(DabLogger.LogModule.MINIMAP, $"Initialization failed: {ex.Message}");
            }
        }

        public void Cleanup()
        {
            DabLogger.Info(DabLogger.LogModule.MINIMAP, "Cleaning up...");
            if (_minimapView != null)
            {
                // GameObject.Find only returns active objects, so an inactive canvas with this
                // name is left in place.
                var canvasGo = GameObject.Find("MinimapCanvas");
                if (canvasGo != null) Destroy(canvasGo);
                Destroy(_minimapView.gameObject);
                _minimapView = null;
            }
            // Settings are dropped too, so after Cleanup every setter becomes a no-op until
            // Initialize runs again.
            _initialized = false;
            _settings = null;
        }

        /// <summary>
        /// Cleanup runs first; the static reference is cleared only if it still points here, so a
        /// newer manager is not lost.
        /// </summary>
        void OnDestroy()
        {
            Cleanup();
            if (_instance == this) _instance = null;
        }

        [HideFromIl2Cpp]
        public void SetEnabled(bool enabled)
        {
            if (_settings != null) _settings.Enabled = enabled;
            if (_minimapView != null) _minimapView.ToggleMinimapVisibility(enabled);
        }

        [HideFromIl2Cpp]
        public void SetShowGameTime(bool show)
        {
            if (_settings != null) _settings.ShowGameTime = show;
            if (_minimapView != null) _minimapView.UpdateTimeDisplayVisibility(show);
        }

        [HideFromIl2Cpp]
        public void SetScaleFactor(float scale)
        {
            // Writes ScaleFactorValue because ScaleFactor on the settings is a read-only alias of
            // it.
            if (_settings != null) _settings.ScaleFactorValue = scale;
            if (_minimapView != null) _minimapView.UpdateMinimapUISize(scale);
        }

        [HideFromIl2Cpp]
        public void SetSquareShape(bool square)
        {
            if (_settings != null) _settings.SquareShape = square;
            if (_minimapView != null) _minimapView.UpdateMinimapShape(square);
        }

        [HideFromIl2Cpp]
        public void SetTrackContracts(bool track)
        {
            if (_settings != null) _settings.TrackContracts = track;
            if (_minimapView != null) _minimapView.UpdateContractTracking(track);
        }

        [HideFromIl2Cpp]
        public void SetTrackProperties(bool track)
        {
            if (_settings != null) _settings.TrackProperties = track;
            if (_minimapView != null) _minimapView.UpdatePropertyTracking(track);
        }

        [HideFromIl2Cpp]
        public void SetTrackVehicles(bool track)
        {
            if (_settings != null) _settings.TrackVehicles = track;
            if (_minimapView != null) _minimapView.UpdateVehicleTracking(track);
        }

        [HideFromIl2Cpp]
        public void SetPosition(float x, float y)
        {
            // Sets both axes at once; the single-axis setters below reuse the stored other axis.
            if (_settings != null) { _settings.PositionX = x; _settings.PositionY = y; }
            if (_minimapView != null) _minimapView.UpdateMinimapPosition(x, y);
        }

        [HideFromIl2Cpp]
        public void SetShowCompass(bool show)
        {
            if (_settings != null) _settings.ShowCompass = show;
            if (_minimapView != null) _minimapView.UpdateCompassVisibility(show);
        }

        [HideFromIl2Cpp]
        public void SetShowGps(bool show)
        {
            if (_settings != null) _settings.ShowGps = show;
            if (_minimapView != null) _minimapView.UpdateGpsVisibility(show);
        }

        [HideFromIl2Cpp]
        public void SetDayNightTint(bool enabled)
        {
            if (_settings != null) _settings.EnableDayNightTint = enabled;
            if (_minimapView != null) _minimapView.UpdateDayNightTint(enabled);
        }

        [HideFromIl2Cpp]
        public void SetShowSpeedometer(bool show)
        {
            if (_settings != null) _settings.ShowSpeedometer = show;
            if (_minimapView != null) _minimapView.UpdateSpeedometerVisibility(show);
        }

        [HideFromIl2Cpp]
        public void SetTrackDealers(bool track)
        {
            if (_settings != null) _settings.TrackDealers = track;
            if (_minimapView != null) _minimapView.UpdateDealerTracking(track);
        }

        [HideFromIl2Cpp]
        public void SetPositionX(float x)
        {
            if (_settings != null) _settings.PositionX = x;
            // Without settings the other axis falls back to -20, the same value as the
            // MinimapSettings default.
            if (_minimapView != null) _minimapView.UpdateMinimapPosition(x, _settings?.PositionY ?? -20f);
        }

        [HideFromIl2Cpp]
        public void SetPositionY(float y)
        {
            if (_settings != null) _settings.PositionY = y;
            if (_minimapView != null) _minimapView.UpdateMinimapPosition(_settings?.PositionX ?? -20f, y);
        }

        /// <summary>
        /// The entry handler runs before the state-change notice; the exit path below keeps the
        /// same order.
        /// </summary>
        [HideFromIl2Cpp]
        public void OnPlayerEnterVehicle(LandVehicle vehicle)
        {
            if (_minimapView != null)
            {
                _minimapView.HandlePlayerEnterVehicle(vehicle);
                _minimapView.HandleVehicleStateChanged(true);
            }
        }

        [HideFromIl2Cpp]
        public void OnPlayerExitVehicle(LandVehicle vehicle)
        {
            if (_minimapView != null)
            {
                _minimapView.HandlePlayerExitVehicle(vehicle);
                _minimapView.HandleVehicleStateChanged(false);
            }
        }

        /// <summary>
        /// Returns the same object the setters mutate, not a copy; null before Initialize and after
        /// Cleanup.
        /// </summary>
        [HideFromIl2Cpp]
        public MinimapSettings GetSettings() => _settings;
    }
}

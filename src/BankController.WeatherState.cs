/*
 * Holds the state of the weather system for BankController: on/off and volume, the forecast and
 * the current and target weather, save bookkeeping, statistics, temperature, alerts, and the state
 * of the sky, fog, rain, snow, lightning, audio and weight-based speed effects. It has fields
 * only. Fields marked static belong to the type, so they are shared by every BankController
 * instance and keep their values for the whole session, while the rest belong to one instance.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DradeNor
{
    public partial class BankController
    {
        // ==================== WEATHER STATE ====================
        private bool _weatherEnabled = false;
        /// <summary>
        /// The volume is kept on a 0-100 scale and starts at the middle, 50.
        /// </summary>
        private float _weatherVolume = 50f;                 // 0-100
        private List<WeatherEvent> _weatherForecast = new List<WeatherEvent>();
        private float _forecastHorizon = 1800f;             // 30 minutes
        /// <summary>
        /// This defaults to 0 until it is set.
        /// </summary>
        private float _lastForecastGenerationTime;
        private float _gameStartTime;

        /// <summary>
        /// Both the current and the target weather type start as Clear, so at the start nothing
        /// differs between them.
        /// </summary>
        private WeatherType _currentWeatherType = WeatherType.Clear;
        private WeatherType _targetWeatherType = WeatherType.Clear;
        /// <summary>
        /// Many effect values come in current and target pairs, like this one and
        /// _targetWeatherIntensity below.
        /// </summary>
        private float _weatherIntensity;
        private float _targetWeatherIntensity;
        private float _windStrength;
        private float _targetWindStrength;
        private float _windAngle;
        private float _targetWindAngle;
        private WeatherEvent _currentWeatherEvent;
        private float _weatherTransitionProgress;

        // Persistence
        private int _lastSavedGameTime;
        /// <summary>
        /// This offset and the last saved game time start at zero.
        /// </summary>
        private int _weatherGameTimeOffset;
        private float _lastWeatherAutoSaveTime;

        // Statistics, history and achievements
        private int _lightningStrikesCount;
        private int _rainbowsSeenCount;
        private float _totalRainTime;
        private float _totalSnowTime;
        /// <summary>
        /// Durations are keyed by weather type, and a type has no entry until a value is stored for
        /// it.
        /// </summary>
        private Dictionary<WeatherType, float> _weatherDurations = new Dictionary<WeatherType, float>();
        private List<WeatherHistoryEntry> _weatherHistory = new List<WeatherHistoryEntry>();
        private float _lastHistoryEntryTime;
        private List<WeatherAchievement> _weatherAchievements = new List<WeatherAchievement>();
        /// <summary>
        /// This starts false, and _weatherAchievements starts as an empty list.
        /// </summary>
        private bool _achievementsInitialized;

        // Temperature (Fahrenheit)
        private float _currentTemperature = 72f;
        /// <summary>
        /// The current and target temperatures both start at 72 °F.
        /// </summary>
        private float _targetTemperature = 72f;

        // Alerts
        private bool _weatherAlertsEnabled = true;
        /// <summary>
        /// The last alerted weather starts as Clear, the same as the initial weather.
        /// </summary>
        private WeatherType _lastAlertedWeather = WeatherType.Clear;
        private float _lastAlertTime;
        private float _weatherAlertTimer;

        // Sky and clouds
        private static bool _weatherControllersScanned;
        /// <summary>
        /// _weatherControllersScanned is static, so it is shared by all instances rather than kept
        /// per controller.
        /// </summary>
        private float _skyUpdateTimer;
        /// <summary>
        /// The sky update interval is set to 2 seconds, and _skyUpdateTimer starts at 0.
        /// </summary>
        private float _skyUpdateInterval = 2f;
        private float _targetCloudDensity;
        private float _targetCloudAlpha;
        private float _targetCloudSpeed;
        private float _currentCloudDensity;
        private float _currentCloudAlpha;
        private float _currentCloudSpeed;
        private bool _cloudShadowsEnabled = true;
        private float _cloudShadowOffset;

        // Fog
        private float _currentFogAlpha;
        /// <summary>
        /// The fog colour is a light grey-blue with alpha 0, so it starts fully transparent.
        /// </summary>
        private Color _currentFogColor = new Color(0.6f, 0.65f, 0.7f, 0f);
        private static bool _rollingFogActive;
        /// <summary>
        /// The fog layer list is static, so the objects in it are shared by every instance.
        /// </summary>
        private static List<GameObject> _fogLayers = new List<GameObject>();
        private bool _fogDebugEnabled;
        private bool _playerIsIndoors;

        // Rain
        private static bool _customRainActive;
        /// <summary>
        /// These rain drop line renderers are static and shared across instances.
        /// </summary>
        private static List<LineRenderer> _rainDrops = new List<LineRenderer>();
        private float _rainAreaSize = 20f;
        private float _rainHeight = 15f;
        private float _dropLength = 0.8f;
        private float _rainSpeed = 20f;
        private bool _puddlesEnabled = true;
        private static List<GameObject> _puddles = new List<GameObject>();
        /// <summary>
        /// This caps the number of puddles at 20.
        /// </summary>
        private int _maxPuddles = 20;
        private float _puddleSpawnTimer;

        // Snow, heat haze, wind, rainbow
        private static bool _snowActive;
        /// <summary>
        /// Snowflakes, heat haze and wind particles also use static lists or flags.
        /// </summary>
        private static List<LineRenderer> _snowflakes = new List<LineRenderer>();
        private static bool _heatHazeActive;
        private static List<LineRenderer> _windParticles = new List<LineRenderer>();
        private static bool _rainbowActive;
        private float _rainbowTimer;

        // Lightning
        private static List<LineRenderer> _activeLightningBolts = new List<LineRenderer>();
        /// <summary>
        /// The lightning flashing flag is static, but the flash alpha, flash count and timers below
        /// belong to each instance.
        /// </summary>
        private static bool _lightningFlashing;
        private float _lightningFlashAlpha;
        private int _lightningFlashCount;
        private float _lightningFlashDelay;
        private float _lightningBoltTimer;
        private float _nextLightningTime;
        private float _nextThunderTime;

        // Audio
        private static bool _weatherAudioLoaded;
        /// <summary>
        /// The thunder clips are static, so they are shared rather than loaded per instance.
        /// </summary>
        private static List<AudioClip> _thunderClips = new List<AudioClip>();
        private static bool _cricketsPlaying;
        private float _audioMuffleAmount;

        // Weight-based speed
        private float _originalMoveSpeed = -1f;
        /// <summary>
        /// The original move speed starts at -1, a value no real speed takes, and the last applied
        /// multiplier starts at 1.
        /// </summary>
        private float _lastAppliedSpeedMultiplier = 1f;
        private float _weightCheckTimer;
        private float _lastWeightPercentage;
        private bool _hasShownEncumberedAlert;
        private bool _wasEncumberedLastFrame;
        /// <summary>
        /// Weight alert timing starts from zero along with the encumbered flags.
        /// </summary>
        private float _weightAlertTimer;
    }
}

namespace DradeNor
{
    // Weather kinds, in the order the settings file stores them as numbers (CurrentWeatherType, EventType).
    public enum WeatherType
    {
        Clear,
        Mist,
        LightRain,
        Rain,
        Storm,
        Snow,
        HeatWave,
        Sleet
    }

    // One forecast entry. StartTime and Duration are in seconds of Time.time.
    public class WeatherEvent
    {
        public WeatherType Type;
        public float StartTime;
        public float Duration;
        public float Intensity;
        public bool HasLightning;
        public float WindStrength;
        public float WindAngle;
        public bool RainbowAfter;
        public float Temperature;
    }

    // One minute of recorded weather.
    public class WeatherHistoryEntry
    {
        public WeatherType Type;
        public float Timestamp;
        public float Temperature;
        public float Duration;
    }

    public class WeatherAchievement
    {
        public string Id;
        public string Name;
        public string Description;
        public int Target;
        public int Progress;
        public bool Unlocked;
    }
}

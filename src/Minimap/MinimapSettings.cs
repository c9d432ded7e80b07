/*
 * Holds the per-user minimap options and stores them as a small flat JSON object in a file whose
 * path AccountPaths builds from the username. Load returns defaults when the name is empty, the
 * file is absent or reading throws. Otherwise ParseJson pulls each key out by plain string search,
 * falling back per key to the same defaults as the field initializers. Save writes every field
 * back through ToJson, formatting numbers with the invariant culture so ReadFloat parses them the
 * same way under any locale.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Globalization;

namespace DradeNor.Minimap
{
    public class MinimapSettings
    {
        public bool Enabled = true;
        public bool ShowGameTime = true;
        public float ScaleFactorValue = 1f;
        /// <summary>
        /// Read-only alias used when configuring the view; all writes go to ScaleFactorValue.
        /// </summary>
        public float ScaleFactor => ScaleFactorValue;
        public bool SquareShape = false;
        public bool TrackContracts = true;
        public bool TrackProperties = true;
        public bool TrackVehicles = true;
        public bool ShowCompass = true;
        public bool ShowGps = true;
        public bool EnableDayNightTint = true;
        public bool ShowSpeedometer = true;
        public bool TrackDealers = true;
        /// <summary>
        /// The -20 position default is repeated in ParseJson and in MinimapManager's fallbacks, so
        /// change them together.
        /// </summary>
        public float PositionX = -20f;
        public float PositionY = -20f;

        public static MinimapSettings Load(string username)
        {
            try
            {
                // An empty or null name gives defaults without touching the disk.
                if (string.IsNullOrEmpty(username)) { return new MinimapSettings(); }
                string path = AccountPaths.MinimapSettings(AccountPaths.UserDir(username));
                if (!File.Exists(path))
                {
                    return new MinimapSettings();
                }
                string json = File.ReadAllText(path);
                return ParseJson(json);
            }
            catch (Exception ex)
            {
                DabLogger.SettingsLoadFailed("MinimapSettings", ex);
                return new MinimapSettings();
            }
        }

        public void Save(string username)
        {
            try
            {
                // With no username nothing is written and nothing is logged.
                if (string.IsNullOrEmpty(username)) { return; }
                string path = AccountPaths.MinimapSettings(AccountPaths.UserDir(username));
                string json = ToJson();
                File.WriteAllText(path, json);
            }
            catch (Exception ex)
            {
                DabLogger.SettingsSaveFailed("MinimapSettings", ex);
            }
        }

        private string ToJson()
        {
            // Keys are written with no space between the closing quote and the colon, which is the
            // exact pattern ReadBool and ReadFloat search for.
            return "{" +
                "\"Enabled\":" + (Enabled ? "true" : "false") + "," +
                "\"ShowGameTime\":" + (ShowGameTime ? "true" : "false") + "," +
                "\"ScaleFactorValue\":" + ScaleFactorValue.ToString(CultureInfo.InvariantCulture) + "," +
                "\"SquareShape\":" + (SquareShape ? "true" : "false") + "," +
                "\"TrackContracts\":" + (TrackContracts ? "true" : "false") + "," +
                "\"TrackProperties\":" + (TrackProperties ? "true" : "false") + "," +
                "\"TrackVehicles\":" + (TrackVehicles ? "true" : "false") + "," +
                "\"ShowCompass\":" + (ShowCompass ? "true" : "false") + "," +
                "\"ShowGps\":" + (ShowGps ? "true" : "false") + "," +
                "\"EnableDayNightTint\":" + (EnableDayNightTint ? "true" : "false") + "," +
                "\"ShowSpeedometer\":" + (ShowSpeedometer ? "true" : "false") + "," +
                "\"TrackDealers\":" + (TrackDealers ? "true" : "false") + "," +
                "\"PositionX\":" + PositionX.ToString(CultureInfo.InvariantCulture) + "," +
                "\"PositionY\":" + PositionY.ToString(CultureInfo.InvariantCulture) +
                "}";
        }

        private static MinimapSettings ParseJson(string json)
        {
            // If any read throws, fields assigned before it keep their parsed values and the rest
            // stay at defaults.
            var s = new MinimapSettings();
            try
            {
                s.Enabled = ReadBool(json, "Enabled", true);
                s.ShowGameTime = ReadBool(json, "ShowGameTime", true);
                s.ScaleFactorValue = ReadFloat(json, "ScaleFactorValue", 1f);
                s.SquareShape = ReadBool(json, "SquareShape", false);
                s.TrackContracts = ReadBool(json, "TrackContracts", true);
                s.TrackProperties = ReadBool(json, "TrackProperties", true);
                s.TrackVehicles = ReadBool(json, "TrackVehicles", true);
                s.ShowCompass = ReadBool(json, "ShowCompass", true);
                s.ShowGps = ReadBool(json, "ShowGps", true);
                s.EnableDayNightTint = ReadBool(json, "EnableDayNightTint", true);
                s.ShowSpeedometer = ReadBool(json, "ShowSpeedometer", true);
                s.TrackDealers = ReadBool(json, "TrackDealers", true);
                s.PositionX = ReadFloat(json, "PositionX", -20f);
                s.PositionY = ReadFloat(json, "PositionY", -20f);
            }
            catch { }
            return s;
        }

        private static bool ReadBool(string json, string key, bool defaultVal)
        {
            // Finds the first occurrence of the quoted key directly followed by a colon, matched
            // case-sensitively; a space before the colon means the key is not found. The value
            // test ignores case, so "Enabled": False reads as false, and anything else returns the
            // default.
            string search = "\"" + key + "\":";
            int idx = json.IndexOf(search, StringComparison.Ordinal);
            if (idx < 0) return defaultVal;
            int start = idx + search.Length;
            string rest = json.Substring(start).TrimStart();
            if (rest.StartsWith("true", StringComparison.OrdinalIgnoreCase)) return true;
            if (rest.StartsWith("false", StringComparison.OrdinalIgnoreCase)) return false;
            return defaultVal;
        }

        private static float ReadFloat(string json, string key, float defaultVal)
        {
            string search = "\"" + key + "\":";
            int idx = json.IndexOf(search, StringComparison.Ordinal);
            if (idx < 0) return defaultVal;
            int start = idx + search.Length;
            string rest = json.Substring(start).TrimStart();
            // The number ends at the first comma, closing brace or space; for
            // -20.5,"PositionY":... end is 5 and -20.5 is parsed, while a quoted or malformed
            // value fails TryParse and gives the default.
            int end = rest.IndexOfAny(new[] { ',', '}', ' ' });
            if (end < 0) end = rest.Length;
            float val;
            if (float.TryParse(rest.Substring(0, end).Trim(), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out val))
                return val;
            return defaultVal;
        }
    }
}

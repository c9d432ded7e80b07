using System.IO;
using System.Linq;
using Il2CppFunly.SkyStudio;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DradeNor.Tests
{
    [Collection("game")]
    public class WeatherTests
    {
        readonly Game _game;
        public WeatherTests(Game game) { _game = game; }

        // The weather page's CURRENT WEATHER line, read after reopening the page (it is drawn on open).
        string Current()
        {
            _game.Do("click ✕", "click Weather");
            var lines = _game.Screen().Split('\n').Select(l => l.Trim()).ToList();
            return lines[lines.IndexOf("CURRENT WEATHER") + 1];
        }

        static (float, float) Sky()
        {
            var sky = TimeOfDayController.instance.m_SkyMaterialController;
            return (sky.CloudDensity, sky.CloudSpeed);
        }

        [Fact]
        public void EnabledWeatherHasAForecastChangesOverTimeDrivesTheSkyAndIsSaved()
        {
            _game.Register("wx_sky");
            _game.Login("wx_sky");
            _game.Do("click SETTINGS", "click GENERAL", "click Weather", "click WeatherEnabledToggle", "wait 1");
            Assert.Contains("ENABLED", _game.Screen());
            _game.Do("click VIEW WEATHER FORECAST");
            string forecast = _game.Screen();
            Assert.Contains("NOW", forecast);
            Assert.Contains("Lasts ", forecast);
            _game.Do("click ✕");
            Assert.Equal("☀ Clear Skies", Current());
            var clearSky = Sky();

            // An event starts within six minutes of the last one and lasts at least one; one in
            // twelve is Clear again, so this waits through several.
            for (int i = 0; i < 150 && Current() == "☀ Clear Skies"; i++) _game.Do("wait 10");
            _game.Do("wait 10");
            string weather = Current();
            Assert.NotEqual("☀ Clear Skies", weather);
            Assert.NotEqual(clearSky, Sky());

            _game.Do("click SAVE");
            string file = File.ReadAllText(AccountPaths.WeatherSettings(_game.UserDir("wx_sky")));
            Assert.Contains("Enabled=True", file);
            Assert.Contains("EventType=", file);

            _game.Login("wx_sky");
            _game.Do("click SETTINGS", "click GENERAL", "click Weather");
            Assert.Contains("ENABLED", _game.Screen());
            Assert.Equal(weather, Current());

            _game.Do("click WeatherEnabledToggle", "click SAVE");
            Assert.Contains("Enabled=False", File.ReadAllText(AccountPaths.WeatherSettings(_game.UserDir("wx_sky"))));
            _game.LogOut();
        }

        [Fact]
        public void AHeavyVaultSlowsThePlayerOnlyWhileWeightAffectsSpeed()
        {
            // 40 of the basic vault's 50 lbs: 80% full. The vault is read when the user first logs in.
            string vault = AccountPaths.StorageVault(_game.UserDir("wx_weight"));
            Directory.CreateDirectory(Path.GetDirectoryName(vault));
            File.WriteAllText(vault, "{\"Items\":[{\"StackId\":\"s1\",\"ItemID\":\"ogkush\",\"Quantity\":80,\"Weight\":40}]}");
            _game.Register("wx_weight");
            _game.Login("wx_weight");
            // A second of W walks the player 5 m at full speed; loaded, at the vault's 0.42 of it.
            var player = Player.Local.transform;
            var start = player.position;
            _game.Do("key F9", "wait 1", "hold W 1");
            Assert.Equal(5f * 0.42f, Vector3.Distance(start, player.position), 0.05f);

            _game.Do("hold S 1", "key F9", "wait 0.5", "click SETTINGS", "click GENERAL", "click Notifications");
            var row = Object.FindObjectsOfType<Transform>().First(t => t.name == "Weight Affects SpeedContainer");
            var toggle = row.GetComponentInChildren<Toggle>();
            toggle.isOn = false;
            _game.Do("click SAVE PREFERENCES", "wait 1", "key F9", "wait 0.5", "hold W 1");
            Assert.Equal(5f, Vector3.Distance(start, player.position), 0.05f);
            _game.Do("hold S 1", "key F9", "wait 0.5");
            _game.LogOut();
        }
    }
}

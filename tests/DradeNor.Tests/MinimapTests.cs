/*
 * Drives the running game through the shared Game fixture to check the minimap: what it shows
 * after login, how each settings toggle removes its part, how arrow-key positioning is saved or
 * cancelled, and the speedometer in a vehicle. Each test starts with LoginFresh, which tears down
 * MinimapManager's single instance so the minimap is rebuilt from the user's saved settings. Each
 * test ends with End, which logs out. Checks read the screen as text through Game.Screen and
 * Minimap, or look up live scene objects by name through Active and Flip.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DradeNor.Minimap;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DradeNor.Tests
{
    /// <summary>
    /// Tests in this xUnit collection share one Game fixture and run one at a time, which they need
    /// because they all drive the same game and the same MinimapManager.Instance.
    /// </summary>
    [Collection("game")]
    public class MinimapTests
    {
        readonly Game _game;
        public MinimapTests(Game game) { _game = game; }

        // The minimap outlives a logout; returning to the menu (Main.OnSceneWasLoaded) tears it down
        // so that the next login builds it from the user's saved settings.
        void LoginFresh(string user, bool register = true)
        {
            MinimapManager.Instance.Cleanup();
            if (register) _game.Register(user);   // a registration signs in as a login does
            else _game.Login(user);
        }

        /// <summary>
        /// True if some transform named exactly NAME is active in the hierarchy, so a missing
        /// object and a hidden one both count as absent.
        /// </summary>
        static bool Active(string name) =>
            Object.FindObjectsOfType<Transform>().Any(t => t.name == name && t.gameObject.activeInHierarchy);

        void Flip(string row)
        {
            // A settings row is found through its container, named after the row's label plus
            // Container (Show GPS gives Show GPSContainer); First throws if no such row is active.
            var container = Object.FindObjectsOfType<Transform>().First(t => t.name == row + "Container" && t.gameObject.activeInHierarchy);
            var toggle = container.GetComponentInChildren<Toggle>();
            toggle.isOn = !toggle.isOn;
            // Setting isOn fires the toggle's change listeners; two frames let the minimap apply
            // the change before the caller asserts.
            Game.Frames(2);
        }

        // Opens the app if it is closed, then logs out.
        void End()
        {
            // The [LOGOUT] text is on screen only while the app is open; otherwise F9 opens it.
            if (!_game.Screen().Contains("[LOGOUT]")) _game.Do("key F9", "wait 0.5");
            _game.LogOut();
        }

        /// <summary>
        /// The minimap's text follows the last GAME marker in the screen dump; without a marker the
        /// whole screen comes back.
        /// </summary>
        string Minimap() => _game.Screen().Split("      GAME").Last();

        const string ClockText = @"(\d+):(\d\d) ([AP])M";

        // The game time the minimap shows, in minutes after midnight.
        int Clock()
        {
            var m = Regex.Match(Minimap(), ClockText);
            Assert.True(m.Success);
            // Hours modulo 12, plus 720 for PM: 12:30 AM gives 0 + 30 = 30, 12:10 PM gives 0 + 10
            // + 720 = 730, and 1:15 PM gives 60 + 15 + 720 = 795.
            return int.Parse(m.Groups[1].Value) % 12 * 60 + int.Parse(m.Groups[2].Value) + (m.Groups[3].Value == "P" ? 720 : 0);
        }

        [Fact]
        public void AfterLoginTheMinimapShowsTimeGpsProductsAndDealers()
        {
            LoginFresh("mm_show");
            _game.Do("key F9", "wait 6");
            string screen = Minimap();
            Assert.Contains("50m NE\nDeal for Kyle Cooley", screen);
            Assert.Contains("Product Summary\nMorning: 2x OG Kush", screen);
            Assert.True(Active("DealerMarker_Benji"));

            // The game clock runs a game minute a second.
            int time = Clock();
            _game.Do("wait 60");
            // Adding 1440 keeps the difference positive when the clock passes midnight, since C#'s
            // % keeps the sign: 1439 then 59 gives (59 - 1439 + 1440) % 1440 = 60.
            Assert.InRange((Clock() - time + 1440) % 1440, 59, 61);

            // Walking 10 m north brings the deal 8 m closer; walking back, as far again.
            _game.Do("hold W 2", "wait 1");
            Assert.Contains("42m NE\nDeal for Kyle Cooley", Minimap());
            _game.Do("hold S 2", "wait 1");
            Assert.Contains("50m NE\nDeal for Kyle Cooley", Minimap());
            End();
        }

        [Fact]
        public void SettingsTogglesChangeTheMinimapAndSaveReloadsAtNextLogin()
        {
            LoginFresh("mm_toggles");
            _game.Do("click SETTINGS", "click GENERAL", "click Minimap", "wait 6");
            Flip("Show Game Time");
            Flip("Show GPS");
            Flip("Show Compass");
            Flip("Track Contracts");
            Flip("Track Properties");
            Flip("Track Vehicles");
            Flip("Track Dealers");
            // Lines are trimmed and compared whole, so a short line such as NE or V counts only
            // when it stands alone, not as part of other text.
            var lines = Minimap().Split('\n').Select(l => l.Trim()).ToList();
            foreach (var gone in new[] { "Product Summary", "NE", "!", "H", "V" })
                Assert.DoesNotContain(gone, lines);
            Assert.DoesNotContain(lines, l => Regex.IsMatch(l, ClockText));
            Assert.DoesNotContain(lines, l => l.StartsWith("50m NE"));
            Assert.False(Active("DealerMarker_Benji"));
            // Switching the whole minimap off hides its container; switching it back on before
            // saving keeps Enabled true in the file while every part stays off.
            Flip("Enable Minimap");
            Assert.False(Active("MinimapContainer"));
            Flip("Enable Minimap");

            _game.Do("click SAVE SETTINGS");
            string json = File.ReadAllText(AccountPaths.MinimapSettings(_game.UserDir("mm_toggles")));
            Assert.Contains("\"ShowGameTime\":false", json);
            Assert.Contains("\"Enabled\":true", json);

            // LoginFresh tears the minimap down, so this login rebuilds it from the saved file;
            // the missing clock shows the settings were reloaded.
            LoginFresh("mm_toggles", false);
            _game.Do("key F9", "wait 0.5");
            Assert.DoesNotMatch(ClockText, Minimap());
            Assert.True(Active("MinimapContainer"));
            // The minimap outlives the logout, so it is torn down here to keep these settings from
            // reaching the next test.
            MinimapManager.Instance.Cleanup();
            End();
        }

        [Fact]
        public void PositionMinimapMovesItWithTheArrowKeysAndEnterSaves()
        {
            LoginFresh("mm_position");
            _game.Do("click SETTINGS", "click GENERAL", "click Minimap", "click POSITION MINIMAP");
            Assert.Contains("MINIMAP POSITIONING", _game.Screen());
            _game.Do("hold LeftArrow 1", "hold DownArrow 0.5", "key Return", "wait 0.5");
            var settings = MinimapManager.Instance.GetSettings();
            // A second of LeftArrow and half a second of DownArrow move it past -100 and -60; the
            // file must hold the same X that the manager reports.
            Assert.True(settings.PositionX < -100f && settings.PositionY < -60f);
            Assert.Contains("\"PositionX\":" + settings.PositionX, File.ReadAllText(AccountPaths.MinimapSettings(_game.UserDir("mm_position"))));
            Assert.Contains("MINIMAP SETTINGS", _game.Screen());

            // Escape puts back where it was before positioning started.
            _game.Do("click POSITION MINIMAP", "hold RightArrow 0.5", "key Escape", "wait 0.5");
            // Escape restores the X that Return saved, so the half second of RightArrow is
            // discarded.
            Assert.Equal(settings.PositionX, MinimapManager.Instance.GetSettings().PositionX);
            MinimapManager.Instance.Cleanup();
            End();
        }

        [Fact]
        public void EnteringAVehicleShowsTheSpeedometer()
        {
            LoginFresh("mm_vehicle");
            _game.Do("key F9", "wait 0.5");
            Assert.False(Active("SpeedGlow"));
            // Enters the scene's first land vehicle directly instead of walking to it; First
            // throws if the scene has none.
            var vehicle = Object.FindObjectsOfType<LandVehicle>().First();
            vehicle.EnterVehicle();
            Game.Frames(5);
            Assert.True(Active("SpeedGlow"));
            vehicle.ExitVehicle();
            // Sixty frames pass after leaving the vehicle before the speedometer must be gone.
            Game.Frames(60);
            Assert.False(Active("SpeedGlow"));
            End();
        }
    }
}

/*
 * Checks the projector product: placing it once from placement mode, playing a local video file
 * with its controls and volume, and browsing a catalog from the local web service to play a
 * stream. Placement needs a floor in view, so tests look down with LookDown before clicking, and
 * End looks back up before logging out. ProjectorStore's static state tells whether a projector is
 * placed, and each test removes its projector before End. Player finds the live VideoPlayer by the
 * end of its URL, so a test can check playback directly rather than through the screen.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Video;
using Xunit;

namespace DradeNor.Tests
{
    [Collection("game")]
    public class ProjectorTests
    {
        readonly Game _game;
        public ProjectorTests(Game game) { _game = game; }

        // The projector stands on the floor: in placement mode the player looks down at the ground.
        const string LookDown = "look 0 -60";

        // Closes the app, looks up again and logs out.
        static void End(Game game)
        {
            // The app is closed first whenever its page address is on screen, so the F9 after
            // looking up starts from a closed app; look 0 60 undoes LookDown's -60.
            if (game.Screen().Contains("https://bank-service.example")) game.Do("key F9", "wait 0.5");
            game.Do("look 0 60", "key F9", "wait 0.5");
            game.LogOut();
        }

        // The web service answers in real time, while frames run faster: pump frames until TEXT shows.
        string Until(string text)
        {
            // Waits at most 10 s of real time; each pass runs 0.1 s of game time, then sleeps 20
            // ms so the service can answer. The last screen is returned even on timeout, so the
            // caller's Assert.Contains shows what was there.
            var watch = System.Diagnostics.Stopwatch.StartNew();
            string screen;
            while (!(screen = _game.Screen()).Contains(text) && watch.ElapsedMilliseconds < 10000)
            {
                _game.Do("wait 0.1");
                System.Threading.Thread.Sleep(20);
            }
            return screen;
        }

        /// <summary>
        /// Finds a live VideoPlayer whose URL ends with FILE, or null if there is none; a player
        /// without a URL is skipped.
        /// </summary>
        static VideoPlayer Player(string file) => Object.FindObjectsOfType<VideoPlayer>().FirstOrDefault(v => v.url?.EndsWith(file) == true);

        [Fact]
        public void TheProjectorIsPlacedOnceAndEscapeCancels()
        {
            _game.Register("proj_place");
            _game.Login("proj_place");
            // Looking ahead there is no floor in view, so a click places nothing; Escape cancels.
            _game.Do("click SETTINGS", "click PRODUCTS", "click Projector", "wait 0.2", "key Mouse0", "wait 0.2", "key Escape", "wait 0.2");
            Assert.False(ProjectorStore.HasProjector);

            _game.Do("key F9", "wait 0.5", "click SETTINGS", "click PRODUCTS", "click Projector", "wait 0.2", LookDown, "key Mouse0", "wait 0.2");
            Assert.True(ProjectorStore.HasProjector);
            Assert.Contains("PROJECTOR CONTROL", _game.Screen());
            // While one projector stands, the store answers a second placement with null.
            Assert.Null(ProjectorStore.PlaceProjector(Vector3.zero, Quaternion.identity));
            _game.Do("click Remove Projector", "wait 0.2");
            End(_game);
        }

        [Fact]
        public void ALocalVideoPlaysPausesStopsSeeksAndSetsTheVolume()
        {
            // The video file is written before registration, under the user's Projector/Videos
            // folder, so the list shows it by its name without extension as [clip].
            string videos = Path.Combine(_game.UserDir("proj_video"), "Projector", "Videos");
            Directory.CreateDirectory(videos);
            File.WriteAllBytes(Path.Combine(videos, "clip.mp4"), new byte[16]);
            _game.Register("proj_video");
            _game.Login("proj_video");
            _game.Do("click SETTINGS", "click PRODUCTS", "click Projector", "wait 0.2", LookDown, "key Mouse0", "wait 0.2");
            Assert.Contains("[clip]", _game.Screen());

            _game.Do("click clip", "wait 0.5");
            var player = Player("clip.mp4");
            Assert.True(player.isPlaying);
            _game.Do("click +30s", "wait 0.1");
            // +30s seeks at least 30 seconds forward from the start.
            Assert.True(player.time >= 30);
            _game.Do("click Pause", "wait 0.1");
            Assert.False(player.isPlaying);
            _game.Do("click Play", "wait 0.1");
            Assert.True(player.isPlaying);
            _game.Do("click Stop", "wait 0.1");
            Assert.False(player.isPlaying);
            // Stop both halts playback and resets the time to 0.
            Assert.Equal(0, player.time);

            // The panel's second slider, under "Volume", sets the projector's sound.
            var volume = Object.FindObjectsOfType<UnityEngine.UI.Slider>().Single(x => x.value == 1f && x.maxValue == 1f);
            volume.value = 0.3f;
            Assert.Contains(Object.FindObjectsOfType<AudioSource>(), a => Mathf.Abs(a.volume - 0.3f) < 0.001f);
            // The value reaches both a live AudioSource and the placed projector's stored Volume.
            Assert.Equal(0.3f, ProjectorStore.PlacedProjector.Volume, 0.001f);
            _game.Do("click Remove Projector", "wait 0.2");
            End(_game);
        }

        [Fact]
        public void BrowseShowsTheCatalogSearchesShowsCastAndPlaysAStream()
        {
            _game.StartWeb();
            try
            {
                _game.Register("proj_browse");
                _game.Login("proj_browse");
                _game.Do("click SETTINGS", "click PRODUCTS", "click Projector", "wait 0.2", LookDown, "key Mouse0", "wait 0.2",
                         "click Browse Movies/TV");
                string screen = Until("POPULAR MOVIES");
                Assert.Contains("POPULAR MOVIES", screen);
                Assert.Contains("[Night Drive]", screen);

                // A one-letter query is refused with a message before any search.
                _game.Do("type SearchInput N", "click Search", "wait 1");
                Assert.Contains("Enter at least 2 characters", _game.Screen());
                _game.Do("type SearchInput Night", "click Search");
                screen = Until("result(s)");
                Assert.Contains("result(s)", screen);
                Assert.Contains("[Night Drive]", screen);

                _game.Do("click Night Drive");
                Assert.Contains("Ana Ruiz", Until("Ana Ruiz"));
                // Cast and streams are each awaited, since both come from the service.
                Assert.Contains("Found 2 stream(s)", Until("Found 2 stream(s)"));

                _game.Do("click Stream_0");
                var watch = System.Diagnostics.Stopwatch.StartNew();
                VideoPlayer stream;
                // Polls up to 10 s of real time for the stream's player; stream?.url makes a
                // timeout fail at StartsWith with null rather than throw.
                while ((stream = Player("sample.mp4")) == null && watch.ElapsedMilliseconds < 10000)
                { _game.Do("wait 0.1"); System.Threading.Thread.Sleep(20); }
                // The stream must come from the local web service's port.
                Assert.StartsWith($"http://127.0.0.1:{_game.WebPort}/", stream?.url);
                Assert.True(stream.isPlaying);
                // The projector panel is reached again through Settings so the projector is
                // removed before End.
                _game.Do("key F9", "wait 0.5", "click SETTINGS", "click PRODUCTS", "click Projector", "click Remove Projector", "wait 0.2");
                End(_game);
            }
            finally { _game.StopWeb(); }
        }
    }
}

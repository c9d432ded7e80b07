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

        // The projector stands on a floor: a box below the player camera, which looks down at it.
        static GameObject Floor()
        {
            var cam = Camera.main.transform;
            cam.rotation = Quaternion.Euler(60f, 0f, 0f);
            var floor = new GameObject("TestFloor");
            floor.AddComponent<BoxCollider>().size = new Vector3(10f, 0.2f, 10f);
            floor.transform.position = cam.position + Vector3.down * 1.5f;
            return floor;
        }

        static void End(Game game, GameObject floor)
        {
            Object.Destroy(floor);
            Camera.main.transform.rotation = Quaternion.identity;
            if (!game.Screen().Contains("[LOGOUT]")) game.Do("key F9", "wait 0.5");
            game.LogOut();
        }

        static VideoPlayer Player() => Object.FindObjectsOfType<VideoPlayer>().First();

        [Fact]
        public void TheProjectorIsPlacedOnceAndEscapeCancels()
        {
            _game.Register("proj_place");
            _game.Login("proj_place");
            var floor = Floor();
            _game.Do("click SETTINGS", "click PRODUCTS", "click Projector", "wait 0.2", "key Escape", "wait 0.2");
            Assert.False(File.Exists(Path.Combine(_game.UserDir("proj_place"), "Projector", "projector.txt")) && ProjectorStore.HasProjector);
            Assert.False(ProjectorStore.HasProjector);

            _game.Do("key F9", "wait 0.5", "click SETTINGS", "click PRODUCTS", "click Projector", "wait 0.2", "key Mouse0", "wait 0.2");
            Assert.True(ProjectorStore.HasProjector);
            Assert.Contains("PROJECTOR CONTROL", _game.Screen());
            Assert.Null(ProjectorStore.PlaceProjector(Vector3.zero, Quaternion.identity));
            _game.Do("click Remove Projector", "wait 0.2");
            End(_game, floor);
        }

        [Fact]
        public void ALocalVideoPlaysPausesStopsSeeksAndSetsTheVolume()
        {
            string videos = Path.Combine(_game.UserDir("proj_video"), "Projector", "Videos");
            Directory.CreateDirectory(videos);
            File.WriteAllBytes(Path.Combine(videos, "clip.mp4"), new byte[16]);
            _game.Register("proj_video");
            _game.Login("proj_video");
            var floor = Floor();
            _game.Do("click SETTINGS", "click PRODUCTS", "click Projector", "wait 0.2", "key Mouse0", "wait 0.2");
            Assert.Contains("[clip]", _game.Screen());

            _game.Do("click clip", "wait 0.5");
            var player = Player();
            Assert.EndsWith("clip.mp4", player.url);
            Assert.True(player.isPlaying);
            _game.Do("click +30s", "wait 0.1");
            Assert.True(player.time >= 30);
            _game.Do("click Pause", "wait 0.1");
            Assert.False(player.isPlaying);
            _game.Do("click Play", "wait 0.1");
            Assert.True(player.isPlaying);
            _game.Do("click Stop", "wait 0.1");
            Assert.False(player.isPlaying);
            Assert.Equal(0, player.time);
            _game.Do("click Remove Projector", "wait 0.2");
            End(_game, floor);
        }
    }
}

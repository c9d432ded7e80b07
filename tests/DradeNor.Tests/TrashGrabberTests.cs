using System.IO;
using System.Linq;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ObjectScripts.WateringCan;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Trash;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DradeNor.Tests
{
    [Collection("game")]
    public class TrashGrabberTests
    {
        readonly Game _game;
        public TrashGrabberTests(Game game) { _game = game; }

        // A trash grabber (first hotbar slot) holding TRASH trash bags worth $3 each, and trash bags
        // lying at (1, 0, 1), the one clicked, and 0.71, 1.5 and 11.3 m from it; the player stands at the origin.
        static string Save(int trash) => @"{
  ""cash"": 100, ""timeOfDay"": 900,
  ""items"": [ { ""id"": ""trashbag"", ""name"": ""Trash Bag"", ""price"": 2 },
               { ""id"": ""grabber"", ""name"": ""Trash Grabber"", ""kind"": ""trashgrabber"", ""stackLimit"": 1 } ],
  ""hotbar"": [ { ""id"": ""grabber"", ""quantity"": 1, ""trash"": { ""trashbag"": " + trash + @" } } ],
  ""trashTypes"": [ { ""id"": ""trashbag"", ""sellValue"": 3 } ],
  ""trash"": [ { ""id"": ""trashbag"", ""position"": [1, 0, 1] }, { ""id"": ""trashbag"", ""position"": [1.5, 0, 0.5] },
               { ""id"": ""trashbag"", ""position"": [1, 0, 2.5] }, { ""id"": ""trashbag"", ""position"": [9, 0, 9] } ]
}";

        // Loads the save, registers USER, sets the pickup radius and switches on the named settings
        // rows, saves, closes the app and equips the grabber.
        void Start(string user, int trash, float radius, params string[] rows)
        {
            string path = Path.Combine(_game.Folder, "trash-save.json");
            File.WriteAllText(path, Save(trash));
            _game.Load(path);
            _game.Register(user);
            _game.Do("click BANK SETTINGS", "click MOD CONFIG", "click Trash Grabber", "wait 0.3");
            foreach (var row in rows)
            {
                var toggle = Object.FindObjectsOfType<Transform>().First(t => t.name == row + "Container" && t.gameObject.activeInHierarchy).GetComponentInChildren<Toggle>();
                toggle.isOn = !toggle.isOn;
            }
            Object.FindObjectsOfType<Slider>().First(s => s.name == "RadiusSlider").value = radius;
            _game.Do("click SAVE SETTINGS", "wait 0.3", "key Escape", "wait 0.2", "key Escape", "wait 0.2", "key Alpha1", "wait 0.2");
        }

        void End()
        {
            _game.Do("key Alpha1", "wait 0.2", "key F9", "wait 0.5");
            _game.LogOut();
            _game.Load(Path.Combine(_game.Folder, "save.json"));
        }

        static TrashGrabberInstance Grabber() => (TrashGrabberInstance)PlayerSingleton<PlayerInventory>.Instance.hotbarSlots[0].ItemInstance;
        static TrashItem[] Lying() => NetworkSingleton<TrashManager>.Instance.trashItems.ToList().Where(t => t != null).ToArray();

        // The pickup-area circle the mod clones from the trash bag's.
        static UnityEngine.Rendering.Universal.DecalProjector Projector() =>
            Resources.FindObjectsOfTypeAll<UnityEngine.Rendering.Universal.DecalProjector>().Single(p => p.name == "PickupArea(Clone)");

        // Hovers the trash bag at (1, 0, 1) and clicks.
        void ClickTrash()
        {
            var item = Lying().First(t => t.transform.position == new Vector3(1, 0, 1));
            Singleton<InteractionManager>.Instance.HoveredValidInteractableObject = item.GetComponent<InteractableObject>();
            _game.Do("wait 0.1");
            var projector = Projector();
            Assert.True(projector.gameObject.activeSelf);
            Assert.Equal(new Vector3(1, 0.1f, 1), projector.transform.position);
            _game.Do("key Mouse0", "wait 0.1");
            Singleton<InteractionManager>.Instance.HoveredValidInteractableObject = null;
        }

        [Fact]
        public void AClickPicksUpTheTrashWithinTheRadiusSetOnTheSettingsPage()
        {
            Start("trash_area", 0, 2);
            ClickTrash();
            // Radius 2 around the clicked bag: the bags 0.71 and 1.5 m away come along, the far one stays.
            Assert.Equal(3, Grabber().GetTotalSize());
            Assert.Single(Lying());
            Assert.False(Projector().gameObject.activeSelf);
            End();
        }

        [Fact]
        public void OverfillingTakesTrashPastTheGrabbersCapacity()
        {
            // Without overfilling the clicked bag fills the grabber to 20 and the area grab stops.
            Start("trash_full", 19, 2);
            ClickTrash();
            Assert.Equal(20, Grabber().GetTotalSize());
            Assert.Equal(3, Lying().Length);
            End();

            Start("trash_over", 19, 2, "Allow Overfilling");
            ClickTrash();
            // All three bags within the radius go past 20; the content mesh stays at its minimum.
            Assert.Equal(22, Grabber().GetTotalSize());
            var equipped = Object.FindObjectsOfType<Equippable_TrashGrabber>().Single();
            Assert.Equal(equipped.TrashContent_Min.localScale, equipped.TrashContent.localScale);
            Assert.Contains("110%", _game.Screen());
            End();
        }

        [Fact]
        public void AutoBagMovesTheGrabbersTrashIntoTheNearestContainerWithRoom()
        {
            Start("trash_bag", 7, 1, "Auto-Bag into Containers");
            TrashContainer Container(float x, int level)
            {
                var go = new GameObject("Bin");
                go.transform.position = new Vector3(x, 0, 0);
                go.AddComponent<BoxCollider>();
                var bin = go.AddComponent<TrashContainer>();
                for (int i = 0; i < level; i++) bin.Contents.Add("trashbag");
                return bin;
            }
            var full = Container(0.5f, 10);
            var near = Container(1.5f, 0);
            var far = Container(2.5f, 0);
            var outOfRange = Container(8f, 0);
            _game.Do("wait 1.5");
            Assert.Equal(0, Grabber().GetTotalSize());
            Assert.Equal(7, near.TrashLevel);
            Assert.Equal(10, full.TrashLevel);
            Assert.Equal(0, far.TrashLevel + outOfRange.TrashLevel);
            foreach (var bin in new[] { full, near, far, outOfRange }) Object.Destroy(bin.gameObject);
            End();
        }

        [Fact]
        public void QuickDumpEmptiesTheGrabberWhileDropIsHeld()
        {
            Start("trash_dump", 12, 1, "Quick-Dump All");
            _game.Do("hold G 0.3");
            Assert.Equal(0, Grabber().GetTotalSize());
            Assert.Equal(16, Lying().Length);
            End();
        }

        [Fact]
        public void TheValueLabelShowsWhatTheGrabbersTrashIsWorth()
        {
            // Four bags held and two picked up: $18. With overfilling the mod's own patch shows it too.
            Start("trash_value", 4, 1, "Show Trash Value");
            ClickTrash();
            Assert.Contains("$18", _game.Screen());
            End();

            Start("trash_value2", 4, 1, "Show Trash Value", "Allow Overfilling");
            ClickTrash();
            Assert.Contains("$18", _game.Screen());
            End();
        }
    }
}

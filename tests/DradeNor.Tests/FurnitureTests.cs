/*
 * Tests the furniture shop, which needs a library file in UserLibs and model files under UserData.
 * Install copies the library built in the repo's stubs folder and the example .glb models into the
 * game folder once, loads the assembly into this process, and then reloads Main from the menu so
 * the mod sets the furniture up again. DropShopPage clears the controller's cached shop page
 * through reflection, so the next open builds the page from the current state. One test hides the
 * library file to check the missing-dependency page and restores it in a finally block. The other
 * test buys a shelf, checks what it costs and the refusal when funds run short, then places the
 * shelf and stores items in it.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Storage;
using UnityEngine;
using Xunit;

namespace DradeNor.Tests
{
    [Collection("game")]
    public class FurnitureTests
    {
        readonly Game _game;
        public FurnitureTests(Game game) { _game = game; }

        // What a player installs: S1MAPI in UserLibs and the models; the mod picks them up on the next Main load.
        void Install()
        {
            string lib = Path.Combine(_game.Folder, "UserLibs", "S1MAPI_Il2Cpp.dll");
            // The copy runs only while the file is absent, so later calls skip the copy and the
            // assembly load but still reload the scene.
            if (!File.Exists(lib))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(lib));
                File.Copy(Path.Combine(Game.Repo, "stubs", "S1MAPI", "bin", "Debug", "net10.0", "S1MAPI.dll"), lib);
                // LoadFrom makes the library's types available in this process without restarting
                // the game.
                Assembly.LoadFrom(lib);
                string models = Path.Combine(Game.Repo, "example", "Furniture");
                foreach (var file in Directory.GetFiles(models, "*.glb", SearchOption.AllDirectories))
                {
                    // Keeping each model's path relative to the example folder keeps its
                    // subfolders under UserData.
                    string target = Path.Combine(_game.Folder, "UserData", "DradeNor", "Furniture", Path.GetRelativePath(models, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target, true);
                }
            }
            // The mod sets furniture up when scene Main follows the menu.
            _game.Do("scene Menu", "wait 0.1", "scene Main");
            LoadManager.LoadSave(Path.Combine(_game.Folder, "save.json"));
            Game.Frames(60);
        }

        // The shop page is built once, on first open, and keeps what it decided then; drop it the way
        // RebuildUI does, so the next open builds it again.
        void DropShopPage()
        {
            var bank = GameObject.Find("DradeNorLogic").GetComponent<BankController>();
            var page = (GameObject)typeof(BankController).GetField("_furnitureShopPage", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(bank);
            if (page != null) Object.Destroy(page);
            // All four cached fields are cleared together; Unity destroys objects at the end of
            // the frame, and clearing the fields means the next open does not reuse the old page.
            foreach (var f in new[] { "_furnitureShopPage", "_furnitureAccountLabel", "_furnitureStatusText", "_furnitureContentRT" })
                typeof(BankController).GetField(f, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(bank, null);
        }

        [Fact]
        public void WithoutTheUserLibsFileTheShopSaysTheDependencyIsMissing()
        {
            string lib = Path.Combine(_game.Folder, "UserLibs", "S1MAPI_Il2Cpp.dll");
            bool had = File.Exists(lib);
            // The file is renamed rather than deleted so it can be restored, and had records
            // whether there is anything to move back.
            if (had) File.Move(lib, lib + ".off");
            try
            {
                // The scene change resets the cached availability, so the mod looks at UserLibs again.
                _game.Do("scene Menu", "wait 0.1", "scene Main");
                LoadManager.LoadSave(Path.Combine(_game.Folder, "save.json"));
                Game.Frames(60);
                DropShopPage();
                _game.Register("fu_missing");
                _game.Do("click BANK SETTINGS", "click PRODUCTS", "click Furniture Shop", "wait 0.5");
                string screen = _game.Screen();
                Assert.Contains("MISSING DEPENDENCY", screen);
                Assert.Contains("The S1MAPI library is required", screen);
                Assert.DoesNotContain("Simple Bookshelf", screen);
                _game.Do("click < Back", "click ✕");
                _game.LogOut();
            }
            finally
            {
                // Restoring the file, reloading and dropping the page again lets later tests find
                // the shop with its library.
                if (had) File.Move(lib + ".off", lib);
                _game.Do("scene Menu", "wait 0.1", "scene Main");
                LoadManager.LoadSave(Path.Combine(_game.Folder, "save.json"));
                Game.Frames(60);
                DropShopPage();
            }
        }

        [Fact]
        public void TheShopSellsBothShelvesFromAnAccountAndAPlacedShelfStoresItems()
        {
            Install();
            _game.Register("fu_buy");
            _game.Do("click OPEN ACCOUNT", "type Bills Main", "type 1000 1500", "click CREATE", "wait 1",
                "click BANK SETTINGS", "click PRODUCTS", "click Furniture Shop", "wait 0.5");
            string screen = _game.Screen();
            Assert.Contains("Simple Bookshelf", screen);
            Assert.Contains("Seaford Octagonal", screen);

            _game.Do("click Simple Bookshelf > Purchase", "wait 0.5");
            Assert.Contains("Purchased Simple Bookshelf! Check your hotbar to place it.", _game.Screen());
            var main = GameObject.Find("DradeNorLogic").GetComponent<BankController>().GetAllAccounts().Single(a => a.FriendlyName == "Main");
            // Main starts with 1500 and the bookshelf costs 1000, which leaves 500.
            Assert.Equal(500f, main.Balance);
            var hotbar = PlayerSingleton<PlayerInventory>.Instance.hotbarSlots.ToList();
            // FindIndex is zero-based, so adding 1 gives the number key for that slot; with no
            // bookshelf in the hotbar it gives 0.
            int slot = hotbar.FindIndex(s => s.ItemInstance?.ID == "dab_simple_bookshelf") + 1;

            // Not enough left for the octagonal one: the shop says so and charges nothing.
            _game.Do("click Seaford Octagonal > Purchase", "wait 0.5");
            // A $5,000 price against $500 is refused, and the balance is checked to be unchanged.
            Assert.Contains("Insufficient funds. Need $5,000, have $500.", _game.Screen());
            Assert.Equal(500f, main.Balance);

            // Equipping it starts building; looking down, a click places it on the ground as a
            // five-slot storage shelf that holds items.
            _game.Do("key F9", "wait 0.5", "key Alpha" + slot, "wait 0.2");
            var build = Singleton<BuildManager>.Instance;
            Assert.True(build.currentBuildHandler.transform.GetChild(0).gameObject.activeSelf);
            // The view is turned down so the click lands on the ground, then turned back up.
            _game.Do("look 0 -60", "key Mouse0", "wait 0.2", "look 0 60");
            var storage = Object.FindObjectsOfType<StorageEntity>().Single(e => e.StorageEntityName == "Simple Bookshelf");
            Assert.Equal(5, storage.ItemSlots.Count);
            // Three units go straight into slot 0, which shows the placed shelf accepts stored
            // items.
            storage.SetStoredInstance(null, 0, Il2CppScheduleOne.Registry.GetItem("ogkush").GetDefaultInstance(3));
            Assert.Equal(3, storage.ItemSlots[0].Quantity);

            _game.Do("key F9", "wait 0.5");
            _game.LogOut();
            // Reloading the save clears the placed shelf and the bought item before later tests
            // run.
            _game.Do("scene Main");
            LoadManager.LoadSave(Path.Combine(_game.Folder, "save.json"));
            Game.Frames(60);
        }
    }
}

/*
 * Checks the mod's start in several ways. In the shared game it checks the data folders and
 * logger. In separately launched processes it checks the move of an old data folder and a setting
 * of another mod, saved through the config page and read back at the next start. It also checks
 * the main menu's replaced background, labels and disclaimer. Tests that need a fresh start call
 * Start, which runs the example program on a folder of their own and returns everything it
 * printed. The menu test returns the shared game to scene Main and its save, since it leaves the
 * collection's game in the menu.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Il2CppScheduleOne.Persistence;
using Il2CppTMPro;
using UnityEngine;
using Xunit;

namespace DradeNor.Tests
{
    [Collection("game")]
    public class StartupTests
    {
        readonly Game _game;
        public StartupTests(Game game) { _game = game; }

        [Fact]
        public void TheLoaderStartsTheModWithItsDataFoldersAndLogger()
        {
            // The new data folder name, DradeNor, under the game folder's UserData.
            string data = Path.Combine(_game.Folder, "UserData", "DradeNor");
            Assert.True(Directory.Exists(Path.Combine(data, "Accounts")));
            // The logger starts in the global Logs folder (a login later moves it to the user's).
            Assert.EndsWith("Logs", Path.GetDirectoryName(DabLogger.GetCurrentLogFile()));
            Assert.True(Directory.Exists(Path.Combine(data, "Logs")));
            // The types registered, so scene Main set the bank up.
            Assert.NotNull(GameObject.Find("DradeNorLogic").GetComponent<BankController>());
        }

        // Runs the start on a game folder of its own (and a save) with the given commands and returns what it printed.
        internal static string Start(string folder, string save = null, params string[] commands)
        {
            // The example program takes the game folder and, optionally, a save path as its
            // arguments.
            string exe = Path.Combine(Game.Repo, "example", "bin", "Debug", "net10.0", "example.dll");
            var p = Process.Start(new ProcessStartInfo("dotnet", $"\"{exe}\" \"{folder}\"" + (save != null ? $" \"{save}\"" : "")) { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false });
            // All commands are written up front. Closing stdin then ends the command stream.
            foreach (var c in commands) p.StandardInput.WriteLine(c);
            p.StandardInput.Close();
            // Output is read to the end before WaitForExit, so a full output pipe cannot stall the
            // child while this side waits for it to exit.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        [Fact]
        public void AnOldDataFolderMovesToTheNewOneOnlyWhileTheNewIsMissing()
        {
            // A folder of its own, so moving UserData here leaves the shared game's data
            // untouched.
            string folder = Path.Combine(_game.Folder, "migration");
            string old = Path.Combine(folder, "UserData", "DopeAdvancedBanking");
            Directory.CreateDirectory(Path.Combine(old, "Accounts", "old_user"));
            // A debug setting placed in the old folder. Finding it in the new folder's log below
            // shows the moved file was read.
            File.WriteAllText(Path.Combine(old, "debug_settings.txt"), "DebugEnabled=true\n");

            Start(folder);
            string data = Path.Combine(folder, "UserData", "DradeNor");
            Assert.False(Directory.Exists(old));
            Assert.True(Directory.Exists(Path.Combine(data, "Accounts", "old_user")));
            // The moved debug settings were read, so the logger wrote its session file.
            string log = File.ReadAllText(Directory.GetFiles(Path.Combine(data, "Logs")).Single());
            Assert.Contains("DabLogger initialized (global)", log);
            Assert.Contains("Main initialized", log);

            // Recreating the old folder while the new one exists must not trigger another move.
            // The start only prints a warning and leaves both folders.
            Directory.CreateDirectory(old);
            Assert.Contains("Both old (DopeAdvancedBanking) and new (DradeNor) data folders exist", Start(folder));
            Assert.True(Directory.Exists(old));
        }

        [Fact]
        public void AnotherModInModsShowsInModConfigAndAValueSavedThereIsReadBackAtTheNextStart()
        {
            string folder = Path.Combine(_game.Folder, "othermod");
            Directory.CreateDirectory(Path.Combine(folder, "Mods"));
            // The other mod's DLL is placed in Mods, so the start loads it alongside this mod.
            File.Copy(Path.Combine(Game.Repo, "tests", "OtherMod", "bin", "Debug", "net10.0", "OtherMod.dll"), Path.Combine(folder, "Mods", "OtherMod.dll"));

            string save = Path.Combine(Game.Repo, "example", "save.json");
            // Registers a user, opens the mod config page, selects the entry by its label and
            // toggles Loud Mode, then saves.
            string first = Start(folder, save, "key F9", "click CREATE NEW ACCOUNT", "type USERNAME other", "type PASSWORD secret1", "click CREATE ACCOUNT", "wait 1",
                "click BANK SETTINGS", "click MOD CONFIG", "click ff9933", "wait 0.5", "screen", "click Loud Mode > OFF", "click SAVE", "wait 0.5");
            // The first run prints False, the value before the toggle.
            Assert.Contains("Other Mod: Loud Mode = False", first);
            Assert.Contains("Selected: Other Mod | 1 setting(s)", first);
            // A second start on the same folder prints True, so the saved value was read back from
            // disk.
            Assert.Contains("Other Mod: Loud Mode = True", Start(folder, save));
        }

        [Fact]
        public void TheMainMenuGetsItsBackgroundNewLabelsAndAClickToDismissDisclaimer()
        {
            // Five seconds gives the menu time to build and the game's own disclaimer time to
            // fade.
            _game.Do("scene Menu", "wait 5");
            string screen = _game.Screen();
            // Replace folds either label into one string, so the assertion passes whichever of the
            // two the menu shows.
            Assert.Contains("[Back To Business]", screen.Replace("[Resume Hustle]", "[Back To Business]"));
            Assert.Contains("[Cash Out]", screen.Replace("[Lay Low]", "[Cash Out]"));
            Assert.DoesNotContain("[Continue]", screen);
            var background = GameObject.Find("Camera").transform.Find("DAB_CustomMainMenuWorldBackground");
            // A width of 16 tells the mod's texture apart from the game's own.
            Assert.Equal(16, background.GetComponent<MeshRenderer>().material.mainTexture.width);
            Assert.False(GameObject.Find("Scene").transform.Find("RV").gameObject.activeSelf);
            Assert.NotNull(GameObject.Find("DAB_CustomMainMenuAvatarClone"));

            // The game's disclaimer would have faded by now; the mod's waits for a click.
            var disclaimer = GameObject.Find("Disclaimer");
            Assert.True(disclaimer.activeSelf);
            Assert.StartsWith("<b>DradeNor</b>", disclaimer.GetComponentInChildren<TMP_Text>().text);
            // Mouse0 stands for the click that dismisses the mod's disclaimer.
            _game.Do("key Mouse0", "wait 0.5");
            Assert.False(disclaimer.activeSelf);

            // Returns the shared game to scene Main and its save for the tests that follow.
            _game.Do("scene Main");
            LoadManager.LoadSave(Path.Combine(_game.Folder, "save.json"));
            Game.Frames(60);
        }
    }
}

// The game as the start runs it: one game folder, the mods loaded through the MelonLoader stand-in,
// scene Menu, scene Main and a save. Every test shares it (the engine and the mods are static), so
// each test uses its own user name.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Il2CppScheduleOne.Persistence;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace DradeNor.Tests
{
    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<Game> { }

    public sealed class Game : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "dradenor-tests-" + Guid.NewGuid().ToString("N")[..8]);
        public readonly int WebPort = FreePort();
        System.Diagnostics.Process _web;

        public Game()
        {
            // The mod reads these settings once; they point at the web service replacement, which a
            // test starts with StartWeb when it needs it. Until then nothing listens there.
            string web = $"http://127.0.0.1:{WebPort}";
            Environment.SetEnvironmentVariable("DRADENOR_API_URL", web + "/api/auth");
            Environment.SetEnvironmentVariable("DRADENOR_PRICES_URL", web + "/data/pricemulti");
            Environment.SetEnvironmentVariable("DRADENOR_VIDEO_URL", web + "/video");
            Directory.CreateDirectory(Folder);
            string save = Path.Combine(Folder, "save.json");
            File.Copy(Path.Combine(Repo, "example", "save.json"), save);

            MelonHost.LoadMods(Folder, typeof(Main).Assembly.Location, typeof(EnhancedDealers.Core).Assembly.Location);
            SceneManager.LoadScene("Menu");
            Frames(30);
            SceneManager.LoadScene("Main");
            LoadManager.LoadSave(save);
            Frames(60);
        }

        // Found before the loader points the app's base directory at the game folder.
        public static readonly string Repo = FindRepo();

        static string FindRepo()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "README.md"))) dir = dir.Parent;
            return dir.FullName;
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) EngineHost.RunFrame(1f / 60f);
        }

        /// <summary>Runs commands of the start (key, click, type, wait, screen, ...) and returns what they printed.</summary>
        public string Do(params string[] commands)
        {
            var output = new StringWriter();
            var old = Console.Out;
            Console.SetOut(output);
            try { foreach (var c in commands) Program.Run(c); }
            finally { Console.SetOut(old); }
            return output.ToString();
        }

        /// <summary>Loads a save as the start does: scene Main drops the old world before the save builds the new one.</summary>
        public void Load(string path)
        {
            Do("scene Main");
            LoadManager.LoadSave(path);
            Frames(60);
        }

        /// <summary>The active UI as the start's screen command prints it.</summary>
        public string Screen() => Do("screen");

        /// <summary>Opens the bank app and registers and logs in a new local user.</summary>
        public void Register(string user, string password = "secret1")
        {
            LogOut();
            Do("click CREATE NEW ACCOUNT", "type USERNAME " + user, "type PASSWORD " + password, "type NICK " + user, "click CREATE ACCOUNT", "wait 1");
        }

        /// <summary>Logs out whoever is logged in and leaves the app open on its login page.</summary>
        public void LogOut()
        {
            if (Screen().Contains("[LOGOUT]")) Do("click LOGOUT", "wait 0.5");
            // Escape closes the open pages, then the app; F9 opens it again on the login page.
            for (int i = 0; i < 4 && Screen().Contains("https://bank-service.example"); i++) Do("key Escape", "wait 0.2");
            Do("key F9", "wait 0.5");
        }

        /// <summary>Logs a registered user in from the login page.</summary>
        public void Login(string user, string password = "secret1")
        {
            LogOut();
            Do("type USERNAME " + user, "type PASSWORD " + password, "click LoginSubmitBtn", "wait 1");
        }

        public string UserDir(string user) => Path.Combine(Folder, "UserData", "DradeNor", "Accounts", user);

        public void StartWeb()
        {
            if (_web != null) return;
            string dll = Path.Combine(Repo, "stubs", "WebService", "bin", "Debug", "net10.0", "WebService.dll");
            _web = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("dotnet", $"\"{dll}\" --port {WebPort} --data \"{Path.Combine(Folder, "web.json")}\"") { UseShellExecute = false, RedirectStandardOutput = true });
            for (int i = 0; i < 100; i++)
            {
                try { using var c = new TcpClient("127.0.0.1", WebPort); return; }
                catch (SocketException) { System.Threading.Thread.Sleep(100); }
            }
            throw new Exception("the web service did not start");
        }

        public void StopWeb()
        {
            if (_web == null) return;
            _web.Kill(true);
            _web.WaitForExit();
            _web = null;
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            StopWeb();
            MelonHost.Quit();
        }
    }
}

// Stand-in for MelonLoader's loading of mods (not a MelonLoader API): loads mod assemblies, finds
// [assembly: MelonInfo], applies the mod's Harmony patches and wires its hooks to the engine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MelonLoader
{
    public static class MelonHost
    {
        static bool hooked;

        /// <summary>Points the MelonLoader folders at gameFolder and loads each mod assembly.</summary>
        public static List<MelonBase> LoadMods(string gameFolder, params string[] dllPaths)
        {
            gameFolder = Path.GetFullPath(gameFolder);
            MelonEnvironment.GameRootDirectory = gameFolder;
            EngineHost.GameFolder = gameFolder;
            Directory.SetCurrentDirectory(gameFolder);
            foreach (var dir in new[] { MelonEnvironment.UserDataDirectory, MelonEnvironment.ModsDirectory, MelonEnvironment.UserLibsDirectory })
                Directory.CreateDirectory(dir);
            // As in the game, the app's base directory is the game folder, and UserLibs load before the mods.
            AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", gameFolder + Path.DirectorySeparatorChar);
            foreach (var lib in Directory.GetFiles(MelonEnvironment.UserLibsDirectory, "*.dll")) Assembly.LoadFrom(lib);
            HookEngine();

            var loaded = new List<MelonBase>();
            foreach (var path in dllPaths)
            {
                try
                {
                    var melon = Load(Assembly.LoadFrom(Path.GetFullPath(path)));
                    if (melon != null) loaded.Add(melon);
                }
                catch (Exception e) { MelonLogger.Error($"Failed to load {path}: {e}"); }
            }
            // Each mod's OnLateInitializeMelon runs right after the listed assemblies have loaded,
            // whereas MelonLoader holds it back until the game itself has started up.
            foreach (var melon in loaded) Call(melon, m => m.OnLateInitializeMelon());
            return loaded;
        }

        static MelonBase Load(Assembly assembly)
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            if (info == null) { MelonLogger.Error($"{assembly.GetName().Name} has no [assembly: MelonInfo]; not loaded."); return null; }

            foreach (var type in assembly.GetTypes().Where(t => t.IsDefined(typeof(RegisterTypeInIl2Cpp), false)))
                ClassInjector.RegisterTypeInIl2Cpp(type);

            var melon = (MelonBase)Activator.CreateInstance(info.SystemType);
            melon.Info = info;
            melon.HarmonyInstance = new HarmonyLib.Harmony(assembly.FullName);
            MelonLogger.Msg($"Loading {info.Name} v{info.Version} by {info.Author}");
            // Like MelonLoader's HarmonyX, PatchAll takes only the classes that carry Harmony attributes.
            foreach (var type in AccessTools.GetTypesFromAssembly(assembly).Where(t => HarmonyMethodExtensions.GetFromType(t).Count > 0))
            {
                try { melon.HarmonyInstance.CreateClassProcessor(type).Patch(); }
                catch (Exception e) { MelonLogger.Error($"[{info.Name}] Harmony patch {type.FullName} failed: {e.InnerException?.Message ?? e.Message}"); }
            }
            MelonBase.registered.Add(melon);
            Call(melon, m => m.OnInitializeMelon());
            return melon;
        }

        static void HookEngine()
        {
            if (hooked) return;
            hooked = true;
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) => AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == new AssemblyName(e.Name).Name);
            SceneManager.sceneLoaded += (scene, mode) =>
            {
                foreach (var mod in MelonBase.registered.OfType<MelonMod>().ToArray()) Call(mod, m => m.OnSceneWasLoaded(scene.buildIndex, scene.name));
                // OnSceneWasInitialized runs in the same sceneLoaded callback as OnSceneWasLoaded,
                // before Unity calls Start on the scene's objects, whereas MelonLoader calls it
                // only once those objects have started.
                foreach (var mod in MelonBase.registered.OfType<MelonMod>().ToArray()) Call(mod, m => m.OnSceneWasInitialized(scene.buildIndex, scene.name));
            };
            SceneManager.sceneUnloaded += scene =>
            {
                foreach (var mod in MelonBase.registered.OfType<MelonMod>().ToArray()) Call(mod, m => m.OnSceneWasUnloaded(scene.buildIndex, scene.name));
            };
            EngineHost.Updating += () => { foreach (var melon in MelonBase.registered.ToArray()) Call(melon, m => m.OnUpdate()); };
            EngineHost.GuiDrawing += () =>
            {
                foreach (var melon in MelonBase.registered.ToArray()) Call(melon, m => m.OnGUI());
                MelonEvents.OnGUI.Invoke();
            };
        }

        /// <summary>Calls OnApplicationQuit on every loaded mod.</summary>
        public static void Quit()
        {
            foreach (var melon in MelonBase.registered.ToArray()) Call(melon, m => m.OnApplicationQuit());
        }

        static void Call<T>(T melon, Action<T> hook) where T : MelonBase
        {
            try { hook(melon); }
            catch (Exception e) { MelonLogger.Error($"[{melon.Info?.Name}] {e}"); }
        }
    }
}

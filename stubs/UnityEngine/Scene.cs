// Stand-in for UnityEngine.SceneManagement: scene names, sceneLoaded, and destroying the old scene's objects;
// and RuntimeInitializeOnLoadMethod, whose methods run once before the first scene loads.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace UnityEngine
{
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() { }
        /// <summary>
        /// The load type is ignored, so methods marked AfterSceneLoad also run before the first
        /// scene, from LoadScene.
        /// </summary>
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { }

        static bool ran;
        // The static methods marked with this attribute in the loaded assemblies that use the engine.
        internal static void RunOnce()
        {
            if (ran) return;
            ran = true;
            string engine = typeof(GameObject).Assembly.GetName().Name;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetReferencedAssemblies().Any(r => r.Name == engine)))
                foreach (var type in asm.GetTypes())
                    foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false)) method.Invoke(null, null);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        readonly string sceneName;
        internal Scene(string name) { sceneName = name; }
        public string name => sceneName ?? "";
        public string path => "Assets/Scenes/" + name + ".unity";
        public int buildIndex => Array.IndexOf(SceneManager.knownScenes, name);
        public bool IsValid() => sceneName != null;
        public GameObject[] GetRootGameObjects() { var n = name; return EngineHost.RootObjects().Where(g => g.scene.name == n).ToArray(); }
        public static bool operator ==(Scene a, Scene b) => a.sceneName == b.sceneName;
        public static bool operator !=(Scene a, Scene b) => a.sceneName != b.sceneName;
        public bool Equals(Scene o) => sceneName == o.sceneName;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => name.GetHashCode();
    }

    public static class SceneManager
    {
        internal static readonly string[] knownScenes = { "Menu", "Main", "Tutorial" };
        internal static string activeSceneName = "";
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => new Scene(activeSceneName);

        public static void LoadScene(int sceneBuildIndex) => LoadScene(knownScenes[sceneBuildIndex]);
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        /// <summary>
        /// Everything happens inside this call, while Unity's LoadScene completes on the next
        /// frame.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            RuntimeInitializeOnLoadMethodAttribute.RunOnce();
            var old = GetActiveScene();
            if (mode == LoadSceneMode.Single)
            {
                EngineHost.SceneLoading();
                if (old.IsValid()) sceneUnloaded?.Invoke(old);
            }
            // An additive load also becomes the active scene here; in Unity it does not.
            activeSceneName = sceneName;
            var scene = GetActiveScene();
            activeSceneChanged?.Invoke(old, scene);
            sceneLoaded?.Invoke(scene, mode);
        }
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            // The load has finished by now, so the operation comes back done; Unity spreads an
            // async load over later frames.
            LoadScene(sceneName, mode);
            return new AsyncOperation { isDone = true };
        }
    }
}

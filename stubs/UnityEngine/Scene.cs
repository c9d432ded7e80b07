// Stand-in for UnityEngine.SceneManagement: scene names, sceneLoaded, and destroying the old scene's objects.
using System;
using System.Linq;
using UnityEngine;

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
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            var old = GetActiveScene();
            if (mode == LoadSceneMode.Single)
            {
                EngineHost.SceneLoading();
                if (old.IsValid()) sceneUnloaded?.Invoke(old);
            }
            activeSceneName = sceneName;
            var scene = GetActiveScene();
            activeSceneChanged?.Invoke(old, scene);
            sceneLoaded?.Invoke(scene, mode);
        }
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            LoadScene(sceneName, mode);
            return new AsyncOperation { isDone = true };
        }
    }
}

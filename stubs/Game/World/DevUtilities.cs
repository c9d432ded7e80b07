// Stand-in for Il2CppScheduleOne.DevUtilities: the game's singletons, handing out the one live instance.
using UnityEngine;

namespace Il2CppScheduleOne.DevUtilities
{
    public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        static T instance;
        public static T Instance
        {
            get { if (instance == null) instance = Object.FindObjectOfType<T>(); return instance; }
            protected set => instance = value;
        }
        public static bool InstanceExists => Instance != null;
        protected virtual void Awake() { instance = this as T; }
        protected virtual void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }
    }

    // The network and player singletons hand out their instance the same way.
    public class NetworkSingleton<T> : Singleton<T> where T : MonoBehaviour { }

    public class PlayerSingleton<T> : Singleton<T> where T : MonoBehaviour { }
}

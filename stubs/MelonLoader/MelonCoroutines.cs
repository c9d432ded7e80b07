// Stand-in for MelonLoader's MelonCoroutines: routines run on the engine's frame loop through a
// hidden runner behaviour that survives scene loads.
using System.Collections;
using UnityEngine;

namespace MelonLoader
{
    public static class MelonCoroutines
    {
        sealed class Runner : MonoBehaviour { }
        static Runner runner;

        static Runner Get()
        {
            if (runner == null)
            {
                var go = new GameObject("MelonCoroutines") { hideFlags = HideFlags.HideAndDontSave };
                Object.DontDestroyOnLoad(go);
                runner = go.AddComponent<Runner>();
            }
            return runner;
        }

        public static object Start(IEnumerator routine) => Get().StartCoroutine(routine);

        public static void Stop(object coroutineToken)
        {
            if (coroutineToken is Coroutine c && runner != null) runner.StopCoroutine(c);
        }
    }
}

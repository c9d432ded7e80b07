// Stand-in for small UnityEngine services: Random (seedable), Resources, RenderSettings, Animator,
// LineRenderer, RectTransformUtility, Collision and the render pipeline bits the mod names.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Random
    {
        static System.Random rng = new System.Random();
        /// <summary>
        /// The generator is System.Random, so a given seed yields a different sequence in this stub
        /// than the same seed does in Unity.
        /// </summary>
        public static void InitState(int seed) => rng = new System.Random(seed);
        public static float value => (float)rng.NextDouble();
        /// <summary>
        /// NextDouble never returns 1, so this stub never returns maxInclusive, unlike Unity, where
        /// the float range includes its maximum.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)rng.NextDouble() * (maxInclusive - minInclusive);
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : rng.Next(minInclusive, maxExclusive);
        public static Vector2 insideUnitCircle { get { float a = Range(0f, Mathf.PI * 2f), r = MathF.Sqrt(value); return new Vector2(MathF.Cos(a) * r, MathF.Sin(a) * r); } }
        public static Quaternion rotation => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => EngineHost.FindObjects(typeof(T), true).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => EngineHost.FindObjects(type, true).ToArray();
        /// <summary>
        /// All three Load overloads return null in this stub, unlike Unity, which loads the asset
        /// at that path from Resources folders.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
        public static Object Load(string path) => null;
        public static Object Load(string path, Type systemTypeInstance) => null;
        // Built-in resources (fonts like "Arial.ttf") exist once per name and type.
        public static T GetBuiltinResource<T>(string path) where T : Object => (T)EngineHost.Asset(typeof(T), path);
    }


    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static Light sun { get; set; }
        public static bool fog { get; set; }
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        public Animator() { }
        public Animator(IntPtr pointer) : base(pointer) { }
        public float speed { get; set; } = 1f;
        public void SetFloat(string name, float value) => parameters[name] = value;
        public float GetFloat(string name) => parameters.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetInteger(string name, int value) => parameters[name] = value;
        /// <summary>
        /// Both Play overloads do nothing in this stub, unlike Unity, which moves the Animator to
        /// the named state.
        /// </summary>
        public void Play(string stateName) { }
        public void Play(string stateName, int layer) { }
    }


    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[2];
        public LineRenderer() { }
        public LineRenderer(IntPtr pointer) : base(pointer) { }
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
    }

    public static class RectTransformUtility
    {
        // Screen space overlay: the rect's world corners are screen pixels.
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
        /// <summary>
        /// cam is ignored in this stub and corners are always read as screen pixels, unlike Unity,
        /// which projects through the camera for canvases that are not screen space overlay.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (rect == null) return false;
            var c = new Vector3[4];
            rect.GetWorldCorners(c);
            return screenPoint.x >= c[0].x && screenPoint.x <= c[2].x && screenPoint.y >= c[0].y && screenPoint.y <= c[2].y;
        }
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam != null ? (Vector2)cam.WorldToScreenPoint(worldPoint) : (Vector2)worldPoint;
    }

    public class Collision
    {
        public Collider collider { get; set; }
        public GameObject gameObject => collider?.gameObject;
        public Transform transform => collider?.transform;
        public Rigidbody rigidbody => collider?.attachedRigidbody;
    }
}

namespace UnityEngine.Rendering
{
    public enum CullMode { Off, Front, Back }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume = 4, CustomProvided }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public static class DebugUI { }
}

namespace UnityEngine.Rendering.UI { internal static class NamespaceMarker { } }
namespace UnityEngine.TextCore { internal static class NamespaceMarker { } }
namespace UnityEngine.Networking { internal static class NamespaceMarker { } }
namespace Unity.Collections { internal static class NamespaceMarker { } }

namespace UnityEngine.Rendering.Universal
{
    public class DecalProjector : Behaviour
    {
        public DecalProjector() { }
        public DecalProjector(IntPtr pointer) : base(pointer) { }
        public Material material { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 pivot { get; set; }
    }
}

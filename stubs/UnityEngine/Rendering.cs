// Stand-in for UnityEngine's rendering objects (Shader, Material, Mesh, renderers, Camera, Light):
// they keep their state; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        public Shader() { }
        public Shader(IntPtr pointer) : base(pointer) { }
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Any non-empty name gets a shader here, made on first request and made again after
            // the cached one is destroyed; Unity's Shader.Find returns null for a shader it does
            // not have.
            if (!shaders.TryGetValue(name, out var s) || s.destroyed) shaders[name] = s = new Shader { name = name };
            return s;
        }
        public int renderQueue => 2000;
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            foreach (var p in source.properties) properties[p.Key] = p.Value;
            keywords.UnionWith(source.keywords);
        }
        public Material(IntPtr pointer) : base(pointer) { }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        // A stand-in shader has every property the mod asks about.
        public bool HasProperty(string name) => true;
        public bool HasProperty(int nameID) => true;
        T Get<T>(string name, T fallback) => properties.TryGetValue(name, out var v) && v is T t ? t : fallback;
        public void SetColor(string name, Color value) => properties[name] = value;
        public Color GetColor(string name) => Get(name, Color.white);
        public void SetFloat(string name, float value) => properties[name] = value;
        public float GetFloat(string name) => Get(name, 0f);
        public void SetInt(string name, int value) => properties[name] = (float)value;
        public void SetInteger(string name, int value) => SetInt(name, value);
        public void SetTexture(string name, Texture value) => properties[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public class Mesh : Object
    {
        public Mesh() { }
        public Mesh(IntPtr pointer) : base(pointer) { }
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Color[] colors { get; set; } = new Color[0];
        public int vertexCount => vertices.Length;
        /// <summary>
        /// The bounds stay whatever was last assigned, a unit box at first; Unity recalculates them
        /// when triangles are assigned, but this stub never does.
        /// </summary>
        public Bounds bounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
        public void Clear() { vertices = new Vector3[0]; triangles = new int[0]; uv = new Vector2[0]; normals = new Vector3[0]; colors = new Color[0]; }
    }

    public class MeshFilter : Component
    {
        public MeshFilter() { }
        public MeshFilter(IntPtr pointer) : base(pointer) { }
        /// <summary>
        /// mesh and sharedMesh are one field here; in Unity the first read of mesh gives the filter
        /// its own copy of the shared mesh.
        /// </summary>
        public Mesh mesh { get; set; }
        public Mesh sharedMesh { get => mesh; set => mesh = value; }
    }

    public class Renderer : Component
    {
        Material[] shared = { new Material(Shader.Find("Standard")) };
        public Renderer() { }
        public Renderer(IntPtr pointer) : base(pointer) { }
        public bool enabled { get; set; } = true;
        /// <summary>
        /// True whenever the renderer is enabled and its object active; Unity reports true only
        /// when some camera sees the renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public bool forceRenderingOff { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public Material sharedMaterial { get => shared.Length > 0 ? shared[0] : null; set => shared = new[] { value }; }
        // Unity gives a renderer its own copy of the material the first time .material is read.
        bool ownsMaterials;
        public Material material
        {
            get { OwnMaterials(); return sharedMaterial; }
            set { shared = new[] { value }; ownsMaterials = true; }
        }
        public Material[] materials
        {
            get { OwnMaterials(); return (Material[])shared.Clone(); }
            set { shared = (Material[])value.Clone(); ownsMaterials = true; }
        }
        void OwnMaterials()
        {
            if (ownsMaterials) return;
            ownsMaterials = true;
            for (int i = 0; i < shared.Length; i++) if (shared[i] != null) shared[i] = new Material(shared[i]) { name = shared[i].name + " (Instance)" };
        }
        /// <summary>
        /// A box at the object's position sized by its scale, not the world bounds of a mesh as in
        /// Unity.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);
    }

    public class MeshRenderer : Renderer
    {
        public MeshRenderer() { }
        public MeshRenderer(IntPtr pointer) : base(pointer) { }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public SkinnedMeshRenderer() { }
        public SkinnedMeshRenderer(IntPtr pointer) : base(pointer) { }
        public Mesh sharedMesh { get; set; }
        public bool updateWhenOffscreen { get; set; }
    }

    public class SpriteRenderer : Renderer
    {
        public SpriteRenderer() { }
        public SpriteRenderer(IntPtr pointer) : base(pointer) { }
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        public Camera() { }
        public Camera(IntPtr pointer) : base(pointer) { }

        public static Camera main => FindObjectsOfType<Camera>() is Camera[] all ? Array.Find(all, c => c.enabled && c.CompareTag("MainCamera")) : null;
        public static Camera current => main;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float aspect { get; set; } = Screen.width / (float)Screen.height;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        /// <summary>
        /// The viewport rect is ignored here; in Unity a rect smaller than the whole target shrinks
        /// pixelWidth and pixelHeight.
        /// </summary>
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        /// <summary>
        /// Draws nothing here, unlike Unity.
        /// </summary>
        public void Render() { }
        public void ResetAspect() => aspect = pixelWidth / (float)pixelHeight;

        float HalfHeight => orthographic ? orthographicSize : MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var local = transform.InverseTransformPoint(p);
            float h = orthographic ? orthographicSize : local.z * HalfHeight, w = h * aspect;
            if (h == 0f) return new Vector3(pixelWidth / 2f, pixelHeight / 2f, local.z);
            return new Vector3((local.x / w * 0.5f + 0.5f) * pixelWidth, (local.y / h * 0.5f + 0.5f) * pixelHeight, local.z);
        }
        public Vector3 ScreenToViewportPoint(Vector3 p) => new Vector3(p.x / pixelWidth, p.y / pixelHeight, p.z);
        public Vector3 ViewportToWorldPoint(Vector3 p)
        {
            float h = orthographic ? orthographicSize : p.z * HalfHeight, w = h * aspect;
            return transform.TransformPoint(new Vector3((p.x - 0.5f) * 2f * w, (p.y - 0.5f) * 2f * h, p.z));
        }
        public Ray ViewportPointToRay(Vector3 p)
        {
            if (orthographic) return new Ray(ViewportToWorldPoint(new Vector3(p.x, p.y, nearClipPlane)), transform.forward);
            var far = ViewportToWorldPoint(new Vector3(p.x, p.y, 1f));
            return new Ray(transform.position, far - transform.position);
        }
        public Ray ScreenPointToRay(Vector3 p) => ViewportPointToRay(ScreenToViewportPoint(p));
    }

    public enum LightType { Spot, Directional, Point, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public Light() { }
        public Light(IntPtr pointer) : base(pointer) { }
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
}

using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace DradeNor
{
    /// <summary>
    /// Builds the visual security camera model out of primitives.
    /// Resembles a real-life industrial security camera:
    ///  - Wall-mounted bracket with arm
    ///  - Box-shaped body with cylindrical lens
    ///  - Dark gray/black industrial casing
    ///  - Small red LED indicator
    ///
    /// Attach to any parent GameObject.
    /// Scale can be adjusted after creation if needed.
    /// </summary>
    public static class SecurityCameraModelBuilder
    {
        // Model is ~3x the original build size for visibility at game scale
        private const float MODEL_SCALE = 3f;
        // For custom GLTF models — no scale adjustment needed
        private const float CUSTOM_MODEL_SCALE = 1f;
        /// <summary>
        /// Lazily initialize/find URP shader — slight delay on first run is unavoidable
        /// because the URP shader may not be loaded until after scene init.
        /// </summary>
        private static Shader _urpLit;
        private static bool _shaderLookedUp;

        private static bool _s1mapiChecked;
        private static bool _s1mapiAvailable;

        /// <summary>
        /// Builds a security camera model. If a GLTF model file exists in
        /// Furniture/Security Camera/, it loads and scales that. Otherwise falls back to primitives.
        /// </summary>
        public static GameObject BuildCameraModel()
        {
            // Try loading custom GLTF model first
            var customModel = TryLoadCustomModel();
            if (customModel != null)
            {
                DabLogger.Info(DabLogger.LogModule.CAMERA, "Using custom security camera model");

                // Wrap in a root object with BoxCollider (matches our expected structure)
                var root = new GameObject("SecurityCamera_Model");
                customModel.transform.SetParent(root.transform);
                customModel.name = "CameraModel_GLTF";
                customModel.transform.localScale = Vector3.one * CUSTOM_MODEL_SCALE;

                // Center the model's BOUNDS in the root, not its pivot
                var meshFilters = customModel.GetComponentsInChildren<MeshFilter>(true);
                // Only the first MeshFilter that has a mesh decides the offset, and the loop stops
                // there. If the model is split across several meshes, the others are not included
                // in the centering.
                foreach (var mf in meshFilters)
                {
                    if (mf.sharedMesh != null)
                    {
                        var bounds = mf.sharedMesh.bounds;
                        float sx = bounds.center.x * CUSTOM_MODEL_SCALE;
                        float sy = bounds.center.y * CUSTOM_MODEL_SCALE;
                        // Center X and Y, but keep the rear flush with root's origin
                        // That way camera lens faces forward (+Z) from the wall
                        float sz = bounds.max.z * CUSTOM_MODEL_SCALE - 0.02f;
                        // X and Y are negated to cancel the mesh center, but Z is not negated,
                        // because the 180° rotation below mirrors the Z axis.
                        Vector3 offset = new Vector3(-sx, -sy, sz);
                        customModel.transform.localPosition = offset;
                        // Rotate 180° Y to flip model so lens faces correctly
                        customModel.transform.localRotation = Quaternion.Euler(0, 180f, 0);
                        DabLogger.Info(DabLogger.LogModule.CAMERA, $"Mesh bounds: center={bounds.center}, min={bounds.min}, max={bounds.max}, size={bounds.size}");
                        DabLogger.Info(DabLogger.LogModule.CAMERA, $"Final offset applied: {offset}");
                        break;
                    }
                }

                DabLogger.Info(DabLogger.LogModule.CAMERA, $"Custom model children count: {customModel.transform.childCount}");
                DabLogger.Info(DabLogger.LogModule.CAMERA, $"Custom model children count: {customModel.transform.childCount}");

                // Walk into the model and make sure everything is active
                var transforms = customModel.GetComponentsInChildren<Transform>(true);
                foreach (var t in transforms)
                {
                    t.gameObject.SetActive(true);
                }

                // Fix shaders and visibility on all renderers
                var renderers = customModel.GetComponentsInChildren<Renderer>(true);
                DabLogger.Info(DabLogger.LogModule.CAMERA, $"Custom model has {renderers.Length} renderers");

                var urpLit = Shader.Find("Universal Render Pipeline/Lit");
                foreach (var r in renderers)
                {
                    r.enabled = true;
                    // Renderer.material makes a per-renderer copy of the material, so the shader
                    // swap below leaves the loader's shared material unchanged.
                    var mat = r.material;
                    if (mat != null)
                    {
                        DabLogger.Info(DabLogger.LogModule.CAMERA, "Renderer: " + r.gameObject.name);
                        DabLogger.Info(DabLogger.LogModule.CAMERA, "  Material: " + mat.name + ", Shader: " + (mat.shader?.name ?? "NULL"));
                        DabLogger.Info(DabLogger.LogModule.CAMERA, $"  HasMainTex: {mat.HasProperty("_MainTex")}, HasBaseMap: {mat.HasProperty("_BaseMap")}");

                        // Fix shader: swap non-URP shaders to URP Lit, rescue base texture
                        if (urpLit != null && mat.shader != null)
                        {
                            // Shader names are compared in lower case, so "URP" and "Universal"
                            // match whatever their casing. Any shader whose name lacks both words
                            // gets replaced.
                            var shaderName = mat.shader.name.ToLower();
                            if (!shaderName.Contains("universal") && !shaderName.Contains("urp"))
                            {
                                DabLogger.Info(DabLogger.LogModule.CAMERA, "  Fixing shader: " + mat.shader.name + " -> URP");

                                Texture tex = null;
                                // Try _MainTex (legacy/standard), then _BaseMap (URP Lit)
                                if (mat.HasProperty("_MainTex"))
                                    tex = mat.GetTexture("_MainTex");
                                else if (mat.HasProperty("_BaseMap"))
                                    tex = mat.GetTexture("_BaseMap");

                                // Snapshot the color before swapping — shader swap can wipe it
                                var savedColor = mat.color;

                                // Assign the shader only after the texture and color have been
                                // read, because swapping the shader can reset those properties and
                                // the values would be lost.
                                mat.shader = urpLit;

                                // Restore texture on the URP-standard _BaseMap property
                                if (tex != null)
                                {
                                    mat.SetTexture("_BaseMap", tex);
                                    // The texture is also written to _MainTex so that code reading
                                    // the legacy property name gets the same texture.
                                    mat.SetTexture("_MainTex", tex);
                                }

                                // URP Lit uses _BaseColor for albedo tint. The material.color
                                // property on URP Lit assigns _BaseColor under the hood but gets
                                // confused when the shader was just swapped, so we set both
                                // properties explicitly.
                                mat.color = savedColor;
                                mat.SetColor("_BaseColor", savedColor);
                            }
                        }
                    }
                    else
                    {
                        DabLogger.Info(DabLogger.LogModule.CAMERA, "Renderer: " + r.gameObject.name + ", material: NULL");
                    }

                    // Log mesh info
                    if (r is MeshRenderer)
                    {
                        var mf = r.gameObject.GetComponent<MeshFilter>();
                        if (mf != null && mf.sharedMesh != null)
                        {
                            var mesh = mf.sharedMesh;
                            DabLogger.Info(DabLogger.LogModule.CAMERA, $"  Mesh: {mesh.name}, vertices: {mesh.vertexCount}, bounds: {mesh.bounds}");
                        }
                        else
                        {
                            DabLogger.Minor(DabLogger.LogModule.CAMERA, "  No MeshFilter or Mesh found on " + r.gameObject.name + "!");
                        }
                    }
                }

                // Reset layers on all children — GLB import can mess with layer assignments
                var allChildren = customModel.GetComponentsInChildren<Transform>(true);
                foreach (var child in allChildren)
                {
                    var origLayer = child.gameObject.layer;
                    // Every child is forced to layer 0, whatever layer it had before, so any layer
                    // the caller sets on the model has to be set after this step.
                    child.gameObject.layer = 0; // Default layer
                    if (origLayer != 0)
                    {
                        DabLogger.Info(DabLogger.LogModule.CAMERA, $"Fixed layer: {child.name} from {LayerMask.LayerToName(origLayer)} ({origLayer}) to Default (0)");
                    }
                }

                // The custom model always gets a fixed 0.5-unit cube collider at the root origin,
                // whatever the mesh size is. This differs from the primitive model's collider.
                var collider = root.AddComponent<BoxCollider>();
                collider.center = Vector3.zero;
                collider.size = Vector3.one * 0.5f;

                // Set root inactive — caller controls visibility
                root.SetActive(false);

                return root;
            }

            // Fall back to primitives
            DabLogger.Info(DabLogger.LogModule.CAMERA, "Using primitive security camera model (S1MAPI not available or model not found)");

            // Build primitives and set the root to inactive — caller controls active state
            var fallback = BuildPrimitivesCore();
            fallback.SetActive(false);
            return fallback;
        }

        /// <summary>
        /// Attempts to load a GLTF security camera model from the mod's data folder.
        /// Uses reflection to call S1MAPI's GLTF loader since S1MAPI is an optional dependency.
        /// </summary>
        private static GameObject TryLoadCustomModel()
        {
            try
            {
                // Check if S1MAPI GLTF loader is available via reflection — cached after first check
                if (!_s1mapiChecked)
                {
                    // The flag is set before the lookup, so the check runs only once per session
                    // even if it throws. After a failure the loader stays marked unavailable.
                    _s1mapiChecked = true;
                    try
                    {
                        // The assembly-qualified name resolves only if the S1MAPI assembly is
                        // already loaded. Otherwise GetType returns null, not an error.
                        var loaderType = System.Type.GetType("S1MAPI.Gltf.GltfLoader, S1MAPI");
                        _s1mapiAvailable = loaderType != null;
                        DabLogger.Info(DabLogger.LogModule.CAMERA, $"S1MAPI availability: {_s1mapiAvailable}");
                    }
                    catch { _s1mapiAvailable = false; }
                }

                if (!_s1mapiAvailable)
                {
                    return null;
                }

                // Look for GLB file at <mod data folder>/Furniture/Security Camera/Security_Camera.glb
                string candidate = GetCustomModelPath();

                if (!System.IO.File.Exists(candidate))
                {
                    DabLogger.Info(DabLogger.LogModule.CAMERA, "Custom camera model not found at: " + candidate);
                    return null;
                }

                // Read the GLB file
                var data = System.IO.File.ReadAllBytes(candidate);
                // An empty file falls back to primitives instead of being passed to the loader.
                if (data == null || data.Length == 0)
                {
                    DabLogger.Info(DabLogger.LogModule.CAMERA, "Camera model file is empty");
                    return null;
                }

                DabLogger.Info(DabLogger.LogModule.CAMERA, $"Loaded camera GLB from disk: {data.Length} bytes");

                // Try loading via S1MAPI's GltfLoader class with reflection
                var loaderTypeNamespace = System.Type.GetType("S1MAPI.Gltf.GltfLoader, S1MAPI");
                if (loaderTypeNamespace == null)
                {
                    DabLogger.Minor(DabLogger.LogModule.CAMERA, "S1MAPI.Gltf.GltfLoader type not found");
                    return null;
                }

                // List all available methods on GltfLoader for debugging
                var methods = loaderTypeNamespace.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                DabLogger.Info(DabLogger.LogModule.CAMERA, "Available GltfLoader methods: " + string.Join(", ", System.Linq.Enumerable.Select(methods, m => m.Name + "(" + string.Join(",", System.Linq.Enumerable.Select(m.GetParameters(), p => p.ParameterType.Name)) + ")")));

                // Find URP Lit shader to pass to loader
                var urpShader = Shader.Find("Universal Render Pipeline/Lit");

                // Try static LoadGlb(byte[], Shader) — loads from memory bytes
                var loadGlbMethod = System.Linq.Enumerable.FirstOrDefault(methods, m => m.Name == "LoadGlb" && m.GetParameters().Length == 2);
                if (loadGlbMethod != null)
                {
                    DabLogger.Info(DabLogger.LogModule.CAMERA, "Using method: " + loadGlbMethod.Name);
                    // An Invoke that throws, or that gets arguments of the wrong type, lands in
                    // the outer catch and falls back to primitives. A result that is not a
                    // GameObject becomes null through "as", and the next method is tried.
                    var result = loadGlbMethod.Invoke(null, new object[] { data, urpShader }) as GameObject;
                    if (result != null)
                    {
                        result.SetActive(true); // GLTF loader may return inactive objects
                        DabLogger.Info(DabLogger.LogModule.CAMERA, $"Loaded model: {result.name}, active: {result.activeSelf}");
                        return result;
                    }
                }

                // Try Load(byte[], Shader) — alternate method name
                var loadGlbMethod2 = System.Linq.Enumerable.FirstOrDefault(methods, m => m.Name == "Load" && m.GetParameters().Length == 2);
                if (loadGlbMethod2 != null)
                {
                    DabLogger.Info(DabLogger.LogModule.CAMERA, "Using method: " + loadGlbMethod2.Name);
                    var result = loadGlbMethod2.Invoke(null, new object[] { data, urpShader }) as GameObject;
                    if (result != null)
                    {
                        result.SetActive(true);
                        DabLogger.Info(DabLogger.LogModule.CAMERA, $"Loaded model: {result.name}, active: {result.activeSelf}");
                        return result;
                    }
                }

                // Try instance-based loading via GltfImporter
                var importerType = System.Type.GetType("S1MAPI.Gltf.GltfImporter, S1MAPI");
                if (importerType != null)
                {
                    DabLogger.Info(DabLogger.LogModule.CAMERA, "Trying GltfImporter...");
                    // This needs a public parameterless constructor. If there isn't one, it throws
                    // and the outer catch returns null.
                    var instance = System.Activator.CreateInstance(importerType);

                    // List GltfImporter methods for debugging
                    var importerMethods = importerType.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    DabLogger.Info(DabLogger.LogModule.CAMERA, "GltfImporter methods: " + string.Join(", ", System.Linq.Enumerable.Select(importerMethods, m => m.Name + "(" + string.Join(",", System.Linq.Enumerable.Select(m.GetParameters(), p => p.ParameterType.Name)) + ")")));

                    // Try Load(byte[]) with one parameter
                    var importerMethod = System.Linq.Enumerable.FirstOrDefault(importerMethods, m => m.Name == "Load" && m.GetParameters().Length == 1);
                    if (importerMethod != null)
                    {
                        var result = importerMethod.Invoke(instance, new object[] { data }) as GameObject;
                        if (result != null)
                        {
                            result.SetActive(true);
                            DabLogger.Info(DabLogger.LogModule.CAMERA, "Loaded via importer: " + result.name);
                            return result;
                        }
                    }
                }

                DabLogger.Minor(DabLogger.LogModule.CAMERA, "Could not find any GLB loading method in S1MAPI");
                return null;
            }
            catch (System.Exception ex)
            {
                // Any failure here is logged and turns into null, so BuildCameraModel always falls
                // back to primitives instead of throwing.
                DabLogger.Minor(DabLogger.LogModule.CAMERA, "Failed to load custom camera model: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the expected path for the custom GLTF model file.
        /// Users can place their model at: &lt;mod data folder&gt;/Furniture/Security Camera/Security_Camera.glb
        /// </summary>
        private static string GetCustomModelPath()
        {
            return System.IO.Path.Combine(
                Main.ModDataPath,
                "Furniture",
                "Security Camera",
                "Security_Camera.glb"
            );
        }

        /// <summary>
        /// Checks if a custom model file exists on disk.
        /// </summary>
        public static bool HasCustomModelFile()
        {
            // This checks only that the file exists. BuildCameraModel may still use primitives
            // when S1MAPI is absent or loading fails.
            return System.IO.File.Exists(GetCustomModelPath());
        }

        /// <summary>
        /// Creates a semi-transparent ghost/preview version of the camera model.
        /// Used during build mode to show where the camera will be placed.
        /// </summary>
        public static GameObject BuildGhostPreview()
        {
            // Build the normal model first
            var model = BuildPrimitivesCore();
            model.name = "CameraGhost";

            // Make all renderers semi-transparent with a green tint
            var renderers = model.GetComponentsInChildren<Renderer>(true);
            foreach (var r in renderers)
            {
                if (r == null) continue;

                try
                {
                    var mat = r.material;
                    if (mat == null) continue;

                    // This is the same green as the valid color in SetGhostValid. Alpha 0.45 takes
                    // effect only once MakeTransparent switches the blend mode.
                    MakeTransparent(mat, new Color(0.2f, 1f, 0.3f, 0.45f));
                }
                catch (System.Exception ex)
                {
                    DabLogger.Minor(DabLogger.LogModule.CAMERA, "Ghost renderer setup failed: " + ex.Message);
                }
            }

            // Remove colliders from ghost (not solid)
            var colliders = model.GetComponentsInChildren<Collider>(true);
            foreach (var c in colliders)
            {
                // DestroyImmediate removes the colliders right away, so the ghost can't block
                // raycasts on the frame it is created.
                if (c != null) UnityEngine.Object.DestroyImmediate(c);
            }

            // Unlike BuildCameraModel, the ghost is returned active and ready to show.
            model.SetActive(true);
            return model;
        }

        /// <summary>
        /// Sets the ghost preview to be red (invalid placement) or green (valid).
        /// </summary>
        public static void SetGhostValid(GameObject ghost, bool valid)
        {
            if (ghost == null) return;

            var color = valid
                ? new Color(0.2f, 1f, 0.3f, 0.45f)
                : new Color(1f, 0.2f, 0.2f, 0.45f);

            var renderers = ghost.GetComponentsInChildren<Renderer>(true);
            foreach (var r in renderers)
            {
                if (r == null) continue;
                try
                {
                    var mat = r.material;
                    // Only the color changes here, not the blend settings, so this relies on
                    // BuildGhostPreview having already made the materials transparent.
                    mat.color = color;
                    mat.SetColor("_BaseColor", color);
                }
                catch { /* skip */ }
            }
        }

        // ========================================================
        // Core primitive builder - used for both real and ghost
        // ========================================================
        private static GameObject BuildPrimitivesCore()
        {
            // Ensure shader is available — critical for Il2Cpp
            EnsureShaders();

            // Root container
            var root = new GameObject("SecurityCamera_Model");

            var darkMetal = new Color(0.25f, 0.25f, 0.28f);
            var lightMetal = new Color(0.4f, 0.4f, 0.43f);
            var blackPlastic = new Color(0.08f, 0.08f, 0.1f);
            var redLed = new Color(1f, 0.15f, 0.1f);
            // All primitive sizes and offsets are written at the original size and multiplied by
            // s. For example, the bracket's 0.08 becomes 0.24 units.
            float s = MODEL_SCALE;

            // ----- Bracket (wall mount plate) -----
            CreatePrimitive(PrimitiveType.Cube, "Bracket", root.transform,
                localPos: Vector3.zero,
                localRot: Quaternion.identity,
                localScale: new Vector3(0.08f * s, 0.08f * s, 0.015f * s),
                color: lightMetal);

            // ----- Arm (connects bracket to camera body) -----
            CreatePrimitive(PrimitiveType.Cube, "Arm", root.transform,
                localPos: new Vector3(0f, -0.015f * s, 0.04f * s),
                localRot: Quaternion.Euler(20f, 0f, 0f),
                localScale: new Vector3(0.02f * s, 0.02f * s, 0.07f * s),
                color: lightMetal);

            // ----- Body (main camera housing) -----
            CreatePrimitive(PrimitiveType.Cube, "Body", root.transform,
                localPos: new Vector3(0f, -0.035f * s, 0.085f * s),
                localRot: Quaternion.Euler(12f, 0f, 0f),
                localScale: new Vector3(0.09f * s, 0.055f * s, 0.055f * s),
                color: darkMetal);

            // ----- Lens (black cylinder protruding from body) -----
            CreatePrimitive(PrimitiveType.Cylinder, "Lens", root.transform,
                localPos: new Vector3(0f, -0.038f * s, 0.125f * s),
                localRot: Quaternion.Euler(102f, 0f, 0f),
                localScale: new Vector3(0.035f * s, 0.02f * s, 0.035f * s),
                color: blackPlastic);

            // ----- Lens glass (dark sphere facing camera) -----
            CreatePrimitive(PrimitiveType.Sphere, "LensGlass", root.transform,
                localPos: new Vector3(0f, -0.04f * s, 0.14f * s),
                localRot: Quaternion.Euler(12f, 0f, 0f),
                localScale: new Vector3(0.03f * s, 0.03f * s, 0.01f * s),
                color: new Color(0.03f, 0.03f, 0.06f));

            // ----- LED indicator (small red light) -----
            CreatePrimitive(PrimitiveType.Sphere, "LED", root.transform,
                localPos: new Vector3(0.025f * s, -0.005f * s, 0.09f * s),
                localRot: Quaternion.identity,
                localScale: new Vector3(0.012f * s, 0.012f * s, 0.012f * s),
                color: redLed);

            // ----- Root colliders -----
            // Remove any colliders on sub-parts
            var allColliders = root.GetComponentsInChildren<Collider>(true);
            // GameObject.CreatePrimitive attaches a collider to each part. These are removed so
            // that only the single root collider below takes hits.
            foreach (var c in allColliders)
            {
                if (c != null) UnityEngine.Object.DestroyImmediate(c);
            }

            // Single BoxCollider on root encompassing the whole mount
            var rootCollider = root.AddComponent<BoxCollider>();
            // The box covers the bracket through the lens. Its Z spans 0.07±0.08 times s, which is
            // 0 to 0.45 at scale 3, so the back face sits flush at the wall plate.
            rootCollider.center = new Vector3(0f, -0.02f * s, 0.07f * s);
            rootCollider.size = new Vector3(0.1f * s, 0.1f * s, 0.16f * s);

            return root;
        }

        /// <summary>
        /// Finds the URP Lit shader once and caches it. Called before first primitive creation.
        /// Uses a fallback chain of shader names in case URP Lit isn't available directly.
        /// </summary>
        private static void EnsureShaders()
        {
            // The flag is set even if no shader is found, so the search runs only once and a null
            // result stays cached for the session.
            if (_shaderLookedUp) return;
            _shaderLookedUp = true;

            // Try multiple shader paths in priority order
            string[] shaderPaths = {
                "Universal Render Pipeline/Lit",
                "Universal Render Pipeline/Simple Lit",
                "Universal Render Pipeline/Unlit",
                "Sprites/Default",
            };

            foreach (var path in shaderPaths)
            {
                // The search ends with Sprites/Default, an unlit non-URP shader, so this last
                // fallback gives visible flat colors instead of lit ones.
                _urpLit = Shader.Find(path);
                if (_urpLit != null)
                {
                    DabLogger.Info(DabLogger.LogModule.CAMERA, $"Found shader: '{path}'");
                    break;
                }
            }

            if (_urpLit == null)
            {
                DabLogger.Minor(DabLogger.LogModule.CAMERA, "Could not find any URP shader! Primitives will use default Standard shader (may be invisible).");
            }
        }

        private static GameObject CreatePrimitive(PrimitiveType type, string name, Transform parent,
            Vector3 localPos, Quaternion localRot, Vector3 localScale, Color color)
        {
            var obj = GameObject.CreatePrimitive(type);
            obj.name = name;
            // With worldPositionStays set to false, the values below are applied as local values
            // relative to the root.
            obj.transform.SetParent(parent, false);
            obj.transform.localPosition = localPos;
            obj.transform.localRotation = localRot;
            obj.transform.localScale = localScale;

            var renderer = obj.GetComponent<Renderer>();
            if (renderer != null)
            {
                if (_urpLit != null)
                {
                    // URP shader path: new material, then assign color that
                    // the URP Lit shader recognizes via its _BaseColor property.
                    var mat = new Material(_urpLit);
                    mat.color = color;
                    // Simple Lit, Unlit and Sprites/Default differ in which color property they
                    // expose, so _BaseColor is set only where it exists.
                    if (mat.HasProperty("_BaseColor"))
                    {
                        mat.SetColor("_BaseColor", color);
                    }
                    renderer.material = mat;
                }
                else
                {
                    // Fallback: use the primitive's default material/shader (Standard/BiRP)
                    // and set color via the Material.color setter. It's less likely to be
                    // invisible than a null shader.
                    renderer.material.color = color;
                }
            }

            // Colliders removed at the root level - not needed on sub-parts
            return obj;
        }

        /// <summary>
        /// Safely converts a material to a semi-transparent rendering mode for ghost preview.
        /// URP Lit uses _Surface (0=Opaque, 1=Transparent), NOT _Mode.
        /// </summary>
        private static void MakeTransparent(Material mat, Color color)
        {
            mat.color = color;

            // Try URP property first
            if (mat.HasProperty("_BaseColor"))
            {
                mat.SetColor("_BaseColor", color);
            }

            // _Surface is present only on URP surface shaders. Sprites/Default and legacy
            // materials take the else branch.
            if (mat.HasProperty("_Surface"))
            {
                // URP Lit has Surface Type: 0=Opaque, 1=Transparent
                mat.SetFloat("_Surface", 1f);
                // Unity's BlendMode values are SrcAlpha = 5 and OneMinusSrcAlpha = 10, which gives
                // standard alpha blending.
                mat.SetFloat("_Blend", 0f); // Alpha blend
                mat.SetFloat("_SrcBlend", 5);  // SrcAlpha
                mat.SetFloat("_DstBlend", 10); // OneMinusSrcAlpha
                // Depth writes are turned off so the parts of the see-through ghost don't hide
                // each other.
                mat.SetFloat("_ZWrite", 0f);

                if (mat.HasProperty("_SrcBlendAlpha"))
                    mat.SetFloat("_SrcBlendAlpha", 1);
                if (mat.HasProperty("_DstBlendAlpha"))
                    mat.SetFloat("_DstBlendAlpha", 10);

                mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                mat.DisableKeyword("_SURFACE_TYPE_OPAQUE");
                // Queue 3000 is Unity's Transparent queue, so the ghost draws after opaque
                // geometry.
                mat.renderQueue = 3000; // Transparent
            }
            else
            {
                // Legacy fallback for non-URP shaders
                mat.SetFloat("_Mode", 2); // Transparent (legacy)
                mat.SetInt("_SrcBlend", 5);
                mat.SetInt("_DstBlend", 10);
                mat.SetInt("_ZWrite", 0);
                mat.DisableKeyword("_ALPHATEST_ON");
                mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                mat.EnableKeyword("_ALPHABLEND_ON");
                mat.renderQueue = 3000;
            }
        }
    }
}

/*
 * Keeps a per-user set of placed security cameras. Each one has a spawned world model, a disabled
 * Unity Camera and a RenderTexture, held in four lists that share one index. Initialize loads the
 * saved data and spawns every entry. PlaceCamera, RemoveCamera and the setters change the data and
 * its live objects together, then write the whole list back to disk. Rendering is manual: a camera
 * is switched on only around an explicit Render call. The viewer controls add volatile yaw, pitch
 * and zoom offsets to the camera picked by ActiveViewIndex. Cleanup has to run before Initialize
 * is called again, because Initialize replaces the data list but appends to the other three.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace DradeNor
{
    public static class SecurityCameraStore
    {
        /// <summary>
        /// The data list decides the order. Entry i of _worldObjects, _camComponents and
        /// _renderTextures belongs to _cameras[i], and a null entry there marks a camera whose
        /// model failed to build.
        /// </summary>
        private static List<SecurityCameraData> _cameras = new List<SecurityCameraData>();
        private static List<GameObject> _worldObjects = new List<GameObject>();
        private static List<Camera> _camComponents = new List<Camera>();
        private static List<RenderTexture> _renderTextures = new List<RenderTexture>();
        private static bool _initialized = false;
        /// <summary>
        /// Selects the save path; while it is null or empty, SaveCameras writes nothing.
        /// </summary>
        private static string _currentUser;
        public static int MaxCameras = 20;
        /// <summary>
        /// -1 means no camera is being viewed, and the live controls and RenderActiveCamera then
        /// return early.
        /// </summary>
        public static int ActiveViewIndex { get; set; } = -1;

        // ==================== INITIALIZE ====================
        public static void Initialize(string user)
        {
            // View state is reset before loading, so a failed load still leaves the viewer closed.
            _currentUser = user;
            ActiveViewIndex = -1;
            IsViewerOpen = false;

            // If loading or any spawn throws, the error is logged and _initialized stays unset;
            // cameras spawned before the throw remain in the lists.
            try
            {
                _cameras = SecurityCameraData.LoadAll(
                    AccountPaths.SecurityCameras(AccountPaths.UserDir(user)));

                // Spawning in load order is what keeps the three live-object lists aligned with
                // _cameras.
                foreach (var cam in _cameras)
                    SpawnCameraInWorld(cam);

                _initialized = true;
                DabLogger.Info(DabLogger.LogModule.CAMERA,
                    $"SecurityCameraStore initialized — {_cameras.Count} cameras loaded.");
            }
            catch (Exception e)
            {
                DabLogger.Critical(DabLogger.LogModule.CAMERA, "SecurityCameraStore init failed: " + e.Message);
            }
        }

        // ==================== CLEANUP ====================
        public static void Cleanup()
        {
            IsPlacementMode = false;
            IsViewerOpen = false;
            ActiveViewIndex = -1;
            // The loop is bounded by _worldObjects, and the texture list has the same length
            // because every spawn adds one entry to each list. Release frees the GPU memory before
            // Destroy removes the object.
            for (int i = 0; i < _worldObjects.Count; i++)
            {
                if (_renderTextures[i] != null) { _renderTextures[i].Release(); UnityEngine.Object.Destroy(_renderTextures[i]); }
                if (_worldObjects[i] != null) UnityEngine.Object.Destroy(_worldObjects[i]);
            }
            _worldObjects.Clear();
            _camComponents.Clear();
            _renderTextures.Clear();
            _cameras.Clear();
            _initialized = false;
        }

        // ==================== QUALITY PRESETS ====================
        private static readonly int[] QualityResolutions = { 256, 512, 1024, 2048 };
        /// <summary>
        /// Index 0..3 picks resolution, MSAA samples and depth bits together; for example, quality
        /// 2 gives a 1024x1024 texture with 4x AA and 24-bit depth.
        /// </summary>
        private static readonly int[] QualityAA = { 1, 2, 4, 8 };
        private static readonly int[] QualityDepth = { 16, 24, 24, 24 };
        /// <summary>
        /// QualityCount is taken from this array, so the three preset arrays above need the same
        /// length.
        /// </summary>
        public static readonly string[] QualityNames = { "Low", "Medium", "High", "Epic" };
        public static int QualityCount => QualityNames.Length;

        // ==================== PUBLIC ACCESSORS ====================
        public static int GetCameraCount() => _cameras.Count;
        public static int GetMaxCameras() => MaxCameras;
        /// <summary>
        /// The accessors do not throw on an out-of-range index: they return null, false, or fixed
        /// defaults of 60 FOV, 30 render distance and quality 1.
        /// </summary>
        public static string GetCameraId(int index)
        {
            if (index < 0 || index >= _cameras.Count) return null;
            return _cameras[index].Id;
        }

        public static string GetCameraName(int index)
        {
            if (index < 0 || index >= _cameras.Count) return null;
            return _cameras[index].Name;
        }

        public static bool IsCameraActive(int index)
        {
            if (index < 0 || index >= _cameras.Count) return false;
            return _cameras[index].IsActive;
        }

        public static float GetCameraFOV(int index)
        {
            if (index < 0 || index >= _cameras.Count) return 60f;
            return _cameras[index].FieldOfView;
        }

        public static float GetCameraRenderDistance(int index)
        {
            if (index < 0 || index >= _cameras.Count) return 30f;
            return _cameras[index].RenderDistance;
        }

        public static bool IsInitialized => _initialized;
        public static bool IsPlacementMode { get; set; }
        public static bool IsViewerOpen { get; set; }

        public static void SetCameraName(int index, string name)
        {
            if (index < 0 || index >= _cameras.Count) return;
            // A 25-character name keeps its first 20 characters; a null name is stored as null.
            _cameras[index].Name = name?.Length > 20 ? name.Substring(0, 20) : name;
            SaveCameras();
        }

        /// <summary>
        /// Each setter clamps its value, updates the live Camera if one exists, and saves the full
        /// list. Here a FOV of 150 becomes 120.
        /// </summary>
        public static void SetCameraFOV(int index, float fov)
        {
            if (index < 0 || index >= _cameras.Count) return;
            fov = Mathf.Clamp(fov, 30f, 120f);
            _cameras[index].FieldOfView = fov;
            if (_camComponents[index] != null) _camComponents[index].fieldOfView = fov;
            SaveCameras();
        }

        public static void SetCameraRenderDistance(int index, float dist)
        {
            if (index < 0 || index >= _cameras.Count) return;
            // Clamped to 10..100, so a request for 5 is stored as 10.
            dist = Mathf.Clamp(dist, 10f, 100f);
            _cameras[index].RenderDistance = dist;
            // Update live Camera's far clip plane (no RT recreation needed)
            if (_camComponents[index] != null)
                _camComponents[index].farClipPlane = dist;
            SaveCameras();
        }

        public static void SetCameraActive(int index, bool active)
        {
            if (index < 0 || index >= _cameras.Count) return;
            // Only the flag is changed. RenderActiveCamera checks it, while GetCameraFeed does
            // not.
            _cameras[index].IsActive = active;
            SaveCameras();
        }

        public static int GetCameraQuality(int index)
        {
            if (index < 0 || index >= _cameras.Count) return 1;
            return _cameras[index].Quality;
        }

        public static void SetCameraQuality(int index, int quality)
        {
            if (index < 0 || index >= _cameras.Count) return;
            // Out-of-range levels are pinned, so 7 becomes 3, before the texture is rebuilt at the
            // new preset.
            quality = Mathf.Clamp(quality, 0, QualityCount - 1);
            _cameras[index].Quality = quality;
            RecreateCameraRT(index, quality);
            SaveCameras();
        }

        /// <summary>
        /// Does nothing for a camera whose model failed to build, so its texture entry stays null.
        /// </summary>
        private static void RecreateCameraRT(int index, int quality)
        {
            if (index < 0 || index >= _camComponents.Count) return;
            if (_camComponents[index] == null) return;
            quality = Mathf.Clamp(quality, 0, QualityNames.Length - 1);
            int res = QualityResolutions[quality];
            int aa = QualityAA[quality];
            int depth = QualityDepth[quality];

            if (_renderTextures[index] != null)
            {
                // The texture is detached from the camera before it is released, so the camera
                // never targets a destroyed texture.
                _camComponents[index].targetTexture = null;
                _renderTextures[index].Release();
                UnityEngine.Object.Destroy(_renderTextures[index]);
            }

            // Anti-aliasing is set before Create so the texture is allocated with that sample
            // count.
            var rt = new RenderTexture(res, res, depth);
            rt.antiAliasing = aa;
            rt.Create();
            _renderTextures[index] = rt;
            _camComponents[index].targetTexture = rt;
            DabLogger.Info(DabLogger.LogModule.CAMERA, $"Camera {index} RT recreated: {res}x{res}, AA={aa}x");
        }

        // ==================== LIVE VIEWER CONTROLS ====================
        // CCTV-style in-viewer adjustment: nudges the camera's yaw/pitch and zooms
        // its FOV WITHOUT touching the stored Rotation or FieldOfView. The offsets
        // only modify the live Camera component, so exit + reopen always restores
        // the camera to its original placement. Volatile state — not persisted,
        // not serialized, not synced.
        private const float BASE_PITCH = 15f;
        /// <summary>
        /// These offsets are in degrees and apply to whichever camera ActiveViewIndex selects;
        /// ResetLiveControls is the only method here that zeroes them.
        /// </summary>
        private static float _liveYawOffset = 0f;
        private static float _livePitchOffset = 0f;
        private static float _liveFovOffset = 0f;

        /// <summary>
        /// Public read-only accessor for the live yaw offset (latest frame).
        /// </summary>
        public static float LiveYawOffset => _liveYawOffset;

        /// <summary>Live pitch offset accessor — same semantics as LiveYawOffset.</summary>
        public static float LivePitchOffset => _livePitchOffset;

        /// <summary>
        /// Effective FOV = stored FOV + live offset, clamped to 15..120. Uses the same
        /// clamp as the camera's fieldOfView so they can never drift apart.
        /// </summary>
        public static float LiveEffectiveFOV
        {
            get
            {
                if (ActiveViewIndex < 0 || ActiveViewIndex >= _cameras.Count) return 60f;
                // The lower bound is BASE_PITCH, which is 15. A stored 60 with an offset of -50
                // gives 10, which is returned as 15.
                return Mathf.Clamp(_cameras[ActiveViewIndex].FieldOfView + _liveFovOffset, BASE_PITCH, 120f);
            }
        }

        /// <summary>
        /// Bumps the yaw offset by <paramref name="delta"/> (positive = right per the
        /// camera's local +Y axis) and re-applies. Clamps at ±90°.
        /// </summary>
        public static void AdjustLiveYaw(float delta)
        {
            if (ActiveViewIndex < 0 || ActiveViewIndex >= _camComponents.Count) return;
            // The offset is clamped, not the delta: an offset of 80 plus a delta of 20 lands on
            // 90.
            _liveYawOffset = Mathf.Clamp(_liveYawOffset + delta, -90f, 90f);
            ApplyLiveCameraTransform();
        }

        /// <summary>
        /// Bumps the pitch offset by <paramref name="delta"/> (positive = up) and
        /// re-applies the combined rotation. Clamps at ±45°.
        /// </summary>
        public static void AdjustLivePitch(float delta)
        {
            if (ActiveViewIndex < 0 || ActiveViewIndex >= _camComponents.Count) return;
            _livePitchOffset = Mathf.Clamp(_livePitchOffset + delta, -45f, 45f);
            ApplyLiveCameraTransform();
        }

        /// <summary>
        /// Bumps the live FOV offset (negative delta = zoom IN by narrowing the lens).
        /// Clamps so offset + stored FOV stays within 15..120.
        /// </summary>
        public static void AdjustLiveZoom(float delta)
        {
            if (ActiveViewIndex < 0 || ActiveViewIndex >= _camComponents.Count) return;
            float stored = _cameras[ActiveViewIndex].FieldOfView;
            // The offset is recomputed so that stored plus offset stays in bounds. With a stored
            // 30, an offset of 0 and a delta of -20, the sum 10 clamps to 15, so the offset
            // becomes -15.
            _liveFovOffset = Mathf.Clamp(stored + _liveFovOffset + delta, BASE_PITCH, 120f) - stored;
            ApplyLiveCameraTransform();
        }

        /// <summary>Resets all live nudges back to zero.</summary>
        public static void ResetLiveControls()
        {
            _liveYawOffset = 0f;
            _livePitchOffset = 0f;
            _liveFovOffset = 0f;
            // The offsets are zeroed even with no active view, but they are only applied to a
            // camera when ActiveViewIndex is valid.
            ApplyLiveCameraTransform();
        }

        /// <summary>Applies the composed Euler rotation + clamped FOV to the active
        /// camera. Keeps the stored SecurityCameraData.Rotation and FieldOfView
        /// untouched so exiting the viewer restores the original aim.</summary>
        private static void ApplyLiveCameraTransform()
        {
            if (ActiveViewIndex < 0 || ActiveViewIndex >= _camComponents.Count) return;
            Camera cam = _camComponents[ActiveViewIndex];
            if (cam == null) return;

            float storedFOV = _cameras[ActiveViewIndex].FieldOfView;
            // The far clip is refreshed from stored data each time, so a render-distance change is
            // also picked up here.
            cam.fieldOfView = Mathf.Clamp(storedFOV + _liveFovOffset, BASE_PITCH, 120f);
            cam.farClipPlane = _cameras[ActiveViewIndex].RenderDistance;

            // Camera offset keeps the BASE_PITCH downward tilt; nudges stack on top.
            cam.transform.localRotation =
                Quaternion.Euler(BASE_PITCH + _livePitchOffset, _liveYawOffset, 0f);
        }

        // ==================== TARGETED VIEW RENDER ====================
        /// <summary>
        /// Renders the currently active (open) camera into its RenderTexture.
        /// Returns the RenderTexture if rendered, null if no active view or render failed.
        /// </summary>
        public static RenderTexture RenderActiveCamera()
        {
            // Returns null unless the viewer is open, the index is valid, the camera is flagged
            // active and its component exists.
            if (!IsViewerOpen || ActiveViewIndex < 0 || ActiveViewIndex >= _cameras.Count)
                return null;

            if (!_cameras[ActiveViewIndex].IsActive)
                return null;

            Camera cam = _camComponents[ActiveViewIndex];
            if (cam == null) return null;

            try {
                // The camera is enabled only for this call, so Unity does not also render it every
                // frame; Render draws into its targetTexture.
                cam.enabled = true;
                cam.Render();
                cam.enabled = false;
            }
            catch (Exception ex) {
                cam.enabled = false;
                DabLogger.Minor(DabLogger.LogModule.CAMERA, "Viewer render failed: " + ex.Message);
                return null;
            }

            return _renderTextures[ActiveViewIndex];
        }

        /// <summary>Public accessor for the currently active view's RenderTexture.</summary>
        public static RenderTexture GetActiveRenderTexture()
        {
            if (ActiveViewIndex < 0 || ActiveViewIndex >= _renderTextures.Count) return null;
            return _renderTextures[ActiveViewIndex];
        }

        // ==================== PLACEMENT ====================
        public static bool IsValidPlacement(Vector3 pos, float minDist)
        {
            // With no cameras this returns true. A distance exactly equal to minDist is allowed.
            foreach (var cam in _cameras)
            {
                if (Vector3.Distance(pos, cam.Position) < minDist)
                    return false;
            }
            return true;
        }

        public static string PlaceCamera(Vector3 pos, Quaternion rot)
        {
            // The name comes from the current count, so names can repeat after removals. With
            // three cameras, removing one makes the next placement "Camera 3" again. Lookups
            // therefore go by Id, never by name.
            int camNum = _cameras.Count + 1;
            var data = new SecurityCameraData($"Camera {camNum}", pos, rot);
            _cameras.Add(data);
            SpawnCameraInWorld(data);
            SaveCameras();

            DabLogger.Info(DabLogger.LogModule.CAMERA,
                $"Placed {data.Name} at ({pos.x:F1}, {pos.y:F1}, {pos.z:F1})");
            return data.Id;
        }

        public static void RemoveCamera(string id)
        {
            int idx = FindCameraIndex(id);
            if (idx < 0) return;

            string name = _cameras[idx].Name;

            // Fix activeViewIndex BEFORE collections change shape
            if (ActiveViewIndex >= idx && ActiveViewIndex > 0)
                ActiveViewIndex--;
            // Traces with three cameras: viewing 2 and removing 1 gives 1; viewing 0 and removing
            // 0 keeps 0, which then shows the former second camera; with one camera, viewing 0 and
            // removing it gives -1.
            if (ActiveViewIndex >= _cameras.Count - 1)
                ActiveViewIndex = _cameras.Count - 2;

            if (_renderTextures[idx] != null)
            {
                _renderTextures[idx].Release();
                UnityEngine.Object.Destroy(_renderTextures[idx]);
            }
            if (_worldObjects[idx] != null)
                UnityEngine.Object.Destroy(_worldObjects[idx]);

            // The same index is removed from all four lists so they stay aligned.
            _cameras.RemoveAt(idx);
            _worldObjects.RemoveAt(idx);
            _camComponents.RemoveAt(idx);
            _renderTextures.RemoveAt(idx);

            SaveCameras();
            DabLogger.Info(DabLogger.LogModule.CAMERA, "Removed camera: " + name);
        }

        // ==================== LIVE FEED ====================
        public static RenderTexture GetCameraFeed(string cameraId)
        {
            // Works by id and ignores IsActive and the viewer state. If Render fails, the texture
            // is still returned with whatever it last held.
            int idx = FindCameraIndex(cameraId);
            if (idx < 0) return null;

            Camera cam = _camComponents[idx];
            if (cam == null) return null;

            try {
                cam.enabled = true;
                cam.Render();
                cam.enabled = false;
            }
            catch (Exception ex) {
                cam.enabled = false;
                DabLogger.Minor(DabLogger.LogModule.CAMERA, "Camera render failed: " + ex.Message);
            }

            return _renderTextures[idx];
        }

        // ==================== SPAWN IN WORLD ====================
        private static void SpawnCameraInWorld(SecurityCameraData data)
        {
            // On a null model, placeholder nulls are added so the lists keep one entry per camera.
            GameObject model = SecurityCameraModelBuilder.BuildCameraModel();
            if (model == null)
            {
                // Add null entries so _worldObjects/_camComponents/_renderTextures
                // stay parallel to _cameras
                DabLogger.Minor(DabLogger.LogModule.CAMERA,
                    "BuildCameraModel returned null for " + data.Name + " — shader may not be ready.");
                _worldObjects.Add(null);
                _camComponents.Add(null);
                _renderTextures.Add(null);
                return;
            }

            model.name = "SecurityCamera_" + data.Id;
            model.transform.position = data.Position;
            model.transform.rotation = data.Rotation;
            model.SetActive(true);

            DabLogger.Info(DabLogger.LogModule.CAMERA,
                $"Spawned {data.Name} at ({data.Position.x:F1},{data.Position.y:F1},{data.Position.z:F1}), children={model.transform.childCount}");

            var camObj = new GameObject("FeedCamera");
            // Passing false keeps the local position and rotation below relative to the model
            // rather than the world.
            camObj.transform.SetParent(model.transform, false);
            // Camera slightly down and forward of the model's origin,
            // tilted forward by BASE_PITCH
            camObj.transform.localPosition = new Vector3(0f, -0.12f, 0.39f);
            // This tilt matches the BASE_PITCH that ApplyLiveCameraTransform adds its offsets to,
            // so a reset view equals the spawned aim.
            camObj.transform.localRotation = Quaternion.Euler(BASE_PITCH, 0, 0);

            Camera renderCam = camObj.AddComponent<Camera>();
            // Disabled; rendered manually on demand
            renderCam.enabled = false;
            renderCam.fieldOfView = data.FieldOfView;
            renderCam.nearClipPlane = 0.1f;
            renderCam.farClipPlane = data.RenderDistance;
            renderCam.clearFlags = CameraClearFlags.SolidColor;
            renderCam.backgroundColor = new Color(0.02f, 0.02f, 0.04f);
            // The low depth and solid dark clear give each feed its own background, independent of
            // the scene's other cameras.
            renderCam.depth = -100;
            renderCam.useOcclusionCulling = false;

            // A saved quality outside 0..3 is clamped here so it cannot index past the preset
            // arrays.
            int q = Mathf.Clamp(data.Quality, 0, QualityCount - 1);
            int res = QualityResolutions[q];
            int aa = QualityAA[q];
            int depth = QualityDepth[q];

            var rt = new RenderTexture(res, res, depth);
            rt.antiAliasing = aa;
            rt.Create();
            renderCam.targetTexture = rt;

            _worldObjects.Add(model);
            _camComponents.Add(renderCam);
            _renderTextures.Add(rt);
        }

        // ==================== PERSISTENCE ====================
        private static void SaveCameras()
        {
            // Without a user set, for example before Initialize, changes stay in memory only.
            if (string.IsNullOrEmpty(_currentUser)) return;
            string path = AccountPaths.SecurityCameras(AccountPaths.UserDir(_currentUser));
            SecurityCameraData.SaveAll(_cameras, path);
        }

        // ==================== HELPERS ====================
        private static int FindCameraIndex(string id)
        {
            // This is a linear scan that returns the first matching Id, or -1 when none matches;
            // callers treat -1 as "do nothing".
            for (int i = 0; i < _cameras.Count; i++)
            {
                if (_cameras[i].Id == id) return i;
            }
            return -1;
        }
    }
}

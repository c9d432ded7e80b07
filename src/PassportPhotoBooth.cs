/*
 * Renders a portrait of the local player's avatar into a RawImage and paints an animated
 * falling-column background behind it. TakePassportPhoto is the entry point: it has BoothLogic
 * place the background image as the display's first sibling, then starts a coroutine that waits
 * for the end of the frame and calls CaptureInternal, retrying once on failure. CaptureInternal
 * moves the avatar onto a dedicated layer and forces its renderers on. It then renders the avatar
 * with a hidden camera into a shared RenderTexture, restores the saved state and assigns that
 * texture to the display. The background is a small texture written on the CPU, which a separate
 * coroutine steps and repaints about twelve times a second while its image is active. All rig,
 * texture and animation state is static, so every booth shares one camera, one portrait texture
 * and one background.
 */
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.AvatarFramework;

namespace DradeNor
{
    /// <summary>
    /// Component that UI code calls into; it holds no state of its own and hands all the work to
    /// BoothLogic.
    /// </summary>
    public class PassportPhotoBooth : MonoBehaviour
    {
        /// <summary>
        /// Takes the native object pointer, as Il2CppInterop requires for managed types that live
        /// on the IL2CPP side.
        /// </summary>
        public PassportPhotoBooth(System.IntPtr ptr) : base(ptr)
        {
        }

        /// <summary>
        /// Returns at once; the photo appears only when the started coroutine succeeds, and until
        /// then the display keeps whatever texture it already had.
        /// </summary>
        public void TakePassportPhoto(RawImage targetDisplay)
        {
            if (targetDisplay == null)
            {
                DabLogger.Minor(DabLogger.LogModule.UI, "TakePassportPhoto called with null RawImage.");
                return;
            }

            // The background is set up before the capture starts, and it stays in place even if
            // both capture attempts later fail.
            BoothLogic.EnsureUIBackground(targetDisplay);
            MelonCoroutines.Start(BoothLogic.CaptureRoutine(targetDisplay));
        }
    }

    /// <summary>
    /// Static, so the camera, portrait texture and background survive across calls and are shared
    /// by every PassportPhotoBooth.
    /// </summary>
    public static class BoothLogic
    {
        // Pre-allocate render rig 
        private static Camera _photoCam;
        /// <summary>
        /// Created together with _photoCam in EnsureCamera and kept across scene loads.
        /// </summary>
        private static GameObject _camGO;
        /// <summary>
        /// Every display that has received a photo points at this same texture, so a later capture
        /// changes what all of them show.
        /// </summary>
        private static RenderTexture _passportTexture;

        // --- Animated UI background (painted by script) ---
        private static Texture2D _bgTexture;
        /// <summary>
        /// Only the most recently created background image is tracked; AnimateLoop stops once this
        /// reference is destroyed.
        /// </summary>
        private static RawImage _uiBgImage;
        /// <summary>
        /// Set before initialization is attempted, so a failed init is never retried and _bgTexture
        /// stays null from then on.
        /// </summary>
        private static bool _bgInitialized;
        /// <summary>
        /// Handle returned by MelonCoroutines.Start; null whenever no AnimateLoop is running.
        /// </summary>
        private static object _animCoroutine;

        // Dedicated layer used only for the portrait render.
        private const int PortraitLayer = 30; 

        // How harshly or loosely to crop the head.
        private const float FACE_DISTANCE = 1.100f;
        /// <summary>
        /// World units added above the eye or head position to get the aim point.
        /// </summary>
        private const float UP_OFFSET = 0.080f;
        /// <summary>
        /// Vertical degrees; at FACE_DISTANCE 1.1 the frame spans about 2 × 1.1 × tan(15°) ≈ 0.59
        /// world units top to bottom.
        /// </summary>
        private const float PORTRAIT_FOV = 30f;

        // Performance: 512x512 is plenty for passport photo UI.
        private const int TEX_SIZE = 512;
        private const bool DEBUG_LOG = true; 
        /// <summary>
        /// Written in step 3 of CaptureInternal and read by RestoreVisibility, so those two calls
        /// must stay in that order.
        /// </summary>
        private static bool _wasVisibleToLocal;

        // --- Matrix rain state (alloc-free after init) ---
        private const int BG_SIZE = 128;                    // small internal texture
        private const int NUM_COLUMNS = 22;                 // rain streams
        /// <summary>
        /// AnimateLoop waits 1 / 12 ≈ 0.083 s between frames.
        /// </summary>
        private const float ANIM_FPS = 12f;                 // animation frame rate

        /// <summary>
        /// State of one falling stream, in background-texture pixel units.
        /// </summary>
        private struct MatrixColumn
        {
            public int X;
            /// <summary>
            /// Float so that fractional speeds add up over steps; it is truncated to a whole row
            /// only when drawn.
            /// </summary>
            public float HeadY;
            public int Length;
            public float Speed;
            public float Brightness;
            public int Width;
        }

        /// <summary>
        /// Fixed at NUM_COLUMNS entries; spent columns are overwritten in place, so the array is
        /// never resized.
        /// </summary>
        private static MatrixColumn[] _columns;
        /// <summary>
        /// Reused 128 × 128 = 16384 entry buffer that each frame is written into before upload.
        /// </summary>
        private static Color[] _pixels;
        private static System.Random _rng;

        // ------------------------------------------------------------------
        //  PUBLIC API
        // ------------------------------------------------------------------
        public static void EnsureUIBackground(RawImage avatarDisplay)
        {
            // Runs only on the first call; later calls return straight away.
            InitBackground();

            // Null here means initialization failed, so no background is ever shown.
            if (_bgTexture == null)
                return;

            // If already set up under this display, just make sure it's animating. One under an
            // older display, whose app was rebuilt and is destroyed at the end of the frame, is replaced.
            if (_uiBgImage != null && _uiBgImage.gameObject != null && _uiBgImage.transform.parent == avatarDisplay.transform.parent)
            {
                StartAnimation();
                return;
            }

            try
            {
                // The new image is made a sibling of the photo display, not its child, so the
                // display's own texture changes do not affect it.
                GameObject bgGo = new GameObject("PassportBg");
                bgGo.transform.SetParent(
                    avatarDisplay.transform.parent, false);
                // Index 0 makes the parent draw it first, which places it behind the avatar photo.
                bgGo.transform.SetSiblingIndex(0);

                _uiBgImage = bgGo.AddComponent<RawImage>();
                _uiBgImage.texture = _bgTexture;
                _uiBgImage.color = Color.white;
                // Turning raycasts off lets clicks pass through the background to the controls
                // above it.
                _uiBgImage.raycastTarget = false;

                RectTransform rt = bgGo.GetComponent<RectTransform>();
                // Anchors at 0 and 1 with zero offsets stretch the image to fill its parent
                // exactly.
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;

                StartAnimation();
                DabLogger.Info(DabLogger.LogModule.UI,
                    "Animated matrix background created.");
            }
            catch (System.Exception ex)
            {
                // A failure is only logged; the photo capture still goes ahead without a
                // background.
                DabLogger.Minor(DabLogger.LogModule.UI,
                    "Failed to create UI background: " + ex.Message);
            }
        }

        // ------------------------------------------------------------------
        //  INITIALIZATION
        // ------------------------------------------------------------------
        private static void InitBackground()
        {
            if (_bgInitialized)
                return;

            _bgInitialized = true;
            try
            {
                // 128 × 128 RGBA32 with no mipmaps; bilinear filtering smooths it when it is
                // stretched over the larger UI area.
                _bgTexture = new Texture2D(BG_SIZE, BG_SIZE,
                    TextureFormat.RGBA32, false);
                _bgTexture.wrapMode = TextureWrapMode.Clamp;
                _bgTexture.filterMode = FilterMode.Bilinear;
                // Keeps the texture alive across scene loads, matching the static field that holds
                // it.
                Object.DontDestroyOnLoad(_bgTexture);

                _pixels = new Color[BG_SIZE * BG_SIZE];
                _rng = new System.Random();

                _columns = new MatrixColumn[NUM_COLUMNS];
                for (int i = 0; i < NUM_COLUMNS; i++)
                    _columns[i] = SpawnColumn();

                // Paints one frame right away so the texture has content before the first
                // animation tick.
                RenderMatrixFrame();

                DabLogger.Info(DabLogger.LogModule.UI,
                    "Matrix background initialized.");
            }
            catch (System.Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.UI,
                    "Failed to init matrix background: " + ex.Message);
                // Clearing the texture makes EnsureUIBackground and RenderMatrixFrame skip all
                // background work.
                _bgTexture = null;
            }
        }

        /// <summary>
        /// Ranges: X 0..127, HeadY 128..191 (so the stream starts above the top row), Length 25..95
        /// rows, Speed 1.5..4.5 rows per step, Brightness 0.12..0.34, Width 1 or 2 pixels.
        /// </summary>
        private static MatrixColumn SpawnColumn()
        {
            return new MatrixColumn
            {
                X = _rng.Next(0, BG_SIZE),
                HeadY = BG_SIZE + _rng.Next(0, 64),
                Length = _rng.Next(25, 96),
                Speed = 1.5f + (float)_rng.NextDouble() * 3f,
                Brightness = 0.12f + (float)_rng.NextDouble() * 0.22f,
                Width = _rng.Next(1, 3)
            };
        }

        /// <summary>
        /// Repaints the whole buffer from scratch on each call, so nothing carries over between
        /// frames; the motion comes only from the column state that StepColumns changes.
        /// </summary>
        private static void RenderMatrixFrame()
        {
            if (_pixels == null || _bgTexture == null)
                return;

            // 1) Dark base gradient (pure BG)
            for (int y = 0; y < BG_SIZE; y++)
            {
                // Colour rises linearly with the row, e.g. y = 64 gives t = 0.5 and the colour
                // (0.0225, 0.0375, 0.055).
                float t = (float)y / BG_SIZE;
                float r = Mathf.Lerp(0.015f, 0.030f, t);
                float g = Mathf.Lerp(0.025f, 0.050f, t);
                float b = Mathf.Lerp(0.040f, 0.070f, t);

                for (int x = 0; x < BG_SIZE; x++)
                    _pixels[y * BG_SIZE + x] = new Color(r, g, b, 1f);
            }

            // 2) Matrix columns (single render pass)
            for (int ci = 0; ci < _columns.Length; ci++)
            {
                // A ref to the array element reads the column in place instead of copying the
                // struct.
                ref MatrixColumn c = ref _columns[ci];
                int headRow = (int)c.HeadY;

                for (int i = 0; i < c.Length; i++)
                {
                    // Trail pixels occupy the rows below the head row; rows outside 0..127 are
                    // skipped, which hides a stream that is still above the top or has run off the
                    // bottom.
                    int row = headRow - i;
                    if (row < 0 || row >= BG_SIZE)
                        continue;

                    // Cubic falloff along the trail, e.g. Length 50, i = 25 gives (1 − 0.5)³ =
                    // 0.125, times Brightness 0.2 = 0.025 added intensity.
                    float trailT = (float)i / c.Length;
                    float brightness = Mathf.Pow(1f - trailT, 3f) * c.Brightness;

                    // Head gets a brighter, cyan-shifted glow
                    bool isHead = (i < 2);

                    // Draws Width adjacent pixels to the right of X, skipping any that fall past
                    // the right edge.
                    for (int w = 0; w < c.Width; w++)
                    {
                        int x = c.X + w;
                        if (x < 0 || x >= BG_SIZE)
                            continue;

                        int idx = row * BG_SIZE + x;
                        // Colours are added onto the gradient and any earlier columns, so
                        // overlapping streams get brighter; the values are clamped only in the
                        // vignette pass.
                        Color col = _pixels[idx];

                        // Additive bloom
                        if (isHead)
                        {
                            // Head: near-white/cyan
                            col.r += brightness * 0.8f;
                            // The first two rows (i = 0 and 1) are weighted more towards green and
                            // blue than the trail, giving the brighter head.
                            col.g += brightness * 1.5f;
                            col.b += brightness * 0.9f;
                        }
                        else
                        {
                            // Trail: matrix green
                            col.r += brightness * 0.10f;
                            col.g += brightness * 0.90f;
                            col.b += brightness * 0.30f;
                        }

                        // The struct copy must be written back, or the change would be lost.
                        _pixels[idx] = col;
                    }

                    // 3) Subtle central glow along the column (random sparkle)
                    if (!isHead && _rng.NextDouble() < 0.06)
                    {
                        // About a 6 % chance per trail row per frame; it brightens only the pixel
                        // at X, so a two-pixel column sparkles on its left pixel alone.
                        int centerIdx = row * BG_SIZE + c.X;
                        // Keeps the computed index inside the 16384-entry buffer.
                        if (centerIdx >= 0 && centerIdx < _pixels.Length)
                        {
                            Color cc = _pixels[centerIdx];
                            float boost = brightness * 2f;
                            cc.r += boost * 0.4f;
                            cc.g += boost * 1.3f;
                            cc.b += boost * 0.5f;
                            _pixels[centerIdx] = cc;
                        }
                    }
                }
            }

            // 4) Standard soft vignette to match the avatar container
            float cx = BG_SIZE / 2f;
            float cy = BG_SIZE / 2f;
            // With cx = 64 the full-darkening radius is 74.24 pixels, so the corners (about 90.5
            // away) are clamped to the maximum.
            float maxD = cx * 1.16f;

            for (int y = 0; y < BG_SIZE; y++)
            {
                for (int x = 0; x < BG_SIZE; x++)
                {
                    float dist = Mathf.Sqrt(
                        (x - cx) * (x - cx) + (y - cy) * (y - cy));
                    // Example: at distance 37.12, 37.12 / 74.24 = 0.5, squared to 0.25, giving
                    // mult = 1 − 0.1625 = 0.8375; the centre keeps 1.0 and the corners drop to
                    // 0.35.
                    float vignette = Mathf.Clamp01(dist / maxD);
                    vignette *= vignette;
                    float mult = 1f - vignette * 0.65f;

                    int i = y * BG_SIZE + x;
                    Color col = _pixels[i];
                    // Clamping here also caps any over-bright additive sums at 1.
                    col.r = Mathf.Clamp01(col.r * mult);
                    col.g = Mathf.Clamp01(col.g * mult);
                    col.b = Mathf.Clamp01(col.b * mult);
                    _pixels[i] = col;
                }
            }

            // SetPixels fills the CPU copy and Apply uploads it to the GPU; without Apply the
            // on-screen image would not change.
            _bgTexture.SetPixels(_pixels);
            _bgTexture.Apply();
        }

        /// <summary>
        /// Moves each head down by its speed; once the entire trail is below row 0 the column is
        /// replaced by a fresh one above the top.
        /// </summary>
        private static void StepColumns()
        {
            for (int i = 0; i < _columns.Length; i++)
            {
                _columns[i].HeadY -= _columns[i].Speed;
                // Example: HeadY 128, Length 40, Speed 2 needs HeadY below −40, i.e. 85 steps,
                // about 7 s at 12 fps, before it respawns.
                if (_columns[i].HeadY + _columns[i].Length < 0f)
                    _columns[i] = SpawnColumn();
            }
        }

        // ------------------------------------------------------------------
        //  ANIMATION CONTROL
        // ------------------------------------------------------------------
        private static void StartAnimation()
        {
            // Guards against running two loops at once, which would step the columns twice as
            // fast.
            if (_animCoroutine != null)
                return;
            _animCoroutine = MelonCoroutines.Start(AnimateLoop());
        }

        /// <summary>
        /// Cancels the running loop and clears the handle so StartAnimation can start a new one.
        /// </summary>
        public static void StopAnimation()
        {
            if (_animCoroutine != null)
            {
                MelonCoroutines.Stop(_animCoroutine);
                _animCoroutine = null;
            }
        }

        private static IEnumerator AnimateLoop()
        {
            // One WaitForSeconds of 1 / 12 s is created once and reused for every yield.
            float interval = 1f / ANIM_FPS;
            var wait = new WaitForSeconds(interval);

            while (true)
            {
                // Unity's null check also catches a destroyed image; clearing the handle here lets
                // a later EnsureUIBackground start a new loop.
                if (_uiBgImage == null || _uiBgImage.gameObject == null)
                {
                    _animCoroutine = null;
                    yield break;
                }

                // While the image is hidden the columns are frozen rather than advanced, but the
                // loop keeps polling.
                if (_uiBgImage.gameObject.activeInHierarchy)
                {
                    StepColumns();
                    RenderMatrixFrame();
                }

                yield return wait;
            }
        }

        // ------------------------------------------------------------------
        //  CAPTURE ROUTINE
        // ------------------------------------------------------------------
        public static System.Collections.IEnumerator CaptureRoutine(
            RawImage display)
        {
            // Let the UI and player state settle after the click.
            yield return null;
            // Waits one frame and then for the end of the next rendered frame, so the capture runs
            // after the UI and avatar have updated.
            yield return new WaitForEndOfFrame();

            // A thrown exception is treated like a false result and leads to the retry.
            bool ok = false;
            try { ok = CaptureInternal(display); }
            catch (System.Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.UI,
                    "Passport photo capture crashed:\n" + ex);
            }

            // One safe retry if the first attempt failed (e.g. mesh not 
            // ready yet).
            if (!ok)
            {
                // The retry waits through the same frame sequence before trying again; at most two
                // attempts are made per call.
                DabLogger.Minor(DabLogger.LogModule.UI,
                    "First capture attempt failed, retrying...");
                yield return null;
                yield return new WaitForEndOfFrame();

                try { ok = CaptureInternal(display); }
                catch (System.Exception ex)
                {
                    DabLogger.Critical(DabLogger.LogModule.UI,
                        "Passport photo retry crashed:\n" + ex);
                }

                if (!ok)
                    DabLogger.Minor(DabLogger.LogModule.UI,
                        "Passport photo capture failed after retry.");
            }
        }

        // Returns true when a frame was actually rendered into the display.
        private static bool CaptureInternal(RawImage display)
        {
            // Makes sure the render texture and camera exist before anything below uses them.
            EnsureCamera();

            // --------------------------------------------------------------------
            // 1. RESOLVE LOCAL PLAYER AND AVATAR
            //    Use ONLY local-player APIs. Do not scan for RemotePlayer.
            // --------------------------------------------------------------------
            Player localPlayer = null;
            // Any exception while reading the player is swallowed and handled as a null player.
            try { localPlayer = Player.Local; }
            catch { /* fall through to null check */ }

            if (localPlayer == null)
            {
                DabLogger.Critical(DabLogger.LogModule.UI,
                    "Player.Local is null.");
                return false;
            }

            // A missing avatar aborts before any avatar state is changed, so nothing needs
            // restoring yet.
            Il2CppScheduleOne.AvatarFramework.Avatar avatar = null;
            try { avatar = localPlayer.Avatar; }
            catch { }

            if (avatar == null)
            {
                DabLogger.Critical(DabLogger.LogModule.UI,
                    "Player avatar is null.");
                return false;
            }

            // --------------------------------------------------------------------
            // 2. FIND HEAD POSITION (do NOT parent the camera)
            //    Read the head world position, then set 
            //    camera.transform.position directly.
            // --------------------------------------------------------------------
            Transform headT = null;
            // Uses the avatar's own head bone first and searches by name only if it is null or
            // cannot be read.
            try { headT = avatar.HeadBone; }
            catch { }

            if (headT == null)
            {
                headT = FindHeadBoneFallback(avatar);
            }

            if (headT == null)
            {
                DabLogger.Critical(DabLogger.LogModule.UI,
                    "Could not find head bone.");
                return false;
            }

            // The head bone position is the default aim; the eye transform replaces it when it
            // exists.
            Vector3 headPos = headT.position;
            try
            {
                if (avatar.Eyes != null && avatar.Eyes.transform != null)
                {
                    // Aim at eyes when available.
                    headPos = avatar.Eyes.transform.position;
                }
            }
            catch { }

            // --------------------------------------------------------------------
            // 3. DISABLE VISIBILITY-RELATED OCCLUSION
            // --------------------------------------------------------------------
            _wasVisibleToLocal = false;
            try
            {
                // Only an avatar that was hidden from the local player is switched on;
                // RestoreVisibility hides it again afterwards.
                _wasVisibleToLocal = localPlayer.avatarVisibleToLocalPlayer;
                if (!_wasVisibleToLocal)
                    localPlayer.SetVisibleToLocalPlayer(true);
            }
            catch { }

            // --------------------------------------------------------------------
            // 4. FORCE RENDER STATE + LAYER OVERRIDE
            // --------------------------------------------------------------------
            GameObject avatarRoot = ((Component)avatar).gameObject;

            // 4a. Layer override for every child
            Transform[] allChildren =
                avatarRoot.GetComponentsInChildren<Transform>(true);
            // Remembers each transform's own layer so the avatar's mixed layers come back exactly.
            var originalLayers =
                new Dictionary<Transform, int>(allChildren.Length);

            for (int i = 0; i < allChildren.Length; i++)
            {
                Transform t = allChildren[i];
                if (t == null)
                    continue;

                // Moving every child, inactive ones included, onto the portrait layer lets the
                // camera's culling mask isolate the avatar from the rest of the scene.
                originalLayers[t] = t.gameObject.layer;
                t.gameObject.layer = PortraitLayer;
            }

            // 4b. Renderer enable + shadow mode (saved individually)
            Renderer[] renderers =
                avatarRoot.GetComponentsInChildren<Renderer>(true);
            // Without renderers there is nothing to draw, so the layer and visibility changes are
            // undone before reporting failure.
            if (renderers == null || renderers.Length == 0)
            {
                RestoreLayers(originalLayers);
                RestoreVisibility(localPlayer);
                return false;
            }

            var states =
                new System.Collections.Generic.List<RendererState>(
                    renderers.Length);

            // Enabled state and shadow mode are saved before being changed, so step 7 can put them
            // back.
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r == null)
                    continue;

                states.Add(new RendererState
                {
                    Renderer = r,
                    WasEnabled = r.enabled,
                    OriginalShadowMode = r.shadowCastingMode
                });

                // Forces the renderer to draw even if the game had switched it off.
                r.enabled = true;
                try { r.forceRenderingOff = false; }
                catch { }

                var skin = r as SkinnedMeshRenderer;
                if (skin != null)
                {
                    skin.shadowCastingMode =
                        UnityEngine.Rendering.ShadowCastingMode.On;
                    // Skinned meshes are set to update while offscreen, because the main camera
                    // may not be looking at the avatar.
                    try { skin.updateWhenOffscreen = true; }
                    catch { }
                }
            }

            // --------------------------------------------------------------------
            // 5. PLACE CAMERA DIRECTLY IN FRONT OF THE FACE
            // --------------------------------------------------------------------
            Vector3 lookAt = headPos + Vector3.up * UP_OFFSET;

            // Uses the player's forward flattened to the horizontal plane; if that leaves almost
            // nothing, e.g. facing straight up, world forward is used instead.
            Vector3 forward = localPlayer.transform.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.001f)
                forward = Vector3.forward;
            forward.Normalize();

            // The camera sits 1.1 units out along the facing direction and looks back at the aim
            // point, so it sees the face head-on.
            Vector3 camPos = lookAt + forward * FACE_DISTANCE;

            _camGO.transform.position = camPos;
            _camGO.transform.rotation =
                Quaternion.LookRotation(lookAt - camPos, Vector3.up);

            // --------------------------------------------------------------------
            // 6. CONFIGURE ISOLATED RENDER PIPELINE
            // --------------------------------------------------------------------
            _photoCam.clearFlags = CameraClearFlags.SolidColor;
            _photoCam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            _photoCam.cullingMask = 1 << PortraitLayer;
            _photoCam.fieldOfView = PORTRAIT_FOV;

            // A single manual render into _passportTexture; the camera is disabled, so it never
            // renders on its own.
            _photoCam.Render();

            // --------------------------------------------------------------------
            // 7. RESTORE RENDERER STATE
            // --------------------------------------------------------------------
            for (int i = 0; i < states.Count; i++)
            {
                // Renderers destroyed during the capture are skipped.
                RendererState s = states[i];
                if (s.Renderer == null)
                    continue;

                s.Renderer.enabled = s.WasEnabled;
                s.Renderer.shadowCastingMode = s.OriginalShadowMode;
            }

            // Layers and visibility are restored last, after the renderers.
            RestoreLayers(originalLayers);
            RestoreVisibility(localPlayer);

            // --------------------------------------------------------------------
            // 8. PRODUCT UI UPDATE (only after successful render)
            // --------------------------------------------------------------------
            display.texture = _passportTexture;
            // A white tint shows the render unmodified.
            display.color = Color.white;

            // Hides a child named PlaceholderText if the display has one; a missing child is
            // ignored.
            Transform ph = display.transform.Find("PlaceholderText");
            if (ph != null)
                ph.gameObject.SetActive(false);

            DabLogger.Info(DabLogger.LogModule.UI,
                "Passport photo captured successfully.");
            // Reaching here means a frame was rendered and shown, which ends CaptureRoutine
            // without a retry.
            return true;
        }

        // ------------------------------------------------------------------
        // CAMERA SETUP
        // ------------------------------------------------------------------
        private static void EnsureCamera()
        {
            // A 512 × 512 target with a 24-bit depth buffer and 2× antialiasing, created once and
            // reused by every capture.
            if (_passportTexture == null)
            {
                _passportTexture = new RenderTexture(TEX_SIZE, TEX_SIZE, 24);
                _passportTexture.antiAliasing = 2;
                _passportTexture.Create();

            }

            if (_camGO == null)
            {
                _camGO = new GameObject("DopeBank_PassportCam");
                Object.DontDestroyOnLoad(_camGO);
                _photoCam = _camGO.AddComponent<Camera>();
                // Disabled so it renders only when Render is called explicitly.
                _photoCam.enabled = false;

                // The texture must exist before this assignment, which is why it is created first
                // above.
                _photoCam.targetTexture = _passportTexture;
                _photoCam.clearFlags = CameraClearFlags.SolidColor;
                _photoCam.backgroundColor = new Color(0, 0, 0, 0);
                _photoCam.fieldOfView = PORTRAIT_FOV;
                _photoCam.nearClipPlane = 0.01f;
                // A range of 0.01 to 10 units easily covers the 1.1-unit face distance while
                // dropping distant scenery.
                _photoCam.farClipPlane = 10.0f;
                _photoCam.cullingMask = 1 << PortraitLayer;
                _photoCam.allowHDR = false;
                _photoCam.allowMSAA = true;
            }
        }

        /// <summary>
        /// Skips transforms destroyed since they were recorded.
        /// </summary>
        private static void RestoreLayers(
            Dictionary<Transform, int> originalLayers)
        {
            foreach (var kv in originalLayers)
            {
                if (kv.Key != null)
                    kv.Key.gameObject.layer = kv.Value;
            }
        }

        /// <summary>
        /// Relies on _wasVisibleToLocal from the same capture; errors from the game call are
        /// swallowed.
        /// </summary>
        private static void RestoreVisibility(Player localPlayer)
        {
            try
            {
                if (!_wasVisibleToLocal && localPlayer != null)
                    localPlayer.SetVisibleToLocalPlayer(false);
            }
            catch { }
        }

        /// <summary>
        /// Searches Armature, then BodyContainer, then the avatar's own transform, including
        /// inactive children.
        /// </summary>
        private static Transform FindHeadBoneFallback(
            Il2CppScheduleOne.AvatarFramework.Avatar avatar)
        {
            Transform searchRoot = null;
            try { searchRoot = avatar.Armature; }
            catch { }
            if (searchRoot == null)
            {
                try { searchRoot = avatar.BodyContainer; }
                catch { }
            }
            if (searchRoot == null)
                searchRoot = ((Component)avatar).transform;

            Transform[] all = searchRoot.GetComponentsInChildren<Transform>(
                true);

            Transform bestMatch = null;
            for (int i = 0; i < all.Length; i++)
            {
                Transform t = all[i];
                if (t == null)
                    continue;

                // Names are compared in lowercase, so "Head" and "HEAD" both match exactly.
                string n = ((UnityEngine.Object)t).name.ToLowerInvariant();

                // Prefer exact "head" bone names first.
                if (n == "head")
                    return t;

                // Otherwise keep a partial match but skip obvious 
                // accessories.
                if (n.Contains("head") &&
                    !n.Contains("headband") &&
                    !n.Contains("headset") &&
                    !n.Contains("headphone") &&
                    !n.Contains("headwear") &&
                    !n.Contains("overhead"))
                {
                    // The last partial match in traversal order wins, e.g. "head_top" matches
                    // while "headband" is skipped; an exact "head" anywhere still returns first.
                    bestMatch = t;
                }
            }

            // Null when nothing matched, which makes CaptureInternal give up.
            return bestMatch;
        }

        // ------------------------------------------------------------------
        // HELPER STRUCT
        // ------------------------------------------------------------------
        private struct RendererState
        {
            /// <summary>
            /// One saved entry per renderer: the component with its enabled flag and shadow mode
            /// from before the capture.
            /// </summary>
            public Renderer Renderer;
            public bool WasEnabled;
            public UnityEngine.Rendering.ShadowCastingMode 
                OriginalShadowMode;
        }
    }
}

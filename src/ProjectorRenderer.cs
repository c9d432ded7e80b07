using System;
using System.IO;
using Il2CppInterop.Runtime;
using MelonLoader;
using UnityEngine;
using UnityEngine.Video;
using UnityEngine.Rendering;

namespace DradeNor
{
    /// <summary>
    /// Handles rendering and playback of the projector video
    /// </summary>
    public class ProjectorRenderer : MonoBehaviour
    {
        /// <summary>
        /// Created in Initialize and destroyed in Cleanup; every public member null-checks it so
        /// calls before Initialize or after Cleanup do nothing.
        /// </summary>
        private VideoPlayer _videoPlayer;
        private AudioSource _audioSource;
        private RenderTexture _renderTexture;
        private GameObject _projectionQuad;
        private MeshRenderer _quadRenderer;
        /// <summary>
        /// The converted delegates are kept in fields so Cleanup can unsubscribe the exact
        /// instances that were subscribed.
        /// </summary>
        private VideoPlayer.EventHandler _prepareAction;
        private VideoPlayer.ErrorEventHandler _errorAction;
        private VideoPlayer.EventHandler _loopAction;
        private bool _isInitialized = false;
        private string _currentVideoPath = null;
        private Vector3 _projectorPosition;
        private Vector3 _projectorForward;
        /// <summary>
        /// Set by LoadVideo and cleared by Tick once the player reports prepared or the timeout
        /// passes.
        /// </summary>
        private bool _waitingForPrepare = false;
        /// <summary>
        /// Seconds spent waiting for the current Prepare call; reset on every LoadVideo so each
        /// load gets the full PREPARE_TIMEOUT_MAX.
        /// </summary>
        private float _prepareTimeout = 0f;
        private const float PREPARE_TIMEOUT_MAX = 30f;
        private bool _projectionActive = false;
        private float _verticalOffset = 0f;
        private float _horizontalOffset = 0f;
        /// <summary>
        /// The ray and the fallback quad start this far above the projector base position.
        /// </summary>
        private const float LENS_HEIGHT_OFFSET = 1.1f;
        private float _maxDistance = 25f;
        private float _scaleMultiplier = 1f;
        private float _depthOffset = 5f; // Distance to project wall in front of projector
        /// <summary>
        /// Accumulates frame time; reset to zero rather than reduced, so any overshoot past the
        /// interval is dropped.
        /// </summary>
        private float _projectionUpdateTimer = 0f;
        /// <summary>
        /// At 0.05 s the quad is repositioned at most 20 times a second, so moving the projector
        /// shows up with up to one interval of lag.
        /// </summary>
        private const float PROJECTION_UPDATE_INTERVAL = 0.05f; // 20Hz instead of every frame
        
        // Unity methods - Il2Cpp constructor
        public ProjectorRenderer(IntPtr ptr) : base(ptr) { }

        /// <summary>
        /// Returns whether video is currently playing
        /// </summary>
        public bool IsPlaying => _videoPlayer != null && _videoPlayer.isPlaying;

        /// <summary>
        /// Returns whether video is prepared and ready
        /// </summary>
        public bool IsPrepared => _videoPlayer != null && _videoPlayer.isPrepared;

        /// <summary>
        /// Gets/sets looping state
        /// </summary>
        public bool IsLooping
        {
            get => _videoPlayer != null && _videoPlayer.isLooping;
            set
            {
                if (_videoPlayer != null)
                {
                    _videoPlayer.isLooping = value;
                }
            }
        }

        /// <summary>
        /// Gets current playback time in seconds
        /// </summary>
        public double CurrentTime => _videoPlayer?.time ?? 0;

        /// <summary>
        /// Gets total video length in seconds
        /// </summary>
        public double Duration => _videoPlayer?.length ?? 0;

        /// <summary>
        /// Gets/sets audio volume (0-1)
        /// </summary>
        public float Volume
        {
            // With no audio source the getter reports full volume, even though nothing plays.
            get => _audioSource?.volume ?? 1f;
            set
            {
                if (_audioSource != null)
                {
                    _audioSource.volume = Mathf.Clamp01(value);
                }
            }
        }

        /// <summary>
        /// Gets/sets the projection scale multiplier (0.1 to 20.0)
        /// </summary>
        public float ScaleMultiplier
        {
            get => _scaleMultiplier;
            // Keep this range in step with ProjectorStore.UpdateProjectorScale, which clamps to
            // the same 0.1 to 20.
            set => _scaleMultiplier = Mathf.Clamp(value, 0.1f, 20f);
        }

        /// <summary>
        /// Gets/sets vertical offset (-10.0 to 10.0)
        /// </summary>
        public float VerticalOffset
        {
            get => _verticalOffset;
            set => _verticalOffset = Mathf.Clamp(value, -10f, 10f);
        }

        /// <summary>
        /// Gets/sets horizontal offset (-10.0 to 10.0)
        /// </summary>
        public float HorizontalOffset
        {
            get => _horizontalOffset;
            set => _horizontalOffset = Mathf.Clamp(value, -10f, 10f);
        }

        /// <summary>
        /// Gets/sets the depth offset - distance to project wall IN FRONT of projector
        /// Higher values = wall appears further away (larger screen)
        /// </summary>
        public float DepthOffset
        {
            get => _depthOffset;
            // Range 1 to 25 matches ProjectorStore.UpdateProjectorDepthOffset; it only matters
            // when the forward ray hits nothing.
            set => _depthOffset = Mathf.Clamp(value, 1f, 25f);
        }

        /// <summary>
        /// Returns whether projection is currently on a wall
        /// </summary>
        public bool IsProjectingOnWall => _projectionActive && _projectionQuad != null && _projectionQuad.activeSelf;

        /// <summary>
        /// Returns the maximum allowed scale multiplier for the target wall
        /// </summary>
        public float GetMaxScaleForWall()
        {
            // When projecting on a wall, allow anything from 0.1x to 20x
            // The raycast handles wall detection, so we don't need to predict wall distance here
            return 20f; // Maximum allowed scale
        }

        /// <summary>
        /// Initializes the video player and rendering components
        /// </summary>
        public void Initialize()
        {
            // Repeat calls return early, so no second set of components, texture or quad is
            // created.
            if (_isInitialized) return;

            // Create render texture for video output
            _renderTexture = new RenderTexture(1920, 1080, 0, RenderTextureFormat.ARGB32);
            // Fixed 1920x1080 target; videos of other sizes or aspect ratios are scaled into it.
            _renderTexture.Create();

            // Create audio source with 3D spatial audio (like TV)
            _audioSource = gameObject.AddComponent<AudioSource>();
            _audioSource.playOnAwake = false;
            _audioSource.spatialBlend = 1f; // Full 3D
            _audioSource.minDistance = 1f;
            // With linear rolloff the sound fades to silence at 25 units, near the default
            // _maxDistance.
            _audioSource.maxDistance = 25f;
            _audioSource.rolloffMode = AudioRolloffMode.Linear;
            _audioSource.volume = 1f;

            // Create VideoPlayer component
            _videoPlayer = gameObject.AddComponent<VideoPlayer>();
            _videoPlayer.playOnAwake = false;
            _videoPlayer.renderMode = VideoRenderMode.RenderTexture;
            _videoPlayer.targetTexture = _renderTexture;
            _videoPlayer.audioOutputMode = VideoAudioOutputMode.AudioSource;
            // Track 0 only goes to this source; other audio tracks in the file are not routed.
            _videoPlayer.SetTargetAudioSource(0, _audioSource);
            _videoPlayer.isLooping = true;

            // Create delegates BEFORE assigning to events
            _prepareAction = DelegateSupport.ConvertDelegate<VideoPlayer.EventHandler>(
                (Action<VideoPlayer>)OnVideoPrepared);
            // Il2Cpp events need Il2Cpp delegate types, so the managed methods are converted
            // before they can be attached.
            _errorAction = DelegateSupport.ConvertDelegate<VideoPlayer.ErrorEventHandler>(
                (Action<VideoPlayer, string>)OnVideoError);
            _loopAction = DelegateSupport.ConvertDelegate<VideoPlayer.EventHandler>(
                (Action<VideoPlayer>)OnLoopPointReached);

            // Assign delegates
            _videoPlayer.prepareCompleted += _prepareAction;
            _videoPlayer.errorReceived += _errorAction;
            _videoPlayer.loopPointReached += _loopAction;

            // Create the projection quad
            CreateProjectionQuad();

            // Set only after the quad exists, so Tick never runs UpdateProjection against a
            // half-built renderer.
            _isInitialized = true;
            DabLogger.Info(DabLogger.LogModule.INIT, "[Projector] ProjectorRenderer initialized.");
        }

        /// <summary>
        /// Creates a quad for video projection on walls
        /// </summary>
        private void CreateProjectionQuad()
        {
            // Create a quad to project onto walls
            _projectionQuad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            _projectionQuad.name = "VideoProjectionQuad";
            // Stays hidden until UpdateProjection runs with an active projection.
            _projectionQuad.SetActive(false); // Start hidden

            // Remove collider (we don't want to interact with it)
            var collider = _projectionQuad.GetComponent<Collider>();
            if (collider != null)
            {
                // Without this the primitive's collider would block the forward raycast in
                // UpdateProjection and the quad would follow its own surface.
                UnityEngine.Object.Destroy(collider);
            }

            _quadRenderer = _projectionQuad.GetComponent<MeshRenderer>();

            // Create unlit material that displays video (self-illuminated, visible in dark areas)
            var shader = Shader.Find("Unlit/Texture");
            // Shaders are tried in order; if none is found the quad keeps its default material and
            // shows no video.
            if (shader == null)
            {
                shader = Shader.Find("Universal Render Pipeline/Unlit");
            }
            if (shader == null)
            {
                shader = Shader.Find("Sprites/Default"); // Fallback
            }

            if (shader != null)
            {
                var material = new Material(shader);
                material.mainTexture = _renderTexture;
                _quadRenderer.material = material;
            }

            // Set initial scale
            _projectionQuad.transform.localScale = new Vector3(1.6f, 0.9f, 1f);

            DabLogger.Info(DabLogger.LogModule.INIT, "[Projector] Projection quad created.");
        }

        /// <summary>
        /// Cleans up all resources
        /// </summary>
        public void Cleanup()
        {
            // Stop runs first, while the player still exists, so playback halts and the playing
            // flag in the store is cleared.
            Stop();

            if (_videoPlayer != null)
            {
                // Remove delegates
                if (_prepareAction != null)
                {
                    _videoPlayer.prepareCompleted -= _prepareAction;
                }
                if (_errorAction != null)
                {
                    _videoPlayer.errorReceived -= _errorAction;
                }
                if (_loopAction != null)
                {
                    _videoPlayer.loopPointReached -= _loopAction;
                }
                
                UnityEngine.Object.Destroy(_videoPlayer);
                _videoPlayer = null;
            }
            
            _prepareAction = null;
            _errorAction = null;
            _loopAction = null;

            if (_audioSource != null)
            {
                UnityEngine.Object.Destroy(_audioSource);
                _audioSource = null;
            }

            if (_renderTexture != null)
            {
                // Release frees the GPU memory right away; Destroy then removes the texture
                // object.
                _renderTexture.Release();
                UnityEngine.Object.Destroy(_renderTexture);
                _renderTexture = null;
            }

            if (_projectionQuad != null)
            {
                UnityEngine.Object.Destroy(_projectionQuad);
                _projectionQuad = null;
                // The renderer belongs to the quad, so only the reference needs clearing.
                _quadRenderer = null;
            }

            // Resetting this allows Initialize to build everything again later.
            _isInitialized = false;
        }

        /// <summary>
        /// Loads a video from file path or URL
        /// </summary>
        public void LoadVideo(string videoPathOrUrl)
        {
            DabLogger.Info(DabLogger.LogModule.UI, "[Projector] LoadVideo called: " + videoPathOrUrl);
            
            if (!_isInitialized || _videoPlayer == null)
            {
                DabLogger.Critical(DabLogger.LogModule.UI, "[Projector] LoadVideo failed: not initialized");
                return;
            }

            if (string.IsNullOrEmpty(videoPathOrUrl))
            {
                DabLogger.Minor(DabLogger.LogModule.UI, "[Projector] Video path/URL is empty");
                return;
            }

            // Stop current playback
            Stop();

            // Recorded before the file check, so a missing local file still replaces the path
            // shown in log messages.
            _currentVideoPath = videoPathOrUrl;

            string videoUrl;

            // Check if it's a URL or local file path
            if (videoPathOrUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                videoPathOrUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // Direct streaming URL
                videoUrl = videoPathOrUrl;
                DabLogger.Info(DabLogger.LogModule.UI, "[Projector] Loading video from URL");
            }
            else
            {
                // Local file
                if (!File.Exists(videoPathOrUrl))
                {
                    DabLogger.Minor(DabLogger.LogModule.UI, "[Projector] Video file not found: " + videoPathOrUrl);
                    return;
                }

                // VideoPlayer needs URL format for local files
                videoUrl = "file:///" + videoPathOrUrl.Replace("\\", "/");
                DabLogger.Info(DabLogger.LogModule.UI, "[Projector] Loading video: " + Path.GetFileName(videoPathOrUrl));
            }

            // Assign URL and prepare - don't check isPrepared here, just wait for Prepared event
            _videoPlayer.url = videoUrl;
            _waitingForPrepare = true;
            _prepareTimeout = 0f;
            // Play is started from Tick when isPrepared turns true, or from the prepareCompleted
            // handler, whichever runs first.
            _videoPlayer.Prepare();
        }

        /// <summary>
        /// Starts video playback
        /// </summary>
        public void Play()
        {
            if (!_isInitialized || _videoPlayer == null) return;

            _videoPlayer.Play();
            // Turning this on lets Tick start positioning and showing the quad.
            _projectionActive = true;
            ProjectorStore.UpdateProjectorPlaying(true);
            DabLogger.Info(DabLogger.LogModule.UI, $"[Projector] Playing. isPlaying={_videoPlayer.isPlaying}");
        }

        /// <summary>
        /// Pauses video playback
        /// </summary>
        public void Pause()
        {
            // Pause leaves _projectionActive set, so the quad stays on the wall showing the paused
            // frame.
            if (_videoPlayer == null) return;
            _videoPlayer.Pause();
            ProjectorStore.UpdateProjectorPlaying(false);
        }

        /// <summary>
        /// Stops video playback
        /// </summary>
        public void Stop()
        {
            if (_videoPlayer == null) return;
            _videoPlayer.Stop();
            _projectionActive = false;
            if (_projectionQuad != null)
            {
                // The quad is hidden right away here; UpdateProjection returns early once the
                // projection is inactive and would not hide it.
                _projectionQuad.SetActive(false);
            }
            ProjectorStore.UpdateProjectorPlaying(false);
        }

        /// <summary>
        /// Toggles play/pause state
        /// </summary>
        public void TogglePlayPause()
        {
            if (_videoPlayer == null) return;

            if (_videoPlayer.isPlaying)
            {
                Pause();
            }
            else
            {
                Play();
            }
        }

        /// <summary>
        /// Seeks to a specific time in seconds
        /// </summary>
        public void Seek(double time)
        {
            if (_videoPlayer == null) return;
            // Clamped to 0 through length; for a stream whose length is reported as 0, every seek
            // lands at 0.
            _videoPlayer.time = Math.Max(0, Math.Min(time, _videoPlayer.length));
        }

        /// <summary>
        /// Seeks relative to current time
        /// </summary>
        public void SeekRelative(double deltaSeconds)
        {
            if (_videoPlayer == null) return;
            Seek(_videoPlayer.time + deltaSeconds);
        }

        /// <summary>
        /// Sets the projector position and orientation
        /// </summary>
        public void SetProjectorTransform(Vector3 position, Vector3 forward)
        {
            _projectorPosition = position;
            // Normalized so the forward-based offsets and the depth distance are measured in world
            // units.
            _projectorForward = forward.normalized;
            
            // Update audio source position to match projector
            if (_audioSource != null)
            {
                _audioSource.transform.position = position;
            }
        }

        /// <summary>
        /// Sets projector FOV and distance for projection calculations
        /// </summary>
        public void SetProjectorSettings(float fov, float maxDistance)
        {
            // Only the distance is stored, clamped to 1 to 50; the fov argument is ignored. The
            // raycast in UpdateProjection uses its own fixed 50.
            _maxDistance = Mathf.Clamp(maxDistance, 1f, 50f);
        }

        /// <summary>
        /// Updates projection quad position: projects on wall that INTERSECTS with projector's forward direction
        /// </summary>
        private void UpdateProjection()
        {
            if (_projectionQuad == null || !_projectionActive) return;

            // Lens position above the projector base
            Vector3 projectorPos = _projectorPosition + Vector3.up * LENS_HEIGHT_OFFSET;

            // Base scale
            float baseWidth = 1.6f;
            float baseHeight = 0.9f;
            
            // Apply scale multiplier
            float scaledWidth = baseWidth * _scaleMultiplier;
            float scaledHeight = baseHeight * _scaleMultiplier;
            
            // Calculate right vector for horizontal offset
            Vector3 projectorRight = Vector3.Cross(Vector3.up, _projectorForward).normalized;
            if (projectorRight.sqrMagnitude < 0.01f)
            {
                projectorRight = Vector3.right;
            }

            // Raycast in projector's forward direction to find intersecting wall
            Vector3 rayOrigin = projectorPos;
            Vector3 rayDirection = _projectorForward;
            // Walls farther than 50 units count as a miss, and the fallback quad at DepthOffset is
            // used.
            float rayDistance = 50f;

            RaycastHit rayHit;
            Vector3 quadPosition;
            Quaternion quadRotation;
            
            // Layer mask ~0 checks every layer; trigger colliders are skipped so only solid
            // surfaces catch the image.
            if (Physics.Raycast(rayOrigin, rayDirection, out rayHit, rayDistance, ~0, QueryTriggerInteraction.Ignore))
            {
                // Hit a wall - project onto that wall
                Vector3 wallNormal = rayHit.normal;
                
                // Calculate wall's right vector for horizontal offset
                Vector3 wallRight = Vector3.Cross(Vector3.up, wallNormal).normalized;
                // On floors and ceilings the normal is near vertical, so the wall has no
                // horizontal right vector and the projector's right is used.
                if (wallRight.sqrMagnitude < 0.01f)
                {
                    wallRight = projectorRight; // Fallback to projector's right
                }
                
                // Position for offset and scale preview
                quadPosition = rayHit.point + wallNormal * 0.02f;
                // Offsets move the quad in world space after the hit, so a large offset can carry
                // it off the wall's edge.
                quadPosition += Vector3.up * _verticalOffset;
                quadPosition += wallRight * _horizontalOffset;
                
                // Align quad to face INWARD toward the room (opposite of wall normal)
                quadRotation = Quaternion.LookRotation(-wallNormal);
            }
            else
            {
                // No wall found - PROJECT A WALL in front of the projector
                // Position the quad at DepthOffset distance in front of projector
                quadPosition = projectorPos + _projectorForward * _depthOffset;
                quadPosition += Vector3.up * _verticalOffset;
                quadPosition += projectorRight * _horizontalOffset;
                
                // Quad faces the main camera horizontally; falls back to facing back toward the projector
                Camera mainCamera = Camera.main;
                if (mainCamera != null)
                {
                    Vector3 toProjector = (mainCamera.transform.position - quadPosition).normalized;
                    // Flattened so the quad turns only around the vertical axis; when the camera
                    // is almost straight above or below, the projector-facing rotation is used
                    // instead.
                    toProjector.y = 0; // Keep horizontal
                    if (toProjector.sqrMagnitude > 0.01f)
                    {
                        quadRotation = Quaternion.LookRotation(toProjector);
                    }
                    else
                    {
                        quadRotation = Quaternion.LookRotation(-_projectorForward);
                    }
                }
                else
                {
                    quadRotation = Quaternion.LookRotation(-_projectorForward);
                }
            }
            
            // Update position, rotation, and scale
            _projectionQuad.transform.position = quadPosition;
            _projectionQuad.transform.rotation = quadRotation;
            // Example: scale 2 gives a 3.2 by 1.8 quad, still 16:9.
            _projectionQuad.transform.localScale = new Vector3(scaledWidth, scaledHeight, 1f);
            
            // Enable quad if not already enabled
            if (!_projectionQuad.activeSelf)
            {
                _projectionQuad.SetActive(true);
            }
            
            // Ensure video texture is always updated
            if (_quadRenderer != null && _quadRenderer.material != null)
            {
                // The material texture is assigned again on every update, so it always points at
                // the current render texture.
                _quadRenderer.material.mainTexture = _renderTexture;
            }
        }

        /// <summary>
        /// Per-frame update: waits for preparation and refreshes the projection at a throttled rate
        /// </summary>
        public void Tick()
        {
            if (!_isInitialized) return;

            // Wait for VideoPlayer to become ready after Prepare() was called
            // Use timeout as fallback since prepareCompleted event may not fire reliably
            if (_waitingForPrepare && _videoPlayer != null)
            {
                // Time.deltaTime is scaled game time, so with time paused the timeout never
                // passes.
                _prepareTimeout += Time.deltaTime;
                
                // Clearing the flag before Play makes sure this branch starts playback once only,
                // even while isPrepared stays true.
                if (_videoPlayer.isPrepared)
                {
                    _waitingForPrepare = false;
                    DabLogger.Info(DabLogger.LogModule.UI, "[Projector] Video prepared: " + Path.GetFileName(_currentVideoPath));
                    Play();
                }
                else if (_prepareTimeout > PREPARE_TIMEOUT_MAX)
                {
                    _waitingForPrepare = false;
                    // After a timeout nothing retries; the player keeps its url, and a later Play
                    // call can still start it.
                    DabLogger.Critical(DabLogger.LogModule.UI, "[Projector] Video prepare timeout");
                }
            }
            
            // Update projection (throttled to 20Hz instead of every frame)
            if (!_projectionActive) return;

            _projectionUpdateTimer += Time.deltaTime;
            if (_projectionUpdateTimer >= PROJECTION_UPDATE_INTERVAL)
            {
                _projectionUpdateTimer = 0f;
                UpdateProjection();
            }
        }

        private void OnVideoPrepared(VideoPlayer source)
        {
            // This can run as well as the isPrepared check in Tick, so Play may be called twice
            // for one load.
            DabLogger.Info(DabLogger.LogModule.UI, "[Projector] Video prepared: " + Path.GetFileName(_currentVideoPath));
            Play();
        }

        private void OnVideoError(VideoPlayer source, string message)
        {
            DabLogger.Critical(DabLogger.LogModule.UI, "[Projector] Video error: " + message);
            // Any player error stops playback and hides the quad; nothing is reloaded
            // automatically.
            Stop();
        }

        private void OnLoopPointReached(VideoPlayer source)
        {
            DabLogger.Info(DabLogger.LogModule.UI, "[Projector] Video looped.");
        }

        /// <summary>
        /// Gets status text for UI display
        /// </summary>
        public string GetStatusText()
        {
            if (!_isInitialized) return "Not initialized";
            if (_videoPlayer == null) return "No video player";
            // Checked before isPlaying, so after Stop releases the content this shows
            // "Preparing..." rather than "Paused".
            if (!_videoPlayer.isPrepared) return "Preparing...";
            if (_videoPlayer.isPlaying) return $"Playing {FormatTime(_videoPlayer.time)} / {FormatTime(_videoPlayer.length)}";
            return "Paused";
        }

        private static string FormatTime(double seconds)
        {
            // Minutes are not wrapped into hours; 3725 seconds prints as 62:05.
            int mins = (int)(seconds / 60);
            int secs = (int)(seconds % 60);
            return $"{mins}:{secs:D2}";
        }

        /// <summary>
        /// Gets playback progress (0-1)
        /// </summary>
        public float GetPlaybackProgress()
        {
            // Length 0 or less covers unknown or live-stream lengths and avoids dividing by zero.
            if (_videoPlayer == null || _videoPlayer.length <= 0) return 0f;
            return (float)(_videoPlayer.time / _videoPlayer.length);
        }
    }
}

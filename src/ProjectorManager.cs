/*
 * Runs a single floor-standing projector for the player: aiming at a floor to place it, picking it
 * up to set it down elsewhere, opening its settings, and nudging the picture while a video plays.
 * Tick drives everything per frame and runs exactly one input branch in priority order: placement,
 * move, open UI, then idle look checks. It then pushes the stored pose and offsets into
 * ProjectorRenderer. ProjectorStore holds the shared flags and the placed projector's data, while
 * this component owns the scene objects. OnGUI reads the same flags to pick the matching HUD.
 */
using MelonLoader;
using UnityEngine;
using UnityEngine.Video;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.ObjectScripts;

namespace DradeNor
{
    /// <summary>
    /// Main MonoBehaviour managing projector placement, rendering, and interaction.
    /// </summary>
    public class ProjectorManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and again in Initialize, so the last ProjectorManager to wake or initialize
        /// is the one returned; Cleanup does not clear it.
        /// </summary>
        public static ProjectorManager Instance { get; private set; }

        // Placement constants
        private const float PLACEMENT_RANGE = 8f;

        // Interaction constants
        private const float INTERACTION_RANGE = 2.5f;
        /// <summary>
        /// Both keys are read only in the idle branch of Tick and only while _isLookingAtProjector
        /// is true; DrawInteractionPrompt prints them through their enum names, so changing a key
        /// also changes the prompt text.
        /// </summary>
        private const KeyCode INTERACT_KEY = KeyCode.E;
        private const KeyCode MOVE_KEY = KeyCode.M;

        // Placement state
        private GameObject _ghostPreview;
        /// <summary>
        /// Last floor point and yaw-only facing found by TickPlacementMode; _ghostValid tells
        /// whether they describe the current aim.
        /// </summary>
        private Vector3 _ghostPosition;
        private Quaternion _ghostRotation;
        private bool _ghostValid;

        // Placed projector
        private GameObject _placedProjectorModel;

        // Renderer
        private ProjectorRenderer _renderer;

        // HUD state
        private bool _showPlacementHUD;
        /// <summary>
        /// Shared by all four HUD painters and created lazily on first use, because GUI.skin can
        /// only be read inside OnGUI; each painter overwrites fontSize and textColor, so none may
        /// rely on values another left behind.
        /// </summary>
        private GUIStyle _hudStyle;

        // Interaction state
        private bool _isLookingAtProjector;
        /// <summary>
        /// Accumulates frame time so the look check runs about ten times a second; the E and M keys
        /// are still polled every frame against the last result.
        /// </summary>
        private float _interactionCheckTimer;
        private const float INTERACTION_CHECK_INTERVAL = 0.1f;

        // Position/scale adjustment state
        private bool _isAdjustingScale;
        /// <summary>
        /// Set by position, scale and depth edits alike; it marks that a change is waiting to be
        /// saved, and _scaleAdjustCooldown counts down from SCALE_SAVE_DELAY after the last edited
        /// frame.
        /// </summary>
        private float _scaleAdjustCooldown;
        /// <summary>
        /// Scale units per second; at 60 frames a second one frame adds about 0.0083, so holding
        /// PageUp for two seconds takes 1.0x to 2.0x.
        /// </summary>
        private const float SCALE_ADJUST_SPEED = 0.5f;
        /// <summary>
        /// Seconds without any adjustment before ProjectorStore.SaveScale is called; every edited
        /// frame restarts it, so a long hold saves once, one second after release.
        /// </summary>
        private const float SCALE_SAVE_DELAY = 1f;

        // Move mode state
        private bool _isMoveMode;
        /// <summary>
        /// Move-mode counterparts of the placement ghost fields, kept separate so the two modes
        /// never share a preview object.
        /// </summary>
        private GameObject _moveGhostPreview;
        private Vector3 _moveGhostPosition;
        private Quaternion _moveGhostRotation;
        private bool _moveGhostValid;

        // ============================================================
        //  Unity Lifecycle
        // ============================================================

        public ProjectorManager(System.IntPtr ptr) : base(ptr) { }

        /// <summary>
        /// Registers the singleton as soon as the component exists, before Initialize has run.
        /// </summary>
        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Called when the player logs in.
        /// </summary>
        public void Initialize(string user)
        {
            // The store is initialized with the user before anything below reads HasProjector or
            // PlacedProjector.
            Instance = this;
            ProjectorStore.Initialize(user);

            // Set up renderer
            _renderer = gameObject.AddComponent<ProjectorRenderer>();
            // The renderer component is added to this same GameObject, and this manager keeps the
            // only reference to it.
            _renderer.Initialize();

            // If projector is already placed, rebuild it
            if (ProjectorStore.HasProjector)
            {
                var data = ProjectorStore.PlacedProjector;
                // Rebuilds the scene model from the saved pose; the renderer gets its pose each
                // frame from Tick rather than here.
                CreateProjectorModel(data.Position, data.Rotation);

                // Restore video if any
                if (!string.IsNullOrEmpty(data.CurrentVideoPath))
                {
                    // Volume and projector settings are applied only when a video path was saved;
                    // otherwise the renderer keeps the values its own Initialize set.
                    _renderer.LoadVideo(data.CurrentVideoPath);
                    _renderer.Volume = data.Volume;
                    _renderer.SetProjectorSettings(data.ProjectorFOV, data.MaxProjectionDistance);
                }
            }

            DabLogger.Info(DabLogger.LogModule.INIT, "ProjectorManager initialized.");
        }

        /// <summary>
        /// Called on logout to clean up.
        /// </summary>
        public void Cleanup()
        {
            // Leaving placement first removes the camera's ProjectorPlacement UI entry and
            // destroys the ghost, even when logout happens mid-placement.
            ExitPlacementMode();

            if (_renderer != null)
            {
                _renderer.Cleanup();
            }

            if (_placedProjectorModel != null)
            {
                Destroy(_placedProjectorModel);
                _placedProjectorModel = null;
            }

            // Store cleanup runs last because ExitPlacementMode above still writes IsPlacementMode
            // into the store.
            ProjectorStore.Cleanup();
        }

        /// <summary>
        /// Does nothing until the store is initialized. Only one input branch runs per frame, so
        /// Escape, E or M act in one mode only; the renderer update below runs whatever branch was
        /// taken.
        /// </summary>
        public void Tick()
        {
            if (!ProjectorStore.IsInitialized) return;

            if (ProjectorStore.IsPlacementMode)
            {
                TickPlacementMode();
            }
            else if (_isMoveMode)
            {
                TickMoveMode();
            }
            else if (ProjectorStore.IsUIOpen)
            {
                // When UI is open, only handle close input
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    // Each Escape press closes one layer: the browse list first, then the settings
                    // panel, and only when neither is visible does it clear IsUIOpen directly.
                    if (ProjectorBrowseUI.IsVisible)
                        ProjectorBrowseUI.Hide();
                    else if (ProjectorUI.IsVisible)
                        ProjectorUI.Hide();
                    else
                        ProjectorStore.IsUIOpen = false;
                }
            }
            else
            {
                // Check interaction with placed projector
                _interactionCheckTimer += Time.deltaTime;
                // At 60 frames a second the timer passes 0.1 around the sixth frame, so the look
                // state can trail the camera by up to that interval.
                if (_interactionCheckTimer >= INTERACTION_CHECK_INTERVAL)
                {
                    _interactionCheckTimer = 0f;
                    CheckProjectorInteraction();
                }

                // Handle interaction key
                if (_isLookingAtProjector && Input.GetKeyDown(INTERACT_KEY))
                {
                    // OpenProjectorUI sets IsUIOpen, so from the next frame the idle branch stops
                    // and only Escape is handled.
                    OpenProjectorUI();
                }

                // Handle move key
                if (_isLookingAtProjector && Input.GetKeyDown(MOVE_KEY))
                {
                    // EnterMoveMode stops playback and hides the placed model; the move branch
                    // takes over from the next frame.
                    EnterMoveMode();
                }
            }

            // Update renderer
            if (_renderer != null && ProjectorStore.HasProjector)
            {
                // Pose and offsets are pushed every frame, so edits written into the store show up
                // on the next renderer Tick without a separate refresh call.
                var data = ProjectorStore.PlacedProjector;
                // The renderer takes a direction, not a rotation: the stored rotation turns the
                // local forward axis into the world direction the projector faces.
                Vector3 forward = data.Rotation * Vector3.forward;
                _renderer.SetProjectorTransform(data.Position, forward);
                _renderer.ScaleMultiplier = data.ScaleMultiplier;
                _renderer.VerticalOffset = data.VerticalOffset;
                _renderer.HorizontalOffset = data.HorizontalOffset;
                _renderer.DepthOffset = data.DepthOffset;
                // Renderer Tick runs only after all of its inputs for this frame are set.
                _renderer.Tick();

                // Handle position/scale adjustment when playing
                if (_renderer.IsPlaying && !ProjectorStore.IsUIOpen)
                {
                    // The three handlers edit separate fields of the same data, so their order
                    // does not change the result.
                    HandlePositionAdjustment(data);
                    HandleScaleAdjustment(data);
                    HandleDepthAdjustment(data);
                }
            }

            // Handle scale adjustment cooldown
            if (_isAdjustingScale)
            {
                // Counts down only while a change is pending, and runs even when nothing plays, so
                // a pending save still fires after playback stops.
                _scaleAdjustCooldown -= Time.deltaTime;
                if (_scaleAdjustCooldown <= 0f)
                {
                    _isAdjustingScale = false;
                    // Called once per burst of edits rather than on every edited frame.
                    ProjectorStore.SaveScale();
                }
            }
        }

        /// <summary>
        /// Handle position adjustment with arrow keys while playing.
        /// </summary>
        private void HandlePositionAdjustment(ProjectorData data)
        {
            // Vertical: Up = Arrow Up, Down = Arrow Down
            // Horizontal: Arrow Right = negative, Arrow Left = positive

            float verticalDelta = 0f;
            // Up beats Down and Right beats Left when both of a pair are held, because each pair
            // is an if/else.
            float horizontalDelta = 0f;

            // Adjustment speed: 2 units per second
            const float POSITION_STEP = 2f;

            if (Input.GetKey(KeyCode.UpArrow))
            {
                verticalDelta = POSITION_STEP * Time.deltaTime;  // Up
            }
            else if (Input.GetKey(KeyCode.DownArrow))
            {
                verticalDelta = -POSITION_STEP * Time.deltaTime;  // Down
            }

            if (Input.GetKey(KeyCode.RightArrow))
            {
                // Right yields a negative horizontal delta and Left a positive one.
                horizontalDelta = -POSITION_STEP * Time.deltaTime;
            }
            else if (Input.GetKey(KeyCode.LeftArrow))
            {
                horizontalDelta = POSITION_STEP * Time.deltaTime;
            }

            // Apply changes
            if (verticalDelta != 0f)
            {
                // Clamped to ±10; for example 9.98 plus one 60 fps frame of 2 × 1/60 ≈ 0.033 gives
                // 10.013, which is stored as 10.
                float newVertical = Mathf.Clamp(data.VerticalOffset + verticalDelta, 
                    -10f, 10f);
                ProjectorStore.UpdateProjectorVerticalOffset(newVertical);
                // Position edits reuse the scale-save timer, so they are saved by the same delayed
                // SaveScale call.
                _isAdjustingScale = true;
                _scaleAdjustCooldown = SCALE_SAVE_DELAY;
            }

            if (horizontalDelta != 0f)
            {
                float newHorizontal = Mathf.Clamp(data.HorizontalOffset + horizontalDelta, 
                    -10f, 10f);
                ProjectorStore.UpdateProjectorHorizontalOffset(newHorizontal);
                _isAdjustingScale = true;
                _scaleAdjustCooldown = SCALE_SAVE_DELAY;
            }
        }

        /// <summary>
        /// Handle scale adjustment with PageUp/PageDown while playing.
        /// </summary>
        private void HandleScaleAdjustment(ProjectorData data)
        {
            // PageUp takes priority when both page keys are held.
            float scaleDelta = 0f;

            // PageUp = scale up, PageDown = scale down
            if (Input.GetKey(KeyCode.PageUp))
            {
                scaleDelta = SCALE_ADJUST_SPEED * Time.deltaTime;
            }
            else if (Input.GetKey(KeyCode.PageDown))
            {
                scaleDelta = -SCALE_ADJUST_SPEED * Time.deltaTime;
            }

            if (scaleDelta != 0f)
            {
                // Range is 0.1x to 20x; holding PageDown from 0.3 for half a second subtracts 0.25
                // to reach 0.05, which clamps to 0.1.
                float newScale = Mathf.Clamp(data.ScaleMultiplier + scaleDelta, 
                    0.1f, 20f);
                ProjectorStore.UpdateProjectorScale(newScale);
                _isAdjustingScale = true;
                _scaleAdjustCooldown = SCALE_SAVE_DELAY;
            }
        }

        /// <summary>
        /// Handle depth adjustment with +/- (keypad or number row) while playing.
        /// </summary>
        private void HandleDepthAdjustment(ProjectorData data)
        {
            // At 3 units per second, crossing the whole 1 to 25 range takes 8 seconds. Equals is
            // accepted so the unshifted plus/equals key on the main row also increases depth, and
            // plus keys win over minus keys.
            float depthDelta = 0f;

            // Plus (+) = increase depth, Minus (-) = decrease depth
            // Support both keypad and main keyboard
            if (Input.GetKey(KeyCode.Plus) || Input.GetKey(KeyCode.KeypadPlus) || Input.GetKey(KeyCode.Equals))
            {
                depthDelta = 3f * Time.deltaTime;  // Increase distance
            }
            else if (Input.GetKey(KeyCode.Minus) || Input.GetKey(KeyCode.KeypadMinus))
            {
                depthDelta = -3f * Time.deltaTime;  // Decrease distance
            }

            if (depthDelta != 0f)
            {
                // Depth never goes below 1 or above 25, unlike the offsets, which may be negative.
                float newDepth = Mathf.Clamp(data.DepthOffset + depthDelta, 
                    1f, 25f);
                ProjectorStore.UpdateProjectorDepthOffset(newDepth);
                _isAdjustingScale = true;
                _scaleAdjustCooldown = SCALE_SAVE_DELAY;
            }
        }

        // ============================================================
        //  Placement Mode
        // ============================================================

        public void EnterPlacementMode()
        {
            // Refuses when the store reports a projector already exists and tells the player
            // through a BankContact message instead of entering the mode.
            if (!ProjectorStore.CanPlaceProjector())
            {
                DabLogger.Minor(DabLogger.LogModule.INIT, "Cannot place projector - maximum (1) already placed.");
                BankContact.SendMessage($"Projector Limit: You can only have 1 projector. Remove the existing one first.", true, BankMessageType.Info);
                return;
            }

            // From now on Tick routes every frame to TickPlacementMode until ExitPlacementMode
            // clears this flag.
            ProjectorStore.IsPlacementMode = true;
            _showPlacementHUD = true;

            // Add to active UI elements to capture mouse
            try
            {
                // The name ProjectorPlacement must match the one removed in ExitPlacementMode; any
                // exception from the camera is swallowed so placement still starts.
                if (PlayerSingleton<PlayerCamera>.InstanceExists)
                {
                    PlayerSingleton<PlayerCamera>.Instance.AddActiveUIElement("ProjectorPlacement");
                }
            }
            catch { }

            // Create ghost preview
            if (_ghostPreview != null)
            {
                // An earlier ghost is destroyed first, so entering twice leaves a single preview.
                Destroy(_ghostPreview);
            }

            _ghostPreview = ProjectorModelBuilder.BuildGhostPreview();
            if (_ghostPreview != null)
            {
                // Starts hidden; TickPlacementMode shows it only once the ray hits something.
                _ghostPreview.SetActive(false);
            }

            DabLogger.Info(DabLogger.LogModule.INIT, "Entered projector placement mode.");
        }

        /// <summary>
        /// Can be called when not placing, since every step either resets a flag or checks for null
        /// first; Cleanup relies on this.
        /// </summary>
        public void ExitPlacementMode()
        {
            ProjectorStore.IsPlacementMode = false;
            _showPlacementHUD = false;

            // Remove from active UI elements to release mouse
            try
            {
                if (PlayerSingleton<PlayerCamera>.InstanceExists)
                {
                    PlayerSingleton<PlayerCamera>.Instance.RemoveActiveUIElement("ProjectorPlacement");
                }
            }
            catch { }

            if (_ghostPreview != null)
            {
                Destroy(_ghostPreview);
                _ghostPreview = null;
            }
        }

        /// <summary>
        /// Escape is checked before any raycast and returns at once, so a cancel and a placement
        /// never happen in the same frame.
        /// </summary>
        private void TickPlacementMode()
        {
            // Cancel placement
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                ExitPlacementMode();
                ProjectorUI.OnPlacementCancelled();
                return;
            }

            // Without a main camera there is no aim, and the ghost keeps its last state until a
            // camera is back.
            Camera cam = Camera.main;
            if (cam == null) return;

            // Raycast from camera center
            Ray ray = new Ray(cam.transform.position, cam.transform.forward);
            // Casts along the view from the camera up to 8 units against all layers (~0), ignoring
            // trigger colliders. A normal whose dot with up exceeds 0.8 lies within about 37
            // degrees of vertical (acos 0.8 ≈ 36.9°); walls give about 0 and ceilings about −1.
            if (Physics.Raycast(ray, out RaycastHit hit, PLACEMENT_RANGE, ~0, QueryTriggerInteraction.Ignore))
            {
                // Only flat, floor-like surfaces are valid
                if (Vector3.Dot(hit.normal, Vector3.up) > 0.8f)
                {
                    Vector3 pos = hit.point;
                    Vector3 forward = cam.transform.forward;
                    // Dropping the y part removes pitch so the projector only turns about the
                    // vertical axis; looking straight down leaves a near-zero vector, so
                    // Vector3.forward is used instead of normalizing it.
                    forward.y = 0f;
                    if (forward.sqrMagnitude < 0.001f) forward = Vector3.forward; // Fallback
                    forward.Normalize();
                    Quaternion rot = Quaternion.LookRotation(forward, Vector3.up);

                    _ghostPosition = pos;
                    _ghostRotation = rot;
                    _ghostValid = true;

                    if (_ghostPreview != null)
                    {
                        _ghostPreview.SetActive(true);
                        _ghostPreview.transform.position = pos;
                        _ghostPreview.transform.rotation = rot;
                        ProjectorModelBuilder.SetGhostValid(_ghostPreview, _ghostValid);
                    }

                    // Place on click
                    if (_ghostValid && Input.GetMouseButtonDown(0))
                    {
                        // GetMouseButtonDown is true only on the press frame, so holding the
                        // button places once.
                        PlaceProjector(pos, rot);
                    }
                }
                else
                {
                    // On a steep surface the ghost still follows the hit point, tinted invalid,
                    // but keeps its previous rotation.
                    _ghostValid = false;
                    if (_ghostPreview != null)
                    {
                        _ghostPreview.SetActive(true);
                        _ghostPreview.transform.position = hit.point;
                        ProjectorModelBuilder.SetGhostValid(_ghostPreview, false);
                    }
                }
            }
            else
            {
                // Nothing within range: the ghost is hidden, which DrawPlacementHUD reads to
                // choose its grey message.
                _ghostValid = false;
                if (_ghostPreview != null)
                {
                    _ghostPreview.SetActive(false);
                }
            }
        }

        private void PlaceProjector(Vector3 position, Quaternion rotation)
        {
            // An empty or null result means the store refused; placement mode then stays active so
            // the player can aim again.
            string user = ProjectorStore.PlaceProjector(position, rotation);
            if (string.IsNullOrEmpty(user))
            {
                DabLogger.Minor(DabLogger.LogModule.INIT, "Failed to place projector.");
                return;
            }

            // Create the placed model
            CreateProjectorModel(position, rotation);

            // The model was created before this call destroys the ghost, and ProjectorUI hears of
            // success only after the mode has ended.
            ExitPlacementMode();
            ProjectorUI.OnPlacementSucceeded(user);

            DabLogger.Success(DabLogger.LogModule.INIT, $"Projector placed: {user}");
        }

        // ============================================================
        //  Move Mode
        // ============================================================

        private void EnterMoveMode()
        {
            // Returns without changing any state when the store has no projector.
            if (!ProjectorStore.HasProjector)
            {
                DabLogger.Minor(DabLogger.LogModule.INIT, "Cannot enter move mode - no projector placed.");
                return;
            }

            _isMoveMode = true;

            // Stop video while moving
            if (_renderer != null)
            {
                // Playback is stopped and nothing in move mode restarts it.
                _renderer.Stop();
            }

            // Hide the placed model
            if (_placedProjectorModel != null)
            {
                // The model is only hidden, not destroyed, so cancelling can show it again at its
                // old pose.
                _placedProjectorModel.SetActive(false);
            }

            // Create move ghost preview
            if (_moveGhostPreview != null)
            {
                Destroy(_moveGhostPreview);
            }

            _moveGhostPreview = ProjectorModelBuilder.BuildGhostPreview();
            if (_moveGhostPreview != null)
            {
                _moveGhostPreview.SetActive(true);
                // Start at current position
                var data = ProjectorStore.PlacedProjector;
                // The ghost starts at the stored pose; the first TickMoveMode frame that hits a
                // floor moves it to the aim point.
                _moveGhostPreview.transform.position = data.Position;
                _moveGhostPreview.transform.rotation = data.Rotation;
            }

            DabLogger.Info(DabLogger.LogModule.INIT, "Entered projector move mode.");
        }

        /// <summary>
        /// Shared by cancel and confirm; it leaves the stored pose alone, so on cancel the model
        /// reappears where it was.
        /// </summary>
        private void ExitMoveMode(bool cancelled = false)
        {
            _isMoveMode = false;

            // Destroy move ghost
            if (_moveGhostPreview != null)
            {
                Destroy(_moveGhostPreview);
                _moveGhostPreview = null;
            }

            // Show the placed model again
            if (_placedProjectorModel != null)
            {
                _placedProjectorModel.SetActive(true);
            }

            if (cancelled)
            {
                DabLogger.Info(DabLogger.LogModule.INIT, "Move mode cancelled.");
            }
        }

        /// <summary>
        /// Repeats TickPlacementMode step for step but writes the move fields and confirms through
        /// ConfirmMove; a change to the surface rules has to be made in both.
        /// </summary>
        private void TickMoveMode()
        {
            // Cancel move
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                ExitMoveMode(cancelled: true);
                return;
            }

            Camera cam = Camera.main;
            if (cam == null) return;

            // Raycast from camera center
            Ray ray = new Ray(cam.transform.position, cam.transform.forward);
            if (Physics.Raycast(ray, out RaycastHit hit, PLACEMENT_RANGE, ~0, QueryTriggerInteraction.Ignore))
            {
                // Only flat, floor-like surfaces are valid
                if (Vector3.Dot(hit.normal, Vector3.up) > 0.8f)
                {
                    Vector3 pos = hit.point;
                    Vector3 forward = cam.transform.forward;
                    forward.y = 0f;
                    if (forward.sqrMagnitude < 0.001f) forward = Vector3.forward; // Fallback
                    forward.Normalize();
                    Quaternion rot = Quaternion.LookRotation(forward, Vector3.up);

                    _moveGhostPosition = pos;
                    _moveGhostRotation = rot;
                    _moveGhostValid = true;

                    if (_moveGhostPreview != null)
                    {
                        _moveGhostPreview.SetActive(true);
                        _moveGhostPreview.transform.position = pos;
                        _moveGhostPreview.transform.rotation = rot;
                        ProjectorModelBuilder.SetGhostValid(_moveGhostPreview, _moveGhostValid);
                    }

                    // Confirm move on click
                    if (_moveGhostValid && Input.GetMouseButtonDown(0))
                    {
                        ConfirmMove(pos, rot);
                    }
                }
                else
                {
                    _moveGhostValid = false;
                    if (_moveGhostPreview != null)
                    {
                        _moveGhostPreview.SetActive(true);
                        _moveGhostPreview.transform.position = hit.point;
                        ProjectorModelBuilder.SetGhostValid(_moveGhostPreview, false);
                    }
                }
            }
            else
            {
                _moveGhostValid = false;
                if (_moveGhostPreview != null)
                {
                    _moveGhostPreview.SetActive(false);
                }
            }
        }

        private void ConfirmMove(Vector3 newPosition, Quaternion newRotation)
        {
            // The new pose is written onto the store's data object directly, then
            // ProjectorStore.SaveScale is called, the same call used after offset edits.
            var data = ProjectorStore.PlacedProjector;
            // With no data, move mode stays active and nothing changes.
            if (data == null) return;

            // Update position and rotation
            data.Position = newPosition;
            data.Rotation = newRotation;

            // Save to store
            ProjectorStore.SaveScale();

            // Update placed model transform
            if (_placedProjectorModel != null)
            {
                // The renderer is not touched here; Tick reads the new pose from the store on the
                // next frame.
                _placedProjectorModel.transform.position = newPosition;
                _placedProjectorModel.transform.rotation = newRotation;
            }

            ExitMoveMode(cancelled: false);

            DabLogger.Success(DabLogger.LogModule.INIT, $"Projector moved to ({newPosition.x:F1}, {newPosition.y:F1}, {newPosition.z:F1})");
        }

        // ============================================================
        //  Placed Model Management
        // ============================================================

        private void CreateProjectorModel(Vector3 position, Quaternion rotation)
        {
            // Replaces any existing model, so at most one placed model exists at a time.
            if (_placedProjectorModel != null)
            {
                Destroy(_placedProjectorModel);
            }

            _placedProjectorModel = ProjectorModelBuilder.BuildProjectorModel(isGhost: false);
            _placedProjectorModel.transform.position = position;
            _placedProjectorModel.transform.rotation = rotation;
            _placedProjectorModel.name = "PlacedProjector";
            // Put on the Default layer, which the all-layers placement raycast also hits.
            _placedProjectorModel.layer = LayerMask.NameToLayer("Default");
        }

        /// <summary>
        /// Stops the renderer and destroys the model before the store drops the projector; once
        /// HasProjector is false, Tick stops feeding the renderer.
        /// </summary>
        public void RemoveProjector()
        {
            if (_renderer != null)
            {
                _renderer.Stop();
            }

            if (_placedProjectorModel != null)
            {
                Destroy(_placedProjectorModel);
                _placedProjectorModel = null;
            }

            ProjectorStore.RemoveProjector();
            DabLogger.Info(DabLogger.LogModule.INIT, "Projector removed.");
        }

        // ============================================================
        //  Interaction
        // ============================================================

        private void CheckProjectorInteraction()
        {
            if (!ProjectorStore.HasProjector || _placedProjectorModel == null)
            {
                _isLookingAtProjector = false;
                return;
            }

            Camera cam = Camera.main;
            if (cam == null)
            {
                _isLookingAtProjector = false;
                return;
            }

            // Aims at a point 0.6 above the model's pivot. For example, a camera 1.6 above the
            // floor and 2 away horizontally gives an offset of (2, −1.0) and a distance of √5 ≈
            // 2.24, inside the 2.5 range.
            Vector3 projectorPos = _placedProjectorModel.transform.position;
            Vector3 camPos = cam.transform.position;
            Vector3 toProjector = projectorPos + Vector3.up * 0.6f - camPos;
            float dist = toProjector.magnitude;

            if (dist > INTERACTION_RANGE)
            {
                _isLookingAtProjector = false;
                return;
            }

            // Check if looking at projector
            Vector3 camForward = cam.transform.forward;
            Vector3 toProjectorNorm = toProjector.normalized;
            float dot = Vector3.Dot(camForward, toProjectorNorm);

            // A dot above 0.5 means the projector lies within 60 degrees of the view direction; no
            // raycast is made, so objects in between do not hide the prompt.
            _isLookingAtProjector = dot > 0.5f;
        }

        private void OpenProjectorUI()
        {
            // IsUIOpen is set before Show, so Tick takes its UI branch from the next frame and
            // OnGUI stops drawing the prompt.
            ProjectorStore.IsUIOpen = true;
            ProjectorUI.Show();
            DabLogger.Info(DabLogger.LogModule.UI, "Projector UI opened.");
        }

        // ============================================================
        //  Accessors
        // ============================================================

        public ProjectorRenderer GetRenderer() => _renderer;

        /// <summary>
        /// Does nothing before Initialize has created the renderer; the path goes both to the
        /// renderer and to ProjectorStore.UpdateProjectorVideo.
        /// </summary>
        public void PlayVideo(string videoPath)
        {
            if (_renderer == null) return;

            _renderer.LoadVideo(videoPath);
            ProjectorStore.UpdateProjectorVideo(videoPath);

            // Apply current settings
            if (ProjectorStore.HasProjector)
            {
                var data = ProjectorStore.PlacedProjector;
                // FOV, distance and volume are reapplied after loading, as in the restore step of
                // Initialize.
                _renderer.SetProjectorSettings(data.ProjectorFOV, data.MaxProjectionDistance);
                _renderer.Volume = data.Volume;
            }
        }

        /// <summary>
        /// The store is updated even when no renderer exists yet.
        /// </summary>
        public void SetVolume(float volume)
        {
            if (_renderer != null)
            {
                _renderer.Volume = volume;
            }
            ProjectorStore.UpdateProjectorVolume(volume);
        }

        // ============================================================
        //  IMGUI Rendering
        // ============================================================

        private void OnGUI()
        {
            // Draws only from flags Tick has already set, and changes nothing beyond GUI colors
            // and _hudStyle.
            if (_showPlacementHUD && ProjectorStore.IsPlacementMode)
            {
                DrawPlacementHUD();
            }

            // Move mode HUD
            if (_isMoveMode)
            {
                DrawMoveHUD();
            }

            // Interaction prompt when looking at projector
            if (!ProjectorStore.IsPlacementMode && !_isMoveMode && !ProjectorStore.IsUIOpen && _isLookingAtProjector)
            {
                // The prompt and the scale HUD share the same conditions, the scale HUD only
                // adding a playing video, so both appear together during playback.
                DrawInteractionPrompt();
            }

            // Scale HUD when playing and looking at projector
            if (!ProjectorStore.IsPlacementMode && !_isMoveMode && !ProjectorStore.IsUIOpen && _isLookingAtProjector && _renderer != null && _renderer.IsPlaying)
            {
                DrawScaleHUD();
            }
        }

        private void DrawPlacementHUD()
        {
            // Every painter builds the style if it is missing, so whichever draws first creates
            // it.
            if (_hudStyle == null)
            {
                _hudStyle = new GUIStyle(GUI.skin.label);
                _hudStyle.fontSize = 16;
                _hudStyle.fontStyle = FontStyle.Bold;
                _hudStyle.alignment = TextAnchor.MiddleCenter;
            }

            // Draw background
            GUI.color = new Color(0f, 0f, 0f, 0.7f);
            float bgWidth = 450f;
            float bgHeight = 30f;
            float bgX = (Screen.width - bgWidth) / 2f;
            // Anchored at 85% of screen height; on a 1080-pixel screen the bar sits at y = 918,
            // with its backdrop 5 pixels larger on every side.
            float bgY = Screen.height * 0.85f;
            GUI.DrawTexture(new Rect(bgX - 5, bgY - 5, bgWidth + 10, bgHeight + 10), Texture2D.whiteTexture);
            GUI.color = Color.white;

            string status;
            // Green when the aim is a valid floor, orange when the ghost shows on a steep surface,
            // grey when nothing is hit.
            if (_ghostValid)
            {
                _hudStyle.normal.textColor = new Color(0.3f, 0.95f, 0.4f);
                status = $"LEFT CLICK to place projector  |  ESC to cancel";
            }
            else if (_ghostPreview != null && _ghostPreview.activeSelf)
            {
                _hudStyle.normal.textColor = new Color(0.95f, 0.5f, 0.3f);
                status = "Find a flat floor surface  |  ESC to cancel";
            }
            else
            {
                _hudStyle.normal.textColor = new Color(0.7f, 0.7f, 0.7f);
                status = $"Look at a floor to place projector  |  ESC to cancel";
            }

            GUI.Label(new Rect(bgX, bgY, bgWidth, bgHeight), status, _hudStyle);

            // Crosshair
            float cx = Screen.width / 2f;
            float cy = Screen.height / 2f;
            float cs = 12f;
            // Two 2-pixel bars 24 pixels long cross at the screen center; they turn green with a
            // valid aim.
            GUI.color = _ghostValid ? new Color(0.3f, 0.95f, 0.4f) : Color.white;
            GUI.DrawTexture(new Rect(cx - 1, cy - cs, 2, cs * 2), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(cx - cs, cy - 1, cs * 2, 2), Texture2D.whiteTexture);
            GUI.color = Color.white;
        }

        private void DrawInteractionPrompt()
        {
            if (_hudStyle == null)
            {
                _hudStyle = new GUIStyle(GUI.skin.label);
                _hudStyle.fontSize = 16;
                _hudStyle.fontStyle = FontStyle.Bold;
                _hudStyle.alignment = TextAnchor.MiddleCenter;
            }

            // Draw background
            GUI.color = new Color(0f, 0f, 0f, 0.6f);
            float bgWidth = 340f;
            float bgHeight = 95f;
            float bgX = (Screen.width - bgWidth) / 2f;
            float bgY = Screen.height * 0.38f;
            GUI.DrawTexture(new Rect(bgX - 5, bgY - 5, bgWidth + 10, bgHeight + 10), Texture2D.whiteTexture);
            GUI.color = Color.white;

            // Main prompt
            _hudStyle.normal.textColor = new Color(1f, 0.9f, 0.4f);
            // Font size is reset to 16 each time because the hint lines below and DrawScaleHUD
            // leave it smaller.
            _hudStyle.fontSize = 16;
            // Key names come from the KeyCode enum's names, so the line reads with the letters E
            // and M.
            GUI.Label(new Rect(bgX, bgY, bgWidth, 25), $"[{INTERACT_KEY}] Settings  [{MOVE_KEY}] Move Projector", _hudStyle);

            // Movement hints
            _hudStyle.normal.textColor = new Color(0.7f, 0.9f, 1f);
            _hudStyle.fontSize = 13;
            GUI.Label(new Rect(bgX, bgY + 25, bgWidth, 20), $"[Arrow Keys] Move  [PgUp/Dn] Resize", _hudStyle);
            GUI.Label(new Rect(bgX, bgY + 45, bgWidth, 20), $"[+/-] Air distance (no wall)", _hudStyle);
        }

        private void DrawScaleHUD()
        {
            if (_hudStyle == null)
            {
                _hudStyle = new GUIStyle(GUI.skin.label);
                _hudStyle.fontSize = 16;
                _hudStyle.fontStyle = FontStyle.Bold;
                _hudStyle.alignment = TextAnchor.MiddleCenter;
            }

            // Draw background
            GUI.color = new Color(0f, 0f, 0f, 0.6f);
            float bgWidth = 340f;
            float bgHeight = 110f;
            float bgX = (Screen.width - bgWidth) / 2f;
            float bgY = Screen.height * 0.70f;
            GUI.DrawTexture(new Rect(bgX - 5, bgY - 5, bgWidth + 10, bgHeight + 10), Texture2D.whiteTexture);
            GUI.color = Color.white;

            // The fallback values 1x, 0, 0 and 5 are shown only when the store has no projector.
            float scale = ProjectorStore.HasProjector ? ProjectorStore.PlacedProjector.ScaleMultiplier : 1f;
            float vertOffset = ProjectorStore.HasProjector ? ProjectorStore.PlacedProjector.VerticalOffset : 0f;
            float horizOffset = ProjectorStore.HasProjector ? ProjectorStore.PlacedProjector.HorizontalOffset : 0f;
            float depth = ProjectorStore.HasProjector ? ProjectorStore.PlacedProjector.DepthOffset : 5f;
            // Non-negative values get an explicit plus, so 1.24 shows as +1.2 and -0.5 as -0.5.
            string verticalHint = vertOffset >= 0 ? $"+{vertOffset:F1}" : $"{vertOffset:F1}";
            string horizontalHint = horizOffset >= 0 ? $"+{horizOffset:F1}" : $"{horizOffset:F1}";

            // Title
            _hudStyle.normal.textColor = new Color(0.9f, 0.9f, 0.9f);
            _hudStyle.fontSize = 14;
            GUI.Label(new Rect(bgX, bgY, bgWidth, 20), $"Projection Controls", _hudStyle);

            // Position hint
            _hudStyle.fontSize = 14;
            // Text is green while an edit is waiting for its delayed save and yellow otherwise.
            _hudStyle.normal.textColor = _isAdjustingScale ? new Color(0.4f, 0.95f, 0.5f) : new Color(1f, 0.9f, 0.4f);
            GUI.Label(new Rect(bgX, bgY + 22, bgWidth, 20), $"↑↓ Vert: {verticalHint}m  ←→ Horiz: {horizontalHint}m", _hudStyle);
            
            // Scale hint
            GUI.Label(new Rect(bgX, bgY + 44, bgWidth, 20), $"PgUp/Dn Scale: {scale:F1}x", _hudStyle);
            
            // Distance hint
            GUI.Label(new Rect(bgX, bgY + 66, bgWidth, 20), $"+/- Distance: {depth:F1}m", _hudStyle);
        }

        /// <summary>
        /// Same layout and three states as DrawPlacementHUD, driven by the move ghost fields
        /// instead.
        /// </summary>
        private void DrawMoveHUD()
        {
            if (_hudStyle == null)
            {
                _hudStyle = new GUIStyle(GUI.skin.label);
                _hudStyle.fontSize = 16;
                _hudStyle.fontStyle = FontStyle.Bold;
                _hudStyle.alignment = TextAnchor.MiddleCenter;
            }

            // Draw background
            GUI.color = new Color(0f, 0f, 0f, 0.7f);
            float bgWidth = 450f;
            float bgHeight = 30f;
            float bgX = (Screen.width - bgWidth) / 2f;
            float bgY = Screen.height * 0.85f;
            GUI.DrawTexture(new Rect(bgX - 5, bgY - 5, bgWidth + 10, bgHeight + 10), Texture2D.whiteTexture);
            GUI.color = Color.white;

            string status;
            if (_moveGhostValid)
            {
                _hudStyle.normal.textColor = new Color(0.3f, 0.95f, 0.4f);
                status = $"LEFT CLICK to move projector here  |  ESC to cancel";
            }
            else if (_moveGhostPreview != null && _moveGhostPreview.activeSelf)
            {
                _hudStyle.normal.textColor = new Color(0.95f, 0.5f, 0.3f);
                status = "Find a flat floor surface  |  ESC to cancel";
            }
            else
            {
                _hudStyle.normal.textColor = new Color(0.7f, 0.7f, 0.7f);
                status = $"Look at a floor to move projector  |  ESC to cancel";
            }

            GUI.Label(new Rect(bgX, bgY, bgWidth, bgHeight), status, _hudStyle);

            // Crosshair
            float cx = Screen.width / 2f;
            float cy = Screen.height / 2f;
            float cs = 12f;
            GUI.color = _moveGhostValid ? new Color(0.3f, 0.95f, 0.4f) : Color.white;
            GUI.DrawTexture(new Rect(cx - 1, cy - cs, 2, cs * 2), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(cx - cs, cy - 1, cs * 2, 2), Texture2D.whiteTexture);
            GUI.color = Color.white;
        }
    }
}

/*
 * Builds and runs a full-screen projector control overlay with Unity UI. Every widget is created
 * lazily on the first Show and kept in static fields that later handlers and refreshes read. Show
 * and Hide toggle the root, set ProjectorStore.IsUIOpen, and lock or restore the player's camera,
 * movement, inventory and cursor. The left column's scroll content is shared by the local video
 * library and by search results, and a detail panel lists stream options fetched asynchronously
 * through VideoSearchHelper. Playback buttons and sliders forward to ProjectorManager's renderer,
 * UpdatePlaybackControls copies renderer state back into the widgets, and Cleanup destroys the
 * hierarchy so the next Show rebuilds it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.Runtime;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.ObjectScripts;

namespace DradeNor
{
    /// <summary>
    /// Static, so there is one overlay per process; all state lives in the fields below and is
    /// reached from UI callbacks rather than through an instance.
    /// </summary>
    public static class ProjectorUI
    {
        /// <summary>
        /// Root of the whole overlay. Null means CreateUI has not run or Cleanup destroyed it, and
        /// Show uses exactly that test to decide whether to build.
        /// </summary>
        private static GameObject _uiRoot;
        /// <summary>
        /// The Content object of the left scroll area, filled by both the local library and search
        /// results; its grandparent is the ScrollArea object that the detail panel hides and shows.
        /// </summary>
        private static GameObject _videoListContent;
        /// <summary>
        /// Status line rewritten from the renderer's status text on each UpdatePlaybackControls.
        /// </summary>
        private static Text _statusText;
        private static Text _nowPlayingText;
        private static Slider _volumeSlider;
        /// <summary>
        /// Holds a 0..1 fraction of the renderer's duration, not seconds.
        /// </summary>
        private static Slider _progressSlider;
        /// <summary>
        /// Shows "current / total" built by FormatTime.
        /// </summary>
        private static Text _progressText;
        private static Button _playPauseButton;
        /// <summary>
        /// Label of the play/pause button, switched between "Play" and "Pause" from the renderer's
        /// IsPlaying.
        /// </summary>
        private static Text _playPauseButtonText;
        
        // Search tab controls
        private static InputField _searchInput;
        private static Button _searchButton;
        private static Text _searchStatusText;
        /// <summary>
        /// Tab buttons recolored by UpdateTabVisuals from _isSearchMode.
        /// </summary>
        private static Button _tabLocalButton;
        private static Button _tabSearchButton;
        private static Text _tabLocalText;
        private static Text _tabSearchText;
        /// <summary>
        /// True while the search tab is active; the tab handlers flip it and UpdateTabVisuals
        /// colors the tabs from it.
        /// </summary>
        private static bool _isSearchMode = false;
        /// <summary>
        /// Last search results, replaced as a whole by each successful search and kept so returning
        /// to the search tab can redraw them without searching again.
        /// </summary>
        private static List<VideoSearchResult> _searchResults = new List<VideoSearchResult>();
        
        // Detail panel controls
        private static GameObject _detailPanel;
        /// <summary>
        /// Poster, title, info and description widgets of the detail panel, filled by
        /// ShowDetailPanel.
        /// </summary>
        private static RawImage _detailPoster;
        private static Text _detailTitle;
        private static Text _detailInfo;
        private static Text _detailDescription;
        /// <summary>
        /// Content object of the detail panel's stream list scroll area.
        /// </summary>
        private static GameObject _torrentListContent;
        /// <summary>
        /// Status line of the detail panel, used for loading, count and error messages.
        /// </summary>
        private static Text _torrentStatusText;
        /// <summary>
        /// The search result whose detail panel is open; set by ShowDetailPanel and cleared by
        /// OnDetailBackClicked.
        /// </summary>
        private static VideoSearchResult _selectedVideo;
        /// <summary>
        /// Stream options for the open detail panel, replaced by each successful GetTorrentOptions
        /// call.
        /// </summary>
        private static List<TorrentOption> _torrentOptions = new List<TorrentOption>();
        
        // UI state
        private static bool _isInitialized = false;
        /// <summary>
        /// Shared by every builder method, so it must be set before any of them runs, which is why
        /// CreateUI assigns it first.
        /// </summary>
        private static Font _font;
        /// <summary>
        /// Path of the last local file clicked in the library list.
        /// </summary>
        private static string _selectedVideoPath;
        /// <summary>
        /// Optional callbacks fired by OnPlacementSucceeded and OnPlacementCancelled; either may be
        /// null, which the null-conditional invokes handle.
        /// </summary>
        private static Action<string> _onPlacementSuccess;
        private static Action _onPlacementCancelled;
        
        #region Public Methods
        
        /// <summary>
        /// Opens the overlay, building it on first use, then redraws the local library and playback
        /// state and hands the mouse to the UI.
        /// </summary>
        public static void Show()
        {
            if (_uiRoot == null)
            {
                CreateUI();
            }
            
            _uiRoot.SetActive(true);
            // Marks the overlay open in ProjectorStore; Hide clears the same flag.
            ProjectorStore.IsUIOpen = true;
            
            // Refresh video list
            RefreshVideoList();
            // Runs after SetActive(true) because UpdatePlaybackControls returns early while the
            // root is inactive. The library is rescanned on every open, so files added while the
            // overlay was closed appear.
            UpdatePlaybackControls();
            
            // Lock player controls while UI is open
            try
            {
                // The "ProjectorUI" key must match the one Hide removes. Any exception from the
                // player singletons is swallowed, so the cursor unlock below still runs.
                if (PlayerSingleton<PlayerCamera>.InstanceExists)
                {
                    PlayerSingleton<PlayerCamera>.Instance.AddActiveUIElement("ProjectorUI");
                    PlayerSingleton<PlayerCamera>.Instance.SetCanLook(false);
                    PlayerSingleton<PlayerCamera>.Instance.FreeMouse();
                }
                if (PlayerSingleton<PlayerMovement>.InstanceExists)
                {
                    PlayerSingleton<PlayerMovement>.Instance.CanMove = false;
                }
                if (PlayerSingleton<PlayerInventory>.InstanceExists)
                {
                    PlayerSingleton<PlayerInventory>.Instance.SetEquippingEnabled(false);
                }
            }
            catch {}
            
            // The cursor is set directly as well, so the pointer is free even when the camera
            // singleton does not exist.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
        
        /// <summary>
        /// Closes the overlay and reverses each step Show took. The restore steps run even when the
        /// overlay was never shown, so calling this relocks the cursor and re-enables movement
        /// whatever the prior state.
        /// </summary>
        public static void Hide()
        {
            if (_uiRoot != null)
            {
                _uiRoot.SetActive(false);
            }
            ProjectorStore.IsUIOpen = false;
            
            // Restore player controls
            try
            {
                if (PlayerSingleton<PlayerCamera>.InstanceExists)
                {
                    // Removes the same key Show added.
                    PlayerSingleton<PlayerCamera>.Instance.RemoveActiveUIElement("ProjectorUI");
                    PlayerSingleton<PlayerCamera>.Instance.SetCanLook(true);
                    PlayerSingleton<PlayerCamera>.Instance.LockMouse();
                }
                if (PlayerSingleton<PlayerMovement>.InstanceExists)
                {
                    PlayerSingleton<PlayerMovement>.Instance.CanMove = true;
                }
                if (PlayerSingleton<PlayerInventory>.InstanceExists)
                {
                    PlayerSingleton<PlayerInventory>.Instance.SetEquippingEnabled(true);
                }
            }
            catch {}
            
            // Locked and hidden to hand control back to the first-person view.
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }
        
        /// <summary>
        /// Uses activeSelf, so it reports the root's own flag even when a parent canvas is
        /// inactive.
        /// </summary>
        public static bool IsVisible => _uiRoot != null && _uiRoot.activeSelf;
        
        /// <summary>
        /// Hides first so player controls are restored, then destroys the root, which takes every
        /// child widget with it. Nulling _uiRoot makes the next Show rebuild from scratch, and
        /// clearing _isInitialized keeps UpdatePlaybackControls from touching the destroyed
        /// playback widgets.
        /// </summary>
        public static void Cleanup()
        {
            Hide();
            if (_uiRoot != null)
            {
                UnityEngine.Object.Destroy(_uiRoot);
                _uiRoot = null;
            }
            _videoListContent = null;
            _statusText = null;
            _nowPlayingText = null;
            _volumeSlider = null;
            _progressSlider = null;
            _progressText = null;
            _playPauseButton = null;
            _playPauseButtonText = null;
            _isInitialized = false;
        }
        
        /// <summary>
        /// Runs the stored success callback with the projector id, if one is set, then opens the
        /// overlay.
        /// </summary>
        public static void OnPlacementSucceeded(string projectorId)
        {
            _onPlacementSuccess?.Invoke(projectorId);
            Show();
        }
        
        /// <summary>
        /// Runs the stored cancel callback if one is set; unlike the success path, it does not open
        /// the overlay.
        /// </summary>
        public static void OnPlacementCancelled()
        {
            _onPlacementCancelled?.Invoke();
        }
        
        #endregion
        
        #region UI Creation
        
        /// <summary>
        /// Builds the whole widget tree once. Sibling order matters because Unity UI draws and
        /// raycasts later siblings on top: the dimmer comes before the panel, and the detail panel
        /// is created after the library scroll area it replaces. Layout uses anchor fractions of
        /// the parent with zero offsets throughout, so every element scales with the panel.
        /// </summary>
        private static void CreateUI()
        {
            // Falls back to Unity's built-in Arial when the shared helper returns null.
            _font = UiBuilders.GetFont() ?? Resources.GetBuiltinResource<Font>("Arial.ttf");
            
            // Create Canvas with high sort order
            var canvas = FindOrCreateCanvas();
            
            // The root stretches over the whole canvas, with anchors from 0 to 1 and zero offsets.
            _uiRoot = new GameObject("ProjectorUI");
            _uiRoot.transform.SetParent(canvas.transform, false);
            var rootRT = _uiRoot.AddComponent<RectTransform>();
            rootRT.anchorMin = Vector2.zero;
            rootRT.anchorMax = Vector2.one;
            rootRT.offsetMin = Vector2.zero;
            rootRT.offsetMax = Vector2.zero;
            
            // Dimmer background
            var dimmer = new GameObject("Dimmer");
            dimmer.transform.SetParent(_uiRoot.transform, false);
            var dimmerRT = dimmer.AddComponent<RectTransform>();
            dimmerRT.anchorMin = Vector2.zero;
            dimmerRT.anchorMax = Vector2.one;
            dimmerRT.offsetMin = Vector2.zero;
            dimmerRT.offsetMax = Vector2.zero;
            var dimmerImg = dimmer.AddComponent<Image>();
            // 80% opaque black behind the panel.
            dimmerImg.color = new Color(0f, 0f, 0f, 0.8f);
            
            // Make dimmer clickable to close (IL2CPP event pattern)
            var dimmerBtn = dimmer.AddComponent<Button>();
            // Managed delegates must be converted to an IL2CPP UnityAction before AddListener, and
            // every listener in this file uses the same conversion. The panel sits on top of the
            // dimmer, so only clicks outside the panel reach this button and close the overlay.
            dimmerBtn.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(new Action(Hide)));
            
            // Main panel
            var panel = new GameObject("Panel");
            panel.transform.SetParent(_uiRoot.transform, false);
            var panelRT = panel.AddComponent<RectTransform>();
            // The panel spans 70% of the canvas width (0.15–0.85) and 80% of its height (0.1–0.9).
            panelRT.anchorMin = new Vector2(0.15f, 0.1f);
            panelRT.anchorMax = new Vector2(0.85f, 0.9f);
            panelRT.offsetMin = Vector2.zero;
            panelRT.offsetMax = Vector2.zero;
            var panelImg = panel.AddComponent<Image>();
            panelImg.color = BankTheme.PanelBg;
            
            // Title
            CreateText(panel.transform, "PROJECTOR CONTROL", 24, FontStyle.Bold,
                new Vector2(0.02f, 0.92f), new Vector2(0.98f, 0.98f),
                TextAnchor.MiddleCenter, BankTheme.Accent);
            
            // Close button
            CreateButton(panel.transform, "X", new Vector2(0.94f, 0.92f), new Vector2(0.98f, 0.98f),
                new Color(0.8f, 0.2f, 0.2f), () => Hide());
            
            // Left column - Video library
            CreateText(panel.transform, "VIDEO LIBRARY", 14, FontStyle.Bold,
                new Vector2(0.02f, 0.85f), new Vector2(0.48f, 0.9f),
                TextAnchor.MiddleLeft, BankTheme.TextSecondary);
            
            // Keeps the Content object, not the ScrollRect, because list items are parented to it.
            _videoListContent = CreateScrollArea(panel.transform,
                new Vector2(0.02f, 0.2f), new Vector2(0.48f, 0.84f));
            
            // Tabs for Local / Search mode
            _tabLocalButton = CreateButton(panel.transform, "Local Files",
                new Vector2(0.02f, 0.14f), new Vector2(0.16f, 0.19f),
                BankTheme.Accent, OnTabLocalClicked);
            // Caches the label that CreateButton made, so the tab text can be changed later.
            _tabLocalText = _tabLocalButton.GetComponentInChildren<Text>();
            
            // This button opens the separate browse overlay through OnBrowseClicked rather than
            // switching this panel into search mode.
            _tabSearchButton = CreateButton(panel.transform, "Browse Movies/TV",
                new Vector2(0.17f, 0.14f), new Vector2(0.36f, 0.19f),
                new Color(0.55f, 0.35f, 0.85f), OnBrowseClicked);
            _tabSearchText = _tabSearchButton.GetComponentInChildren<Text>();
            
            // Copy folder path button
            CreateButton(panel.transform, "Copy Path",
                new Vector2(0.35f, 0.14f), new Vector2(0.48f, 0.19f),
                BankTheme.CardBg, OnCopyPathClicked);
            
            // Search input field (hidden by default, shown in search mode)
            _searchInput = CreateInputField(panel.transform, new Vector2(0.02f, 0.03f),
                new Vector2(0.3f, 0.08f), "Search movies/TV...");
            
            // Search button
            _searchButton = CreateButton(panel.transform, "Search",
                new Vector2(0.31f, 0.03f), new Vector2(0.41f, 0.08f),
                new Color(0.2f, 0.6f, 0.9f), OnSearchClicked);
            
            // Search status
            _searchStatusText = CreateText(panel.transform, "AIOStreams connected",
                10, FontStyle.Italic, new Vector2(0.02f, 0.09f),
                new Vector2(0.48f, 0.13f), TextAnchor.MiddleLeft, new Color(0.4f, 0.9f, 0.5f));
            
            // Detail panel (hidden by default)
            CreateDetailPanel(panel.transform);
            
            // Hide search controls initially
            SetSearchControlsVisible(false);
            
            // Right column - Playback controls
            CreateText(panel.transform, "NOW PLAYING", 14, FontStyle.Bold,
                new Vector2(0.52f, 0.85f), new Vector2(0.98f, 0.9f),
                TextAnchor.MiddleLeft, BankTheme.TextSecondary);
            
            // The placeholder texts here are overwritten by UpdatePlaybackControls whenever a
            // renderer exists.
            _nowPlayingText = CreateText(panel.transform, "No video selected", 16, FontStyle.Normal,
                new Vector2(0.52f, 0.78f), new Vector2(0.98f, 0.84f),
                TextAnchor.MiddleLeft, BankTheme.TextPrimary);
            
            _statusText = CreateText(panel.transform, "Status: Idle", 12, FontStyle.Italic,
                new Vector2(0.52f, 0.72f), new Vector2(0.98f, 0.77f),
                TextAnchor.MiddleLeft, BankTheme.TextDim);
            
            // Progress bar
            CreateText(panel.transform, "Progress", 12, FontStyle.Normal,
                new Vector2(0.52f, 0.64f), new Vector2(0.62f, 0.7f),
                TextAnchor.MiddleLeft, BankTheme.TextSecondary);
            // The progress slider runs from 0 to 1 and starts at 0.
            _progressSlider = CreateSlider(panel.transform, new Vector2(0.63f, 0.64f),
                new Vector2(0.88f, 0.7f), 0f, 1f, 0f);
            // The listener is added after CreateSlider set the initial value, so building the
            // slider does not trigger a seek. UpdatePlaybackControls later uses
            // SetValueWithoutNotify for the same reason.
            _progressSlider.onValueChanged.AddListener(DelegateSupport.ConvertDelegate<UnityAction<float>>(new Action<float>(OnProgressChanged)));
            _progressText = CreateText(panel.transform, "0:00 / 0:00", 12, FontStyle.Normal,
                new Vector2(0.89f, 0.64f), new Vector2(0.98f, 0.7f),
                TextAnchor.MiddleLeft, BankTheme.TextDim);
            
            // Volume slider
            CreateText(panel.transform, "Volume", 12, FontStyle.Normal,
                new Vector2(0.52f, 0.56f), new Vector2(0.62f, 0.62f),
                TextAnchor.MiddleLeft, BankTheme.TextSecondary);
            // Volume starts at full (1) until UpdatePlaybackControls copies the projector's stored
            // volume into the slider.
            _volumeSlider = CreateSlider(panel.transform, new Vector2(0.63f, 0.56f),
                new Vector2(0.98f, 0.62f), 0f, 1f, 1f);
            // Each dragged value goes straight to ProjectorManager.
            _volumeSlider.onValueChanged.AddListener(DelegateSupport.ConvertDelegate<UnityAction<float>>(new Action<float>(OnVolumeChanged)));
            
            // Playback buttons row
            _playPauseButton = CreateButton(panel.transform, "Play", 
                new Vector2(0.52f, 0.44f), new Vector2(0.65f, 0.52f),
                new Color(0.2f, 0.7f, 0.3f), OnPlayPauseClicked);
            // Cached so UpdatePlaybackControls can switch the label between Play and Pause.
            _playPauseButtonText = _playPauseButton.GetComponentInChildren<Text>();
            
            CreateButton(panel.transform, "Stop", new Vector2(0.67f, 0.44f), 
                new Vector2(0.8f, 0.52f), new Color(0.7f, 0.3f, 0.2f), OnStopClicked);
            // Each seek button passes a signed offset in seconds; the int literals widen to double
            // for OnSeekClicked.
            CreateButton(panel.transform, "-10s", new Vector2(0.52f, 0.34f),
                new Vector2(0.62f, 0.42f), BankTheme.CardBg, () => OnSeekClicked(-10));
            CreateButton(panel.transform, "-30s", new Vector2(0.63f, 0.34f),
                new Vector2(0.73f, 0.42f), BankTheme.CardBg, () => OnSeekClicked(-30));
            CreateButton(panel.transform, "+30s", new Vector2(0.75f, 0.34f),
                new Vector2(0.85f, 0.42f), BankTheme.CardBg, () => OnSeekClicked(30));
            CreateButton(panel.transform, "+10s", new Vector2(0.86f, 0.34f),
                new Vector2(0.96f, 0.42f), BankTheme.CardBg, () => OnSeekClicked(10));

            // Remove projector section
            CreateText(panel.transform, "DANGER ZONE", 12, FontStyle.Bold,
                new Vector2(0.52f, 0.12f), new Vector2(0.98f, 0.17f),
                TextAnchor.MiddleLeft, new Color(0.9f, 0.3f, 0.3f));
            
            // Goes through OnRemoveClicked, which removes the placed projector and then closes the
            // overlay.
            CreateButton(panel.transform, "Remove Projector",
                new Vector2(0.52f, 0.04f), new Vector2(0.75f, 0.1f),
                new Color(0.6f, 0.15f, 0.15f), OnRemoveClicked);
            
            // Videos folder path hint
            CreateText(panel.transform, "Videos: UserData/<user>/Projector/Videos/",
                9, FontStyle.Italic, new Vector2(0.02f, 0.84f), new Vector2(0.48f, 0.87f),
                TextAnchor.MiddleLeft, BankTheme.TextDim);
            
            // Marks the tree as complete; UpdatePlaybackControls does nothing until this is set.
            _isInitialized = true;
        }
        
        /// <summary>
        /// Reuses an active screen-space overlay canvas whose name contains either of two
        /// fragments, which includes a ProjectorCanvas made by an earlier call. Otherwise it makes
        /// a dedicated canvas. Inactive canvases and other render modes are skipped.
        /// </summary>
        private static Canvas FindOrCreateCanvas()
        {
            // Try to find existing canvas first
            var canvases = UnityEngine.Object.FindObjectsOfType<Canvas>();
            foreach (var c in canvases)
            {
                // Prefer overlay mode canvases
                if (c.renderMode == RenderMode.ScreenSpaceOverlay && c.gameObject.activeInHierarchy)
                {
                    // Check if it's a good canvas for overlay UI
                    if (c.gameObject.name.Contains("DopeBank") || 
                        c.gameObject.name.Contains("ProjectorCanvas"))
                    {
                        return c;
                    }
                }
            }
            
            // Create a new dedicated canvas
            var go = new GameObject("ProjectorCanvas");
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 1000 draws this overlay above overlay canvases that have lower orders.
            canvas.sortingOrder = 1000; // High priority
            
            // CanvasScaler is added with its default settings.
            var scaler = go.AddComponent<CanvasScaler>();
            
            // The GraphicRaycaster is what lets the buttons, sliders and input field on this
            // canvas receive clicks.
            var raycaster = go.AddComponent<GraphicRaycaster>();
            
            return canvas;
        }
        
        #endregion
        
        #region Video List
        
        /// <summary>
        /// Rebuilds the local library list from a fresh scan. Children are destroyed in reverse
        /// index order, so each removal leaves the indices still to visit unchanged. Destroy takes
        /// effect at the end of the frame, so old and new items briefly coexist as children.
        /// </summary>
        private static void RefreshVideoList()
        {
            if (_videoListContent == null) return;
            
            // Clear existing items
            var content = _videoListContent.transform;
            for (int i = content.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(content.GetChild(i).gameObject);
            }
            
            // Rescans before reading VideoLibrary, so the list matches the folder's current
            // contents.
            ProjectorStore.RefreshVideoLibrary();
            var videos = ProjectorStore.VideoLibrary;
            
            // With no videos, a single centered hint replaces the item rows.
            if (videos.Count == 0)
            {
                // Show placeholder when no videos
                var noVideos = new GameObject("NoVideos");
                noVideos.transform.SetParent(_videoListContent.transform, false);
                var rt = noVideos.AddComponent<RectTransform>();
                rt.sizeDelta = new Vector2(0, 50);
                
                var text = noVideos.AddComponent<Text>();
                text.text = "No videos found.\nAdd .mp4/.webm files to the Videos folder.";
                text.font = _font;
                text.fontSize = 14;
                text.color = BankTheme.TextDim;
                text.alignment = TextAnchor.MiddleCenter;
                return;
            }
            
            // Create video list items
            float itemHeight = 60f;
            
            // Update content size
            var contentRT = _videoListContent.GetComponent<RectTransform>();
            // Content height is the item count times the item height, which sets how far the
            // ScrollRect can scroll; for example, 5 videos × 60 gives 300 units.
            contentRT.sizeDelta = new Vector2(contentRT.sizeDelta.x, videos.Count * itemHeight);
            
            for (int i = 0; i < videos.Count; i++)
            {
                var video = videos[i];
                // The index sets each row's vertical offset.
                CreateVideoListItem(_videoListContent.transform, video, i, itemHeight);
            }
        }
        
        /// <summary>
        /// Places one clickable row at a fixed offset from the top of the content. With anchors
        /// along the top edge and a top pivot, anchoredPosition y = -index × height stacks the
        /// rows. For example, index 2 with height 60 sits 120 units down and is 55 tall, leaving a
        /// 5-unit gap. The -10 width makes each row 10 units narrower than the content, 5 on each
        /// side.
        /// </summary>
        private static void CreateVideoListItem(Transform parent, VideoFileInfo video, int index, float height)
        {
            var item = new GameObject($"VideoItem_{index}");
            item.transform.SetParent(parent, false);
            var rt = item.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0, 1);
            rt.anchorMax = new Vector2(1, 1);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0, -index * height);
            rt.sizeDelta = new Vector2(-10, height - 5);
            
            var bg = item.AddComponent<Image>();
            bg.color = BankTheme.CardBg;
            
            // Button for selection
            var btn = item.AddComponent<Button>();
            // Copies the path into a local, so the click closure carries only this row's string.
            var videoPath = video.FullPath;
            btn.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(new Action(() => OnVideoSelected(videoPath))));
            
            // Name text
            var nameGo = new GameObject("Name");
            nameGo.transform.SetParent(item.transform, false);
            var nameRT = nameGo.AddComponent<RectTransform>();
            // The name fills the upper half of the row and the size text the lower half.
            nameRT.anchorMin = new Vector2(0.02f, 0.45f);
            nameRT.anchorMax = new Vector2(0.98f, 0.95f);
            nameRT.offsetMin = Vector2.zero;
            nameRT.offsetMax = Vector2.zero;
            
            var nameText = nameGo.AddComponent<Text>();
            nameText.text = video.DisplayName;
            nameText.font = _font;
            nameText.fontSize = 14;
            nameText.color = BankTheme.TextPrimary;
            nameText.alignment = TextAnchor.MiddleLeft;
            
            // Size text
            var sizeGo = new GameObject("Size");
            sizeGo.transform.SetParent(item.transform, false);
            var sizeRT = sizeGo.AddComponent<RectTransform>();
            sizeRT.anchorMin = new Vector2(0.02f, 0.05f);
            sizeRT.anchorMax = new Vector2(0.98f, 0.45f);
            sizeRT.offsetMin = Vector2.zero;
            sizeRT.offsetMax = Vector2.zero;
            
            var sizeText = sizeGo.AddComponent<Text>();
            sizeText.text = video.FileSizeFormatted;
            sizeText.font = _font;
            sizeText.fontSize = 11;
            sizeText.color = BankTheme.TextDim;
            sizeText.alignment = TextAnchor.MiddleLeft;
        }
        
        #endregion
        
        #region Event Handlers
        
        /// <summary>
        /// Records the chosen file and starts it only when the manager has a renderer. The controls
        /// are refreshed either way so the status text stays current.
        /// </summary>
        private static void OnVideoSelected(string videoPath)
        {
            _selectedVideoPath = videoPath;
            
            // Load and play the video
            if (ProjectorManager.Instance?.GetRenderer() != null)
            {
                ProjectorManager.Instance.PlayVideo(videoPath);
            }
            
            UpdatePlaybackControls();
        }
        
        /// <summary>
        /// Does nothing without a renderer; otherwise it toggles playback and refreshes the button
        /// label.
        /// </summary>
        private static void OnPlayPauseClicked()
        {
            var renderer = ProjectorManager.Instance?.GetRenderer();
            if (renderer != null)
            {
                renderer.TogglePlayPause();
                UpdatePlaybackControls();
            }
        }
        
        private static void OnStopClicked()
        {
            var renderer = ProjectorManager.Instance?.GetRenderer();
            if (renderer != null)
            {
                renderer.Stop();
                UpdatePlaybackControls();
            }
        }
        
        /// <summary>
        /// Seeks relative to the current position. The controls are not refreshed here, so the
        /// progress display changes on the next UpdatePlaybackControls.
        /// </summary>
        private static void OnSeekClicked(double seconds)
        {
            var renderer = ProjectorManager.Instance?.GetRenderer();
            if (renderer != null)
            {
                renderer.SeekRelative(seconds);
            }
        }
        
        /// <summary>
        /// The null-conditional call drops volume changes when no manager exists.
        /// </summary>
        private static void OnVolumeChanged(float value)
        {
            ProjectorManager.Instance?.SetVolume(value);
        }
        
        /// <summary>
        /// Converts the slider fraction to seconds, so 0.25 on a 600-second video seeks to 150 s.
        /// The seek is skipped while Duration is 0 or less, when there is nothing to scale against.
        /// </summary>
        private static void OnProgressChanged(float value)
        {
            var renderer = ProjectorManager.Instance?.GetRenderer();
            if (renderer != null && renderer.Duration > 0)
            {
                renderer.Seek(value * renderer.Duration);
            }
        }
        
        private static void OnRefreshClicked()
        {
            RefreshVideoList();
        }
        
        /// <summary>
        /// Hands the videos folder path copy to ProjectorStore.
        /// </summary>
        private static void OnCopyPathClicked()
        {
            ProjectorStore.CopyVideosFolderPath();
        }
        
        /// <summary>
        /// Returns to the local library: it recolors the tabs, hides the search controls and
        /// rescans the folder.
        /// </summary>
        private static void OnTabLocalClicked()
        {
            _isSearchMode = false;
            UpdateTabVisuals();
            SetSearchControlsVisible(false);
            RefreshVideoList();
        }
        
        /// <summary>
        /// Hide runs first, so player controls and the cursor are restored before the browse
        /// overlay takes over.
        /// </summary>
        private static void OnBrowseClicked()
        {
            // Hide this UI and show the new browse UI
            Hide();
            ProjectorBrowseUI.Show();
        }
        
        /// <summary>
        /// Enters search mode and redraws the cached results when there are any; otherwise it
        /// empties the list.
        /// </summary>
        private static void OnTabSearchClicked()
        {
            _isSearchMode = true;
            UpdateTabVisuals();
            SetSearchControlsVisible(true);
            
            // If we have search results, display them
            if (_searchResults.Count > 0)
            {
                RefreshSearchResults();
            }
            else
            {
                // Clear the list and show empty state
                ClearVideoList();
            }
        }
        
        /// <summary>
        /// The active tab gets the accent color and the other tab the card color; missing buttons
        /// or images are skipped.
        /// </summary>
        private static void UpdateTabVisuals()
        {
            if (_tabLocalButton != null)
            {
                var image = _tabLocalButton.GetComponent<Image>();
                if (image != null)
                    image.color = _isSearchMode ? BankTheme.CardBg : BankTheme.Accent;
            }
            
            if (_tabSearchButton != null)
            {
                var image = _tabSearchButton.GetComponent<Image>();
                if (image != null)
                    image.color = _isSearchMode ? BankTheme.Accent : BankTheme.CardBg;
            }
        }
        
        /// <summary>
        /// Shows or hides the input, button and status text together, and skips any that are null.
        /// </summary>
        private static void SetSearchControlsVisible(bool visible)
        {
            if (_searchInput != null)
                _searchInput.gameObject.SetActive(visible);
            if (_searchButton != null)
                _searchButton.gameObject.SetActive(visible);
            if (_searchStatusText != null)
                _searchStatusText.gameObject.SetActive(visible);
        }
        
        /// <summary>
        /// Validates the input before starting an asynchronous search. The text is trimmed first,
        /// so "  a " becomes "a" and is rejected as too short, while "ab" passes. Null text also
        /// lands in the empty branch through the null-conditional Trim.
        /// </summary>
        private static void OnSearchClicked()
        {
            if (_searchInput == null) return;
            
            string query = _searchInput.text?.Trim();
            if (string.IsNullOrEmpty(query))
            {
                UpdateSearchStatus("Enter a search term", false);
                return;
            }
            
            if (query.Length < 2)
            {
                UpdateSearchStatus("Search term too short", false);
                return;
            }
            
            UpdateSearchStatus("Searching...", true);
            
            // Results arrive through callbacks. On success they replace _searchResults before the
            // list is redrawn; on error only the status line changes, and the previous results and
            // list are left as they were.
            VideoSearchHelper.Search(query,
                (results) =>
                {
                    _searchResults = results;
                    // An empty result clears the list area without the "No videos found"
                    // placeholder that RefreshSearchResults would show.
                    if (results.Count == 0)
                    {
                        UpdateSearchStatus("No results found", false);
                        ClearVideoList();
                    }
                    else
                    {
                        UpdateSearchStatus($"Found {results.Count} videos", true);
                        RefreshSearchResults();
                    }
                },
                (error) =>
                {
                    UpdateSearchStatus("Error: " + error, false);
                }
            );
        }
        
        /// <summary>
        /// Green marks success and red marks anything else.
        /// </summary>
        private static void UpdateSearchStatus(string message, bool isSuccess)
        {
            if (_searchStatusText != null)
            {
                _searchStatusText.text = message;
                _searchStatusText.color = isSuccess ? new Color(0.4f, 0.9f, 0.5f) : new Color(0.9f, 0.4f, 0.4f);
            }
        }
        
        /// <summary>
        /// Uses the same reverse-order destroy as RefreshVideoList but rebuilds nothing.
        /// </summary>
        private static void ClearVideoList()
        {
            if (_videoListContent == null) return;
            
            var content = _videoListContent.transform;
            for (int i = content.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(content.GetChild(i).gameObject);
            }
        }
        
        /// <summary>
        /// Redraws _searchResults as rows 85 units tall, taller than local rows so a poster fits;
        /// with no results, a single centered message is shown instead.
        /// </summary>
        private static void RefreshSearchResults()
        {
            if (_videoListContent == null) return;
            
            ClearVideoList();
            
            if (_searchResults.Count == 0)
            {
                var noResults = new GameObject("NoResults");
                noResults.transform.SetParent(_videoListContent.transform, false);
                var rt = noResults.AddComponent<RectTransform>();
                rt.sizeDelta = new Vector2(0, 50);
                
                var text = noResults.AddComponent<Text>();
                text.text = "No videos found.\nTry a different search.";
                text.font = _font;
                text.fontSize = 14;
                text.color = BankTheme.TextDim;
                text.alignment = TextAnchor.MiddleCenter;
                return;
            }
            
            float itemHeight = 85f; // Taller for thumbnail + info
            
            // Update content size
            var contentRT = _videoListContent.GetComponent<RectTransform>();
            // For example, 4 results × 85 gives a content height of 340 units.
            contentRT.sizeDelta = new Vector2(contentRT.sizeDelta.x, _searchResults.Count * itemHeight);
            
            for (int i = 0; i < _searchResults.Count; i++)
            {
                var video = _searchResults[i];
                CreateSearchResultItem(_videoListContent.transform, video, i, itemHeight);
            }
        }
        
        /// <summary>
        /// Builds one search row: a poster in the left 16% of the width, the title across the top
        /// right, and duration and views text below it. Clicking anywhere on the row opens the
        /// detail panel for that result.
        /// </summary>
        private static void CreateSearchResultItem(Transform parent, VideoSearchResult video, int index, float height)
        {
            var item = new GameObject($"SearchItem_{index}");
            item.transform.SetParent(parent, false);
            var rt = item.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0, 1);
            rt.anchorMax = new Vector2(1, 1);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0, -index * height);
            rt.sizeDelta = new Vector2(-10, height - 5);
            
            var bg = item.AddComponent<Image>();
            bg.color = BankTheme.CardBg;
            
            // Click to view details
            var btn = item.AddComponent<Button>();
            // Captured per row so each click opens its own result.
            var capturedVideo = video;
            btn.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(new Action(() => OnSearchResultSelected(capturedVideo))));
            
            // Poster image (left side)
            var posterGo = new GameObject("Poster");
            posterGo.transform.SetParent(item.transform, false);
            var posterRT = posterGo.AddComponent<RectTransform>();
            posterRT.anchorMin = new Vector2(0.02f, 0.08f);
            posterRT.anchorMax = new Vector2(0.18f, 0.92f);
            posterRT.offsetMin = Vector2.zero;
            posterRT.offsetMax = Vector2.zero;
            
            var rawImage = posterGo.AddComponent<RawImage>();
            // A dark placeholder shows until a thumbnail loads. The color is then set to white
            // because RawImage multiplies the texture by its color.
            rawImage.color = new Color(0.15f, 0.15f, 0.18f); // Placeholder color
            
            // Load thumbnail image
            if (!string.IsNullOrEmpty(video.Thumbnail))
            {
                var capturedPoster = rawImage;
                // The load is asynchronous and has no failure callback, so a failed load leaves
                // the placeholder. The callback checks the captured image first; Unity's null
                // check also treats images destroyed by a later list refresh as null.
                VideoSearchHelper.LoadThumbnail(video.Thumbnail,
                    (texture) =>
                    {
                        if (capturedPoster != null)
                        {
                            capturedPoster.texture = texture;
                            capturedPoster.color = Color.white;
                        }
                    },
                    null
                );
            }
            
            // Title (right of poster, top)
            var titleGo = new GameObject("Name");
            titleGo.transform.SetParent(item.transform, false);
            var titleRT = titleGo.AddComponent<RectTransform>();
            titleRT.anchorMin = new Vector2(0.2f, 0.55f);
            titleRT.anchorMax = new Vector2(0.98f, 0.95f);
            titleRT.offsetMin = Vector2.zero;
            titleRT.offsetMax = Vector2.zero;
            
            var titleText = titleGo.AddComponent<Text>();
            // Titles longer than 35 characters are cut to 32 plus "...", so a 50-character title
            // shows as 35 characters; titles of 35 or fewer show unchanged.
            string titleDisplay = video.Title.Length > 35 ? video.Title.Substring(0, 32) + "..." : video.Title;
            titleText.text = titleDisplay;
            titleText.font = _font;
            titleText.fontSize = 12;
            titleText.color = BankTheme.TextPrimary;
            titleText.alignment = TextAnchor.MiddleLeft;
            
            // Duration (right of poster, middle-left)
            var durGo = new GameObject("Type");
            durGo.transform.SetParent(item.transform, false);
            var durRT = durGo.AddComponent<RectTransform>();
            durRT.anchorMin = new Vector2(0.2f, 0.08f);
            durRT.anchorMax = new Vector2(0.4f, 0.5f);
            durRT.offsetMin = Vector2.zero;
            durRT.offsetMax = Vector2.zero;
            
            var durText = durGo.AddComponent<Text>();
            durText.text = video.DurationFormatted;
            durText.font = _font;
            durText.fontSize = 10;
            durText.fontStyle = FontStyle.Bold;
            // The duration text is blue for ContentType "movie" and orange for anything else; the
            // comparison is exact and case-sensitive.
            durText.color = video.ContentType == "movie" ? new Color(0.3f, 0.7f, 0.9f) : new Color(0.9f, 0.6f, 0.3f);
            durText.alignment = TextAnchor.MiddleLeft;
            
            // Views (right of poster, middle-right)
            var viewsGo = new GameObject("Desc");
            viewsGo.transform.SetParent(item.transform, false);
            var viewsRT = viewsGo.AddComponent<RectTransform>();
            viewsRT.anchorMin = new Vector2(0.42f, 0.08f);
            viewsRT.anchorMax = new Vector2(0.98f, 0.5f);
            viewsRT.offsetMin = Vector2.zero;
            viewsRT.offsetMax = Vector2.zero;
            
            var viewsText = viewsGo.AddComponent<Text>();
            // Uses the same truncation at 40 characters: anything longer becomes its first 37
            // characters plus "...".
            string descDisplay = video.Views.Length > 40 ? video.Views.Substring(0, 37) + "..." : video.Views;
            viewsText.text = descDisplay;
            viewsText.font = _font;
            viewsText.fontSize = 9;
            viewsText.color = BankTheme.TextDim;
            viewsText.alignment = TextAnchor.MiddleLeft;
        }
        
        /// <summary>
        /// Opens the detail panel for the clicked result.
        /// </summary>
        private static void OnSearchResultSelected(VideoSearchResult video)
        {
            ShowDetailPanel(video);
        }
        
        /// <summary>
        /// Asks the manager to remove the projector, then closes the overlay; Hide runs even when
        /// no manager exists.
        /// </summary>
        private static void OnRemoveClicked()
        {
            ProjectorManager.Instance?.RemoveProjector();
            Hide();
        }
        
        /// <summary>
        /// Builds the detail panel over the same anchors as the library scroll area (0.02–0.48 by
        /// 0.2–0.84), so it takes that area's place when shown. It starts hidden, and its widgets
        /// are stored in fields for ShowDetailPanel to fill.
        /// </summary>
        private static void CreateDetailPanel(Transform parent)
        {
            _detailPanel = new GameObject("DetailPanel");
            _detailPanel.transform.SetParent(parent, false);
            var rt = _detailPanel.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.02f, 0.2f);
            rt.anchorMax = new Vector2(0.48f, 0.84f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            
            var bg = _detailPanel.AddComponent<Image>();
            // Nearly opaque, so nothing behind it shows through.
            bg.color = new Color(0.08f, 0.08f, 0.10f, 0.98f);
            
            // Back button
            CreateButton(_detailPanel.transform, "< Back", new Vector2(0.02f, 0.92f), new Vector2(0.2f, 0.98f),
                BankTheme.CardBg, OnDetailBackClicked);
            
            // Poster
            var posterGo = new GameObject("Poster");
            posterGo.transform.SetParent(_detailPanel.transform, false);
            var posterRT = posterGo.AddComponent<RectTransform>();
            posterRT.anchorMin = new Vector2(0.02f, 0.5f);
            posterRT.anchorMax = new Vector2(0.35f, 0.9f);
            posterRT.offsetMin = Vector2.zero;
            posterRT.offsetMax = Vector2.zero;
            _detailPoster = posterGo.AddComponent<RawImage>();
            // Grey until a poster texture arrives.
            _detailPoster.color = new Color(0.2f, 0.2f, 0.2f);
            
            // Title
            _detailTitle = CreateText(_detailPanel.transform, "Movie Title", 14, FontStyle.Bold,
                new Vector2(0.37f, 0.82f), new Vector2(0.98f, 0.9f),
                TextAnchor.UpperLeft, BankTheme.TextPrimary);
            
            // Info line
            _detailInfo = CreateText(_detailPanel.transform, "Movie | 2024", 11, FontStyle.Normal,
                new Vector2(0.37f, 0.76f), new Vector2(0.98f, 0.82f),
                TextAnchor.UpperLeft, BankTheme.TextSecondary);
            
            // Description
            _detailDescription = CreateText(_detailPanel.transform, "Description...", 10, FontStyle.Normal,
                new Vector2(0.37f, 0.52f), new Vector2(0.98f, 0.76f),
                TextAnchor.UpperLeft, BankTheme.TextDim);
            
            // Torrents header
            CreateText(_detailPanel.transform, "AVAILABLE STREAMS", 12, FontStyle.Bold,
                new Vector2(0.02f, 0.44f), new Vector2(0.98f, 0.50f),
                TextAnchor.MiddleLeft, BankTheme.TextSecondary);
            
            // This message is replaced by ShowDetailPanel and OnPlayTorrent as loading progresses.
            _torrentStatusText = CreateText(_detailPanel.transform, "Loading streams...", 10, FontStyle.Italic,
                new Vector2(0.02f, 0.38f), new Vector2(0.98f, 0.44f),
                TextAnchor.MiddleLeft, BankTheme.TextDim);
            
            // Torrent list scroll area
            _torrentListContent = CreateScrollArea(_detailPanel.transform,
                new Vector2(0.02f, 0.02f), new Vector2(0.98f, 0.38f));
            
            // Hidden until a search result is selected.
            _detailPanel.SetActive(false);
        }
        
        /// <summary>
        /// Fills the panel for one search result and starts two independent asynchronous loads, one
        /// for the poster and one for the stream options. The list view is hidden by deactivating
        /// Content's grandparent, which CreateScrollArea makes the ScrollArea object, so the whole
        /// scroll area and its background disappear. The text fields are set at once, and the
        /// stream list is cleared before the fetch so the previous title's options do not show
        /// while loading.
        /// </summary>
        private static void ShowDetailPanel(VideoSearchResult video)
        {
            // Recorded before the null check, so the selection is kept even when no panel exists.
            _selectedVideo = video;
            
            if (_detailPanel == null) return;
            
            // Show detail panel, hide list
            _detailPanel.SetActive(true);
            if (_videoListContent != null)
            {
                _videoListContent.transform.parent.parent.gameObject.SetActive(false);
            }
            
            // Update detail info
            if (_detailTitle != null)
            {
                _detailTitle.text = video.Title;
            }
            
            if (_detailInfo != null)
            {
                // The info line reads "duration | uploader".
                _detailInfo.text = $"{video.DurationFormatted} | {video.Uploader}";
            }
            
            if (_detailDescription != null)
            {
                // The description area shows the Views text.
                _detailDescription.text = video.Views;
            }
            
            // Set loading state
            if (_torrentStatusText != null)
            {
                _torrentStatusText.text = "Loading available streams...";
                _torrentStatusText.color = BankTheme.TextDim;
            }
            
            // Load poster
            if (_detailPoster != null && !string.IsNullOrEmpty(video.Thumbnail))
            {
                // On success the texture is shown untinted; on failure the grey placeholder color
                // is restored.
                VideoSearchHelper.LoadThumbnail(video.Thumbnail,
                    (texture) =>
                    {
                        if (_detailPoster != null)
                        {
                            _detailPoster.texture = texture;
                            _detailPoster.color = Color.white;
                        }
                    },
                    () =>
                    {
                        if (_detailPoster != null)
                        {
                            _detailPoster.color = new Color(0.2f, 0.2f, 0.2f);
                        }
                    }
                );
            }
            
            // Clear and fetch torrents
            ClearTorrentList();
            // Options are requested by the result's Id and ContentType. Success stores them,
            // redraws the list and reports the count; an error reports the message and leaves the
            // list empty.
            VideoSearchHelper.GetTorrentOptions(video.Id, video.ContentType,
                (options) =>
                {
                    _torrentOptions = options;
                    RefreshTorrentList();
                    if (_torrentStatusText != null)
                    {
                        _torrentStatusText.text = $"Found {options.Count} stream(s)";
                        _torrentStatusText.color = new Color(0.4f, 0.9f, 0.5f);
                    }
                },
                (error) =>
                {
                    if (_torrentStatusText != null)
                    {
                        _torrentStatusText.text = "Error: " + error;
                        _torrentStatusText.color = new Color(0.9f, 0.4f, 0.4f);
                    }
                }
            );
        }
        
        /// <summary>
        /// Restores the list view that the detail panel replaced and forgets the selection.
        /// OnPlayTorrent also calls it once a stream starts.
        /// </summary>
        private static void OnDetailBackClicked()
        {
            if (_detailPanel != null)
            {
                _detailPanel.SetActive(false);
            }
            if (_videoListContent != null)
            {
                _videoListContent.transform.parent.parent.gameObject.SetActive(true);
            }
            _selectedVideo = null;
        }
        
        /// <summary>
        /// Removes all stream rows in reverse index order.
        /// </summary>
        private static void ClearTorrentList()
        {
            if (_torrentListContent == null) return;
            var content = _torrentListContent.transform;
            for (int i = content.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(content.GetChild(i).gameObject);
            }
        }
        
        /// <summary>
        /// Rebuilds the rows from _torrentOptions at 55 units each, so 3 options need 165 units of
        /// content height. With no options, a single centered message is shown instead.
        /// </summary>
        private static void RefreshTorrentList()
        {
            if (_torrentListContent == null) return;
            
            ClearTorrentList();
            
            if (_torrentOptions.Count == 0)
            {
                var noResults = new GameObject("NoResults");
                noResults.transform.SetParent(_torrentListContent.transform, false);
                var rt = noResults.AddComponent<RectTransform>();
                rt.sizeDelta = new Vector2(0, 40);
                
                var text = noResults.AddComponent<Text>();
                text.text = "No streams found for this title.";
                text.font = _font;
                text.fontSize = 12;
                text.color = BankTheme.TextDim;
                text.alignment = TextAnchor.MiddleCenter;
                return;
            }
            
            float itemHeight = 55f;
            
            var contentRT = _torrentListContent.GetComponent<RectTransform>();
            contentRT.sizeDelta = new Vector2(contentRT.sizeDelta.x, _torrentOptions.Count * itemHeight);
            
            for (int i = 0; i < _torrentOptions.Count; i++)
            {
                var option = _torrentOptions[i];
                CreateTorrentOptionItem(_torrentListContent.transform, option, i, itemHeight);
            }
        }
        
        /// <summary>
        /// Builds one stream row: a colored quality badge at the top left, the source name beside
        /// it, size and seeders below, and a Play button on the right 26% of the row. Only the Play
        /// button is clickable, since the row itself has no Button. The -3 height leaves a 3-unit
        /// gap between rows.
        /// </summary>
        private static void CreateTorrentOptionItem(Transform parent, TorrentOption option, int index, float height)
        {
            var item = new GameObject($"TorrentOption_{index}");
            item.transform.SetParent(parent, false);
            var rt = item.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0, 1);
            rt.anchorMax = new Vector2(1, 1);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0, -index * height);
            rt.sizeDelta = new Vector2(-10, height - 3);
            
            var bg = item.AddComponent<Image>();
            bg.color = BankTheme.CardBg;
            
            // Quality badge
            var qualityGo = new GameObject("Quality");
            qualityGo.transform.SetParent(item.transform, false);
            var qualityRT = qualityGo.AddComponent<RectTransform>();
            qualityRT.anchorMin = new Vector2(0.02f, 0.55f);
            qualityRT.anchorMax = new Vector2(0.2f, 0.95f);
            qualityRT.offsetMin = Vector2.zero;
            qualityRT.offsetMax = Vector2.zero;
            
            var qualityBg = qualityGo.AddComponent<Image>();
            Color qualityColor;
            // The badge color is chosen by exact string match: "4K" and "2160P" are gold, "1080P"
            // is blue and "720P" is green. Anything else, including lowercase forms such as
            // "1080p" or a null quality, gets the dim color.
            switch (option.Quality)
            {
                case "4K":
                case "2160P":
                    qualityColor = new Color(0.8f, 0.6f, 0.2f); // Gold
                    break;
                case "1080P":
                    qualityColor = new Color(0.3f, 0.7f, 0.9f); // Blue
                    break;
                case "720P":
                    qualityColor = new Color(0.5f, 0.8f, 0.5f); // Green
                    break;
                default:
                    qualityColor = BankTheme.TextDim;
                    break;
            }
            qualityBg.color = qualityColor;
            
            var qualityTextGo = new GameObject("QualityText");
            qualityTextGo.transform.SetParent(qualityGo.transform, false);
            var qualityTextRT = qualityTextGo.AddComponent<RectTransform>();
            qualityTextRT.anchorMin = Vector2.zero;
            qualityTextRT.anchorMax = Vector2.one;
            qualityTextRT.offsetMin = Vector2.zero;
            qualityTextRT.offsetMax = Vector2.zero;
            
            var qualityText = qualityTextGo.AddComponent<Text>();
            // An empty or null quality is labeled "SD".
            qualityText.text = string.IsNullOrEmpty(option.Quality) ? "SD" : option.Quality;
            qualityText.font = _font;
            qualityText.fontSize = 10;
            qualityText.fontStyle = FontStyle.Bold;
            qualityText.alignment = TextAnchor.MiddleCenter;
            qualityText.color = Color.white;
            
            // Source name
            var sourceGo = new GameObject("Source");
            sourceGo.transform.SetParent(item.transform, false);
            var sourceRT = sourceGo.AddComponent<RectTransform>();
            sourceRT.anchorMin = new Vector2(0.22f, 0.55f);
            sourceRT.anchorMax = new Vector2(0.7f, 0.95f);
            sourceRT.offsetMin = Vector2.zero;
            sourceRT.offsetMax = Vector2.zero;
            
            var sourceText = sourceGo.AddComponent<Text>();
            // Sources longer than 25 characters show as their first 22 characters plus "...".
            sourceText.text = option.Source.Length > 25 ? option.Source.Substring(0, 22) + "..." : option.Source;
            sourceText.font = _font;
            sourceText.fontSize = 11;
            sourceText.alignment = TextAnchor.MiddleLeft;
            sourceText.color = BankTheme.TextPrimary;
            
            // Info line (size, seeders)
            var infoGo = new GameObject("Info");
            infoGo.transform.SetParent(item.transform, false);
            var infoRT = infoGo.AddComponent<RectTransform>();
            infoRT.anchorMin = new Vector2(0.02f, 0.08f);
            infoRT.anchorMax = new Vector2(0.7f, 0.5f);
            infoRT.offsetMin = Vector2.zero;
            infoRT.offsetMax = Vector2.zero;
            
            var infoText = infoGo.AddComponent<Text>();
            // Size is shown as given, followed by the seeder count.
            infoText.text = $"{option.Size} | {option.Seeders} seeders";
            infoText.font = _font;
            infoText.fontSize = 9;
            infoText.alignment = TextAnchor.MiddleLeft;
            infoText.color = BankTheme.TextDim;
            
            // Play button
            var btnGo = new GameObject("PlayBtn");
            btnGo.transform.SetParent(item.transform, false);
            var btnRT = btnGo.AddComponent<RectTransform>();
            btnRT.anchorMin = new Vector2(0.72f, 0.15f);
            btnRT.anchorMax = new Vector2(0.98f, 0.85f);
            btnRT.offsetMin = Vector2.zero;
            btnRT.offsetMax = Vector2.zero;
            
            var btnBg = btnGo.AddComponent<Image>();
            btnBg.color = new Color(0.2f, 0.7f, 0.3f);
            
            var btn = btnGo.AddComponent<Button>();
            // targetGraphic lets the button tint its green background on hover and press.
            btn.targetGraphic = btnBg;
            var capturedOption = option;
            // Captured per row so each Play button plays its own option.
            btn.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(new Action(() => OnPlayTorrent(capturedOption))));
            
            var btnTextGo = new GameObject("Text");
            btnTextGo.transform.SetParent(btnGo.transform, false);
            var btnTextRT = btnTextGo.AddComponent<RectTransform>();
            btnTextRT.anchorMin = Vector2.zero;
            btnTextRT.anchorMax = Vector2.one;
            btnTextRT.offsetMin = Vector2.zero;
            btnTextRT.offsetMax = Vector2.zero;
            
            var btnText = btnTextGo.AddComponent<Text>();
            btnText.text = "Play";
            btnText.font = _font;
            btnText.fontSize = 10;
            btnText.fontStyle = FontStyle.Bold;
            btnText.alignment = TextAnchor.MiddleCenter;
            btnText.color = BankTheme.TextPrimary;
        }
        
        /// <summary>
        /// Starts an asynchronous stream request for one option. On success it reports the quality
        /// and size, loads the returned DirectUrl into the renderer if one exists, refreshes the
        /// controls and returns to the list view. On error it shows the message and stays on the
        /// detail panel.
        /// </summary>
        private static void OnPlayTorrent(TorrentOption option)
        {
            if (_torrentStatusText != null)
            {
                _torrentStatusText.text = "Loading stream...";
                _torrentStatusText.color = BankTheme.TextDim;
            }
            
            VideoSearchHelper.PlayStream(option,
                (playInfo) =>
                {
                    if (_torrentStatusText != null)
                    {
                        _torrentStatusText.text = $"Playing: {option.Quality} {option.Size}";
                        _torrentStatusText.color = new Color(0.4f, 0.9f, 0.5f);
                    }
                    
                    // Play the video in projector
                    var renderer = ProjectorManager.Instance?.GetRenderer();
                    if (renderer != null)
                    {
                        renderer.LoadVideo(playInfo.DirectUrl);
                    }
                    UpdatePlaybackControls();
                    
                    // Go back to list view
                    OnDetailBackClicked();
                },
                (error) =>
                {
                    if (_torrentStatusText != null)
                    {
                        _torrentStatusText.text = "Error: " + error;
                        _torrentStatusText.color = new Color(0.9f, 0.4f, 0.4f);
                    }
                }
            );
        }
        
        /// <summary>
        /// Copies the renderer's state into the playback widgets. It returns early unless the tree
        /// is built and the root is active, and when no renderer exists, so calling it while hidden
        /// does nothing. The slider writes use SetValueWithoutNotify, so refreshing the display
        /// never fires OnProgressChanged or OnVolumeChanged and therefore never seeks or re-sends
        /// the volume.
        /// </summary>
        public static void UpdatePlaybackControls()
        {
            if (!_isInitialized || _uiRoot == null || !_uiRoot.activeSelf) return;
            
            var renderer = ProjectorManager.Instance?.GetRenderer();
            if (renderer == null) return;
            
            if (_statusText != null)
            {
                _statusText.text = $"Status: {renderer.GetStatusText()}";
            }
            
            if (_nowPlayingText != null)
            {
                var projector = ProjectorStore.PlacedProjector;
                // Shows the file name without its folder or extension, so ".../Trailer.mp4" shows
                // "Trailer"; a missing projector or empty path falls back to the idle text.
                if (projector != null && !string.IsNullOrEmpty(projector.CurrentVideoPath))
                {
                    string fileName = Path.GetFileNameWithoutExtension(projector.CurrentVideoPath);
                    _nowPlayingText.text = fileName;
                }
                else
                {
                    _nowPlayingText.text = "No video selected";
                }
            }
            
            if (_playPauseButtonText != null)
            {
                _playPauseButtonText.text = renderer.IsPlaying ? "Pause" : "Play";
            }
            
            // Updated only while the duration is positive; otherwise the slider keeps its last
            // value.
            if (_progressSlider != null && renderer.Duration > 0)
            {
                // The renderer's playback progress is written into the 0..1 slider.
                _progressSlider.SetValueWithoutNotify((float)renderer.GetPlaybackProgress());
            }
            
            if (_progressText != null)
            {
                string current = FormatTime(renderer.CurrentTime);
                string total = FormatTime(renderer.Duration);
                _progressText.text = $"{current} / {total}";
            }
            
            if (_volumeSlider != null)
            {
                var projector = ProjectorStore.PlacedProjector;
                if (projector != null)
                {
                    // The volume slider follows the projector's stored volume.
                    _volumeSlider.SetValueWithoutNotify(projector.Volume);
                }
            }
        }
        
        /// <summary>
        /// Formats seconds as minutes:seconds with two-digit seconds and no hours field, so 125.7
        /// gives "2:05" and 3725 gives "62:05". Fractions are truncated, not rounded.
        /// </summary>
        private static string FormatTime(double seconds)
        {
            int mins = (int)(seconds / 60);
            int secs = (int)(seconds % 60);
            return $"{mins}:{secs:D2}";
        }
        
        #endregion
        
        #region UI Builders
        
        /// <summary>
        /// Creates a Text stretched to the given anchor box with zero offsets, using the shared
        /// _font. Callers keep the returned component when they need to update it later.
        /// </summary>
        private static Text CreateText(Transform parent, string content, int fontSize,
            FontStyle style, Vector2 anchorMin, Vector2 anchorMax,
            TextAnchor alignment, Color color)
        {
            var go = new GameObject("Text");
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            
            var txt = go.AddComponent<Text>();
            txt.text = content;
            txt.font = _font;
            txt.fontSize = fontSize;
            txt.fontStyle = style;
            txt.alignment = alignment;
            txt.color = color;
            return txt;
        }
        
        /// <summary>
        /// Creates a colored button whose GameObject is named after its label, with a child Text
        /// that fills it. The managed Action is converted to an IL2CPP UnityAction before it is
        /// registered. Callers that need the label reach it through
        /// GetComponentInChildren&lt;Text&gt;.
        /// </summary>
        private static Button CreateButton(Transform parent, string label,
            Vector2 anchorMin, Vector2 anchorMax, Color bgColor, Action onClick)
        {
            var go = new GameObject(label);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            
            var img = go.AddComponent<Image>();
            img.color = bgColor;
            
            var btn = go.AddComponent<Button>();
            // targetGraphic makes the default color-tint transition act on the background image.
            btn.targetGraphic = img;
            btn.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(onClick));
            
            var txtGo = new GameObject("Text");
            txtGo.transform.SetParent(go.transform, false);
            var txtRT = txtGo.AddComponent<RectTransform>();
            txtRT.anchorMin = Vector2.zero;
            txtRT.anchorMax = Vector2.one;
            txtRT.offsetMin = Vector2.zero;
            txtRT.offsetMax = Vector2.zero;
            
            var txt = txtGo.AddComponent<Text>();
            txt.text = label;
            txt.font = _font;
            txt.fontSize = 14;
            txt.alignment = TextAnchor.MiddleCenter;
            txt.color = BankTheme.TextPrimary;
            
            return btn;
        }
        
        /// <summary>
        /// Assembles a Slider from scratch: a thin track in the middle band of the height, a fill
        /// the Slider resizes to the value, and a 15×15 handle moved across a full-size handle
        /// area. The Slider component is added after its children exist so fillRect and handleRect
        /// can be assigned. Min and max are set before value, so the initial value is clamped to
        /// the new range.
        /// </summary>
        private static Slider CreateSlider(Transform parent, Vector2 anchorMin,
            Vector2 anchorMax, float minValue, float maxValue, float value)
        {
            // Slider root
            var sliderGo = new GameObject("Slider");
            sliderGo.transform.SetParent(parent, false);
            var sliderRT = sliderGo.AddComponent<RectTransform>();
            sliderRT.anchorMin = anchorMin;
            sliderRT.anchorMax = anchorMax;
            sliderRT.offsetMin = Vector2.zero;
            sliderRT.offsetMax = Vector2.zero;
            
            // Background
            var bgGo = new GameObject("Background");
            bgGo.transform.SetParent(sliderGo.transform, false);
            var bgRT = bgGo.AddComponent<RectTransform>();
            // The background and the fill area share the 0.4–0.6 vertical band, so the fill lies
            // over the track.
            bgRT.anchorMin = new Vector2(0, 0.4f);
            bgRT.anchorMax = new Vector2(1, 0.6f);
            bgRT.offsetMin = Vector2.zero;
            bgRT.offsetMax = Vector2.zero;
            var bgImg = bgGo.AddComponent<Image>();
            bgImg.color = BankTheme.InputBg;
            
            // Fill area
            var fillAreaGo = new GameObject("FillArea");
            fillAreaGo.transform.SetParent(sliderGo.transform, false);
            var fillAreaRT = fillAreaGo.AddComponent<RectTransform>();
            fillAreaRT.anchorMin = new Vector2(0, 0.4f);
            fillAreaRT.anchorMax = new Vector2(1, 0.6f);
            fillAreaRT.offsetMin = Vector2.zero;
            fillAreaRT.offsetMax = Vector2.zero;
            
            var fillGo = new GameObject("Fill");
            fillGo.transform.SetParent(fillAreaGo.transform, false);
            var fillRT = fillGo.AddComponent<RectTransform>();
            fillRT.anchorMin = Vector2.zero;
            fillRT.anchorMax = Vector2.one;
            fillRT.offsetMin = Vector2.zero;
            fillRT.offsetMax = Vector2.zero;
            var fillImg = fillGo.AddComponent<Image>();
            fillImg.color = BankTheme.Accent;
            
            // Handle area
            var handleAreaGo = new GameObject("HandleArea");
            handleAreaGo.transform.SetParent(sliderGo.transform, false);
            var handleAreaRT = handleAreaGo.AddComponent<RectTransform>();
            handleAreaRT.anchorMin = Vector2.zero;
            handleAreaRT.anchorMax = Vector2.one;
            handleAreaRT.offsetMin = Vector2.zero;
            handleAreaRT.offsetMax = Vector2.zero;
            
            var handleGo = new GameObject("Handle");
            handleGo.transform.SetParent(handleAreaGo.transform, false);
            var handleRT = handleGo.AddComponent<RectTransform>();
            handleRT.sizeDelta = new Vector2(15, 15);
            var handleImg = handleGo.AddComponent<Image>();
            handleImg.color = Color.white;
            
            var slider = sliderGo.AddComponent<Slider>();
            slider.fillRect = fillRT;
            slider.handleRect = handleRT;
            slider.minValue = minValue;
            slider.maxValue = maxValue;
            // No listener exists yet, so this initial assignment triggers none of the handlers
            // above.
            slider.value = value;
            
            return slider;
        }
        
        /// <summary>
        /// Builds a single-line text input. The text area is inset 8 units left and right and 2
        /// units top and bottom, and a RectMask2D clips it, so typed text that overflows
        /// horizontally is cut at that edge. The InputField shows the placeholder while empty and
        /// caps input at 500 characters. Rich text is off on the text component, so typed markup is
        /// shown literally.
        /// </summary>
        private static InputField CreateInputField(Transform parent, Vector2 anchorMin,
            Vector2 anchorMax, string placeholder)
        {
            var go = new GameObject("InputField");
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            
            var bg = go.AddComponent<Image>();
            bg.color = new Color(0.12f, 0.12f, 0.15f, 1f);
            
            var textArea = new GameObject("TextArea");
            textArea.transform.SetParent(go.transform, false);
            var textAreaRT = textArea.AddComponent<RectTransform>();
            textAreaRT.anchorMin = Vector2.zero;
            textAreaRT.anchorMax = Vector2.one;
            textAreaRT.offsetMin = new Vector2(8f, 2f);
            textAreaRT.offsetMax = new Vector2(-8f, -2f);
            
            // Use RectMask2D for better text clipping in IL2CPP
            textArea.AddComponent<RectMask2D>();
            
            // Placeholder
            var placeholderGo = new GameObject("Placeholder");
            placeholderGo.transform.SetParent(textArea.transform, false);
            var phRT = placeholderGo.AddComponent<RectTransform>();
            phRT.anchorMin = Vector2.zero;
            phRT.anchorMax = Vector2.one;
            phRT.offsetMin = Vector2.zero;
            phRT.offsetMax = Vector2.zero;
            var phText = placeholderGo.AddComponent<Text>();
            phText.text = placeholder;
            phText.font = _font;
            phText.fontSize = 11;
            phText.color = new Color(0.5f, 0.5f, 0.5f, 0.8f);
            phText.alignment = TextAnchor.MiddleLeft;
            phText.fontStyle = FontStyle.Italic;
            
            // Text
            var textGo = new GameObject("Text");
            textGo.transform.SetParent(textArea.transform, false);
            var textRT = textGo.AddComponent<RectTransform>();
            textRT.anchorMin = Vector2.zero;
            textRT.anchorMax = Vector2.one;
            textRT.offsetMin = Vector2.zero;
            textRT.offsetMax = Vector2.zero;
            var text = textGo.AddComponent<Text>();
            text.text = "";
            text.font = _font;
            text.fontSize = 11;
            text.color = Color.white;
            text.alignment = TextAnchor.MiddleLeft;
            text.supportRichText = false;
            // Let text overflow horizontally; the RectMask2D clips it
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            
            var input = go.AddComponent<InputField>();
            input.targetGraphic = bg;
            input.textComponent = text;
            input.placeholder = phText;
            input.characterLimit = 500;
            input.caretColor = Color.white;
            input.selectionColor = new Color(0.3f, 0.5f, 0.8f, 0.5f);
            input.caretWidth = 2;
            
            // Single line
            input.lineType = InputField.LineType.SingleLine;
            
            // Content type
            input.contentType = InputField.ContentType.Standard;
            
            return input;
        }
        
        /// <summary>
        /// Builds a vertical-only ScrollRect with a masked viewport and returns the Content object
        /// rather than the ScrollRect. Content is anchored to the top edge with a top pivot and
        /// starts with zero height, so rows placed at negative y offsets grow downward and callers
        /// must set the height themselves. The hierarchy is ScrollArea, then Viewport, then
        /// Content, which ShowDetailPanel and OnDetailBackClicked rely on when they toggle
        /// Content's grandparent.
        /// </summary>
        private static GameObject CreateScrollArea(Transform parent, Vector2 anchorMin, Vector2 anchorMax)
        {
            var scrollGo = new GameObject("ScrollArea");
            scrollGo.transform.SetParent(parent, false);
            var scrollRT = scrollGo.AddComponent<RectTransform>();
            scrollRT.anchorMin = anchorMin;
            scrollRT.anchorMax = anchorMax;
            scrollRT.offsetMin = Vector2.zero;
            scrollRT.offsetMax = Vector2.zero;
            
            var bg = scrollGo.AddComponent<Image>();
            bg.color = BankTheme.ScrollBg;
            
            var scrollRect = scrollGo.AddComponent<ScrollRect>();
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            // Makes wheel scrolling move faster than the default sensitivity of 1.
            scrollRect.scrollSensitivity = 30;
            
            // Viewport
            var viewport = new GameObject("Viewport");
            viewport.transform.SetParent(scrollGo.transform, false);
            var viewportRT = viewport.AddComponent<RectTransform>();
            viewportRT.anchorMin = Vector2.zero;
            viewportRT.anchorMax = Vector2.one;
            viewportRT.offsetMin = Vector2.zero;
            viewportRT.offsetMax = Vector2.zero;
            // A Mask needs a Graphic to define its clipping area, so the viewport gets a white
            // Image whose drawing showMaskGraphic turns off. Only the parts of children inside the
            // viewport remain visible.
            viewport.AddComponent<Mask>().showMaskGraphic = false;
            var viewportImg = viewport.AddComponent<Image>();
            viewportImg.color = Color.white;
            
            // Content
            var content = new GameObject("Content");
            content.transform.SetParent(viewport.transform, false);
            var contentRT = content.AddComponent<RectTransform>();
            contentRT.anchorMin = new Vector2(0, 1);
            contentRT.anchorMax = new Vector2(1, 1);
            contentRT.pivot = new Vector2(0.5f, 1f);
            contentRT.anchoredPosition = Vector2.zero;
            contentRT.sizeDelta = new Vector2(0, 0);
            
            // Assigning the viewport and content lets the ScrollRect move the content and clamp it
            // within the viewport.
            scrollRect.viewport = viewportRT;
            scrollRect.content = contentRT;
            
            return content;
        }
        
        #endregion
    }
}

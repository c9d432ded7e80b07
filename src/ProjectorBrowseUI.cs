/*
 * Builds and runs an in-game Unity UI browser where the player finds a video title, reads its
 * details and starts one of its streams on the projector. All state is held in static fields. The
 * first Show builds one root object holding a search panel, a detail panel and a loading overlay,
 * and later calls reuse it. Content comes back through success and error callbacks from
 * VideoSearchHelper: categories, search results, details and stream options. Each result rebuilds
 * children under a scroll area's Content rect. Thumbnails not yet cached are queued and resolved
 * only while UpdatePendingThumbnails is called each frame. Choosing a stream passes its playable
 * URL to the projector renderer and closes the browser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Object = UnityEngine.Object;
using Application = UnityEngine.Application;
using Color = UnityEngine.Color;
using Font = UnityEngine.Font;
using Cursor = UnityEngine.Cursor;
using CursorLockMode = UnityEngine.CursorLockMode;
using RawImage = UnityEngine.UI.RawImage;

namespace DradeNor
{
    /// <summary>
    /// Projector content browser UI - search and select video content.
    /// </summary>
    public static class ProjectorBrowseUI
    {
        private static bool _isVisible = false;
        private static bool _isShowingDetail = false;

        // UI Colors
        private static readonly Color BgDark = new Color(0.08f, 0.08f, 0.10f, 1f);
        private static readonly Color BgCard = new Color(0.12f, 0.12f, 0.15f, 1f);
        /// <summary>
        /// Neutral fill for buttons that are switched off. The quality buttons and the Cached
        /// toggle swap between this and their own accent colour, and that colour is their only
        /// on/off indicator.
        /// </summary>
        private static readonly Color BgHover = new Color(0.18f, 0.18f, 0.22f, 1f);
        /// <summary>
        /// Fill for the Search button and for the "All" quality button while it is selected.
        /// </summary>
        private static readonly Color AccentPurple = new Color(0.55f, 0.35f, 0.85f, 1f);
        /// <summary>
        /// Marks success in both status texts, the Cached toggle while it is on, and the "C" badge
        /// on streams that have a direct URL.
        /// </summary>
        private static readonly Color AccentGreen = new Color(0.3f, 0.75f, 0.45f, 1f);
        private static readonly Color TextWhite = new Color(0.95f, 0.95f, 0.95f, 1f);
        private static readonly Color TextGray = new Color(0.6f, 0.6f, 0.65f, 1f);
        /// <summary>
        /// Colour for placeholder text, empty-state messages and the stream status when it is not
        /// reporting success.
        /// </summary>
        private static readonly Color TextDim = new Color(0.4f, 0.4f, 0.45f, 1f);

        // UI Elements
        private static GameObject _root;
        /// <summary>
        /// The search panel and the detail panel both fill _root. ShowSearchPanel and
        /// ShowDetailPanel activate one and deactivate the other.
        /// </summary>
        private static GameObject _searchPanel;
        private static GameObject _detailPanel;
        /// <summary>
        /// Created after both panels, so as the last sibling it draws over them. It is shown only
        /// while the category catalogue is being fetched.
        /// </summary>
        private static GameObject _loadingOverlay;
        private static Text _loadingText;
        private static InputField _searchInput;
        private static Text _searchStatus;
        /// <summary>
        /// Holds the Content rect returned by CreateScrollArea, not the scroll object. Results are
        /// added and removed as its children, and its sizeDelta height sets how far the list can
        /// scroll.
        /// </summary>
        private static GameObject _resultsGrid;
        /// <summary>
        /// Content rect of the vertical scroll area under the streams header. PopulateStreams gives
        /// it a height of 60 per visible stream.
        /// </summary>
        private static GameObject _streamsContainer;
        private static RawImage _detailPoster;
        private static Text _detailTitle;
        private static Text _detailYear;
        private static Text _detailDescription;
        private static Text _streamStatus;
        /// <summary>
        /// Content rect of the horizontal cast scroller. PopulateCast sets its width from the
        /// number of cast members.
        /// </summary>
        private static GameObject _castContainer;
        private static Text _detailRating;
        private static Text _detailGenres;
        /// <summary>
        /// The button images are kept after creation so the filter handlers can recolour them when
        /// the user toggles a filter.
        /// </summary>
        private static Image _cachedToggleImg;
        private static Image _qualityAllBtn;
        private static Image _quality4kBtn;
        private static Image _quality1080pBtn;
        private static Image _quality720pBtn;

        // State
        private static bool _showCachedOnly = true;
        /// <summary>
        /// Compared as exact lowercase strings by OnQualityFilterChanged, by the colour checks in
        /// CreateDetailPanel and by the filter switch in PopulateStreams. Together with
        /// _showCachedOnly, it survives closing and reopening because the panel is built only once.
        /// </summary>
        private static string _qualityFilter = "all"; // "all", "4k", "1080p", "720p"
        /// <summary>
        /// The title the detail panel shows. The details and stream callbacks compare their own
        /// video against it by reference and return early on a mismatch, so a late reply for a
        /// title the user has left cannot overwrite the current one. Hide sets it to null, which
        /// makes every outstanding callback drop its result.
        /// </summary>
        private static VideoSearchResult _selectedVideo;
        /// <summary>
        /// Last unfiltered stream list for the selected title. The filter buttons re-run
        /// PopulateStreams over it instead of asking the server again.
        /// </summary>
        private static List<TorrentOption> _currentStreams = new List<TorrentOption>();
        /// <summary>
        /// Stops ShowSearchPanel from starting LoadTrendingContent again once the categories have
        /// been requested. The load's error path and Hide can reset it so a later show tries again.
        /// </summary>
        private static bool _hasTrendingLoaded = false;
        /// <summary>
        /// True only while the category request is in flight. Hide reads it so it does not reset
        /// _hasTrendingLoaded while that request can still fill the grid.
        /// </summary>
        private static bool _isLoading = false;
        /// <summary>
        /// Expected and resolved thumbnail counts for the category view. The total is set when
        /// categories arrive. The loaded count goes up when a card finds a cached texture or has no
        /// thumbnail, and when polling resolves or fails an entry. ClearResults sets both back to
        /// zero.
        /// </summary>
        private static int _totalThumbnails = 0;
        private static int _loadedThumbnails = 0;

        // Pending thumbnail requests - track which images need texture updates and their URLs
        private static readonly List<(RawImage image, string thumbnailUrl)> _pendingImages = new List<(RawImage image, string thumbnailUrl)>();

        // Cache for pre-fetched content
        private static List<ContentCategory> _cachedCategories = null;

        /// <summary>
        /// Read-only view of whether the browser is open, for callers outside this class.
        /// </summary>
        public static bool IsVisible => _isVisible;

        /// <summary>
        /// Called every frame to update thumbnail loading and process texture updates
        /// </summary>
        public static void UpdatePendingThumbnails()
        {
            // While hidden, neither the texture processing nor the queue is touched, so requests
            // made before Hide cannot update images.
            if (!_isVisible) return;

            // First, process textures on main thread (Unity limitation)
            VideoSearchHelper.ProcessPendingTextures();

            // VideoSearchHelper.ProcessPendingTextures runs even when this class has nothing
            // queued. The loop below only runs when at least one image is waiting.
            if (_pendingImages.Count == 0) return;

            // Becomes true only when a texture was actually assigned this frame. Only then does
            // the grid get the forced layout refresh at the end.
            bool anyLoaded = false;
            // A set, so a row with several failed cards in the same frame is repacked only once.
            var rowsToReposition = new HashSet<Transform>();
            var cardsToHide = new List<GameObject>();

            // Check each pending image
            for (int i = _pendingImages.Count - 1; i >= 0; i--)
            {
                // The loop runs from the last index down, so RemoveAt(i) only shifts entries that
                // have already been visited and none is skipped.
                var (image, thumbnailUrl) = _pendingImages[i];

                // Check if image still exists
                try
                {
                    // Unity's overloaded == reports a destroyed object as null. The surrounding
                    // catch also drops entries whose wrapped object throws on access, such as
                    // cards destroyed by ClearResults or ClearCast.
                    if (image == null || image.gameObject == null)
                    {
                        _pendingImages.RemoveAt(i);
                        continue;
                    }
                }
                catch
                {
                    _pendingImages.RemoveAt(i);
                    continue;
                }

                // Check if thumbnail failed to load
                if (VideoSearchHelper.IsThumbnailFailed(thumbnailUrl))
                {
                    try
                    {
                        // A failed poster hides its whole card instead of leaving a grey
                        // placeholder. The detail poster is excluded because its parent is the
                        // detail panel itself, and hiding that would blank the page.
                        var cardParent = image.transform.parent;
                        if (cardParent != null && cardParent.gameObject != null && image != _detailPoster)
                        {
                            cardParent.gameObject.SetActive(false);

                            // For a category card this parent is the row's Content rect. For a
                            // search card it is _resultsGrid, and for a cast photo it is the cast
                            // container; RepositionRowCards leaves both of those unchanged.
                            var rowParent = cardParent.parent;
                            if (rowParent != null)
                            {
                                rowsToReposition.Add(rowParent);
                            }

                            DabLogger.Info(DabLogger.LogModule.UI, "[BrowseUI] Thumbnail failed, hiding card: " + cardParent.gameObject.name);
                            // Destruction waits until after the loop and the repacking. The card
                            // is already inactive, so RepositionRowCards skips it whether or not
                            // Destroy has run.
                            cardsToHide.Add(cardParent.gameObject);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        DabLogger.Minor(DabLogger.LogModule.UI, "[BrowseUI] Failed to hide card: " + ex.Message);
                    }
                    // A failure still counts as resolved, so _loadedThumbnails can reach
                    // _totalThumbnails even when some posters never load.
                    _pendingImages.RemoveAt(i);
                    _loadedThumbnails++;
                    continue;
                }

                // A null result means the download has not finished. The entry stays in the list
                // and is checked again on the next frame.
                var texture = VideoSearchHelper.GetCachedThumbnail(thumbnailUrl);
                if (texture != null)
                {
                    try
                    {
                        image.texture = texture;
                        // Switches from the grey placeholder tint to white, because a RawImage
                        // multiplies its texture by its colour and would otherwise darken the
                        // poster.
                        image.color = Color.white;
                        anyLoaded = true;
                    }
                    catch (System.Exception ex)
                    {
                        DabLogger.Minor(DabLogger.LogModule.UI, "[BrowseUI] Failed to assign texture: " + ex.Message);
                    }
                    _pendingImages.RemoveAt(i);
                    _loadedThumbnails++;
                }
            }

            // Rows are repacked only after the whole list has been scanned, so each affected row
            // moves its cards once per frame.
            foreach (var rowParent in rowsToReposition)
            {
                RepositionRowCards(rowParent);
            }

            foreach (var card in cardsToHide)
            {
                // Destroy errors are ignored because the card has already been hidden and removed
                // from its row's layout.
                try { UnityEngine.Object.Destroy(card); } catch { }
            }

            // Force layout rebuild
            if (anyLoaded && _resultsGrid != null)
            {
                try
                {
                    // Turning the grid off and on, then forcing a canvas update, makes Unity
                    // recompute the layout of the newly textured images in this frame.
                    _resultsGrid.SetActive(false);
                    _resultsGrid.SetActive(true);
                    Canvas.ForceUpdateCanvases();
                }
                catch { }
            }
        }

        /// <summary>
        /// Packs the active "Card_" children of a category row from left to right with no gaps. For
        /// example, if the middle card of three is hidden, the third card moves from x = 12 + 2 ×
        /// 152 = 316 to x = 12 + 1 × 152 = 164. Vertical position and card size are unchanged.
        /// </summary>
        private static void RepositionRowCards(Transform rowTransform)
        {
            if (rowTransform == null) return;
            // The search results grid places cards by column and row, so it is not packed here.
            if (_resultsGrid != null && rowTransform == _resultsGrid.transform) return;

            try
            {
                // These must equal cardWidth and padding in PopulateCategorizedContent, or
                // repacked cards will not line up with the cards that did not move.
                float cardWidth = 140;
                float padding = 12;

                int visibleCount = 0;
                for (int i = 0; i < rowTransform.childCount; i++)
                {
                    var card = rowTransform.GetChild(i);
                    if (card == null) continue;
                    if (!card.gameObject.activeSelf) continue;
                    // The name prefix limits packing to movie cards. Cast cards are named "Cast_",
                    // so a cast container passed in here is walked but nothing in it moves.
                    if (!card.name.StartsWith("Card_")) continue;

                    var cardRect = card.GetComponent<RectTransform>();
                    if (cardRect != null)
                    {
                        float newX = padding + visibleCount * (cardWidth + padding);
                        // Only x changes; y keeps the vertical offset the card was created with.
                        cardRect.anchoredPosition = new Vector2(newX, cardRect.anchoredPosition.y);
                        visibleCount++;
                    }
                }

                DabLogger.Info(DabLogger.LogModule.UI, "[BrowseUI] Repositioned " + visibleCount + " cards in row");
            }
            catch (System.Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.UI, "[BrowseUI] Failed to reposition row cards: " + ex.Message);
            }
        }

        /// <summary>
        /// Opens the browser. The hierarchy is built on the first call only, the shared open flag
        /// is set, the search panel is shown (which may start the category load), and then player
        /// control is taken away.
        /// </summary>
        public static void Show()
        {
            // _root is null only before the first Show. After that the same objects are reused, so
            // filter choices, cached categories and existing cards remain.
            if (_root == null) CreateUI();

            _root.SetActive(true);
            _isVisible = true;
            // Mirrors _isVisible in ProjectorStore so code outside this class can tell the browser
            // is open. Hide clears it again.
            ProjectorStore.IsUIOpen = true;

            ShowSearchPanel();

            // Called last, so the mouse is freed only after the UI is active and can receive
            // clicks.
            FreezePlayer(true);
        }

        /// <summary>
        /// Closes the browser without destroying anything. Only the root is deactivated, and the
        /// next Show returns to the search panel with its previous contents.
        /// </summary>
        public static void Hide()
        {
            if (_root != null) _root.SetActive(false);
            _isVisible = false;
            _isShowingDetail = false;
            // Clearing the selection makes every details or streams callback still in flight
            // return early.
            _selectedVideo = null;
            // Pending thumbnails are dropped here, so the trending grid is rebuilt on the next
            // show to request them again.
            if (_pendingImages.Count > 0 && !_isLoading) _hasTrendingLoaded = false;
            // Clear pending images
            _pendingImages.Clear();

            // Cleared before the player is unfrozen, so the store never reports the UI as open
            // while the player can already move.
            ProjectorStore.IsUIOpen = false;

            // Gives back look, movement, equipping and a locked, hidden cursor.
            FreezePlayer(false);
        }

        /// <summary>
        /// Flips between Show and Hide based on _isVisible, so one input can open and close the
        /// browser.
        /// </summary>
        public static void Toggle()
        {
            if (_isVisible) Hide();
            else Show();
        }

        // -- UI Creation --

        private static void CreateUI()
        {
            // Force font loading first
            GetFont();

            // Built before anything else because every other object is parented under this canvas.
            var canvas = FindOrCreateCanvas();

            _root = new GameObject("ProjectorBrowseUI");
            _root.transform.SetParent(canvas.transform, false);

            var rootRect = _root.AddComponent<RectTransform>();
            // The root covers the middle 75% of the canvas width (12.5% to 87.5%) and the middle
            // 80% of its height (10% to 90%).
            rootRect.anchorMin = new Vector2(0.125f, 0.1f);
            rootRect.anchorMax = new Vector2(0.875f, 0.9f);
            rootRect.offsetMin = Vector2.zero;
            rootRect.offsetMax = Vector2.zero;

            var bg = _root.AddComponent<Image>();
            // Alpha 0.98 leaves the game scene only faintly visible behind the browser.
            bg.color = new Color(0.06f, 0.06f, 0.08f, 0.98f);

            // Create two panels: search and detail
            CreateSearchPanel();
            // The order matters: CreateDetailPanel starts the detail panel inactive, and the
            // overlay comes last so it draws above both panels.
            CreateDetailPanel();
            // The overlay starts hidden. ShowSearchPanel below may show it at once by starting the
            // category load.
            CreateLoadingOverlay();

            // Start with trending content populated - user can then search
            ShowSearchPanel();
        }

        /// <summary>
        /// Builds a full-size dimmed cover with one centred bold message. It is left inactive until
        /// ShowLoading is called.
        /// </summary>
        private static void CreateLoadingOverlay()
        {
            _loadingOverlay = new GameObject("LoadingOverlay");
            _loadingOverlay.transform.SetParent(_root.transform, false);

            var overlayRect = _loadingOverlay.AddComponent<RectTransform>();
            overlayRect.anchorMin = Vector2.zero;
            overlayRect.anchorMax = Vector2.one;
            overlayRect.offsetMin = Vector2.zero;
            overlayRect.offsetMax = Vector2.zero;

            var overlayBg = _loadingOverlay.AddComponent<Image>();
            overlayBg.color = new Color(0.05f, 0.05f, 0.08f, 0.95f);

            // Loading text
            var textGo = new GameObject("LoadingText");
            textGo.transform.SetParent(_loadingOverlay.transform, false);

            var textRect = textGo.AddComponent<RectTransform>();
            textRect.anchorMin = new Vector2(0.3f, 0.4f);
            textRect.anchorMax = new Vector2(0.7f, 0.6f);
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;

            _loadingText = textGo.AddComponent<Text>();
            _loadingText.text = "Loading content...";
            _loadingText.font = GetFont();
            _loadingText.fontSize = 24;
            _loadingText.fontStyle = FontStyle.Bold;
            _loadingText.color = TextWhite;
            _loadingText.alignment = TextAnchor.MiddleCenter;

            _loadingOverlay.SetActive(false);
        }

        /// <summary>
        /// Makes the overlay visible and replaces its text. It does nothing if the overlay has not
        /// been built yet.
        /// </summary>
        private static void ShowLoading(string message)
        {
            if (_loadingOverlay != null)
            {
                _loadingOverlay.SetActive(true);
                if (_loadingText != null)
                    _loadingText.text = message;
            }
        }

        /// <summary>
        /// Hides the overlay. Both the success and the error callbacks of the category load call
        /// it.
        /// </summary>
        private static void HideLoading()
        {
            if (_loadingOverlay != null)
                _loadingOverlay.SetActive(false);
        }

        /// <summary>
        /// Rewrites the overlay text only while the overlay is showing. Integer division truncates
        /// the percentage: 7 of 20 gives 35%, 1 of 3 gives 33%, and a total of 0 gives 0% instead
        /// of dividing by zero.
        /// </summary>
        private static void UpdateLoadingProgress(int loaded, int total)
        {
            if (_loadingText != null && _loadingOverlay != null && _loadingOverlay.activeSelf)
            {
                int percent = total > 0 ? (loaded * 100) / total : 0;
                _loadingText.text = $"Loading thumbnails... {percent}%\n({loaded}/{total})";
            }
        }

        /// <summary>
        /// Lays the search panel out in three bands: a header strip from 95% to 100% of the height
        /// with the input and the Search and X buttons, a status line from 92% to 95%, and the
        /// scrollable results from 1% to 91%.
        /// </summary>
        private static void CreateSearchPanel()
        {
            _searchPanel = new GameObject("SearchPanel");
            _searchPanel.transform.SetParent(_root.transform, false);

            var searchRect = _searchPanel.AddComponent<RectTransform>();
            searchRect.anchorMin = Vector2.zero;
            searchRect.anchorMax = Vector2.one;
            searchRect.offsetMin = Vector2.zero;
            searchRect.offsetMax = Vector2.zero;

            // Search bar background (fixed at top of panel, ignores scroll)
            var searchHeader = CreatePanel(_searchPanel.transform,
                new Vector2(0, 0.95f), new Vector2(1, 1f),
                new Color(0.06f, 0.06f, 0.08f));

            // Search input - centered vertically in the 5% header
            _searchInput = CreateSearchInput(searchHeader.transform,
                new Vector2(0.3f, 0.15f), new Vector2(0.7f, 0.85f));

            // Search button
            CreateButton(searchHeader.transform, "Search",
                new Vector2(0.71f, 0.15f), new Vector2(0.8f, 0.85f),
                AccentPurple, OnSearchClicked);

            // Close button
            CreateButton(searchHeader.transform, "X",
                new Vector2(0.95f, 0.15f), new Vector2(0.995f, 0.85f),
                new Color(0.5f, 0.2f, 0.2f), Hide);

            // Status text (absolute positioned, outside scroll)
            _searchStatus = CreateText(_searchPanel.transform, "AIOStreams Ready",
                16, FontStyle.Bold,
                new Vector2(0.01f, 0.92f), new Vector2(0.28f, 0.95f),
                TextAnchor.MiddleLeft, AccentGreen);

            // Results area (scrollable, below header - starts at 0.91 to 0.01)
            _resultsGrid = CreateScrollArea(_searchPanel.transform,
                new Vector2(0.01f, 0.01f), new Vector2(0.99f, 0.91f));

            // Puts a placeholder message in the empty grid. PopulateCategorizedContent or
            // ShowMessage replaces it once the category request finishes.
            ShowMessage("Loading trending content...");
        }

        /// <summary>
        /// Lays the detail page out with its anchors: a back bar at the top, the poster on the
        /// left, and title, year, rating, genres and a scrolling description on the right. Below
        /// those are the cast row, a streams header with the filter buttons and status, and the
        /// stream list. Every label is filled later by PopulateDetailPanel.
        /// </summary>
        private static void CreateDetailPanel()
        {
            _detailPanel = new GameObject("DetailPanel");
            _detailPanel.transform.SetParent(_root.transform, false);

            var detailRect = _detailPanel.AddComponent<RectTransform>();
            detailRect.anchorMin = Vector2.zero;
            detailRect.anchorMax = Vector2.one;
            detailRect.offsetMin = Vector2.zero;
            detailRect.offsetMax = Vector2.zero;

            var bg = _detailPanel.AddComponent<Image>();
            bg.color = BgDark;

            // Top bar with back button (fixed at top)
            var topBar = CreatePanel(_detailPanel.transform,
                new Vector2(0, 0.94f), new Vector2(1, 1f),
                new Color(0.06f, 0.06f, 0.08f));

            // Returns to the search panel without clearing it, so the previous results or
            // categories are still there.
            CreateButton(topBar.transform, "< Back",
                new Vector2(0.01f, 0.1f), new Vector2(0.1f, 0.9f),
                BgHover, OnBackToSearch);

            // Movie poster (top left, fixed)
            var posterGo = new GameObject("Poster");
            posterGo.transform.SetParent(_detailPanel.transform, false);
            var posterRect = posterGo.AddComponent<RectTransform>();
            posterRect.anchorMin = new Vector2(0.02f, 0.48f);
            posterRect.anchorMax = new Vector2(0.18f, 0.92f);
            posterRect.offsetMin = Vector2.zero;
            posterRect.offsetMax = Vector2.zero;
            // This poster is queued in _pendingImages like the cards. UpdatePendingThumbnails
            // compares against this field and never hides its parent when a download fails.
            _detailPoster = posterGo.AddComponent<RawImage>();
            _detailPoster.color = new Color(0.15f, 0.15f, 0.18f);

            // Title (fixed)
            _detailTitle = CreateText(_detailPanel.transform, "Movie Title", 28, FontStyle.Bold,
                new Vector2(0.2f, 0.86f), new Vector2(0.98f, 0.93f),
                TextAnchor.MiddleLeft, TextWhite);

            // Year/Type (fixed)
            _detailYear = CreateText(_detailPanel.transform, "2024 | Movie", 16, FontStyle.Normal,
                new Vector2(0.2f, 0.8f), new Vector2(0.6f, 0.86f),
                TextAnchor.MiddleLeft, AccentPurple);

            // Rating (fixed)
            _detailRating = CreateText(_detailPanel.transform, "", 18, FontStyle.Bold,
                new Vector2(0.6f, 0.8f), new Vector2(0.98f, 0.86f),
                TextAnchor.MiddleLeft, new Color(1f, 0.85f, 0.3f));

            // Genres (fixed)
            _detailGenres = CreateText(_detailPanel.transform, "", 14, FontStyle.Italic,
                new Vector2(0.2f, 0.75f), new Vector2(0.98f, 0.8f),
                TextAnchor.MiddleLeft, TextGray);

            // Description area (scrollable)
            var descScroll = CreateScrollArea(_detailPanel.transform,
                new Vector2(0.2f, 0.48f), new Vector2(0.98f, 0.74f));

            // The description is a Text inside the Content of a vertical scroll area, so a long
            // overview can be scrolled inside its fixed box.
            var descGo = new GameObject("DescText");
            descGo.transform.SetParent(descScroll.transform, false);
            var descRect = descGo.AddComponent<RectTransform>();
            descRect.anchorMin = new Vector2(0, 1f);
            descRect.anchorMax = new Vector2(1, 1f);
            descRect.pivot = new Vector2(0.5f, 1f);
            descRect.anchoredPosition = Vector2.zero;
            // With horizontal stretch anchors, a width delta of -10 makes the text 10 units
            // narrower than the scroll content. The height of 200 is replaced once the details
            // arrive.
            descRect.sizeDelta = new Vector2(-10, 200); // Will be updated
            _detailDescription = descGo.AddComponent<Text>();
            _detailDescription.text = "Description...";
            _detailDescription.font = GetFont();
            _detailDescription.fontSize = 15;
            _detailDescription.color = TextWhite;
            _detailDescription.alignment = TextAnchor.UpperLeft;

            // Cast section (fixed, horizontal scroll)
            CreateText(_detailPanel.transform, "CAST", 16, FontStyle.Bold,
                new Vector2(0.02f, 0.42f), new Vector2(0.1f, 0.47f),
                TextAnchor.MiddleLeft, TextWhite);

            // The cast cards go into this content rect, which is anchored to the left edge so it
            // grows to the right as PopulateCast widens it.
            _castContainer = CreateHorizontalScrollArea(_detailPanel.transform,
                new Vector2(0.02f, 0.26f), new Vector2(0.98f, 0.42f));

            // Streams header (fixed)
            var streamsHeader = CreatePanel(_detailPanel.transform,
                new Vector2(0.02f, 0.19f), new Vector2(0.98f, 0.25f),
                new Color(0.1f, 0.1f, 0.12f));

            CreateText(streamsHeader.transform, "Streams", 16, FontStyle.Bold,
                new Vector2(0.01f, 0f), new Vector2(0.1f, 1f),
                TextAnchor.MiddleLeft, TextWhite);

            // Quality filter buttons
            _qualityAllBtn = CreateButton(streamsHeader.transform, "All",
                new Vector2(0.11f, 0.12f), new Vector2(0.17f, 0.88f),
                _qualityFilter == "all" ? AccentPurple : BgHover, () => OnQualityFilterChanged("all")).GetComponent<Image>();

            // Each button's first colour comes from the current _qualityFilter. These accent
            // colours must stay the same as those in OnQualityFilterChanged and the badge colours
            // in CreateStreamItem.
            _quality4kBtn = CreateButton(streamsHeader.transform, "4K",
                new Vector2(0.18f, 0.12f), new Vector2(0.24f, 0.88f),
                _qualityFilter == "4k" ? new Color(0.85f, 0.55f, 0.1f) : BgHover, () => OnQualityFilterChanged("4k")).GetComponent<Image>();

            _quality1080pBtn = CreateButton(streamsHeader.transform, "1080p",
                new Vector2(0.25f, 0.12f), new Vector2(0.34f, 0.88f),
                _qualityFilter == "1080p" ? new Color(0.25f, 0.5f, 0.8f) : BgHover, () => OnQualityFilterChanged("1080p")).GetComponent<Image>();

            _quality720pBtn = CreateButton(streamsHeader.transform, "720p",
                new Vector2(0.35f, 0.12f), new Vector2(0.43f, 0.88f),
                _qualityFilter == "720p" ? new Color(0.3f, 0.65f, 0.35f) : BgHover, () => OnQualityFilterChanged("720p")).GetComponent<Image>();

            // Starts green because _showCachedOnly defaults to true, which hides streams without a
            // direct URL.
            _cachedToggleImg = CreateButton(streamsHeader.transform, "Cached",
                new Vector2(0.45f, 0.12f), new Vector2(0.55f, 0.88f),
                _showCachedOnly ? AccentGreen : BgHover, OnToggleCachedOnly).GetComponent<Image>();

            // Right-aligned next to the filter buttons. It shows loading, the stream count, filter
            // summaries and play errors.
            _streamStatus = CreateText(streamsHeader.transform, "Loading...", 13, FontStyle.Normal,
                new Vector2(0.57f, 0f), new Vector2(0.99f, 1f),
                TextAnchor.MiddleRight, TextDim);

            // Streams list (scrollable, starts below header)
            _streamsContainer = CreateScrollArea(_detailPanel.transform,
                new Vector2(0.02f, 0.02f), new Vector2(0.98f, 0.18f));

            // Hidden until a card is clicked. ShowDetailPanel makes it active.
            _detailPanel.SetActive(false);
        }

        /// <summary>
        /// Switches to the search view. Categories are loaded only if they have not been requested
        /// yet and the search box is empty, so coming back from a title after a search keeps the
        /// search results.
        /// </summary>
        private static void ShowSearchPanel()
        {
            _searchPanel?.SetActive(true);
            _detailPanel?.SetActive(false);
            _isShowingDetail = false;

            // Only load trending when panel is freshly shown (not when reused)
            if (!_hasTrendingLoaded)
            {
                // Check if search input exists and has a search in progress
                if (_searchInput == null || string.IsNullOrEmpty(_searchInput.text))
                {
                    // Also runs on the first Show, because CreateUI and Show both call
                    // ShowSearchPanel. The second call does nothing since LoadTrendingContent has
                    // already set _hasTrendingLoaded.
                    LoadTrendingContent();
                }
            }
        }

        /// <summary>
        /// Fills the grid with category rows. A non-empty cached category list is rebuilt into
        /// cards at once without a request. Otherwise the loading overlay is shown and
        /// VideoSearchHelper.GetCategorizedContent is called, and its callbacks fill the grid or
        /// fall back to a search prompt.
        /// </summary>
        private static void LoadTrendingContent()
        {
            // Don't reload if already loaded
            if (_cachedCategories != null && _cachedCategories.Count > 0)
            {
                DabLogger.Info(DabLogger.LogModule.UI, "[BrowseUI] Using cached categories");
                // Update status with cached info
                int total = 0;
                // Counts titles over all categories for the status line. For example, 4 categories
                // of 20 items each give "Browse - 4 categories, 80 titles".
                foreach (var cat in _cachedCategories) total += cat.Items.Count;
                UpdateSearchStatus($"Browse - {_cachedCategories.Count} categories, {total} titles", true);
                PopulateCategorizedContent(_cachedCategories);
                _hasTrendingLoaded = true;
                return;
            }

            // Set before the request so a second ShowSearchPanel while the fetch is running does
            // not start another one.
            _hasTrendingLoaded = true;
            // Hide reads this flag to avoid resetting _hasTrendingLoaded while this request can
            // still fill the grid.
            _isLoading = true;
            ShowLoading("Loading content catalog...");

            // Load all categories with movies and TV shows
            VideoSearchHelper.GetCategorizedContent(
                (categories) =>
                {
                    // Stored for later reopenings, which take the cached branch above and skip the
                    // network.
                    _cachedCategories = categories;
                    _isLoading = false;

                    // Count total items
                    _totalThumbnails = 0;
                    // The loaded count starts again from zero for the new batch. The card builders
                    // and the polling loop add to it as thumbnails resolve.
                    _loadedThumbnails = 0;
                    foreach (var cat in categories)
                    {
                        _totalThumbnails += cat.Items.Count;
                    }

                    UpdateSearchStatus($"Browse - {categories.Count} categories, {_totalThumbnails} titles", true);
                    HideLoading();
                    // Runs after HideLoading so the overlay is removed even if building the cards
                    // throws.
                    PopulateCategorizedContent(categories);
                },
                (error) =>
                {
                    // On failure the grid shows a search prompt instead of categories.
                    _isLoading = false;
                    HideLoading();
                    UpdateSearchStatus("Search for movies or TV shows", true);
                    ShowMessage("Search for movies or TV shows above");
                    _hasTrendingLoaded = false; // Reset so we can retry
                });
        }

        /// <summary>
        /// _selectedVideo has to be set before PopulateDetailPanel starts its requests, because
        /// their callbacks compare against it.
        /// </summary>
        private static void ShowDetailPanel(VideoSearchResult video)
        {
            _selectedVideo = video;
            _searchPanel?.SetActive(false);
            _detailPanel?.SetActive(true);
            _isShowingDetail = true;

            PopulateDetailPanel(video);
        }

        private static void OnBackToSearch()
        {
            ShowSearchPanel();
        }

        /// <summary>
        /// Runs a title search from the input text. Surrounding whitespace is trimmed, and anything
        /// shorter than 2 characters is refused with a red status; for example, " a " becomes "a"
        /// and is rejected. The grid is cleared before the request, and the callbacks fill it with
        /// results or a message.
        /// </summary>
        private static void OnSearchClicked()
        {
            if (_searchInput == null) return;

            string query = _searchInput.text?.Trim();
            if (string.IsNullOrEmpty(query) || query.Length < 2)
            {
                UpdateSearchStatus("Enter at least 2 characters", false);
                return;
            }

            UpdateSearchStatus("Searching...", true);
            // Clears old cards and queued thumbnails right away, so the grid is empty while the
            // search runs.
            ClearResults();

            VideoSearchHelper.Search(query,
                (results) =>
                {
                    UpdateSearchStatus($"Found {results.Count} result(s)", true);
                    // An empty result list still takes this path and simply leaves the grid with
                    // no cards.
                    PopulateResults(results);
                },
                (error) =>
                {
                    UpdateSearchStatus("Error: " + error, false);
                    // Any error, including one the search reports for zero matches, shows the same
                    // hint in the grid.
                    ShowMessage("No results found. Try a different search.");
                });
        }

        /// <summary>
        /// Sets the status line text with green for success and a muted red otherwise.
        /// </summary>
        private static void UpdateSearchStatus(string message, bool success)
        {
            if (_searchStatus != null)
            {
                _searchStatus.text = message;
                _searchStatus.color = success ? AccentGreen : new Color(0.9f, 0.4f, 0.4f);
            }
        }

        /// <summary>
        /// Removes every result card and message and forgets every queued thumbnail. Destroy takes
        /// effect at the end of the frame, so children added later in the same frame sit beside the
        /// old ones until then.
        /// </summary>
        private static void ClearResults()
        {
            if (_resultsGrid == null) return;

            // Clear pending images when clearing results
            _pendingImages.Clear();
            _loadedThumbnails = 0;
            _totalThumbnails = 0;

            var t = _resultsGrid.transform;
            // Going from the last child to the first keeps each index valid however the child list
            // changes.
            for (int i = t.childCount - 1; i >= 0; i--)
            {
                Object.Destroy(t.GetChild(i).gameObject);
            }
        }

        /// <summary>
        /// Replaces the grid's contents with one centred message in the top fifth of the content
        /// rect. The content height is left as it was.
        /// </summary>
        private static void ShowMessage(string message)
        {
            ClearResults();

            if (_resultsGrid == null) return;

            var msgGo = new GameObject("Message");
            msgGo.transform.SetParent(_resultsGrid.transform, false);

            var msgRect = msgGo.AddComponent<RectTransform>();
            msgRect.anchorMin = new Vector2(0, 0.8f);
            msgRect.anchorMax = new Vector2(1, 1f);
            msgRect.offsetMin = Vector2.zero;
            msgRect.offsetMax = Vector2.zero;

            var msgText = msgGo.AddComponent<Text>();
            msgText.text = message;
            msgText.font = GetFont();
            msgText.fontSize = 20;
            msgText.color = TextDim;
            msgText.alignment = TextAnchor.MiddleCenter;
        }

        /// <summary>
        /// Builds one block per category: a header bar, then a horizontally scrolling row of cards.
        /// Blocks are stacked from the top of the grid content and their positions are tracked in
        /// startY.
        /// </summary>
        private static void PopulateCategorizedContent(List<ContentCategory> categories)
        {
            ClearResults();
            if (_resultsGrid == null) return;

            DabLogger.Info(DabLogger.LogModule.UI, $"[BrowseUI] Populating {categories.Count} categories");

            // Layout parameters - horizontal rows
            float cardWidth = 140;
            float headerHeight = 40;
            float rowHeight = 220;
            float cardHeight = 200;
            float padding = 12;
            float startY = 10;

            // Calculate total content height
            var content = _resultsGrid.GetComponent<RectTransform>();
            // Each block takes header 40 + gap 5 + row 220 + gap 15 = 280, the same as rowHeight +
            // headerHeight + 20. With 3 categories the content is 3 × 280 + 40 = 880 tall, and the
            // last row ends at 10 + 840 − 15 = 835.
            float totalContentHeight = categories.Count * (rowHeight + headerHeight + 20) + 40;
            content.sizeDelta = new Vector2(content.sizeDelta.x, totalContentHeight);

            // Create each category as horizontal scrolling row
            foreach (var category in categories)
            {
                DabLogger.Info(DabLogger.LogModule.UI, $"[BrowseUI] Adding category: {category.Name} with {category.Items.Count} items");

                // Category header
                var headerBg = new GameObject("HeaderBg_" + category.Name);
                headerBg.transform.SetParent(_resultsGrid.transform, false);
                var headerBgRect = headerBg.AddComponent<RectTransform>();
                headerBgRect.anchorMin = new Vector2(0, 1);
                headerBgRect.anchorMax = new Vector2(1, 1);
                headerBgRect.pivot = new Vector2(0, 1);
                // The anchors and pivot are at the top-left, so a negative y measures downward
                // from the top of the content.
                headerBgRect.anchoredPosition = new Vector2(0, -startY);
                headerBgRect.sizeDelta = new Vector2(0, headerHeight);
                var headerBgImg = headerBg.AddComponent<Image>();
                headerBgImg.color = new Color(0.12f, 0.12f, 0.15f, 0.8f);

                // Header label
                var headerGo = new GameObject("HeaderText");
                headerGo.transform.SetParent(headerBg.transform, false);
                var headerRect = headerGo.AddComponent<RectTransform>();
                headerRect.anchorMin = Vector2.zero;
                headerRect.anchorMax = Vector2.one;
                headerRect.offsetMin = new Vector2(15, 0);
                headerRect.offsetMax = new Vector2(-15, 0);

                var headerText = headerGo.AddComponent<Text>();
                headerText.text = category.Name.ToUpper();
                headerText.font = GetFont();
                headerText.fontSize = 18;
                headerText.fontStyle = FontStyle.Bold;
                headerText.color = TextWhite;
                headerText.alignment = TextAnchor.MiddleLeft;

                // Moves below the header plus a 5-unit gap, so the row starts where the header
                // ends.
                startY += headerHeight + 5;

                // Create horizontal scroll row for this category
                var rowScroll = new GameObject("Row_" + category.Name);
                rowScroll.transform.SetParent(_resultsGrid.transform, false);
                var rowRect = rowScroll.AddComponent<RectTransform>();
                rowRect.anchorMin = new Vector2(0, 1);
                rowRect.anchorMax = new Vector2(1, 1);
                rowRect.pivot = new Vector2(0, 1);
                rowRect.anchoredPosition = new Vector2(0, -startY);
                rowRect.sizeDelta = new Vector2(0, rowHeight);

                // Add background
                var rowImg = rowScroll.AddComponent<Image>();
                rowImg.color = new Color(0.08f, 0.08f, 0.1f, 0.5f);
                // The row background does not catch raycasts, so it cannot block clicks meant for
                // the cards.
                rowImg.raycastTarget = false;

                // Add ScrollRect with horizontal scrolling
                var rowScrollRect = rowScroll.AddComponent<ScrollRect>();
                rowScrollRect.horizontal = true;
                rowScrollRect.vertical = false;
                // A sensitivity of 0 makes the mouse wheel move this row by nothing. The row can
                // still be dragged sideways.
                rowScrollRect.scrollSensitivity = 0f; // Blocked - use larger touch area for scrolling
                rowScrollRect.movementType = ScrollRect.MovementType.Elastic;
                rowScrollRect.elasticity = 0.1f;

                // Viewport for row
                var viewport = new GameObject("Viewport");
                viewport.transform.SetParent(rowScroll.transform, false);
                var viewportRect = viewport.AddComponent<RectTransform>();
                viewportRect.anchorMin = Vector2.zero;
                viewportRect.anchorMax = Vector2.one;
                viewportRect.offsetMin = Vector2.zero;
                viewportRect.offsetMax = Vector2.zero;
                // The mask clips cards to the viewport, and showMaskGraphic hides the mask's own
                // image, so the near-transparent colour below is never drawn.
                var viewportMask = viewport.AddComponent<Mask>();
                viewportMask.showMaskGraphic = false;
                var viewportImg = viewport.AddComponent<Image>();
                viewportImg.color = new Color(1, 1, 1, 0.01f);
                viewportImg.raycastTarget = false;

                // Content that scrolls horizontally
                var rowContent = new GameObject("Content");
                rowContent.transform.SetParent(viewport.transform, false);
                var rowContentRect = rowContent.AddComponent<RectTransform>();
                // Anchor to LEFT edge - cards will extend naturally to the right
                rowContentRect.anchorMin = new Vector2(0, 0);
                // Anchored to the left edge and stretched to the row's full height, so cards are
                // placed from x = 0 while their height follows the row.
                rowContentRect.anchorMax = new Vector2(0, 1);
                rowContentRect.pivot = new Vector2(0, 0.5f);
                rowContentRect.anchoredPosition = Vector2.zero;

                // Calculate content width - fixed width based on card count
                float contentWidth = category.Items.Count * (cardWidth + padding) + padding + 20;
                // The width is fixed from the card count: 10 items give 10 × 152 + 12 + 20 = 1552.
                // RepositionRowCards does not change it after cards are hidden.
                rowContentRect.sizeDelta = new Vector2(contentWidth, 0);

                rowScrollRect.viewport = viewportRect;
                rowScrollRect.content = rowContentRect;

                // Add movie cards horizontally
                for (int i = 0; i < category.Items.Count; i++)
                {
                    var video = category.Items[i];
                    // Cards are spaced one card width plus padding apart; the fourth card (i = 3)
                    // starts at 12 + 3 × 152 = 468.
                    float x = padding + i * (cardWidth + padding);
                    CreateMovieCardInRow(rowContentRect, video, x, cardWidth, cardHeight);
                }

                startY += rowHeight + 15;
            }

            DabLogger.Info(DabLogger.LogModule.UI, $"[BrowseUI] Total content height: {totalContentHeight}");
        }

        /// <summary>
        /// Builds one clickable card in a category row. It has a poster image and a title strip.
        /// Its thumbnail is either set straight from the cache or requested and queued for
        /// UpdatePendingThumbnails.
        /// </summary>
        private static void CreateMovieCardInRow(RectTransform parent, VideoSearchResult video, float x, float width, float height)
        {
            var cardGo = new GameObject("Card_" + video.Id);
            cardGo.transform.SetParent(parent, false);

            var cardRect = cardGo.AddComponent<RectTransform>();
            cardRect.anchorMin = new Vector2(0, 0.05f);
            cardRect.anchorMax = new Vector2(0, 0.95f);
            cardRect.pivot = new Vector2(0, 0.5f);
            cardRect.anchoredPosition = new Vector2(x, 0);
            // The card's vertical anchors are 5% and 95% of the row, so a height delta of zero
            // makes it fill that span. Only the width comes from the argument.
            cardRect.sizeDelta = new Vector2(width, 0);

            var cardBg = cardGo.AddComponent<Image>();
            cardBg.color = new Color(0.15f, 0.15f, 0.18f, 1f);

            var cardBtn = cardGo.AddComponent<Button>();
            cardBtn.targetGraphic = cardBg;
            // A separate local for the lambda, so the click handler keeps this card's video.
            var capturedVideo = video;
            // Il2CppInterop cannot pass a managed Action straight to a Unity event, so
            // DelegateSupport converts it into an interop UnityAction first.
            cardBtn.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(new Action(() => ShowDetailPanel(capturedVideo))));

            // Poster
            var posterGo = new GameObject("Poster");
            posterGo.transform.SetParent(cardGo.transform, false);
            var posterRect = posterGo.AddComponent<RectTransform>();
            posterRect.anchorMin = new Vector2(0.05f, 0.2f);
            posterRect.anchorMax = new Vector2(0.95f, 0.95f);
            posterRect.offsetMin = Vector2.zero;
            posterRect.offsetMax = Vector2.zero;

            var poster = posterGo.AddComponent<RawImage>();
            // This grey stays until a texture is assigned. It is also what shows if the card is
            // kept with no thumbnail.
            poster.color = new Color(0.25f, 0.25f, 0.3f, 1f);

            // Load thumbnail - partial progress happens silently
            if (!string.IsNullOrEmpty(video.Thumbnail))
            {
                var cachedTex = VideoSearchHelper.GetCachedThumbnail(video.Thumbnail);
                if (cachedTex != null)
                {
                    poster.texture = cachedTex;
                    poster.color = Color.white;
                    // A texture that is already cached counts as loaded at once, so the counters
                    // stay in step with what is on screen.
                    _loadedThumbnails++;
                }
                else
                {
                    // Request it if not cached - completion happens silently
                    VideoSearchHelper.RequestThumbnail(video.Thumbnail);
                    // The poster reference and URL are queued together. UpdatePendingThumbnails
                    // later looks the URL up in the cache and either fills this poster or hides
                    // the card.
                    _pendingImages.Add((poster, video.Thumbnail));
                }
            }
            else
            {
                // A card with no thumbnail URL has nothing to wait for and counts as loaded.
                _loadedThumbnails++;
            }

            // Title at bottom
            var titleGoBg = new GameObject("TitleBg");
            titleGoBg.transform.SetParent(cardGo.transform, false);
            var titleBgRect = titleGoBg.AddComponent<RectTransform>();
            titleBgRect.anchorMin = new Vector2(0, 0);
            titleBgRect.anchorMax = new Vector2(1, 0.2f);
            titleBgRect.offsetMin = Vector2.zero;
            titleBgRect.offsetMax = Vector2.zero;
            var titleBg = titleGoBg.AddComponent<Image>();
            titleBg.color = new Color(0.08f, 0.08f, 0.1f, 0.9f);

            var titleGo = new GameObject("Title");
            titleGo.transform.SetParent(titleGoBg.transform, false);
            var titleRect = titleGo.AddComponent<RectTransform>();
            titleRect.anchorMin = Vector2.zero;
            titleRect.anchorMax = Vector2.one;
            titleRect.offsetMin = new Vector2(4, 2);
            titleRect.offsetMax = new Vector2(-4, -2);

            var title = titleGo.AddComponent<Text>();
            string titleText = video.Title ?? "Unknown";
            // A title longer than 18 characters is cut to 15 plus "...", which is 18 characters in
            // all; a 20-character title ends up with exactly 18. A null title shows as "Unknown".
            if (titleText.Length > 18) titleText = titleText.Substring(0, 15) + "...";
            title.text = titleText;
            title.font = GetFont();
            title.fontSize = 12;
            title.fontStyle = FontStyle.Normal;
            title.color = TextWhite;
            title.alignment = TextAnchor.MiddleCenter;
            title.horizontalOverflow = HorizontalWrapMode.Wrap;
            title.verticalOverflow = VerticalWrapMode.Truncate;
        }

        /// <summary>
        /// Lays search results out in a fixed 6-column grid. For 13 results, rows = ceil(13 / 6) =
        /// 3 and the content height is 3 × 232 + 12 + 20 = 728. Result 7 lands in column 1, row 1,
        /// at x = 12 + 162 = 174 and y = −(12 + 232) = −244.
        /// </summary>
        private static void PopulateResults(List<VideoSearchResult> results)
        {
            ClearResults();
            if (_resultsGrid == null) return;

            float cardWidth = 150;
            float cardHeight = 220;
            float padding = 12;
            int columns = 6;

            var content = _resultsGrid.GetComponent<RectTransform>();
            int rows = Mathf.CeilToInt(results.Count / (float)columns);
            content.sizeDelta = new Vector2(content.sizeDelta.x, rows * (cardHeight + padding) + padding + 20);

            for (int i = 0; i < results.Count; i++)
            {
                var video = results[i];
                int col = i % columns;
                int row = i / columns;

                float x = padding + col * (cardWidth + padding);
                float y = -(padding + row * (cardHeight + padding));

                CreateMovieCard(_resultsGrid.transform, video, x, y, cardWidth, cardHeight);
            }
        }

        /// <summary>
        /// Builds a fixed-size search result card anchored at the top-left of the grid. If its
        /// poster fails, UpdatePendingThumbnails only hides it, because RepositionRowCards returns
        /// without changes for _resultsGrid.
        /// </summary>
        private static void CreateMovieCard(Transform parent, VideoSearchResult video, float x, float y, float width, float height)
        {
            var cardGo = new GameObject("Card_" + video.Id);
            cardGo.transform.SetParent(parent, false);

            var cardRect = cardGo.AddComponent<RectTransform>();
            cardRect.anchorMin = new Vector2(0, 1);
            cardRect.anchorMax = new Vector2(0, 1);
            cardRect.pivot = new Vector2(0, 1);
            cardRect.anchoredPosition = new Vector2(x, y);
            cardRect.sizeDelta = new Vector2(width, height);

            var cardBg = cardGo.AddComponent<Image>();
            cardBg.color = new Color(0.1f, 0.1f, 0.12f, 0.5f);

            var cardBtn = cardGo.AddComponent<Button>();
            cardBtn.targetGraphic = cardBg;
            var capturedVideo = video;
            cardBtn.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(new Action(() => ShowDetailPanel(capturedVideo))));

            // Poster
            var posterGo = new GameObject("Poster");
            posterGo.transform.SetParent(cardGo.transform, false);
            var posterRect = posterGo.AddComponent<RectTransform>();
            posterRect.anchorMin = new Vector2(0.02f, 0.15f);
            posterRect.anchorMax = new Vector2(0.98f, 0.98f);
            posterRect.offsetMin = Vector2.zero;
            posterRect.offsetMax = Vector2.zero;

            var poster = posterGo.AddComponent<RawImage>();
            poster.color = new Color(0.18f, 0.18f, 0.22f);

            if (!string.IsNullOrEmpty(video.Thumbnail))
            {
                var cachedTex = VideoSearchHelper.GetCachedThumbnail(video.Thumbnail);
                if (cachedTex != null)
                {
                    poster.texture = cachedTex;
                    poster.color = Color.white;
                }
                else
                {
                    VideoSearchHelper.RequestThumbnail(video.Thumbnail);
                    _pendingImages.Add((poster, video.Thumbnail));
                }
            }

            // Title below poster
            var titleGo = new GameObject("Title");
            titleGo.transform.SetParent(cardGo.transform, false);
            var titleRect = titleGo.AddComponent<RectTransform>();
            titleRect.anchorMin = new Vector2(0.02f, 0);
            titleRect.anchorMax = new Vector2(0.98f, 0.14f);
            titleRect.offsetMin = Vector2.zero;
            titleRect.offsetMax = Vector2.zero;

            var title = titleGo.AddComponent<Text>();
            // Uses the same 18-character limit as category cards, cutting to 15 characters plus
            // "...".
            string titleText = video.Title.Length > 18 ? video.Title.Substring(0, 15) + "..." : video.Title;
            title.text = titleText;
            title.font = GetFont();
            title.fontSize = 12;
            title.color = TextGray;
            title.alignment = TextAnchor.UpperCenter;
        }

        /// <summary>
        /// Fills the detail panel in two stages. Values from the search result are shown
        /// immediately, and rating, genres and cast are cleared. Then two independent requests
        /// fetch details and stream options. Each callback returns early if the user has moved to
        /// another title.
        /// </summary>
        private static void PopulateDetailPanel(VideoSearchResult video)
        {
            // Set title and basic info immediately
            if (_detailTitle != null)
                _detailTitle.text = video.Title;

            if (_detailYear != null)
            {
                var parts = new List<string>();
                if (!string.IsNullOrEmpty(video.Year))
                    parts.Add(video.Year);
                // Any ContentType other than the exact string "series" is shown as "Movie".
                parts.Add(video.ContentType == "series" ? "TV Series" : "Movie");
                _detailYear.text = string.Join(" | ", parts);
            }

            // Description from search result (fallback)
            if (_detailDescription != null)
            {
                // The description falls back in order: the result's Description, then its Views
                // field, then "Loading details...".
                string desc = !string.IsNullOrEmpty(video.Description) ? video.Description :
                             (!string.IsNullOrEmpty(video.Views) ? video.Views : "Loading details...");
                _detailDescription.text = desc;
            }

            // Clear rating and genres until TMDB loads
            if (_detailRating != null)
                _detailRating.text = "";
            if (_detailGenres != null)
                _detailGenres.text = "";

            // Clear cast until we get data
            ClearCast();

            // Poster - CLEAR old one
            if (_detailPoster != null)
            {
                // The previous title's texture is cleared first, so the old poster never shows
                // while the new one loads.
                _detailPoster.color = new Color(0.15f, 0.15f, 0.18f);
                _detailPoster.texture = null; // Clear old poster

                if (!string.IsNullOrEmpty(video.Thumbnail))
                {
                    var cachedTex = VideoSearchHelper.GetCachedThumbnail(video.Thumbnail);
                    if (cachedTex != null)
                    {
                        _detailPoster.texture = cachedTex;
                        _detailPoster.color = Color.white;
                    }
                    else
                    {
                        VideoSearchHelper.RequestThumbnail(video.Thumbnail);
                        // If this download fails, the poster keeps its grey colour, because the
                        // failure handling skips _detailPoster.
                        _pendingImages.Add((_detailPoster, video.Thumbnail));
                    }
                }
            }

            // Fetch TMDB data for this specific video
            VideoSearchHelper.GetTMDBDetails(video.Id, video.ContentType,
                (tmdb) =>
                {
                    // A reference check: details for a title the user has since left or closed are
                    // thrown away.
                    if (_selectedVideo != video) return;
                    DabLogger.Info(DabLogger.LogModule.UI, $"[BrowseUI] Got TMDB data: {tmdb.Title}, {tmdb.Cast.Count} cast");

                    // Update description from TMDB with dynamic font sizing
                    if (_detailDescription != null && !string.IsNullOrEmpty(tmdb.Overview))
                    {
                        _detailDescription.text = tmdb.Overview;

                        // Dynamic font sizing - smaller descriptions get larger font
                        int descLength = tmdb.Overview.Length;
                        // Shorter overviews get larger text. For example, 120 characters give 18,
                        // 400 give 15 and 800 give 14.
                        if (descLength > 500)
                            _detailDescription.fontSize = 14;
                        else if (descLength > 300)
                            _detailDescription.fontSize = 15;
                        else if (descLength > 150)
                            _detailDescription.fontSize = 16;
                        else
                            _detailDescription.fontSize = 18;

                        // Resize text area based on content
                        var descRect = _detailDescription.GetComponent<RectTransform>();
                        if (descRect != null)
                        {
                            // The height is half the character count with a floor of 100: 400
                            // characters give 200 and 120 give 100. The width delta stays at its
                            // initial -10.
                            float baseHeight = Mathf.Max(100, descLength / 2f);
                            descRect.sizeDelta = new Vector2(descRect.sizeDelta.x, baseHeight);
                        }
                    }

                    // Update rating
                    if (_detailRating != null && tmdb.VoteAverage > 0)
                    {
                        // F1 rounds to one decimal, so 7.456 shows as "★ 7.5/10". A score of 0 or
                        // less leaves the field empty.
                        _detailRating.text = $"★ {tmdb.VoteAverage:F1}/10";
                    }

                    // Update genres
                    if (_detailGenres != null && tmdb.Genres.Count > 0)
                    {
                        // Genres appear in the order the details list them, joined with a bullet
                        // separator.
                        _detailGenres.text = string.Join(" • ", tmdb.Genres);
                    }

                    // Update year with actual release date
                    if (_detailYear != null)
                    {
                        var yearParts = new List<string>();
                        if (!string.IsNullOrEmpty(tmdb.ReleaseDate))
                        {
                            // Extract just the year
                            string releaseYear = tmdb.ReleaseDate.Length >= 4 ? tmdb.ReleaseDate.Substring(0, 4) : tmdb.ReleaseDate;
                            // Keeps the first four characters of the release date, for example
                            // "2019-05-03" becomes "2019". A shorter date is used as it is.
                            yearParts.Add(releaseYear);
                        }
                        yearParts.Add(video.ContentType == "series" ? "TV Series" : "Movie");
                        // Runtime in minutes becomes hours and minutes: 135 gives "2h 15m" and 45
                        // gives "45m". A missing or zero runtime is left out.
                        if (tmdb.Runtime.HasValue && tmdb.Runtime.Value > 0)
                        {
                            int hours = tmdb.Runtime.Value / 60;
                            int mins = tmdb.Runtime.Value % 60;
                            yearParts.Add(hours > 0 ? $"{hours}h {mins}m" : $"{mins}m");
                        }
                        _detailYear.text = string.Join(" | ", yearParts);
                    }

                    // Add cast members
                    PopulateCast(tmdb.Cast);
                },
                (error) =>
                {
                    // On error the description, year and poster from the search result stay as
                    // they were.
                    DabLogger.Minor(DabLogger.LogModule.UI, "[BrowseUI] TMDB error: " + error);
                    // Keep existing description from ALLDebrid
                });

            // Clear streams and load fresh
            ClearStreams();
            // Passing false gives the dim colour while the request runs. The success callback
            // switches it to green.
            UpdateStreamStatus("Loading streams...", false);

            DabLogger.Info(DabLogger.LogModule.UI, $"[BrowseUI] Fetching streams for {video.Id} ({video.ContentType})");

            // Runs alongside the details request. Either may finish first, since they write to
            // different parts of the panel.
            VideoSearchHelper.GetTorrentOptions(video.Id, video.ContentType,
                (options) =>
                {
                    // The same stale-title check as the details callback, so a late list cannot
                    // replace the streams of another title.
                    if (_selectedVideo != video) return;
                    // Stored unfiltered, so the Cached and quality buttons can filter again
                    // without a new request.
                    _currentStreams = options;
                    DabLogger.Info(DabLogger.LogModule.UI, $"[BrowseUI] Got {options.Count} streams");
                    UpdateStreamStatus($"Found {options.Count} stream(s)", true);
                    PopulateStreams(options);
                },
                (error) =>
                {
                    // Errors for a title that is no longer selected are ignored, so they never
                    // overwrite the current status.
                    if (_selectedVideo != video) return;
                    DabLogger.Minor(DabLogger.LogModule.UI, "[BrowseUI] Stream error: " + error);
                    UpdateStreamStatus("Error: " + error, false);
                });
        }

        /// <summary>
        /// Destroys every row in the stream list, including the "no streams" message. Content
        /// height is not reset here; PopulateStreams sets it again.
        /// </summary>
        private static void ClearStreams()
        {
            if (_streamsContainer == null) return;

            var t = _streamsContainer.transform;
            for (int i = t.childCount - 1; i >= 0; i--)
            {
                Object.Destroy(t.GetChild(i).gameObject);
            }
        }

        /// <summary>
        /// Destroys every cast card, so PopulateDetailPanel leaves no cast from the previous title
        /// while details load.
        /// </summary>
        private static void ClearCast()
        {
            if (_castContainer == null) return;

            var t = _castContainer.transform;
            for (int i = t.childCount - 1; i >= 0; i--)
            {
                Object.Destroy(t.GetChild(i).gameObject);
            }
        }

        /// <summary>
        /// Sizes the cast content to hold every card and builds them left to right. An empty cast
        /// list returns before resizing, so the container stays empty and keeps its old width. For
        /// 8 members the width is 8 × 110 + 10 = 890.
        /// </summary>
        private static void PopulateCast(List<CastMember> cast)
        {
            if (_castContainer == null || cast.Count == 0) return;

            float cardWidth = 100;
            float padding = 10;

            var content = _castContainer.GetComponent<RectTransform>();
            if (content != null)
            {
                // A height delta of 0 with top-to-bottom anchors keeps the content at the
                // viewport's full height. Only the width grows.
                content.sizeDelta = new Vector2(cast.Count * (cardWidth + padding) + padding, 0);
            }

            for (int i = 0; i < cast.Count; i++)
            {
                var member = cast[i];
                CreateCastCard(_castContainer.transform, member, i, cardWidth, padding);
            }
        }

        /// <summary>
        /// Builds one cast card with a photo, name and optional character line. The photo goes
        /// through the same cache lookup and pending queue as posters. If the photo fails,
        /// UpdatePendingThumbnails hides the card but does not move its neighbours.
        /// </summary>
        private static void CreateCastCard(Transform parent, CastMember member, int index, float width, float padding)
        {
            var cardGo = new GameObject($"Cast_{index}");
            cardGo.transform.SetParent(parent, false);

            var cardRect = cardGo.AddComponent<RectTransform>();
            cardRect.anchorMin = new Vector2(0, 0);
            cardRect.anchorMax = new Vector2(0, 1);
            cardRect.pivot = new Vector2(0, 0.5f);
            // Each card is placed by index: card 3 starts at 10 + 3 × 110 = 340.
            cardRect.anchoredPosition = new Vector2(padding + index * (width + padding), 0);
            cardRect.sizeDelta = new Vector2(width, 0);

            // Profile picture
            var imgGo = new GameObject("Photo");
            imgGo.transform.SetParent(cardGo.transform, false);
            var imgRect = imgGo.AddComponent<RectTransform>();
            imgRect.anchorMin = new Vector2(0.05f, 0.28f);
            imgRect.anchorMax = new Vector2(0.95f, 0.98f);
            imgRect.offsetMin = Vector2.zero;
            imgRect.offsetMax = Vector2.zero;

            var photo = imgGo.AddComponent<RawImage>();
            photo.color = new Color(0.2f, 0.2f, 0.25f);

            if (!string.IsNullOrEmpty(member.ProfileUrl))
            {
                var cachedTex = VideoSearchHelper.GetCachedThumbnail(member.ProfileUrl);
                if (cachedTex != null)
                {
                    photo.texture = cachedTex;
                    photo.color = Color.white;
                }
                else
                {
                    VideoSearchHelper.RequestThumbnail(member.ProfileUrl);
                    _pendingImages.Add((photo, member.ProfileUrl));
                }
            }

            // Name
            var nameGo = new GameObject("Name");
            nameGo.transform.SetParent(cardGo.transform, false);
            var nameRect = nameGo.AddComponent<RectTransform>();
            nameRect.anchorMin = new Vector2(0, 0.15f);
            nameRect.anchorMax = new Vector2(1, 0.35f);
            nameRect.offsetMin = Vector2.zero;
            nameRect.offsetMax = Vector2.zero;

            var nameText = nameGo.AddComponent<Text>();
            // Names longer than 12 characters are cut to 10 plus "..", so no name shows more than
            // 12 characters.
            nameText.text = member.Name.Length > 12 ? member.Name.Substring(0, 10) + ".." : member.Name;
            nameText.font = GetFont();
            nameText.fontSize = 10;
            nameText.color = TextWhite;
            nameText.alignment = TextAnchor.MiddleCenter;

            // Character (if available)
            if (!string.IsNullOrEmpty(member.Character))
            {
                var charGo = new GameObject("Character");
                charGo.transform.SetParent(cardGo.transform, false);
                var charRect = charGo.AddComponent<RectTransform>();
                charRect.anchorMin = new Vector2(0, 0);
                charRect.anchorMax = new Vector2(1, 0.15f);
                charRect.offsetMin = Vector2.zero;
                charRect.offsetMax = Vector2.zero;

                var charText = charGo.AddComponent<Text>();
                // Character names get a slightly longer limit: over 14 characters they become 12
                // plus "..".
                string charStr = member.Character.Length > 14 ? member.Character.Substring(0, 12) + ".." : member.Character;
                charText.text = charStr;
                charText.font = GetFont();
                charText.fontSize = 9;
                charText.color = TextDim;
                charText.alignment = TextAnchor.MiddleCenter;
            }
        }

        /// <summary>
        /// Success shows green; anything else uses the dim colour instead of red, unlike the search
        /// status.
        /// </summary>
        private static void UpdateStreamStatus(string message, bool success)
        {
            if (_streamStatus != null)
            {
                _streamStatus.text = message;
                _streamStatus.color = success ? AccentGreen : TextDim;
            }
        }

        /// <summary>
        /// Flips the cached-only filter, recolours its button and re-filters the streams already
        /// loaded. Before any streams arrive only the flag and colour change.
        /// </summary>
        private static void OnToggleCachedOnly()
        {
            _showCachedOnly = !_showCachedOnly;
            if (_cachedToggleImg != null)
            {
                _cachedToggleImg.color = _showCachedOnly ? AccentGreen : BgHover;
            }
            // Update the existing stream list without reloading from server
            if (_currentStreams.Count > 0)
            {
                // Filters again from the stored full list. The result depends on both this flag
                // and the quality filter.
                PopulateStreams(_currentStreams);
            }
            DabLogger.Info(DabLogger.LogModule.UI, $"[BrowseUI] Cached Only toggled: {_showCachedOnly}");
        }

        /// <summary>
        /// Selects one quality filter, recolours all four buttons so only the chosen one is
        /// highlighted, and re-filters the stored streams.
        /// </summary>
        private static void OnQualityFilterChanged(string quality)
        {
            _qualityFilter = quality;
            // Update button colors
            if (_qualityAllBtn != null) _qualityAllBtn.color = quality == "all" ? AccentPurple : BgHover;
            if (_quality4kBtn != null) _quality4kBtn.color = quality == "4k" ? new Color(0.85f, 0.55f, 0.1f) : BgHover;
            if (_quality1080pBtn != null) _quality1080pBtn.color = quality == "1080p" ? new Color(0.25f, 0.5f, 0.8f) : BgHover;
            if (_quality720pBtn != null) _quality720pBtn.color = quality == "720p" ? new Color(0.3f, 0.65f, 0.35f) : BgHover;
            // Update the existing stream list without reloading from server
            if (_currentStreams.Count > 0)
            {
                PopulateStreams(_currentStreams);
            }
            DabLogger.Info(DabLogger.LogModule.UI, "[BrowseUI] Quality filter changed: " + quality);
        }

        /// <summary>
        /// Rebuilds the stream list from the full list after filtering. With cached-only on, only
        /// streams with a direct URL remain. With a quality chosen, only streams whose quality text
        /// matches it remain. If nothing is left, a message row is shown instead.
        /// </summary>
        private static void PopulateStreams(List<TorrentOption> options)
        {
            ClearStreams();
            if (_streamsContainer == null) return;

            // Apply filters: cached and quality
            IEnumerable<TorrentOption> filteredStreams = options;
            if (_showCachedOnly)
            {
                // The Cached filter keeps only streams whose HasDirectUrl is true. The same flag
                // decides whether the green "C" badge appears.
                filteredStreams = filteredStreams.Where(o => o.HasDirectUrl);
            }
            if (_qualityFilter != "all")
            {
                filteredStreams = filteredStreams.Where(o =>
                {
                    // The quality text is uppercased and null becomes empty. A stream with no
                    // quality therefore fails every filter except "all".
                    string q = (o.Quality ?? "").ToUpper();
                    return _qualityFilter switch
                    {
                        "4k" => q.Contains("4K") || q.Contains("2160"),
                        "1080p" => q.Contains("1080"),
                        "720p" => q.Contains("720"),
                        _ => true
                    };
                });
            }
            // The filters are lazy. ToList runs them once, reading _qualityFilter at this moment.
            var toShow = filteredStreams.ToList();

            if (toShow.Count == 0)
            {
                var noStreams = new GameObject("NoStreams");
                noStreams.transform.SetParent(_streamsContainer.transform, false);
                var noRect = noStreams.AddComponent<RectTransform>();
                noRect.sizeDelta = new Vector2(0, 60);
                var noText = noStreams.AddComponent<Text>();

                // With cached-only on and 1080p chosen, this reads "No cached 1080P streams. Try
                // different filters."
                string qualityDesc = _qualityFilter == "all" ? "" : " " + _qualityFilter.ToUpper();
                noText.text = _showCachedOnly
                    ? "No cached" + qualityDesc + " streams. Try different filters."
                    : "No" + qualityDesc + " streams available for this title.";
                noText.font = GetFont();
                noText.fontSize = 16;
                noText.color = TextDim;
                noText.alignment = TextAnchor.MiddleCenter;
                return;
            }

            // Update status to show filtered count
            if (toShow.Count < options.Count)
            {
                // With 20 streams in total, 4K chosen and cached-only on, 6 matches give "Showing
                // 6 4K cached (20 total)". With "All" chosen, only the cached filter can shrink
                // the list, so the label says "cached".
                string filterDesc = _qualityFilter == "all" ? "cached" : _qualityFilter.ToUpper() + (_showCachedOnly ? " cached" : "");
                UpdateStreamStatus($"Showing {toShow.Count} {filterDesc} ({options.Count} total)", true);
            }

            float itemHeight = 60;

            var content = _streamsContainer.GetComponent<RectTransform>();
            // Each stream row is 60 tall, so the scroll range fits the filtered count exactly.
            content.sizeDelta = new Vector2(content.sizeDelta.x, toShow.Count * (itemHeight));

            for (int i = 0; i < toShow.Count; i++)
            {
                CreateStreamItem(_streamsContainer.transform, toShow[i], i, itemHeight);
            }
        }

        /// <summary>
        /// Builds one clickable stream row. It holds a coloured quality badge, a "C" badge for
        /// direct-URL streams, the source name with its size, and a play marker. Any failure while
        /// building is logged and leaves whatever was already created.
        /// </summary>
        private static void CreateStreamItem(Transform parent, TorrentOption option, int index, float height)
        {
            if (parent == null || option == null) return;

            try
            {
                var itemGo = new GameObject($"Stream_{index}");
                itemGo.transform.SetParent(parent, false);

                var itemRect = itemGo.AddComponent<RectTransform>();
                itemRect.anchorMin = new Vector2(0, 1);
                itemRect.anchorMax = new Vector2(1, 1);
                itemRect.pivot = new Vector2(0.5f, 1);
                itemRect.anchoredPosition = new Vector2(0, -(index * height));
                // Row index i sits at y = −60i. The width delta of -4 and height of 58 leave a
                // small gap between rows.
                itemRect.sizeDelta = new Vector2(-4, height - 2);

                var itemBg = itemGo.AddComponent<Image>();
                itemBg.color = new Color(0.11f, 0.11f, 0.13f);

                var itemButton = itemGo.AddComponent<Button>();
                itemButton.targetGraphic = itemBg;
                // Capture option in local variable for button closure
                var capturedOption = option;
                // The whole row is the button. The play marker has no Button of its own, so
                // clicking it reaches this row's handler too.
                itemButton.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(new Action(() => OnPlayStream(capturedOption))));

                // Color-coded quality badge
                Image badgeImg;
                var badgeGo = new GameObject("QualityBadge");
                badgeGo.transform.SetParent(itemGo.transform, false);
                var badgeRect = badgeGo.AddComponent<RectTransform>();
                badgeRect.anchorMin = new Vector2(0.008f, 0.15f);
                badgeRect.anchorMax = new Vector2(0.07f, 0.85f);
                badgeRect.offsetMin = Vector2.zero;
                badgeRect.offsetMax = Vector2.zero;

                // Color badge by quality: 4K=Gold, 1080p=Blue, 720p=Green
                Color badgeColor = (option.Quality ?? "").ToUpper() switch
                {
                    "4K" or "2160P" => new Color(0.85f, 0.55f, 0.1f),  // Gold/Orange
                    "1080P" => new Color(0.25f, 0.5f, 0.8f),            // Blue
                    "720P" => new Color(0.3f, 0.65f, 0.35f),            // Green
                    _ => new Color(0.4f, 0.4f, 0.45f)                   // Grey
                };

                // Add background for contrast
                badgeImg = badgeGo.AddComponent<Image>();
                // The colour needs an exact quality string after uppercasing ("4K", "2160P",
                // "1080P", "720P"), while the filter only looks for the digits. A label like
                // "1080P HDR" passes the 1080p filter but gets the grey badge.
                badgeImg.color = badgeColor;

                // Add text on top
                var qTextGo = new GameObject("QText");
                qTextGo.transform.SetParent(badgeGo.transform, false);
                var qTextRect = qTextGo.AddComponent<RectTransform>();
                qTextRect.anchorMin = Vector2.zero;
                qTextRect.anchorMax = Vector2.one;
                qTextRect.offsetMin = Vector2.zero;
                qTextRect.offsetMax = Vector2.zero;

                var qText = qTextGo.AddComponent<Text>();
                // Streams without a quality string are labelled "SD".
                qText.text = !string.IsNullOrEmpty(option.Quality) ? option.Quality : "SD";
                qText.font = GetFont();
                qText.fontSize = 11;
                qText.fontStyle = FontStyle.Bold;
                qText.alignment = TextAnchor.MiddleCenter;
                qText.color = Color.white;

                // Direct indicator badge (if pre-cached)
                float startX = 0.08f;
                // The source text starts at 8% of the row width, or at 13% when the "C" badge
                // takes the space between.
                if (option.HasDirectUrl)
                {
                    var dirBadgeGo = new GameObject("CachedBadge");
                    dirBadgeGo.transform.SetParent(itemGo.transform, false);
                    var dirBadgeRect = dirBadgeGo.AddComponent<RectTransform>();
                    dirBadgeRect.anchorMin = new Vector2(0.075f, 0.15f);
                    dirBadgeRect.anchorMax = new Vector2(0.12f, 0.85f);
                    dirBadgeRect.offsetMin = Vector2.zero;
                    dirBadgeRect.offsetMax = Vector2.zero;

                    var dirBadgeImg = dirBadgeGo.AddComponent<Image>();
                    dirBadgeImg.color = AccentGreen;

                    var dirTextGo = new GameObject("CText");
                    dirTextGo.transform.SetParent(dirBadgeGo.transform, false);
                    var dirTextRect = dirTextGo.AddComponent<RectTransform>();
                    dirTextRect.anchorMin = Vector2.zero;
                    dirTextRect.anchorMax = Vector2.one;
                    dirTextRect.offsetMin = Vector2.zero;
                    dirTextRect.offsetMax = Vector2.zero;

                    var dirText = dirTextGo.AddComponent<Text>();
                    dirText.text = "C";
                    dirText.font = GetFont();
                    dirText.fontSize = 11;
                    dirText.fontStyle = FontStyle.Bold;
                    dirText.alignment = TextAnchor.MiddleCenter;
                    dirText.color = Color.white;

                    startX = 0.13f;
                }

                // Source name - placed after the badges
                string src = option.Source ?? "Unknown";
                // Source names over 45 characters are cut to 42 plus "...".
                string srcName = src.Length > 45 ? src.Substring(0, 42) + "..." : src;
                // The size is appended after a separator only when one is present.
                string sizeInfo = !string.IsNullOrEmpty(option.Size) ? "  |  " + option.Size : "";

                CreateText(itemGo.transform, srcName + sizeInfo, 13, FontStyle.Normal,
                    new Vector2(startX, 0.1f), new Vector2(0.88f, 0.9f),
                    TextAnchor.MiddleLeft, TextWhite);

                // Play button
                var playGo = new GameObject("PlayBtn");
                // Visual only. The right-hand 9% of the row shows ">" on a green block, and its
                // click goes to the row's Button.
                playGo.transform.SetParent(itemGo.transform, false);
                var playRect = playGo.AddComponent<RectTransform>();
                playRect.anchorMin = new Vector2(0.9f, 0.15f);
                playRect.anchorMax = new Vector2(0.99f, 0.85f);
                playRect.offsetMin = Vector2.zero;
                playRect.offsetMax = Vector2.zero;

                var playBg = playGo.AddComponent<Image>();
                playBg.color = new Color(0.2f, 0.55f, 0.3f);

                var playText = new GameObject("PlayText");
                playText.transform.SetParent(playGo.transform, false);
                var playTextRect = playText.AddComponent<RectTransform>();
                playTextRect.anchorMin = Vector2.zero;
                playTextRect.anchorMax = Vector2.one;
                playTextRect.offsetMin = Vector2.zero;
                playTextRect.offsetMax = Vector2.zero;

                var ptxt = playText.AddComponent<Text>();
                ptxt.text = ">";
                ptxt.font = GetFont();
                ptxt.fontSize = 16;
                ptxt.fontStyle = FontStyle.Bold;
                ptxt.alignment = TextAnchor.MiddleCenter;
                ptxt.color = Color.white;
            }
            catch (System.Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.UI, $"[BrowseUI] CreateStreamItem error: {ex.Message}");
            }
        }

        /// <summary>
        /// Asks VideoSearchHelper to prepare the stream. On success the returned URL goes to the
        /// projector renderer and the browser closes. On failure the error stays in the stream
        /// status and the browser remains open.
        /// </summary>
        private static void OnPlayStream(TorrentOption option)
        {
            DabLogger.Info(DabLogger.LogModule.UI, "[BrowseUI] OnPlayStream called: hash=" + option.Hash + ", directUrl=" + (option.DirectUrl ?? "null"));
            // Passing false gives the dim colour while the stream is prepared.
            UpdateStreamStatus("Loading " + option.Quality + " stream...", false);

            VideoSearchHelper.PlayStream(option,
                (info) =>
                {
                    DabLogger.Info(DabLogger.LogModule.UI, "[BrowseUI] PlayStream success: " + info.DirectUrl);
                    UpdateStreamStatus("Playing: " + option.Quality + " " + option.Size, true);
                    var renderer = ProjectorManager.Instance?.GetRenderer();
                    if (renderer != null)
                    {
                        DabLogger.Info(DabLogger.LogModule.UI, "[BrowseUI] Loading video to renderer...");
                        renderer.LoadVideo(info.DirectUrl);
                    }
                    else
                    {
                        DabLogger.Minor(DabLogger.LogModule.UI, "[BrowseUI] No renderer found!");
                    }
                    // Closes the browser and gives control back to the player even when no
                    // renderer was found.
                    Hide();
                },
                (error) =>
                {
                    DabLogger.Minor(DabLogger.LogModule.UI, "[BrowseUI] PlayStream error: " + error);
                    UpdateStreamStatus("Error: " + error, false);
                });
        }

        // -- UI Helper Methods --

        private static Canvas FindOrCreateCanvas()
        {
            // Reuses an active screen-space overlay canvas whose name contains either of the two
            // markers. Otherwise it creates its own canvas with a scaler and a raycaster, so the
            // buttons and scroll areas receive input.
            var canvases = Object.FindObjectsOfType<Canvas>();
            foreach (var c in canvases)
            {
                if (c.renderMode == RenderMode.ScreenSpaceOverlay && c.gameObject.activeInHierarchy)
                {
                    if (c.gameObject.name.Contains("DopeBank") || c.gameObject.name.Contains("ProjectorCanvas"))
                        return c;
                }
            }

            var canvasGo = new GameObject("ProjectorBrowseCanvas");
            var canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // On screen-space overlay canvases a higher sorting order draws on top, so 1100 places
            // the browser above overlays with lower orders.
            canvas.sortingOrder = 1100;
            canvasGo.AddComponent<CanvasScaler>();
            canvasGo.AddComponent<GraphicRaycaster>();
            return canvas;
        }

        /// <summary>
        /// Takes player control away or gives it back. Each part is applied only if its singleton
        /// exists. Any exception is swallowed, so a missing player never stops the browser from
        /// opening or closing.
        /// </summary>
        private static void FreezePlayer(bool freeze)
        {
            try
            {
                if (PlayerSingleton<PlayerCamera>.InstanceExists)
                {
                    if (freeze)
                    {
                        // The same "ProjectorBrowseUI" key must be passed to AddActiveUIElement
                        // here and RemoveActiveUIElement below, so the camera can match the pair.
                        PlayerSingleton<PlayerCamera>.Instance.AddActiveUIElement("ProjectorBrowseUI");
                        PlayerSingleton<PlayerCamera>.Instance.SetCanLook(false);
                        PlayerSingleton<PlayerCamera>.Instance.FreeMouse();
                    }
                    else
                    {
                        PlayerSingleton<PlayerCamera>.Instance.RemoveActiveUIElement("ProjectorBrowseUI");
                        PlayerSingleton<PlayerCamera>.Instance.SetCanLook(true);
                        PlayerSingleton<PlayerCamera>.Instance.LockMouse();
                    }
                }
                if (PlayerSingleton<PlayerMovement>.InstanceExists)
                {
                    PlayerSingleton<PlayerMovement>.Instance.CanMove = !freeze;
                }
                if (PlayerSingleton<PlayerInventory>.InstanceExists)
                {
                    PlayerSingleton<PlayerInventory>.Instance.SetEquippingEnabled(!freeze);
                }
                // The cursor is set directly as well, so it follows the freeze state even when no
                // PlayerCamera instance exists.
                Cursor.lockState = freeze ? CursorLockMode.None : CursorLockMode.Locked;
                Cursor.visible = freeze;
            }
            catch { }
        }

        /// <summary>
        /// Adds a coloured Image panel stretched between the given anchors with zero offsets, so
        /// its size is purely a fraction of the parent.
        /// </summary>
        private static GameObject CreatePanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Color color)
        {
            var go = new GameObject("Panel");
            go.transform.SetParent(parent, false);
            var rect = go.AddComponent<RectTransform>();
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            
            var panelBg = go.AddComponent<Image>();
            panelBg.color = color;
            return go;
        }

        /// <summary>
        /// Adds a Text stretched between the given anchors with zero offsets. A null content string
        /// becomes empty text.
        /// </summary>
        private static Text CreateText(Transform parent, string content, int fontSize, FontStyle style,
            Vector2 anchorMin, Vector2 anchorMax, TextAnchor alignment, Color color)
        {
            var go = new GameObject("Text");
            go.transform.SetParent(parent, false);
            var rect = go.AddComponent<RectTransform>();
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            var txt = go.AddComponent<Text>();
            txt.text = content ?? "";
            txt.font = GetFont();
            txt.fontSize = fontSize;
            txt.fontStyle = style;
            txt.alignment = alignment;
            txt.color = color;
            return txt;
        }

        /// <summary>
        /// Cache for GetFont. Once set, every later label reuses it without searching again.
        /// </summary>
        private static Font _font;
        /// <summary>
        /// Returns the first font it can get, trying in order: UiBuilders.GetFont, the built-in
        /// Arial resource, any loaded Font asset, and the font of any existing Text in the scene.
        /// Each step is guarded so a failure moves on to the next. If all fail it returns null and
        /// nothing is cached, so the next call searches again.
        /// </summary>
        private static Font GetFont()
        {
            if (_font != null) return _font;

            // Try to get font from UiBuilders
            try
            {
                _font = UiBuilders.GetFont();
                if (_font != null)
                {
                    DabLogger.Info(DabLogger.LogModule.INIT, "[BrowseUI] Using UiBuilders font");
                    return _font;
                }
            }
            catch { }

            // Try Arial as fallback
            try
            {
                _font = Resources.GetBuiltinResource<Font>("Arial.ttf");
                if (_font != null)
                {
                    DabLogger.Info(DabLogger.LogModule.INIT, "[BrowseUI] Using Arial font");
                    return _font;
                }
            }
            catch { }

            // Search all loaded fonts
            try
            {
                // Takes the first font the search returns, so which font is used depends on what
                // happens to be loaded.
                var fonts = Resources.FindObjectsOfTypeAll<Font>();
                if (fonts != null && fonts.Length > 0)
                {
                    _font = fonts[0];
                    DabLogger.Info(DabLogger.LogModule.INIT, "[BrowseUI] Using fallback font: " + _font.name);
                    return _font;
                }
            }
            catch { }

            // Try to get from existing UI text
            try
            {
                var existingText = UnityEngine.Object.FindObjectsOfType<Text>();
                foreach (var t in existingText)
                {
                    if (t.font != null)
                    {
                        _font = t.font;
                        DabLogger.Info(DabLogger.LogModule.INIT, "[BrowseUI] Using font from existing Text: " + _font.name);
                        return _font;
                    }
                }
            }
            catch { }

            // Text created with a null font has nothing to draw with, so every label in the
            // browser would be invisible.
            DabLogger.Minor(DabLogger.LogModule.INIT, "[BrowseUI] No font found! Text will not render.");
            return null;
        }

        /// <summary>
        /// Builds a stretched button with a coloured Image as its target graphic and a centred
        /// white label. The GameObject is named after the label text, and the handler is converted
        /// through DelegateSupport for the interop event.
        /// </summary>
        private static Button CreateButton(Transform parent, string label,
            Vector2 anchorMin, Vector2 anchorMax, Color bgColor, Action onClick)
        {
            var go = new GameObject(label);
            go.transform.SetParent(parent, false);
            var rect = go.AddComponent<RectTransform>();
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            var img = go.AddComponent<Image>();
            img.color = bgColor;

            var btn = go.AddComponent<Button>();
            btn.targetGraphic = img;
            btn.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(onClick));

            var textGo = new GameObject("Text");
            textGo.transform.SetParent(go.transform, false);
            var textRect = textGo.AddComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;

            var txt = textGo.AddComponent<Text>();
            txt.text = label;
            txt.font = GetFont();
            txt.fontSize = 16;
            txt.alignment = TextAnchor.MiddleCenter;
            txt.color = TextWhite;

            return btn;
        }

        /// <summary>
        /// Builds a single-line InputField from scratch. There is a background image, a padded text
        /// area clipped by a RectMask2D, and a placeholder and typed text that are separate Texts
        /// in that area. The field itself is the returned InputField.
        /// </summary>
        private static InputField CreateSearchInput(Transform parent, Vector2 anchorMin, Vector2 anchorMax)
        {
            var go = new GameObject("SearchInput");
            go.transform.SetParent(parent, false);
            var rect = go.AddComponent<RectTransform>();
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            var bg = go.AddComponent<Image>();
            bg.color = BgDark;

            // Text Area - this is what InputField uses for clipping
            var textAreaGo = new GameObject("TextArea");
            textAreaGo.transform.SetParent(go.transform, false);

            var textAreaRect = textAreaGo.AddComponent<RectTransform>();
            textAreaRect.anchorMin = Vector2.zero;
            textAreaRect.anchorMax = Vector2.one;
            // Padding of 10 on the sides and 2 at the top and bottom keeps text and caret off the
            // border.
            textAreaRect.offsetMin = new Vector2(10, 2);
            textAreaRect.offsetMax = new Vector2(-10, -2);

            // Add RectMask2D to textArea clipping
            var textAreaMask = textAreaGo.AddComponent<RectMask2D>();

            // Placeholder Text - INSIDE the textArea, separate from input text
            var placeholderGo = new GameObject("Placeholder");
            placeholderGo.transform.SetParent(textAreaGo.transform, false);

            var placeholderRect = placeholderGo.AddComponent<RectTransform>();
            placeholderRect.anchorMin = Vector2.zero;
            placeholderRect.anchorMax = Vector2.one;
            placeholderRect.offsetMin = Vector2.zero;
            placeholderRect.offsetMax = Vector2.zero;

            var placeholder = placeholderGo.AddComponent<Text>();
            placeholder.text = "Search movies and TV shows...";
            placeholder.font = GetFont();
            placeholder.fontSize = 18;
            placeholder.color = TextDim;
            placeholder.fontStyle = FontStyle.Italic;
            placeholder.alignment = TextAnchor.MiddleLeft;

            // Input Text - INSIDE the textArea, separate from placeholder
            var textGo = new GameObject("Text");
            textGo.transform.SetParent(textAreaGo.transform, false);

            var textRect = textGo.AddComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;

            var inputText = textGo.AddComponent<Text>();
            inputText.font = GetFont();
            inputText.fontSize = 18;
            inputText.color = TextWhite;
            inputText.alignment = TextAnchor.MiddleLeft;
            // With rich text off, anything typed between angle brackets is shown as typed and not
            // read as markup.
            inputText.supportRichText = false;

            // InputField component
            var input = go.AddComponent<InputField>();
            // The background image is the target graphic, so the field's highlight and press tints
            // apply to it.
            input.targetGraphic = bg;
            input.textComponent = inputText;
            input.placeholder = placeholder;
            input.caretColor = TextWhite;
            input.selectionColor = new Color(0.4f, 0.4f, 0.6f, 0.5f);
            input.caretWidth = 2;
            // Single-line mode keeps the query on one line, so it is searched as one string.
            input.lineType = InputField.LineType.SingleLine;

            return input;
        }

        /// <summary>
        /// Builds a vertical ScrollRect with a masked viewport and returns the Content object
        /// inside it, not the scroll object. Content is pinned to the top with zero height, and the
        /// caller must set its height for scrolling to work.
        /// </summary>
        private static GameObject CreateScrollArea(Transform parent, Vector2 anchorMin, Vector2 anchorMax)
        {
            var scrollObj = new GameObject("ScrollArea");
            scrollObj.transform.SetParent(parent, false);
            var scrollRect = scrollObj.AddComponent<RectTransform>();
            scrollRect.anchorMin = anchorMin;
            scrollRect.anchorMax = anchorMax;
            scrollRect.offsetMin = Vector2.zero;
            scrollRect.offsetMax = Vector2.zero;

            var scroll = scrollObj.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;
            // A wheel sensitivity of 50 moves this list much further per notch than the category
            // rows, which have it set to 0.
            scroll.scrollSensitivity = 50f;
            scroll.movementType = ScrollRect.MovementType.Elastic;
            scroll.elasticity = 0.1f;
            scroll.decelerationRate = 0.135f;
            scroll.inertia = true;

            var viewport = new GameObject("Viewport");
            viewport.transform.SetParent(scrollObj.transform, false);
            var viewportRect = viewport.AddComponent<RectTransform>();
            viewportRect.anchorMin = Vector2.zero;
            viewportRect.anchorMax = Vector2.one;
            viewportRect.offsetMin = Vector2.zero;
            viewportRect.offsetMax = Vector2.zero;
            var viewportMask = viewport.AddComponent<Mask>();
            viewportMask.showMaskGraphic = false;
            var viewportImg = viewport.AddComponent<Image>();
            viewportImg.color = Color.white;
            // The viewport image is hidden by the mask but still a raycast target, so drags and
            // wheel input over empty space reach the ScrollRect.
            viewportImg.raycastTarget = true;

            var content = new GameObject("Content");
            content.transform.SetParent(viewport.transform, false);
            var contentRect = content.AddComponent<RectTransform>();
            contentRect.anchorMin = new Vector2(0, 1);
            contentRect.anchorMax = new Vector2(1, 1);
            contentRect.pivot = new Vector2(0.5f, 1);
            contentRect.anchoredPosition = Vector2.zero;
            // With stretch anchors a zero width delta matches the viewport width, and the height
            // starts at zero until a populate method sets it.
            contentRect.sizeDelta = new Vector2(0, 0);

            scroll.viewport = viewportRect;
            scroll.content = contentRect;

            return content;
        }

        /// <summary>
        /// The horizontal version of CreateScrollArea. Content is anchored to the left edge with
        /// zero width, and it scrolls only once PopulateCast sets that width.
        /// </summary>
        private static GameObject CreateHorizontalScrollArea(Transform parent, Vector2 anchorMin, Vector2 anchorMax)
        {
            var scrollObj = new GameObject("HScrollArea");
            scrollObj.transform.SetParent(parent, false);
            var scrollRect = scrollObj.AddComponent<RectTransform>();
            scrollRect.anchorMin = anchorMin;
            scrollRect.anchorMax = anchorMax;
            scrollRect.offsetMin = Vector2.zero;
            scrollRect.offsetMax = Vector2.zero;

            var scroll = scrollObj.AddComponent<ScrollRect>();
            scroll.horizontal = true;
            scroll.vertical = false;
            scroll.scrollSensitivity = 30f;
            scroll.movementType = ScrollRect.MovementType.Elastic;
            scroll.elasticity = 0.1f;
            scroll.inertia = true;

            var viewport = new GameObject("Viewport");
            viewport.transform.SetParent(scrollObj.transform, false);
            var viewportRect = viewport.AddComponent<RectTransform>();
            viewportRect.anchorMin = Vector2.zero;
            viewportRect.anchorMax = Vector2.one;
            viewportRect.offsetMin = Vector2.zero;
            viewportRect.offsetMax = Vector2.zero;
            var viewportMask = viewport.AddComponent<Mask>();
            viewportMask.showMaskGraphic = false;
            var viewportImg = viewport.AddComponent<Image>();
            viewportImg.color = Color.white;
            viewportImg.raycastTarget = true;

            var content = new GameObject("Content");
            content.transform.SetParent(viewport.transform, false);
            var contentRect = content.AddComponent<RectTransform>();
            contentRect.anchorMin = new Vector2(0, 0);
            contentRect.anchorMax = new Vector2(0, 1);
            contentRect.pivot = new Vector2(0, 0.5f);
            contentRect.anchoredPosition = Vector2.zero;
            // Zero width delta under left-edge anchors gives an empty strip of full height that
            // PopulateCast widens later.
            contentRect.sizeDelta = new Vector2(0, 0);

            scroll.viewport = viewportRect;
            scroll.content = contentRect;

            return content;
        }
    }
}

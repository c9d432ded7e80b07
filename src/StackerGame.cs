/*
 * Runs a block-stacking mini-game whose whole UI is built in code with uGUI and whose state lives
 * in static fields, so only one game exists at a time. The host calls Initialize with the user,
 * font and callbacks, then Show to build or re-parent the modal and start a run, and must call
 * Update once per frame. Each frame Update advances effects, reads keys and steps the moving piece
 * on a timer; on Space, StackBlocks settles the piece on the row below, trims unsupported cells,
 * scores, and then advances, stops at a checkpoint offer, or ends the run through GameOver.
 * GameOver reports any payout through the win callback and stores the best row reached for the
 * user. _grid holds the stacked cells and _gridBlocks the matching UI cells, and visuals are
 * repainted from _grid through SetBlockVisual.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace DradeNor
{
    /// <summary>
    /// STACKER MINI-GAME
    /// Space-Stacko style game for the casino.
    /// Player stacks blocks to win prizes.
    /// </summary>
    public static class StackerGame
    {
        // ==================== GRID LAYOUT ====================

        private const int GRID_WIDTH = 7;
        /// <summary>
        /// Rows are zero-based with row 0 at the bottom of the board. The prize rows 4, 9 and 14
        /// are shown to the player one-based as rows 5, 10 and 15, and row 14 is the last row of
        /// the 15-row grid.
        /// </summary>
        private const int GRID_HEIGHT = 15;
        private const int MINOR_PRIZE_ROW_1 = 4;
        private const int MINOR_PRIZE_ROW_2 = 9;
        private const int MAJOR_PRIZE_ROW = 14;

        // ==================== GAME STATE ====================
        
        private static bool _gameRunning = false;
        /// <summary>
        /// _gameRunning is true while a run is in progress. _gameOver is true once GameOver has run
        /// and stays true until ResetGame. Update uses _gameOver to switch to waiting for Space.
        /// CycleMode checks both flags to refuse mode changes in the middle of a run.
        /// </summary>
        private static bool _gameOver = false;
        private static bool _gameWon = false;
        private static bool _paused = false;
        
        // Player position
        private static int _currentRow = 0;
        /// <summary>
        /// _currentRow is the row the moving piece is on, which equals the number of rows already
        /// stacked. _lockedPayout is the largest checkpoint payout passed so far, and a later miss
        /// still pays it. _pendingCashoutOffer and _checkpointName are set only while a checkpoint
        /// decision is pending.
        /// </summary>
        private static int _score = 0;
        private static int _lockedPayout = 0;
        private static int _pendingCashoutOffer = 0;
        private static bool _awaitingCheckpointDecision = false;
        private static string _checkpointName = "";
        
        // Block placement
        private static int _blocksInCurrentRow = 3;
        /// <summary>
        /// Counts consecutive drops that lost no cells. It resets to zero on any trimmed drop and
        /// raises the perfect-drop bonus in StackBlocks.
        /// </summary>
        private static int _perfectStreak = 0;
        
        // Movement
        private static int _blockDirection = 1; // 1 = right, -1 = left
        /// <summary>
        /// _moveSpeed is the interval in seconds between piece steps, so a larger value means
        /// slower movement. ApplyRowDifficulty recomputes it from row, mode and focus.
        /// _challengeTimer accumulates time between random direction-flip checks in MoveBlocks.
        /// Focus lasts for _focusTimer seconds and is limited by _focusCharges for each run.
        /// </summary>
        private static float _moveSpeed = 0.2f; // lower is faster
        private static float _moveTimer = 0f;
        private static float _challengeTimer = 0f;
        private static float _runTimer = 0f;
        private static bool _focusActive = false;
        private static float _focusTimer = 0f;
        private static int _focusCharges = 1;

        // Visual feedback
        private static float _boardShakeTimer = 0f;
        /// <summary>
        /// Shake and flash values are driven by TriggerBoardPunch and decayed in UpdateBoardFx. The
        /// shake offset is measured from _boardBasePos, and the flash raises the alpha of the board
        /// glow layers.
        /// </summary>
        private static float _boardShakeStrength = 0f;
        private static float _boardShakeDuration = 0.25f;
        private static float _impactFlashTimer = 0f;
        private static float _impactFlashStrength = 0f;
        private static readonly List<FloatingLabel> _floatingLabels = new List<FloatingLabel>();

        private enum StackerMode
        {
            Classic,
            Turbo
        }

        private enum StackerTheme
        {
            NightNeon,
            RetroArcade
        }

        private static StackerMode _mode = StackerMode.Classic;
        private static StackerTheme _theme = StackerTheme.NightNeon;
        
        // Game grid (false = empty, true = stacked)
        private static bool[,] _grid = new bool[GRID_WIDTH, GRID_HEIGHT];
        /// <summary>
        /// _gridBlocks is parallel to _grid and indexed [x, y] in the same way. Each entry is the
        /// cell GameObject that shows that position. CreateGrid fills every entry, and the drawing
        /// helpers skip null entries.
        /// </summary>
        private static GameObject[,] _gridBlocks = new GameObject[GRID_WIDTH, GRID_HEIGHT];
        private static readonly List<FallingMissBlock> _fallingMissBlocks = new List<FallingMissBlock>();

        /// <summary>
        /// A red copy of a cell that lost support or missed, animated by UpdateFallingMissBlocks.
        /// Speed is in board anchor units per second, so 0.3 drops 30% of the board height in one
        /// second. Life counts up from zero.
        /// </summary>
        private class FallingMissBlock
        {
            public GameObject Go;
            public RectTransform Rect;
            public Image Img;
            public float Speed;
            public float Life;
        }
        
        // Payout per row
        private static readonly int[] ROW_PAYOUTS = { 2, 4, 6, 8, 12, 16, 22, 30, 40, 55, 72, 92, 115, 145, 200 };
        
        // Moving blocks
        private static GameObject[] _movingBlocks = new GameObject[GRID_WIDTH];
        /// <summary>
        /// _movingBlockStart is the leftmost column of the moving piece. MoveBlocks keeps it within
        /// 0 to GRID_WIDTH minus _blocksInCurrentRow, so every cell of the piece lies on the grid.
        /// </summary>
        private static int _movingBlockStart = 0;

        /// <summary>
        /// A rising text effect such as MISS or PERFECT. Velocity is in canvas units per second.
        /// Life counts down from MaxLife, and the ratio of the two sets the alpha.
        /// </summary>
        private class FloatingLabel
        {
            public RectTransform Rect;
            public Text Text;
            public Vector2 Velocity;
            public float Life;
            public float MaxLife;
            public Color BaseColor;
        }
        
        // ==================== UI ELEMENTS ====================
        
        private static GameObject _gameModal = null;
        /// <summary>
        /// UI references are assigned once in CreateGameUI and reused across runs. The Refresh,
        /// Update and Apply helpers null-check most of them, so those helpers do nothing before the
        /// UI exists.
        /// </summary>
        private static GameObject _boardContainer = null;
        private static Text _prizeText = null;
        private static Text _levelText = null;
        private static Text _scoreText = null;
        private static Text _difficultyText = null;
        private static Text _messageText = null;
        private static Text _timerText = null;
        private static Text _streakText = null;
        private static Text _recordText = null;
        private static Text _statusText = null;
        private static GameObject _playButton = null;
        private static GameObject _modeButton = null;
        private static GameObject _focusButton = null;
        private static GameObject _themeButton = null;
        private static GameObject _floatingLayer = null;
        private static Image _modalBg = null;
        private static Image _prizePanelBg = null;
        private static Image _instructPanelBg = null;
        private static Image _boardTopGlow = null;
        private static Image _boardBottomGlow = null;
        private static Image _boardPulseOverlay = null;
        private static RectTransform _boardRect = null;
        private static Vector2 _boardBasePos;
        private static Font _font = null;
        private static Text _titleText = null;
        private static Text _prizeTitleText = null;
        private static Text _instructTitleText = null;
        private static Text _instructionsText = null;
        private static Text _prizeLabelMajor = null;
        private static Text _prizeLabelMid = null;
        private static Text _prizeLabelMinor = null;
        
        // ==================== COLORS ====================
        
        private static Color EMPTY_COLOR = new Color(0.15f, 0.15f, 0.2f, 1f);
        /// <summary>
        /// These colour fields are mutable on purpose. ApplyTheme overwrites all of them, and every
        /// painter reads them at call time. CreateGrid paints with the values set here first, and
        /// ApplyTheme(true) at the end of CreateGameUI then repaints with the theme's values.
        /// </summary>
        private static Color STACKED_COLOR = new Color(0.2f, 0.6f, 1f, 1f);
        private static Color MOVING_COLOR = new Color(0.2f, 0.8f, 0.4f, 1f);
        private static Color MOVING_SUPPORT_COLOR = new Color(0.22f, 0.92f, 0.5f, 1f);
        private static Color MOVING_UNSAFE_COLOR = new Color(0.95f, 0.4f, 0.24f, 1f);
        private static Color PRIZE_1_COLOR = new Color(0.8f, 0.6f, 0.2f, 1f);
        private static Color PRIZE_2_COLOR = new Color(0.7f, 0.7f, 0.8f, 1f);
        private static Color PRIZE_3_COLOR = new Color(1f, 0.85f, 0.2f, 1f);
        private static Color LOST_COLOR = new Color(0.8f, 0.2f, 0.2f, 1f);
        private static Color CHECKPOINT_COLOR = new Color(0.3f, 1f, 0.55f, 1f);
        private static Color EMPTY_BORDER_COLOR = new Color(0f, 0f, 0f, 0.72f);
        private static Color STACKED_BORDER_COLOR = new Color(0.86f, 0.96f, 1f, 0.98f);
        private static Color MOVING_BORDER_COLOR = new Color(1f, 1f, 1f, 1f);
        private static int _highestRow = 0;
        private static bool _winFlashActive = false;
        private static float _winFlashTimer = 0f;
        private static bool _winFlashState = false;
        private static Action<int, string> _onWin = null;
        private static Action _onClose = null;
        private static string _currentUser = "";
        
        private static Transform _parentTransform = null;

        // ==================== PUBLIC API ====================
        
        public static bool IsGameRunning => _gameRunning;
        
        /// <summary>
        /// True only while the modal has been built and is self-active. Hide and CloseGame clear it
        /// without destroying the modal.
        /// </summary>
        public static bool IsModalActive => _gameModal != null && _gameModal.activeSelf;
        
        /// <summary>
        /// Initialize the game with dependencies
        /// </summary>
        public static void Initialize(string user, Font font, 
            Action<int, string> onWin, Action onClose)
        {
            // Run this before Show. The font is read when CreateGameUI creates text, and the
            // callbacks are read when a run pays out or closes. If no font was given, CreateText
            // falls back to the built-in Arial. Loading the high score here keys the stored best
            // row to this user.
            _currentUser = user;
            _font = font;
            _onWin = onWin;
            _onClose = onClose;
            
            // Load High Score
            LoadHighScore();
        }
        
        /// <summary>
        /// Show the game modal
        /// </summary>
        public static void Show(Transform parent)
        {
            // Keep the parent so CreateGameUI can attach to it, or so an existing modal can be
            // moved under it.
            _parentTransform = parent;

            // If the grid arrays do not match the layout constants, both arrays are rebuilt and
            // any existing modal is destroyed. This forces CreateGameUI to recreate the cells that
            // fill _gridBlocks.
            if (_grid == null || _grid.GetLength(0) != GRID_WIDTH || _grid.GetLength(1) != GRID_HEIGHT)
            {
                _grid = new bool[GRID_WIDTH, GRID_HEIGHT];
                _gridBlocks = new GameObject[GRID_WIDTH, GRID_HEIGHT];
                if (_gameModal != null)
                {
                    UnityEngine.Object.Destroy(_gameModal);
                    _gameModal = null;
                }
            }

            // The modal is reused when it already exists. SetParent with worldPositionStays false
            // keeps its stretch anchors relative to the new parent.
            if (_gameModal == null)
            {
                CreateGameUI();
            }
            else
            {
                _gameModal.transform.SetParent(_parentTransform, false);
            }
            
            if (_gameModal == null) return;

            _gameModal.SetActive(true);
            // ResetGame runs on every Show, so each opening starts a fresh run with cleared grid,
            // score and timers.
            ResetGame();
        }
        
        /// <summary>
        /// Hide the game
        /// </summary>
        public static void Hide()
        {
            // Stops the run and hides the modal, but unlike CloseGame it does not invoke the close
            // callback. Floating labels are destroyed here, while falling miss blocks are left for
            // the next ResetGame to clear.
            _gameRunning = false;
            _paused = false;
            ClearFloatingLabels();
            
            if (_gameModal != null)
            {
                _gameModal.SetActive(false);
            }
        }
        
        // ==================== UI CREATION ====================
        
        private static void CreateGameUI()
        {
            // Builds the modal once as a tree of anchored RectTransforms. The anchors are
            // fractions of the parent, so the board spans 28% to 72% of the width and 10% to 90%
            // of the height. Sibling order matters because later children draw on top.
            _gameModal = new GameObject("StackerModal");
            
            // GameModal is a CHILD of parent (content area) - fills the content area completely
            if (_parentTransform != null)
            {
                // With no parent, the code looks up a canvas object by name. If that also fails,
                // the modal stays unparented.
                _gameModal.transform.SetParent(_parentTransform, false);
            }
            else
            {
                // Fallback - find the canvas
                var canvas = GameObject.Find("NativeCanvas");
                if (canvas != null)
                {
                    _gameModal.transform.SetParent(canvas.transform, false);
                }
            }
            
            // Full-screen overlay that fills the content area
            RectTransform overlayRect = _gameModal.AddComponent<RectTransform>();
            // Zero anchors-to-one with zero offsets stretches the overlay to exactly fill the
            // parent.
            overlayRect.anchorMin = Vector2.zero;
            overlayRect.anchorMax = Vector2.one;
            overlayRect.offsetMin = Vector2.zero;
            overlayRect.offsetMax = Vector2.zero;
            
            _modalBg = _gameModal.AddComponent<Image>();
            _modalBg.color = new Color(0.045f, 0.06f, 0.09f, 1f);
            
            // Title
            _titleText = CreateText(_gameModal.transform, "STACKER", 28, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(1f, 0.9f, 0.3f));
            _titleText.rectTransform.anchorMin = new Vector2(0.3f, 0.92f);
            _titleText.rectTransform.anchorMax = new Vector2(0.7f, 0.98f);
            
            // Close button
            GameObject closeBtn = new GameObject("CloseBtn");
            closeBtn.transform.SetParent(_gameModal.transform, false);
            RectTransform closeRect = closeBtn.AddComponent<RectTransform>();
            closeRect.anchorMin = new Vector2(0.92f, 0.92f);
            closeRect.anchorMax = new Vector2(0.98f, 0.98f);
            closeRect.offsetMin = Vector2.zero;
            closeRect.offsetMax = Vector2.zero;
            
            Image closeBg = closeBtn.AddComponent<Image>();
            closeBg.color = new Color(0.8f, 0.2f, 0.2f);
            
            Button closeButton = closeBtn.AddComponent<Button>();
            closeButton.targetGraphic = closeBg;
            // The close button calls CloseGame, which also notifies the host. Hide, by contrast,
            // stays silent.
            closeButton.onClick.AddListener(new Action(CloseGame));
            
            Text closeText = CreateText(closeBtn.transform, "X", 18, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            closeText.rectTransform.anchorMin = Vector2.zero;
            closeText.rectTransform.anchorMax = Vector2.one;
            
            // Prize info (left side)
            GameObject prizePanel = new GameObject("PrizePanel");
            prizePanel.transform.SetParent(_gameModal.transform, false);
            RectTransform prizeRect = prizePanel.AddComponent<RectTransform>();
            prizeRect.anchorMin = new Vector2(0.05f, 0.15f);
            prizeRect.anchorMax = new Vector2(0.25f, 0.88f);
            prizeRect.offsetMin = Vector2.zero;
            prizeRect.offsetMax = Vector2.zero;
            
            _prizePanelBg = prizePanel.AddComponent<Image>();
            _prizePanelBg.color = new Color(0.1f, 0.1f, 0.15f, 0.9f);
            
            _prizeTitleText = CreateText(prizePanel.transform, "PRIZES", 16, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            _prizeTitleText.rectTransform.anchorMin = new Vector2(0f, 0.9f);
            _prizeTitleText.rectTransform.anchorMax = new Vector2(1f, 1f);

            // These three prize labels start with fixed text. UpdatePrizeMilestoneLabels, called
            // at the end of this method, replaces the text with mode-scaled payouts.
            _prizeLabelMajor = CreateText(prizePanel.transform, "MAJOR\n$200", 14, FontStyle.Bold, TextAnchor.MiddleCenter, PRIZE_3_COLOR);
            _prizeLabelMajor.rectTransform.anchorMin = new Vector2(0f, 0.7f);
            _prizeLabelMajor.rectTransform.anchorMax = new Vector2(1f, 0.85f);

            _prizeLabelMid = CreateText(prizePanel.transform, "ROW 10\n$55", 14, FontStyle.Bold, TextAnchor.MiddleCenter, PRIZE_2_COLOR);
            _prizeLabelMid.rectTransform.anchorMin = new Vector2(0f, 0.45f);
            _prizeLabelMid.rectTransform.anchorMax = new Vector2(1f, 0.6f);

            _prizeLabelMinor = CreateText(prizePanel.transform, "ROW 5\n$12", 14, FontStyle.Bold, TextAnchor.MiddleCenter, PRIZE_1_COLOR);
            _prizeLabelMinor.rectTransform.anchorMin = new Vector2(0f, 0.2f);
            _prizeLabelMinor.rectTransform.anchorMax = new Vector2(1f, 0.35f);
            
            _prizeText = CreateText(prizePanel.transform, "Press SPACE\nto start!", 12, FontStyle.Normal, TextAnchor.MiddleCenter, Color.green);
            _prizeText.rectTransform.anchorMin = new Vector2(0f, 0.02f);
            _prizeText.rectTransform.anchorMax = new Vector2(1f, 0.15f);
            
            // Game grid (7 wide x 15 tall)
            _boardContainer = new GameObject("BoardContainer");
            _boardContainer.transform.SetParent(_gameModal.transform, false);
            RectTransform boardRect = _boardContainer.AddComponent<RectTransform>();
            boardRect.anchorMin = new Vector2(0.28f, 0.1f);
            boardRect.anchorMax = new Vector2(0.72f, 0.9f);
            boardRect.offsetMin = Vector2.zero;
            boardRect.offsetMax = Vector2.zero;
            _boardRect = boardRect;
            // Store the board's resting position. UpdateBoardFx adds shake offsets to it and snaps
            // back to it afterwards.
            _boardBasePos = boardRect.anchoredPosition;

            Image boardBg = _boardContainer.AddComponent<Image>();
            boardBg.color = new Color(0.07f, 0.09f, 0.12f, 1f);

            // The grid must be created before the effect layers. The glows, pulse overlay and
            // scanlines are later siblings and so draw over the cells.
            CreateGrid();
            BuildBoardFx();

            _floatingLayer = new GameObject("FloatingLayer");
            _floatingLayer.transform.SetParent(_boardContainer.transform, false);
            RectTransform floatingRect = _floatingLayer.AddComponent<RectTransform>();
            floatingRect.anchorMin = Vector2.zero;
            floatingRect.anchorMax = Vector2.one;
            floatingRect.offsetMin = Vector2.zero;
            floatingRect.offsetMax = Vector2.zero;
            // The floating layer is made the last child of the board so labels render above cells
            // and glows. Falling miss blocks created later also call SetAsLastSibling and end up
            // above it.
            _floatingLayer.transform.SetAsLastSibling();
            
            // Instructions / Right panel
            GameObject instructPanel = new GameObject("InstructPanel");
            instructPanel.transform.SetParent(_gameModal.transform, false);
            RectTransform instructRect = instructPanel.AddComponent<RectTransform>();
            instructRect.anchorMin = new Vector2(0.75f, 0.15f);
            instructRect.anchorMax = new Vector2(0.95f, 0.88f);
            instructRect.offsetMin = Vector2.zero;
            instructRect.offsetMax = Vector2.zero;
            
            _instructPanelBg = instructPanel.AddComponent<Image>();
            _instructPanelBg.color = new Color(0.1f, 0.1f, 0.15f, 0.9f);
            
            _instructTitleText = CreateText(instructPanel.transform, "HOW TO PLAY", 14, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            _instructTitleText.rectTransform.anchorMin = new Vector2(0f, 0.85f);
            _instructTitleText.rectTransform.anchorMax = new Vector2(1f, 0.95f);
            
            _instructionsText = CreateText(instructPanel.transform, 
                "Press SPACE to\nstop the blocks!\n\nStack them on\ntop of each other.\n\nRows 1-3: 3 blocks\nRows 4-9: 2 blocks\nRows 10-15: 1 block\n\nAt checkpoint rows,\nC = cash out\nSPACE = continue\n\nR = restart, P = pause,\nF = focus mode", 
                11, FontStyle.Normal, TextAnchor.UpperCenter, new Color(0.7f, 0.7f, 0.7f));
            _instructionsText.rectTransform.anchorMin = new Vector2(0.05f, 0.24f);
            _instructionsText.rectTransform.anchorMax = new Vector2(0.95f, 0.82f);
            
            _levelText = CreateText(instructPanel.transform, $"Row: 1 / {GRID_HEIGHT}", 12, FontStyle.Bold, TextAnchor.MiddleCenter, Color.cyan);
            _levelText.rectTransform.anchorMin = new Vector2(0f, 0.17f);
            _levelText.rectTransform.anchorMax = new Vector2(1f, 0.24f);
            
            _scoreText = CreateText(instructPanel.transform, "Score: 0", 12, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            _scoreText.rectTransform.anchorMin = new Vector2(0f, 0.12f);
            _scoreText.rectTransform.anchorMax = new Vector2(1f, 0.17f);

            _difficultyText = CreateText(instructPanel.transform, "Stage: Easy", 11, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(1f, 0.85f, 0.35f));
            _difficultyText.rectTransform.anchorMin = new Vector2(0f, 0.08f);
            _difficultyText.rectTransform.anchorMax = new Vector2(1f, 0.12f);

            _timerText = CreateText(instructPanel.transform, "Time: 00:00", 11, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.55f, 0.85f, 1f));
            _timerText.rectTransform.anchorMin = new Vector2(0f, 0.04f);
            _timerText.rectTransform.anchorMax = new Vector2(1f, 0.08f);

            _streakText = CreateText(instructPanel.transform, "Perfect Streak: 0", 11, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.48f, 0.95f, 0.62f));
            _streakText.rectTransform.anchorMin = new Vector2(0f, 0f);
            _streakText.rectTransform.anchorMax = new Vector2(1f, 0.04f);
            
            // Message display (center)
            _messageText = CreateText(_gameModal.transform, "", 24, FontStyle.Bold, TextAnchor.MiddleCenter, Color.yellow);
            _messageText.rectTransform.anchorMin = new Vector2(0.25f, 0.45f);
            _messageText.rectTransform.anchorMax = new Vector2(0.75f, 0.55f);
            // The centre message starts hidden. Pause, checkpoint offers and GameOver turn it on.
            _messageText.gameObject.SetActive(false);

            _statusText = CreateText(_gameModal.transform, "", 12, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.55f, 0.95f, 0.7f));
            _statusText.rectTransform.anchorMin = new Vector2(0.24f, 0.125f);
            _statusText.rectTransform.anchorMax = new Vector2(0.76f, 0.17f);
            // The status line is moved to the end of the modal's children so it draws over the
            // panels it overlaps.
            _statusText.transform.SetAsLastSibling();

            _recordText = CreateText(_gameModal.transform, "", 11, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.95f, 0.86f, 0.34f));
            _recordText.rectTransform.anchorMin = new Vector2(0.26f, 0.92f);
            _recordText.rectTransform.anchorMax = new Vector2(0.74f, 0.96f);
            
            // Play again button
            _playButton = new GameObject("PlayButton");
            _playButton.transform.SetParent(_gameModal.transform, false);
            RectTransform playRect = _playButton.AddComponent<RectTransform>();
            playRect.anchorMin = new Vector2(0.42f, 0.02f);
            playRect.anchorMax = new Vector2(0.68f, 0.08f);
            playRect.offsetMin = Vector2.zero;
            playRect.offsetMax = Vector2.zero;
            
            Image playBg = _playButton.AddComponent<Image>();
            playBg.color = new Color(0.2f, 0.7f, 0.3f);
            
            Button playButton = _playButton.AddComponent<Button>();
            playButton.targetGraphic = playBg;
            playButton.onClick.AddListener(new Action(ResetGame));
            
            Text playText = CreateText(_playButton.transform, "PLAY AGAIN", 14, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            playText.rectTransform.anchorMin = Vector2.zero;
            playText.rectTransform.anchorMax = Vector2.one;
            
            _modeButton = CreateButton(_gameModal.transform, "ModeButton",
                new Vector2(0.26f, 0.02f), new Vector2(0.41f, 0.08f),
                new Color(0.22f, 0.42f, 0.7f), "MODE: CLASSIC", new Action(CycleMode));

            _focusButton = CreateButton(_gameModal.transform, "FocusButton",
                new Vector2(0.7f, 0.02f), new Vector2(0.85f, 0.08f),
                new Color(0.58f, 0.46f, 0.15f), "FOCUS x1", new Action(ActivateFocus));

            _themeButton = CreateButton(_gameModal.transform, "ThemeButton",
                new Vector2(0.05f, 0.02f), new Vector2(0.2f, 0.08f),
                new Color(0.36f, 0.16f, 0.44f), "THEME", new Action(CycleTheme));

            // The play-again button appears only after GameOver. Until the end of a run, Space and
            // R are the ways to restart.
            _playButton.SetActive(false);
            RefreshThemeButton();
            // ApplyTheme(true) repaints every cell with the theme colours. The cells were first
            // painted with the field defaults in CreateGrid.
            ApplyTheme(true);
            UpdatePrizeMilestoneLabels();
        }

        /// <summary>
        /// Creates a coloured button that fills its anchor box, with a centred label as its only
        /// Text child. The Refresh helpers rely on that single child when they look it up through
        /// GetComponentInChildren.
        /// </summary>
        private static GameObject CreateButton(Transform parent, string name,
            Vector2 anchorMin, Vector2 anchorMax, Color bg, string label, Action onClick)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            RectTransform rect = go.AddComponent<RectTransform>();
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            Image img = go.AddComponent<Image>();
            img.color = bg;

            Button b = go.AddComponent<Button>();
            b.targetGraphic = img;
            b.onClick.AddListener(new Action(onClick));

            Text text = CreateText(go.transform, label, 12, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            text.rectTransform.anchorMin = Vector2.zero;
            text.rectTransform.anchorMax = Vector2.one;
            return go;
        }

        /// <summary>
        /// Switches every colour field to the current theme's palette, then recolours the panel and
        /// title graphics that exist. The Refresh helpers recolour the buttons separately. When
        /// recolorGrid is true, each cell is repainted from _grid: stacked cells get the row colour
        /// with a 2-unit border, and empty cells get the row background with a 1.25-unit border.
        /// After that the moving piece is redrawn so it is not left painted as background.
        /// </summary>
        private static void ApplyTheme(bool recolorGrid)
        {
            if (_theme == StackerTheme.RetroArcade)
            {
                EMPTY_COLOR = new Color(0.07f, 0.06f, 0.09f, 1f);
                STACKED_COLOR = new Color(1f, 0.56f, 0.1f, 1f);
                MOVING_COLOR = new Color(0.35f, 0.85f, 0.95f, 1f);
                MOVING_SUPPORT_COLOR = new Color(0.3f, 0.96f, 1f, 1f);
                MOVING_UNSAFE_COLOR = new Color(1f, 0.3f, 0.2f, 1f);
                PRIZE_1_COLOR = new Color(0.97f, 0.68f, 0.22f, 1f);
                PRIZE_2_COLOR = new Color(0.82f, 0.88f, 1f, 1f);
                PRIZE_3_COLOR = new Color(1f, 0.93f, 0.38f, 1f);
                LOST_COLOR = new Color(0.94f, 0.28f, 0.22f, 1f);
                CHECKPOINT_COLOR = new Color(0.4f, 0.95f, 0.58f, 1f);
                EMPTY_BORDER_COLOR = new Color(0f, 0f, 0f, 0.8f);
                STACKED_BORDER_COLOR = new Color(1f, 0.94f, 0.75f, 1f);
                MOVING_BORDER_COLOR = new Color(1f, 1f, 1f, 1f);
            }
            else
            {
                EMPTY_COLOR = new Color(0.1f, 0.11f, 0.15f, 1f);
                STACKED_COLOR = new Color(0.24f, 0.68f, 1f, 1f);
                MOVING_COLOR = new Color(0.2f, 0.8f, 0.4f, 1f);
                MOVING_SUPPORT_COLOR = new Color(0.12f, 1f, 0.72f, 1f);
                MOVING_UNSAFE_COLOR = new Color(1f, 0.35f, 0.25f, 1f);
                PRIZE_1_COLOR = new Color(0.8f, 0.6f, 0.2f, 1f);
                PRIZE_2_COLOR = new Color(0.7f, 0.7f, 0.8f, 1f);
                PRIZE_3_COLOR = new Color(1f, 0.85f, 0.2f, 1f);
                LOST_COLOR = new Color(0.8f, 0.2f, 0.2f, 1f);
                CHECKPOINT_COLOR = new Color(0.3f, 1f, 0.55f, 1f);
                EMPTY_BORDER_COLOR = new Color(0f, 0f, 0f, 0.74f);
                STACKED_BORDER_COLOR = new Color(0.88f, 0.98f, 1f, 1f);
                MOVING_BORDER_COLOR = new Color(1f, 1f, 1f, 1f);
            }

            if (_modalBg != null)
            {
                _modalBg.color = _theme == StackerTheme.RetroArcade
                    ? new Color(0.08f, 0.06f, 0.1f, 1f)
                    : new Color(0.045f, 0.06f, 0.09f, 1f);
            }

            if (_prizePanelBg != null)
            {
                _prizePanelBg.color = _theme == StackerTheme.RetroArcade
                    ? new Color(0.16f, 0.11f, 0.12f, 0.93f)
                    : new Color(0.1f, 0.1f, 0.15f, 0.9f);
            }
            if (_instructPanelBg != null)
            {
                _instructPanelBg.color = _theme == StackerTheme.RetroArcade
                    ? new Color(0.12f, 0.12f, 0.1f, 0.93f)
                    : new Color(0.1f, 0.1f, 0.15f, 0.9f);
            }

            if (_titleText != null)
            {
                _titleText.color = _theme == StackerTheme.RetroArcade
                    ? new Color(1f, 0.74f, 0.28f)
                    : new Color(1f, 0.9f, 0.3f);
            }
            if (_prizeTitleText != null)
            {
                _prizeTitleText.color = _theme == StackerTheme.RetroArcade
                    ? new Color(1f, 0.85f, 0.3f)
                    : Color.white;
            }
            if (_instructTitleText != null)
            {
                _instructTitleText.color = _theme == StackerTheme.RetroArcade
                    ? new Color(0.96f, 0.86f, 0.32f)
                    : Color.white;
            }
            if (_instructionsText != null)
            {
                _instructionsText.color = _theme == StackerTheme.RetroArcade
                    ? new Color(0.9f, 0.84f, 0.72f)
                    : new Color(0.7f, 0.7f, 0.7f);
            }
            if (_statusText != null)
            {
                _statusText.color = _theme == StackerTheme.RetroArcade
                    ? new Color(1f, 0.82f, 0.4f)
                    : new Color(0.55f, 0.95f, 0.7f);
            }
            if (_recordText != null)
            {
                _recordText.color = _theme == StackerTheme.RetroArcade
                    ? new Color(1f, 0.72f, 0.3f)
                    : new Color(0.95f, 0.86f, 0.34f);
            }

            UpdatePrizeMilestoneLabels();

            // _grid is read without its own null check. Show recreates both arrays together, so
            // _grid exists whenever _gridBlocks does.
            if (recolorGrid && _gridBlocks != null)
            {
                for (int y = 0; y < GRID_HEIGHT; y++)
                {
                    for (int x = 0; x < GRID_WIDTH; x++)
                    {
                        if (_grid[x, y])
                        {
                            SetBlockVisual(x, y, GetRowColor(y), STACKED_BORDER_COLOR, 2f);
                        }
                        else
                        {
                            SetBlockVisual(x, y, GetBackgroundColorForRow(y), EMPTY_BORDER_COLOR, 1.25f);
                        }
                    }
                }
                UpdateMovingBlocks();
            }
        }

        /// <summary>
        /// The labels are derived from GetPayoutForRow, so they follow the mode multiplier. In
        /// Turbo, for example, the major label reads 200 × 1.35 = 270, row 10 reads 55 × 1.35 =
        /// 74.25, rounded to 74, and row 5 reads 12 × 1.35 = 16.2, rounded to 16.
        /// </summary>
        private static void UpdatePrizeMilestoneLabels()
        {
            if (_prizeLabelMajor != null)
            {
                _prizeLabelMajor.text = $"MAJOR\n${GetPayoutForRow(MAJOR_PRIZE_ROW)}";
                _prizeLabelMajor.color = PRIZE_3_COLOR;
            }
            if (_prizeLabelMid != null)
            {
                _prizeLabelMid.text = $"ROW 10\n${GetPayoutForRow(9)}";
                _prizeLabelMid.color = PRIZE_2_COLOR;
            }
            if (_prizeLabelMinor != null)
            {
                _prizeLabelMinor.text = $"ROW 5\n${GetPayoutForRow(4)}";
                _prizeLabelMinor.color = PRIZE_1_COLOR;
            }
        }

        /// <summary>
        /// Adds three non-interactive overlays to the board: a top glow over the upper 28%, a
        /// bottom glow over the lower 25%, and a full-size pulse overlay. Their colours are only
        /// starting values, because UpdateBoardFx rewrites their alpha every frame. raycastTarget
        /// is false so the overlays never catch pointer events.
        /// </summary>
        private static void BuildBoardFx()
        {
            if (_boardContainer == null) return;

            GameObject topGlowGo = new GameObject("TopGlow");
            topGlowGo.transform.SetParent(_boardContainer.transform, false);
            RectTransform topGlowRect = topGlowGo.AddComponent<RectTransform>();
            topGlowRect.anchorMin = new Vector2(0f, 0.72f);
            topGlowRect.anchorMax = new Vector2(1f, 1f);
            topGlowRect.offsetMin = Vector2.zero;
            topGlowRect.offsetMax = Vector2.zero;
            _boardTopGlow = topGlowGo.AddComponent<Image>();
            _boardTopGlow.color = new Color(0.25f, 0.9f, 0.5f, 0.08f);
            _boardTopGlow.raycastTarget = false;

            GameObject bottomGlowGo = new GameObject("BottomGlow");
            bottomGlowGo.transform.SetParent(_boardContainer.transform, false);
            RectTransform bottomGlowRect = bottomGlowGo.AddComponent<RectTransform>();
            bottomGlowRect.anchorMin = new Vector2(0f, 0f);
            bottomGlowRect.anchorMax = new Vector2(1f, 0.25f);
            bottomGlowRect.offsetMin = Vector2.zero;
            bottomGlowRect.offsetMax = Vector2.zero;
            _boardBottomGlow = bottomGlowGo.AddComponent<Image>();
            _boardBottomGlow.color = new Color(0.06f, 0.2f, 0.36f, 0.16f);
            _boardBottomGlow.raycastTarget = false;

            GameObject pulseGo = new GameObject("PulseOverlay");
            pulseGo.transform.SetParent(_boardContainer.transform, false);
            RectTransform pulseRect = pulseGo.AddComponent<RectTransform>();
            pulseRect.anchorMin = Vector2.zero;
            pulseRect.anchorMax = Vector2.one;
            pulseRect.offsetMin = Vector2.zero;
            pulseRect.offsetMax = Vector2.zero;
            _boardPulseOverlay = pulseGo.AddComponent<Image>();
            _boardPulseOverlay.color = new Color(0.22f, 0.95f, 0.62f, 0.02f);
            _boardPulseOverlay.raycastTarget = false;

            // Subtle scanlines for a digital terminal feel
            for (int i = 0; i < 12; i++)
            {
                // The twelve scanlines are centred at (i + 0.5) / 12 of the board height, so the
                // first sits at about 0.042 and the last at about 0.958. Each is 0.0035 of the
                // height thick. They are children of the pulse overlay.
                float t = (i + 0.5f) / 12f;
                GameObject line = new GameObject($"Scanline_{i}");
                line.transform.SetParent(pulseGo.transform, false);
                RectTransform lr = line.AddComponent<RectTransform>();
                lr.anchorMin = new Vector2(0f, t);
                lr.anchorMax = new Vector2(1f, t + 0.0035f);
                lr.offsetMin = Vector2.zero;
                lr.offsetMax = Vector2.zero;
                Image img = line.AddComponent<Image>();
                img.color = new Color(0f, 0f, 0f, 0.06f);
                img.raycastTarget = false;
            }
        }

        private static string GetModeLabel()
        {
            return _mode == StackerMode.Turbo ? "TURBO" : "CLASSIC";
        }

        private static string GetThemeLabel()
        {
            return _theme == StackerTheme.RetroArcade ? "RETRO ARCADE" : "NIGHT NEON";
        }

        /// <summary>
        /// Reads the button's single Text child and its Image. The colour depends on both mode and
        /// theme, so CycleTheme must call this as well as CycleMode.
        /// </summary>
        private static void RefreshModeButton()
        {
            if (_modeButton == null) return;
            Text label = _modeButton.GetComponentInChildren<Text>();
            if (label != null)
            {
                label.text = "MODE: " + GetModeLabel();
            }

            Image btn = _modeButton.GetComponent<Image>();
            if (btn != null)
            {
                if (_mode == StackerMode.Turbo)
                {
                    btn.color = _theme == StackerTheme.RetroArcade
                        ? new Color(0.78f, 0.26f, 0.16f)
                        : new Color(0.84f, 0.23f, 0.3f);
                }
                else
                {
                    btn.color = _theme == StackerTheme.RetroArcade
                        ? new Color(0.22f, 0.36f, 0.72f)
                        : new Color(0.22f, 0.42f, 0.7f);
                }
            }
        }

        private static void RefreshThemeButton()
        {
            if (_themeButton == null) return;
            Text label = _themeButton.GetComponentInChildren<Text>();
            if (label != null)
            {
                label.text = "THEME: " + (_theme == StackerTheme.RetroArcade ? "RETRO" : "NEON");
            }

            Image btn = _themeButton.GetComponent<Image>();
            if (btn != null)
            {
                btn.color = _theme == StackerTheme.RetroArcade
                    ? new Color(0.58f, 0.28f, 0.1f)
                    : new Color(0.26f, 0.18f, 0.46f);
            }
        }

        /// <summary>
        /// While focus is active, the label counts down the remaining seconds to one decimal,
        /// clamped at zero, for example "FOCUS 1.4s". Otherwise it shows the charges left. The
        /// button turns grey when no charges remain.
        /// </summary>
        private static void RefreshFocusButton()
        {
            if (_focusButton == null) return;

            Text label = _focusButton.GetComponentInChildren<Text>();
            if (label != null)
            {
                label.text = _focusActive
                    ? $"FOCUS {Mathf.Max(0f, _focusTimer):0.0}s"
                    : $"FOCUS x{_focusCharges}";
            }

            Image btn = _focusButton.GetComponent<Image>();
            if (btn != null)
            {
                if (_focusActive)
                {
                    btn.color = _theme == StackerTheme.RetroArcade
                        ? new Color(0.36f, 0.82f, 0.36f)
                        : new Color(0.35f, 0.72f, 0.32f);
                }
                else if (_focusCharges > 0)
                {
                    btn.color = _theme == StackerTheme.RetroArcade
                        ? new Color(0.72f, 0.52f, 0.16f)
                        : new Color(0.58f, 0.46f, 0.15f);
                }
                else
                {
                    btn.color = new Color(0.32f, 0.3f, 0.26f);
                }
            }
        }

        /// <summary>
        /// Mode can change only between runs. After GameOver, _gameRunning is false and the change
        /// is allowed, but every ResetGame sets _gameRunning to true again. The new mode's focus
        /// charges take effect at the next ResetGame, while speed and payout labels update at once.
        /// </summary>
        private static void CycleMode()
        {
            if (_gameRunning && !_gameOver)
            {
                SetStatus("Finish or restart before changing mode.");
                return;
            }

            _mode = _mode == StackerMode.Classic ? StackerMode.Turbo : StackerMode.Classic;
            RefreshModeButton();
            SetStatus("Mode set to " + GetModeLabel() + ".");
            ApplyRowDifficulty();
            UpdatePrizeMilestoneLabels();
            UpdatePrizeText();
            UpdateLevelText();
        }

        /// <summary>
        /// The theme can change at any time, even mid-run, because it only repaints.
        /// ApplyTheme(true) redraws the grid from _grid and the moving piece, so nothing about game
        /// state changes.
        /// </summary>
        private static void CycleTheme()
        {
            _theme = _theme == StackerTheme.NightNeon ? StackerTheme.RetroArcade : StackerTheme.NightNeon;
            ApplyTheme(true);
            RefreshThemeButton();
            RefreshModeButton();
            RefreshFocusButton();
            SetStatus("Theme set to " + GetThemeLabel() + ".");
        }

        /// <summary>
        /// Focus is refused while not running, after game over, at a checkpoint decision or while
        /// paused. When granted, it spends one charge for 2.8 seconds. ApplyRowDifficulty
        /// multiplies the step interval by 1.55, so for example 0.125 s becomes about 0.194 s.
        /// Update counts the timer down and restores normal speed when it reaches zero.
        /// </summary>
        private static void ActivateFocus()
        {
            if (!_gameRunning || _gameOver || _awaitingCheckpointDecision || _paused) return;
            if (_focusActive)
            {
                SetStatus("Focus already active.");
                return;
            }
            if (_focusCharges <= 0)
            {
                SetStatus("No focus charges left.");
                return;
            }

            _focusCharges--;
            _focusActive = true;
            _focusTimer = 2.8f;
            ApplyRowDifficulty();
            RefreshFocusButton();
            SetStatus("Focus activated: block speed slowed.");
            SpawnFloatingLabel("FOCUS", _currentRow, new Color(0.56f, 0.95f, 0.52f), 15, 1.1f);
        }

        private static void SetStatus(string msg)
        {
            if (_statusText == null) return;
            _statusText.text = msg;
        }

        /// <summary>
        /// Adds an Outline to the cell only if it has none, so calling this again does not stack
        /// outlines. useGraphicAlpha is false so the border keeps its own alpha when the fill
        /// changes.
        /// </summary>
        private static void EnsureOutline(GameObject block)
        {
            if (block == null) return;
            Outline outline = block.GetComponent<Outline>();
            if (outline == null)
            {
                outline = block.AddComponent<Outline>();
            }
            outline.useGraphicAlpha = false;
            outline.effectDistance = new Vector2(1.25f, -1.25f);
            outline.effectColor = EMPTY_BORDER_COLOR;
        }

        /// <summary>
        /// The single painter for grid cells. Coordinates outside the grid or a missing cell are
        /// ignored without error. The outline offset (w, -w) pushes the border down and to the
        /// right, and the border width is used to tell states apart: 1.25 for empty, 2 for stacked
        /// and above 2 for the moving piece.
        /// </summary>
        private static void SetBlockVisual(int x, int y, Color fill, Color border, float borderWidth)
        {
            if (_gridBlocks == null) return;
            if (x < 0 || x >= GRID_WIDTH || y < 0 || y >= GRID_HEIGHT) return;
            GameObject block = _gridBlocks[x, y];
            if (block == null) return;

            Image img = block.GetComponent<Image>();
            if (img != null)
            {
                img.color = fill;
            }

            Outline outline = block.GetComponent<Outline>();
            if (outline != null)
            {
                outline.effectColor = border;
                outline.effectDistance = new Vector2(borderWidth, -borderWidth);
            }
        }

        /// <summary>
        /// Restores a row to its resting look from _grid. StackBlocks and GameOver use it to remove
        /// the dimmed active-row background and moving-piece colours once the piece leaves the row.
        /// </summary>
        private static void NormalizeRowVisual(int row)
        {
            if (row < 0 || row >= GRID_HEIGHT) return;
            for (int x = 0; x < GRID_WIDTH; x++)
            {
                if (_grid[x, row])
                {
                    SetBlockVisual(x, row, GetRowColor(row), STACKED_BORDER_COLOR, 2f);
                }
                else
                {
                    SetBlockVisual(x, row, GetBackgroundColorForRow(row), EMPTY_BORDER_COLOR, 1.25f);
                }
            }
        }
        
        /// <summary>
        /// Lays out one Image cell per grid position as anchor fractions of the board. Each cell is
        /// inset by 0.005 on every side, so column 0 spans about 0.005 to 0.138 of the width. Prize
        /// rows start at 30% of their prize colour, and every cell starts empty in _grid.
        /// </summary>
        private static void CreateGrid()
        {
            // Create grid background cells
            float xStep = 1f / GRID_WIDTH;
            float yStep = 1f / GRID_HEIGHT;
            float gap = 0.005f;
            
            for (int y = 0; y < GRID_HEIGHT; y++)
            {
                for (int x = 0; x < GRID_WIDTH; x++)
                {
                    GameObject cell = new GameObject($"Block_{x}_{y}");
                    cell.transform.SetParent(_boardContainer.transform, false);
                    
                    RectTransform rect = cell.AddComponent<RectTransform>();
                    rect.anchorMin = new Vector2(x * xStep + gap, y * yStep + gap);
                    rect.anchorMax = new Vector2((x + 1) * xStep - gap, (y + 1) * yStep - gap);
                    rect.offsetMin = Vector2.zero;
                    rect.offsetMax = Vector2.zero;
                    
                    Image img = cell.AddComponent<Image>();
                    EnsureOutline(cell);
                    if (y == MAJOR_PRIZE_ROW)
                    {
                        img.color = new Color(PRIZE_3_COLOR.r * 0.3f, PRIZE_3_COLOR.g * 0.3f, PRIZE_3_COLOR.b * 0.3f, 1f);
                    }
                    else if (y == MINOR_PRIZE_ROW_2)
                    {
                        img.color = new Color(PRIZE_2_COLOR.r * 0.3f, PRIZE_2_COLOR.g * 0.3f, PRIZE_2_COLOR.b * 0.3f, 1f);
                    }
                    else if (y == MINOR_PRIZE_ROW_1)
                    {
                        img.color = new Color(PRIZE_1_COLOR.r * 0.3f, PRIZE_1_COLOR.g * 0.3f, PRIZE_1_COLOR.b * 0.3f, 1f);
                    }
                    else
                    {
                        img.color = EMPTY_COLOR;
                    }
                    
                    _gridBlocks[x, y] = cell;
                    _grid[x, y] = false;
                }
            }
        }
        
        // ==================== GAME LOGIC ====================
        
        private static void ResetGame()
        {
            // Needs the UI from CreateGameUI, because _messageText and _playButton are used
            // without null checks below. Every per-run field returns to its starting value, and
            // the piece restarts as 3 cells at column 2. Focus charges are 1 in Turbo and 2 in
            // Classic. The 0.19 speed set here is replaced when ApplyRowDifficulty runs later in
            // this method.
            _gameRunning = true;
            _gameOver = false;
            _gameWon = false;
            _paused = false;
            
            // Reset player
            _currentRow = 0;
            _score = 0;
            _lockedPayout = 0;
            _pendingCashoutOffer = 0;
            _awaitingCheckpointDecision = false;
            _checkpointName = "";
            _blocksInCurrentRow = 3;
            _perfectStreak = 0;
            _blockDirection = 1;
            _moveSpeed = 0.19f;
            _moveTimer = 0f;
            _challengeTimer = 0f;
            _runTimer = 0f;
            _focusActive = false;
            _focusTimer = 0f;
            _focusCharges = _mode == StackerMode.Turbo ? 1 : 2;
            _boardShakeTimer = 0f;
            _boardShakeStrength = 0f;
            _boardShakeDuration = 0.25f;
            _impactFlashTimer = 0f;
            _impactFlashStrength = 0f;
            _movingBlockStart = 2;
            _winFlashActive = false;
            _winFlashTimer = 0f;
            _winFlashState = false;
            // Any leftover labels and falling blocks from the previous run are destroyed before
            // the grid is repainted.
            ClearFloatingLabels();
            ClearFallingMissBlocks();
            
            // Clear the grid
            for (int y = 0; y < GRID_HEIGHT; y++)
            {
                for (int x = 0; x < GRID_WIDTH; x++)
                {
                    _grid[x, y] = false;
                    if (_gridBlocks[x, y] != null)
                    {
                        SetBlockVisual(x, y, GetBackgroundColorForRow(y), EMPTY_BORDER_COLOR, 1.25f);
                    }
                }
            }

            _messageText.gameObject.SetActive(false);
            _playButton.SetActive(false);
            RefreshModeButton();
            RefreshThemeButton();
            RefreshFocusButton();
            SetStatus("Stack the moving row. Perfect drops build streak bonus.");
            if (_recordText != null)
            {
                _recordText.text = $"Best Row: {Mathf.Clamp(_highestRow, 0, GRID_HEIGHT)}/{GRID_HEIGHT}";
            }

            ApplyTheme(true);
            ApplyRowDifficulty();
            UpdatePrizeMilestoneLabels();
            UpdatePrizeText();
            UpdateLevelText();
            UpdateMovingBlocks();
        }
        
        /// <summary>
        /// Like Hide, but it also calls the host's close callback. _gameModal is used without a
        /// null check, which holds because this is only reached from the close button inside the
        /// modal.
        /// </summary>
        private static void CloseGame()
        {
            _gameRunning = false;
            _paused = false;
            ClearFloatingLabels();
            _gameModal.SetActive(false);
            _onClose?.Invoke();
        }
        
        /// <summary>
        /// This class is static, so the host must call Update once per frame. It uses unscaled
        /// time, so the game and its effects keep running when Time.timeScale is zero. The order of
        /// work is effects first, then game-over input, the P, R and F keys, the pause gate, the
        /// checkpoint gate, timers, movement, and stacking.
        /// </summary>
        public static void Update()
        {
            if (_gameModal == null || !_gameModal.activeSelf) return;
            
            float dt = Time.unscaledDeltaTime;
            // Effects advance before any gate, so shakes, falling blocks and labels keep animating
            // while paused, at a checkpoint and after game over.
            UpdateBoardFx(dt);
            UpdateFallingMissBlocks(dt);
            UpdateFloatingLabels(dt);

            // Game over - waiting for player to read result
            if (_gameOver)
            {
                // After game over, only the win flash animates, and Space starts a new run.
                // Movement and the other keys are skipped.
                if (_winFlashActive)
                {
                    AnimateWinFlash(dt);
                }
                if (Input.GetKeyDown(KeyCode.Space))
                {
                    // Reset into a new run
                    ResetGame();
                }
                return;
            }

            // P, R and F are read before the pause and checkpoint gates. This means R restarts
            // even while paused or at a checkpoint. F is handled by ActivateFocus, which itself
            // refuses in those states.
            if (Input.GetKeyDown(KeyCode.P))
            {
                _paused = !_paused;
                SetStatus(_paused ? "Paused" : "Resumed");
            }
            if (Input.GetKeyDown(KeyCode.R))
            {
                ResetGame();
                return;
            }
            if (Input.GetKeyDown(KeyCode.F))
            {
                ActivateFocus();
            }

            // While paused, the method returns before any timer advances, so the run clock, focus
            // countdown and movement all freeze.
            if (_paused)
            {
                if (_messageText != null)
                {
                    _messageText.color = new Color(0.7f, 0.9f, 1f);
                    _messageText.text = "PAUSED";
                    _messageText.gameObject.SetActive(true);
                }
                return;
            }
            else if (_messageText != null && !_awaitingCheckpointDecision)
            {
                _messageText.gameObject.SetActive(false);
            }

            // At a checkpoint, C ends the run and pays the offer through GameOver with won set to
            // false, so no win flash plays. Space clears the offer and resumes. The return also
            // keeps that same Space press from stacking the next row.
            if (_awaitingCheckpointDecision)
            {
                if (Input.GetKeyDown(KeyCode.C))
                {
                    GameOver(false, _pendingCashoutOffer, $"{_checkpointName} CASH OUT!\nWon ${_pendingCashoutOffer}");
                    return;
                }
                if (Input.GetKeyDown(KeyCode.Space))
                {
                    _awaitingCheckpointDecision = false;
                    _pendingCashoutOffer = 0;
                    _checkpointName = "";
                    if (_messageText != null) _messageText.gameObject.SetActive(false);
                    SetStatus("Continuing run. Keep stacking.");
                    UpdatePrizeText();
                }
                return;
            }

            // The run clock and the challenge timer advance only while actually playing. Because
            // the challenge timer starts counting from the beginning of the run, the first flip
            // check fires as soon as the piece reaches the challenge rows.
            _runTimer += dt;
            _challengeTimer += dt;
            if (_focusActive)
            {
                // When the countdown reaches zero, focus ends and speed is recomputed right away,
                // instead of waiting for the next row.
                _focusTimer -= dt;
                if (_focusTimer <= 0f)
                {
                    _focusTimer = 0f;
                    _focusActive = false;
                    ApplyRowDifficulty();
                    SetStatus("Focus ended.");
                }
                RefreshFocusButton();
            }
            
            // Move the blocks
            _moveTimer += dt;
            if (_moveTimer >= _moveSpeed)
            {
                // The timer is reset to zero rather than reduced by the interval, so at most one
                // step happens per frame and any leftover time is dropped.
                _moveTimer = 0f;
                MoveBlocks();
            }
            
            // Check for player input
            if (Input.GetKeyDown(KeyCode.Space))
            {
                // Stacking runs after this frame's movement step, so the drop uses the position
                // the piece has just moved to.
                StackBlocks();
            }

            // Update timer text for leaderboard-like clarity
            if (_timerText != null)
            {
                // The timer shows minutes and seconds from the whole-second run time. For example,
                // 125.7 s shows as 02:05.
                int seconds = Mathf.FloorToInt(_runTimer);
                _timerText.text = $"Time: {seconds / 60:00}:{seconds % 60:00}";
            }
            
            // Update moving blocks display
            UpdateMovingBlocks();
        }
        
        /// <summary>
        /// Moves the piece one step each time the interval elapses. Sometimes it jumps 2 or 3
        /// columns and sometimes it reverses direction at random. Afterwards it clamps the piece
        /// back inside the board and reflects its direction off the walls.
        /// </summary>
        private static void MoveBlocks()
        {
            int step = 1;
            bool turbo = _mode == StackerMode.Turbo;
            // Jump chance depends on mode and row. Turbo uses 0.5 from row 9, 0.36 from row 5 and
            // 0.2 below that. Classic uses 0.2 from row 8 and 0 below. A jump moves 2 columns, or
            // 3 in Turbo from row 11 with a further 20% chance.
            float jumpChance = turbo
                ? (_currentRow >= (MAJOR_PRIZE_ROW - 5) ? 0.5f : (_currentRow >= MINOR_PRIZE_ROW_1 + 1 ? 0.36f : 0.2f))
                : (_currentRow >= (MAJOR_PRIZE_ROW - 6) ? 0.2f : 0f);
            if (UnityEngine.Random.value < jumpChance)
            {
                step = turbo && _currentRow >= (MAJOR_PRIZE_ROW - 3) && UnityEngine.Random.value < 0.2f ? 3 : 2;
            }

            float interval = turbo ? 0.72f : 1f;
            float chance = turbo ? 0.34f : 0.18f;
            // Random reversals start at row 8 in Turbo and row 11 in Classic. They are checked
            // every 0.72 s or 1 s and flip direction with a chance of 0.34 or 0.18.
            int challengeStart = turbo ? (MINOR_PRIZE_ROW_2 - 1) : (MAJOR_PRIZE_ROW - 3);
            if (_currentRow >= challengeStart && _challengeTimer >= interval)
            {
                _challengeTimer = 0f;
                if (UnityEngine.Random.value < chance)
                {
                    _blockDirection *= -1;
                }
            }

            // Bounce example: with 2 cells at column 4 moving right with step 2, the start becomes
            // 6. Since 6 + 2 > 7, it is clamped to 5 and the direction turns left.
            _movingBlockStart += _blockDirection * step;

            // Bounce off walls
            if (_movingBlockStart + _blocksInCurrentRow > GRID_WIDTH)
            {
                _movingBlockStart = GRID_WIDTH - _blocksInCurrentRow;
                _blockDirection = -1;
            }
            else if (_movingBlockStart < 0)
            {
                _movingBlockStart = 0;
                _blockDirection = 1;
            }
        }
        
        /// <summary>
        /// Draws the moving piece on top of the current row. Empty cells in the row first get the
        /// darkened active-row background, which wipes the piece's previous position. Each piece
        /// cell is then drawn green-ish if the cell below is stacked, or in the unsafe colour if
        /// not. Row 0 always counts as supported.
        /// </summary>
        private static void UpdateMovingBlocks()
        {
            if (_currentRow < 0 || _currentRow >= GRID_HEIGHT) return;

            // Reset the current row first so the active block size is always readable.
            for (int x = 0; x < GRID_WIDTH; x++)
            {
                if (_gridBlocks[x, _currentRow] != null && !_grid[x, _currentRow])
                {
                    SetBlockVisual(x, _currentRow, GetActiveRowBackgroundColor(_currentRow), EMPTY_BORDER_COLOR, 1.05f);
                }
            }

            // The pulse runs from 0 to 1 with period 2π/8, about 0.79 s. GetMovingBlockColor uses
            // it to brighten the piece toward white.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 8f);
            
            // Show moving blocks as active colors.
            for (int i = 0; i < _blocksInCurrentRow; i++)
            {
                int x = _movingBlockStart + i;
                if (x < 0 || x >= GRID_WIDTH) continue;
                if (_gridBlocks[x, _currentRow] == null) continue;

                bool supported = _currentRow == 0 || _grid[x, _currentRow - 1];
                float borderWidth = supported ? 2.45f : 2.1f;
                SetBlockVisual(x, _currentRow, GetMovingBlockColor(supported, pulse), MOVING_BORDER_COLOR, borderWidth);
            }
        }
        
        /// <summary>
        /// Settles the piece on the current row. Only cells resting on stacked cells below are
        /// kept, the rest fall, and the piece width shrinks to what was kept. A drop with no
        /// support ends the run. Otherwise it scores, advances the row, then either finishes with
        /// the major prize or offers a checkpoint, and finally sets up the next row's speed,
        /// direction and start column.
        /// </summary>
        private static void StackBlocks()
        {
            int activeBlocks = 0;
            // The width before the drop is saved so the number of trimmed cells can be computed
            // once _blocksInCurrentRow has been reduced.
            int blocksBeforeDrop = _blocksInCurrentRow;
            
            // Check if this is the first row
            if (_currentRow == 0)
            {
                // First row - place all blocks
                for (int i = 0; i < _blocksInCurrentRow; i++)
                {
                    // Row 0 has nothing below it, so every cell of the piece that lies on the grid
                    // is placed.
                    int x = _movingBlockStart + i;
                    if (x >= 0 && x < GRID_WIDTH)
                    {
                        _grid[x, _currentRow] = true;
                        SetBlockVisual(x, _currentRow, GetRowColor(_currentRow), STACKED_BORDER_COLOR, 2f);
                        activeBlocks++;
                    }
                }
            }
            else
            {
                // Check if any active block is supported by the row below.
                int supportLeft = -1;
                // Supported cells are the overlap of two contiguous spans: the piece and the
                // stacked cells below. That overlap is itself contiguous, so the span from
                // supportLeft to supportRight holds exactly activeBlocks cells. Placing the whole
                // span keeps every row contiguous for the next drop.
                int supportRight = -1;
                
                for (int i = 0; i < _blocksInCurrentRow; i++)
                {
                    int x = _movingBlockStart + i;
                    if (x >= 0 && x < GRID_WIDTH && _grid[x, _currentRow - 1])
                    {
                        if (supportLeft == -1) supportLeft = x;
                        supportRight = x;
                        activeBlocks++;
                    }
                }
                
                // Example: the piece covers columns 2 to 4 and the row below has 3 and 4 stacked.
                // The span is 3 to 4 and activeBlocks is 2. Columns 3 and 4 are stacked, column 2
                // falls, and the piece becomes 2 cells wide.
                if (activeBlocks > 0)
                {
                    // Place only supported blocks.
                    for (int x = supportLeft; x <= supportRight; x++)
                    {
                        _grid[x, _currentRow] = true;
                        SetBlockVisual(x, _currentRow, GetRowColor(_currentRow), STACKED_BORDER_COLOR, 2f);
                    }

                    // Unsupported blocks fall off
                    for (int i = 0; i < _blocksInCurrentRow; i++)
                    {
                        // After the span has been written, any piece cell still empty in _grid is
                        // exactly an unsupported one, so it spawns a falling block.
                        int x = _movingBlockStart + i;
                        if (x >= 0 && x < GRID_WIDTH && !_grid[x, _currentRow])
                        {
                            SpawnFallingMissBlock(x, _currentRow);
                        }
                    }

                    // The kept width carries into the next row, so the piece only ever shrinks.
                    // ApplyRowDifficulty later clamps it to between 1 and GRID_WIDTH.
                    _blocksInCurrentRow = activeBlocks;
                    _movingBlockStart = supportLeft;
                }
                else
                {
                    // Miss - lose some score and end the run.
                    for (int i = 0; i < _blocksInCurrentRow; i++)
                    {
                        // On a total miss, every cell of the piece falls. Score drops by 20,
                        // floored at zero. GameOver then pays _lockedPayout, which is 0 if no
                        // checkpoint has been passed.
                        int x = _movingBlockStart + i;
                        if (x >= 0 && x < GRID_WIDTH)
                        {
                            SpawnFallingMissBlock(x, _currentRow);
                        }
                    }
                    _score = Mathf.Max(0, _score - 20);
                    TriggerBoardPunch(8f, 0.25f, 0.45f);
                    SetStatus("Missed the stack! Lost momentum.");
                    SpawnFloatingLabel("MISS", _currentRow, LOST_COLOR, 16, 0.9f);
                    GameOver(false, _lockedPayout);
                    return;
                }
            }

            // Scoring: the base is 10 + 4 × row. A perfect drop adds 12 + 2 × streak. For example,
            // at row 3 on a first perfect drop, 22 + 14 = 36. Each trimmed cell costs 6, so
            // trimming 1 cell at row 3 gives 16.
            int trimmedBlocks = Mathf.Max(0, blocksBeforeDrop - activeBlocks);
            int gainedScore = 10 + _currentRow * 4;
            if (trimmedBlocks == 0)
            {
                _perfectStreak++;
                gainedScore += 12 + (_perfectStreak * 2);
                TriggerBoardPunch(2.8f + Mathf.Min(4.8f, _perfectStreak * 0.8f), 0.14f, 0.25f + Mathf.Min(0.25f, _perfectStreak * 0.03f));
            }
            else
            {
                _perfectStreak = 0;
                gainedScore -= trimmedBlocks * 6;
            }
            // Every successful drop gains at least 1 point. For example, trimming 2 cells at row 0
            // computes 10 − 12 = −2, which becomes 1.
            _score += Mathf.Max(1, gainedScore);
            if (_perfectStreak >= 2)
            {
                SpawnFloatingLabel($"PERFECT x{_perfectStreak}", _currentRow, new Color(0.4f, 1f, 0.62f), 14, 0.95f);
                SetStatus($"Perfect streak x{_perfectStreak}!");
            }
            else if (trimmedBlocks > 0)
            {
                SpawnFloatingLabel("TRIMMED", _currentRow, new Color(1f, 0.75f, 0.35f), 13, 0.8f);
            }
            
            // Move to next row
            int completedRow = _currentRow;
            // The payout is read before the row index advances, because it belongs to the row just
            // finished.
            int stackedPayout = GetPayoutForRow(completedRow);
            // Returns the finished row to its resting colours before _currentRow moves up and
            // UpdateMovingBlocks starts drawing the next row.
            NormalizeRowVisual(completedRow);
            _currentRow++;

            // Finishing row 14 wins outright with the top payout: 200 in Classic or 270 in Turbo.
            // _currentRow is now 15, which GameOver records as the best row.
            if (completedRow >= MAJOR_PRIZE_ROW)
            {
                _lockedPayout = Mathf.Max(_lockedPayout, stackedPayout);
                GameOver(true, stackedPayout, $"WIN!\nMajor prize ${stackedPayout}");
                return;
            }

            // At rows 4 and 9, the row's payout is locked in before the player chooses. If they
            // continue and later miss, GameOver still pays it; for example, a Classic miss after
            // continuing from row 9 pays 55. The next row is prepared below while the offer is
            // pending, but Update's checkpoint gate keeps it from moving.
            if (completedRow == MINOR_PRIZE_ROW_1 || completedRow == MINOR_PRIZE_ROW_2)
            {
                _lockedPayout = Mathf.Max(_lockedPayout, stackedPayout);
                _pendingCashoutOffer = stackedPayout;
                _awaitingCheckpointDecision = true;
                _checkpointName = completedRow == MINOR_PRIZE_ROW_1 ? "MINOR" : "MID";
                _messageText.color = CHECKPOINT_COLOR;
                _messageText.text = $"{_checkpointName} CHECKPOINT\nCash out ${stackedPayout} (C)\nor Continue (SPACE)";
                _messageText.gameObject.SetActive(true);
                SpawnFloatingLabel(_checkpointName + " CHECKPOINT", completedRow, CHECKPOINT_COLOR, 15, 1.1f);
                TriggerBoardPunch(_mode == StackerMode.Turbo ? 10.5f : 9f, 0.28f, 0.6f);
                SetStatus(_checkpointName + " checkpoint reached. Cash out or continue.");
                // No return here: the next row is still prepared while the decision is pending
            }
            
            if (_currentRow >= GRID_HEIGHT)
            {
                // Safety limit reached - award major prize
                GameOver(true, GetPayoutForRow(MAJOR_PRIZE_ROW), $"WIN!\nMajor prize ${GetPayoutForRow(MAJOR_PRIZE_ROW)}");
                return;
            }
            
            // Speed is recomputed for the new row, using the piece width already reduced by
            // trimming.
            ApplyRowDifficulty();
            
            // Randomize direction
            _blockDirection = UnityEngine.Random.Range(0, 2) == 0 ? 1 : -1;
            
            // Randomize start position
            int maxStart = GRID_WIDTH - _blocksInCurrentRow;
            // The next row starts in a random direction at a random column chosen so the whole
            // piece fits. With 2 cells, for example, maxStart is 5 and the start is 0 to 5
            // inclusive.
            _movingBlockStart = UnityEngine.Random.Range(0, maxStart + 1);
            
            UpdateLevelText();
            UpdatePrizeText();
        }
        
        /// <summary>
        /// Fill colour for stacked cells. Prize rows use their prize colour, and other rows use a
        /// fixed colour chosen by theme.
        /// </summary>
        private static Color GetRowColor(int row)
        {
            if (row == MAJOR_PRIZE_ROW) return PRIZE_3_COLOR;
            if (row == MINOR_PRIZE_ROW_2) return PRIZE_2_COLOR;
            if (row == MINOR_PRIZE_ROW_1) return PRIZE_1_COLOR;
            if (_theme != StackerTheme.RetroArcade)
            {
                return new Color(0.18f, 0.74f, 1f, 1f); // electric blue for Night Neon
            }
            return new Color(1f, 0.64f, 0.18f, 1f); // amber/orange for Retro Arcade
        }

        /// <summary>
        /// Resting background for empty cells. Odd rows are lifted by 0.015 per channel to give
        /// faint banding. Prize rows show at 30% of their prize colour, plus the same lift.
        /// </summary>
        private static Color GetBackgroundColorForRow(int row)
        {
            float alternate = (row & 1) == 0 ? 0f : 0.015f;
            if (row == MAJOR_PRIZE_ROW)
            {
                return new Color(PRIZE_3_COLOR.r * 0.3f + alternate, PRIZE_3_COLOR.g * 0.3f + alternate, PRIZE_3_COLOR.b * 0.3f + alternate, 1f);
            }
            if (row == MINOR_PRIZE_ROW_2)
            {
                return new Color(PRIZE_2_COLOR.r * 0.3f + alternate, PRIZE_2_COLOR.g * 0.3f + alternate, PRIZE_2_COLOR.b * 0.3f + alternate, 1f);
            }
            if (row == MINOR_PRIZE_ROW_1)
            {
                return new Color(PRIZE_1_COLOR.r * 0.3f + alternate, PRIZE_1_COLOR.g * 0.3f + alternate, PRIZE_1_COLOR.b * 0.3f + alternate, 1f);
            }
            return new Color(EMPTY_COLOR.r + alternate, EMPTY_COLOR.g + alternate, EMPTY_COLOR.b + alternate, 1f);
        }

        /// <summary>
        /// Darkens the row background 45% toward black, so the moving piece stands out on the
        /// active row.
        /// </summary>
        private static Color GetActiveRowBackgroundColor(int row)
        {
            Color baseRow = GetBackgroundColorForRow(row);
            return Color.Lerp(baseRow, Color.black, 0.45f);
        }

        /// <summary>
        /// The supported colour depends on theme, and the unsafe colour is MOVING_UNSAFE_COLOR. The
        /// colour is then blended toward white by 0.55 + 0.3 × pulse, that is 55% to 85% white, so
        /// the piece glows rather than blinking between two states.
        /// </summary>
        private static Color GetMovingBlockColor(bool supported, float pulse)
        {
            Color baseColor = supported
                ? (_theme == StackerTheme.RetroArcade ? new Color(0.3f, 0.98f, 1f, 1f) : new Color(0.08f, 1f, 0.72f, 1f))
                : MOVING_UNSAFE_COLOR;
            // Pulse smoothly toward white instead of flickering between two colors.
            float lightenAmount = 0.55f + (0.3f * pulse);
            Color animatedColor = Color.Lerp(baseColor, Color.white, lightenAmount);
            animatedColor.a = 1f;
            return animatedColor;
        }

        /// <summary>
        /// Computes the step interval as row tier × mode × focus, clamped to 0.038 to 0.28 s. For
        /// example, row 12 in Turbo gives 0.065 × 0.68 ≈ 0.044 s, and with focus it becomes ≈ 0.069
        /// s. Row 0 with focus would give 0.31 s, which is capped at 0.28. The piece width is
        /// clamped here as well.
        /// </summary>
        private static void ApplyRowDifficulty()
        {
            _blocksInCurrentRow = Mathf.Clamp(_blocksInCurrentRow, 1, GRID_WIDTH);

            float tierSpeed = GetMoveSpeedForRow(_currentRow);
            float modeMultiplier = _mode == StackerMode.Turbo ? 0.68f : 1f;
            float focusMultiplier = _focusActive ? 1.55f : 1f;
            _moveSpeed = Mathf.Clamp(tierSpeed * modeMultiplier * focusMultiplier, 0.038f, 0.28f);
        }

        /// <summary>
        /// The step interval falls as rows rise: 0.20 s for rows 0 to 2, then 0.16, 0.125 and 0.095
        /// s for each following block of three rows, and 0.065 s from row 12.
        /// </summary>
        private static float GetMoveSpeedForRow(int row)
        {
            if (row <= 2) return 0.20f;
            if (row <= 5) return 0.16f;
            if (row <= 8) return 0.125f;
            if (row <= 11) return 0.095f;
            return 0.065f;
        }

        /// <summary>
        /// Rows outside the table are clamped to its ends, so any row index is valid. The table
        /// value is scaled by the mode multiplier, rounded to the nearest integer and floored at 1.
        /// For example, in Turbo row 0 gives 2 × 1.35 = 2.7, which becomes 3.
        /// </summary>
        private static int GetPayoutForRow(int row)
        {
            int clamped = Mathf.Clamp(row, 0, ROW_PAYOUTS.Length - 1);
            int baseValue = ROW_PAYOUTS[clamped];
            float multiplier = GetModePayoutMultiplier();
            return Mathf.Max(1, Mathf.RoundToInt(baseValue * multiplier));
        }

        private static float GetModePayoutMultiplier()
        {
            if (_mode == StackerMode.Turbo) return 1.35f;
            return 1f;
        }
        
        /// <summary>
        /// Ends the run whatever the reason. It clears the pause, checkpoint and focus state and
        /// reports payout above zero to the host's win callback. It updates the stored best row and
        /// shows the result message with the play-again button. The win branch starts the trophy
        /// flash. A loss with payout uses its own colour and, if no custom text was given, a
        /// default locked-payout message.
        /// </summary>
        private static void GameOver(bool won, int payout = 0, string customMessage = "")
        {
            _gameOver = true;
            _gameRunning = false;
            _gameWon = won;
            _paused = false;
            _awaitingCheckpointDecision = false;
            _focusActive = false;
            _focusTimer = 0f;
            RefreshFocusButton();

            // Show the players final row colors when the run ends.
            int finalRow = Mathf.Clamp(_currentRow, 0, MAJOR_PRIZE_ROW);
            // The row under the piece is repainted to its resting colours so the final board reads
            // cleanly. The row is clamped because _currentRow can be 15 after the top row is
            // finished.
            NormalizeRowVisual(finalRow);

            // A negative payout is treated as zero, so it neither pays nor shows a reward label.
            int safePayout = Mathf.Max(0, payout);
            string message = string.IsNullOrEmpty(customMessage) ? "GAME OVER\nTry Again!" : customMessage;

            if (won)
            {
                TriggerBoardPunch(11f, 0.3f, 0.75f);
                _messageText.color = PRIZE_3_COLOR;
                StartWinFlash();
                SetStatus($"Winner! Paid ${safePayout}.");
                SpawnFloatingLabel($"+${safePayout}", Mathf.Clamp(_currentRow - 1, 0, MAJOR_PRIZE_ROW), PRIZE_3_COLOR, 17, 1.2f);
            }
            else if (safePayout > 0)
            {
                // Reached both by a miss after a checkpoint and by a checkpoint cash-out. The
                // cash-out passes its own message, which is kept.
                TriggerBoardPunch(6.5f, 0.2f, 0.35f);
                message = string.IsNullOrEmpty(customMessage) ? $"GAME OVER\nLocked payout: ${safePayout}" : customMessage;
                _messageText.color = PRIZE_1_COLOR;
                SetStatus($"Run ended. Locked payout ${safePayout}.");
                SpawnFloatingLabel($"+${safePayout}", Mathf.Clamp(_currentRow - 1, 0, MAJOR_PRIZE_ROW), PRIZE_1_COLOR, 16, 1f);
            }
            else
            {
                _messageText.color = LOST_COLOR;
                SetStatus("Run failed. No payout.");
            }
            
            // Pay out any winnings
            if (safePayout > 0)
            {
                // The host callback receives the amount and the game name. It is skipped when no
                // callback was set in Initialize.
                _onWin?.Invoke(safePayout, "Stacker");
                DabLogger.Info(DabLogger.LogModule.GAMES, $"[DopeBank] Stacker win: ${safePayout}");
            }
            
            // Track Existing High Score (max row reached)
            if (_currentRow > _highestRow)
            {
                // _currentRow at this point is the number of rows finished, or 15 after a full
                // climb. The file is written only when this beats the stored best.
                _highestRow = _currentRow;
                SaveHighScore();
            }

            if (_recordText != null)
            {
                _recordText.text = $"Best Row: {Mathf.Clamp(_highestRow, 0, GRID_HEIGHT)}/{GRID_HEIGHT}";
            }
            
            _messageText.text = message;
            _messageText.gameObject.SetActive(true);
            _playButton.SetActive(true);
        }
        
        /// <summary>
        /// The prize panel shows either the pending offer or the next milestone, plus the locked
        /// payout and the mode multiplier. It picks the next milestone from the current row: row 4
        /// or below targets row 5, up to row 9 targets row 10, and otherwise the major prize.
        /// </summary>
        private static void UpdatePrizeText()
        {
            if (_prizeText == null) return;
            if (_awaitingCheckpointDecision)
            {
                _prizeText.text = $"Offer: ${_pendingCashoutOffer}\nC cash out / SPACE continue\nMode: {GetModeLabel()} ({GetModePayoutMultiplier():0.00}x)";
                return;
            }
            string nextPrize;
            if (_currentRow <= 4)
            {
                int rowsLeft = 5 - (_currentRow + 1);
                nextPrize = $"Next: ${GetPayoutForRow(MINOR_PRIZE_ROW_1)}\n({Mathf.Max(0, rowsLeft)} rows)";
            }
            else if (_currentRow <= 9)
            {
                int rowsLeft = 10 - (_currentRow + 1);
                nextPrize = $"Next: ${GetPayoutForRow(MINOR_PRIZE_ROW_2)}\n({Mathf.Max(0, rowsLeft)} rows)";
            }
            else if (_currentRow <= MAJOR_PRIZE_ROW)
            {
                int rowsLeft = GRID_HEIGHT - (_currentRow + 1);
                nextPrize = $"Major: ${GetPayoutForRow(MAJOR_PRIZE_ROW)}\n({Mathf.Max(0, rowsLeft)} rows)";
            }
            else
            {
                nextPrize = "MAJOR\nComplete!";
            }
            _prizeText.text = $"{nextPrize}\nLocked: ${_lockedPayout}\nMode: {GetModeLabel()} ({GetModePayoutMultiplier():0.00}x)";
        }
        
        /// <summary>
        /// Shows the row one-based, so _currentRow 0 reads "Row: 1 / 15". It also shows the current
        /// piece width, score, streak and best row. The stage name uses thresholds at rows 2, 8 and
        /// 11 and only labels the speed tier.
        /// </summary>
        private static void UpdateLevelText()
        {
            if (_levelText == null) return;
            string stage;
            if (_currentRow <= 2) stage = "Easy";
            else if (_currentRow <= 8) stage = "Medium";
            else if (_currentRow <= 11) stage = "Hard";
            else stage = "Expert";

            _levelText.text = $"Row: {_currentRow + 1} / {GRID_HEIGHT}\nBlocks: {_blocksInCurrentRow}";
            if (_scoreText != null)
            {
                _scoreText.text = $"Score: {_score}";
            }
            if (_difficultyText != null)
            {
                _difficultyText.text = $"Stage: {stage}  Mode: {GetModeLabel()}  Speed: {_moveSpeed:0.000}s  Payout: {GetModePayoutMultiplier():0.00}x";
            }
            if (_streakText != null)
            {
                _streakText.text = $"Perfect Streak: {_perfectStreak}";
            }
            if (_recordText != null)
            {
                _recordText.text = $"Best Row: {Mathf.Clamp(_highestRow, 0, GRID_HEIGHT)}/{GRID_HEIGHT}";
            }
        }

        private static void StartWinFlash()
        {
            _winFlashActive = true;
            _winFlashTimer = 0f;
            _winFlashState = false;
        }

        /// <summary>
        /// Toggles the trophy pattern every 0.18 s. Update calls this only after a win, while the
        /// game-over screen is showing.
        /// </summary>
        private static void AnimateWinFlash(float dt)
        {
            _winFlashTimer += dt;
            if (_winFlashTimer < 0.18f) return;
            _winFlashTimer = 0f;
            _winFlashState = !_winFlashState;
            ApplyWinPattern(_winFlashState);
        }

        /// <summary>
        /// Paints a fixed set of cells in the top three rows. Each entry is a column and a depth
        /// below row 14, so depth 0 is row 14 and depth 2 is row 12. The on state uses full prize
        /// colour and the off state uses 25% of it. The cells' outlines and _grid are left
        /// unchanged.
        /// </summary>
        private static void ApplyWinPattern(bool on)
        {
            // Simple 8-bit trophy pattern in the top 3 rows.
            int[,] pattern = new int[,]
            {
                {0, 0}, {0, 1},
                {1, 2}, {2, 1}, {2, 0},
                {3, 0}, {3, 1}, {3, 2},
                {4, 0}, {4, 1}, {5, 1},
                {6, 0}, {6, 1}, {6, 2}
            };

            for (int i = 0; i < pattern.GetLength(0); i++)
            {
                int x = pattern[i, 0];
                int y = pattern[i, 1];
                int row = MAJOR_PRIZE_ROW - y; // top 3 rows
                if (x < 0 || x >= GRID_WIDTH || row < 0 || row >= GRID_HEIGHT) continue;
                if (_gridBlocks[x, row] == null) continue;
                Image img = _gridBlocks[x, row].GetComponent<Image>();
                if (img == null) continue;
                img.color = on ? PRIZE_3_COLOR : new Color(PRIZE_3_COLOR.r * 0.25f, PRIZE_3_COLOR.g * 0.25f, PRIZE_3_COLOR.b * 0.25f, 1f);
            }
        }

        /// <summary>
        /// Marks the cell red, then spawns a separate red block with the same anchors that falls
        /// and fades on its own. The cell is immediately returned to its empty background, so only
        /// the copy shows the loss.
        /// </summary>
        private static void SpawnFallingMissBlock(int x, int y)
        {
            if (_boardContainer == null) return;
            if (x < 0 || x >= GRID_WIDTH || y < 0 || y >= GRID_HEIGHT) return;
            if (_gridBlocks[x, y] == null) return;

            Image source = _gridBlocks[x, y].GetComponent<Image>();
            if (source != null)
            {
                SetBlockVisual(x, y, LOST_COLOR, new Color(0.2f, 0f, 0f, 0.95f), 2f);
            }

            GameObject fall = new GameObject($"Miss_{x}_{y}");
            fall.transform.SetParent(_boardContainer.transform, false);
            RectTransform rect = fall.AddComponent<RectTransform>();
            RectTransform sourceRect = _gridBlocks[x, y].GetComponent<RectTransform>();
            if (sourceRect != null)
            {
                rect.anchorMin = sourceRect.anchorMin;
                rect.anchorMax = sourceRect.anchorMax;
                rect.offsetMin = sourceRect.offsetMin;
                rect.offsetMax = sourceRect.offsetMax;
            }

            Image img = fall.AddComponent<Image>();
            img.color = new Color(1f, 0.15f, 0.15f, 1f);

            Outline outline = fall.AddComponent<Outline>();
            outline.useGraphicAlpha = false;
            outline.effectColor = new Color(0.05f, 0f, 0f, 0.95f);
            outline.effectDistance = new Vector2(1.8f, -1.8f);

            fall.transform.SetAsLastSibling();
            // Each falling block gets a random fall speed of 0.24 to 0.44 board heights per
            // second, so blocks from the same miss separate as they drop.
            _fallingMissBlocks.Add(new FallingMissBlock
            {
                Go = fall,
                Rect = rect,
                Img = img,
                Speed = UnityEngine.Random.Range(0.24f, 0.44f),
                Life = 0f
            });

            if (source != null)
            {
                SetBlockVisual(x, y, GetBackgroundColorForRow(y), EMPTY_BORDER_COLOR, 1.25f);
            }
        }

        /// <summary>
        /// Walks the list backwards so RemoveAt does not skip entries. Each block falls by Speed ×
        /// dt in anchor space, and its alpha fades linearly to zero at 1.05 s. A block is destroyed
        /// once it is below the board or after 1.15 s. For example, a block with speed 0.3 is about
        /// 0.3 board heights lower after one second, with alpha ≈ 0.05.
        /// </summary>
        private static void UpdateFallingMissBlocks(float dt)
        {
            for (int i = _fallingMissBlocks.Count - 1; i >= 0; i--)
            {
                FallingMissBlock block = _fallingMissBlocks[i];
                if (block == null || block.Go == null || block.Rect == null)
                {
                    _fallingMissBlocks.RemoveAt(i);
                    continue;
                }

                block.Life += dt;
                float drop = block.Speed * dt;
                block.Rect.anchorMin += new Vector2(0f, -drop);
                block.Rect.anchorMax += new Vector2(0f, -drop);

                if (block.Img != null)
                {
                    float fade = Mathf.Clamp01(1f - (block.Life / 1.05f));
                    block.Img.color = new Color(1f, 0.15f, 0.15f, fade);
                }

                if (block.Rect.anchorMax.y < -0.05f || block.Life >= 1.15f)
                {
                    UnityEngine.Object.Destroy(block.Go);
                    _fallingMissBlocks.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Destroys every falling block and empties the list. ResetGame calls it so blocks from the
        /// previous run do not linger.
        /// </summary>
        private static void ClearFallingMissBlocks()
        {
            for (int i = 0; i < _fallingMissBlocks.Count; i++)
            {
                if (_fallingMissBlocks[i]?.Go != null)
                {
                    UnityEngine.Object.Destroy(_fallingMissBlocks[i].Go);
                }
            }
            _fallingMissBlocks.Clear();
        }

        /// <summary>
        /// Rows outside the grid are ignored. The label is centred horizontally at the row's
        /// vertical middle, (row + 0.5) / 15 of the board height. It starts at full alpha with its
        /// life set to both Life and MaxLife, and rises at 36 units per second.
        /// </summary>
        private static void SpawnFloatingLabel(string text, int row, Color color, int fontSize, float life)
        {
            if (_floatingLayer == null || row < 0 || row >= GRID_HEIGHT) return;
            var go = new GameObject("StackerFloat");
            go.transform.SetParent(_floatingLayer.transform, false);
            RectTransform rect = go.AddComponent<RectTransform>();
            float y = (row + 0.5f) / GRID_HEIGHT;
            rect.anchorMin = new Vector2(0.5f, y);
            rect.anchorMax = new Vector2(0.5f, y);
            rect.sizeDelta = new Vector2(220f, 34f);
            rect.anchoredPosition = Vector2.zero;

            Text label = CreateText(go.transform, text, fontSize, FontStyle.Bold, TextAnchor.MiddleCenter, color);
            label.rectTransform.anchorMin = Vector2.zero;
            label.rectTransform.anchorMax = Vector2.one;

            _floatingLabels.Add(new FloatingLabel
            {
                Rect = rect,
                Text = label,
                Velocity = new Vector2(0f, 36f),
                Life = life,
                MaxLife = life,
                BaseColor = color
            });
        }

        private static void ClearFloatingLabels()
        {
            for (int i = 0; i < _floatingLabels.Count; i++)
            {
                if (_floatingLabels[i]?.Rect != null)
                {
                    UnityEngine.Object.Destroy(_floatingLabels[i].Rect.gameObject);
                }
            }
            _floatingLabels.Clear();
        }

        /// <summary>
        /// Walks the list backwards for safe removal. The label is destroyed when its life runs
        /// out. Otherwise it moves up by Velocity × dt and its alpha is set to Life / MaxLife; for
        /// example, a 1.1 s label at 0.55 s remaining is at half alpha.
        /// </summary>
        private static void UpdateFloatingLabels(float dt)
        {
            for (int i = _floatingLabels.Count - 1; i >= 0; i--)
            {
                FloatingLabel label = _floatingLabels[i];
                if (label == null || label.Rect == null || label.Text == null)
                {
                    _floatingLabels.RemoveAt(i);
                    continue;
                }

                label.Life -= dt;
                if (label.Life <= 0f)
                {
                    if (label.Rect != null)
                    {
                        UnityEngine.Object.Destroy(label.Rect.gameObject);
                    }
                    _floatingLabels.RemoveAt(i);
                    continue;
                }

                label.Rect.anchoredPosition += label.Velocity * dt;
                float alpha = Mathf.Clamp01(label.Life / label.MaxLife);
                label.Text.color = new Color(label.BaseColor.r, label.BaseColor.g, label.BaseColor.b, alpha);
            }
        }

        /// <summary>
        /// Runs every frame the modal is visible, paused or not. It breathes the board glows on a
        /// slow sine, adds the decaying impact flash, pulses the empty prize-row cells, and applies
        /// or ends the shake.
        /// </summary>
        private static void UpdateBoardFx(float dt)
        {
            float t = Time.unscaledTime;
            // The slow pulse goes from 0 to 1 with period 2π/1.8, about 3.5 s.
            float pulse = 0.5f + 0.5f * Mathf.Sin(t * 1.8f);
            Color glowTop = _theme == StackerTheme.RetroArcade ? new Color(1f, 0.68f, 0.18f, 1f) : new Color(0.25f, 0.9f, 0.5f, 1f);
            Color glowBottom = _theme == StackerTheme.RetroArcade ? new Color(0.34f, 0.2f, 0.09f, 1f) : new Color(0.06f, 0.2f, 0.36f, 1f);
            Color scanTint = _theme == StackerTheme.RetroArcade ? new Color(1f, 0.54f, 0.2f, 1f) : new Color(0.22f, 0.95f, 0.62f, 1f);

            if (_impactFlashTimer > 0f)
            {
                _impactFlashTimer = Mathf.Max(0f, _impactFlashTimer - dt);
            }

            // The flash decays linearly over 0.22 s. For example, strength 0.45 with 0.11 s left
            // gives an impact alpha of 0.225, which is then scaled down per layer.
            float impactAlpha = _impactFlashTimer > 0f
                ? (_impactFlashStrength * (_impactFlashTimer / 0.22f))
                : 0f;

            if (_boardTopGlow != null)
            {
                _boardTopGlow.color = new Color(glowTop.r, glowTop.g, glowTop.b, 0.06f + 0.06f * pulse + 0.03f * impactAlpha);
            }
            if (_boardBottomGlow != null)
            {
                _boardBottomGlow.color = new Color(glowBottom.r, glowBottom.g, glowBottom.b, 0.11f + 0.09f * pulse + 0.04f * impactAlpha);
            }
            if (_boardPulseOverlay != null)
            {
                _boardPulseOverlay.color = new Color(scanTint.r, scanTint.g, scanTint.b, 0.01f + 0.03f * pulse + 0.07f * impactAlpha);
            }

            // The prize rows pulse between 20% and 36% toward their prize colour. PulsePrizeRow
            // leaves stacked cells and the active row alone.
            PulsePrizeRow(MINOR_PRIZE_ROW_1, PRIZE_1_COLOR, 0.22f + 0.1f * pulse);
            PulsePrizeRow(MINOR_PRIZE_ROW_2, PRIZE_2_COLOR, 0.2f + 0.1f * pulse);
            PulsePrizeRow(MAJOR_PRIZE_ROW, PRIZE_3_COLOR, 0.24f + 0.12f * pulse);

            if (_boardRect != null)
            {
                if (_boardShakeTimer > 0f)
                {
                    _boardShakeTimer -= dt;
                    float shakeAlpha = Mathf.Clamp01(_boardShakeTimer / Mathf.Max(0.01f, _boardShakeDuration));
                    // The board is offset by a random point inside a circle whose radius fades
                    // with the remaining time. For example, strength 8 with half of a 0.25 s shake
                    // left allows up to 4 units.
                    _boardRect.anchoredPosition = _boardBasePos + UnityEngine.Random.insideUnitCircle * (_boardShakeStrength * shakeAlpha);
                }
                else if (_boardRect.anchoredPosition != _boardBasePos)
                {
                    // Once the shake ends, the board snaps back to its stored position exactly
                    // once.
                    _boardRect.anchoredPosition = _boardBasePos;
                }
            }
        }

        /// <summary>
        /// Strengths and timers combine with Max, so a weaker punch arriving mid-effect does not
        /// cut short or weaken the stronger one. The duration used to fade the shake is the latest
        /// call's value, floored at 0.08 s. The flash always lasts at least 0.22 s from the call.
        /// </summary>
        private static void TriggerBoardPunch(float shakeStrength, float shakeDuration, float flashStrength)
        {
            _boardShakeStrength = Mathf.Max(_boardShakeStrength, shakeStrength);
            _boardShakeDuration = Mathf.Max(0.08f, shakeDuration);
            _boardShakeTimer = Mathf.Max(_boardShakeTimer, _boardShakeDuration);
            _impactFlashStrength = Mathf.Max(_impactFlashStrength, Mathf.Clamp01(flashStrength));
            _impactFlashTimer = Mathf.Max(_impactFlashTimer, 0.22f);
        }

        /// <summary>
        /// The active row is skipped so this does not overwrite the moving piece UpdateMovingBlocks
        /// draws there. Stacked cells are skipped so they keep their stacked colour. Each remaining
        /// cell is blended from its background toward the prize colour.
        /// </summary>
        private static void PulsePrizeRow(int row, Color rowColor, float strength)
        {
            if (_gridBlocks == null || row < 0 || row >= GRID_HEIGHT) return;
            if (row == _currentRow) return;

            for (int x = 0; x < GRID_WIDTH; x++)
            {
                if (_grid[x, row]) continue;
                if (_gridBlocks[x, row] == null) continue;
                Image img = _gridBlocks[x, row].GetComponent<Image>();
                if (img == null) continue;

                Color baseRow = GetBackgroundColorForRow(row);
                Color pulsed = Color.Lerp(baseRow, rowColor, Mathf.Clamp01(strength));
                SetBlockVisual(x, row, pulsed, EMPTY_BORDER_COLOR, 1.15f);
            }
        }
        
        // ==================== HELPERS ====================
        
        private static Text CreateText(Transform parent, string content, int fontSize, FontStyle style, TextAnchor anchor, Color color)
        {
            // The text stretches to fill its parent, and callers then narrow it with their own
            // anchors. If Initialize supplied no font, the built-in Arial resource is used.
            GameObject go = new GameObject("Text");
            go.transform.SetParent(parent, false);
            
            RectTransform rect = go.AddComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            
            Text text = go.AddComponent<Text>();
            text.text = content;
            text.font = _font ?? Resources.GetBuiltinResource<Font>("Arial.ttf");
            text.fontSize = fontSize;
            text.fontStyle = style;
            text.alignment = anchor;
            text.color = color;
            
            return text;
        }

        // ==================== HIGH SCORE ====================
        
        private static void SaveHighScore()
        {
            // The best row is stored as a plain integer in a per-user game file. Nothing is
            // written when no user is set, and a failure is logged instead of thrown.
            try
            {
                if (string.IsNullOrEmpty(_currentUser)) return;
                
                string dir = AccountPaths.UserDir(_currentUser);
                string path = AccountPaths.GameFile(dir, "stacker_score.txt");
                System.IO.File.WriteAllText(path, _highestRow.ToString());
            }
            catch (System.Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.GAMES, "[DopeBank] Failed to save Stacker high score: " + ex.Message);
            }
        }
        
        /// <summary>
        /// The best row is reset to 0 first, so a missing user, a missing file, unparsable content
        /// or a read error all leave it at 0. Surrounding whitespace is trimmed before parsing.
        /// </summary>
        private static void LoadHighScore()
        {
            _highestRow = 0;
            try
            {
                if (string.IsNullOrEmpty(_currentUser)) return;

                string dir = AccountPaths.UserDir(_currentUser);
                string path = AccountPaths.GameFile(dir, "stacker_score.txt");
                if (System.IO.File.Exists(path))
                {
                    string content = System.IO.File.ReadAllText(path);
                    if (int.TryParse(content.Trim(), out int score))
                    {
                        _highestRow = score;
                    }
                }
            }
            catch (System.Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.GAMES, "[DopeBank] Failed to load Stacker high score: " + ex.Message);
            }
        }
    }
}

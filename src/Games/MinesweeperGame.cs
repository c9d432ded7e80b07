/*
 * Runs a Minesweeper mini-game whose running score can be banked through a cash-out callback. All
 * state lives in static fields and in Unity UI objects built at runtime. The intended call order
 * is Initialize (user, font, callbacks, saved best score), then Show (builds the modal through
 * caller-supplied factories), then Update once per frame for timers, effects, hover, hotkeys and
 * right-click flags. StartGame sizes a board from the level and difficulty, and a click flows
 * through OnCellClick and RevealArea into scoring, combos and finally GameOver. Clearing a board
 * keeps the score and raises the level, hitting a mine wipes both, and DoCashOut hands the score
 * to the callback before resetting.
 */
using System;
using System.Collections.Generic;
using DradeNor;
using UnityEngine;
using UnityEngine.UI;

namespace DradeNor.Games
{
    /// <summary>
    /// Static, so only one board and one modal exist at a time, and every method reads and writes
    /// the same fields. Nothing here is guarded for concurrent use; all calls are expected from
    /// Unity's main thread through button listeners and Update.
    /// </summary>
    public static class MinesweeperGame
    {
        /// <summary>
        /// Board arrays are indexed [x, y], with x across the width and y up the height. They stay
        /// unassigned until StartGame allocates them at the current level's size, so any method
        /// that indexes them must run after a board has started.
        /// </summary>
        private static bool[,] _mines = null!;
        /// <summary>
        /// Set true when a tile is uncovered, and also for every mine once GameOver runs.
        /// _tilesRevealed counts only safe tiles, so it cannot be recomputed by counting this
        /// array.
        /// </summary>
        private static bool[,] _revealed = null!;
        /// <summary>
        /// Flags block both reveals and flood fill. They can only sit on hidden tiles, because
        /// ToggleFlag refuses revealed ones.
        /// </summary>
        private static bool[,] _flagged = null!;
        /// <summary>
        /// Filled by CalculateAdjacent after mines are placed. A mine cell holds -1 and a safe cell
        /// holds its 0-8 neighbour mine count. Scoring, hint selection, cell tint and chord checks
        /// all read this array.
        /// </summary>
        private static int[,] _adjacentCounts = null!;

        /// <summary>
        /// Starts at 1. GameOver(true) raises it, while losing, cashing out or restarting mid-board
        /// set it back to 1. SetLevelParameters turns it into board size, mine count and payout.
        /// </summary>
        private static int _level = 1;
        /// <summary>
        /// Per-tile payout before density bonuses. It is derived from the multiplier and clamped to
        /// 1-3 in SetLevelParameters.
        /// </summary>
        private static int _baseTileReward = 1;
        /// <summary>
        /// Shown in the header as "xN.NN". It only feeds _baseTileReward through rounding and is
        /// not applied to the score directly.
        /// </summary>
        private static float _currentMultiplier = 1f;
        /// <summary>
        /// Unscaled time at which Update resets the status line to its idle text. A value of -1
        /// means no reset is pending.
        /// </summary>
        private static float _statusHideAt = -1f;
        /// <summary>
        /// Live floating text popups. UpdateFloatingLabels moves them upward, fades them, and
        /// destroys them when their life runs out.
        /// </summary>
        private static readonly List<FloatingLabel> _floatingLabels = new List<FloatingLabel>();

        private static readonly Color MODAL_BG = new Color(0.045f, 0.065f, 0.09f, 1f);
        private static readonly Color HEADER_BG = new Color(0.075f, 0.11f, 0.14f, 0.98f);
        private static readonly Color BOARD_FRAME_BG = new Color(0.070f, 0.090f, 0.120f, 0.98f);
        private static readonly Color BOARD_GRID_BG = new Color(0.035f, 0.050f, 0.070f, 1f);

        private static readonly Color HIDDEN_A = new Color(0.17f, 0.21f, 0.26f, 1f);
        private static readonly Color HIDDEN_B = new Color(0.15f, 0.19f, 0.24f, 1f);
        private static readonly Color REVEALED_A = new Color(0.11f, 0.14f, 0.18f, 1f);
        private static readonly Color REVEALED_B = new Color(0.10f, 0.13f, 0.17f, 1f);
        private static readonly Color MINE_BG = new Color(0.72f, 0.18f, 0.16f, 1f);
        private static readonly Color FLAG_BG = new Color(0.95f, 0.64f, 0.15f, 1f);

        private static readonly Color STATUS_POSITIVE = new Color(0.35f, 0.9f, 0.45f, 1f);
        private static readonly Color STATUS_WARNING = new Color(0.98f, 0.74f, 0.22f, 1f);
        private static readonly Color STATUS_DANGER = new Color(1f, 0.42f, 0.35f, 1f);

        /// <summary>
        /// Text colours for revealed numbers, indexed by neighbour mine count. Its nine entries
        /// match the possible counts 0-8, and UpdateCellDisplay clamps the index so it stays in
        /// range.
        /// </summary>
        private static readonly Color[] NUMBER_COLORS = new Color[]
        {
            Color.white,
            new Color(0.36f, 0.72f, 1f),
            new Color(0.38f, 0.84f, 0.4f),
            new Color(1f, 0.45f, 0.45f),
            new Color(0.63f, 0.51f, 1f),
            new Color(1f, 0.66f, 0.28f),
            new Color(0.4f, 0.95f, 0.95f),
            new Color(0.78f, 0.82f, 0.9f),
            new Color(0.65f, 0.72f, 0.8f)
        };

        /// <summary>
        /// Seconds a reveal may follow the previous one and still extend the combo streak.
        /// UpdateBoardFx also uses the same value as the angular speed of the glow pulse.
        /// </summary>
        private const float COMBO_WINDOW_SECONDS = 1.8f;

        /// <summary>
        /// One popup's state. Life counts down from MaxLife in seconds, and the text alpha is Life
        /// / MaxLife, so the label fades linearly to transparent.
        /// </summary>
        private sealed class FloatingLabel
        {
            public RectTransform Rect = null!;
            public Text Text = null!;
            public Vector2 Velocity;
            public float Life;
            public float MaxLife;
            public Color BaseColor;
        }

        /// <summary>
        /// Cycled Casual, then Standard, then Hardcore, then back to Casual by CycleDifficulty. It
        /// scales mine count, payout multiplier and starting hints.
        /// </summary>
        private enum DifficultyMode
        {
            Casual = 0,
            Standard = 1,
            Hardcore = 2
        }

        /// <summary>
        /// Board size and mine count are overwritten by SetLevelParameters. These initial values
        /// match level 1 at Standard, before any scaling.
        /// </summary>
        private static int _gridWidth = 8;
        private static int _gridHeight = 8;
        private static int _mineCount = 8;
        private static DifficultyMode _difficulty = DifficultyMode.Standard;
        /// <summary>
        /// Root of the whole UI. Show destroys and rebuilds it, and IsModalActive and Update both
        /// check it before doing anything.
        /// </summary>
        private static GameObject? _gameModal = null;
        private static GameObject? _gridContainer = null;
        private static GameObject? _floatingLayer = null;
        /// <summary>
        /// Per-cell button objects and their text, rebuilt by CreateGrid whenever a board starts.
        /// Their dimensions must match the logic arrays for UpdateCellDisplay to index both safely.
        /// </summary>
        private static GameObject[,]? _gridCells = null;
        private static Text[,]? _gridTexts = null;

        private static Text? _scoreText = null;
        private static Text? _highScoreText = null;
        private static Text? _levelText = null;
        private static Text? _multiplierText = null;
        private static Text? _minesText = null;
        private static Text? _statusText = null;
        private static Text? _gameOverText = null;
        private static Text? _timerText = null;
        private static Text? _hintText = null;
        private static Text? _comboText = null;
        private static GameObject? _startButton = null;
        private static GameObject? _cashOutButton = null;
        private static GameObject? _difficultyButton = null;
        private static GameObject? _hintButton = null;

        private static RectTransform? _boardFrameRect = null;
        private static Image? _boardPulseOverlay = null;
        private static Image? _boardTopGlow = null;
        private static Image? _boardBottomGlow = null;

        /// <summary>
        /// Cell under the mouse, or -1/-1 when there is none. The hover tint is painted directly
        /// onto that cell's image, so it must be cleared through UpdateCellDisplay before these
        /// values change.
        /// </summary>
        private static int _hoverX = -1;
        private static int _hoverY = -1;

        /// <summary>
        /// Receives the banked amount and an empty string when the player cashes out. _onClose
        /// fires only from the in-modal close button.
        /// </summary>
        private static Action<int, string>? _onCashOut = null;
        private static Action? _onClose = null;
        private static string _currentUser = "";
        private static Font? _font = null;

        /// <summary>
        /// _gameRunning and _gameOver together encode the phase. Before the first start both are
        /// false, during play only _gameRunning is true, and after a loss, win, cash-out, hide or
        /// close only _gameOver is true. _gameWon then tells StartGame whether to carry the level
        /// forward.
        /// </summary>
        private static bool _gameRunning;
        private static bool _gameOver;
        private static bool _gameWon;
        /// <summary>
        /// Mines are placed lazily on the first reveal or hint, so the first clicked tile can be
        /// kept safe. This flag stops them being placed twice.
        /// </summary>
        private static bool _minesPlaced;
        private static int _score;
        private static int _highScore;
        private static int _tilesRevealed;
        /// <summary>
        /// Win condition. The board is cleared when _tilesRevealed reaches this value, which is the
        /// tile count minus the mine count.
        /// </summary>
        private static int _totalSafeTiles;
        private static int _flagsPlaced;
        /// <summary>
        /// Number of reveals in a row, each within COMBO_WINDOW_SECONDS of the last. A streak of 1
        /// earns no bonus.
        /// </summary>
        private static int _comboStreak;
        private static int _hintsRemaining;
        private static float _boardShakeTimer;
        private static float _boardShakeStrength;
        /// <summary>
        /// Deadline, in Time.unscaledTime, for the next reveal to keep the streak. Setting it to 0
        /// makes the next reveal start a fresh streak of 1.
        /// </summary>
        private static float _comboWindowEnd;
        /// <summary>
        /// Run timing uses unscaled time, so the clock and effects keep going even if the host sets
        /// Time.timeScale to zero.
        /// </summary>
        private static float _runStartTime;
        private static float _runElapsedTime;
        /// <summary>
        /// Resting position of the board frame. The shake adds jitter around this point and
        /// restores it when the shake ends.
        /// </summary>
        private static Vector2 _boardFrameBasePos;

        /// <summary>
        /// Reports only the flag. A board that is over but still on screen counts as not running.
        /// </summary>
        public static bool IsGameRunning => _gameRunning;
        /// <summary>
        /// Unity's overloaded == makes a destroyed modal compare equal to null, so this is false
        /// after destruction as well as before Show.
        /// </summary>
        public static bool IsModalActive => _gameModal != null && _gameModal.activeSelf;

        /// <summary>
        /// Must run before Show. It records the account whose score file is used and reloads the
        /// best score, which is shown in the header and compared against on every high-score check.
        /// </summary>
        public static void Initialize(string user, Font font, Action<int, string> onCashOut, Action onClose)
        {
            _currentUser = user;
            _font = font;
            _onCashOut = onCashOut;
            _onClose = onClose;
            LoadHighScore();
        }

        public static int GetHighScore() => _highScore;

        /// <summary>
        /// Derives board size, mine count, multiplier, base tile reward and the safe-tile target
        /// from _level and _difficulty. StartGame, Show and CycleDifficulty call it, so the header
        /// reflects a difficulty change before a board starts. Example at Hardcore level 4: the
        /// table gives 10x10 with 19 mines, scaling gives round(19 * 1.16 = 22.04) = 22 mines, the
        /// multiplier is (1 + 3 * 0.14) * 1.17, about 1.66, the base reward is 2, and 78 safe tiles
        /// are needed.
        /// </summary>
        private static void SetLevelParameters()
        {
            switch (_level)
            {
                case 1: _gridWidth = 8; _gridHeight = 8; _mineCount = 8; break;
                case 2: _gridWidth = 9; _gridHeight = 8; _mineCount = 10; break;
                case 3: _gridWidth = 10; _gridHeight = 8; _mineCount = 14; break;
                case 4: _gridWidth = 10; _gridHeight = 10; _mineCount = 19; break;
                case 5: _gridWidth = 12; _gridHeight = 10; _mineCount = 26; break;
                case 6: _gridWidth = 12; _gridHeight = 12; _mineCount = 34; break;
                case 7: _gridWidth = 14; _gridHeight = 12; _mineCount = 44; break;
                default:
                    _gridWidth = 14;
                    _gridHeight = 12;
                    // Past level 7 the board stays 14x12 and gains two mines per level. Level 9
                    // gets 44 + 2 * 2 = 48 mines, and the cap of 58 is reached at level 14.
                    _mineCount = Mathf.Min(58, 44 + (_level - 7) * 2);
                    break;
            }

            float mineScale;
            float rewardScale;

            switch (_difficulty)
            {
                case DifficultyMode.Casual:
                    mineScale = 0.86f;
                    rewardScale = 0.94f;
                    break;
                case DifficultyMode.Hardcore:
                    mineScale = 1.16f;
                    rewardScale = 1.17f;
                    break;
                default:
                    mineScale = 1f;
                    rewardScale = 1f;
                    break;
            }

            // Every case sets width and height above, so totalTiles is at least 64 here and the
            // clamp range below is always valid.
            int totalTiles = _gridWidth * _gridHeight;
            // Difficulty scaling is rounded and then kept between 6 and totalTiles - 10, so at
            // least ten safe tiles always remain. Example at Casual level 1: round(8 * 0.86 =
            // 6.88) = 7 mines.
            _mineCount = Mathf.Clamp(Mathf.RoundToInt(_mineCount * mineScale), 6, totalTiles - 10);

            // Tighter reward scaling, but still meaningful as levels increase.
            _currentMultiplier = Mathf.Clamp((1f + (_level - 1) * 0.14f) * rewardScale, 0.9f, 2.75f);
            // The rounded multiplier becomes the flat per-tile payout. Level 1 Standard gives
            // x1.00 and $1, the multiplier's upper clamp of 2.75 rounds to $3, and Casual level 1
            // (0.94) rounds to $1.
            _baseTileReward = Mathf.Clamp(Mathf.RoundToInt(_currentMultiplier), 1, 3);
            // Recomputed here rather than in StartGame, so it always agrees with the mine count
            // produced by the clamp above.
            _totalSafeTiles = totalTiles - _mineCount;
        }

        private static string GetDifficultyLabel()
        {
            switch (_difficulty)
            {
                case DifficultyMode.Casual: return "CASUAL";
                case DifficultyMode.Hardcore: return "HARDCORE";
                default: return "STANDARD";
            }
        }

        /// <summary>
        /// Builds the modal from scratch under parent, using the caller's createBox and createText
        /// factories for panels and labels. Layout uses normalized anchors, so each Vector2 pair
        /// and SetRect call gives corners as fractions of the parent. The board is not started
        /// here: the mine arrays are still unassigned, and only the START BOARD button begins play.
        /// </summary>
        public static void Show(Transform parent, Font font, Func<Transform, Vector2, Vector2, GameObject> createBox, Func<Transform, string, int, FontStyle, TextAnchor, Color, Text> createText)
        {
            _font = font;

            // Calling Show again replaces the old modal rather than stacking a second one.
            if (_gameModal != null)
            {
                UnityEngine.Object.Destroy(_gameModal);
            }
            // Popups refer to objects under the modal being replaced, so their list is dropped
            // before rebuilding.
            _floatingLabels.Clear();

            // The modal fills the parent except for an 8% side margin and a 4% top and bottom
            // margin.
            _gameModal = createBox(parent, new Vector2(0.08f, 0.04f), new Vector2(0.92f, 0.96f));
            _gameModal.name = "MinesweeperGameModal";

            Image modalBg = _gameModal.GetComponent<Image>();
            if (modalBg != null)
            {
                modalBg.color = MODAL_BG;
            }

            GameObject headerStrip = createBox(_gameModal.transform, new Vector2(0f, 0.9f), new Vector2(1f, 1f));
            Image headerBg = headerStrip.GetComponent<Image>();
            if (headerBg != null)
            {
                headerBg.color = HEADER_BG;
            }

            Text title = createText(_gameModal.transform, "MINESWEEPER: BLACKOUT", 28, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.34f, 0.93f, 0.98f));
            SetRect(title.rectTransform, 0.12f, 0.925f, 0.88f, 0.985f);
            AddOutline(title, new Color(0f, 0f, 0f, 0.88f), 2f);

            GameObject closeBtn = new GameObject("CloseBtn");
            closeBtn.transform.SetParent(_gameModal.transform, false);
            RectTransform closeRect = closeBtn.AddComponent<RectTransform>();
            closeRect.anchorMin = new Vector2(1f, 1f);
            closeRect.anchorMax = new Vector2(1f, 1f);
            closeRect.pivot = new Vector2(1f, 1f);
            closeRect.sizeDelta = new Vector2(42f, 42f);
            closeRect.anchoredPosition = new Vector2(-10f, -8f);
            closeBtn.AddComponent<Image>().color = new Color(0.82f, 0.2f, 0.2f, 1f);
            Button closeButton = closeBtn.AddComponent<Button>();
            closeButton.onClick.AddListener(new Action(CloseGame));
            Text closeLabel = createText(closeBtn.transform, "X", 20, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetRect(closeLabel.rectTransform, 0f, 0f, 1f, 1f);

            _levelText = createText(_gameModal.transform, "Level: 1", 15, FontStyle.Bold, TextAnchor.MiddleLeft, new Color(0.38f, 0.8f, 1f));
            SetRect(_levelText.rectTransform, 0.03f, 0.86f, 0.20f, 0.90f);

            _scoreText = createText(_gameModal.transform, "Score: $0", 15, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.36f, 0.93f, 0.5f));
            SetRect(_scoreText.rectTransform, 0.21f, 0.86f, 0.42f, 0.90f);

            _multiplierText = createText(_gameModal.transform, "x1.00", 15, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(1f, 0.82f, 0.3f));
            SetRect(_multiplierText.rectTransform, 0.43f, 0.86f, 0.57f, 0.90f);

            _minesText = createText(_gameModal.transform, "Mines: 0 | Flags: 0", 13, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.94f, 0.7f, 0.26f));
            SetRect(_minesText.rectTransform, 0.58f, 0.86f, 0.79f, 0.90f);

            _highScoreText = createText(_gameModal.transform, $"Best: ${_highScore}", 15, FontStyle.Bold, TextAnchor.MiddleRight, new Color(0.99f, 0.86f, 0.34f));
            SetRect(_highScoreText.rectTransform, 0.80f, 0.86f, 0.97f, 0.90f);

            _timerText = createText(_gameModal.transform, "Time: 00:00", 12, FontStyle.Bold, TextAnchor.MiddleLeft, new Color(0.66f, 0.84f, 0.98f));
            SetRect(_timerText.rectTransform, 0.03f, 0.822f, 0.22f, 0.855f);

            _hintText = createText(_gameModal.transform, "Hints: 0", 12, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.90f, 0.82f, 0.44f));
            SetRect(_hintText.rectTransform, 0.23f, 0.822f, 0.44f, 0.855f);

            _comboText = createText(_gameModal.transform, "Combo: x1", 12, FontStyle.Bold, TextAnchor.MiddleRight, new Color(0.57f, 0.97f, 0.67f));
            SetRect(_comboText.rectTransform, 0.45f, 0.822f, 0.97f, 0.855f);

            GameObject boardFrame = createBox(_gameModal.transform, new Vector2(0.05f, 0.20f), new Vector2(0.95f, 0.84f));
            Image boardFrameImg = boardFrame.GetComponent<Image>();
            if (boardFrameImg != null)
            {
                boardFrameImg.color = BOARD_FRAME_BG;
            }

            Outline boardGlow = boardFrame.AddComponent<Outline>();
            boardGlow.effectColor = new Color(0.16f, 0.70f, 0.88f, 0.75f);
            boardGlow.effectDistance = new Vector2(1.3f, -1.3f);

            // The base position is captured once the frame exists, so the shake in UpdateBoardFx
            // always returns the frame to this spot.
            _boardFrameRect = boardFrame.GetComponent<RectTransform>();
            _boardFrameBasePos = _boardFrameRect != null ? _boardFrameRect.anchoredPosition : Vector2.zero;

            // Cells, glows and the popup layer are all children of this container, so they share
            // the inset board area.
            _gridContainer = new GameObject("MineGrid");
            _gridContainer.transform.SetParent(boardFrame.transform, false);
            RectTransform gridRect = _gridContainer.AddComponent<RectTransform>();
            SetRect(gridRect, 0.016f, 0.02f, 0.984f, 0.98f);

            Image gridBg = _gridContainer.AddComponent<Image>();
            gridBg.color = BOARD_GRID_BG;
            // The glow and scanline overlays are created before the grid.
            BuildBoardFx(_gridContainer.transform);

            // CreateGrid runs here with the level-1 Standard defaults, so a board-shaped grid is
            // visible before any start.
            CreateGrid();

            // The popup layer is added after the grid and then moved to the end of the sibling
            // order, so it draws above the cells.
            _floatingLayer = new GameObject("FloatingLayer");
            _floatingLayer.transform.SetParent(_gridContainer.transform, false);
            RectTransform floatingRect = _floatingLayer.AddComponent<RectTransform>();
            SetRect(floatingRect, 0f, 0f, 1f, 1f);
            _floatingLayer.transform.SetAsLastSibling();

            _statusText = createText(_gameModal.transform, "Clear safe tiles. Right-click to flag. First reveal is always safe.", 13, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.66f, 0.75f, 0.86f));
            SetRect(_statusText.rectTransform, 0.04f, 0.145f, 0.96f, 0.19f);

            _gameOverText = createText(_gameModal.transform, "", 25, FontStyle.Bold, TextAnchor.MiddleCenter, STATUS_DANGER);
            SetRect(_gameOverText.rectTransform, 0.10f, 0.44f, 0.90f, 0.58f);
            AddOutline(_gameOverText, new Color(0f, 0f, 0f, 0.85f), 2f);
            _gameOverText.gameObject.SetActive(false);

            Text helpLine = createText(_gameModal.transform, "H = hint, R = restart, right-click = flag, chord-click revealed numbers. Payout scales with difficulty.", 11, FontStyle.Italic, TextAnchor.MiddleCenter, new Color(0.64f, 0.82f, 0.67f));
            SetRect(helpLine.rectTransform, 0.05f, 0.112f, 0.95f, 0.142f);

            _difficultyButton = CreateButton(_gameModal.transform, "DIFFICULTY: STANDARD", new Vector2(0.05f, 0.05f), new Vector2(0.28f, 0.11f), new Color(0.23f, 0.43f, 0.69f), new Action(CycleDifficulty), createText);
            _hintButton = CreateButton(_gameModal.transform, "USE HINT", new Vector2(0.29f, 0.05f), new Vector2(0.41f, 0.11f), new Color(0.57f, 0.46f, 0.18f), new Action(UseHint), createText);
            // Hints and cash-out make sense only during a run, so their buttons stay hidden until
            // StartGame shows them.
            _hintButton.SetActive(false);

            _startButton = CreateButton(_gameModal.transform, "START BOARD", new Vector2(0.42f, 0.05f), new Vector2(0.68f, 0.11f), new Color(0.18f, 0.62f, 0.3f), new Action(StartGame), createText);
            _cashOutButton = CreateButton(_gameModal.transform, "CASH OUT $0", new Vector2(0.70f, 0.05f), new Vector2(0.95f, 0.11f), new Color(0.7f, 0.5f, 0.12f), new Action(DoCashOut), createText);
            _cashOutButton.SetActive(false);

            // Activating the modal here makes Update start processing it on the next frame.
            _gameModal.SetActive(true);
            SetLevelParameters();
            RefreshDifficultyButtonLabel();
            UpdateDisplays();
            SetStatus("Ready to sweep. Pick your difficulty and start.", STATUS_POSITIVE, 2.8f);
        }

        /// <summary>
        /// Adds three non-interactive tinted layers and fourteen thin dark scanlines over the
        /// board. raycastTarget is false on each layer, so clicks pass through to the cell buttons
        /// underneath. UpdateBoardFx later animates the alpha of the three layers.
        /// </summary>
        private static void BuildBoardFx(Transform parent)
        {
            GameObject topGlowObj = new GameObject("TopGlow");
            topGlowObj.transform.SetParent(parent, false);
            RectTransform topGlowRect = topGlowObj.AddComponent<RectTransform>();
            SetRect(topGlowRect, 0f, 0.65f, 1f, 1f);
            _boardTopGlow = topGlowObj.AddComponent<Image>();
            _boardTopGlow.color = new Color(0.12f, 0.72f, 0.92f, 0.09f);
            _boardTopGlow.raycastTarget = false;

            GameObject botGlowObj = new GameObject("BottomGlow");
            botGlowObj.transform.SetParent(parent, false);
            RectTransform botGlowRect = botGlowObj.AddComponent<RectTransform>();
            SetRect(botGlowRect, 0f, 0f, 1f, 0.28f);
            _boardBottomGlow = botGlowObj.AddComponent<Image>();
            _boardBottomGlow.color = new Color(0.07f, 0.16f, 0.24f, 0.18f);
            _boardBottomGlow.raycastTarget = false;

            GameObject pulseObj = new GameObject("PulseOverlay");
            pulseObj.transform.SetParent(parent, false);
            RectTransform pulseRect = pulseObj.AddComponent<RectTransform>();
            SetRect(pulseRect, 0f, 0f, 1f, 1f);
            _boardPulseOverlay = pulseObj.AddComponent<Image>();
            _boardPulseOverlay.color = new Color(0.20f, 0.82f, 0.92f, 0.025f);
            _boardPulseOverlay.raycastTarget = false;
            // The pulse overlay is pushed to the end of the sibling order so it, and the scanlines
            // inside it, draw over the glows.
            pulseObj.transform.SetAsLastSibling();

            for (int i = 0; i < 14; i++)
            {
                float normalizedY = (i + 0.4f) / 14f;
                GameObject scanline = new GameObject("Scan_" + i);
                scanline.transform.SetParent(pulseObj.transform, false);
                RectTransform lineRect = scanline.AddComponent<RectTransform>();
                SetRect(lineRect, 0f, normalizedY, 1f, normalizedY + 0.0031f);
                Image lineImg = scanline.AddComponent<Image>();
                lineImg.color = new Color(0f, 0f, 0f, 0.055f);
                lineImg.raycastTarget = false;
            }
        }

        /// <summary>
        /// Builds a full-anchor button whose label comes from createText. Callers later find that
        /// label with GetComponentInChildren&lt;Text&gt; to rename the button, so each button must
        /// keep a single Text child.
        /// </summary>
        private static GameObject CreateButton(Transform parent, string label, Vector2 anchorMin, Vector2 anchorMax, Color bgColor, Action onClick, Func<Transform, string, int, FontStyle, TextAnchor, Color, Text> createText)
        {
            GameObject btn = new GameObject(label + "_Btn");
            btn.transform.SetParent(parent, false);
            RectTransform rt = btn.AddComponent<RectTransform>();
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            Image img = btn.AddComponent<Image>();
            img.color = bgColor;

            Button b = btn.AddComponent<Button>();
            // The listener wraps onClick.Invoke, so whatever delegate was passed in is called on
            // each press.
            b.onClick.AddListener(new Action(onClick.Invoke));

            Text text = createText(btn.transform, label, 16, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetRect(text.rectTransform, 0f, 0f, 1f, 1f);
            AddOutline(text, new Color(0f, 0f, 0f, 0.85f), 1.6f);

            return btn;
        }

        /// <summary>
        /// Stretches rt to the given anchor fractions with zero offsets, so the rect exactly covers
        /// that fraction of its parent.
        /// </summary>
        private static void SetRect(RectTransform rt, float xMin, float yMin, float xMax, float yMax)
        {
            rt.anchorMin = new Vector2(xMin, yMin);
            rt.anchorMax = new Vector2(xMax, yMax);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Reuses an existing Outline if present, so calling this twice on the same text updates
        /// the effect instead of stacking two.
        /// </summary>
        private static void AddOutline(Text text, Color color, float distance)
        {
            Outline outline = text.GetComponent<Outline>();
            if (outline == null)
            {
                outline = text.gameObject.AddComponent<Outline>();
            }
            outline.effectColor = color;
            outline.effectDistance = new Vector2(distance, -distance);
        }

        /// <summary>
        /// Reads the label from the button's child Text. It does nothing before Show has created
        /// the button.
        /// </summary>
        private static void RefreshDifficultyButtonLabel()
        {
            if (_difficultyButton == null)
            {
                return;
            }

            Text label = _difficultyButton.GetComponentInChildren<Text>();
            if (label != null)
            {
                label.text = "DIFFICULTY: " + GetDifficultyLabel();
            }
        }

        /// <summary>
        /// Starting hints per board: 3 for Casual, 2 for Standard, 1 for Hardcore. StartGame resets
        /// the count on every board, including each new level.
        /// </summary>
        private static int GetInitialHintCount()
        {
            switch (_difficulty)
            {
                case DifficultyMode.Casual: return 3;
                case DifficultyMode.Hardcore: return 1;
                default: return 2;
            }
        }

        /// <summary>
        /// Advances the difficulty one step around the cycle and re-derives level parameters, so
        /// the header's multiplier and mine count change immediately.
        /// </summary>
        private static void CycleDifficulty()
        {
            // Blocked only while a board is in play. Before the first start and after any end,
            // difficulty can change freely.
            if (_gameRunning && !_gameOver)
            {
                SetStatus("Cash out or finish the board before changing difficulty.", STATUS_WARNING, 2.1f);
                return;
            }

            switch (_difficulty)
            {
                case DifficultyMode.Casual:
                    _difficulty = DifficultyMode.Standard;
                    break;
                case DifficultyMode.Standard:
                    _difficulty = DifficultyMode.Hardcore;
                    break;
                default:
                    _difficulty = DifficultyMode.Casual;
                    break;
            }

            SetLevelParameters();
            RefreshDifficultyButtonLabel();
            UpdateDisplays();
            SetStatus("Difficulty set to " + GetDifficultyLabel() + ".", new Color(0.47f, 0.88f, 1f), 2f);
        }

        /// <summary>
        /// Uncovers one safe tile chosen for having the fewest neighbouring mines, which favours
        /// zero tiles whose flood fill opens an area. Tiles revealed this way earn nothing:
        /// RevealArea's reward is taken back. A level-based penalty is then charged and the combo
        /// is broken. The hint count drops before the reveal.
        /// </summary>
        private static void UseHint()
        {
            if (!_gameRunning || _gameOver)
            {
                SetStatus("Start a board to use hints.", STATUS_WARNING, 1.6f);
                return;
            }

            if (_hintsRemaining <= 0)
            {
                SetStatus("No hints remaining.", STATUS_WARNING, 1.6f);
                return;
            }

            // If no reveal has happened yet, mines are laid out around a random tile so that
            // neighbour counts exist for the search below.
            if (!_minesPlaced)
            {
                int seedX = UnityEngine.Random.Range(0, _gridWidth);
                int seedY = UnityEngine.Random.Range(0, _gridHeight);
                PlaceMinesAvoiding(seedX, seedY);
                CalculateAdjacent();
                _minesPlaced = true;
            }

            // A single pass keeps only candidates tied for the lowest count. A lower count clears
            // the list, and an equal count joins it.
            int minAdjacent = int.MaxValue;
            List<int> candidates = new List<int>();

            for (int x = 0; x < _gridWidth; x++)
            {
                for (int y = 0; y < _gridHeight; y++)
                {
                    if (_revealed[x, y] || _flagged[x, y] || _mines[x, y])
                    {
                        continue;
                    }

                    int adj = _adjacentCounts[x, y];
                    if (adj < minAdjacent)
                    {
                        minAdjacent = adj;
                        candidates.Clear();
                        // Candidates are packed as y * width + x and unpacked with % and / below.
                        // On a 10-wide board, (3, 4) becomes 43, which unpacks to 43 % 10 = 3 and
                        // 43 / 10 = 4.
                        candidates.Add(y * _gridWidth + x);
                    }
                    else if (adj == minAdjacent)
                    {
                        candidates.Add(y * _gridWidth + x);
                    }
                }
            }

            if (candidates.Count == 0)
            {
                SetStatus("No hint candidates left.", STATUS_WARNING, 1.6f);
                return;
            }

            // Ties are broken uniformly at random through UnityEngine.Random.
            int idx = candidates[UnityEngine.Random.Range(0, candidates.Count)];
            int hintX = idx % _gridWidth;
            int hintY = idx / _gridWidth;

            // Mines are excluded from the candidates, so this RevealArea does not end the game,
            // and the false branch below simply mirrors the other callers.
            _hintsRemaining--;

            int revealCount;
            int rewardGain;
            int lastX;
            int lastY;
            if (!RevealArea(hintX, hintY, out revealCount, out rewardGain, out lastX, out lastY))
            {
                return;
            }

            // RevealArea added each tile's reward to _score. Subtracting it here keeps hinted
            // tiles worth nothing, with a floor of zero.
            if (rewardGain > 0)
            {
                _score = Mathf.Max(0, _score - rewardGain);
            }

            // The penalty is 2 + level, capped at 14, and never more than the current score, so
            // the score cannot go negative. At level 3 with $20 the charge is $5; with $3 the
            // charge is $3, leaving $0.
            int hintPenalty = Mathf.Min(_score, Mathf.Clamp(2 + _level, 2, 14));
            _score -= hintPenalty;
            _comboStreak = 0;
            _comboWindowEnd = 0f;

            SpawnFloatingLabel("HINT", lastX, lastY, STATUS_WARNING, 16, 0.95f, 36f);

            // A hint can uncover the last safe tiles, so the win check runs here too.
            if (_tilesRevealed >= _totalSafeTiles)
            {
                GameOver(true);
                return;
            }

            UpdateDisplays();
            UpdateCashOutButton();
            SetStatus($"Hint used (-${hintPenalty}).", STATUS_WARNING, 2f);
        }

        /// <summary>
        /// Ends the run and hides the modal without paying out. _score is left untouched; if a
        /// board was mid-play, _gameWon is false and the next StartGame resets level and score.
        /// </summary>
        private static void CloseGame()
        {
            _gameRunning = false;
            _gameOver = true;
            if (_gameModal != null)
            {
                _gameModal.SetActive(false);
            }
            _onClose?.Invoke();
        }

        /// <summary>
        /// Same end-of-run state as CloseGame but without calling _onClose, so the host can hide
        /// the modal without its close callback firing.
        /// </summary>
        public static void Hide()
        {
            _gameRunning = false;
            _gameOver = true;
            if (_gameModal != null)
            {
                _gameModal.SetActive(false);
            }
        }

        /// <summary>
        /// Rebuilds the cell buttons at the current width and height. It is called from Show and
        /// from every StartGame, because board size changes between levels.
        /// </summary>
        private static void CreateGrid()
        {
            if (_gridContainer == null)
            {
                return;
            }

            // Every child object of the container is queued for destruction. Unity's Destroy is
            // deferred to the end of the frame, so enumerating the children while destroying them
            // is allowed.
            foreach (Transform child in _gridContainer.transform)
            {
                UnityEngine.Object.Destroy(child.gameObject);
            }

            _gridCells = new GameObject[_gridWidth, _gridHeight];
            _gridTexts = new Text[_gridWidth, _gridHeight];

            // Each cell takes an equal fraction of the container. On a 12x10 board each cell spans
            // 1/12 of the width and 1/10 of the height, and cell (0, 0) sits at the bottom-left
            // because anchor y grows upward.
            float cellWidth = 1f / _gridWidth;
            float cellHeight = 1f / _gridHeight;

            for (int x = 0; x < _gridWidth; x++)
            {
                for (int y = 0; y < _gridHeight; y++)
                {
                    GameObject cellObj = new GameObject($"Cell_{x}_{y}");
                    cellObj.transform.SetParent(_gridContainer.transform, false);

                    RectTransform rect = cellObj.AddComponent<RectTransform>();
                    rect.anchorMin = new Vector2(x * cellWidth, y * cellHeight);
                    rect.anchorMax = new Vector2((x + 1) * cellWidth, (y + 1) * cellHeight);
                    // A one-unit inset on every side leaves a thin gap, showing the grid
                    // background as grid lines between cells.
                    rect.offsetMin = new Vector2(1f, 1f);
                    rect.offsetMax = new Vector2(-1f, -1f);

                    Image cellImg = cellObj.AddComponent<Image>();
                    cellImg.color = HiddenColorFor(x, y);

                    Button cellBtn = cellObj.AddComponent<Button>();
                    // C# for-loop variables are a single shared variable, so the lambda captures
                    // per-cell copies. Without the copies every cell would report the final loop
                    // values.
                    int cx = x;
                    int cy = y;
                    cellBtn.onClick.AddListener(new Action(() => OnCellClick(cx, cy)));

                    GameObject textObj = new GameObject("CellText");
                    textObj.transform.SetParent(cellObj.transform, false);
                    RectTransform textRect = textObj.AddComponent<RectTransform>();
                    SetRect(textRect, 0f, 0f, 1f, 1f);
                    Text cellText = textObj.AddComponent<Text>();
                    cellText.font = _font;
                    cellText.fontSize = 16;
                    cellText.fontStyle = FontStyle.Bold;
                    cellText.alignment = TextAnchor.MiddleCenter;
                    cellText.color = Color.white;
                    cellText.text = "";
                    AddOutline(cellText, new Color(0f, 0f, 0f, 0.92f), 1.2f);

                    _gridCells[x, y] = cellObj;
                    _gridTexts[x, y] = cellText;
                }
            }

            // The pulse overlay is moved last again so it stays drawn over the newly added cells.
            if (_boardPulseOverlay != null)
            {
                _boardPulseOverlay.transform.SetAsLastSibling();
            }
        }

        /// <summary>
        /// Alternates two shades by (x + y) parity, giving a checkerboard. The same rule is used
        /// when a cell's display is reset.
        /// </summary>
        private static Color HiddenColorFor(int x, int y)
        {
            return ((x + y) & 1) == 0 ? HIDDEN_A : HIDDEN_B;
        }

        /// <summary>
        /// Keeps the checkerboard base and blends toward a lighter slate by 6% per neighbouring
        /// mine. A tile with count 3 is blended 18%, and counts above 16 would saturate at 100%,
        /// which the 0-8 range never reaches.
        /// </summary>
        private static Color RevealedColorFor(int x, int y, int adjacent)
        {
            Color baseColor = ((x + y) & 1) == 0 ? REVEALED_A : REVEALED_B;
            float tint = Mathf.Clamp01(adjacent * 0.06f);
            return Color.Lerp(baseColor, new Color(0.18f, 0.24f, 0.30f, 1f), tint);
        }

        /// <summary>
        /// Starts a board, deciding from the phase flags whether to continue a run. After a win,
        /// _gameWon is true and the already-raised level and score carry over. After a loss,
        /// cash-out, close or hide mid-board, level and score go back to 1 and 0. Pressing start or
        /// R mid-board restarts the run from level 1.
        /// </summary>
        private static void StartGame()
        {
            // Restarting mid-board resets the score so that a restart cannot keep winnings while
            // discarding the risk of the current board.
            bool restartRun = _gameRunning && !_gameOver;
            if (restartRun)
            {
                _score = 0;
                _level = 1;
                _gameWon = false;
            }

            // Before the very first start both flags are false, so this branch is skipped and the
            // initial level 1 and zero score are used.
            if (_gameOver && !_gameWon)
            {
                _level = 1;
                _score = 0;
            }

            // Parameters must be set before the arrays below are allocated, because their size
            // comes from the new width and height.
            SetLevelParameters();

            // Fresh arrays start all false or zero. Mines are not placed yet; that waits for the
            // first reveal or hint so the first tile can be made safe.
            _mines = new bool[_gridWidth, _gridHeight];
            _revealed = new bool[_gridWidth, _gridHeight];
            _flagged = new bool[_gridWidth, _gridHeight];
            _adjacentCounts = new int[_gridWidth, _gridHeight];

            _tilesRevealed = 0;
            _flagsPlaced = 0;
            _gameOver = false;
            _gameWon = false;
            _gameRunning = true;
            _minesPlaced = false;
            _statusHideAt = -1f;
            _boardShakeTimer = 0f;
            _comboStreak = 0;
            _comboWindowEnd = 0f;
            _hintsRemaining = GetInitialHintCount();
            _runStartTime = Time.unscaledTime;
            _runElapsedTime = 0f;
            _hoverX = -1;
            _hoverY = -1;
            _floatingLabels.Clear();

            // The grid is rebuilt after the new arrays exist, so the cell objects and logic arrays
            // have matching dimensions.
            CreateGrid();

            if (_gameOverText != null)
            {
                _gameOverText.gameObject.SetActive(false);
            }
            if (_startButton != null)
            {
                _startButton.SetActive(false);
            }
            if (_cashOutButton != null)
            {
                _cashOutButton.SetActive(true);
            }
            if (_hintButton != null)
            {
                _hintButton.SetActive(true);
            }
            if (_difficultyButton != null)
            {
                _difficultyButton.SetActive(true);
            }

            UpdateDisplays();
            UpdateCashOutButton();
            RefreshDifficultyButtonLabel();
            SetStatus(restartRun ? "Run restarted. Score reset to keep rewards fair." : "Board armed. First reveal cannot be a mine.", STATUS_POSITIVE, 2.8f);
            DabLogger.Info(DabLogger.LogModule.GAMES, $"Minesweeper started | Difficulty={GetDifficultyLabel()} Level={_level} Grid={_gridWidth}x{_gridHeight} Mines={_mineCount} RewardBase=${_baseTileReward}");
        }

        /// <summary>
        /// Places _mineCount mines while keeping the 3x3 block around (safeX, safeY) clear, so the
        /// first reveal lands on a zero and opens an area. On an 8x8 board with the click in the
        /// middle, 9 cells are excluded and 8 mines are drawn from the remaining 55. A corner click
        /// excludes only 4 cells.
        /// </summary>
        private static void PlaceMinesAvoiding(int safeX, int safeY)
        {
            // Cells are stored as packed indices y * width + x, matching the decode further down.
            List<int> candidateIndices = new List<int>(_gridWidth * _gridHeight);

            for (int x = 0; x < _gridWidth; x++)
            {
                for (int y = 0; y < _gridHeight; y++)
                {
                    int dx = Mathf.Abs(x - safeX);
                    int dy = Mathf.Abs(y - safeY);
                    if (dx <= 1 && dy <= 1)
                    {
                        continue;
                    }

                    candidateIndices.Add(y * _gridWidth + x);
                }
            }

            // Very small boards fallback: if safe area blocks too many cells, allow all except the exact start tile.
            if (candidateIndices.Count < _mineCount)
            {
                // Under this fallback only the clicked tile is excluded, so the first tile is
                // still a safe reveal but may show a number.
                candidateIndices.Clear();
                for (int x = 0; x < _gridWidth; x++)
                {
                    for (int y = 0; y < _gridHeight; y++)
                    {
                        if (x == safeX && y == safeY)
                        {
                            continue;
                        }
                        candidateIndices.Add(y * _gridWidth + x);
                    }
                }
            }

            // Draws without replacement: a random slot is taken and the last entry is moved into
            // it before trimming. Each pick costs constant time, and no cell can be drawn twice.
            int placed = 0;
            while (placed < _mineCount && candidateIndices.Count > 0)
            {
                int pick = UnityEngine.Random.Range(0, candidateIndices.Count);
                int idx = candidateIndices[pick];
                candidateIndices[pick] = candidateIndices[candidateIndices.Count - 1];
                candidateIndices.RemoveAt(candidateIndices.Count - 1);

                int x = idx % _gridWidth;
                int y = idx / _gridWidth;
                if (_mines[x, y])
                {
                    continue;
                }

                _mines[x, y] = true;
                placed++;
            }

            // If the candidate list ran dry before enough mines were placed, the remainder are
            // placed by random retries anywhere except the clicked tile or an existing mine.
            while (placed < _mineCount)
            {
                int x = UnityEngine.Random.Range(0, _gridWidth);
                int y = UnityEngine.Random.Range(0, _gridHeight);
                if (x == safeX && y == safeY)
                {
                    continue;
                }
                if (_mines[x, y])
                {
                    continue;
                }

                _mines[x, y] = true;
                placed++;
            }
        }

        /// <summary>
        /// Fills _adjacentCounts from _mines by checking the eight neighbours of every cell, with
        /// edge neighbours filtered by IsInside. It must run after each PlaceMinesAvoiding, because
        /// reveals, hints, rewards and display all read these counts.
        /// </summary>
        private static void CalculateAdjacent()
        {
            for (int x = 0; x < _gridWidth; x++)
            {
                for (int y = 0; y < _gridHeight; y++)
                {
                    if (_mines[x, y])
                    {
                        // The -1 marks a mine, so reward and chord logic treat it differently from
                        // a safe zero.
                        _adjacentCounts[x, y] = -1;
                        continue;
                    }

                    int count = 0;
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        for (int dy = -1; dy <= 1; dy++)
                        {
                            if (dx == 0 && dy == 0)
                            {
                                continue;
                            }

                            int nx = x + dx;
                            int ny = y + dy;
                            if (!IsInside(nx, ny))
                            {
                                continue;
                            }

                            if (_mines[nx, ny])
                            {
                                count++;
                            }
                        }
                    }

                    _adjacentCounts[x, y] = count;
                }
            }
        }

        /// <summary>
        /// Bounds check against the current board size, used before every neighbour access to avoid
        /// out-of-range indexing at edges.
        /// </summary>
        private static bool IsInside(int x, int y)
        {
            return x >= 0 && y >= 0 && x < _gridWidth && y < _gridHeight;
        }

        /// <summary>
        /// Updates the streak on every reveal that uncovered tiles and returns the bonus, which is
        /// also added to _score here. Callers add it to their popup value. Zero-tile reveals
        /// neither break nor extend the streak.
        /// </summary>
        private static int ApplyComboBonus(int revealCount)
        {
            if (revealCount <= 0)
            {
                return 0;
            }

            // Unscaled time is used so the combo window is unaffected by Time.timeScale.
            float now = Time.unscaledTime;
            if (now <= _comboWindowEnd)
            {
                _comboStreak++;
            }
            else
            {
                _comboStreak = 1;
            }
            // Each reveal pushes the deadline 1.8 seconds past itself, so a steady pace can chain
            // indefinitely.
            _comboWindowEnd = now + COMBO_WINDOW_SECONDS;

            if (_comboStreak < 2)
            {
                return 0;
            }

            // The bonus grows by 1 per streak step beyond the first and by 1 per three tiles
            // revealed, clamped to 1-18. A third reveal in a row that opens 7 tiles earns (3 - 1)
            // + 7 / 3 = 2 + 2 = 4.
            int comboBonus = Mathf.Clamp((_comboStreak - 1) + (revealCount / 3), 1, 18);
            _score += comboBonus;
            return comboBonus;
        }

        /// <summary>
        /// Truncates to whole seconds and formats as mm:ss. 125.7 seconds becomes "02:05", and
        /// negative input shows "00:00". Runs over 99 minutes show three minute digits.
        /// </summary>
        private static string FormatTime(float seconds)
        {
            int total = Mathf.Max(0, Mathf.FloorToInt(seconds));
            int m = total / 60;
            int s = total % 60;
            return $"{m:00}:{s:00}";
        }

        /// <summary>
        /// Handles a cell button press. A held right mouse button or Shift toggles a flag, a
        /// revealed cell attempts a chord, and a hidden unflagged cell is revealed. The first
        /// reveal of a board places mines around this cell first, which keeps the click safe.
        /// </summary>
        private static void OnCellClick(int x, int y)
        {
            if (!_gameRunning || _gameOver || !IsInside(x, y))
            {
                return;
            }

            // Shift is the keyboard route to flagging through the button. Unity UI buttons react
            // to the left mouse button, so right-click flagging is hit-tested separately in
            // Update.
            bool flagModifier = Input.GetMouseButton(1) || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            if (flagModifier)
            {
                ToggleFlag(x, y);
                return;
            }

            // A click on a revealed number is treated as a chord rather than ignored.
            if (_revealed[x, y])
            {
                TryChordReveal(x, y);
                return;
            }

            if (_flagged[x, y])
            {
                return;
            }

            // Mines are placed and counts computed before RevealArea, which needs both. Doing this
            // after the first click is what makes the first click safe.
            if (!_minesPlaced)
            {
                PlaceMinesAvoiding(x, y);
                CalculateAdjacent();
                _minesPlaced = true;
            }

            int revealCount;
            int rewardGain;
            int lastX;
            int lastY;
            if (!RevealArea(x, y, out revealCount, out rewardGain, out lastX, out lastY))
            {
                return;
            }

            // A click that uncovered nothing produces no popup, combo change or win check.
            if (revealCount > 0)
            {
                int comboBonus = ApplyComboBonus(revealCount);
                int floatValue = rewardGain + comboBonus;
                if (floatValue > 0)
                {
                    SpawnFloatingLabel($"+${floatValue}", lastX, lastY, STATUS_POSITIVE, 16, 0.95f, 36f);
                }
                if (comboBonus > 0)
                {
                    SetStatus($"Combo x{_comboStreak}! +${comboBonus} bonus", new Color(0.44f, 0.97f, 0.62f), 1.2f);
                }

                UpdateDisplays();
                UpdateCashOutButton();

                // The win check sits inside the reveal branch, because only reveals change
                // _tilesRevealed.
                if (_tilesRevealed >= _totalSafeTiles)
                {
                    GameOver(true);
                }
            }
        }

        /// <summary>
        /// Reveals all hidden, unflagged neighbours of a revealed number, but only when the number
        /// of flags around it equals the number shown. A wrong flag means a real mine is among the
        /// neighbours, and the first such reveal ends the game.
        /// </summary>
        private static void TryChordReveal(int x, int y)
        {
            if (!_revealed[x, y])
            {
                return;
            }

            int adjacent = _adjacentCounts[x, y];
            if (adjacent <= 0)
            {
                return;
            }

            // Chording needs an exact match. Too few flags would reveal around unmarked mines, and
            // too many means at least one flag is misplaced.
            int flagsNearby = CountNeighborFlags(x, y);
            if (flagsNearby < adjacent)
            {
                SetStatus($"Need {adjacent - flagsNearby} more flag(s) around this tile.", STATUS_WARNING, 1.6f);
                return;
            }

            if (flagsNearby > adjacent)
            {
                SetStatus("Too many flags around this tile.", STATUS_WARNING, 1.6f);
                return;
            }

            int totalRevealed = 0;
            int totalReward = 0;
            int finalX = x;
            int finalY = y;

            // The centre cell is included in the loop but is skipped as already revealed. Each
            // neighbour gets its own RevealArea, so zero tiles can flood outward.
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    int nx = x + dx;
                    int ny = y + dy;
                    if (!IsInside(nx, ny))
                    {
                        continue;
                    }
                    if (_revealed[nx, ny] || _flagged[nx, ny])
                    {
                        continue;
                    }

                    int revealCount;
                    int rewardGain;
                    int lastX;
                    int lastY;
                    // A mine ends the game inside RevealArea. Returning at once skips the combo
                    // and display work, and leaves any score gained by earlier neighbours in place
                    // until GameOver's reset.
                    if (!RevealArea(nx, ny, out revealCount, out rewardGain, out lastX, out lastY))
                    {
                        return;
                    }
                    totalRevealed += revealCount;
                    totalReward += rewardGain;
                    if (revealCount > 0)
                    {
                        finalX = lastX;
                        finalY = lastY;
                    }
                }
            }

            // All tiles from the chord count as one reveal for the combo, so a large chord earns
            // one larger bonus rather than several separate streak steps.
            if (totalRevealed > 0)
            {
                int comboBonus = ApplyComboBonus(totalRevealed);
                int floatValue = totalReward + comboBonus;
                if (floatValue > 0)
                {
                    SpawnFloatingLabel($"+${floatValue}", finalX, finalY, STATUS_POSITIVE, 16, 1f, 38f);
                }
                if (comboBonus > 0)
                {
                    SetStatus($"Combo x{_comboStreak}! +${comboBonus} bonus", new Color(0.44f, 0.97f, 0.62f), 1.2f);
                }

                UpdateDisplays();
                UpdateCashOutButton();

                if (_tilesRevealed >= _totalSafeTiles)
                {
                    GameOver(true);
                }
            }
        }

        /// <summary>
        /// Counts flags among the up to eight in-bounds neighbours. Only TryChordReveal uses it,
        /// comparing the result with the cell's mine count.
        /// </summary>
        private static int CountNeighborFlags(int x, int y)
        {
            int count = 0;
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    if (dx == 0 && dy == 0)
                    {
                        continue;
                    }

                    int nx = x + dx;
                    int ny = y + dy;
                    if (!IsInside(nx, ny))
                    {
                        continue;
                    }
                    if (_flagged[nx, ny])
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Flags or unflags a hidden cell and keeps _flagsPlaced in step. It ignores revealed cells
        /// and calls made outside an active board.
        /// </summary>
        private static void ToggleFlag(int x, int y)
        {
            if (!_gameRunning || _gameOver)
            {
                return;
            }
            if (!IsInside(x, y) || _revealed[x, y])
            {
                return;
            }

            _flagged[x, y] = !_flagged[x, y];
            // The counter moves by one in the direction of the new state, so repeated toggles
            // cannot drift away from the number of flagged cells.
            _flagsPlaced += _flagged[x, y] ? 1 : -1;
            UpdateCellDisplay(x, y);
            UpdateDisplays();
        }

        /// <summary>
        /// Reveals from (startX, startY) and flood-fills through zero tiles with a breadth-first
        /// queue. Each safe tile adds its reward to _score as it is uncovered. The outs report the
        /// tiles uncovered, the reward added, and the last tile reached for popup placement. It
        /// returns false only when a mine was hit, and in that case GameOver(false) has already
        /// run.
        /// </summary>
        private static bool RevealArea(int startX, int startY, out int revealCount, out int rewardTotal, out int lastX, out int lastY)
        {
            revealCount = 0;
            rewardTotal = 0;
            lastX = startX;
            lastY = startY;

            // An out-of-bounds, already revealed or flagged start is a no-op that still returns
            // true, with all counts zero.
            if (!IsInside(startX, startY) || _revealed[startX, startY] || _flagged[startX, startY])
            {
                return true;
            }

            // Hitting a mine on the first tile reveals it, shakes the board, and ends the run
            // before any score is added.
            if (_mines[startX, startY])
            {
                _revealed[startX, startY] = true;
                UpdateCellDisplay(startX, startY);
                TriggerMineHitFx(startX, startY);
                GameOver(false);
                return false;
            }

            // A queue gives breadth-first order, so the last tile reported is one of the furthest
            // from the start.
            Queue<Vector2Int> queue = new Queue<Vector2Int>();
            queue.Enqueue(new Vector2Int(startX, startY));

            while (queue.Count > 0)
            {
                Vector2Int pos = queue.Dequeue();
                int x = pos.x;
                int y = pos.y;

                if (!IsInside(x, y))
                {
                    continue;
                }
                // The same cell can be queued by several zero neighbours. This check makes later
                // copies no-ops, so each tile is counted and paid once.
                if (_revealed[x, y] || _flagged[x, y])
                {
                    continue;
                }

                if (_mines[x, y])
                {
                    _revealed[x, y] = true;
                    UpdateCellDisplay(x, y);
                    TriggerMineHitFx(x, y);
                    GameOver(false);
                    return false;
                }

                _revealed[x, y] = true;
                _tilesRevealed++;
                revealCount++;
                lastX = x;
                lastY = y;

                // Reward is added to the live score tile by tile, so a flood that opens 20 tiles
                // at base $2 adds at least $40.
                int tileReward = GetTileReward(x, y);
                _score += tileReward;
                rewardTotal += tileReward;

                UpdateCellDisplay(x, y);

                // Only zero tiles spread the fill. A numbered tile is revealed but stops the
                // spread, which matches standard Minesweeper opening.
                if (_adjacentCounts[x, y] == 0)
                {
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        for (int dy = -1; dy <= 1; dy++)
                        {
                            if (dx == 0 && dy == 0)
                            {
                                continue;
                            }

                            int nx = x + dx;
                            int ny = y + dy;
                            if (IsInside(nx, ny) && !_revealed[nx, ny] && !_flagged[nx, ny])
                            {
                                queue.Enqueue(new Vector2Int(nx, ny));
                            }
                        }
                    }
                }
            }

            // True covers both a normal flood and the no-op case, and callers tell them apart by
            // revealCount.
            return true;
        }

        /// <summary>
        /// Pays the base reward plus one for four or more neighbouring mines and one more for six
        /// or more, clamped to 1-4. At base $3 a tile with six neighbours would give $5 and is
        /// clamped to $4; at base $1 the same tile pays $3.
        /// </summary>
        private static int GetTileReward(int x, int y)
        {
            int reward = _baseTileReward;
            int adj = _adjacentCounts[x, y];
            if (adj >= 4)
            {
                reward += 1;
            }
            if (adj >= 6)
            {
                reward += 1;
            }
            return Mathf.Clamp(reward, 1, 4);
        }

        /// <summary>
        /// Starts a 0.38-second board shake of strength 11, which UpdateBoardFx decays, and shows a
        /// MINE! popup over the hit cell.
        /// </summary>
        private static void TriggerMineHitFx(int x, int y)
        {
            _boardShakeTimer = 0.38f;
            _boardShakeStrength = 11f;
            SpawnFloatingLabel("MINE!", x, y, STATUS_DANGER, 17, 1.1f, 45f);
            SetStatus("Mine triggered. Unbanked winnings were lost.", STATUS_DANGER, 3.8f);
        }

        /// <summary>
        /// Repaints one cell from the logic arrays in priority order: flag on a hidden cell, plain
        /// hidden, mine, then revealed number or blank. Hover code relies on this to erase its
        /// temporary tint.
        /// </summary>
        private static void UpdateCellDisplay(int x, int y)
        {
            if (!IsInside(x, y))
            {
                return;
            }

            Image cellImg = _gridCells[x, y].GetComponent<Image>();
            Text text = _gridTexts[x, y];

            // The flag check comes first. The extra !_revealed guard makes a mine revealed by
            // GameOver under a flag show as a mine.
            if (_flagged[x, y] && !_revealed[x, y])
            {
                cellImg.color = FLAG_BG;
                text.text = "F";
                text.color = new Color(0.13f, 0.13f, 0.15f);
                return;
            }

            if (!_revealed[x, y])
            {
                cellImg.color = HiddenColorFor(x, y);
                text.text = "";
                return;
            }

            if (_mines[x, y])
            {
                cellImg.color = MINE_BG;
                text.text = "*";
                text.color = Color.white;
                return;
            }

            int adjacent = _adjacentCounts[x, y];
            cellImg.color = RevealedColorFor(x, y, adjacent);

            if (adjacent > 0)
            {
                text.text = adjacent.ToString();
                // Counts are 1-8 here, and each selects its own colour from the table.
                text.color = NUMBER_COLORS[Mathf.Clamp(adjacent, 0, NUMBER_COLORS.Length - 1)];
            }
            else
            {
                text.text = "";
            }
        }

        /// <summary>
        /// Shows a message with a colour on the status line. With a positive duration, Update
        /// restores the idle text once that many unscaled seconds pass; zero or less keeps the
        /// message until the next SetStatus.
        /// </summary>
        private static void SetStatus(string message, Color color, float durationSeconds)
        {
            if (_statusText == null)
            {
                return;
            }

            _statusText.text = message;
            _statusText.color = color;
            // An expiry time of -1 is what Update treats as no pending reset.
            _statusHideAt = durationSeconds > 0f ? Time.unscaledTime + durationSeconds : -1f;
        }

        /// <summary>
        /// Ends the current board. Either way it records elapsed time, reveals every mine, and
        /// saves a new best score. On a win it adds a level bonus, raises the level and keeps the
        /// score for the next board. On a loss it shows the lost amount and resets score and level
        /// to zero and 1.
        /// </summary>
        private static void GameOver(bool won)
        {
            // Elapsed time is taken only once, while the run is still marked running, so a
            // repeated call cannot overwrite it.
            if (_gameRunning)
            {
                _runElapsedTime = Mathf.Max(0f, Time.unscaledTime - _runStartTime);
            }
            _gameRunning = false;
            _gameOver = true;
            _gameWon = won;
            _hoverX = -1;
            _hoverY = -1;

            // Every mine is revealed for display. Tiles already flagged correctly also show as
            // mines, because revealed now outranks the flag check.
            for (int x = 0; x < _gridWidth; x++)
            {
                for (int y = 0; y < _gridHeight; y++)
                {
                    if (_mines[x, y])
                    {
                        _revealed[x, y] = true;
                        UpdateCellDisplay(x, y);
                    }
                }
            }

            if (won)
            {
                // The bonus is 28 per level plus 12, clamped to 40-360. Level 1 gives exactly $40,
                // level 5 gives $152, and from level 13 onward (376 raw) it gives $360.
                int bonus = Mathf.Clamp(_level * 28 + 12, 40, 360);
                _score += bonus;
                int clearedLevel = _level;
                // The level is raised here, so StartGame, seeing _gameWon set, builds the next
                // board at the new level with the score carried over.
                _level++;

                if (_score > _highScore)
                {
                    _highScore = _score;
                    SaveHighScore();
                }

                if (_gameOverText != null)
                {
                    _gameOverText.text = $"BOARD CLEARED!\n+${bonus} LEVEL BONUS";
                    _gameOverText.color = STATUS_POSITIVE;
                    _gameOverText.gameObject.SetActive(true);
                }
                if (_startButton != null)
                {
                    _startButton.SetActive(true);
                    Text btnText = _startButton.GetComponentInChildren<Text>();
                    if (btnText != null)
                    {
                        btnText.text = $"START LEVEL {_level}";
                    }
                }
                if (_cashOutButton != null)
                {
                    _cashOutButton.SetActive(true);
                }
                if (_hintButton != null)
                {
                    _hintButton.SetActive(false);
                }
                SetStatus($"Level {clearedLevel} complete in {FormatTime(_runElapsedTime)}. Cash out or push to Level {_level}.", STATUS_POSITIVE, 4f);
                SpawnFloatingLabel($"+${bonus} BONUS", _gridWidth / 2, _gridHeight / 2, new Color(0.33f, 0.98f, 0.56f), 18, 1.4f, 52f);
                DabLogger.Info(DabLogger.LogModule.GAMES, $"Minesweeper level clear | Cleared={clearedLevel} Score=${_score} NextLevel={_level}");
                UpdateDisplays();
                UpdateCashOutButton();
                return;
            }

            // A losing run can still set the best score, since _score holds everything earned up
            // to the mine. The comparison happens before the reset below.
            bool newHighScore = _score > _highScore;
            int finalScoreShown = _score;
            if (newHighScore)
            {
                _highScore = _score;
                SaveHighScore();
            }

            if (_gameOverText != null)
            {
                _gameOverText.text = newHighScore
                    ? $"GAME OVER\nNEW BEST: ${finalScoreShown}"
                    : $"GAME OVER\nLOST ${finalScoreShown}";
                _gameOverText.color = newHighScore ? new Color(1f, 0.87f, 0.30f) : STATUS_DANGER;
                _gameOverText.gameObject.SetActive(true);
            }
            if (_startButton != null)
            {
                _startButton.SetActive(true);
                Text btnText = _startButton.GetComponentInChildren<Text>();
                if (btnText != null)
                {
                    btnText.text = "RESTART LEVEL 1";
                }
            }
            if (_cashOutButton != null)
            {
                _cashOutButton.SetActive(false);
            }
            if (_hintButton != null)
            {
                _hintButton.SetActive(false);
            }

            // Unbanked winnings are discarded here, which is why the status line tells the player
            // that only cashing out keeps them.
            _score = 0;
            _level = 1;
            SetStatus("Mine hit. Winnings are only kept when you cash out.", STATUS_DANGER, 4.2f);
            DabLogger.Info(DabLogger.LogModule.GAMES, $"Minesweeper lost | FinalBeforeReset=${finalScoreShown}");

            UpdateDisplays();
            UpdateCashOutButton();
        }

        /// <summary>
        /// Pays out the whole current score through _onCashOut and ends the run, whether it is
        /// mid-board or after a cleared level. A zero or negative score is refused with a warning.
        /// Afterwards level and score are 1 and 0, and the next StartGame begins a fresh run.
        /// </summary>
        private static void DoCashOut()
        {
            if (_score <= 0)
            {
                SetStatus("Nothing to cash out yet.", STATUS_WARNING, 1.5f);
                return;
            }

            int amount = _score;
            // The amount is taken before the reset, and the callback runs before any local state
            // changes.
            _onCashOut?.Invoke(amount, string.Empty);

            if (_score > _highScore)
            {
                _highScore = _score;
                SaveHighScore();
            }

            _gameRunning = false;
            _gameOver = true;
            _gameWon = false;
            _runElapsedTime = Mathf.Max(0f, Time.unscaledTime - _runStartTime);
            _comboStreak = 0;
            _comboWindowEnd = 0f;
            _hoverX = -1;
            _hoverY = -1;
            // The score is zeroed after the high-score check, so a banked amount can still become
            // the best score.
            _score = 0;
            _level = 1;

            if (_startButton != null)
            {
                _startButton.SetActive(true);
                Text btnText = _startButton.GetComponentInChildren<Text>();
                if (btnText != null)
                {
                    btnText.text = "START LEVEL 1";
                }
            }
            if (_cashOutButton != null)
            {
                _cashOutButton.SetActive(false);
            }
            if (_hintButton != null)
            {
                _hintButton.SetActive(false);
            }
            if (_gameOverText != null)
            {
                _gameOverText.text = $"CASHED OUT ${amount}\nRun Time: {FormatTime(_runElapsedTime)}";
                _gameOverText.color = STATUS_POSITIVE;
                _gameOverText.gameObject.SetActive(true);
            }

            SetStatus("Winnings banked. Start a new run when ready.", STATUS_POSITIVE, 3f);
            UpdateDisplays();
            UpdateCashOutButton();
            DabLogger.Info(DabLogger.LogModule.GAMES, $"Minesweeper cash out | Amount=${amount}");
        }

        /// <summary>
        /// Keeps the cash-out button's label equal to the live score. Callers run it after every
        /// score change that should be visible on the button.
        /// </summary>
        private static void UpdateCashOutButton()
        {
            if (_cashOutButton == null)
            {
                return;
            }

            Text btnText = _cashOutButton.GetComponentInChildren<Text>();
            if (btnText != null)
            {
                btnText.text = $"CASH OUT ${_score}";
            }
        }

        /// <summary>
        /// Writes the current values into every header label. Update also calls it every frame
        /// during play so the timer keeps ticking.
        /// </summary>
        private static void UpdateDisplays()
        {
            // While running, the time is computed live from the start time; once a run ends, the
            // frozen _runElapsedTime is shown instead.
            float liveTime = _gameRunning ? Mathf.Max(0f, Time.unscaledTime - _runStartTime) : _runElapsedTime;

            if (_scoreText != null)
            {
                _scoreText.text = $"Score: ${_score}";
            }
            if (_levelText != null)
            {
                _levelText.text = $"Level: {_level}";
            }
            if (_multiplierText != null)
            {
                _multiplierText.text = $"x{_currentMultiplier:F2}";
            }
            if (_highScoreText != null)
            {
                _highScoreText.text = $"Best: ${_highScore}";
            }
            if (_minesText != null)
            {
                // The remaining count is mines minus flags, floored at zero. Flags are not checked
                // against mines, so placing more flags than mines shows 0 rather than a negative
                // number.
                int minesLeft = Mathf.Max(0, _mineCount - _flagsPlaced);
                _minesText.text = $"Mines Left: {minesLeft} | Flags: {_flagsPlaced}";
            }
            if (_timerText != null)
            {
                _timerText.text = "Time: " + FormatTime(liveTime);
            }
            if (_hintText != null)
            {
                _hintText.text = $"Hints: {_hintsRemaining}";
                _hintText.color = _hintsRemaining > 0 ? new Color(0.90f, 0.82f, 0.44f) : new Color(0.78f, 0.49f, 0.30f);
            }
            if (_comboText != null)
            {
                _comboText.text = $"Combo: x{Mathf.Max(1, _comboStreak)}";
                _comboText.color = _comboStreak > 1 ? new Color(0.48f, 0.98f, 0.62f) : new Color(0.57f, 0.76f, 0.69f);
            }
        }

        /// <summary>
        /// Creates a rising, fading text popup centred on a grid cell in the popup layer and
        /// registers it for UpdateFloatingLabels. It does nothing if the popup layer is missing or
        /// destroyed.
        /// </summary>
        private static void SpawnFloatingLabel(string message, int gridX, int gridY, Color color, int fontSize, float lifeSeconds, float riseSpeed)
        {
            if (_floatingLayer == null)
            {
                return;
            }

            GameObject labelObj = new GameObject("FloatingLabel");
            labelObj.transform.SetParent(_floatingLayer.transform, false);

            RectTransform rect = labelObj.AddComponent<RectTransform>();
            // The anchor is the cell centre as a fraction of the board. Cell x 3 on a 10-wide
            // board anchors at 0.35 across.
            Vector2 anchor = new Vector2((gridX + 0.5f) / _gridWidth, (gridY + 0.5f) / _gridHeight);
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.sizeDelta = new Vector2(180f, 34f);
            rect.anchoredPosition = Vector2.zero;

            Text text = labelObj.AddComponent<Text>();
            text.font = _font;
            text.fontSize = fontSize;
            text.fontStyle = FontStyle.Bold;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = color;
            text.text = message;
            AddOutline(text, new Color(0f, 0f, 0f, 0.95f), 1.5f);

            // Velocity is vertical only, in anchored units per second, so each popup drifts
            // straight up from its cell.
            _floatingLabels.Add(new FloatingLabel
            {
                Rect = rect,
                Text = text,
                Velocity = new Vector2(0f, riseSpeed),
                Life = lifeSeconds,
                MaxLife = lifeSeconds,
                BaseColor = color
            });
        }

        /// <summary>
        /// Ages every popup by dt, moves it, fades it, and destroys it when its life reaches zero.
        /// </summary>
        private static void UpdateFloatingLabels(float dt)
        {
            // The list is walked backwards so RemoveAt does not shift entries that have not been
            // visited yet.
            for (int i = _floatingLabels.Count - 1; i >= 0; i--)
            {
                FloatingLabel label = _floatingLabels[i];
                // Through Unity's null check this also catches popups whose objects were destroyed
                // elsewhere, and drops them from the list.
                if (label.Rect == null || label.Text == null)
                {
                    _floatingLabels.RemoveAt(i);
                    continue;
                }

                label.Life -= dt;
                if (label.Life <= 0f)
                {
                    UnityEngine.Object.Destroy(label.Rect.gameObject);
                    _floatingLabels.RemoveAt(i);
                    continue;
                }

                Vector2 current = label.Rect.anchoredPosition;
                current += label.Velocity * dt;
                label.Rect.anchoredPosition = current;

                // Alpha follows the remaining life fraction. A 0.95-second popup is at about half
                // opacity after roughly 0.48 seconds.
                float pct = label.Life / label.MaxLife;
                Color faded = new Color(label.BaseColor.r, label.BaseColor.g, label.BaseColor.b, Mathf.Clamp01(pct));
                label.Text.color = faded;
            }
        }

        /// <summary>
        /// Pulses the glow layers with a sine on unscaled time and applies the mine-hit shake to
        /// the board frame, snapping it back to the base position once the shake expires.
        /// </summary>
        private static void UpdateBoardFx(float dt)
        {
            float t = Time.unscaledTime;
            // The pulse stays between 0 and 1, so the top glow alpha moves within 0.06-0.12, the
            // bottom within 0.14-0.22, and the overlay within 0.012-0.037.
            float pulse = 0.5f + 0.5f * Mathf.Sin(t * COMBO_WINDOW_SECONDS);

            if (_boardTopGlow != null)
            {
                _boardTopGlow.color = new Color(0.12f, 0.72f, 0.92f, 0.06f + 0.06f * pulse);
            }
            if (_boardBottomGlow != null)
            {
                _boardBottomGlow.color = new Color(0.07f, 0.16f, 0.24f, 0.14f + 0.08f * pulse);
            }
            if (_boardPulseOverlay != null)
            {
                _boardPulseOverlay.color = new Color(0.20f, 0.82f, 0.92f, 0.012f + 0.025f * pulse);
            }

            if (_boardFrameRect != null)
            {
                // The jitter radius shrinks linearly with the remaining shake time. Halfway
                // through the 0.38-second shake the frame can move up to 5.5 units from rest.
                if (_boardShakeTimer > 0f)
                {
                    _boardShakeTimer -= dt;
                    float ratio = Mathf.Clamp01(_boardShakeTimer / 0.38f);
                    Vector2 jitter = UnityEngine.Random.insideUnitCircle * (_boardShakeStrength * ratio);
                    _boardFrameRect.anchoredPosition = _boardFrameBasePos + jitter;
                }
                else if (_boardFrameRect.anchoredPosition != _boardFrameBasePos)
                {
                    _boardFrameRect.anchoredPosition = _boardFrameBasePos;
                }
            }
        }

        /// <summary>
        /// Tints the hidden cell under the mouse. It finds the cell by hit-testing every cell
        /// against the mouse position each frame and restores the previous cell through
        /// UpdateCellDisplay before tinting a new one. Outside active play it clears any remaining
        /// tint.
        /// </summary>
        private static void UpdateHoverHighlight()
        {
            if (!_gameRunning || _gameOver || _gridCells == null)
            {
                // The hover indices can be stale after the board shrinks, so IsInside guards the
                // repaint.
                if (_hoverX >= 0 && _hoverY >= 0 && IsInside(_hoverX, _hoverY))
                {
                    UpdateCellDisplay(_hoverX, _hoverY);
                }
                _hoverX = -1;
                _hoverY = -1;
                return;
            }

            int newHoverX = -1;
            int newHoverY = -1;

            // A linear scan of all cells stops at the first hit; with at most 14x12 cells that is
            // 168 checks per frame.
            for (int x = 0; x < _gridWidth; x++)
            {
                for (int y = 0; y < _gridHeight; y++)
                {
                    GameObject cell = _gridCells[x, y];
                    if (cell == null)
                    {
                        continue;
                    }

                    if (RectTransformUtility.RectangleContainsScreenPoint(cell.GetComponent<RectTransform>(), Input.mousePosition))
                    {
                        newHoverX = x;
                        newHoverY = y;
                        break;
                    }
                }
                if (newHoverX >= 0)
                {
                    break;
                }
            }

            // Returning early when the hovered cell is unchanged avoids repainting the same cell
            // every frame.
            if (newHoverX == _hoverX && newHoverY == _hoverY)
            {
                return;
            }

            // The tint is painted straight onto the image, so the old cell must be repainted from
            // the logic arrays before moving on.
            if (_hoverX >= 0 && _hoverY >= 0 && IsInside(_hoverX, _hoverY))
            {
                UpdateCellDisplay(_hoverX, _hoverY);
            }

            _hoverX = newHoverX;
            _hoverY = newHoverY;

            if (_hoverX < 0 || _hoverY < 0 || !IsInside(_hoverX, _hoverY))
            {
                return;
            }

            GameObject hoverCell = _gridCells[_hoverX, _hoverY];
            if (hoverCell == null)
            {
                return;
            }
            Image img = hoverCell.GetComponent<Image>();
            if (img == null)
            {
                return;
            }

            // Revealed cells get no hover tint, but the previous cell has still been restored
            // above.
            if (_revealed[_hoverX, _hoverY])
            {
                return;
            }

            if (_flagged[_hoverX, _hoverY])
            {
                img.color = Color.Lerp(FLAG_BG, Color.white, 0.15f);
                return;
            }

            Color baseHidden = HiddenColorFor(_hoverX, _hoverY);
            img.color = Color.Lerp(baseHidden, new Color(0.31f, 0.42f, 0.53f, 1f), 0.55f);
        }

        /// <summary>
        /// Per-frame driver that the host must call. It animates effects and popups, tracks hover,
        /// advances the clock, expires the status line, and handles the R, H and right-click
        /// inputs. It returns immediately while the modal is missing or inactive.
        /// </summary>
        public static void Update()
        {
            if (_gameModal == null || !_gameModal.activeSelf)
            {
                return;
            }

            // Falls back to scaled delta when the unscaled delta reads zero, so animations still
            // advance.
            float dt = Time.unscaledDeltaTime > 0 ? Time.unscaledDeltaTime : Time.deltaTime;
            UpdateBoardFx(dt);
            UpdateFloatingLabels(dt);
            UpdateHoverHighlight();

            if (_gameRunning && !_gameOver)
            {
                _runElapsedTime = Mathf.Max(0f, Time.unscaledTime - _runStartTime);
                UpdateDisplays();
            }

            // The idle text replaces an expired message only during play or before the first
            // start. After a game ends, the last message stays on screen.
            if (_statusHideAt > 0f && Time.unscaledTime >= _statusHideAt)
            {
                _statusHideAt = -1f;
                if (_statusText != null)
                {
                    if (_gameRunning && !_gameOver)
                    {
                        _statusText.text = "Reveal, right-click to flag, chord-click numbers, H for hint, R to restart.";
                        _statusText.color = new Color(0.66f, 0.75f, 0.86f);
                    }
                    else if (!_gameOver)
                    {
                        _statusText.text = "Press START BOARD when you are ready.";
                        _statusText.color = new Color(0.66f, 0.75f, 0.86f);
                    }
                }
            }

            // R works in any phase while the modal is shown. Mid-board it triggers the restart
            // branch of StartGame, which resets the run to level 1.
            if (Input.GetKeyDown(KeyCode.R))
            {
                StartGame();
                return;
            }

            // The remaining inputs only apply to an active board.
            if (!_gameRunning || _gameOver)
            {
                return;
            }

            if (Input.GetKeyDown(KeyCode.H))
            {
                UseHint();
                return;
            }

            // Right-click flagging is handled here by hit-testing cells on the frame the button
            // goes down, and only the first matching cell is toggled.
            if (Input.GetMouseButtonDown(1))
            {
                for (int x = 0; x < _gridWidth; x++)
                {
                    for (int y = 0; y < _gridHeight; y++)
                    {
                        GameObject cell = _gridCells[x, y];
                        if (cell == null)
                        {
                            continue;
                        }

                        if (RectTransformUtility.RectangleContainsScreenPoint(cell.GetComponent<RectTransform>(), Input.mousePosition))
                        {
                            ToggleFlag(x, y);
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the best score into the account's shared key=value score file without disturbing
        /// other keys. It reads the existing entries, replaces the MinesweeperHighScore value, and
        /// rewrites the whole file. It is skipped when no user is set, and any exception is logged
        /// as critical rather than thrown.
        /// </summary>
        public static void SaveHighScore()
        {
            try
            {
                if (string.IsNullOrEmpty(_currentUser))
                {
                    return;
                }

                string accountDir = AccountPaths.UserDir(_currentUser);
                string savePath = AccountPaths.GameFile(accountDir, "game_scores.txt");

                // Keys are matched case-insensitively, so differently cased copies of a key merge
                // into one entry, and the last one read wins.
                Dictionary<string, int> scores = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                if (System.IO.File.Exists(savePath))
                {
                    string[] lines = System.IO.File.ReadAllLines(savePath);
                    foreach (string line in lines)
                    {
                        // Only lines that split into exactly two parts with an integer value
                        // survive the rewrite; other lines are not carried over.
                        string[] parts = line.Split('=');
                        if (parts.Length == 2 && int.TryParse(parts[1].Trim(), out int parsedValue))
                        {
                            scores[parts[0].Trim()] = parsedValue;
                        }
                    }
                }

                // The entry is set whether or not it existed, so a first save adds it to the file.
                scores["MinesweeperHighScore"] = _highScore;

                List<string> output = new List<string>(scores.Count);
                foreach (KeyValuePair<string, int> kv in scores)
                {
                    output.Add($"{kv.Key}={kv.Value}");
                }

                // WriteAllLines replaces the file with the merged entries in the dictionary's
                // enumeration order.
                System.IO.File.WriteAllLines(savePath, output.ToArray());
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.GAMES, $"Failed to save Minesweeper score: {ex.Message}");
            }
        }

        /// <summary>
        /// Reloads the best score for _currentUser from the same file SaveHighScore writes.
        /// Initialize calls it, and it is public so the host can refresh after an account change.
        /// </summary>
        public static void LoadHighScore()
        {
            // The score is reset before any early return, so switching to a user without a file or
            // key shows a best of zero instead of the previous user's score.
            _highScore = 0;
            try
            {
                if (string.IsNullOrEmpty(_currentUser))
                {
                    return;
                }

                string accountDir = AccountPaths.UserDir(_currentUser);
                string savePath = AccountPaths.GameFile(accountDir, "game_scores.txt");
                if (!System.IO.File.Exists(savePath))
                {
                    return;
                }

                string[] lines = System.IO.File.ReadAllLines(savePath);
                foreach (string line in lines)
                {
                    string[] parts = line.Split('=');
                    if (parts.Length != 2)
                    {
                        continue;
                    }

                    // The first well-formed MinesweeperHighScore line wins. A missing file or key
                    // leaves _highScore at 0.
                    if (!parts[0].Trim().Equals("MinesweeperHighScore", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (int.TryParse(parts[1].Trim(), out int loadedScore))
                    {
                        _highScore = loadedScore;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.GAMES, $"Failed to load Minesweeper score: {ex.Message}");
            }
        }
    }
}

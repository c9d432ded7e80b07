/*
 * Runs a self-contained snake mini-game inside a Unity UI modal, with all game state held in
 * static fields. Show builds the modal from caller-supplied box and text factories and leaves an
 * idle preview board. Update must be called every frame; it reads input, runs timers, moves the
 * snake on a tick and repaints the whole grid. StartGame resets the board and starts a countdown.
 * MoveSnake advances one cell per tick, applying pickups, level-ups, obstacles and collisions, and
 * EndGame stops the run, saves a beaten high score and reports earnings once through the callback
 * given to Initialize. High scores persist as key=value lines in a per-user file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace DradeNor
{
    public static class SnakeGame
    {
        /// <summary>
        /// The board is 20 by 15 cells, 300 in all. Key, Inside, CreateGrid and the open-cell count
        /// in MoveSnake all depend on these two sizes.
        /// </summary>
        private const int GRID_WIDTH = 20;
        private const int GRID_HEIGHT = 15;
        /// <summary>
        /// Seconds between moves at level 1. Each level-up subtracts LEVEL_INTERVAL_STEP until
        /// MIN_INTERVAL, so the floor is reached at level 11 (0.17 - 10 × 0.01 = 0.07). It is also
        /// the divisor for the HUD speed readout, so level 1 reads 1.00x.
        /// </summary>
        private const float START_INTERVAL = 0.17f;
        private const float MIN_INTERVAL = 0.07f;
        private const float LEVEL_INTERVAL_STEP = 0.01f;
        /// <summary>
        /// Score per level: level = score / 120 + 1, so 250 points is level 3.
        /// </summary>
        private const int LEVEL_SCORE_STEP = 120;
        private const float SPEED_BOOST_DURATION = 6.0f;
        /// <summary>
        /// Multiplies the move interval while a speed boost runs, and a shorter interval means
        /// faster movement: 0.17 × 0.72 ≈ 0.122 s, shown as about 1.39x.
        /// </summary>
        private const float SPEED_BOOST_MULTIPLIER = 0.72f;
        private const float INVINCIBLE_DURATION = 8.0f;
        /// <summary>
        /// Seconds after a pickup during which the next pickup raises the combo instead of
        /// resetting it to 1.
        /// </summary>
        private const float COMBO_WINDOW = 2.25f;
        /// <summary>
        /// Seconds a non-Normal food stays on the board before it expires and is replaced.
        /// </summary>
        private const float RARE_FOOD_LIFETIME = 10.0f;
        /// <summary>
        /// PayoutRate scales linearly from PAYOUT_MIN at level 1 to PAYOUT_MAX at level 12, and
        /// ApplyPickup clamps the final rate to this range.
        /// </summary>
        private const float PAYOUT_MIN = 1.0f;
        private const float PAYOUT_MAX = 1.80f;

        /// <summary>
        /// In Classic, walls end the run. In Wrap, the head moves to the opposite edge. Survival
        /// keeps walls deadly and adds obstacles on a step counter as well as on level-ups.
        /// </summary>
        private enum GameMode
        {
            Classic,
            Wrap,
            Survival
        }

        /// <summary>
        /// Chosen for each spawn in SpawnFood; FoodPoints, FoodColor and ApplyPickup switch on it.
        /// </summary>
        private enum FoodType
        {
            Normal,
            Golden,
            SpeedBoost,
            Invincible
        }

        /// <summary>
        /// One rising, fading text popup. UpdateFloatingLabels moves it by Velocity, derives its
        /// opacity from Life / MaxLife and destroys its object when Life runs out.
        /// </summary>
        private sealed class FloatingLabel
        {
            public RectTransform Rect;
            public Text Text;
            public Vector2 Velocity;
            public float Life;
            public float MaxLife;
            public Color BaseColor;
        }

        /// <summary>
        /// Body cells, with the head at index 0 and the tail last. _snakeSet holds the same cells
        /// as Key values for quick collision and free-tile checks, and the code changes the two
        /// together.
        /// </summary>
        private static readonly List<Vector2Int> _snake = new List<Vector2Int>();
        private static readonly HashSet<int> _snakeSet = new HashSet<int>();
        /// <summary>
        /// Obstacle cells in list form, which RenderGrid iterates and MoveSnake counts, and in Key
        /// form for lookups.
        /// </summary>
        private static readonly List<Vector2Int> _obstacles = new List<Vector2Int>();
        private static readonly HashSet<int> _obstacleSet = new HashSet<int>();

        /// <summary>
        /// _dir is the direction of the last move and _nextDir the one queued by input. MoveSnake
        /// copies _nextDir into _dir at the start of each step, and the reversal checks compare
        /// against _dir.
        /// </summary>
        private static Vector2Int _dir = Vector2Int.right;
        private static Vector2Int _nextDir = Vector2Int.right;
        /// <summary>
        /// SpawnFood replaces this starting position before any board is shown.
        /// </summary>
        private static Vector2Int _foodPos = new Vector2Int(8, 8);
        private static FoodType _foodType = FoodType.Normal;
        private static GameMode _mode = GameMode.Classic;

        private static int _score;
        private static int _highScore;
        private static int _combo;
        private static int _level = 1;
        private static int _earned;
        /// <summary>
        /// Survival-mode step counter since the last obstacle added on the timer.
        /// </summary>
        private static int _hazardSteps;

        private static bool _running;
        private static bool _paused;
        private static bool _countdown;
        private static bool _gameOver;
        /// <summary>
        /// Set once EndGame reports earnings, so the callback fires at most once per run. StartGame
        /// and ResetPreview clear it.
        /// </summary>
        private static bool _payoutSent;

        /// <summary>
        /// Accumulates unscaled seconds; a move happens when it reaches CurrentInterval.
        /// </summary>
        private static float _moveTimer;
        private static float _baseInterval = START_INTERVAL;
        private static float _speedBoostTimer;
        private static float _invincibleTimer;
        private static float _comboTimer;
        /// <summary>
        /// Seconds left before the current food expires. -1 marks food that never expires (Normal),
        /// and Update counts down only positive values.
        /// </summary>
        private static float _foodTimer = -1f;
        private static float _countdownTimer;
        /// <summary>
        /// Seconds of reddish tint on the board after a level-up or after an obstacle is smashed
        /// while invincible.
        /// </summary>
        private static float _boardFlash;
        private static float _shakeTimer;
        private static float _shakeStrength;
        /// <summary>
        /// Unscaled time at which the status panel hides; -1 keeps it up until HideStatus is
        /// called.
        /// </summary>
        private static float _statusHideAt = -1f;

        private static GameObject _modal;
        private static GameObject _gridRoot;
        private static GameObject _startBtn;
        private static GameObject _retryBtn;
        private static GameObject _modeBtn;
        private static GameObject _statusPanel;
        private static GameObject _floatingLayer;
        private static GameObject[,] _cells;
        private static Image[,] _cellImgs;
        private static Image _boardPulseOverlay;
        private static Image _boardTopGlow;
        private static Image _boardBottomGlow;
        private static RectTransform _boardFrameRect;
        /// <summary>
        /// Resting anchored position of the board frame. Shake offsets are added to it, and the
        /// frame is put back to it on close.
        /// </summary>
        private static Vector2 _boardFrameBasePos;

        private static Text _scoreText;
        private static Text _levelText;
        private static Text _highText;
        private static Text _comboText;
        private static Text _earnedText;
        private static Text _speedText;
        private static Text _rateText;
        private static Text _modeText;
        private static Text _modeBtnText;
        private static Text _statusText;
        private static Text _gameOverText;
        private static Text _winningsText;

        /// <summary>
        /// Receives the run's earned amount and the game name from EndGame.
        /// </summary>
        private static Action<int, string> _onGameEnd;
        private static Action _onClose;
        private static Font _font;
        private static string _currentUser = "";

        private static readonly List<FloatingLabel> _floatingLabels = new List<FloatingLabel>();

        /// <summary>
        /// True only during live play. It is false before the start, after a game over, while
        /// paused and during a countdown.
        /// </summary>
        public static bool IsGameRunning => _running && !_paused && !_countdown;
        public static bool IsModalActive => _modal != null && _modal.activeSelf;

        /// <summary>
        /// Stores the user, font and callbacks, then loads that user's high score. _currentUser
        /// must be set before LoadHighScore because the file path comes from it.
        /// </summary>
        public static void Initialize(string user, Font font, Action<int, string> onGameEnd, Action onClose, Func<string> unused)
        {
            _currentUser = user;
            _font = font;
            _onGameEnd = onGameEnd;
            _onClose = onClose;
            LoadHighScore();
        }

        public static int GetHighScore()
        {
            return _highScore;
        }

        /// <summary>
        /// Builds the whole modal from the two factory delegates, then shows it as an idle preview.
        /// Any earlier modal is destroyed first, so calling Show again rebuilds every UI reference.
        /// The layout uses anchor fractions of the parent; the modal, for example, spans 8%–92% of
        /// the width and 4%–96% of the height.
        /// </summary>
        public static void Show(Transform parent, Font font, Func<Transform, Vector2, Vector2, GameObject> createBox, Func<Transform, string, int, FontStyle, TextAnchor, Color, Text> createText)
        {
            _font = font;

            if (_modal != null)
            {
                UnityEngine.Object.Destroy(_modal);
            }

            // createBox takes a parent, anchorMin and anchorMax. Its color is set only when the
            // result carries an Image.
            _modal = createBox(parent, new Vector2(0.08f, 0.04f), new Vector2(0.92f, 0.96f));
            _modal.name = "SnakeGameModal";

            Image modalImg = _modal.GetComponent<Image>();
            if (modalImg != null)
            {
                modalImg.color = new Color(0.05f, 0.08f, 0.07f, 1f);
            }

            GameObject header = createBox(_modal.transform, new Vector2(0f, 0.9f), new Vector2(1f, 1f));
            Image headerImg = header.GetComponent<Image>();
            if (headerImg != null)
            {
                headerImg.color = new Color(0.1f, 0.15f, 0.12f, 0.95f);
            }

            Text title = createText(_modal.transform, "SNAKE RUSH", 28, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.35f, 0.95f, 0.56f));
            SetRect(title.rectTransform, 0.25f, 0.925f, 0.75f, 0.985f);
            AddOutline(title, new Color(0f, 0f, 0f, 0.85f), 2f);

            // The close button is a fixed 42-pixel square pinned to the top-right corner, 10
            // pixels left and 8 down. The other elements use anchored fractions instead.
            GameObject closeArea = new GameObject("Close");
            closeArea.transform.SetParent(_modal.transform, false);
            RectTransform closeRt = closeArea.AddComponent<RectTransform>();
            closeRt.anchorMin = new Vector2(1f, 1f);
            closeRt.anchorMax = new Vector2(1f, 1f);
            closeRt.pivot = new Vector2(1f, 1f);
            closeRt.sizeDelta = new Vector2(42f, 42f);
            closeRt.anchoredPosition = new Vector2(-10f, -8f);

            Image closeImg = closeArea.AddComponent<Image>();
            closeImg.color = new Color(0.82f, 0.22f, 0.2f);
            Button closeBtn = closeArea.AddComponent<Button>();
            closeBtn.onClick.AddListener((Action)CloseGame);

            Text closeText = createText(closeArea.transform, "X", 20, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetRect(closeText.rectTransform, 0f, 0f, 1f, 1f);

            _scoreText = createText(_modal.transform, "Score: 0", 15, FontStyle.Bold, TextAnchor.MiddleLeft, Color.white);
            SetRect(_scoreText.rectTransform, 0.03f, 0.865f, 0.20f, 0.910f);

            _levelText = createText(_modal.transform, "Level: 1", 15, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.35f, 0.85f, 1f));
            SetRect(_levelText.rectTransform, 0.205f, 0.865f, 0.35f, 0.910f);

            _comboText = createText(_modal.transform, "Combo: x1", 15, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(1f, 0.78f, 0.28f));
            SetRect(_comboText.rectTransform, 0.355f, 0.865f, 0.50f, 0.910f);

            _highText = createText(_modal.transform, "High: " + _highScore, 15, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.96f, 0.86f, 0.30f));
            SetRect(_highText.rectTransform, 0.505f, 0.865f, 0.68f, 0.910f);

            _earnedText = createText(_modal.transform, "Earned: $0", 15, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.42f, 0.94f, 0.52f));
            SetRect(_earnedText.rectTransform, 0.685f, 0.865f, 0.84f, 0.910f);

            _speedText = createText(_modal.transform, "Speed: 1.00x", 13, FontStyle.Bold, TextAnchor.MiddleRight, new Color(0.62f, 0.89f, 1f));
            SetRect(_speedText.rectTransform, 0.845f, 0.865f, 0.97f, 0.910f);

            _rateText = createText(_modal.transform, "Rate: $1.00/pt", 12, FontStyle.Normal, TextAnchor.MiddleLeft, new Color(0.68f, 0.88f, 0.73f));
            SetRect(_rateText.rectTransform, 0.03f, 0.835f, 0.30f, 0.860f);

            _modeText = createText(_modal.transform, "Mode: Classic", 12, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.68f, 0.75f, 0.88f));
            SetRect(_modeText.rectTransform, 0.31f, 0.835f, 0.69f, 0.860f);

            // The board frame is the object that shakes, so its start position is saved as the
            // rest point.
            GameObject boardFrame = createBox(_modal.transform, new Vector2(0.04f, 0.19f), new Vector2(0.96f, 0.83f));
            Image frameImg = boardFrame.GetComponent<Image>();
            if (frameImg != null)
            {
                frameImg.color = new Color(0.10f, 0.13f, 0.11f, 0.98f);
            }

            Outline frameOutline = boardFrame.AddComponent<Outline>();
            frameOutline.effectColor = new Color(0.18f, 0.48f, 0.30f, 0.9f);
            frameOutline.effectDistance = new Vector2(1f, -1f);
            _boardFrameRect = boardFrame.GetComponent<RectTransform>();
            _boardFrameBasePos = _boardFrameRect != null ? _boardFrameRect.anchoredPosition : Vector2.zero;

            _gridRoot = new GameObject("GridRoot");
            _gridRoot.transform.SetParent(boardFrame.transform, false);
            SetRect(_gridRoot.AddComponent<RectTransform>(), 0.015f, 0.02f, 0.985f, 0.98f);

            Image gridBg = _gridRoot.AddComponent<Image>();
            gridBg.color = new Color(0.035f, 0.06f, 0.045f, 1f);
            // The glows and pulse overlay are made before the cells. The overlay is therefore
            // moved back on top once CreateGrid has added 300 cell children after it.
            BuildBoardFx(_gridRoot.transform);

            CreateGrid();
            if (_boardPulseOverlay != null)
            {
                _boardPulseOverlay.transform.SetAsLastSibling();
            }

            // Floating labels and the status panel are children of the grid root added after
            // everything else, so they draw over the cells. ShowStatus also raises the panel again
            // each time.
            _floatingLayer = new GameObject("FloatingLayer");
            _floatingLayer.transform.SetParent(_gridRoot.transform, false);
            SetRect(_floatingLayer.AddComponent<RectTransform>(), 0f, 0f, 1f, 1f);
            _floatingLayer.transform.SetAsLastSibling();

            _statusPanel = new GameObject("Status");
            _statusPanel.transform.SetParent(_gridRoot.transform, false);
            SetRect(_statusPanel.AddComponent<RectTransform>(), 0.18f, 0.37f, 0.82f, 0.63f);
            Image statusImg = _statusPanel.AddComponent<Image>();
            statusImg.color = new Color(0.02f, 0.03f, 0.04f, 0.72f);

            _statusText = createText(_statusPanel.transform, "", 23, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetRect(_statusText.rectTransform, 0.05f, 0.10f, 0.95f, 0.90f);
            AddOutline(_statusText, new Color(0f, 0f, 0f, 0.9f), 2f);
            _statusPanel.SetActive(false);

            _gameOverText = createText(_modal.transform, "", 26, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(1f, 0.32f, 0.32f));
            SetRect(_gameOverText.rectTransform, 0.12f, 0.145f, 0.88f, 0.195f);
            _gameOverText.gameObject.SetActive(false);

            _winningsText = createText(_modal.transform, "", 15, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.33f, 0.92f, 0.45f));
            SetRect(_winningsText.rectTransform, 0.12f, 0.115f, 0.88f, 0.150f);
            _winningsText.gameObject.SetActive(false);

            Text info = createText(_modal.transform, "WASD/Arrows move | P pause | TAB mode | Green+10 | Gold jackpot | Cyan speed | Purple invincible", 11, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.66f, 0.70f, 0.68f));
            SetRect(info.rectTransform, 0.03f, 0.02f, 0.97f, 0.07f);

            // The start and retry buttons share one spot and both call StartGame. Only one is
            // active at a time: start before the first run, retry after a game over.
            _modeBtn = CreateButton(
                _modal.transform,
                "MODE: CLASSIC",
                new Vector2(0.05f, 0.08f),
                new Vector2(0.25f, 0.13f),
                new Color(0.24f, 0.42f, 0.61f),
                (Action)CycleMode,
                createText
            );
            _modeBtnText = _modeBtn.GetComponentInChildren<Text>();

            _startBtn = CreateButton(
                _modal.transform,
                "START RUN",
                new Vector2(0.35f, 0.08f),
                new Vector2(0.65f, 0.14f),
                new Color(0.19f, 0.61f, 0.27f),
                (Action)StartGame,
                createText
            );

            _retryBtn = CreateButton(
                _modal.transform,
                "PLAY AGAIN",
                new Vector2(0.35f, 0.08f),
                new Vector2(0.65f, 0.14f),
                new Color(0.23f, 0.68f, 0.31f),
                (Action)StartGame,
                createText
            );
            _retryBtn.SetActive(false);

            _modal.SetActive(true);
            // Leaves a stopped board with the snake and a food item drawn, waiting for START RUN.
            ResetPreview();
        }

        /// <summary>
        /// Builds a stretched, anchored button with a colored Image and a centered, outlined label.
        /// The click handler is wrapped in a lambda that calls onClick.
        /// </summary>
        private static GameObject CreateButton(
            Transform parent,
            string label,
            Vector2 min,
            Vector2 max,
            Color color,
            Action onClick,
            Func<Transform, string, int, FontStyle, TextAnchor, Color, Text> createText)
        {
            GameObject btnObj = new GameObject(label + "_Btn");
            btnObj.transform.SetParent(parent, false);

            RectTransform rt = btnObj.AddComponent<RectTransform>();
            rt.anchorMin = min;
            rt.anchorMax = max;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            Image bg = btnObj.AddComponent<Image>();
            bg.color = color;

            Button btn = btnObj.AddComponent<Button>();
            btn.onClick.AddListener((Action)(() => onClick()));

            Text txt = createText(btnObj.transform, label, 17, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetRect(txt.rectTransform, 0f, 0f, 1f, 1f);
            AddOutline(txt, new Color(0f, 0f, 0f, 0.8f), 1.5f);

            return btnObj;
        }

        /// <summary>
        /// Builds one Image per cell, anchored to its fraction of the grid root and inset 1 pixel
        /// on each side to leave a gap. Anchors grow upward, so y = 0 is the bottom row and
        /// Vector2Int.up moves the snake up on screen. Cell (3, 2), for example, spans x 0.15–0.20
        /// and y 0.133–0.2.
        /// </summary>
        private static void CreateGrid()
        {
            _cells = new GameObject[GRID_WIDTH, GRID_HEIGHT];
            _cellImgs = new Image[GRID_WIDTH, GRID_HEIGHT];

            float cellW = 1f / GRID_WIDTH;
            float cellH = 1f / GRID_HEIGHT;

            for (int x = 0; x < GRID_WIDTH; x++)
            {
                for (int y = 0; y < GRID_HEIGHT; y++)
                {
                    GameObject cell = new GameObject("Cell_" + x + "_" + y);
                    cell.transform.SetParent(_gridRoot.transform, false);

                    RectTransform rt = cell.AddComponent<RectTransform>();
                    rt.anchorMin = new Vector2(x * cellW, y * cellH);
                    rt.anchorMax = new Vector2((x + 1) * cellW, (y + 1) * cellH);
                    rt.offsetMin = new Vector2(1f, 1f);
                    rt.offsetMax = new Vector2(-1f, -1f);

                    Image img = cell.AddComponent<Image>();
                    img.color = BaseCellColor(x, y);

                    _cells[x, y] = cell;
                    _cellImgs[x, y] = img;
                }
            }
        }

        /// <summary>
        /// Adds two glow strips and a full-size pulse overlay carrying 14 thin dark scanlines.
        /// Raycasts are off on all of them so they do not block clicks. UpdateBoardFx animates
        /// their alpha.
        /// </summary>
        private static void BuildBoardFx(Transform parent)
        {
            GameObject top = new GameObject("TopGlow");
            top.transform.SetParent(parent, false);
            SetRect(top.AddComponent<RectTransform>(), 0f, 0.68f, 1f, 1f);
            _boardTopGlow = top.AddComponent<Image>();
            _boardTopGlow.color = new Color(0.28f, 0.74f, 0.42f, 0.10f);
            _boardTopGlow.raycastTarget = false;

            GameObject bottom = new GameObject("BottomGlow");
            bottom.transform.SetParent(parent, false);
            SetRect(bottom.AddComponent<RectTransform>(), 0f, 0f, 1f, 0.26f);
            _boardBottomGlow = bottom.AddComponent<Image>();
            _boardBottomGlow.color = new Color(0.06f, 0.12f, 0.08f, 0.26f);
            _boardBottomGlow.raycastTarget = false;

            GameObject pulseObj = new GameObject("PulseOverlay");
            pulseObj.transform.SetParent(parent, false);
            SetRect(pulseObj.AddComponent<RectTransform>(), 0f, 0f, 1f, 1f);
            _boardPulseOverlay = pulseObj.AddComponent<Image>();
            _boardPulseOverlay.color = new Color(0.24f, 0.9f, 0.55f, 0.03f);
            _boardPulseOverlay.raycastTarget = false;
            pulseObj.transform.SetAsLastSibling();

            const int scanlines = 14;
            for (int i = 0; i < scanlines; i++)
            {
                float yPos = (i + 0.5f) / scanlines;
                GameObject scan = new GameObject("Scanline_" + i);
                scan.transform.SetParent(pulseObj.transform, false);
                SetRect(scan.AddComponent<RectTransform>(), 0f, yPos, 1f, yPos + 0.0032f);
                Image scanImg = scan.AddComponent<Image>();
                scanImg.color = new Color(0f, 0f, 0f, 0.055f);
                scanImg.raycastTarget = false;
                scan.transform.SetAsLastSibling();
            }
        }

        /// <summary>
        /// Keeps the larger of the current and new values for both duration and strength, so a weak
        /// shake never cuts short a stronger one already running.
        /// </summary>
        private static void TriggerShake(float duration, float strength)
        {
            _shakeTimer = Mathf.Max(_shakeTimer, duration);
            _shakeStrength = Mathf.Max(_shakeStrength, strength);
        }

        /// <summary>
        /// Runs every frame while the modal is open. It uses unscaled time, so it still animates
        /// when the time scale is zero. The glow alphas follow a shared sine between 0 and 1; the
        /// top glow, for example, ranges over 0.08–0.14.
        /// </summary>
        private static void UpdateBoardFx(float dt)
        {
            float t = Time.unscaledTime;
            float pulse = 0.5f + 0.5f * Mathf.Sin(t * 1.9f);

            if (_boardTopGlow != null)
            {
                _boardTopGlow.color = new Color(0.28f, 0.74f, 0.42f, 0.08f + 0.06f * pulse);
            }
            if (_boardBottomGlow != null)
            {
                _boardBottomGlow.color = new Color(0.06f, 0.12f, 0.08f, 0.20f + 0.10f * pulse);
            }
            if (_boardPulseOverlay != null)
            {
                _boardPulseOverlay.color = new Color(0.24f, 0.9f, 0.55f, 0.02f + 0.04f * pulse);
            }

            if (_boardFrameRect != null)
            {
                if (_shakeTimer > 0f)
                {
                    _shakeTimer = Mathf.Max(0f, _shakeTimer - dt);
                    // Offset size falls off over the last 0.18 s of the timer. With 0.09 s left,
                    // the random offset is at most half the strength.
                    float n = Mathf.Clamp01(_shakeTimer / 0.18f);
                    Vector2 offset = UnityEngine.Random.insideUnitCircle * (_shakeStrength * n);
                    _boardFrameRect.anchoredPosition = _boardFrameBasePos + offset;
                    // Strength also decays each frame, so long shakes soften before the timer
                    // ends.
                    _shakeStrength = Mathf.Lerp(_shakeStrength, 0f, dt * 9f);
                }
                else
                {
                    // Once shaking ends, the frame eases back toward its rest position instead of
                    // snapping.
                    _boardFrameRect.anchoredPosition = Vector2.Lerp(
                        _boardFrameRect.anchoredPosition,
                        _boardFrameBasePos,
                        dt * 16f
                    );
                    _shakeStrength = 0f;
                }
            }
        }

        /// <summary>
        /// Places a label at the center of a grid cell by pointing both anchors there; cell (10, 7)
        /// gives anchors (0.525, 0.5). Does nothing before Show has built the floating layer, and
        /// falls back to the built-in Arial font when none was given.
        /// </summary>
        private static void SpawnFloatingLabel(string message, Vector2Int cellPos, Color color, float life = 0.75f)
        {
            if (_floatingLayer == null)
            {
                return;
            }

            GameObject labelObj = new GameObject("FloatingLabel");
            labelObj.transform.SetParent(_floatingLayer.transform, false);

            RectTransform rt = labelObj.AddComponent<RectTransform>();
            float px = (cellPos.x + 0.5f) / GRID_WIDTH;
            float py = (cellPos.y + 0.5f) / GRID_HEIGHT;
            rt.anchorMin = new Vector2(px, py);
            rt.anchorMax = new Vector2(px, py);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(150f, 28f);

            Text text = labelObj.AddComponent<Text>();
            text.text = message;
            text.font = _font != null ? _font : Resources.GetBuiltinResource<Font>("Arial.ttf");
            text.fontSize = 15;
            text.fontStyle = FontStyle.Bold;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = color;

            Outline outline = labelObj.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.85f);
            outline.effectDistance = new Vector2(1.8f, -1.8f);

            FloatingLabel fl = new FloatingLabel
            {
                Rect = rt,
                Text = text,
                Velocity = new Vector2(UnityEngine.Random.Range(-14f, 14f), 62f),
                Life = life,
                MaxLife = life,
                BaseColor = color
            };
            _floatingLabels.Add(fl);
        }

        /// <summary>
        /// Walks the list backward so RemoveAt does not skip entries. Entries whose UI objects are
        /// gone are dropped without Destroy; expired ones are destroyed and then removed.
        /// </summary>
        private static void UpdateFloatingLabels(float dt)
        {
            if (_floatingLabels.Count == 0)
            {
                return;
            }

            for (int i = _floatingLabels.Count - 1; i >= 0; i--)
            {
                FloatingLabel fl = _floatingLabels[i];
                if (fl == null || fl.Rect == null || fl.Text == null)
                {
                    _floatingLabels.RemoveAt(i);
                    continue;
                }

                fl.Life -= dt;
                if (fl.Life <= 0f)
                {
                    UnityEngine.Object.Destroy(fl.Rect.gameObject);
                    _floatingLabels.RemoveAt(i);
                    continue;
                }

                fl.Rect.anchoredPosition += fl.Velocity * dt;
                // An upward acceleration of 18 per second squared makes the label rise faster over
                // its life.
                fl.Velocity += new Vector2(0f, 18f) * dt;
                // Alpha falls linearly from 1 to 0 over the lifetime, and scale grows from 1 to
                // 1.2 as the label fades. The 0.001 floor avoids dividing by a zero lifetime.
                float alpha = Mathf.Clamp01(fl.Life / Mathf.Max(0.001f, fl.MaxLife));
                fl.Text.color = new Color(fl.BaseColor.r, fl.BaseColor.g, fl.BaseColor.b, alpha);
                fl.Rect.localScale = Vector3.one * (1f + ((1f - alpha) * 0.2f));
            }
        }

        /// <summary>
        /// Destroys every label object and empties the list. It is called on reset, start, close
        /// and hide so no popup outlives a run.
        /// </summary>
        private static void ClearFloatingLabels()
        {
            for (int i = _floatingLabels.Count - 1; i >= 0; i--)
            {
                if (_floatingLabels[i]?.Rect != null)
                {
                    UnityEngine.Object.Destroy(_floatingLabels[i].Rect.gameObject);
                }
            }
            _floatingLabels.Clear();
        }

        /// <summary>
        /// Stretches a rect to the given anchor fractions of its parent with zero pixel offsets.
        /// </summary>
        private static void SetRect(RectTransform rt, float minX, float minY, float maxX, float maxY)
        {
            rt.anchorMin = new Vector2(minX, minY);
            rt.anchorMax = new Vector2(maxX, maxY);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Reuses an Outline already on the text, so calling this twice does not stack effects.
        /// </summary>
        private static void AddOutline(Text text, Color color, float dist)
        {
            Outline outline = text.GetComponent<Outline>();
            if (outline == null)
            {
                outline = text.gameObject.AddComponent<Outline>();
            }
            outline.effectColor = color;
            outline.effectDistance = new Vector2(dist, -dist);
        }

        /// <summary>
        /// Performs the same field reset as StartGame, but leaves the game stopped with no
        /// countdown, the start button visible and the status panel hidden.
        /// </summary>
        private static void ResetPreview()
        {
            _running = false;
            _paused = false;
            _countdown = false;
            _gameOver = false;
            _payoutSent = false;

            _score = 0;
            _level = 1;
            _combo = 0;
            _earned = 0;
            _moveTimer = 0f;
            _baseInterval = START_INTERVAL;
            _speedBoostTimer = 0f;
            _invincibleTimer = 0f;
            _comboTimer = 0f;
            _foodTimer = -1f;
            _hazardSteps = 0;
            _boardFlash = 0f;
            _shakeTimer = 0f;
            _shakeStrength = 0f;

            _snake.Clear();
            _snakeSet.Clear();
            _obstacles.Clear();
            _obstacleSet.Clear();
            ClearFloatingLabels();

            _dir = Vector2Int.right;
            _nextDir = Vector2Int.right;

            // Starting body: head at (10, 7) with three cells trailing left to (7, 7), facing
            // right, so the first move goes to (11, 7).
            int startX = GRID_WIDTH / 2;
            int startY = GRID_HEIGHT / 2;
            AddSnake(new Vector2Int(startX, startY));
            AddSnake(new Vector2Int(startX - 1, startY));
            AddSnake(new Vector2Int(startX - 2, startY));
            AddSnake(new Vector2Int(startX - 3, startY));

            // Food is placed after the body is built so it never lands on the snake; the obstacle
            // lists are already empty here.
            SpawnFood();
            HideStatus();

            if (_startBtn != null)
            {
                _startBtn.SetActive(true);
            }
            if (_retryBtn != null)
            {
                _retryBtn.SetActive(false);
            }
            if (_gameOverText != null)
            {
                _gameOverText.gameObject.SetActive(false);
            }
            if (_winningsText != null)
            {
                _winningsText.gameObject.SetActive(false);
            }

            UpdateModeText();
            UpdateHud();
            RenderGrid();
        }

        /// <summary>
        /// Resets all run state and the board, then starts a 3-second countdown; Update moves the
        /// snake only after the countdown ends. It is called by both the start and retry buttons,
        /// and by Space or Return after a game over.
        /// </summary>
        private static void StartGame()
        {
            _running = true;
            _paused = false;
            _countdown = false;
            _gameOver = false;
            _payoutSent = false;

            _score = 0;
            _level = 1;
            _combo = 0;
            _earned = 0;
            _moveTimer = 0f;
            _baseInterval = START_INTERVAL;
            _speedBoostTimer = 0f;
            _invincibleTimer = 0f;
            _comboTimer = 0f;
            _foodTimer = -1f;
            _hazardSteps = 0;
            _boardFlash = 0f;
            _shakeTimer = 0f;
            _shakeStrength = 0f;

            _snake.Clear();
            _snakeSet.Clear();
            _obstacles.Clear();
            _obstacleSet.Clear();
            ClearFloatingLabels();

            _dir = Vector2Int.right;
            _nextDir = Vector2Int.right;

            int startX = GRID_WIDTH / 2;
            int startY = GRID_HEIGHT / 2;
            AddSnake(new Vector2Int(startX, startY));
            AddSnake(new Vector2Int(startX - 1, startY));
            AddSnake(new Vector2Int(startX - 2, startY));
            AddSnake(new Vector2Int(startX - 3, startY));

            SpawnFood();

            if (_startBtn != null)
            {
                _startBtn.SetActive(false);
            }
            if (_retryBtn != null)
            {
                _retryBtn.SetActive(false);
            }
            if (_gameOverText != null)
            {
                _gameOverText.gameObject.SetActive(false);
            }
            if (_winningsText != null)
            {
                _winningsText.gameObject.SetActive(false);
            }

            StartCountdown(3f, "GET READY");

            UpdateHud();
            RenderGrid();

            DabLogger.Info(DabLogger.LogModule.GAMES, "Snake started | mode=" + ModeName());
        }

        /// <summary>
        /// Sets the countdown flag and a timer of at least one second, and shows the label with the
        /// whole seconds left; 2.3 s shows 3. On the next frame Update replaces the text with just
        /// the number.
        /// </summary>
        private static void StartCountdown(float seconds, string label)
        {
            _countdown = true;
            _countdownTimer = Mathf.Max(1f, seconds);
            ShowStatus(
                label + "\n" + Mathf.CeilToInt(_countdownTimer),
                new Color(1f, 0.88f, 0.30f),
                new Color(0.02f, 0.03f, 0.04f, 0.72f),
                -1f
            );
        }

        /// <summary>
        /// Bound to the X button. Stops play and hides the modal like Hide, but also calls the
        /// close callback. Neither method runs EndGame.
        /// </summary>
        private static void CloseGame()
        {
            _running = false;
            _paused = false;
            _countdown = false;
            ClearFloatingLabels();

            if (_modal != null)
            {
                _modal.SetActive(false);
            }
            if (_boardFrameRect != null)
            {
                _boardFrameRect.anchoredPosition = _boardFrameBasePos;
            }

            if (_onClose != null)
            {
                _onClose();
            }
        }

        /// <summary>
        /// Stops play and hides the modal without calling the close callback.
        /// </summary>
        public static void Hide()
        {
            _running = false;
            _paused = false;
            _countdown = false;
            ClearFloatingLabels();
            if (_modal != null)
            {
                _modal.SetActive(false);
            }
            if (_boardFrameRect != null)
            {
                _boardFrameRect.anchoredPosition = _boardFrameBasePos;
            }
        }

        /// <summary>
        /// Per-frame driver that returns at once unless the modal is visible. Effects and the
        /// status timer run in every state. While stopped, only Tab (mode change) is read, plus
        /// Space or Return (restart) after a game over. While paused, only P is handled. During a
        /// countdown the timer counts down and nothing moves.
        /// </summary>
        public static void Update()
        {
            if (!IsModalActive)
            {
                return;
            }

            float dt = Time.unscaledDeltaTime;
            UpdateStatus();
            UpdateBoardFx(dt);
            UpdateFloatingLabels(dt);

            if (!_running)
            {
                if (Input.GetKeyDown(KeyCode.Tab))
                {
                    CycleMode();
                }

                if (_gameOver && (Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return)))
                {
                    StartGame();
                }

                RenderGrid();
                return;
            }

            if (Input.GetKeyDown(KeyCode.P))
            {
                TogglePause();
            }

            if (_paused)
            {
                RenderGrid();
                return;
            }

            if (_countdown)
            {
                _countdownTimer -= dt;
                if (_countdownTimer <= 0f)
                {
                    _countdown = false;
                    HideStatus();
                }
                else
                {
                    ShowStatus(
                        Mathf.CeilToInt(_countdownTimer).ToString(),
                        new Color(1f, 0.88f, 0.30f),
                        new Color(0.02f, 0.03f, 0.04f, 0.72f),
                        -1f
                    );
                }
                RenderGrid();
                return;
            }

            // Input is read before the timers and movement, so a key pressed this frame can shape
            // a move made this frame.
            HandleDirectionInput();

            if (_invincibleTimer > 0f)
            {
                _invincibleTimer = Mathf.Max(0f, _invincibleTimer - dt);
            }

            if (_speedBoostTimer > 0f)
            {
                _speedBoostTimer = Mathf.Max(0f, _speedBoostTimer - dt);
            }

            if (_comboTimer > 0f)
            {
                _comboTimer -= dt;
                // When the combo window runs out, the combo falls back to 0 and the next pickup
                // starts again at 1.
                if (_comboTimer <= 0f)
                {
                    _comboTimer = 0f;
                    _combo = 0;
                }
            }

            if (_foodTimer > 0f)
            {
                _foodTimer -= dt;
                // An expired rare food is replaced at once by a new random food, which may be rare
                // again.
                if (_foodTimer <= 0f)
                {
                    _foodTimer = -1f;
                    SpawnFood();
                    ShowStatus("FOOD EXPIRED", new Color(1f, 0.52f, 0.30f), new Color(0.08f, 0.04f, 0.03f, 0.72f), 0.45f);
                }
            }

            if (_boardFlash > 0f)
            {
                _boardFlash = Mathf.Max(0f, _boardFlash - dt);
            }

            // Allows at most one move per frame. The timer resets to 0 rather than subtracting the
            // interval, so any time past the interval is dropped.
            _moveTimer += dt;
            float interval = CurrentInterval();
            if (_moveTimer >= interval)
            {
                _moveTimer = 0f;
                MoveSnake();
            }

            UpdateHud();
            RenderGrid();
        }

        /// <summary>
        /// Checks keys in the fixed order up, down, left, right and takes only the first one
        /// pressed this frame. A turn straight back along _dir is refused. The check uses the last
        /// move made, so two presses within one tick simply overwrite _nextDir in turn.
        /// </summary>
        private static void HandleDirectionInput()
        {
            if (Input.GetKeyDown(KeyCode.W) || Input.GetKeyDown(KeyCode.UpArrow))
            {
                if (_dir != Vector2Int.down)
                {
                    _nextDir = Vector2Int.up;
                }
            }
            else if (Input.GetKeyDown(KeyCode.S) || Input.GetKeyDown(KeyCode.DownArrow))
            {
                if (_dir != Vector2Int.up)
                {
                    _nextDir = Vector2Int.down;
                }
            }
            else if (Input.GetKeyDown(KeyCode.A) || Input.GetKeyDown(KeyCode.LeftArrow))
            {
                if (_dir != Vector2Int.right)
                {
                    _nextDir = Vector2Int.left;
                }
            }
            else if (Input.GetKeyDown(KeyCode.D) || Input.GetKeyDown(KeyCode.RightArrow))
            {
                if (_dir != Vector2Int.left)
                {
                    _nextDir = Vector2Int.right;
                }
            }
        }

        /// <summary>
        /// Ignored when not running or after a game over. Pausing shows a status message that stays
        /// until unpaused. Resuming runs a 2-second countdown before movement continues.
        /// </summary>
        private static void TogglePause()
        {
            if (!_running || _gameOver)
            {
                return;
            }

            _paused = !_paused;
            if (_paused)
            {
                ShowStatus("PAUSED\nPress P to resume", new Color(0.80f, 0.89f, 1f), new Color(0.02f, 0.04f, 0.08f, 0.74f), -1f);
                return;
            }

            StartCountdown(2f, "RESUME");
        }

        /// <summary>
        /// Advances one cell and resolves the result in a fixed order: wrap or wall first, then
        /// obstacles, then the body, then growing or trimming, and finally the Survival step
        /// counter and the board-full check. Each collision check returns before the body is
        /// changed, so a collision leaves the body as it was.
        /// </summary>
        private static void MoveSnake()
        {
            if (_snake.Count == 0)
            {
                return;
            }

            _dir = _nextDir;

            Vector2Int head = _snake[0];
            Vector2Int next = head + _dir;

            // In Wrap mode, stepping past an edge lands on the opposite edge (x = 20 becomes 0, y
            // = -1 becomes 14), so the wall check is never reached.
            if (_mode == GameMode.Wrap)
            {
                if (next.x < 0)
                {
                    next.x = GRID_WIDTH - 1;
                }
                else if (next.x >= GRID_WIDTH)
                {
                    next.x = 0;
                }

                if (next.y < 0)
                {
                    next.y = GRID_HEIGHT - 1;
                }
                else if (next.y >= GRID_HEIGHT)
                {
                    next.y = 0;
                }
            }
            else if (!Inside(next))
            {
                // An invincible snake bounces: its direction is reversed and the step is skipped,
                // so the head stays put this tick.
                if (_invincibleTimer > 0f)
                {
                    _dir = -_dir;
                    _nextDir = _dir;
                    TriggerShake(0.07f, 2.2f);
                    return;
                }

                TriggerShake(0.14f, 5.8f);
                EndGame(false, "You hit a wall.");
                return;
            }

            int nextKey = Key(next);
            bool eatingFood = next == _foodPos;

            // Obstacles are checked before the body. An invincible snake removes the obstacle from
            // both collections and still goes through the self-collision check for the same cell.
            if (_obstacleSet.Contains(nextKey))
            {
                if (_invincibleTimer > 0f)
                {
                    _obstacleSet.Remove(nextKey);
                    _obstacles.Remove(next);
                    _boardFlash = 0.2f;
                    TriggerShake(0.09f, 3.2f);
                }
                else
                {
                    TriggerShake(0.16f, 6.4f);
                    EndGame(false, "You hit a hazard.");
                    return;
                }
            }

            // Moving onto the current tail is allowed when not eating, because the tail leaves
            // that cell in the same step; a 4-cell snake circling a 2 by 2 square follows its own
            // tail. When eating, the tail stays, so the same move counts as hitting yourself.
            if (_snakeSet.Contains(nextKey))
            {
                Vector2Int tail = _snake[_snake.Count - 1];
                bool tailWillMove = !eatingFood && nextKey == Key(tail);
                if (!tailWillMove)
                {
                    // As with walls, invincibility turns a self hit into a reversal with no move.
                    if (_invincibleTimer > 0f)
                    {
                        _dir = -_dir;
                        _nextDir = _dir;
                        TriggerShake(0.08f, 2.5f);
                        return;
                    }

                    TriggerShake(0.16f, 6.8f);
                    EndGame(false, "You hit yourself.");
                    return;
                }
            }

            // The head is added before the tail is trimmed, so a snake that eats grows by one
            // cell.
            _snake.Insert(0, next);
            _snakeSet.Add(nextKey);

            if (eatingFood)
            {
                ApplyPickup();
                // Level follows score. One large pickup can cross several thresholds, and the loop
                // applies each level's speed step and obstacles in turn. Reaching level 3 adds 1 +
                // 3 / 3 = 2 obstacles in Classic or Wrap, and 2 + 3 / 4 = 2 in Survival.
                int targetLevel = (_score / LEVEL_SCORE_STEP) + 1;
                if (targetLevel > _level)
                {
                    while (_level < targetLevel)
                    {
                        _level += 1;
                        _baseInterval = Mathf.Max(MIN_INTERVAL, _baseInterval - LEVEL_INTERVAL_STEP);
                        AddObstacles(_mode == GameMode.Survival ? (2 + _level / 4) : (1 + (_level / 3)));
                    }

                    _boardFlash = 0.45f;
                    TriggerShake(0.10f, 3.7f);
                    ShowStatus("LEVEL " + _level, new Color(0.96f, 0.86f, 0.28f), new Color(0.10f, 0.08f, 0.03f, 0.70f), 0.7f);
                }
                // New food spawns after the head has moved onto the old spot, so it cannot appear
                // under the new head.
                SpawnFood();
            }
            else
            {
                Vector2Int tail = _snake[_snake.Count - 1];
                _snake.RemoveAt(_snake.Count - 1);
                _snakeSet.Remove(Key(tail));
            }

            // In Survival, an obstacle is added every max(5, 14 − level) steps: every 13 steps at
            // level 1, and every 5 from level 9 on.
            if (_mode == GameMode.Survival)
            {
                _hazardSteps += 1;
                int interval = Mathf.Max(5, 14 - _level);
                if (_hazardSteps >= interval)
                {
                    _hazardSteps = 0;
                    AddObstacles(1);
                }
            }

            // The run ends as a win once at most one of the 300 cells is neither snake nor
            // obstacle.
            int open = GRID_WIDTH * GRID_HEIGHT - (_snake.Count + _obstacles.Count);
            if (open <= 1)
            {
                TriggerShake(0.11f, 4.2f);
                EndGame(true, "Perfect clear.");
            }
        }

        /// <summary>
        /// Scores the current food and converts the points into money. A pickup inside the combo
        /// window raises the combo by one, up to 12; otherwise the combo starts at 1. Either way
        /// the window restarts. The combo bonus is 3 points per step past the first, capped at 30
        /// (reached at combo 11).
        /// </summary>
        private static void ApplyPickup()
        {
            int basePoints = FoodPoints(_foodType);

            if (_comboTimer > 0f)
            {
                _combo = Mathf.Min(_combo + 1, 12);
            }
            else
            {
                _combo = 1;
            }
            _comboTimer = COMBO_WINDOW;

            // Example: a third quick Normal pickup at level 1 gives combo 3, bonus (3 − 1) × 3 = 6
            // and gained 16. The rate is 1.00 + 0.03 = 1.03, so earned is round(16.48) = 16.
            int comboBonus = _combo >= 2 ? Mathf.Min(30, (_combo - 1) * 3) : 0;
            int gained = basePoints + comboBonus;
            _score += gained;

            // The rate starts at the level rate, gains +0.08 for Golden food and up to +0.18 for
            // combos of 3 or more (0.03 per step past 2, reaching the cap at combo 8), then is
            // clamped to 1.00–1.80. A first Golden pickup at level 1 gives 32 × 1.08 = 34.56,
            // rounded to 35.
            float rate = PayoutRate(_level);
            if (_foodType == FoodType.Golden)
            {
                rate += 0.08f;
            }
            if (_combo >= 3)
            {
                rate += Mathf.Min(0.18f, (_combo - 2) * 0.03f);
            }
            rate = Mathf.Clamp(rate, PAYOUT_MIN, PAYOUT_MAX);
            // Every pickup earns at least 1.
            int earned = Mathf.Max(1, Mathf.RoundToInt(gained * rate));
            _earned += earned;
            TriggerShake(0.05f, PAYOUT_MAX);
            // Labels appear at the eaten food's cell because _foodPos has not moved yet; SpawnFood
            // runs after this method returns.
            SpawnFloatingLabel("+$" + earned, _foodPos, new Color(0.36f, 0.95f, 0.52f), 0.82f);
            if (comboBonus > 0)
            {
                SpawnFloatingLabel("+" + comboBonus + " COMBO", _foodPos, new Color(1f, 0.82f, 0.30f), 0.72f);
            }

            switch (_foodType)
            {
                case FoodType.SpeedBoost:
                    // Each speed pickup adds 6 seconds, with the remaining boost capped at 15.
                    _speedBoostTimer = Mathf.Min(15f, _speedBoostTimer + SPEED_BOOST_DURATION);
                    ShowStatus("SPEED BURST", new Color(0.36f, 0.88f, 1f), new Color(0.02f, 0.08f, 0.11f, 0.70f), 0.45f);
                    break;

                case FoodType.Invincible:
                    // Invincibility is set to at least 8 seconds rather than added to, so a second
                    // pickup only refreshes it.
                    _invincibleTimer = Mathf.Max(_invincibleTimer, INVINCIBLE_DURATION);
                    ShowStatus("INVINCIBLE", new Color(0.88f, 0.44f, 1f), new Color(0.08f, 0.03f, 0.10f, 0.70f), 0.55f);
                    break;

                case FoodType.Golden:
                    ShowStatus("+" + gained + " JACKPOT", new Color(1f, 0.86f, 0.25f), new Color(0.12f, 0.09f, 0.03f, 0.70f), 0.4f);
                    break;
                default:
                    if (_combo >= 2)
                    {
                        ShowStatus("COMBO x" + _combo, new Color(1f, 0.78f, 0.28f), new Color(0.10f, 0.06f, 0.03f, 0.64f), 0.35f);
                    }
                    break;
            }
        }

        /// <summary>
        /// Collects every cell not covered by the snake or an obstacle and picks one at random; a
        /// full board ends the run as a win. The type comes from one roll in 0–99: 63 chances for
        /// Normal, 22 for Golden, 10 for SpeedBoost and 5 for Invincible.
        /// </summary>
        private static void SpawnFood()
        {
            List<Vector2Int> free = new List<Vector2Int>();

            for (int x = 0; x < GRID_WIDTH; x++)
            {
                for (int y = 0; y < GRID_HEIGHT; y++)
                {
                    int key = Key(x, y);
                    if (_snakeSet.Contains(key) || _obstacleSet.Contains(key))
                    {
                        continue;
                    }

                    free.Add(new Vector2Int(x, y));
                }
            }

            if (free.Count == 0)
            {
                EndGame(true, "No tile left.");
                return;
            }

            _foodPos = free[UnityEngine.Random.Range(0, free.Count)];

            int roll = UnityEngine.Random.Range(0, 100);
            if (roll < 63)
            {
                _foodType = FoodType.Normal;
            }
            else if (roll < 85)
            {
                _foodType = FoodType.Golden;
            }
            else if (roll < 95)
            {
                _foodType = FoodType.SpeedBoost;
            }
            else
            {
                _foodType = FoodType.Invincible;
            }

            // Only Normal food lasts until eaten; every other type gets the 10-second expiry
            // timer.
            _foodTimer = _foodType == FoodType.Normal ? -1f : RARE_FOOD_LIFETIME;
        }

        /// <summary>
        /// Places up to count obstacles one at a time, rebuilding the free list each time so no
        /// cell is picked twice. Cells under the snake or the food, and cells in the 5 by 5 square
        /// around the head, are skipped; with the head at (10, 7), x 8–12 and y 5–9 are excluded.
        /// Stops early, placing fewer, when no cell qualifies.
        /// </summary>
        private static void AddObstacles(int count)
        {
            if (count <= 0)
            {
                return;
            }

            // Falls back to the board center as the head position when the snake is empty.
            Vector2Int head = _snake.Count > 0 ? _snake[0] : new Vector2Int(GRID_WIDTH / 2, GRID_HEIGHT / 2);

            for (int i = 0; i < count; i++)
            {
                List<Vector2Int> free = new List<Vector2Int>();
                for (int x = 0; x < GRID_WIDTH; x++)
                {
                    for (int y = 0; y < GRID_HEIGHT; y++)
                    {
                        int key = Key(x, y);
                        if (_snakeSet.Contains(key) || _obstacleSet.Contains(key))
                        {
                            continue;
                        }
                        if (x == _foodPos.x && y == _foodPos.y)
                        {
                            continue;
                        }

                        int dx = Mathf.Abs(x - head.x);
                        int dy = Mathf.Abs(y - head.y);
                        if (dx <= 2 && dy <= 2)
                        {
                            continue;
                        }

                        free.Add(new Vector2Int(x, y));
                    }
                }

                if (free.Count == 0)
                {
                    return;
                }

                Vector2Int spot = free[UnityEngine.Random.Range(0, free.Count)];
                int spotKey = Key(spot);
                if (_obstacleSet.Add(spotKey))
                {
                    _obstacles.Add(spot);
                }
            }
        }

        /// <summary>
        /// Marks the run over, saves the high score only when it is beaten, reports earnings once
        /// and switches the UI to the game-over view with the retry button. A win shows PERFECT
        /// CLEAR even when it is also a new high score.
        /// </summary>
        private static void EndGame(bool win, string reason)
        {
            TriggerShake(win ? 0.10f : 0.16f, win ? 4.2f : 7.0f);
            _running = false;
            _paused = false;
            _countdown = false;
            _gameOver = true;

            // A tie with the old best does not count as a new high score.
            bool isNewHigh = _score > _highScore;
            if (isNewHigh)
            {
                _highScore = _score;
                SaveHighScore();
            }

            // The callback fires only when something was earned and has not already been reported
            // this run.
            if (!_payoutSent && _earned > 0)
            {
                _payoutSent = true;
                if (_onGameEnd != null)
                {
                    _onGameEnd(_earned, "Snake");
                }
            }

            if (_gameOverText != null)
            {
                if (win)
                {
                    _gameOverText.text = "PERFECT CLEAR";
                    _gameOverText.color = new Color(1f, 0.86f, 0.24f);
                }
                else if (isNewHigh)
                {
                    _gameOverText.text = "NEW HIGH SCORE: " + _score;
                    _gameOverText.color = new Color(1f, 0.86f, 0.24f);
                }
                else
                {
                    _gameOverText.text = "RUN OVER  |  SCORE " + _score;
                    _gameOverText.color = new Color(1f, 0.36f, 0.36f);
                }
                _gameOverText.gameObject.SetActive(true);
            }

            if (_winningsText != null)
            {
                // N0 adds group separators, so 12345 shows as 12,345 under an English culture.
                _winningsText.text = _earned > 0 ? "+$" + _earned.ToString("N0") + " added to pending winnings" : "No winnings this run";
                _winningsText.color = _earned > 0 ? new Color(0.36f, 0.94f, 0.46f) : new Color(0.78f, 0.78f, 0.78f);
                _winningsText.gameObject.SetActive(true);
            }

            if (_retryBtn != null)
            {
                _retryBtn.SetActive(true);
            }
            if (_startBtn != null)
            {
                _startBtn.SetActive(false);
            }

            // This status has no duration, so it stays until the next start or preview hides it.
            ShowStatus((win ? "Victory" : "Game Over") + "\n" + reason, new Color(1f, 0.90f, 0.35f), new Color(0.04f, 0.04f, 0.04f, 0.76f), -1f);
            UpdateHud();
            RenderGrid();

            DabLogger.Info(DabLogger.LogModule.GAMES,
                "Snake ended | score=" + _score + " earned=" + _earned + " level=" + _level + " mode=" + ModeName());
        }

        /// <summary>
        /// Repaints all 300 cells on every call, in layers: the checkerboard base (tinted while the
        /// board flash is on), then obstacles, then food, then the snake, so each later layer
        /// overwrites earlier ones on the same cell. Cell scales are reset to 1 first, so only the
        /// food, head and tail cells end up resized. Returns early before Show has built the grid.
        /// </summary>
        private static void RenderGrid()
        {
            if (_cellImgs == null)
            {
                return;
            }

            float t = Time.unscaledTime;
            float boardPulse = 0.5f + 0.5f * Mathf.Sin(t * 2.1f);
            bool flashActive = _boardFlash > 0f;

            for (int x = 0; x < GRID_WIDTH; x++)
            {
                for (int y = 0; y < GRID_HEIGHT; y++)
                {
                    Image img = _cellImgs[x, y];
                    if (img == null)
                    {
                        continue;
                    }

                    Color c = BaseCellColor(x, y);
                    if (flashActive)
                    {
                        c = Color.Lerp(c, new Color(0.22f, 0.12f, 0.07f, 1f), 0.2f * boardPulse);
                    }
                    img.color = c;

                    if (_cells[x, y] != null)
                    {
                        _cells[x, y].transform.localScale = Vector3.one;
                    }
                }
            }

            float obstaclePulse = 0.5f + 0.5f * Mathf.Sin(t * 5.8f);

            foreach (Vector2Int obstacle in _obstacles)
            {
                if (!Inside(obstacle))
                {
                    continue;
                }
                Image img = _cellImgs[obstacle.x, obstacle.y];
                if (img == null)
                {
                    continue;
                }
                img.color = Color.Lerp(new Color(0.45f, 0.16f, 0.16f, 1f), new Color(0.68f, 0.26f, 0.20f, 1f), obstaclePulse * 0.45f);
            }

            if (Inside(_foodPos))
            {
                Image img = _cellImgs[_foodPos.x, _foodPos.y];
                GameObject cell = _cells[_foodPos.x, _foodPos.y];
                if (img != null)
                {
                    float foodPulse = 0.7f + 0.3f * Mathf.Sin(t * 8.5f);
                    // During the last 2.2 seconds of a timed food, the color is skipped on
                    // alternate sine half-cycles, so the cell blinks to the board color while the
                    // size pulse continues.
                    bool lowTimeBlink = _foodTimer > 0f && _foodTimer < 2.2f && Mathf.Sin(t * 18f) > 0f;
                    if (!lowTimeBlink)
                    {
                        Color baseColor = FoodColor(_foodType);
                        img.color = Color.Lerp(baseColor, Color.white, foodPulse * 0.28f);
                    }
                    if (cell != null)
                    {
                        cell.transform.localScale = Vector3.one * (1f + 0.11f * foodPulse);
                    }
                }
            }

            for (int i = 0; i < _snake.Count; i++)
            {
                Vector2Int s = _snake[i];
                if (!Inside(s))
                {
                    continue;
                }

                Image img = _cellImgs[s.x, s.y];
                GameObject cell = _cells[s.x, s.y];
                if (img == null)
                {
                    continue;
                }

                bool head = i == 0;
                bool tail = i == _snake.Count - 1;
                // The wave is phase-shifted 0.55 radians per segment, so brightness ripples down
                // the body.
                float wave = 0.5f + 0.5f * Mathf.Sin(t * 7.5f - (i * 0.55f));
                if (head)
                {
                    if (_invincibleTimer > 0f)
                    {
                        img.color = Color.Lerp(new Color(0.94f, 0.50f, 1f, 1f), new Color(0.58f, 0.72f, 1f, 1f), wave);
                    }
                    else if (_speedBoostTimer > 0f)
                    {
                        img.color = Color.Lerp(new Color(0.40f, 1f, 0.80f, 1f), new Color(0.32f, 1f, 0.56f, 1f), wave);
                    }
                    else
                    {
                        img.color = Color.Lerp(new Color(0.36f, 1f, 0.42f, 1f), new Color(0.23f, 0.90f, 0.30f, 1f), wave);
                    }

                    if (cell != null)
                    {
                        cell.transform.localScale = Vector3.one * (1.08f + 0.08f * wave);
                    }
                    continue;
                }

                // lifePct runs from near 0 just behind the head to 1 at the tail, darkening the
                // body toward the tail. With 5 cells, segment 2 has lifePct 0.5. The max keeps a
                // one-cell snake from dividing by zero.
                float denom = Mathf.Max(1, _snake.Count - 1);
                float lifePct = Mathf.Clamp01(i / denom);

                if (_invincibleTimer > 0f)
                {
                    Color a = new Color(0.60f, 0.30f, 0.72f, 1f);
                    Color b = new Color(0.44f, 0.22f, 0.58f, 1f);
                    img.color = Color.Lerp(a, b, (lifePct * 0.9f) + (wave * 0.1f));
                }
                else
                {
                    Color a = new Color(0.16f, 0.80f, 0.25f, 1f);
                    Color b = new Color(0.09f, 0.54f, 0.17f, 1f);
                    img.color = Color.Lerp(a, b, (lifePct * 0.88f) + (wave * 0.12f));
                }

                if (tail && cell != null)
                {
                    cell.transform.localScale = Vector3.one * 0.94f;
                }
            }
        }

        /// <summary>
        /// Refreshes every HUD text from the current state. The rate shown is the level rate only,
        /// without the Golden and combo bonuses added in ApplyPickup. The null checks let it run
        /// before Show.
        /// </summary>
        private static void UpdateHud()
        {
            float rate = PayoutRate(_level);

            if (_scoreText != null)
            {
                _scoreText.text = "Score: " + _score.ToString("N0");
            }
            if (_levelText != null)
            {
                _levelText.text = "Level: " + _level;
            }
            if (_highText != null)
            {
                _highText.text = "High: " + _highScore.ToString("N0");
            }
            if (_comboText != null)
            {
                // A combo of 0 shows as x1.
                _comboText.text = "Combo: x" + Mathf.Max(1, _combo);
            }
            if (_earnedText != null)
            {
                _earnedText.text = "Earned: $" + _earned.ToString("N0");
            }
            if (_speedText != null)
            {
                // Speed is relative to level 1: at level 6 the interval is 0.12 and the speed
                // reads 1.42x.
                float speed = START_INTERVAL / Mathf.Max(0.001f, CurrentInterval());
                _speedText.text = "Speed: " + speed.ToString("0.00") + "x";
            }
            if (_rateText != null)
            {
                _rateText.text = "Rate: $" + rate.ToString("0.00") + "/pt";
            }

            UpdateModeText();
        }

        /// <summary>
        /// Replaces any status message already shown. A negative duration keeps the panel up until
        /// HideStatus. Otherwise it hides after at least 0.08 s, which UpdateStatus checks each
        /// frame in unscaled time.
        /// </summary>
        private static void ShowStatus(string message, Color textColor, Color panelColor, float duration)
        {
            if (_statusPanel == null || _statusText == null)
            {
                return;
            }

            _statusText.text = message;
            _statusText.color = textColor;

            Image panel = _statusPanel.GetComponent<Image>();
            if (panel != null)
            {
                panel.color = panelColor;
            }

            _statusPanel.SetActive(true);
            _statusPanel.transform.SetAsLastSibling();
            _statusHideAt = duration < 0f ? -1f : (Time.unscaledTime + Mathf.Max(0.08f, duration));
        }

        private static void HideStatus()
        {
            if (_statusPanel != null)
            {
                _statusPanel.SetActive(false);
            }
            _statusHideAt = -1f;
        }

        /// <summary>
        /// Hides the panel once its hide time has passed; does nothing for messages shown with no
        /// time limit.
        /// </summary>
        private static void UpdateStatus()
        {
            if (_statusPanel == null || !_statusPanel.activeSelf)
            {
                return;
            }

            if (_statusHideAt < 0f)
            {
                return;
            }

            if (Time.unscaledTime >= _statusHideAt)
            {
                HideStatus();
            }
        }

        /// <summary>
        /// Ignored during a run, so the mode can change only between runs. It cycles Classic → Wrap
        /// → Survival → Classic.
        /// </summary>
        private static void CycleMode()
        {
            if (_running)
            {
                return;
            }

            switch (_mode)
            {
                case GameMode.Classic:
                    _mode = GameMode.Wrap;
                    break;
                case GameMode.Wrap:
                    _mode = GameMode.Survival;
                    break;
                default:
                    _mode = GameMode.Classic;
                    break;
            }

            UpdateModeText();
            ShowStatus("Mode: " + ModeName(), new Color(0.78f, 0.87f, 1f), new Color(0.03f, 0.05f, 0.10f, 0.66f), 0.7f);
            RenderGrid();
        }

        private static void UpdateModeText()
        {
            string mode = ModeName();
            if (_modeText != null)
            {
                _modeText.text = "Mode: " + mode;
            }
            if (_modeBtnText != null)
            {
                _modeBtnText.text = "MODE: " + mode.ToUpperInvariant();
            }
        }

        private static string ModeName()
        {
            switch (_mode)
            {
                case GameMode.Wrap:
                    return "Wrap";
                case GameMode.Survival:
                    return "Survival";
                default:
                    return "Classic";
            }
        }

        /// <summary>
        /// True for cells with x in 0–19 and y in 0–14.
        /// </summary>
        private static bool Inside(Vector2Int p)
        {
            return p.x >= 0 && p.x < GRID_WIDTH && p.y >= 0 && p.y < GRID_HEIGHT;
        }

        /// <summary>
        /// Row-major index: (3, 2) maps to 2 × 20 + 3 = 43. It is unique only for cells inside the
        /// board, which is why MoveSnake wraps or wall-checks before computing a key.
        /// </summary>
        private static int Key(Vector2Int p)
        {
            return p.y * GRID_WIDTH + p.x;
        }

        private static int Key(int x, int y)
        {
            return y * GRID_WIDTH + x;
        }

        /// <summary>
        /// Cells outside the board are skipped without notice.
        /// </summary>
        private static void AddSnake(Vector2Int p)
        {
            if (!Inside(p))
            {
                return;
            }
            _snake.Add(p);
            _snakeSet.Add(Key(p));
        }

        /// <summary>
        /// Base points before the combo bonus: Golden is worth 32, against 10 for Normal.
        /// </summary>
        private static int FoodPoints(FoodType t)
        {
            switch (t)
            {
                case FoodType.Golden:
                    return 32;
                case FoodType.SpeedBoost:
                    return 12;
                case FoodType.Invincible:
                    return 14;
                default:
                    return 10;
            }
        }

        /// <summary>
        /// Clamps the level to 1–12 and maps it linearly onto 1.00–1.80. Level 5 gives 1 + 0.8 × 4
        /// / 11 ≈ 1.29, and every level from 12 up gives 1.80.
        /// </summary>
        private static float PayoutRate(int level)
        {
            float t = Mathf.InverseLerp(1f, 12f, Mathf.Clamp(level, 1, 12));
            return Mathf.Lerp(PAYOUT_MIN, PAYOUT_MAX, t);
        }

        /// <summary>
        /// Applies the boost multiplier, then clamps to 0.07–0.17. At level 11 a boost therefore
        /// stays at 0.07, even though 0.07 × 0.72 would be lower.
        /// </summary>
        private static float CurrentInterval()
        {
            float value = _baseInterval;
            if (_speedBoostTimer > 0f)
            {
                value *= SPEED_BOOST_MULTIPLIER;
            }
            return Mathf.Clamp(value, MIN_INTERVAL, START_INTERVAL);
        }

        /// <summary>
        /// Checkerboard: cells whose x + y is odd are slightly lighter.
        /// </summary>
        private static Color BaseCellColor(int x, int y)
        {
            bool alt = ((x + y) & 1) != 0;
            return alt
                ? new Color(0.075f, 0.13f, 0.09f, 1f)
                : new Color(0.060f, 0.105f, 0.075f, 1f);
        }

        private static Color FoodColor(FoodType t)
        {
            switch (t)
            {
                case FoodType.Golden:
                    return new Color(1.00f, 0.78f, 0.20f, 1f);
                case FoodType.SpeedBoost:
                    return new Color(0.22f, 0.84f, 1f, 1f);
                case FoodType.Invincible:
                    return new Color(0.84f, 0.36f, 1f, 1f);
                default:
                    return new Color(1.00f, 0.33f, 0.33f, 1f);
            }
        }

        /// <summary>
        /// Rewrites the per-user scores file while keeping other entries. Existing key=value lines
        /// are read into a dictionary, the SnakeHighScore entry is replaced, and all entries are
        /// written back. Lines without exactly one '=' or without an integer value are not carried
        /// over. Returns without saving when no user is set; errors are logged and swallowed.
        /// </summary>
        public static void SaveHighScore()
        {
            try
            {
                if (string.IsNullOrEmpty(_currentUser))
                {
                    return;
                }

                string gameFile = AccountPaths.GameFile(AccountPaths.UserDir(_currentUser), "game_scores.txt");

                Dictionary<string, int> scores = new Dictionary<string, int>();
                if (File.Exists(gameFile))
                {
                    string[] lines = File.ReadAllLines(gameFile);
                    foreach (string line in lines)
                    {
                        string[] parts = line.Split('=');
                        if (parts.Length == 2 && int.TryParse(parts[1].Trim(), out int val))
                        {
                            scores[parts[0].Trim()] = val;
                        }
                    }
                }

                scores["SnakeHighScore"] = _highScore;

                List<string> outLines = new List<string>();
                foreach (var kvp in scores)
                {
                    outLines.Add(kvp.Key + "=" + kvp.Value);
                }
                File.WriteAllLines(gameFile, outLines.ToArray());
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.GAMES, "Failed to save snake high score: " + ex.Message);
            }
        }

        /// <summary>
        /// Resets the score to 0, then takes the first line whose key matches SnakeHighScore
        /// (ignoring case) and whose value parses as an integer. With no user or no file, the score
        /// stays 0.
        /// </summary>
        public static void LoadHighScore()
        {
            _highScore = 0;
            try
            {
                if (string.IsNullOrEmpty(_currentUser))
                {
                    return;
                }

                string gameFile = AccountPaths.GameFile(AccountPaths.UserDir(_currentUser), "game_scores.txt");
                if (File.Exists(gameFile))
                {
                    string[] lines = File.ReadAllLines(gameFile);
                    foreach (string line in lines)
                    {
                        string[] parts = line.Split('=');
                        if (parts.Length == 2 &&
                            parts[0].Trim().Equals("SnakeHighScore", StringComparison.OrdinalIgnoreCase) &&
                            int.TryParse(parts[1].Trim(), out int val))
                        {
                            _highScore = val;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A load failure leaves the high score at 0.
                DabLogger.Minor(DabLogger.LogModule.GAMES, "Failed to load snake high score: " + ex.Message);
            }
        }
    }
}

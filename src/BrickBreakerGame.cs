/*
 * Runs a complete brick breaker game as static state driven by a per-frame Update call. Show
 * builds the modal UI through caller-supplied box and text factories, the start button calls
 * StartNewGame, and Update then advances paddle, balls, lasers, falling drops, timed effects,
 * shake and particles until the lives run out. Every position is a fraction of the playfield,
 * applied by stretching anchors, and most collections are parallel lists that must stay
 * index-aligned. Level data lives in column-by-row arrays that GenerateLevel fills and the
 * collision, laser and explosion code consume, each repeating the same brick geometry. Initialize
 * loads the user's stats, which the Best label and GameOver build on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace DradeNor
{
    /// <summary>
    /// Brick Breaker game - classic brick breaker with power-ups, negative effects,
    /// screen shake, particle effects, falling power-up drops with timers,
    /// level progression, score tracking, and lifetime stats.
    /// </summary>
    public static class BrickBreakerGame
    {
        #region Constants

        /// <summary>
        /// Every position and size below is a fraction of the playfield (0 to 1 on each axis, with
        /// y growing upward), because SetAnchors places elements by anchors alone; speeds are
        /// fractions per second. The grid is MAX_COLS by MAX_ROWS cells, and all brick arrays are
        /// sized from these two values.
        /// </summary>
        private const int MAX_COLS = 10;
        private const int MAX_ROWS = 8;
        private const float POWERUP_FALL_SPEED = 0.15f;
        /// <summary>
        /// Half the side of a falling drop: a drop spans px ± POWERUP_SIZE, and the same
        /// half-extent is used when testing a catch against the paddle.
        /// </summary>
        private const float POWERUP_SIZE = 0.016f;
        private const float LASER_SPEED = 0.6f;
        /// <summary>
        /// LASER_WIDTH is a half-width around the shot's x, while LASER_HEIGHT is the full height
        /// drawn upward from the shot's y.
        /// </summary>
        private const float LASER_WIDTH = 0.005f;
        private const float LASER_HEIGHT = 0.015f;
        /// <summary>
        /// Seconds between shots, which limits laser fire to at most four shots per second.
        /// </summary>
        private const float LASER_COOLDOWN_TIME = 0.25f;
        /// <summary>
        /// Seconds a bonus round lasts before BonusRoundTimeUp advances the level without the clear
        /// bonus.
        /// </summary>
        private const float BONUS_ROUND_TIME = 30f;
        private const float SHIELD_Y = 0.025f;
        /// <summary>
        /// Half the ball's side: the ball is drawn and collided as the square x ± BALL_SIZE, y ±
        /// BALL_SIZE, and the physics sub-step length is derived from it.
        /// </summary>
        private const float BALL_SIZE = 0.013f;
        private const float PADDLE_BASE_W = 0.12f;
        private const float PADDLE_H = 0.018f;
        /// <summary>
        /// PADDLE_Y is the paddle's bottom edge and PADDLE_H its height, so the paddle top sits at
        /// 0.058; a waiting ball is placed at 0.076, just above it.
        /// </summary>
        private const float PADDLE_Y = 0.04f;
        /// <summary>
        /// At 0.8 per second the paddle crosses the full width in 1.25 s.
        /// </summary>
        private const float PADDLE_SPEED = 0.8f;
        /// <summary>
        /// Each level after the first adds 0.05 to the ball speed until MAX_BALL_SPEED, which is
        /// reached at level 15 (0.5 + 14 × 0.05 = 1.2).
        /// </summary>
        private const float BASE_BALL_SPEED = 0.5f;
        private const float MAX_BALL_SPEED = 1.2f;
        /// <summary>
        /// Explosive bricks trigger 1.5 times this intensity, and UpdateScreenShake scales the
        /// resulting offset by 100 before applying it.
        /// </summary>
        private const float SHAKE_INTENSITY = 0.008f;
        private const float SHAKE_DECAY = 8f;
        /// <summary>
        /// SpawnParticles stops creating particles once 50 exist. PARTICLE_LIFETIME is also the
        /// divisor that shrinks and fades each particle to nothing.
        /// </summary>
        private const int MAX_PARTICLES = 50;
        private const float PARTICLE_LIFETIME = 0.6f;
        private const float PARTICLE_SIZE = 0.006f;

        #endregion

        #region Enums

        /// <summary>
        /// None marks an empty cell and is the value every grid loop skips. Indestructible bricks
        /// bounce the ball but are never counted in _bricksRemaining, so a level is cleared without
        /// breaking them.
        /// </summary>
        private enum BrickType
        {
            None,
            Standard,
            MultiHit,
            Explosive,
            Indestructible
        }

        /// <summary>
        /// GenerateLevel picks one of these uniformly through Enum.GetValues, so a new member
        /// becomes eligible for drops at once, while CollectPowerup, GetPowerupColor and
        /// GetPowerupLabel need matching cases.
        /// </summary>
        private enum PowerupType
        {
            MultiBall,
            WidePaddle,
            Laser,
            SlowBall,
            ExtraLife,
            Shield,
            MagnetPaddle
        }

        /// <summary>
        /// Penalties take effect the moment their brick breaks; nothing falls for them. Each is
        /// timed through AddTimedEffect and undone by name in DeactivateEffect.
        /// </summary>
        private enum NegativeEffect
        {
            SpeedUp,
            ShrinkPaddle,
            ReverseControls
        }

        /// <summary>
        /// The order must match the patternNames array in GenerateLevel, which is indexed by this
        /// enum's integer value to build the level title.
        /// </summary>
        private enum LayoutPattern
        {
            Random,
            Checkerboard,
            Diamond,
            VShape,
            Pyramid,
            Walls,
            Corridors
        }

        #endregion

        #region Colors

        /// <summary>
        /// One colour per brick row, picked by row % length, so a row keeps its colour across
        /// levels; damaged multi-hit bricks blend toward this colour.
        /// </summary>
        private static readonly Color[] ROW_COLORS = {
            new Color(0.85f, 0.15f, 0.15f),  // Row 0: Red
            new Color(0.85f, 0.45f, 0.1f),   // Row 1: Orange
            new Color(0.85f, 0.75f, 0.1f),   // Row 2: Yellow
            new Color(0.15f, 0.75f, 0.25f),  // Row 3: Green
            new Color(0.2f, 0.35f, 0.85f),   // Row 4: Blue
            new Color(0.5f, 0.2f, 0.7f),     // Row 5: Purple
            new Color(0.7f, 0.15f, 0.5f),    // Row 6: Pink
            new Color(0.2f, 0.7f, 0.7f)      // Row 7: Cyan
        };

        /// <summary>
        /// Base points per row, also picked by row % length: row 0 is worth 5 and row 4 is worth 1.
        /// Multi-hit bricks multiply this by their starting hit count when they break.
        /// </summary>
        private static readonly int[] ROW_VALUES = { 5, 4, 3, 2, 1, 5, 4, 3 };

        private static readonly Color COLOR_GOLD = new Color(1f, 0.84f, 0f);
        private static readonly Color COLOR_MULTIHIT = new Color(0.6f, 0.6f, 0.7f);
        private static readonly Color COLOR_EXPLOSIVE = new Color(1f, 0.5f, 0.1f);
        private static readonly Color COLOR_INDESTRUCTIBLE = new Color(0.3f, 0.3f, 0.35f);
        private static readonly Color COLOR_SHIELD = new Color(0.3f, 0.6f, 1f, 0.6f);

        #endregion

        #region Ball State (Primary)

        /// <summary>
        /// The speed that launches and paddle bounces rescale the primary ball to; timed effects
        /// change it and reset it to _ballBaseSpeed. A ball in flight keeps its own speed until its
        /// next paddle bounce or launch, since only those places rescale velocity.
        /// </summary>
        private static float _ballSpeed = BASE_BALL_SPEED;
        /// <summary>
        /// Per-level speed without effects, raised as levels advance and restored by StartNewGame.
        /// </summary>
        private static float _ballBaseSpeed = BASE_BALL_SPEED;
        /// <summary>
        /// False while the primary ball rests on the paddle waiting for SPACE; LevelComplete also
        /// clears it.
        /// </summary>
        private static bool _ballLaunched = false;
        /// <summary>
        /// Tracks only the primary ball; a false value here costs a life only once no extra ball
        /// remains.
        /// </summary>
        private static bool _ballAlive = true;

        #endregion

        #region Ball State (Extra/Multiball)

        /// <summary>
        /// Extra balls from MultiBall are stored as six parallel lists in which index i describes
        /// the same ball, so every Add and RemoveAt must touch all six together.
        /// </summary>
        private static List<float> _extraBallX = new List<float>();
        private static List<float> _extraBallY = new List<float>();
        private static List<float> _extraBallVX = new List<float>();
        private static List<float> _extraBallVY = new List<float>();
        private static List<bool> _extraBallAlive = new List<bool>();
        private static List<GameObject> _extraBallGO = new List<GameObject>();

        #endregion

        #region Paddle State

        /// <summary>
        /// Paddle centre x, clamped to [_paddleW / 2, 1 − _paddleW / 2] whenever a move key is
        /// held.
        /// </summary>
        private static float _paddleX = 0.5f;
        /// <summary>
        /// Full paddle width: 0.12 at base, 0.18 with WidePaddle, 0.072 with ShrinkPaddle.
        /// </summary>
        private static float _paddleW = PADDLE_BASE_W;
        private static bool _magnetActive = false;
        /// <summary>
        /// While true the primary ball rides the paddle at _ballStuckOffsetX from its centre, and
        /// the next SPACE releases it at an angle derived from that offset.
        /// </summary>
        private static bool _ballStuckToPaddle = false;
        private static float _ballStuckOffsetX = 0f;

        #endregion

        #region Brick State

        /// <summary>
        /// Rows in use this level. Every grid scan stops at this count, while the arrays keep their
        /// full MAX_ROWS size.
        /// </summary>
        private static int _brickRows = 5;
        /// <summary>
        /// All brick arrays are indexed [column, row], with row 0 at the top of the grid.
        /// </summary>
        private static BrickType[,] _brickTypes = new BrickType[MAX_COLS, MAX_ROWS];
        /// <summary>
        /// Hits still needed to break each brick; indestructible cells keep 0 and are never
        /// decremented. _brickMaxHits keeps the starting count for colour blending and multi-hit
        /// scoring.
        /// </summary>
        private static int[,] _brickHits = new int[MAX_COLS, MAX_ROWS];
        private static int[,] _brickMaxHits = new int[MAX_COLS, MAX_ROWS];
        private static GameObject[,] _brickObjects = new GameObject[MAX_COLS, MAX_ROWS];
        /// <summary>
        /// Cached components of each brick object, so hits can recolour and relabel without
        /// lookups; both are null for empty cells, and texts are null for bricks without a label.
        /// </summary>
        private static Image[,] _brickImages = new Image[MAX_COLS, MAX_ROWS];
        private static Text[,] _brickTexts = new Text[MAX_COLS, MAX_ROWS];
        /// <summary>
        /// Breakable bricks left; the callers of DestroyBrick trigger LevelComplete when it reaches
        /// zero.
        /// </summary>
        private static int _bricksRemaining = 0;
        private static bool _reverseControls = false;

        #endregion

        #region Power-ups

        /// <summary>
        /// Falling drops as index-aligned parallel lists of position, kind and visual.
        /// </summary>
        private static List<float> _puX = new List<float>();
        private static List<float> _puY = new List<float>();
        private static List<PowerupType> _puType = new List<PowerupType>();
        private static List<GameObject> _puGO = new List<GameObject>();

        /// <summary>
        /// Running timed effects as parallel lists keyed by display name. The name is the lookup
        /// key: AddTimedEffect refreshes a matching entry and DeactivateEffect switches on it, so
        /// the strings must match exactly in both places.
        /// </summary>
        private static List<string> _effectName = new List<string>();
        private static List<float> _effectTime = new List<float>();
        private static List<float> _effectMaxTime = new List<float>();
        private static List<bool> _effectNeg = new List<bool>();
        private static List<GameObject> _effectGO = new List<GameObject>();

        /// <summary>
        /// The shield absorbs one fall: the first ball to reach it bounces and the shield is
        /// removed.
        /// </summary>
        private static bool _shieldActive = false;
        private static GameObject _shieldGO = null;

        // Laser state
        private static List<float> _laserX = new List<float>();
        /// <summary>
        /// Laser shots in flight, index-aligned with _laserX; each stored position is the shot's
        /// bottom centre.
        /// </summary>
        private static List<float> _laserY = new List<float>();
        private static List<GameObject> _laserGO = new List<GameObject>();
        /// <summary>
        /// Set by the Laser drop; while true a SPACE press fires a shot. _laserCooldown counts down
        /// to the next allowed shot.
        /// </summary>
        private static bool _laserActive = false;
        private static float _laserCooldown = 0f;

        // Brick power-up mapping (which bricks drop which powerup)
        private static PowerupType?[,] _brickPowerup;
        /// <summary>
        /// Per-cell drop and penalty set up by GenerateLevel. A cell holds at most one of the two
        /// because the penalty is only rolled when the drop roll fails, and both arrays are
        /// reallocated every level so old entries never carry into a new grid.
        /// </summary>
        private static NegativeEffect?[,] _brickNegative;

        #endregion

        #region Game State

        /// <summary>
        /// _highScore, _highestLevel and the two lifetime counters persist through LoadStats and
        /// SaveStats; the rest are reset for every new game.
        /// </summary>
        private static int _lives = 3;
        private static int _level = 1;
        private static int _score = 0;
        private static int _highScore = 0;
        private static int _highestLevel = 0;
        private static int _lifetimeBricks = 0;
        private static int _lifetimePowerups = 0;
        private static bool _gameRunning = false;
        private static bool _gameOver = false;
        /// <summary>
        /// Each positive timer runs a pause in Update: level complete (1.5 s), life lost (0.5 s)
        /// and level title fade (2 s). The first two freeze all play while they run.
        /// </summary>
        private static float _levelCompleteTimer = 0f;
        private static float _lifeLostTimer = 0f;
        private static float _levelFlashTimer = 0f;
        private static string _levelName = "";

        // Combo system
        private static int _combo = 0;
        /// <summary>
        /// Score multiplier derived from _combo by UpdateComboMultiplier: 1, 2, 3 or 5.
        /// </summary>
        private static float _comboMultiplier = 1f;

        // Bonus round
        private static bool _isBonusRound = false;
        /// <summary>
        /// Seconds left in a bonus round, counted down only while the ball is in flight.
        /// </summary>
        private static float _bonusTimer = 0f;

        #endregion

        #region Screen Shake

        /// <summary>
        /// _shakeTimer counts down from 0.3 s, and _shakeOffset is recomputed every frame from the
        /// fading intensity.
        /// </summary>
        private static float _shakeTimer = 0f;
        private static float _shakeIntensity = 0f;
        private static Vector2 _shakeOffset = Vector2.zero;

        #endregion

        #region Particles

        /// <summary>
        /// Particles as index-aligned lists; _particleColor keeps the base colour so the alpha can
        /// be rewritten every frame.
        /// </summary>
        private static List<float> _particleX = new List<float>();
        private static List<float> _particleY = new List<float>();
        private static List<float> _particleVX = new List<float>();
        private static List<float> _particleVY = new List<float>();
        private static List<float> _particleLife = new List<float>();
        private static List<Color> _particleColor = new List<Color>();
        private static List<GameObject> _particleGO = new List<GameObject>();

        #endregion

        #region Random

        /// <summary>
        /// One generator serves layout, brick types, drops, shake and particles; only the launch
        /// angle uses UnityEngine.Random.
        /// </summary>
        private static System.Random _rng = new System.Random();

        #endregion

        #region UI References

        /// <summary>
        /// References into the modal built by Show. Hide nulls the main objects; the text fields
        /// keep their references, but every writer checks them against null, which Unity reports as
        /// true once the object is destroyed.
        /// </summary>
        private static GameObject _gameModal;
        private static Image _modalBgImage;
        private static GameObject _gameArea;
        private static Image _gameAreaBg;
        private static RectTransform _gameAreaRT;

        // Ball and paddle
        private static GameObject _ballGO;
        private static Image _ballImage;
        private static GameObject _paddleGO;
        private static Image _paddleImage;

        // Texts
        private static Text _scoreText;
        private static Text _highScoreText;
        private static Text _livesText;
        private static Text _levelText;
        private static Text _statusText;
        private static Text _comboText;
        private static Text _levelNameText;
        private static Text _bonusTimerText;
        private static GameObject _startButton;
        private static GameObject _powerupBar;

        /// <summary>
        /// _onGameEnd receives the final score and the game name when a game ends with a positive
        /// score; _onClose runs after Hide when the close button is pressed.
        /// </summary>
        private static Action<int, string> _onGameEnd;
        private static Action _onClose;
        private static string _currentUser;
        private static Font _font;
        /// <summary>
        /// Factories supplied to Show: _createBox is called with a parent and two corner points,
        /// _createText with a parent, text, size, style, alignment and colour.
        /// </summary>
        private static Func<Transform, Vector2, Vector2, GameObject> _createBox;
        private static Func<Transform, string, int, FontStyle, TextAnchor, Color, Text> _createText;

        #endregion

        #region Color/Label Helpers

        /// <summary>
        /// Used for both the falling drop and the dot on its brick, so the player can tell which
        /// drop a brick holds before breaking it.
        /// </summary>
        private static Color GetPowerupColor(PowerupType t)
        {
            switch (t)
            {
                case PowerupType.MultiBall: return new Color(0f, 0.9f, 0.9f);
                case PowerupType.WidePaddle: return new Color(0.2f, 0.8f, 0.2f);
                case PowerupType.Laser: return new Color(0.9f, 0.2f, 0.2f);
                case PowerupType.SlowBall: return new Color(0.3f, 0.5f, 1f);
                case PowerupType.ExtraLife: return COLOR_GOLD;
                case PowerupType.Shield: return new Color(0.4f, 0.7f, 1f);
                case PowerupType.MagnetPaddle: return new Color(0.7f, 0.3f, 0.9f);
                default: return Color.white;
            }
        }

        /// <summary>
        /// Single-letter label drawn on a falling drop.
        /// </summary>
        private static string GetPowerupLabel(PowerupType t)
        {
            switch (t)
            {
                case PowerupType.MultiBall: return "M";
                case PowerupType.WidePaddle: return "W";
                case PowerupType.Laser: return "L";
                case PowerupType.SlowBall: return "S";
                case PowerupType.ExtraLife: return "+";
                case PowerupType.Shield: return "D";
                case PowerupType.MagnetPaddle: return "G";
                default: return "?";
            }
        }

        private static Color GetNegativeColor(NegativeEffect e)
        {
            switch (e)
            {
                case NegativeEffect.SpeedUp: return new Color(1f, 0.3f, 0f);
                case NegativeEffect.ShrinkPaddle: return new Color(0.8f, 0f, 0.4f);
                case NegativeEffect.ReverseControls: return new Color(0.6f, 0f, 0.6f);
                default: return Color.red;
            }
        }

        /// <summary>
        /// Short penalty name shown in the status text followed by an exclamation mark.
        /// </summary>
        private static string GetNegativeName(NegativeEffect e)
        {
            switch (e)
            {
                case NegativeEffect.SpeedUp: return "Speed Up";
                case NegativeEffect.ShrinkPaddle: return "Shrink";
                case NegativeEffect.ReverseControls: return "Reverse";
                default: return "?";
            }
        }

        #endregion

        #region Public API

        /// <summary>Is the game modal currently active?</summary>
        public static bool IsModalActive => _gameModal != null && _gameModal.activeSelf;

        /// <summary>
        /// Initialize with user context and callbacks.
        /// </summary>
        public static void Initialize(string user, Font font, Action<int, string> onGameEnd, Action onClose, Func<string> unused)
        {
            // LoadStats builds the stats path from _currentUser, so the user has to be stored
            // before the call; the values it loads feed the Best label that Show draws.
            _currentUser = user;
            _font = font;
            _onGameEnd = onGameEnd;
            _onClose = onClose;
            LoadStats();
        }

        /// <summary>Returns the high score.</summary>
        public static int GetHighScore()
        {
            // Holds the loaded value until a game over beats it.
            return _highScore;
        }

        #endregion

        #region Show / Hide

        /// <summary>
        /// Shows the brick breaker game modal.
        /// </summary>
        public static void Show(Transform parent, Font font,
            Func<Transform, Vector2, Vector2, GameObject> createBox,
            Func<Transform, string, int, FontStyle, TextAnchor, Color, Text> createText)
        {
            // Any previous modal and its dynamic objects are torn down first, so calling Show
            // twice leaves a single modal.
            Hide();
            _font = font;
            _createBox = createBox;
            _createText = createText;

            // Create game modal
            _gameModal = createBox(parent, new Vector2(0.1f, 0.03f), new Vector2(0.9f, 0.97f));
            _gameModal.name = "BrickBreakerGameModal";
            // The box may come without an Image, so the background colour is only set when one
            // exists.
            _modalBgImage = _gameModal.GetComponent<Image>();
            if (_modalBgImage != null)
            {
                _modalBgImage.color = new Color(0.04f, 0.04f, 0.06f, 1f);
            }

            // Title
            var title = _createText(_gameModal.transform, "BRICK BREAKER", 22, FontStyle.Bold, TextAnchor.MiddleCenter, COLOR_GOLD);
            var titleRT = title.rectTransform;
            SetAnchors(titleRT, 0.25f, 0.95f, 0.75f, 1f);

            // Close button
            var closeBtn = new GameObject("CloseBtn");
            // The close button is pinned to the top-right corner: anchors and pivot at (1, 1), 40
            // by 40 units, inset 10 units.
            closeBtn.transform.SetParent(_gameModal.transform, false);
            var closeRT = closeBtn.AddComponent<RectTransform>();
            closeRT.anchorMin = new Vector2(1f, 1f);
            closeRT.anchorMax = new Vector2(1f, 1f);
            closeRT.pivot = new Vector2(1f, 1f);
            closeRT.sizeDelta = new Vector2(40f, 40f);
            closeRT.anchoredPosition = new Vector2(-10f, -10f);
            var closeBg = closeBtn.AddComponent<Image>();
            closeBg.color = new Color(0.8f, 0.2f, 0.2f);
            var closeButton = closeBtn.AddComponent<Button>();
            var closeProxy = closeBtn.AddComponent<ButtonActionProxy>();
            // Clicks go through a registered ButtonActionProxy id; the action hides the game
            // before notifying the caller, so _onClose runs with the modal already gone.
            closeProxy.SetId(ButtonActionProxy.Register(() => { Hide(); _onClose?.Invoke(); }));
            closeButton.onClick.AddListener(closeProxy.Invoke);
            var closeTxt = _createText(closeBtn.transform, "X", 20, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(closeTxt.rectTransform, 0f, 0f, 1f, 1f);

            // Score displays at TOP
            _scoreText = _createText(_gameModal.transform, "Score: $0", 14, FontStyle.Bold, TextAnchor.MiddleLeft, Color.white);
            // Score, lives, level, combo and best score share the 0.91–0.95 band, split left to
            // right at 0.28, 0.46, 0.64 and 0.80.
            SetAnchors(_scoreText.rectTransform, 0.05f, 0.91f, 0.28f, 0.95f);

            _livesText = _createText(_gameModal.transform, "Lives: 3", 14, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.9f, 0.3f, 0.3f));
            SetAnchors(_livesText.rectTransform, 0.28f, 0.91f, 0.46f, 0.95f);

            _levelText = _createText(_gameModal.transform, "Level: 1", 14, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.3f, 0.8f, 1f));
            SetAnchors(_levelText.rectTransform, 0.46f, 0.91f, 0.64f, 0.95f);

            _comboText = _createText(_gameModal.transform, "", 13, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(1f, 0.9f, 0.2f));
            SetAnchors(_comboText.rectTransform, 0.64f, 0.91f, 0.8f, 0.95f);

            // The $ after the interpolation marker is a literal character, so the label reads like
            // Best: $1200.
            _highScoreText = _createText(_gameModal.transform, $"Best: ${_highScore}", 12, FontStyle.Normal, TextAnchor.MiddleRight, new Color(0.9f, 0.7f, 0.2f));
            SetAnchors(_highScoreText.rectTransform, 0.8f, 0.91f, 0.95f, 0.95f);

            // Game area fills the remaining space between top bar and bottom
            _gameArea = new GameObject("GameArea");
            _gameArea.transform.SetParent(_gameModal.transform, false);
            _gameAreaRT = _gameArea.AddComponent<RectTransform>();
            // The playfield covers 0.03–0.97 horizontally and 0.04–0.90 vertically of the modal;
            // every game coordinate is a fraction of this rect.
            SetAnchors(_gameAreaRT, 0.03f, 0.04f, 0.97f, 0.90f);
            _gameAreaBg = _gameArea.AddComponent<Image>();
            _gameAreaBg.color = new Color(0.02f, 0.02f, 0.04f);
            // The Mask clips children to the playfield, so shots and drops that move past its
            // edges are hidden until they are removed.
            var mask = _gameArea.AddComponent<Mask>();
            mask.showMaskGraphic = true;

            // Power-up bar at bottom of game area
            _powerupBar = new GameObject("PowerupBar");
            // Timed-effect pills are parented to this thin strip along the bottom of the playfield
            // (0.005–0.035).
            _powerupBar.transform.SetParent(_gameArea.transform, false);
            var puBarRT = _powerupBar.AddComponent<RectTransform>();
            SetAnchors(puBarRT, 0.02f, 0.005f, 0.98f, 0.035f);

            // Level name flash
            _levelNameText = _createText(_gameArea.transform, "", 20, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(_levelNameText.rectTransform, 0.1f, 0.45f, 0.9f, 0.55f);
            // Hidden until ShowLevelName shows it; Update then fades it out.
            _levelNameText.gameObject.SetActive(false);

            // Bonus round timer
            _bonusTimerText = _createText(_gameArea.transform, "", 24, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(1f, 0.9f, 0.2f));
            SetAnchors(_bonusTimerText.rectTransform, 0.3f, 0.55f, 0.7f, 0.65f);
            _bonusTimerText.gameObject.SetActive(false);

            // Paddle
            _paddleGO = new GameObject("Paddle");
            _paddleGO.transform.SetParent(_gameArea.transform, false);
            // Paddle and ball get their rectangles later, from UpdatePaddlePosition and
            // UpdateBallPosition.
            var paddleRT = _paddleGO.AddComponent<RectTransform>();
            _paddleImage = _paddleGO.AddComponent<Image>();
            _paddleImage.color = Color.white;

            // Ball
            _ballGO = new GameObject("Ball");
            _ballGO.transform.SetParent(_gameArea.transform, false);
            var ballRT = _ballGO.AddComponent<RectTransform>();
            _ballImage = _ballGO.AddComponent<Image>();
            _ballImage.color = new Color(1f, 1f, 0.9f);

            // Status text
            _statusText = _createText(_gameArea.transform, "Press SPACE to launch!", 18, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.7f, 0.7f, 0.7f));
            SetAnchors(_statusText.rectTransform, 0.15f, 0.4f, 0.85f, 0.55f);

            // Start button
            _startButton = new GameObject("StartButton");
            // The start button belongs to the modal rather than the playfield, so the playfield's
            // shake never moves it; GameOver shows it again as PLAY AGAIN.
            _startButton.transform.SetParent(_gameModal.transform, false);
            var startBtnRT = _startButton.AddComponent<RectTransform>();
            SetAnchors(startBtnRT, 0.3f, 0.45f, 0.7f, 0.55f);
            var startBtnBg = _startButton.AddComponent<Image>();
            startBtnBg.color = new Color(0.2f, 0.6f, 0.3f);
            var startTxt = _createText(_startButton.transform, "START GAME", 18, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(startTxt.rectTransform, 0f, 0f, 1f, 1f);
            var startBtn = _startButton.AddComponent<Button>();
            var startProxy = _startButton.AddComponent<ButtonActionProxy>();
            startProxy.SetId(ButtonActionProxy.Register(StartNewGame));
            startBtn.onClick.AddListener(startProxy.Invoke);

            // No game runs until the start button calls StartNewGame, and Update returns early
            // while _gameRunning is false.
            _gameRunning = false;
            _gameOver = false;
        }

        /// <summary>Hide the game modal and clean up.</summary>
        public static void Hide()
        {
            // With both flags false and _gameModal null afterward, Update returns at once until
            // Show and StartNewGame run again.
            _gameRunning = false;
            _gameOver = false;
            // Dynamic objects are destroyed and their lists emptied before the modal goes, so no
            // list keeps references into the destroyed hierarchy.
            CleanupDynamicObjects();
            if (_gameModal != null)
            {
                _gameModal.SetActive(false);
                // SetActive(false) hides the modal and turns IsModalActive false immediately,
                // while Destroy removes it with all its children at the end of the frame.
                UnityEngine.Object.Destroy(_gameModal);
                _gameModal = null;
            }
            _gameArea = null;
            _gameAreaRT = null;
            _ballGO = null;
            _paddleGO = null;
            _startButton = null;
            _powerupBar = null;
            _shieldGO = null;

            // Clear brick references
            if (_brickObjects != null)
            {
                // Bricks were children of the playfield and go with the modal; clearing the cached
                // references leaves GenerateLevel nothing stale to destroy.
                for (int r = 0; r < MAX_ROWS; r++)
                {
                    for (int c = 0; c < MAX_COLS; c++)
                    {
                        _brickObjects[c, r] = null;
                        _brickImages[c, r] = null;
                        _brickTexts[c, r] = null;
                    }
                }
            }
        }

        #endregion

        #region Cleanup

        /// <summary>
        /// Destroys every object created during play (extra balls, drops, effect pills, laser
        /// shots, particles, the shield bar), empties their parallel lists and zeroes the shake.
        /// Bricks, ball and paddle are left to GenerateLevel and Hide.
        /// </summary>
        private static void CleanupDynamicObjects()
        {
            // Clean up extra balls
            for (int i = 0; i < _extraBallGO.Count; i++)
            {
                if (_extraBallGO[i] != null) UnityEngine.Object.Destroy(_extraBallGO[i]);
            }
            _extraBallX.Clear(); _extraBallY.Clear(); _extraBallVX.Clear(); _extraBallVY.Clear();
            _extraBallAlive.Clear(); _extraBallGO.Clear();

            // Clean up power-ups
            for (int i = 0; i < _puGO.Count; i++)
            {
                if (_puGO[i] != null) UnityEngine.Object.Destroy(_puGO[i]);
            }
            _puX.Clear(); _puY.Clear(); _puType.Clear(); _puGO.Clear();

            // Clean up effects
            for (int i = 0; i < _effectGO.Count; i++)
            {
                if (_effectGO[i] != null) UnityEngine.Object.Destroy(_effectGO[i]);
            }
            _effectName.Clear(); _effectTime.Clear(); _effectMaxTime.Clear();
            _effectNeg.Clear(); _effectGO.Clear();

            // Clean up lasers
            for (int i = 0; i < _laserGO.Count; i++)
            {
                if (_laserGO[i] != null) UnityEngine.Object.Destroy(_laserGO[i]);
            }
            _laserX.Clear(); _laserY.Clear(); _laserGO.Clear();

            // Clean up particles
            for (int i = 0; i < _particleGO.Count; i++)
            {
                if (_particleGO[i] != null) UnityEngine.Object.Destroy(_particleGO[i]);
            }
            _particleX.Clear(); _particleY.Clear(); _particleVX.Clear(); _particleVY.Clear();
            _particleLife.Clear(); _particleColor.Clear(); _particleGO.Clear();

            // Reset shake
            _shakeTimer = 0f;
            // With the timer at zero, the next UpdateScreenShake call moves the playfield back to
            // its rest position.
            _shakeIntensity = 0f;
            _shakeOffset = Vector2.zero;

            if (_shieldGO != null)
            {
                UnityEngine.Object.Destroy(_shieldGO);
                _shieldGO = null;
            }
        }

        #endregion

        #region Game Flow

        private static void StartNewGame()
        {
            // Resets score, lives, level, speeds, paddle width, timers, combo and every effect
            // flag to their starting values before anything is rebuilt.
            _score = 0;
            _lives = 3;
            _level = 1;
            _ballBaseSpeed = BASE_BALL_SPEED;
            _ballSpeed = _ballBaseSpeed;
            _paddleW = PADDLE_BASE_W;
            _gameRunning = true;
            _gameOver = false;
            _ballLaunched = false;
            _levelCompleteTimer = 0f;
            _lifeLostTimer = 0f;
            _levelFlashTimer = 0f;
            _combo = 0;
            _comboMultiplier = 1f;
            _isBonusRound = false;
            _bonusTimer = 0f;
            _magnetActive = false;
            _ballStuckToPaddle = false;
            _reverseControls = false;
            _laserActive = false;
            _shieldActive = false;

            // Hiding the start button also uncovers the status text behind it.
            _startButton.SetActive(false);
            // Order matters: leftovers from the previous game are cleared, GenerateLevel builds
            // the grid from the reset _level, then the ball is parked on the paddle and the top
            // bar redrawn.
            CleanupDynamicObjects();
            GenerateLevel();
            ResetBall();
            UpdateUI();

            if (_statusText != null)
            {
                _statusText.text = "Press SPACE to launch!";
                _statusText.color = new Color(0.7f, 0.7f, 0.7f);
            }
        }

        private static void ResetBall()
        {
            // Parks the primary ball above a recentred paddle and drops all extra balls, for a new
            // level or after a lost life. The combo is reset here as well, so a streak never
            // carries over.
            _ballLaunched = false;
            _ballAlive = true;
            _ballStuckToPaddle = false;
            _paddleX = 0.5f;
            _ballX = _paddleX;
            // 0.076 is the paddle top (0.058) plus BALL_SIZE plus a gap of 0.005, so the waiting
            // ball rests just above the paddle.
            _ballY = 0.076f;
            _ballVelX = 0f;
            _ballVelY = 0f;
            _combo = 0;
            _comboMultiplier = 1f;

            // Clean up extra balls
            for (int i = 0; i < _extraBallGO.Count; i++)
            {
                if (_extraBallGO[i] != null) UnityEngine.Object.Destroy(_extraBallGO[i]);
            }
            _extraBallX.Clear(); _extraBallY.Clear(); _extraBallVX.Clear(); _extraBallVY.Clear();
            _extraBallAlive.Clear(); _extraBallGO.Clear();

            // Both are redrawn now because Update returns early through the life-lost pause
            // without moving them, which would otherwise leave them shown at their old places.
            UpdateBallPosition();
            UpdatePaddlePosition();
        }

        private static void LaunchBall()
        {
            // A magnet-held ball is released at an angle set by its place on the paddle: offsets
            // from minus to plus half the width map linearly onto 60°–120°, so the centre gives
            // 90° and a straight-up launch at _ballSpeed. The 45°–135° clamp only matters when the
            // ball's centre was beyond the paddle edge at capture.
            if (_ballStuckToPaddle)
            {
                // Release stuck ball
                _ballStuckToPaddle = false;
                float angle = 60f + ((_ballStuckOffsetX / (_paddleW / 2f) + 1f) * 30f);
                angle = Mathf.Clamp(angle, 45f, 135f);
                float rad = angle * Mathf.Deg2Rad;
                _ballVelX = _ballSpeed * Mathf.Cos(rad);
                _ballVelY = _ballSpeed * Mathf.Sin(rad);
                if (_statusText != null) _statusText.text = "";
                return;
            }

            // A normal launch happens once per reset; Update's gate stops calling this after
            // launch until ResetBall or a magnet capture.
            if (_ballLaunched) return;
            _ballLaunched = true;
            // A random direction within 30° of vertical, always upward because sine is positive
            // across 60°–120°.
            float angleDeg = UnityEngine.Random.Range(60f, 120f);
            float angleRad = angleDeg * Mathf.Deg2Rad;
            _ballVelX = _ballSpeed * Mathf.Cos(angleRad);
            _ballVelY = _ballSpeed * Mathf.Sin(angleRad);
            if (_statusText != null) _statusText.text = "";
        }

        #endregion

        #region Level Generation

        /// <summary>
        /// Builds the next grid: clears the old bricks, sizes the grid and difficulty from _level,
        /// picks a layout pattern, rolls each cell's type and its drop or penalty, then creates the
        /// brick objects and flashes the level name. Every fifth level is a bonus round that
        /// overrides all chances with plain bricks and more drops.
        /// </summary>
        private static void GenerateLevel()
        {
            // Clean up old brick objects
            for (int r = 0; r < MAX_ROWS; r++)
            {
                for (int c = 0; c < MAX_COLS; c++)
                {
                    if (_brickObjects[c, r] != null)
                    {
                        UnityEngine.Object.Destroy(_brickObjects[c, r]);
                        _brickObjects[c, r] = null;
                    }
                    // All MAX_ROWS rows are cleared, not only those in use, since a new game
                    // starts at level 1 with fewer rows than a deep level used.
                    _brickTypes[c, r] = BrickType.None;
                    _brickHits[c, r] = 0;
                    _brickMaxHits[c, r] = 0;
                    _brickImages[c, r] = null;
                    _brickTexts[c, r] = null;
                }
            }

            _brickPowerup = new PowerupType?[MAX_COLS, MAX_ROWS];
            _brickNegative = new NegativeEffect?[MAX_COLS, MAX_ROWS];

            // Integer division adds a row every three levels: levels 1–3 have 5 rows, 4–6 have 6,
            // 7–9 have 7, and from level 10 on there are 8.
            _brickRows = Math.Min(MAX_ROWS, 5 + (_level - 1) / 3);

            // Difficulty scaling
            float emptyChance = Math.Min(0.4f, 0.15f + _level * 0.01f);
            // Chances grow with the level up to their caps. At level 6: empty 0.21, multi-hit
            // 0.17, explosive 0.08, indestructible 0.06 (zero through level 3), penalty 0.06,
            // while the drop chance stays 0.08.
            float multiHitChance = Math.Min(0.4f, 0.05f + _level * 0.02f);
            float explosiveChance = Math.Min(0.15f, 0.02f + _level * 0.01f);
            float indestructibleChance = _level > 3 ? Math.Min(0.12f, 0.02f * (_level - 3)) : 0f;
            float powerupChance = 0.08f;
            float negativeChance = Math.Min(0.08f, 0.03f + _level * 0.005f);

            // Bonus round every 5 levels
            if (_level % 5 == 0)
            {
                _isBonusRound = true;
                _bonusTimer = BONUS_ROUND_TIME;
                // A bonus grid has no empty rolls, no special bricks and no penalties, and doubles
                // the drop chance; Walls and odd Corridors rows still leave gaps because
                // ApplyPattern gives them fixed densities.
                emptyChance = 0f;
                multiHitChance = 0f;
                explosiveChance = 0f;
                indestructibleChance = 0f;
                powerupChance = 0.15f;
                negativeChance = 0f;
                _levelName = "BONUS ROUND!";
                if (_bonusTimerText != null) _bonusTimerText.gameObject.SetActive(true);
            }
            else
            {
                _isBonusRound = false;
                if (_bonusTimerText != null) _bonusTimerText.gameObject.SetActive(false);
            }

            // Determine layout pattern
            var patterns = (LayoutPattern[])Enum.GetValues(typeof(LayoutPattern));
            // The pattern is drawn in bonus rounds too, where it shapes the grid but not the
            // title.
            var pattern = patterns[_rng.Next(patterns.Length)];
            if (!_isBonusRound)
            {
                // Indexed by LayoutPattern's value, so, for example, Walls (value 5) is titled
                // Fortress.
                string[] patternNames = { "Scatter", "Checkmate", "Diamond", "Valley", "Pyramid", "Fortress", "Corridors" };
                _levelName = $"Level {_level} - {patternNames[(int)pattern]}";
            }

            // Generate brick layout
            bool[,] layout = new bool[MAX_COLS, _brickRows];
            // The first pass only decides which cells hold a brick; types, drops and penalties are
            // rolled in the second pass.
            for (int r = 0; r < _brickRows; r++)
            {
                for (int c = 0; c < MAX_COLS; c++)
                {
                    layout[c, r] = ApplyPattern(pattern, c, r, MAX_COLS, _brickRows, emptyChance);
                }
            }

            // Place bricks in data arrays
            _bricksRemaining = 0;
            for (int r = 0; r < _brickRows; r++)
            {
                for (int c = 0; c < MAX_COLS; c++)
                {
                    if (!layout[c, r])
                    {
                        _brickTypes[c, r] = BrickType.None;
                        continue;
                    }

                    // Determine brick type
                    if (_isBonusRound)
                    {
                        _brickTypes[c, r] = BrickType.Standard;
                        _brickHits[c, r] = 1;
                        _brickMaxHits[c, r] = 1;
                        _bricksRemaining++;
                    }
                    else
                    {
                        // One roll picks the type from stacked bands. At level 6: below 0.06
                        // indestructible, below 0.14 explosive, below 0.31 multi-hit, otherwise
                        // standard.
                        float roll = (float)_rng.NextDouble();
                        if (roll < indestructibleChance)
                        {
                            _brickTypes[c, r] = BrickType.Indestructible;
                        }
                        else if (roll < indestructibleChance + explosiveChance)
                        {
                            _brickTypes[c, r] = BrickType.Explosive;
                            _brickHits[c, r] = 1;
                            _brickMaxHits[c, r] = 1;
                            _bricksRemaining++;
                        }
                        else if (roll < indestructibleChance + explosiveChance + multiHitChance)
                        {
                            // Multi-hit bricks need 2 hits through level 10 and 3 after that.
                            int hitsNeeded = _level > 10 ? 3 : 2;
                            _brickTypes[c, r] = BrickType.MultiHit;
                            _brickHits[c, r] = hitsNeeded;
                            _brickMaxHits[c, r] = hitsNeeded;
                            _bricksRemaining++;
                        }
                        else
                        {
                            _brickTypes[c, r] = BrickType.Standard;
                            _brickHits[c, r] = 1;
                            _brickMaxHits[c, r] = 1;
                            _bricksRemaining++;
                        }
                    }

                    // Assign power-up or negative effect to this brick (NON-indestructible only)
                    if (_brickTypes[c, r] != BrickType.Indestructible && _brickTypes[c, r] != BrickType.None)
                    {
                        // Each breakable brick gets a drop with the drop chance or, failing that,
                        // a second independent roll for a penalty; at level 1 a penalty therefore
                        // lands on about 0.92 × 0.035 ≈ 3.2% of bricks.
                        if ((float)_rng.NextDouble() < powerupChance)
                        {
                            var allPowerups = (PowerupType[])Enum.GetValues(typeof(PowerupType));
                            _brickPowerup[c, r] = allPowerups[_rng.Next(allPowerups.Length)];
                        }
                        else if ((float)_rng.NextDouble() < negativeChance)
                        {
                            var allNegatives = (NegativeEffect[])Enum.GetValues(typeof(NegativeEffect));
                            _brickNegative[c, r] = allNegatives[_rng.Next(allNegatives.Length)];
                        }
                    }
                }
            }

            // Safety: if no bricks, force one
            if (_bricksRemaining == 0)
            {
                // When no breakable brick was placed (an empty grid, or only indestructible
                // bricks), one random cell is turned into a standard brick so the level can still
                // be cleared.
                int rndC = _rng.Next(MAX_COLS);
                int rndR = _rng.Next(_brickRows);
                _brickTypes[rndC, rndR] = BrickType.Standard;
                _brickHits[rndC, rndR] = 1;
                _brickMaxHits[rndC, rndR] = 1;
                _bricksRemaining = 1;
            }

            // The data is complete before any object is built; BuildBricksFromData only reads
            // these arrays.
            BuildBricksFromData();
            ShowLevelName();
        }

        /// <summary>
        /// Decides whether cell (c, r) holds a brick. Most patterns first exclude cells by shape
        /// and then fill allowed cells with chance 1 − 0.3 × emptyChance, so the shapes stay nearly
        /// solid.
        /// </summary>
        private static bool ApplyPattern(LayoutPattern p, int c, int r, int cols, int rows, float emptyChance)
        {
            switch (p)
            {
                case LayoutPattern.Random:
                    // Each cell is filled with chance 1 − emptyChance, for example 84% at level 1.
                    return (float)_rng.NextDouble() > emptyChance;

                case LayoutPattern.Checkerboard:
                    // Cells where column plus row is odd are always empty, which gives the
                    // alternating squares.
                    if ((c + r) % 2 != 0) return false;
                    return (float)_rng.NextDouble() > emptyChance * 0.3f;

                case LayoutPattern.Diamond:
                    // A cell is allowed when its normalised Manhattan distance from the grid
                    // centre is at most 1.1. With 10 columns and 5 rows the centre is (4.5, 2), so
                    // corner (0, 0) scores 1 + 1 = 2 and stays empty, while (4, 2) scores about
                    // 0.11.
                    float centerC = (cols - 1) / 2f;
                    float centerR = (rows - 1) / 2f;
                    float dist = Math.Abs(c - centerC) / centerC + Math.Abs(r - centerR) / centerR;
                    if (dist > 1.1f) return false;
                    return (float)_rng.NextDouble() > emptyChance * 0.3f;

                case LayoutPattern.VShape:
                    // Row r allows columns within r of column 5, so row 0 allows only column 5 and
                    // row 4 allows columns 1 to 9.
                    int centerCol = cols / 2;
                    int vDist = Math.Abs(c - centerCol);
                    if (r < vDist) return false;
                    return (float)_rng.NextDouble() > emptyChance * 0.3f;

                case LayoutPattern.Pyramid:
                    // Row r allows columns from mid − (r + 1) to mid + (r + 1): row 0 spans
                    // columns 4–6, and from row 4 on the span covers the whole grid.
                    int mid = cols / 2;
                    int halfWidth = r + 1;
                    if (c < mid - halfWidth || c > mid + halfWidth) return false;
                    return (float)_rng.NextDouble() > emptyChance * 0.3f;

                case LayoutPattern.Walls:
                    // Columns 1, 4 and 7 are near-solid at 90% and the other columns sparse at
                    // 35%, whatever the level.
                    if (c % 3 == 1) return (float)_rng.NextDouble() > 0.1f;
                    return (float)_rng.NextDouble() > 0.65f;

                case LayoutPattern.Corridors:
                    // Even rows fill like the shape patterns, while odd rows keep only 30% of
                    // their cells.
                    if (r % 2 == 0) return (float)_rng.NextDouble() > emptyChance * 0.3f;
                    return (float)_rng.NextDouble() > 0.7f;

                default:
                    return (float)_rng.NextDouble() > emptyChance;
            }
        }

        /// <summary>
        /// Creates one GameObject per non-empty cell using the geometry that the collision, laser,
        /// drop and particle code each recompute: columns 0.094 wide with 0.002 gaps from x 0.02,
        /// rows 0.032 tall with 0.003 gaps downward from y 0.88. Changing any of these numbers
        /// means changing every copy. Without a playfield nothing is built and the data stays as it
        /// is.
        /// </summary>
        private static void BuildBricksFromData()
        {
            if (_gameArea == null) return;

            float brickW = 0.094f;
            float brickH = 0.032f;
            float offsetLeft = 0.02f;
            float topMargin = 0.88f;
            float hGap = 0.002f;
            float vGap = 0.003f;

            for (int row = 0; row < _brickRows; row++)
            {
                for (int col = 0; col < MAX_COLS; col++)
                {
                    if (_brickTypes[col, row] == BrickType.None) continue;

                    var brickGO = new GameObject($"Brick_{col}_{row}");
                    brickGO.transform.SetParent(_gameArea.transform, false);
                    // Column 9 spans x 0.884–0.978; row 0 spans y 0.848–0.88, and row 7 ends at y
                    // 0.603.
                    float bx = offsetLeft + col * (brickW + hGap);
                    float by = topMargin - row * (brickH + vGap);
                    var brickRT = brickGO.AddComponent<RectTransform>();
                    SetAnchors(brickRT, bx, by - brickH, bx + brickW, by);

                    var brickImg = brickGO.AddComponent<Image>();
                    switch (_brickTypes[col, row])
                    {
                        case BrickType.Standard:
                            // Bonus-round bricks are all gold; otherwise standard bricks take
                            // their row colour, and the special kinds use fixed colours.
                            brickImg.color = _isBonusRound ? COLOR_GOLD : ROW_COLORS[row % ROW_COLORS.Length];
                            break;
                        case BrickType.MultiHit:
                            brickImg.color = COLOR_MULTIHIT;
                            break;
                        case BrickType.Explosive:
                            brickImg.color = COLOR_EXPLOSIVE;
                            break;
                        case BrickType.Indestructible:
                            brickImg.color = COLOR_INDESTRUCTIBLE;
                            break;
                    }

                    _brickObjects[col, row] = brickGO;
                    _brickImages[col, row] = brickImg;

                    // Add text for multi-hit bricks (shows remaining hits)
                    if (_brickTypes[col, row] == BrickType.MultiHit)
                    {
                        // Multi-hit bricks show their remaining hits, which the ball and laser
                        // code rewrite on each hit; explosive bricks show a fixed mark.
                        var txtGO = _createText(brickGO.transform, _brickHits[col, row].ToString(), 11, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
                        SetAnchors(txtGO.rectTransform, 0f, 0f, 1f, 1f);
                        _brickTexts[col, row] = txtGO;
                    }
                    else if (_brickTypes[col, row] == BrickType.Explosive)
                    {
                        var txtGO = _createText(brickGO.transform, "!", 12, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(1f, 1f, 0.8f));
                        SetAnchors(txtGO.rectTransform, 0f, 0f, 1f, 1f);
                        _brickTexts[col, row] = txtGO;
                    }

                    // Add colored dot if it has a power-up
                    if (_brickPowerup != null && _brickPowerup[col, row].HasValue && _brickTypes[col, row] != BrickType.Indestructible)
                    {
                        var dotGO = new GameObject("PUDot");
                        dotGO.transform.SetParent(brickGO.transform, false);
                        var dotRT = dotGO.AddComponent<RectTransform>();
                        var dotImg = dotGO.AddComponent<Image>();
                        // Only drops are marked; bricks holding a penalty look like ordinary
                        // bricks.
                        dotImg.color = GetPowerupColor(_brickPowerup[col, row].Value);
                        SetAnchors(dotRT, 0.42f, 0.1f, 0.58f, 0.35f);
                    }
                }
            }
        }

        #endregion

        #region Private Update State (used by Update method)

        /// <summary>
        /// Primary ball position and velocity, passed by ref into UpdateBallPhysics and read by
        /// SpawnExtraBalls to aim the new balls.
        /// </summary>
        private static float _ballX;
        private static float _ballY;
        private static float _ballVelX;
        private static float _ballVelY;

        #endregion

        #region Update Loop

        /// <summary>
        /// Uses Time.deltaTime, so it is meant to run once per frame. Pauses are handled first,
        /// each returning early; then come paddle input, the launch gate, the bonus clock, timed
        /// effects, lasers, ball physics, the ball-death check, drops, shake, particles and finally
        /// the top bar.
        /// </summary>
        public static void Update()
        {
            if (!IsModalActive) return;
            if (!_gameRunning) return;

            float dt = Time.deltaTime;
            // A frame longer than 0.1 s is simulated as 0.1 s, so a stall slows the game rather
            // than moving everything a long way in one step.
            if (dt > 0.1f) dt = 0.1f;

            // Level complete delay
            if (_levelCompleteTimer > 0f)
            {
                // Nothing else updates during the 1.5 s level-complete pause. When it ends the
                // level advances, the speed rises (level 2 gives 0.55), paddle width and the
                // paddle and laser effects reset, and a new grid is built.
                _levelCompleteTimer -= dt;
                if (_levelCompleteTimer <= 0f)
                {
                    _level++;
                    _ballBaseSpeed = Math.Min(MAX_BALL_SPEED, BASE_BALL_SPEED + (_level - 1) * 0.05f);
                    _ballSpeed = _ballBaseSpeed;
                    _paddleW = PADDLE_BASE_W;
                    _magnetActive = false;
                    _reverseControls = false;
                    _laserActive = false;
                    CleanupDynamicObjects();
                    GenerateLevel();
                    ResetBall();
                    UpdateUI();
                    if (_level > _highestLevel) _highestLevel = _level;
                    if (_statusText != null)
                    {
                        _statusText.text = "Press SPACE to launch!";
                        _statusText.color = new Color(0.7f, 0.7f, 0.7f);
                    }
                }
                return;
            }

            // Life lost delay - red flash effect
            if (_lifeLostTimer > 0f)
            {
                // The 0.5 s life-lost pause fades the playfield from dark red back to its normal
                // colour; t runs from 1 down to 0 as the timer drains.
                _lifeLostTimer -= dt;
                if (_gameAreaBg != null)
                {
                    float t = _lifeLostTimer / 0.5f;
                    _gameAreaBg.color = Color.Lerp(new Color(0.02f, 0.02f, 0.04f, 1f), new Color(0.3f, 0.02f, 0.02f, 1f), t);
                }
                if (_lifeLostTimer <= 0f)
                {
                    if (_gameAreaBg != null) _gameAreaBg.color = new Color(0.02f, 0.02f, 0.04f, 1f);
                }
                return;
            }

            // Level name flash fade
            if (_levelFlashTimer > 0f)
            {
                // The title fade does not pause play: alpha stays 1 for the first of its 2
                // seconds, then falls linearly to 0, after which the label is hidden.
                _levelFlashTimer -= dt;
                if (_levelNameText != null)
                {
                    float a = Mathf.Clamp01(_levelFlashTimer / 1f);
                    _levelNameText.color = new Color(1f, 1f, 1f, a);
                    if (_levelFlashTimer <= 0f) _levelNameText.gameObject.SetActive(false);
                }
            }

            // Paddle movement
            HandlePaddleInput(dt);

            // Ball follows the paddle until launched
            if (!_ballLaunched || _ballStuckToPaddle)
            {
                // While waiting for launch or held by the magnet, the ball is glued to the paddle
                // and the frame ends here, so effect timers, the bonus clock, drops, shake and
                // particles all pause until the ball is in flight.
                if (_ballStuckToPaddle)
                {
                    _ballX = _paddleX + _ballStuckOffsetX;
                    _ballY = 0.076f;
                }
                else
                {
                    _ballX = _paddleX;
                    _ballY = 0.076f;
                }
                UpdateBallPosition();

                // The same SPACE press handles a first launch and a magnet release; LaunchBall
                // tells them apart.
                if (Input.GetKeyDown(KeyCode.Space))
                    LaunchBall();
                return;
            }

            // Bonus round timer countdown
            if (_isBonusRound)
            {
                // The bonus clock only runs while the ball moves; running out advances the level
                // without the 100-point clear bonus.
                _bonusTimer -= dt;
                UpdateBonusTimerUI();
                if (_bonusTimer <= 0f)
                {
                    BonusRoundTimeUp();
                    return;
                }
            }

            // Update active power-up effects
            UpdateActiveEffects(dt);

            // Laser firing
            if (_laserActive)
                HandleLaserInput(dt);

            // Update lasers
            UpdateLasers(dt);

            // Ball physics (primary ball)
            if (_ballAlive)
            {
                // This call may mark the primary ball dead or complete the level;
                // UpdateBallPosition then hides the ball object if it died.
                UpdateBallPhysics(ref _ballX, ref _ballY, ref _ballVelX, ref _ballVelY, dt, true);
                UpdateBallPosition();
            }

            // Update all extra balls (multiball)
            for (int i = _extraBallAlive.Count - 1; i >= 0; i--)
            {
                // Dead entries are skipped here and removed later by UpdateExtraBallPositions.
                if (!_extraBallAlive[i]) continue;

                // List elements cannot be passed by ref in C#, so each extra ball is copied into
                // locals, simulated and written back.
                float ebx = _extraBallX[i];
                float eby = _extraBallY[i];
                float evx = _extraBallVX[i];
                float evy = _extraBallVY[i];

                UpdateBallPhysics(ref ebx, ref eby, ref evx, ref evy, dt, false);

                _extraBallX[i] = ebx;
                _extraBallY[i] = eby;
                _extraBallVX[i] = evx;
                _extraBallVY[i] = evy;

                // Check for ball dead (extra ball reaches bottom)
                if (eby - BALL_SIZE < 0f)
                {
                    // UpdateBallPhysics only flags the primary ball on a bottom exit, so extra
                    // balls are flagged here from their final y.
                    _extraBallAlive[i] = false;
                }
            }

            // Dead extra balls must be purged before the death check, because CheckAllBallsDead
            // treats any remaining entry as a living ball.
            UpdateExtraBallPositions();

            // Check if all balls died
            CheckAllBallsDead();

            // Update falling power-ups
            UpdateFallingPowerups(dt);

            // Screen shake decay
            UpdateScreenShake(dt);

            // Particles
            UpdateParticles(dt);

            // UI updates
            UpdateUI();
        }

        #endregion

        #region Paddle Input

        /// <summary>
        /// Moves the paddle at PADDLE_SPEED while an arrow or A/D key is held. The clamps keep the
        /// whole paddle inside the playfield: at base width 0.12 the centre stays within 0.06–0.94.
        /// </summary>
        private static void HandlePaddleInput(float dt)
        {
            bool leftKey = Input.GetKey(KeyCode.LeftArrow) || Input.GetKey(KeyCode.A);
            bool rightKey = Input.GetKey(KeyCode.RightArrow) || Input.GetKey(KeyCode.D);

            if (_reverseControls)
            {
                bool temp = leftKey;
                leftKey = rightKey;
                rightKey = temp;
            }

            if (leftKey)
            {
                _paddleX -= PADDLE_SPEED * dt;
                _paddleX = Mathf.Max(_paddleW / 2f, _paddleX);
            }
            if (rightKey)
            {
                _paddleX += PADDLE_SPEED * dt;
                _paddleX = Mathf.Min(1f - _paddleW / 2f, _paddleX);
            }

            UpdatePaddlePosition();
        }

        #endregion

        #region Ball Physics

        /// <summary>
        /// Updates physics for a single ball with sub-stepping.
        /// </summary>
        private static void UpdateBallPhysics(ref float bx, ref float by, ref float bvx, ref float bvy, float dt, bool isPrimary)
        {
            // Advances one ball through dt in sub-steps so it cannot jump across a brick or the
            // paddle: each step moves about half of BALL_SIZE (0.0065) or less. At speed 0.5 and
            // dt 0.016 that gives 2 steps, at the 0.1 dt cap 8 steps, and very fast balls stop at
            // 20 steps, moving a little more per step.
            float currentSpeed = Mathf.Sqrt(bvx * bvx + bvy * bvy);

            // Sub-step physics: divide time into smaller steps per frame
            int steps = Mathf.Max(1, (int)((currentSpeed * dt) / (BALL_SIZE * 0.5f)) + 1);
            if (steps > 20) steps = 20;
            float stepDt = dt / steps;

            for (int s = 0; s < steps; s++)
            {
                bx += bvx * stepDt;
                by += bvy * stepDt;

                // Wall bounce: left/right
                if (bx - BALL_SIZE < 0f)
                {
                    // Walls reflect by forcing the sign of the velocity instead of negating it, so
                    // a ball still touching a wall on the next step cannot be turned back into it.
                    bx = BALL_SIZE;
                    bvx = Mathf.Abs(bvx);
                }
                if (bx + BALL_SIZE > 1f)
                {
                    bx = 1f - BALL_SIZE;
                    bvx = -Mathf.Abs(bvx);
                }

                // Wall bounce: top
                if (by + BALL_SIZE > 1f)
                {
                    by = 1f - BALL_SIZE;
                    bvy = -Mathf.Abs(bvy);
                }

                // Shield check (blocks bottom exit)
                if (_shieldActive && by - BALL_SIZE < 0.037f)
                {
                    // Check if ball is at shield zone
                    if (by - BALL_SIZE < 0.037f && bvy < 0)
                    {
                        by = 0.05f;
                        // The shield catches a falling ball whose bottom is below 0.037, lifts it
                        // to y 0.05, sends it upward and is used up; rising balls pass through.
                        bvy = Mathf.Abs(bvy);
                        DeactivateShield();
                    }
                }

                // Bottom exit check (only the primary ball is marked dead here)
                if (by - BALL_SIZE < 0f)
                {
                    // Leaving the bottom ends this ball's remaining sub-steps at once, so it
                    // collides with nothing more this frame.
                    if (isPrimary)
                        _ballAlive = false;
                    return; // Stop processing this step
                }

                // Paddle collision check
                if (bvy < 0)
                {
                    // Only falling balls test the paddle, so a ball that has just bounced upward
                    // cannot be caught again on the next step.
                    CheckPaddleCollision(ref bx, ref by, ref bvx, ref bvy, isPrimary);
                }

                // Brick collision check
                CheckBrickCollisionsSubstep(ref bx, ref by, ref bvx, ref bvy);
            }
        }

        /// <summary>
        /// Bounces a falling ball off the paddle when their boxes overlap, steering it by where it
        /// hit and rescaling it to _ballSpeed. For the primary ball it also resets the combo and,
        /// while the magnet is active, captures it.
        /// </summary>
        private static void CheckPaddleCollision(ref float bx, ref float by, ref float bvx, ref float bvy, bool isPrimary)
        {
            float paddleLeft = _paddleX - _paddleW / 2f;
            float paddleRight = _paddleX + _paddleW / 2f;
            float paddleTop = PADDLE_Y + PADDLE_H;

            if (by - BALL_SIZE <= paddleTop &&
                by + BALL_SIZE >= PADDLE_Y &&
                bx + BALL_SIZE >= paddleLeft &&
                bx - BALL_SIZE <= paddleRight)
            {
                by = paddleTop + BALL_SIZE; // Place ball just above the paddle
                bvy = Mathf.Abs(bvy);

                // Angle based on hit position
                float hitPos = (bx - _paddleX) / (_paddleW / 2f); // -1 to 1
                // hitPos is −1 at the left edge, 0 at the centre and +1 at the right edge,
                // slightly beyond for grazes. With _ballSpeed 0.5, a centre hit leaves straight up
                // at 0.5; a right-edge hit with incoming bvy 0.4 gives bvx 0.375, which
                // normalising turns into about (0.34, 0.37).
                bvx = hitPos * _ballSpeed * 0.75f;

                // Normalize velocity to maintain speed
                float currentSpeed = Mathf.Sqrt(bvx * bvx + bvy * bvy);
                if (currentSpeed > 0.001f)
                {
                    // Rescaling restores _ballSpeed whatever the incoming speed was, which is
                    // where slow and speed effects reach a moving ball. A vertical part below 30%
                    // of _ballSpeed is then raised to that floor, which can leave the ball
                    // slightly faster than _ballSpeed.
                    float normFactor = _ballSpeed / currentSpeed;
                    bvx *= normFactor;
                    bvy = Mathf.Abs(bvy) * normFactor;
                }

                // Ensure minimum upward velocity
                if (bvy < _ballSpeed * 0.3f) bvy = _ballSpeed * 0.3f;

                // Reset combo on paddle hit
                if (isPrimary)
                {
                    // Only the primary ball's paddle hits end a streak; extra balls can touch the
                    // paddle without resetting it.
                    _combo = 0;
                    _comboMultiplier = 1f;
                }

                // Magnet paddle: hold ball
                if (_magnetActive && isPrimary)
                {
                    // Capture keeps _ballLaunched true, so Update's gate holds the ball at the
                    // stored offset and LaunchBall takes its release branch. The zeroed velocity
                    // also keeps the ball in place for the remaining sub-steps of this frame.
                    _ballStuckToPaddle = true;
                    _ballStuckOffsetX = bx - _paddleX;
                    bvx = 0f;
                    bvy = 0f;
                    if (_statusText != null)
                    {
                        _statusText.text = "SPACE to release!";
                        _statusText.color = new Color(0.7f, 0.3f, 0.9f);
                    }
                }
            }
        }

        /// <summary>
        /// Resolves at most one brick per sub-step: among all bricks overlapping the ball it picks
        /// the one with the smallest penetration, reflects the ball off the face it crossed, then
        /// damages or destroys that brick and checks whether the level is clear.
        /// </summary>
        private static void CheckBrickCollisionsSubstep(ref float bx, ref float by, ref float bvx, ref float bvy)
        {
            float brickW = 0.094f;
            float brickH = 0.032f;
            float offsetLeft = 0.02f;
            float topMargin = 0.88f;
            float hGap = 0.002f;
            float vGap = 0.003f;

            // Find the overlapping brick with the smallest penetration
            int hitCol = -1;
            int hitRow = -1;
            float bestOverlap = float.MaxValue;

            for (int row = 0; row < _brickRows; row++)
            {
                for (int col = 0; col < MAX_COLS; col++)
                {
                    if (_brickTypes[col, row] == BrickType.None) continue;

                    float x0 = offsetLeft + col * (brickW + hGap);
                    float y0 = topMargin - row * (brickH + vGap) - brickH;
                    float x1 = x0 + brickW;
                    float y1 = y0 + brickH;

                    // Ball AABB check
                    if (bx + BALL_SIZE > x0 && bx - BALL_SIZE < x1 &&
                        by + BALL_SIZE > y0 && by - BALL_SIZE < y1)
                    {
                        // Penetration on each axis is the smaller of the distances the ball would
                        // need to move out of the brick toward either side.
                        float overlapX = Mathf.Min((bx + BALL_SIZE) - x0, x1 - (bx - BALL_SIZE));
                        float overlapY = Mathf.Min((by + BALL_SIZE) - y0, y1 - (by - BALL_SIZE));
                        float minOverlap = Mathf.Min(overlapX, overlapY);
                        if (minOverlap < bestOverlap)
                        {
                            bestOverlap = minOverlap;
                            hitCol = col;
                            hitRow = row;
                        }
                    }
                }
            }

            if (hitCol < 0) return;

            float bx0 = offsetLeft + hitCol * (brickW + hGap);
            float by0 = topMargin - hitRow * (brickH + vGap) - brickH;
            float bx1 = bx0 + brickW;
            float by1 = by0 + brickH;

            // Determine bounce direction
            float overlapLeft = (bx + BALL_SIZE) - bx0;
            float overlapRight = bx1 - (bx - BALL_SIZE);
            float overlapTop = (by + BALL_SIZE) - by0;
            float overlapBottom = by1 - (by - BALL_SIZE);

            float minOverlapX = Mathf.Min(overlapLeft, overlapRight);
            float minOverlapY = Mathf.Min(overlapTop, overlapBottom);

            // The axis with the smaller overlap is taken as the side that was crossed: a ball
            // rising into a brick's underside overlaps it by a sliver vertically but widely
            // horizontally, so bvy flips. The ball is not pushed out; the next sub-step carries it
            // away along the new velocity.
            if (minOverlapX < minOverlapY)
            {
                bvx = -bvx;
            }
            else
            {
                bvy = -bvy;
            }

            // Indestructible bricks just bounce
            if (_brickTypes[hitCol, hitRow] == BrickType.Indestructible)
            {
                // Indestructible bricks have already reflected the ball above and give no damage,
                // score or combo.
                return;
            }

            // Damage the brick
            _brickHits[hitCol, hitRow]--;
            // Only multi-hit bricks survive a hit. Their colour moves from grey toward the row
            // colour as hits drain: with 3 at the start and 2 left the blend is one third of the
            // way.
            if (_brickHits[hitCol, hitRow] > 0)
            {
                // Multi-hit brick still alive - update visuals
                if (_brickImages[hitCol, hitRow] != null)
                {
                    float hitRatio = 1f - ((float)_brickHits[hitCol, hitRow] / (float)_brickMaxHits[hitCol, hitRow]);
                    _brickImages[hitCol, hitRow].color = Color.Lerp(COLOR_MULTIHIT, ROW_COLORS[hitRow % ROW_COLORS.Length], hitRatio);
                }
                if (_brickTexts[hitCol, hitRow] != null)
                {
                    _brickTexts[hitCol, hitRow].text = _brickHits[hitCol, hitRow].ToString();
                }
                // A partial hit counts toward the combo and scores base 1 before multipliers; the
                // full value is paid when the brick finally breaks.
                _combo++;
                UpdateComboMultiplier();
                _score += CalculateScore(hitCol, hitRow, _brickTypes[hitCol, hitRow], true);
                return;
            }

            // Brick destroyed
            var destroyedType = _brickTypes[hitCol, hitRow];
            // The type is read first because DestroyBrick resets the cell to None.
            DestroyBrick(hitCol, hitRow);

            // Handle explosive bricks
            if (destroyedType == BrickType.Explosive)
            {
                // Chain explosions can clear the last bricks, so the level check comes after them.
                ExplodeAdjacentBricks(hitCol, hitRow, 0);
            }

            // Check level complete
            if (_bricksRemaining <= 0)
            {
                LevelComplete();
            }
        }

        #endregion

        #region Brick Destruction

        /// <summary>
        /// Removes one breakable brick and applies every consequence: combo and score, lifetime and
        /// remaining counters, its drop or penalty, particles, shake for explosives and the object
        /// itself. Empty and indestructible cells are ignored, so a second call on the same cell
        /// does nothing.
        /// </summary>
        private static void DestroyBrick(int c, int r)
        {
            if (_brickTypes[c, r] == BrickType.None || _brickTypes[c, r] == BrickType.Indestructible)
                return;

            var brickType = _brickTypes[c, r];

            // Scoring
            _combo++;
            // The combo rises before scoring, so the break that reaches a new tier is already paid
            // at it: the third consecutive break scores double.
            UpdateComboMultiplier();
            _score += CalculateScore(c, r, brickType, false);
            _lifetimeBricks++;
            // Callers check _bricksRemaining after this returns to decide whether the level is
            // complete.
            _bricksRemaining--;

            // Spawn power-up from brick
            if (_brickPowerup != null && _brickPowerup[c, r].HasValue)
            {
                // A drop falls for the player to catch, while a penalty is applied immediately.
                SpawnPowerupDrop(c, r, _brickPowerup[c, r].Value);
            }
            else if (_brickNegative != null && _brickNegative[c, r].HasValue)
            {
                SpawnNegativeEffect(_brickNegative[c, r].Value);
            }

            // Particles
            float brickW = 0.094f;
            float brickH = 0.032f;
            float offsetLeft = 0.02f;
            float topMargin = 0.88f;
            float hGap = 0.002f;
            float vGap = 0.003f;
            float centerX = offsetLeft + c * (brickW + hGap) + brickW / 2f;
            float centerY = topMargin - r * (brickH + vGap) - brickH / 2f;
            // Particles take the brick's current colour, so gold bonus bricks and part-damaged
            // multi-hit bricks burst in the colour they showed.
            Color particleColor = _brickImages[c, r] != null ? _brickImages[c, r].color : ROW_COLORS[r % ROW_COLORS.Length];
            // Explosive bricks burst with 8 particles and others with 4, all subject to the
            // 50-particle cap.
            int particleCount = brickType == BrickType.Explosive ? 8 : 4;
            SpawnParticles(centerX, centerY, particleColor, particleCount);

            // Screen shake for explosive bricks
            if (brickType == BrickType.Explosive)
            {
                // 1.5 × SHAKE_INTENSITY is 0.012, a peak offset of 1.2 units after the ×100 in
                // UpdateScreenShake.
                TriggerScreenShake(SHAKE_INTENSITY * 1.5f);
            }

            // Remove brick GO
            if (_brickObjects[c, r] != null)
            {
                UnityEngine.Object.Destroy(_brickObjects[c, r]);
                _brickObjects[c, r] = null;
            }
            // _brickHits and _brickMaxHits keep their values; every reader checks the type first,
            // and that is now None.
            _brickTypes[c, r] = BrickType.None;
            _brickImages[c, r] = null;
            _brickTexts[c, r] = null;
        }

        /// <summary>
        /// Destroys the four orthogonal neighbours of an exploding cell regardless of their
        /// remaining hits, skipping empty and indestructible ones. Explosive neighbours recurse
        /// with depth + 1 and a call at depth 4 returns at once, so blasts spread from the first
        /// brick and up to three chained explosive bricks after it, while a fourth is destroyed
        /// without spreading.
        /// </summary>
        private static void ExplodeAdjacentBricks(int c, int r, int depth)
        {
            if (depth > 3) return;

            // Row −1 is the row above on screen, because rows are laid out downward from the top
            // margin.
            int[,] dirs = { { -1, 0 }, { 1, 0 }, { 0, -1 }, { 0, 1 } }; // left, right, up, down
            for (int d = 0; d < 4; d++)
            {
                int nc = c + dirs[d, 0];
                int nr = r + dirs[d, 1];

                // Neighbours outside the grid or below the rows in use are skipped.
                if (nc < 0 || nc >= MAX_COLS || nr < 0 || nr >= _brickRows) continue;
                if (_brickTypes[nc, nr] == BrickType.None || _brickTypes[nc, nr] == BrickType.Indestructible) continue;

                bool isExplosive = _brickTypes[nc, nr] == BrickType.Explosive;
                // DestroyBrick does not look at hits, so a multi-hit neighbour breaks at once; its
                // hit count is zeroed to match.
                _brickHits[nc, nr] = 0; // Force destroy
                DestroyBrick(nc, nr);

                // Chain reaction for explosive neighbors
                if (isExplosive)
                {
                    // isExplosive was read before DestroyBrick set the cell to None, which is what
                    // lets the chain continue.
                    ExplodeAdjacentBricks(nc, nr, depth + 1);
                }
            }
        }

        #endregion

        #region Scoring

        /// <summary>
        /// Points for one hit or break: base points × level multiplier (1.0 at level 1, +0.1 per
        /// level) × 2 in a bonus round × combo multiplier, rounded down. A row-0 brick at level 3
        /// with a 2× combo gives 5 × 1.2 × 2 = 12.
        /// </summary>
        private static int CalculateScore(int c, int r, BrickType type, bool partial)
        {
            float levelMult = 1f + (_level - 1) * 0.1f;
            float bonusMult = _isBonusRound ? 2f : 1f;

            int baseScore;
            switch (type)
            {
                case BrickType.MultiHit:
                    // A partial multi-hit scores base 1; the break scores row value × starting
                    // hits. At level 1 without a combo, a two-hit brick in row 1 pays 1 and then 4
                    // × 2 = 8.
                    baseScore = partial ? 1 : ROW_VALUES[r % ROW_VALUES.Length] * _brickMaxHits[c, r];
                    break;
                case BrickType.Explosive:
                    // The explosive base follows MAX_COLS, so resizing the grid changes this score
                    // as well.
                    baseScore = MAX_COLS; // 10 points
                    break;
                default:
                    baseScore = ROW_VALUES[r % ROW_VALUES.Length];
                    break;
            }

            return Mathf.FloorToInt(baseScore * levelMult * bonusMult * _comboMultiplier);
        }

        /// <summary>
        /// Maps the streak length to a multiplier: 0–2 gives 1×, 3–5 gives 2×, 6–9 gives 3×, and 10
        /// or more gives 5×.
        /// </summary>
        private static void UpdateComboMultiplier()
        {
            if (_combo >= 10)
                _comboMultiplier = 5f;
            else if (_combo >= 6)
                _comboMultiplier = 3f;
            else if (_combo >= 3)
                _comboMultiplier = 2f;
            else
                _comboMultiplier = 1f;
        }

        #endregion

        #region Power-ups

        /// <summary>
        /// Spawns a falling power-up visual from a destroyed brick.
        /// </summary>
        private static void SpawnPowerupDrop(int c, int r, PowerupType type)
        {
            // Creates the drop at the centre of the broken brick as a square of side 2 ×
            // POWERUP_SIZE, labels it with its letter and appends it to the drop lists. Without a
            // playfield no drop is created and the power-up is lost.
            if (_gameArea == null) return;

            float brickW = 0.094f;
            float brickH = 0.032f;
            float offsetLeft = 0.02f;
            float topMargin = 0.88f;
            float hGap = 0.002f;
            float vGap = 0.003f;
            float px = offsetLeft + c * (brickW + hGap) + brickW / 2f;
            float py = topMargin - r * (brickH + vGap) - brickH / 2f;

            // Create falling power-up GO
            var puGO = new GameObject("Powerup");
            puGO.transform.SetParent(_gameArea.transform, false);
            var puRT = puGO.AddComponent<RectTransform>();
            var puImage = puGO.AddComponent<Image>();
            puImage.color = GetPowerupColor(type);
            SetAnchors(puRT, px - POWERUP_SIZE, py - POWERUP_SIZE, px + POWERUP_SIZE, py + POWERUP_SIZE);

            // Add label
            var labelGO = _createText(puGO.transform, GetPowerupLabel(type), 10, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(labelGO.rectTransform, 0f, 0f, 1f, 1f);

            _puX.Add(px);
            _puY.Add(py);
            _puType.Add(type);
            _puGO.Add(puGO);
        }

        /// <summary>
        /// Moves each drop down at 0.15 per second and removes it when caught or once below −0.02.
        /// A drop from row 0 starts at y 0.864 and reaches the paddle after about 5.3 s. The loop
        /// runs backward so RemoveAt does not skip the next drop.
        /// </summary>
        private static void UpdateFallingPowerups(float dt)
        {
            for (int i = _puX.Count - 1; i >= 0; i--)
            {
                float newY = _puY[i] - POWERUP_FALL_SPEED * dt;
                _puY[i] = newY;
                float px = _puX[i];

                // Check paddle catch
                float paddleLeft = _paddleX - _paddleW / 2f;
                float paddleRight = _paddleX + _paddleW / 2f;
                float paddleTop = PADDLE_Y + PADDLE_H;

                // The catch uses the same box overlap as the ball against the paddle, with
                // POWERUP_SIZE as the drop's half-extent.
                if (newY - POWERUP_SIZE <= paddleTop &&
                    newY + POWERUP_SIZE >= PADDLE_Y &&
                    px + POWERUP_SIZE >= paddleLeft &&
                    px - POWERUP_SIZE <= paddleRight)
                {
                    // Caught!
                    CollectPowerup(_puType[i]);
                    if (_puGO[i] != null) UnityEngine.Object.Destroy(_puGO[i]);
                    _puX.RemoveAt(i); _puY.RemoveAt(i); _puType.RemoveAt(i); _puGO.RemoveAt(i);
                    continue;
                }

                // Off screen
                if (newY < -0.02f)
                {
                    // Missed drops are discarded a little below the bottom edge, after the Mask
                    // has already hidden them.
                    if (_puGO[i] != null) UnityEngine.Object.Destroy(_puGO[i]);
                    _puX.RemoveAt(i); _puY.RemoveAt(i); _puType.RemoveAt(i); _puGO.RemoveAt(i);
                    continue;
                }

                // Update visual position
                if (_puGO[i] != null)
                {
                    var rt = _puGO[i].GetComponent<RectTransform>();
                    if (rt != null)
                    {
                        SetAnchors(rt, px - POWERUP_SIZE, newY - POWERUP_SIZE, px + POWERUP_SIZE, newY + POWERUP_SIZE);
                    }
                }
            }
        }

        /// <summary>
        /// Applies a caught drop. Timed kinds go through AddTimedEffect so UpdateActiveEffects can
        /// undo them later; MultiBall, ExtraLife and Shield act once, and catching them again adds
        /// two more balls, one more life or a fresh shield bar.
        /// </summary>
        private static void CollectPowerup(PowerupType type)
        {
            _lifetimePowerups++;

            switch (type)
            {
                case PowerupType.MultiBall:
                    SpawnExtraBalls();
                    break;
                case PowerupType.WidePaddle:
                    // The width is set rather than multiplied, so a second wide drop only
                    // refreshes its timer; a Shrink penalty overwrites it, and whichever of the
                    // two expires first restores the base width.
                    _paddleW = PADDLE_BASE_W * 1.5f;
                    AddTimedEffect("Wide Paddle", 10f, false);
                    break;
                case PowerupType.Laser:
                    _laserActive = true;
                    AddTimedEffect("Laser", 8f, false);
                    break;
                case PowerupType.SlowBall:
                    // Slow Ball and Speed Up both write _ballSpeed: the latest wins, and the first
                    // of them to expire restores the base speed. A moving ball adopts the new
                    // speed at its next paddle bounce.
                    _ballSpeed = _ballBaseSpeed * 0.7f;
                    AddTimedEffect("Slow Ball", 10f, false);
                    break;
                case PowerupType.ExtraLife:
                    // Lives have no upper limit.
                    _lives++;
                    if (_statusText != null) { _statusText.text = "+1 LIFE!"; _statusText.color = COLOR_GOLD; }
                    break;
                case PowerupType.Shield:
                    ActivateShield();
                    break;
                case PowerupType.MagnetPaddle:
                    _magnetActive = true;
                    AddTimedEffect("Magnet", 15f, false);
                    break;
            }
        }

        /// <summary>
        /// Applies a penalty as soon as its brick breaks and announces it in the status text.
        /// </summary>
        private static void SpawnNegativeEffect(NegativeEffect effect)
        {
            switch (effect)
            {
                case NegativeEffect.SpeedUp:
                    _ballSpeed = _ballBaseSpeed * 1.3f;
                    AddTimedEffect("Speed Up", 8f, true);
                    break;
                case NegativeEffect.ShrinkPaddle:
                    // The 0.06 floor does not bind at the base width, since 0.12 × 0.6 = 0.072.
                    _paddleW = Math.Max(0.06f, PADDLE_BASE_W * 0.6f);
                    AddTimedEffect("Shrink", 8f, true);
                    break;
                case NegativeEffect.ReverseControls:
                    _reverseControls = true;
                    AddTimedEffect("Reverse", 6f, true);
                    break;
            }

            if (_statusText != null)
            {
                _statusText.text = $"{GetNegativeName(effect)}!";
                _statusText.color = GetNegativeColor(effect);
            }
        }

        /// <summary>
        /// Starts or refreshes a timed effect. A name already running gets its timer reset to the
        /// full duration without a second pill, so an effect never stacks with itself.
        /// </summary>
        private static void AddTimedEffect(string name, float duration, bool isNeg)
        {
            // Refresh existing effect with same name
            for (int i = 0; i < _effectName.Count; i++)
            {
                if (_effectName[i] == name)
                {
                    _effectTime[i] = duration;
                    _effectMaxTime[i] = duration;
                    return;
                }
            }

            _effectName.Add(name);
            _effectTime.Add(duration);
            _effectMaxTime.Add(duration);
            _effectNeg.Add(isNeg);

            // Create visual indicator
            GameObject effectGO = null;
            if (_powerupBar != null)
            {
                effectGO = new GameObject($"Effect_{name}");
                effectGO.transform.SetParent(_powerupBar.transform, false);
                var rt = effectGO.AddComponent<RectTransform>();
                // Pill slots are fixed at creation: the third pill starts at 2 × 0.13 = 0.26, and
                // removing an earlier pill does not shift later ones.
                float idx = _effectGO.Count;
                float pillW = 0.12f;
                float gap = 0.01f;
                float ex = idx * (pillW + gap);
                SetAnchors(rt, ex, 0f, ex + pillW, 1f);
                var img = effectGO.AddComponent<Image>();
                img.color = isNeg ? new Color(0.4f, 0.1f, 0.1f, 0.8f) : new Color(0.1f, 0.3f, 0.1f, 0.8f);

                // Names longer than four letters are cut, so Wide Paddle shows Wide and Speed Up
                // shows Spee.
                var txtGO = _createText(effectGO.transform, name.Length > 4 ? name.Substring(0, 4) : name, 8, FontStyle.Bold, TextAnchor.MiddleCenter, isNeg ? new Color(1f, 0.5f, 0.5f) : new Color(0.5f, 1f, 0.5f));
                SetAnchors(txtGO.rectTransform, 0f, 0f, 1f, 1f);
            }
            // A null is stored when there is no bar, keeping _effectGO aligned with the other
            // effect lists.
            _effectGO.Add(effectGO);
        }

        /// <summary>
        /// Counts down every running effect and, on expiry, undoes it through DeactivateEffect and
        /// removes its pill and list entries. Iterating backward keeps the indexes valid across
        /// RemoveAt.
        /// </summary>
        private static void UpdateActiveEffects(float dt)
        {
            for (int i = _effectName.Count - 1; i >= 0; i--)
            {
                _effectTime[i] -= dt;
                if (_effectTime[i] <= 0f)
                {
                    // Expired - reset
                    DeactivateEffect(_effectName[i]);
                    if (_effectGO[i] != null) UnityEngine.Object.Destroy(_effectGO[i]);
                    _effectName.RemoveAt(i);
                    _effectTime.RemoveAt(i);
                    _effectMaxTime.RemoveAt(i);
                    _effectNeg.RemoveAt(i);
                    _effectGO.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Undoes a timed effect by name; the case strings must equal the names passed to
        /// AddTimedEffect, and an unknown name does nothing.
        /// </summary>
        private static void DeactivateEffect(string name)
        {
            switch (name)
            {
                case "Wide Paddle":
                    _paddleW = PADDLE_BASE_W;
                    break;
                // Ending the laser also removes every shot still in flight.
                case "Laser":
                    _laserActive = false;
                    for (int i = 0; i < _laserGO.Count; i++)
                    {
                        if (_laserGO[i] != null) UnityEngine.Object.Destroy(_laserGO[i]);
                    }
                    _laserX.Clear(); _laserY.Clear(); _laserGO.Clear();
                    break;
                case "Slow Ball":
                    _ballSpeed = _ballBaseSpeed;
                    break;
                case "Speed Up":
                    _ballSpeed = _ballBaseSpeed;
                    break;
                case "Shrink":
                    _paddleW = PADDLE_BASE_W;
                    break;
                case "Reverse":
                    _reverseControls = false;
                    break;
                case "Magnet":
                    _magnetActive = false;
                    break;
            }
        }

        #endregion

        #region Multiball

        /// <summary>
        /// Adds two extra balls at the primary ball's position, moving at its velocity rotated by
        /// +30° and −30°, so both keep its speed. A primary moving straight up at 0.5 gives (−0.25,
        /// 0.433) and (0.25, 0.433).
        /// </summary>
        private static void SpawnExtraBalls()
        {
            if (_gameArea == null) return;

            // Calculate angles for +-30 degrees from primary
            float angle30 = 30f * Mathf.Deg2Rad;
            float cos30 = Mathf.Cos(angle30);
            float sin30 = Mathf.Sin(angle30);
            float cosN30 = Mathf.Cos(-angle30);
            float sinN30 = Mathf.Sin(-angle30);

            // Get primary velocity direction
            float pvx = _ballVelX;
            float pvy = _ballVelY;

            // Ball 1: +30 degrees
            float rvx1 = pvx * cos30 - pvy * sin30;
            // Standard 2D rotation: (x cos θ − y sin θ, x sin θ + y cos θ).
            float rvy1 = pvx * sin30 + pvy * cos30;

            // Ball 2: -30 degrees
            float rvx2 = pvx * cosN30 - pvy * sinN30;
            float rvy2 = pvx * sinN30 + pvy * cosN30;

            for (int i = 0; i < 2; i++)
            {
                var extraGO = new GameObject($"ExtraBall_{i}");
                extraGO.transform.SetParent(_gameArea.transform, false);
                var extraRT = extraGO.AddComponent<RectTransform>();
                var extraImg = extraGO.AddComponent<Image>();
                extraImg.color = new Color(0.9f, 1f, 0.9f, 0.9f);

                _extraBallX.Add(_ballX);
                _extraBallY.Add(_ballY);
                _extraBallVX.Add(i == 0 ? rvx1 : rvx2);
                _extraBallVY.Add(i == 0 ? rvy1 : rvy2);
                _extraBallAlive.Add(true);
                _extraBallGO.Add(extraGO);
            }
        }

        /// <summary>
        /// Purges dead extra balls from all six lists and redraws the living ones; Update calls it
        /// every frame before CheckAllBallsDead, whose count depends on the purge.
        /// </summary>
        private static void UpdateExtraBallPositions()
        {
            for (int i = _extraBallAlive.Count - 1; i >= 0; i--)
            {
                if (!_extraBallAlive[i])
                {
                    if (_extraBallGO[i] != null) UnityEngine.Object.Destroy(_extraBallGO[i]);
                    _extraBallX.RemoveAt(i); _extraBallY.RemoveAt(i);
                    _extraBallVX.RemoveAt(i); _extraBallVY.RemoveAt(i);
                    _extraBallAlive.RemoveAt(i); _extraBallGO.RemoveAt(i);
                    continue;
                }

                if (_extraBallGO[i] != null)
                {
                    var rt = _extraBallGO[i].GetComponent<RectTransform>();
                    if (rt != null)
                    {
                        float ex = _extraBallX[i];
                        float ey = _extraBallY[i];
                        SetAnchors(rt, ex - BALL_SIZE, ey - BALL_SIZE, ex + BALL_SIZE, ey + BALL_SIZE);
                    }
                }
            }
        }

        #endregion

        #region Ball Death & Lives

        /// <summary>
        /// A life is lost only when the primary ball is gone and no extra ball is left; until then
        /// play continues with the extras. Losing the last life ends the game, otherwise the 0.5 s
        /// red pause starts and the ball is parked again.
        /// </summary>
        private static void CheckAllBallsDead()
        {
            if (_ballAlive) return;

            // Primary ball is dead - keep playing while extra balls remain
            if (_extraBallAlive.Count > 0) return;

            // All balls dead
            _lives--;
            // Losing a life shakes harder (0.016) than an explosive brick (0.012).
            UpdateUI();
            TriggerScreenShake(0.016f);

            if (_lives <= 0)
            {
                GameOver();
                return;
            }

            _lifeLostTimer = 0.5f;
            ResetBall();
            if (_statusText != null)
            {
                _statusText.text = "Press SPACE to launch!";
                _statusText.color = new Color(0.9f, 0.3f, 0.3f);
            }
        }

        #endregion

        #region Laser

        /// <summary>
        /// Fires one shot per SPACE press from the paddle centre, at most every 0.25 s. The
        /// cooldown only counts down while the laser effect runs, because Update calls this only
        /// then.
        /// </summary>
        private static void HandleLaserInput(float dt)
        {
            _laserCooldown -= dt;
            if (_laserCooldown < 0f) _laserCooldown = 0f;

            if (Input.GetKeyDown(KeyCode.Space) && _laserCooldown <= 0f && !_ballStuckToPaddle)
            {
                // Fire laser
                if (_gameArea == null) return;

                var laserGOItem = new GameObject("Laser");
                laserGOItem.transform.SetParent(_gameArea.transform, false);
                var laserRT = laserGOItem.AddComponent<RectTransform>();
                var laserImg = laserGOItem.AddComponent<Image>();
                laserImg.color = new Color(1f, 0.3f, 0.2f);

                float lx = _paddleX;
                // Shots start 0.01 above the paddle top, at y 0.068.
                float ly = PADDLE_Y + PADDLE_H + 0.01f;
                SetAnchors(laserRT, lx - LASER_WIDTH, ly, lx + LASER_WIDTH, ly + LASER_HEIGHT);

                _laserX.Add(lx);
                _laserY.Add(ly);
                _laserGO.Add(laserGOItem);
                _laserCooldown = LASER_COOLDOWN_TIME;
            }
        }

        /// <summary>
        /// Moves shots upward at 0.6 per second, removes those above 1.05, and lets each shot hit
        /// the first brick that contains its bottom-centre point. A hit removes the shot; breakable
        /// bricks lose one hit and get the same break, chain-explosion and level-complete handling
        /// as ball hits.
        /// </summary>
        private static void UpdateLasers(float dt)
        {
            float brickW = 0.094f;
            float brickH = 0.032f;
            float offsetLeft = 0.02f;
            float topMargin = 0.88f;
            float hGap = 0.002f;
            float vGap = 0.003f;

            for (int i = _laserX.Count - 1; i >= 0; i--)
            {
                float ly = _laserY[i] + LASER_SPEED * dt;
                _laserY[i] = ly;
                float lx = _laserX[i];

                // Off screen
                if (ly > 1.05f)
                {
                    if (_laserGO[i] != null) UnityEngine.Object.Destroy(_laserGO[i]);
                    _laserX.RemoveAt(i); _laserY.RemoveAt(i); _laserGO.RemoveAt(i);
                    continue;
                }

                // Check brick collision
                bool hitBrick = false;
                for (int row = 0; row < _brickRows && !hitBrick; row++)
                {
                    for (int col = 0; col < MAX_COLS && !hitBrick; col++)
                    {
                        if (_brickTypes[col, row] == BrickType.None) continue;

                        float bx0 = offsetLeft + col * (brickW + hGap);
                        float by0 = topMargin - row * (brickH + vGap) - brickH;

                        if (lx >= bx0 && lx <= bx0 + brickW && ly >= by0 && ly <= by0 + brickH)
                        {
                            // Indestructible bricks stop the shot without taking damage.
                            if (_brickTypes[col, row] != BrickType.Indestructible)
                            {
                                _brickHits[col, row]--;
                                if (_brickHits[col, row] <= 0)
                                {
                                    var destroyedType = _brickTypes[col, row];
                                    DestroyBrick(col, row);
                                    if (destroyedType == BrickType.Explosive)
                                        ExplodeAdjacentBricks(col, row, 0);
                                    if (_bricksRemaining <= 0)
                                        LevelComplete();
                                }
                                else
                                {
                                    if (_brickImages[col, row] != null)
                                    {
                                        float hitRatio = 1f - ((float)_brickHits[col, row] / (float)_brickMaxHits[col, row]);
                                        _brickImages[col, row].color = Color.Lerp(COLOR_MULTIHIT, ROW_COLORS[row % ROW_COLORS.Length], hitRatio);
                                    }
                                    if (_brickTexts[col, row] != null)
                                        _brickTexts[col, row].text = _brickHits[col, row].ToString();
                                    // A partial laser hit adds one flat point with no multipliers
                                    // and leaves the combo unchanged.
                                    _score += 1; // Small score for laser hit
                                }
                            }
                            // The flag ends both loops, so a shot damages one brick at most.
                            hitBrick = true;
                        }
                    }
                }

                if (hitBrick)
                {
                    if (_laserGO[i] != null) UnityEngine.Object.Destroy(_laserGO[i]);
                    _laserX.RemoveAt(i); _laserY.RemoveAt(i); _laserGO.RemoveAt(i);
                    continue;
                }

                // Update visual
                if (_laserGO[i] != null)
                {
                    var rt = _laserGO[i].GetComponent<RectTransform>();
                    if (rt != null)
                    {
                        SetAnchors(rt, lx - LASER_WIDTH, ly, lx + LASER_WIDTH, ly + LASER_HEIGHT);
                    }
                }
            }
        }

        #endregion

        #region Shield

        /// <summary>
        /// Turns on the one-use shield and draws its bar; catching another shield while one is up
        /// replaces the bar rather than adding protection.
        /// </summary>
        private static void ActivateShield()
        {
            _shieldActive = true;
            if (_shieldGO != null)
            {
                UnityEngine.Object.Destroy(_shieldGO);
                _shieldGO = null;
            }

            if (_gameArea == null) return;

            _shieldGO = new GameObject("Shield");
            _shieldGO.transform.SetParent(_gameArea.transform, false);
            var shieldRT = _shieldGO.AddComponent<RectTransform>();
            var shieldImg = _shieldGO.AddComponent<Image>();
            shieldImg.color = COLOR_SHIELD;
            // The bar is drawn from y 0.025 to 0.033, while UpdateBallPhysics catches balls whose
            // bottom falls below 0.037.
            SetAnchors(shieldRT, 0.02f, SHIELD_Y, 0.98f, 0.033f);
        }

        private static void DeactivateShield()
        {
            _shieldActive = false;
            if (_shieldGO != null)
            {
                UnityEngine.Object.Destroy(_shieldGO);
                _shieldGO = null;
            }
        }

        #endregion

        #region Level Complete

        /// <summary>
        /// Marks the grid as cleared: starts the 1.5 s pause after which Update advances the level,
        /// stops the ball, pays a flat 100 points for a cleared bonus round and tints the playfield
        /// green.
        /// </summary>
        private static void LevelComplete()
        {
            _levelCompleteTimer = 1.5f;
            _ballLaunched = false;

            if (_isBonusRound)
            {
                _score += 100;
                _isBonusRound = false;
                if (_bonusTimerText != null) _bonusTimerText.gameObject.SetActive(false);
            }

            if (_statusText != null)
            {
                _statusText.text = $"LEVEL {_level} COMPLETE!";
                _statusText.color = new Color(0.3f, 0.9f, 0.3f);
            }
            if (_gameAreaBg != null) _gameAreaBg.color = new Color(0.02f, 0.12f, 0.04f, 1f);
        }

        /// <summary>
        /// Ends a bonus round on time with the same 1.5 s pause and level advance as a clear, but
        /// without the 100 points.
        /// </summary>
        private static void BonusRoundTimeUp()
        {
            _isBonusRound = false;
            if (_bonusTimerText != null) _bonusTimerText.gameObject.SetActive(false);
            _levelCompleteTimer = 1.5f;
            _ballLaunched = false;
            if (_statusText != null)
            {
                _statusText.text = "TIME'S UP!";
                _statusText.color = new Color(1f, 0.6f, 0.2f);
            }
        }

        #endregion

        #region Game Over

        /// <summary>
        /// Stops the game, shows the result, updates and saves the stats, reports a positive score
        /// to the host and turns the start button into PLAY AGAIN. Update stops at once because
        /// _gameRunning is false.
        /// </summary>
        private static void GameOver()
        {
            _gameRunning = false;
            _gameOver = true;

            if (_statusText != null)
            {
                _statusText.text = $"GAME OVER!\nFinal Score: ${_score}\nLevel: {_level}";
                _statusText.color = new Color(0.9f, 0.2f, 0.2f);
            }

            if (_score > _highScore)
            {
                _highScore = _score;
                if (_highScoreText != null)
                    _highScoreText.text = $"Best: ${_highScore}";
            }

            if (_level > _highestLevel)
                _highestLevel = _level;

            // A score of zero is not reported.
            if (_score > 0)
                _onGameEnd?.Invoke(_score, "Brick Breaker");

            // Stats are written only here; counters gathered in a game left through the close
            // button reach the file at the next game over.
            SaveStats();

            _startButton.SetActive(true);
            // The first Text found under the button is the label created in Show.
            var startTxt = _startButton.GetComponentInChildren<Text>();
            if (startTxt != null)
                startTxt.text = "PLAY AGAIN";
        }

        #endregion

        #region UI Updates

        /// <summary>
        /// Redraws the top bar from the current state; the combo label shows the multiplier once
        /// the streak reaches 3, formatted as 2x, 3x or 5x.
        /// </summary>
        private static void UpdateUI()
        {
            if (_scoreText != null)
                _scoreText.text = $"Score: ${_score}";
            if (_livesText != null)
                _livesText.text = $"Lives: {_lives}";
            if (_levelText != null)
                _levelText.text = $"Level: {_level}";
            if (_comboText != null)
            {
                if (_combo >= 3)
                    _comboText.text = $"{_comboMultiplier:0.#}x";
                else
                    _comboText.text = "";
            }
        }

        /// <summary>
        /// Shows the remaining bonus time with one decimal: green above 20 s, yellow above 10 s,
        /// red below.
        /// </summary>
        private static void UpdateBonusTimerUI()
        {
            if (_bonusTimerText == null) return;
            _bonusTimerText.gameObject.SetActive(true);
            _bonusTimerText.text = $"{_bonusTimer:0.0}s";
            if (_bonusTimer > 20f)
                _bonusTimerText.color = new Color(0.3f, 0.9f, 0.3f);
            else if (_bonusTimer > 10f)
                _bonusTimerText.color = new Color(1f, 0.9f, 0.2f);
            else
                _bonusTimerText.color = new Color(1f, 0.3f, 0.2f);
        }

        /// <summary>
        /// Starts the 2 s title flash that Update fades out.
        /// </summary>
        private static void ShowLevelName()
        {
            if (_levelNameText == null) return;
            _levelNameText.text = _levelName;
            _levelNameText.color = Color.white;
            _levelNameText.gameObject.SetActive(true);
            _levelFlashTimer = 2f;
        }

        /// <summary>
        /// Stretches the ball's anchors over its box and hides the object while the primary ball is
        /// dead.
        /// </summary>
        private static void UpdateBallPosition()
        {
            if (_ballGO == null) return;
            var rt = _ballGO.GetComponent<RectTransform>();
            if (rt == null) return;
            SetAnchors(rt, _ballX - BALL_SIZE, _ballY - BALL_SIZE, _ballX + BALL_SIZE, _ballY + BALL_SIZE);
            _ballGO.SetActive(_ballAlive);
        }

        /// <summary>
        /// Draws the paddle from its centre and width, so width changes appear on the next call.
        /// </summary>
        private static void UpdatePaddlePosition()
        {
            if (_paddleGO == null) return;
            var rt = _paddleGO.GetComponent<RectTransform>();
            if (rt == null) return;
            float halfW = _paddleW / 2f;
            SetAnchors(rt, _paddleX - halfW, PADDLE_Y, _paddleX + halfW, PADDLE_Y + PADDLE_H);
        }

        #endregion

        #region Stats Persistence

        /// <summary>
        /// Reads four lines from the user's stats file: high score, highest level, bricks broken
        /// and drops caught. Values start at zero and a missing file leaves them there; a line that
        /// does not parse also gives 0, because int.TryParse writes 0 on failure. Any exception is
        /// logged and values read before it are kept.
        /// </summary>
        private static void LoadStats()
        {
            _highScore = 0; _highestLevel = 0; _lifetimeBricks = 0; _lifetimePowerups = 0;
            try
            {
                string statsPath = AccountPaths.GameFile(AccountPaths.UserDir(_currentUser), "brickbreaker_stats.txt");
                if (File.Exists(statsPath))
                {
                    string[] lines = File.ReadAllLines(statsPath);
                    if (lines.Length >= 1) int.TryParse(lines[0], out _highScore);
                    if (lines.Length >= 2) int.TryParse(lines[1], out _highestLevel);
                    if (lines.Length >= 3) int.TryParse(lines[2], out _lifetimeBricks);
                    if (lines.Length >= 4) int.TryParse(lines[3], out _lifetimePowerups);
                }
            }
            catch (Exception e)
            {
                DabLogger.Minor(DabLogger.LogModule.GAMES, "[BrickBreakerGame] Failed to load stats: " + e.Message);
            }
        }

        /// <summary>
        /// Overwrites the stats file with the four values in the order LoadStats reads them; a
        /// failure is logged and play continues.
        /// </summary>
        private static void SaveStats()
        {
            try
            {
                string statsPath = AccountPaths.GameFile(AccountPaths.UserDir(_currentUser), "brickbreaker_stats.txt");
                File.WriteAllText(statsPath, $"{_highScore}\n{_highestLevel}\n{_lifetimeBricks}\n{_lifetimePowerups}");
            }
            catch (Exception e)
            {
                DabLogger.Minor(DabLogger.LogModule.GAMES, "[BrickBreakerGame] Failed to save stats: " + e.Message);
            }
        }

        #endregion

        #region Screen Shake

        /// <summary>
        /// Starts or restarts a 0.3 s shake; a weaker request during a stronger shake keeps the
        /// stronger intensity but resets the timer.
        /// </summary>
        private static void TriggerScreenShake(float intensity)
        {
            _shakeIntensity = Mathf.Max(_shakeIntensity, intensity);
            _shakeTimer = 0.3f;
        }

        /// <summary>
        /// While the timer runs, the playfield moves by a fresh random offset each frame, each axis
        /// within ± intensity × remaining fraction, scaled by 100 into anchored-position units.
        /// When the timer ends the intensity is cleared and the playfield returns to rest.
        /// </summary>
        private static void UpdateScreenShake(float dt)
        {
            if (_shakeTimer > 0f)
            {
                _shakeTimer -= dt;
                // For example, an explosive shake (0.012) with 0.15 s left allows offsets of up to
                // ±0.6 units.
                float t = _shakeTimer / 0.3f;
                float fade = _shakeIntensity * t;
                _shakeOffset = new Vector2(
                    ((float)_rng.NextDouble() * 2f - 1f) * fade,
                    ((float)_rng.NextDouble() * 2f - 1f) * fade
                );

                if (_gameAreaRT != null)
                {
                    _gameAreaRT.anchoredPosition = new Vector2(
                        _shakeOffset.x * 100f,
                        _shakeOffset.y * 100f
                    );
                }
            }
            else
            {
                _shakeIntensity = 0f;
                _shakeOffset = Vector2.zero;
                if (_gameAreaRT != null)
                {
                    _gameAreaRT.anchoredPosition = Vector2.zero;
                }
            }
        }

        #endregion

        #region Particles

        /// <summary>
        /// Spawns up to count particles at one point, each with a random direction and a speed of
        /// 0.15–0.4 per second; requests beyond the 50-particle cap are dropped.
        /// </summary>
        private static void SpawnParticles(float x, float y, Color color, int count)
        {
            if (_gameArea == null) return;

            for (int i = 0; i < count && _particleGO.Count < MAX_PARTICLES; i++)
            {
                var pGO = new GameObject("Particle");
                pGO.transform.SetParent(_gameArea.transform, false);
                var pRT = pGO.AddComponent<RectTransform>();
                var pImg = pGO.AddComponent<Image>();
                pImg.color = color;

                float angle = (float)(_rng.NextDouble() * Math.PI * 2.0);
                float speed = 0.15f + (float)_rng.NextDouble() * 0.25f;
                float vx = Mathf.Cos(angle) * speed;
                float vy = Mathf.Sin(angle) * speed;

                SetAnchors(pRT, x - PARTICLE_SIZE, y - PARTICLE_SIZE, x + PARTICLE_SIZE, y + PARTICLE_SIZE);

                _particleX.Add(x);
                _particleY.Add(y);
                _particleVX.Add(vx);
                _particleVY.Add(vy);
                _particleLife.Add(PARTICLE_LIFETIME);
                _particleColor.Add(color);
                _particleGO.Add(pGO);
            }
        }

        /// <summary>
        /// Ages, moves and redraws every particle. Velocity loses 0.5 downward per second, and size
        /// and alpha both shrink linearly with remaining life, so at half life a particle is half
        /// size and half opaque. Expired particles are removed from all seven lists.
        /// </summary>
        private static void UpdateParticles(float dt)
        {
            for (int i = _particleLife.Count - 1; i >= 0; i--)
            {
                _particleLife[i] -= dt;
                if (_particleLife[i] <= 0f)
                {
                    if (_particleGO[i] != null) UnityEngine.Object.Destroy(_particleGO[i]);
                    _particleX.RemoveAt(i); _particleY.RemoveAt(i);
                    _particleVX.RemoveAt(i); _particleVY.RemoveAt(i);
                    _particleLife.RemoveAt(i); _particleColor.RemoveAt(i); _particleGO.RemoveAt(i);
                    continue;
                }

                // Update position
                float px = _particleX[i] + _particleVX[i] * dt;
                float py = _particleY[i] + _particleVY[i] * dt;
                _particleX[i] = px;
                _particleY[i] = py;

                // Apply gravity
                _particleVY[i] -= 0.5f * dt;

                // Update visual
                if (_particleGO[i] != null)
                {
                    var rt = _particleGO[i].GetComponent<RectTransform>();
                    var img = _particleGO[i].GetComponent<Image>();
                    if (rt != null)
                    {
                        float lifeRatio = _particleLife[i] / PARTICLE_LIFETIME;
                        float s = PARTICLE_SIZE * lifeRatio;
                        SetAnchors(rt, px - s, py - s, px + s, py + s);
                    }
                    if (img != null)
                    {
                        float lifeRatio = _particleLife[i] / PARTICLE_LIFETIME;
                        Color c = _particleColor[i];
                        img.color = new Color(c.r, c.g, c.b, lifeRatio);
                    }
                }
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Places a rect purely by anchors, as fractions of its parent, and zeroes the offsets so
        /// the rect matches the anchor box exactly; most elements in the game are positioned this
        /// way.
        /// </summary>
        private static void SetAnchors(RectTransform rt, float minX, float minY, float maxX, float maxY)
        {
            rt.anchorMin = new Vector2(minX, minY);
            rt.anchorMax = new Vector2(maxX, maxY);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        #endregion
    }
}

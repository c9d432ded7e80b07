/*
 * Runs a complete Flappy Bird minigame inside a Unity UI modal, keeping all state in static
 * fields. Initialize stores the user, the font and the host callbacks, and loads that user's high
 * score. Show then builds the modal, HUD, playfield, bird and a pool of pipe obstacles. The host
 * must call Update every frame. Update reads flap input, integrates the bird, scrolls and recycles
 * pipes, awards points, advances levels and ends the run on a crash. All positions are fractions
 * (0..1) of the playfield rect and are applied through anchors. Timing uses unscaled time, so the
 * game still runs when the time scale is zero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace DradeNor
{
    public static class FlappyBirdGame
    {
        /// <summary>
        /// True only after Show has built the modal and while it is shown; Update does nothing
        /// until then.
        /// </summary>
        public static bool IsModalActive => _gameModal != null && _gameModal.activeSelf;
        /// <summary>
        /// These difficulty fields are overwritten by ConfigureLevelDifficulty on every reset and
        /// level-up. All except _poolSize equal the level-1 results (level 1 gives a pool of 11).
        /// Speeds are playfield widths per second, and sizes are fractions of the playfield.
        /// </summary>
        private static float _scrollSpeed = 0.24f;
        private static float _baseGapSize = 0.3f;
        private static float _pipeWidth = 0.11f;
        private static float _pipeSpacing = 0.34f;
        private static int _pipesNeededThisLevel = 7;
        private static int _poolSize = 12;

        /// <summary>
        /// Per-run counters, cleared by ResetGame. _pipesPassedThisLevel is compared against
        /// _pipesNeededThisLevel to trigger AdvanceLevel.
        /// </summary>
        private static int _level = 1;
        private static int _score = 0;
        private static int _highScore = 0;
        /// <summary>
        /// Grows by the same amount as _score on each pipe, so within a run the two are always
        /// equal. It is the amount reported through _onGameEnd.
        /// </summary>
        private static int _earnedMoney = 0;
        private static int _pipesPassedThisLevel = 0;

        /// <summary>
        /// Bird constants in playfield fractions and seconds. The bird never moves horizontally;
        /// pipes scroll toward BIRD_X. A flap of 0.66 under gravity 2.0 peaks after 0.33 s, about
        /// 0.109 of the field height higher. Falling from rest hits MAX_FALL_SPEED after 0.55 s.
        /// </summary>
        private const float BIRD_X = 0.22f;
        private const float BIRD_SIZE = 0.045f;
        private const float GRAVITY = 2.0f;
        private const float FLAP_FORCE = 0.66f;
        private const float MAX_FALL_SPEED = -1.1f;
        private const float MAX_RISE_SPEED = 0.95f;

        private static float _birdY = 0.5f;
        private static float _birdVelocity = 0f;
        private static bool _gameRunning;
        private static bool _gameOver;
        /// <summary>
        /// -1 means no pending banner hide; Update only acts on positive times.
        /// </summary>
        private static float _levelBannerHideAt = -1f;
        /// <summary>
        /// Makes sure the end-of-run payout is sent at most once per run; ResetGame clears it.
        /// </summary>
        private static bool _payoutSent = false;

        private static Action<int, string> _onGameEnd;
        private static Action _onClose;
        private static Font _font;
        /// <summary>
        /// Kept from Show so CreateButton can build labels the same way; CreateFallbackText is used
        /// when it is null.
        /// </summary>
        private static Func<Transform, string, int, FontStyle, TextAnchor, Color, Text> _createText;

        private static GameObject _gameModal;
        private static RectTransform _playFieldRect;
        private static RectTransform _birdRect;
        private static RectTransform _birdWingRect;
        private static RectTransform _birdEyeRect;
        private static RectTransform _birdPupilRect;
        private static RectTransform _birdBeakRect;
        private static RectTransform _birdBellyRect;
        private static RectTransform _birdTailRect;
        private static Image _birdImage;
        private static Image _birdWingImage;
        private static Image _birdEyeImage;
        private static Image _birdPupilImage;
        private static Image _birdBeakImage;
        private static Image _birdBellyImage;
        private static Image _birdTailImage;
        private static Text _scoreText;
        private static Text _levelText;
        private static Text _highScoreText;
        private static Text _pointsPerPipeText;
        private static Text _earnedText;
        private static Text _statusText;
        private static Text _bannerText;
        private static GameObject _statusBackdrop;
        private static Image _statusBackdropImage;
        /// <summary>
        /// Time at which the status overlay hides, or -1 for none. A sticky status ignores this
        /// until a run is in progress.
        /// </summary>
        private static float _statusHideAt = -1f;
        private static bool _statusSticky = false;
        private static GameObject _startButton;
        private static GameObject _retryButton;

        /// <summary>
        /// Pool of obstacles. Off-screen pipes are repositioned rather than destroyed, and the pool
        /// is grown or trimmed to _poolSize.
        /// </summary>
        private static readonly List<PipeObstacle> _obstacles = new List<PipeObstacle>();
        private static Sprite _circleSprite;
        private static Sprite _roundedRectSprite;

        private static string _currentUser = "";

        /// <summary>
        /// One pipe pair with its visuals. X and Width are horizontal playfield fractions, and the
        /// gap fields are vertical fractions. Scored stops a pipe from paying out twice per pass.
        /// The Move fields drive a sine offset of the gap. The gate is an extra bar placed inside
        /// the gap.
        /// </summary>
        private class PipeObstacle
        {
            public float X;
            public float Width;
            public float BaseGapCenter;
            public float GapSize;
            public bool Scored;
            public bool MovingGap;
            public float MoveAmplitude;
            public float MoveSpeed;
            public float MovePhase;
            public bool HasGate;
            public float GateOffset;
            public float GateHeight;

            public RectTransform TopRect;
            public RectTransform BottomRect;
            public RectTransform GateRect;
            public RectTransform TopCapRect;
            public RectTransform BottomCapRect;
            public RectTransform TopHighlightRect;
            public RectTransform BottomHighlightRect;
            public RectTransform TopShadowRect;
            public RectTransform BottomShadowRect;
            public Image TopImage;
            public Image BottomImage;
            public Image GateImage;
            public Image TopCapImage;
            public Image BottomCapImage;
            public Image TopHighlightImage;
            public Image BottomHighlightImage;
            public Image TopShadowImage;
            public Image BottomShadowImage;
        }

        /// <summary>
        /// Must run before a run ends for the payout and close callbacks to fire and for the high
        /// score to be saved. It loads the stored high score for the given user.
        /// </summary>
        public static void Initialize(string user, Font font, Action<int, string> onGameEnd, Action onClose, Func<string> unused)
        {
            _currentUser = user;
            _font = font;
            _onGameEnd = onGameEnd;
            _onClose = onClose;
            LoadHighScore();
        }

        /// <summary>
        /// Returns the in-memory value, which reflects the last load plus any higher score reached
        /// since.
        /// </summary>
        public static int GetHighScore() => _highScore;

        /// <summary>
        /// Rebuilds the whole modal on every call. Sprites are created first because the images
        /// built here reference them. ResetGame runs last because it needs the playfield and status
        /// objects to exist. Anchors passed to createBox are fractions of the parent.
        /// </summary>
        public static void Show(Transform parent, Font font, Func<Transform, Vector2, Vector2, GameObject> createBox, Func<Transform, string, int, FontStyle, TextAnchor, Color, Text> createText)
        {
            _font = font;
            _createText = createText;
            EnsureRuntimeSprites();

            // A previous modal is destroyed together with its pipes. ResetGame later rebuilds the
            // pool with rebuildVisuals true, so new pipes are created under the new playfield.
            if (_gameModal != null) UnityEngine.Object.Destroy(_gameModal);

            _gameModal = createBox(parent, new Vector2(0.08f, 0.03f), new Vector2(0.92f, 0.97f));
            _gameModal.name = "FlappyBirdGameModal";
            // createBox may not supply an Image, so the background is only tinted when one is
            // present.
            var bg = _gameModal.GetComponent<Image>();
            if (bg != null) bg.color = new Color(0.08f, 0.12f, 0.16f, 1f);

            var title = createText(_gameModal.transform, "FLAPPY BIRD", 26, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(1f, 0.85f, 0.2f));
            SetAnchors(title.rectTransform, 0.25f, 0.93f, 0.75f, 0.99f);

            // Close button in the top-right corner
            var closeBtn = new GameObject("CloseBtn");
            closeBtn.transform.SetParent(_gameModal.transform, false);
            var closeRect = closeBtn.AddComponent<RectTransform>();
            closeRect.anchorMin = new Vector2(1f, 1f);
            closeRect.anchorMax = new Vector2(1f, 1f);
            closeRect.pivot = new Vector2(1f, 1f);
            closeRect.sizeDelta = new Vector2(40f, 40f);
            closeRect.anchoredPosition = new Vector2(-10f, -10f);
            closeBtn.AddComponent<Image>().color = new Color(0.8f, 0.2f, 0.2f);
            // Closing hides the modal and notifies the host; it does not destroy anything.
            closeBtn.AddComponent<Button>().onClick.AddListener((Action)CloseGame);
            var closeText = createText(closeBtn.transform, "X", 20, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(closeText.rectTransform, 0f, 0f, 1f, 1f);

            _scoreText = createText(_gameModal.transform, "Score: 0", 15, FontStyle.Bold, TextAnchor.MiddleLeft, Color.white);
            SetAnchors(_scoreText.rectTransform, 0.03f, 0.88f, 0.3f, 0.93f);

            _levelText = createText(_gameModal.transform, "Level: 1", 15, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.35f, 0.85f, 1f));
            SetAnchors(_levelText.rectTransform, 0.31f, 0.88f, 0.49f, 0.93f);

            _pointsPerPipeText = createText(_gameModal.transform, "Pts/Pipe: 1", 15, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.3f, 1f, 0.55f));
            SetAnchors(_pointsPerPipeText.rectTransform, 0.50f, 0.88f, 0.70f, 0.93f);

            _highScoreText = createText(_gameModal.transform, $"High: {_highScore}", 15, FontStyle.Bold, TextAnchor.MiddleRight, new Color(1f, 0.82f, 0.25f));
            SetAnchors(_highScoreText.rectTransform, 0.71f, 0.88f, 0.97f, 0.93f);

            var playField = new GameObject("PlayField");
            playField.transform.SetParent(_gameModal.transform, false);
            _playFieldRect = playField.AddComponent<RectTransform>();
            // Every game coordinate is an anchor inside this rect, so 0..1 maps to its width and
            // height whatever the screen size.
            SetAnchors(_playFieldRect, 0.05f, 0.16f, 0.95f, 0.86f);

            var fieldImg = playField.AddComponent<Image>();
            fieldImg.color = new Color(0.1f, 0.2f, 0.32f, 1f);
            // Clips pipes that sit outside 0..1; they spawn beyond 1.05 and are recycled only
            // after passing -0.2.
            playField.AddComponent<RectMask2D>();
            // Decor is added before the bird and pipes, so as earlier siblings it draws behind
            // them.
            BuildPlayfieldDecor(playField.transform);

            // The body is a circle, and the belly, wing, eye, beak and tail are its children.
            // Their anchors are fractions of the body, so they scale and tilt with it.
            var birdObj = new GameObject("Bird");
            birdObj.transform.SetParent(playField.transform, false);
            _birdRect = birdObj.AddComponent<RectTransform>();
            _birdImage = birdObj.AddComponent<Image>();
            _birdImage.sprite = _circleSprite;
            _birdImage.color = new Color(1f, 0.86f, 0.18f, 1f);

            var bellyObj = new GameObject("BirdBelly");
            bellyObj.transform.SetParent(birdObj.transform, false);
            _birdBellyRect = bellyObj.AddComponent<RectTransform>();
            _birdBellyImage = bellyObj.AddComponent<Image>();
            _birdBellyImage.sprite = _circleSprite;
            _birdBellyImage.color = new Color(1f, 0.96f, 0.76f, 0.95f);

            var wingObj = new GameObject("BirdWing");
            wingObj.transform.SetParent(birdObj.transform, false);
            _birdWingRect = wingObj.AddComponent<RectTransform>();
            _birdWingImage = wingObj.AddComponent<Image>();
            _birdWingImage.sprite = _circleSprite;
            _birdWingImage.color = new Color(0.96f, 0.66f, 0.12f, 1f);

            var eyeObj = new GameObject("BirdEye");
            eyeObj.transform.SetParent(birdObj.transform, false);
            _birdEyeRect = eyeObj.AddComponent<RectTransform>();
            _birdEyeImage = eyeObj.AddComponent<Image>();
            _birdEyeImage.sprite = _circleSprite;
            _birdEyeImage.color = Color.white;

            var pupilObj = new GameObject("BirdPupil");
            // The pupil is parented to the eye, so its anchors are relative to the eye rather than
            // the body.
            pupilObj.transform.SetParent(eyeObj.transform, false);
            _birdPupilRect = pupilObj.AddComponent<RectTransform>();
            _birdPupilImage = pupilObj.AddComponent<Image>();
            _birdPupilImage.sprite = _circleSprite;
            _birdPupilImage.color = new Color(0.06f, 0.06f, 0.1f, 1f);

            var beakObj = new GameObject("BirdBeak");
            beakObj.transform.SetParent(birdObj.transform, false);
            _birdBeakRect = beakObj.AddComponent<RectTransform>();
            _birdBeakImage = beakObj.AddComponent<Image>();
            _birdBeakImage.sprite = _roundedRectSprite;
            _birdBeakImage.color = new Color(1f, 0.56f, 0.14f, 1f);

            var tailObj = new GameObject("BirdTail");
            tailObj.transform.SetParent(birdObj.transform, false);
            _birdTailRect = tailObj.AddComponent<RectTransform>();
            _birdTailImage = tailObj.AddComponent<Image>();
            _birdTailImage.sprite = _roundedRectSprite;
            _birdTailImage.color = new Color(0.95f, 0.52f, 0.1f, 1f);

            // Places the bird at its starting height before the first Update.
            UpdateBirdVisual();

            _bannerText = createText(playField.transform, "", 34, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(1f, 0.9f, 0.25f, 0.95f));
            SetAnchors(_bannerText.rectTransform, 0.1f, 0.55f, 0.9f, 0.75f);
            // The banner stays hidden until AdvanceLevel shows it.
            _bannerText.gameObject.SetActive(false);

            _statusBackdrop = new GameObject("StatusBackdrop");
            _statusBackdrop.transform.SetParent(playField.transform, false);
            var statusBackdropRect = _statusBackdrop.AddComponent<RectTransform>();
            // Default, non-emphasized layout; SetStatusBackdropLayout switches between this box
            // and a larger one.
            SetAnchors(statusBackdropRect, 0.16f, 0.34f, 0.84f, 0.64f);
            _statusBackdropImage = _statusBackdrop.AddComponent<Image>();
            _statusBackdropImage.sprite = _roundedRectSprite;
            _statusBackdropImage.color = new Color(0.03f, 0.05f, 0.08f, 0.68f);
            _statusBackdrop.SetActive(false);

            _statusText = createText(_statusBackdrop.transform, "", 20, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(_statusText.rectTransform, 0.04f, 0.08f, 0.96f, 0.92f);
            // Wrapping horizontally and overflowing vertically keeps the multi-line game-over
            // message from being cut off.
            _statusText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _statusText.verticalOverflow = VerticalWrapMode.Overflow;
            _statusText.lineSpacing = 1.12f;
            var statusOutline = _statusText.gameObject.AddComponent<Outline>();
            statusOutline.effectColor = new Color(0f, 0f, 0f, 0.85f);
            statusOutline.effectDistance = new Vector2(2.2f, -2.2f);

            _earnedText = createText(_gameModal.transform, "Earned: $0", 14, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.35f, 0.95f, 0.45f));
            SetAnchors(_earnedText.rectTransform, 0.34f, 0.11f, 0.66f, 0.15f);

            var info = createText(_gameModal.transform,
                "SPACE / LEFT CLICK = Flap | Levels get harder: tighter gaps, moving pipes, extra obstacles.",
                11, FontStyle.Italic, TextAnchor.MiddleCenter, new Color(0.68f, 0.68f, 0.7f));
            SetAnchors(info.rectTransform, 0.03f, 0.03f, 0.97f, 0.09f);

            // Both buttons share one rect and both start a run. Only one is active at a time:
            // START before the first run, PLAY AGAIN after a crash.
            _startButton = CreateButton(_gameModal.transform, "START RUN", new Vector2(0.34f, 0.06f), new Vector2(0.66f, 0.12f),
                new Color(0.2f, 0.58f, 0.24f), StartGame);
            _retryButton = CreateButton(_gameModal.transform, "PLAY AGAIN", new Vector2(0.34f, 0.06f), new Vector2(0.66f, 0.12f),
                new Color(0.22f, 0.62f, 0.28f), StartGame);
            _retryButton.SetActive(false);

            // Builds the pipe pool, shows the sticky start prompt and the START button, then the
            // modal is revealed.
            ResetGame();
            _gameModal.SetActive(true);
        }

        /// <summary>
        /// Per-frame driver. The banner and status timers are handled first. Idle and game-over
        /// states only wait for a flap to start a run. During a run the order is input, bird
        /// physics, pipes, collision, then visuals and HUD.
        /// </summary>
        public static void Update()
        {
            if (!IsModalActive) return;
            float dt = Time.unscaledDeltaTime;

            // Level-up banner auto-hide
            if (_bannerText != null && _bannerText.gameObject.activeSelf && _levelBannerHideAt > 0f && Time.unscaledTime >= _levelBannerHideAt)
            {
                _bannerText.gameObject.SetActive(false);
                _levelBannerHideAt = -1f;
            }
            UpdateStatusOverlay();

            // After a crash, a flap from keyboard or mouse restarts directly, the same as the PLAY
            // AGAIN button.
            if (_gameOver)
            {
                if (ConsumeFlapInput())
                    StartGame();
                return;
            }

            if (!_gameRunning)
            {
                if (ConsumeFlapInput())
                    StartGame();
                return;
            }

            // A flap replaces the velocity instead of adding to it, so repeated taps never stack
            // beyond FLAP_FORCE.
            if (ConsumeFlapInput())
                _birdVelocity = FLAP_FORCE;

            SimulateBird(dt);
            SimulateObstacles(dt);

            // SimulateBird may already have ended the run on the boundary. SetGameOver returns
            // early on a second call, so the crash status is not overwritten.
            if (CheckCollision())
                SetGameOver("Crashed!");

            // Visuals and HUD still refresh on the crash frame, so the final position and score
            // are shown.
            UpdateBirdVisual();
            UpdateHud();
        }

        /// <summary>
        /// Resets to level 1, then marks the run active. The short non-sticky GO message replaces
        /// the sticky prompt that ResetGame just showed.
        /// </summary>
        private static void StartGame()
        {
            ResetGame();
            _gameRunning = true;
            _levelBannerHideAt = -1f;
            if (_bannerText != null) _bannerText.gameObject.SetActive(false);
            ShowStatus("GO!", 0.6f, false, Color.white, new Color(0.03f, 0.05f, 0.08f, 0.62f), 28, false);
            _startButton.SetActive(false);
            _retryButton.SetActive(false);
        }

        /// <summary>
        /// Restores level-1 state without starting play. ConfigureLevelDifficulty must run before
        /// BuildOrResetObstacles, because the pool size and spacing come from it.
        /// </summary>
        private static void ResetGame()
        {
            _gameRunning = false;
            _gameOver = false;
            _level = 1;
            _score = 0;
            _earnedMoney = 0;
            _pipesPassedThisLevel = 0;
            _birdY = 0.5f;
            _birdVelocity = 0f;
            _payoutSent = false;
            _levelBannerHideAt = -1f;

            ShowStatus("Press SPACE or LEFT CLICK to start", 999f, true, Color.white, new Color(0.03f, 0.05f, 0.08f, 0.58f), 18);

            ConfigureLevelDifficulty();
            BuildOrResetObstacles(rebuildVisuals: true);
            UpdateBirdVisual();
            UpdateHud();

            if (_bannerText != null) _bannerText.gameObject.SetActive(false);
            if (_retryButton != null) _retryButton.SetActive(false);
            if (_startButton != null) _startButton.SetActive(true);
        }

        /// <summary>
        /// Leaves the game state as is; a later Show rebuilds and resets everything.
        /// </summary>
        private static void CloseGame()
        {
            _gameRunning = false;
            if (_gameModal != null) _gameModal.SetActive(false);
            _onClose?.Invoke();
        }

        /// <summary>
        /// Static background layers in playfield fractions: sky glow at the top, a horizon band,
        /// and a ground strip with a bright top line. These are visual only; the crash boundary is
        /// the playfield edge at 0, not the ground strip.
        /// </summary>
        private static void BuildPlayfieldDecor(Transform playfield)
        {
            var glow = new GameObject("SkyGlow");
            glow.transform.SetParent(playfield, false);
            var glowRect = glow.AddComponent<RectTransform>();
            SetAnchors(glowRect, 0f, 0.62f, 1f, 1f);
            var glowImg = glow.AddComponent<Image>();
            glowImg.sprite = _roundedRectSprite;
            glowImg.color = new Color(0.42f, 0.72f, 1f, 0.16f);

            var horizonTint = new GameObject("HorizonTint");
            horizonTint.transform.SetParent(playfield, false);
            var horizonTintRect = horizonTint.AddComponent<RectTransform>();
            SetAnchors(horizonTintRect, 0f, 0.22f, 1f, 0.38f);
            var horizonTintImg = horizonTint.AddComponent<Image>();
            horizonTintImg.sprite = _roundedRectSprite;
            horizonTintImg.color = new Color(0.62f, 0.86f, 1f, 0.10f);

            var groundStrip = new GameObject("GroundStrip");
            groundStrip.transform.SetParent(playfield, false);
            var groundStripRect = groundStrip.AddComponent<RectTransform>();
            SetAnchors(groundStripRect, 0f, 0f, 1f, 0.08f);
            var groundStripImage = groundStrip.AddComponent<Image>();
            groundStripImage.sprite = _roundedRectSprite;
            groundStripImage.color = new Color(0.23f, 0.40f, 0.20f, 1f);

            var groundTopLine = new GameObject("GroundTopLine");
            groundTopLine.transform.SetParent(playfield, false);
            var groundTopLineRect = groundTopLine.AddComponent<RectTransform>();
            SetAnchors(groundTopLineRect, 0f, 0.08f, 1f, 0.09f);
            var groundTopLineImage = groundTopLine.AddComponent<Image>();
            groundTopLineImage.color = new Color(0.56f, 0.84f, 0.34f, 0.95f);

            CreateCloud(playfield, 0.08f, 0.82f, 0.18f, 0.12f, 0.20f);
            CreateCloud(playfield, 0.34f, 0.74f, 0.16f, 0.10f, 0.16f);
            CreateCloud(playfield, 0.62f, 0.80f, 0.20f, 0.12f, 0.20f);
            CreateCloud(playfield, 0.82f, 0.70f, 0.14f, 0.09f, 0.14f);
        }

        /// <summary>
        /// The cloud container is anchored at (x, y) with size w by h. Three overlapping circle
        /// puffs are laid out in the container's own 0..1 space and then given slightly different
        /// tints.
        /// </summary>
        private static void CreateCloud(Transform parent, float x, float y, float w, float h, float alpha)
        {
            var cloud = new GameObject("Cloud");
            cloud.transform.SetParent(parent, false);
            var cloudRect = cloud.AddComponent<RectTransform>();
            SetAnchors(cloudRect, x, y, x + w, y + h);

            Image cloudImg = CreateCloudPuff(cloud.transform, 0.02f, 0.08f, 0.40f, 0.72f, alpha);
            Image cloudImg2 = CreateCloudPuff(cloud.transform, 0.28f, 0.18f, 0.80f, 0.92f, alpha);
            Image cloudImg3 = CreateCloudPuff(cloud.transform, 0.56f, 0.08f, 0.98f, 0.72f, alpha);

            if (cloudImg != null) cloudImg.color = new Color(0.92f, 0.97f, 1f, alpha);
            if (cloudImg2 != null) cloudImg2.color = new Color(0.94f, 0.98f, 1f, alpha);
            if (cloudImg3 != null) cloudImg3.color = new Color(0.90f, 0.96f, 1f, alpha);
        }

        /// <summary>
        /// Does nothing until Show has built the status objects. A non-sticky status hides after
        /// the duration, floored at 0.08 s; for example 0.6 hides 0.6 s later. Sticky messages pass
        /// 999 and rely on the sticky flag instead. SetAsLastSibling draws the panel above pipes
        /// and banner.
        /// </summary>
        private static void ShowStatus(string message, float duration, bool sticky, Color textColor, Color panelColor, int fontSize, bool emphasized = false)
        {
            if (_statusText == null || _statusBackdrop == null || _statusBackdropImage == null)
                return;

            _statusText.text = message;
            _statusText.color = textColor;
            _statusText.fontSize = fontSize;
            _statusBackdropImage.color = panelColor;
            SetStatusBackdropLayout(emphasized);
            _statusSticky = sticky;
            _statusHideAt = sticky ? -1f : Time.unscaledTime + Mathf.Max(0.08f, duration);
            _statusBackdrop.SetActive(true);
            _statusBackdrop.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Emphasized messages, used for game over, get a taller and wider box than normal ones.
        /// </summary>
        private static void SetStatusBackdropLayout(bool emphasized)
        {
            if (_statusBackdrop == null) return;
            var rect = _statusBackdrop.GetComponent<RectTransform>();
            if (rect == null) return;

            if (emphasized)
            {
                SetAnchors(rect, 0.12f, 0.30f, 0.88f, 0.72f);
                return;
            }

            SetAnchors(rect, 0.16f, 0.34f, 0.84f, 0.64f);
        }

        private static void HideStatus()
        {
            if (_statusBackdrop != null)
                _statusBackdrop.SetActive(false);
            _statusHideAt = -1f;
            _statusSticky = false;
        }

        /// <summary>
        /// Called every frame from Update. A sticky status waits while idle or after game over.
        /// Once a run is in progress it becomes a 0.05 s timed status and then hides. A non-sticky
        /// status with no valid time hides at once.
        /// </summary>
        private static void UpdateStatusOverlay()
        {
            if (_statusBackdrop == null || !_statusBackdrop.activeSelf)
                return;

            if (_statusSticky)
            {
                // A sticky status only stays while no run is in progress.
                if (_gameRunning && !_gameOver)
                {
                    _statusSticky = false;
                    _statusHideAt = Time.unscaledTime + 0.05f;
                }
                else
                {
                    return;
                }
            }

            if (_statusHideAt <= 0f || Time.unscaledTime >= _statusHideAt)
                HideStatus();
        }

        /// <summary>
        /// Each puff is a tinted circle; alpha sets how faint the cloud is.
        /// </summary>
        private static Image CreateCloudPuff(Transform parent, float minX, float minY, float maxX, float maxY, float alpha)
        {
            var obj = new GameObject("Puff");
            obj.transform.SetParent(parent, false);
            var rect = obj.AddComponent<RectTransform>();
            SetAnchors(rect, minX, minY, maxX, maxY);
            var img = obj.AddComponent<Image>();
            img.sprite = _circleSprite;
            img.color = new Color(0.92f, 0.97f, 1f, alpha);
            return img;
        }

        /// <summary>
        /// Sprites are created once and reused across Show calls. DontDestroyOnLoad on their
        /// textures keeps them alive through scene loads.
        /// </summary>
        private static void EnsureRuntimeSprites()
        {
            if (_circleSprite == null)
                _circleSprite = CreateCircleSprite(64);
            if (_roundedRectSprite == null)
                _roundedRectSprite = CreateRoundedRectSprite(64, 12);
        }

        /// <summary>
        /// Builds a white circle whose alpha fades over a 1.35-pixel edge. For size 64 the radius
        /// is 31 with the center at 31.5. A pixel 30 units from the center gets alpha (31-30)/1.35
        /// ≈ 0.74. Pixels within about 29.65 are opaque, and pixels at 31 or more are transparent.
        /// </summary>
        private static Sprite CreateCircleSprite(int size)
        {
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, mipChain: false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;

            float radius = (size * 0.5f) - 1f;
            float feather = 1.35f;
            Vector2 center = new Vector2((size - 1) * 0.5f, (size - 1) * 0.5f);

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float d = Vector2.Distance(new Vector2(x, y), center);
                    float alpha = Mathf.Clamp01((radius - d) / feather);
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }

            texture.Apply();
            UnityEngine.Object.DontDestroyOnLoad(texture);
            return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// Alpha depends only on a pixel's distance to the nearest texture edge. For size 64 and
        /// radius 12, an edge pixel gets 1/12 ≈ 0.08 and a pixel 6 in gets 7/12 ≈ 0.58. Anything 12
        /// or more pixels in is opaque.
        /// </summary>
        private static Sprite CreateRoundedRectSprite(int size, int radius)
        {
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, mipChain: false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = Mathf.Min(x, size - 1 - x);
                    float dy = Mathf.Min(y, size - 1 - y);
                    float edgeDist = Mathf.Min(dx, dy);
                    float alpha = edgeDist >= radius
                        ? 1f
                        : Mathf.Clamp01((edgeDist + 1f) / Mathf.Max(1f, radius));
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }

            texture.Apply();
            UnityEngine.Object.DontDestroyOnLoad(texture);
            return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// Runs once per run. It saves the high score only when beaten and sends the payout only
        /// when money was earned and not already sent. It then shows the sticky emphasized summary
        /// and swaps START for PLAY AGAIN. A blank reason falls back to "Crashed!".
        /// </summary>
        private static void SetGameOver(string reason)
        {
            if (_gameOver) return;

            _gameOver = true;
            _gameRunning = false;

            if (_score > _highScore)
            {
                _highScore = _score;
                SaveHighScore();
            }

            if (!_payoutSent && _earnedMoney > 0)
            {
                _payoutSent = true;
                _onGameEnd?.Invoke(_earnedMoney, "Flappy Bird");
            }

            // For example, "  Hit boundary " becomes "Hit boundary" as the first line of the
            // summary.
            string cleanReason = string.IsNullOrWhiteSpace(reason) ? "Crashed!" : reason.Trim();
            ShowStatus(
                $"{cleanReason}\nLevel {_level}   Score {_score}\nEarned ${_earnedMoney}\nSPACE / LEFT CLICK to retry",
                999f,
                true,
                new Color(1f, 1f, 1f, 1f),
                new Color(0.01f, 0.02f, 0.04f, 0.93f),
                24,
                true);
            _startButton.SetActive(false);
            _retryButton.SetActive(true);
            UpdateHud();
        }

        /// <summary>
        /// Returns true only on the frame a key or button is pressed: Space, Up Arrow or the left
        /// mouse button. Holding does not repeat, and nothing is consumed, so calls in the same
        /// frame agree.
        /// </summary>
        private static bool ConsumeFlapInput()
        {
            return Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.UpArrow) || Input.GetMouseButtonDown(0);
        }

        /// <summary>
        /// Updates velocity before position (semi-implicit Euler), clamped to the speed limits.
        /// With BIRD_SIZE 0.045 the bird's center must stay strictly between 0.0225 and 0.9775, or
        /// the run ends.
        /// </summary>
        private static void SimulateBird(float dt)
        {
            _birdVelocity -= GRAVITY * dt;
            _birdVelocity = Mathf.Clamp(_birdVelocity, MAX_FALL_SPEED, MAX_RISE_SPEED);
            _birdY += _birdVelocity * dt;

            float halfBird = BIRD_SIZE * 0.5f;
            if (_birdY - halfBird <= 0f || _birdY + halfBird >= 1f)
                SetGameOver("Hit boundary");
        }

        /// <summary>
        /// Moves every pipe left by _scrollSpeed times dt. farthest is computed once and then
        /// raised as pipes are recycled, so two pipes recycled in the same frame do not land on the
        /// same X. A pipe scores when its right edge passes the bird's center.
        /// </summary>
        private static void SimulateObstacles(float dt)
        {
            float farthest = GetFarthestObstacleX();
            for (int i = 0; i < _obstacles.Count; i++)
            {
                var obstacle = _obstacles[i];
                obstacle.X -= _scrollSpeed * dt;

                if (!obstacle.Scored && obstacle.X + obstacle.Width < BIRD_X)
                {
                    obstacle.Scored = true;
                    // Points follow the current level. At level 1, seven pipes at 1 point each
                    // reach level 2 with a score of 7.
                    int pts = GetPointsPerPipe(_level);
                    _score += pts;
                    _earnedMoney += pts;
                    _pipesPassedThisLevel++;

                    if (_pipesPassedThisLevel >= _pipesNeededThisLevel)
                        AdvanceLevel();
                }

                // The pipe is recycled once fully past -0.2. For example, with farthest 3.5 and
                // spacing 0.34, the new X falls between 3.80 and 3.88.
                if (obstacle.X + obstacle.Width < -0.2f)
                {
                    float nextX = farthest + _pipeSpacing + UnityEngine.Random.Range(-0.04f, 0.04f);
                    RandomizeObstacle(obstacle, nextX);
                    farthest = Mathf.Max(farthest, obstacle.X);
                }

                RenderObstacle(obstacle);
                if (obstacle.X > farthest) farthest = obstacle.X;
            }
        }

        /// <summary>
        /// Repositions the whole pool to the right of the field, resizing it as needed but keeping
        /// the visuals. Every level therefore opens with an empty screen. The banner shows for 1.4
        /// s and the status for 0.95 s.
        /// </summary>
        private static void AdvanceLevel()
        {
            _level++;
            _pipesPassedThisLevel = 0;
            ConfigureLevelDifficulty();
            BuildOrResetObstacles(rebuildVisuals: false);
            _levelBannerHideAt = Time.unscaledTime + 1.4f;
            _bannerText.text = $"LEVEL {_level}";
            _bannerText.gameObject.SetActive(true);
            ShowStatus(
                $"Level {_level}",
                0.95f,
                false,
                new Color(1f, 0.92f, 0.34f, 1f),
                new Color(0.02f, 0.03f, 0.06f, 0.60f),
                24);
        }

        /// <summary>
        /// Linear ramps with limits. Level 5 gives speed 0.352, gap 0.252, width 0.122, spacing
        /// 0.316, 9 pipes needed and a pool of 13. Speed and gap hit their limits at level 14,
        /// needed pipes reach 15 at level 16, width caps at level 18 and spacing at level 25.
        /// </summary>
        private static void ConfigureLevelDifficulty()
        {
            _scrollSpeed = Mathf.Min(0.60f, 0.24f + (_level - 1) * 0.028f);
            _baseGapSize = Mathf.Max(0.15f, 0.30f - (_level - 1) * 0.012f);
            _pipeWidth = Mathf.Min(0.16f, 0.11f + (_level - 1) * 0.003f);
            _pipeSpacing = Mathf.Max(0.20f, 0.34f - (_level - 1) * 0.006f);
            _pipesNeededThisLevel = Mathf.Clamp(7 + _level / 2, 7, 15);
            _poolSize = Mathf.Clamp(_pipesNeededThisLevel + 4, 11, 20);
        }

        /// <summary>
        /// Returns early before Show. With rebuildVisuals true, every pipe part is destroyed;
        /// highlights and shadows go with their parent pipe objects. The pool is then grown or
        /// trimmed to _poolSize and laid out left to right. The first pipe lands near 1.05 +
        /// spacing, so at level 1 (about 1.39 at 0.24 per second) it needs roughly 4.9 s to reach
        /// the bird.
        /// </summary>
        private static void BuildOrResetObstacles(bool rebuildVisuals)
        {
            if (_playFieldRect == null) return;

            if (rebuildVisuals)
            {
                for (int i = 0; i < _obstacles.Count; i++)
                {
                    if (_obstacles[i].TopRect != null) UnityEngine.Object.Destroy(_obstacles[i].TopRect.gameObject);
                    if (_obstacles[i].BottomRect != null) UnityEngine.Object.Destroy(_obstacles[i].BottomRect.gameObject);
                    if (_obstacles[i].TopCapRect != null) UnityEngine.Object.Destroy(_obstacles[i].TopCapRect.gameObject);
                    if (_obstacles[i].BottomCapRect != null) UnityEngine.Object.Destroy(_obstacles[i].BottomCapRect.gameObject);
                    if (_obstacles[i].GateRect != null) UnityEngine.Object.Destroy(_obstacles[i].GateRect.gameObject);
                }
                _obstacles.Clear();
            }

            while (_obstacles.Count < _poolSize)
                _obstacles.Add(CreateObstacleVisual());

            while (_obstacles.Count > _poolSize)
            {
                var last = _obstacles[_obstacles.Count - 1];
                if (last.TopRect != null) UnityEngine.Object.Destroy(last.TopRect.gameObject);
                if (last.BottomRect != null) UnityEngine.Object.Destroy(last.BottomRect.gameObject);
                if (last.TopCapRect != null) UnityEngine.Object.Destroy(last.TopCapRect.gameObject);
                if (last.BottomCapRect != null) UnityEngine.Object.Destroy(last.BottomCapRect.gameObject);
                if (last.GateRect != null) UnityEngine.Object.Destroy(last.GateRect.gameObject);
                _obstacles.RemoveAt(_obstacles.Count - 1);
            }

            float baseStart = 1f + 0.05f;
            for (int i = 0; i < _obstacles.Count; i++)
            {
                baseStart += _pipeSpacing + UnityEngine.Random.Range(-0.04f, 0.04f);
                RandomizeObstacle(_obstacles[i], baseStart);
                RenderObstacle(_obstacles[i]);
            }
        }

        /// <summary>
        /// Pipe bodies, caps and gate are playfield children, so their anchors are playfield
        /// fractions. Highlights and shadows are children of the body, so theirs are local. Pipes
        /// are created after the bird and draw above it. Cap colors and gate visibility are left
        /// for RenderObstacle.
        /// </summary>
        private static PipeObstacle CreateObstacleVisual()
        {
            var obstacle = new PipeObstacle();

            var topObj = new GameObject("PipeTop");
            topObj.transform.SetParent(_playFieldRect, false);
            obstacle.TopRect = topObj.AddComponent<RectTransform>();
            obstacle.TopImage = topObj.AddComponent<Image>();
            obstacle.TopImage.sprite = _roundedRectSprite;
            obstacle.TopImage.color = new Color(0.18f, 0.72f, 0.30f, 1f);

            var bottomObj = new GameObject("PipeBottom");
            bottomObj.transform.SetParent(_playFieldRect, false);
            obstacle.BottomRect = bottomObj.AddComponent<RectTransform>();
            obstacle.BottomImage = bottomObj.AddComponent<Image>();
            obstacle.BottomImage.sprite = _roundedRectSprite;
            obstacle.BottomImage.color = new Color(0.14f, 0.66f, 0.28f, 1f);

            var topCapObj = new GameObject("PipeTopCap");
            topCapObj.transform.SetParent(_playFieldRect, false);
            obstacle.TopCapRect = topCapObj.AddComponent<RectTransform>();
            obstacle.TopCapImage = topCapObj.AddComponent<Image>();
            obstacle.TopCapImage.sprite = _roundedRectSprite;

            var bottomCapObj = new GameObject("PipeBottomCap");
            bottomCapObj.transform.SetParent(_playFieldRect, false);
            obstacle.BottomCapRect = bottomCapObj.AddComponent<RectTransform>();
            obstacle.BottomCapImage = bottomCapObj.AddComponent<Image>();
            obstacle.BottomCapImage.sprite = _roundedRectSprite;

            var topHighlightObj = new GameObject("PipeTopHighlight");
            topHighlightObj.transform.SetParent(topObj.transform, false);
            obstacle.TopHighlightRect = topHighlightObj.AddComponent<RectTransform>();
            obstacle.TopHighlightImage = topHighlightObj.AddComponent<Image>();
            obstacle.TopHighlightImage.sprite = _roundedRectSprite;
            obstacle.TopHighlightImage.color = new Color(0.85f, 1f, 0.86f, 0.23f);

            var bottomHighlightObj = new GameObject("PipeBottomHighlight");
            bottomHighlightObj.transform.SetParent(bottomObj.transform, false);
            obstacle.BottomHighlightRect = bottomHighlightObj.AddComponent<RectTransform>();
            obstacle.BottomHighlightImage = bottomHighlightObj.AddComponent<Image>();
            obstacle.BottomHighlightImage.sprite = _roundedRectSprite;
            obstacle.BottomHighlightImage.color = new Color(0.85f, 1f, 0.86f, 0.23f);

            var topShadowObj = new GameObject("PipeTopShadow");
            topShadowObj.transform.SetParent(topObj.transform, false);
            obstacle.TopShadowRect = topShadowObj.AddComponent<RectTransform>();
            obstacle.TopShadowImage = topShadowObj.AddComponent<Image>();
            obstacle.TopShadowImage.sprite = _roundedRectSprite;
            obstacle.TopShadowImage.color = new Color(0.04f, 0.14f, 0.06f, 0.25f);

            var bottomShadowObj = new GameObject("PipeBottomShadow");
            bottomShadowObj.transform.SetParent(bottomObj.transform, false);
            obstacle.BottomShadowRect = bottomShadowObj.AddComponent<RectTransform>();
            obstacle.BottomShadowImage = bottomShadowObj.AddComponent<Image>();
            obstacle.BottomShadowImage.sprite = _roundedRectSprite;
            obstacle.BottomShadowImage.color = new Color(0.04f, 0.14f, 0.06f, 0.25f);

            var gateObj = new GameObject("GapGate");
            gateObj.transform.SetParent(_playFieldRect, false);
            obstacle.GateRect = gateObj.AddComponent<RectTransform>();
            obstacle.GateImage = gateObj.AddComponent<Image>();
            obstacle.GateImage.sprite = _roundedRectSprite;
            obstacle.GateImage.color = new Color(0.9f, 0.32f, 0.2f, 0.95f);
            obstacle.GateRect.gameObject.SetActive(false);

            return obstacle;
        }

        /// <summary>
        /// Rolls a new layout at x. The gap center is 0.30..0.70, and the size is the base ±0.02,
        /// clamped to 0.13..0.35. Moving gaps start at level 3 with a 10% chance, rising 10% per
        /// level to always from level 12. Gates start at level 6 with 8%, rising to always from
        /// level 18. Gate values are rolled every time but used only when HasGate is set.
        /// </summary>
        private static void RandomizeObstacle(PipeObstacle obstacle, float x)
        {
            obstacle.X = x;
            obstacle.Width = _pipeWidth;
            obstacle.BaseGapCenter = UnityEngine.Random.Range(0.30f, 0.70f);
            obstacle.GapSize = Mathf.Clamp(_baseGapSize + UnityEngine.Random.Range(-0.02f, 0.02f), 0.13f, 0.35f);
            obstacle.Scored = false;

            float movingChance = _level >= 3 ? Mathf.Clamp01((_level - 2) * 0.10f) : 0f;
            obstacle.MovingGap = UnityEngine.Random.value < movingChance;
            obstacle.MoveAmplitude = obstacle.MovingGap ? UnityEngine.Random.Range(0.03f, 0.07f) : 0f;
            obstacle.MoveSpeed = obstacle.MovingGap ? UnityEngine.Random.Range(1.0f, 2.6f) : 0f;
            obstacle.MovePhase = UnityEngine.Random.Range(0f, 10f);

            float gateChance = _level >= 6 ? Mathf.Clamp01((_level - 5) * 0.08f) : 0f;
            obstacle.HasGate = UnityEngine.Random.value < gateChance;
            obstacle.GateHeight = UnityEngine.Random.Range(0.06f, 0.11f);
            obstacle.GateOffset = UnityEngine.Random.Range(-0.05f, 0.05f);
        }

        /// <summary>
        /// Moving gaps follow global unscaled time, so RenderObstacle and CheckCollision see the
        /// same center in a frame. The clamp keeps the gap inside 0.10..0.90. For a gap of 0.25,
        /// the center stays within 0.225..0.775.
        /// </summary>
        private static float GetObstacleGapCenter(PipeObstacle obstacle)
        {
            float center = obstacle.BaseGapCenter;
            if (obstacle.MovingGap)
                center += Mathf.Sin(Time.unscaledTime * obstacle.MoveSpeed + obstacle.MovePhase) * obstacle.MoveAmplitude;

            float half = obstacle.GapSize * 0.5f;
            center = Mathf.Clamp(center, 0.10f + half, 0.90f - half);
            return center;
        }

        /// <summary>
        /// The top pipe fills from the gap top to 1, and the bottom from 0 to the gap bottom. Caps
        /// straddle each gap edge and stick out 16% of the width on both sides. Because _pipeWidth
        /// is never below 0.11, capHeight always clamps to 0.06. For example, the top cap spans
        /// gapTop-0.033 to gapTop+0.027.
        /// </summary>
        private static void RenderObstacle(PipeObstacle obstacle)
        {
            float gapCenter = GetObstacleGapCenter(obstacle);
            float half = obstacle.GapSize * 0.5f;
            float gapBottom = gapCenter - half;
            float gapTop = gapCenter + half;

            SetAnchors(obstacle.TopRect, obstacle.X, gapTop, obstacle.X + obstacle.Width, 1f);
            SetAnchors(obstacle.BottomRect, obstacle.X, 0f, obstacle.X + obstacle.Width, gapBottom);

            float capHeight = Mathf.Clamp(0.03f + (_pipeWidth * 0.30f), 0.02f, 0.06f);
            float capInset = obstacle.Width * 0.16f;
            float topCapMin = Mathf.Clamp(gapTop - capHeight * 0.55f, 0f, 1f);
            float topCapMax = Mathf.Clamp(gapTop + capHeight * 0.45f, 0f, 1f);
            // If clamping at the field edge collapses a cap, it is kept 0.01 tall so it stays
            // visible.
            if (topCapMax <= topCapMin) topCapMax = Mathf.Min(1f, topCapMin + 0.01f);
            float bottomCapMin = Mathf.Clamp(gapBottom - capHeight * 0.45f, 0f, 1f);
            float bottomCapMax = Mathf.Clamp(gapBottom + capHeight * 0.55f, 0f, 1f);
            if (bottomCapMax <= bottomCapMin) bottomCapMax = Mathf.Min(1f, bottomCapMin + 0.01f);

            SetAnchors(
                obstacle.TopCapRect,
                obstacle.X - capInset,
                topCapMin,
                obstacle.X + obstacle.Width + capInset,
                topCapMax);
            SetAnchors(
                obstacle.BottomCapRect,
                obstacle.X - capInset,
                bottomCapMin,
                obstacle.X + obstacle.Width + capInset,
                bottomCapMax);

            SetAnchors(obstacle.TopHighlightRect, 0.05f, 0f, 0.22f, 1f);
            SetAnchors(obstacle.BottomHighlightRect, 0.05f, 0f, 0.22f, 1f);
            SetAnchors(obstacle.TopShadowRect, 0.80f, 0f, 1f, 1f);
            SetAnchors(obstacle.BottomShadowRect, 0.80f, 0f, 1f, 1f);

            if (obstacle.HasGate)
            {
                // Kept at least 0.02 inside the gap edges, matching the box CheckCollision tests.
                float gateCenter = Mathf.Clamp(gapCenter + obstacle.GateOffset, gapBottom + 0.02f, gapTop - 0.02f);
                float gateHalf = obstacle.GateHeight * 0.5f;
                SetAnchors(obstacle.GateRect, obstacle.X, gateCenter - gateHalf, obstacle.X + obstacle.Width, gateCenter + gateHalf);
                obstacle.GateRect.gameObject.SetActive(true);
            }
            else
            {
                obstacle.GateRect.gameObject.SetActive(false);
            }

            // Colors shift from green toward blue over levels 1 to 13. For example, level 7 gives
            // difficulty 0.5, halfway between.
            float difficulty = Mathf.Clamp01((_level - 1) / 12f);
            Color calmTop = new Color(0.18f, 0.75f, 0.35f, 1f);
            Color calmBottom = new Color(0.12f, 0.62f, 0.30f, 1f);
            Color hardTop = new Color(0.40f, 0.46f, 0.86f, 1f);
            Color hardBottom = new Color(0.30f, 0.40f, 0.76f, 1f);

            Color topColor = Color.Lerp(calmTop, hardTop, difficulty);
            Color bottomColor = Color.Lerp(calmBottom, hardBottom, difficulty);
            Color accentColor = Color.Lerp(new Color(0.20f, 0.84f, 0.37f, 1f), new Color(0.50f, 0.55f, 0.95f, 1f), difficulty);

            obstacle.TopImage.color = topColor;
            obstacle.BottomImage.color = bottomColor;
            obstacle.TopCapImage.color = accentColor;
            obstacle.BottomCapImage.color = accentColor;
            obstacle.GateImage.color = Color.Lerp(
                new Color(0.9f, 0.32f, 0.2f, 0.95f),
                new Color(1f, 0.15f, 0.15f, 0.95f),
                difficulty);
        }

        /// <summary>
        /// Starts at 0.8, so recycled pipes land at least one spacing past 0.8 even when every pipe
        /// is further left.
        /// </summary>
        private static float GetFarthestObstacleX()
        {
            float farthest = 0.8f;
            for (int i = 0; i < _obstacles.Count; i++)
            {
                if (_obstacles[i].X > farthest) farthest = _obstacles[i].X;
            }
            return farthest;
        }

        /// <summary>
        /// Axis-aligned box test that ignores the bird's tilt. The hit half-size is 0.045 × 0.5 ×
        /// 0.84 ≈ 0.0189. A pipe counts only while it overlaps the bird horizontally. Any part of
        /// the box above or below the gap is a hit, as is any vertical overlap with a gate. Caps
        /// are not tested.
        /// </summary>
        private static bool CheckCollision()
        {
            const float hitScale = 0.84f;
            float hitHalf = BIRD_SIZE * 0.5f * hitScale;

            // Hitbox is slightly smaller than the visual bird
            float birdL = BIRD_X - hitHalf;
            float birdR = BIRD_X + hitHalf;
            float birdT = _birdY + hitHalf;
            float birdB = _birdY - hitHalf;

            for (int i = 0; i < _obstacles.Count; i++)
            {
                var o = _obstacles[i];
                float left = o.X;
                float right = o.X + o.Width;
                if (birdR <= left || birdL >= right) continue;

                float gapCenter = GetObstacleGapCenter(o);
                float half = o.GapSize * 0.5f;
                float gapBottom = gapCenter - half;
                float gapTop = gapCenter + half;

                if (birdT > gapTop || birdB < gapBottom)
                    return true;

                if (o.HasGate)
                {
                    float gateCenter = Mathf.Clamp(gapCenter + o.GateOffset, gapBottom + 0.02f, gapTop - 0.02f);
                    float gateHalf = o.GateHeight * 0.5f;
                    float gateBottom = gateCenter - gateHalf;
                    float gateTop = gateCenter + gateHalf;
                    if (birdT > gateBottom && birdB < gateTop)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Called every frame. Tilt is velocity × 40, clamped to -35..30 degrees. A fresh flap
        /// (0.66) tilts up 26.4°, and full fall (-1.1) would give -44°, clamped to -35°. The wing
        /// swings ±22° at 18 rad/s, about one cycle every 0.35 s.
        /// </summary>
        private static void UpdateBirdVisual()
        {
            if (_birdRect == null) return;

            float half = BIRD_SIZE * 0.5f;
            SetAnchors(_birdRect, BIRD_X - half, _birdY - half, BIRD_X + half, _birdY + half);

            float wingPhase = Time.unscaledTime * 18f;
            float wingAngle = Mathf.Sin(wingPhase) * 22f;
            float tilt = Mathf.Clamp(_birdVelocity * 40f, -35f, 30f);
            _birdRect.localRotation = Quaternion.Euler(0f, 0f, tilt);

            if (_birdBellyRect != null)
                SetAnchors(_birdBellyRect, 0.14f, 0.08f, 0.84f, 0.78f);

            if (_birdWingRect != null)
            {
                SetAnchors(_birdWingRect, BIRD_X, 0.16f, 0.72f, 0.62f);
                _birdWingRect.localRotation = Quaternion.Euler(0f, 0f, wingAngle);
            }

            if (_birdEyeRect != null)
                SetAnchors(_birdEyeRect, 0.64f, 0.58f, 0.88f, 0.82f);

            if (_birdPupilRect != null)
                SetAnchors(_birdPupilRect, 0.28f, 0.18f, 0.72f, 0.70f);

            if (_birdBeakRect != null)
            {
                SetAnchors(_birdBeakRect, 0.84f, 0.40f, 1.07f, 0.60f);
                _birdBeakRect.localRotation = Quaternion.Euler(0f, 0f, -6f);
            }

            if (_birdTailRect != null)
            {
                SetAnchors(_birdTailRect, -0.10f, 0.34f, 0.12f, 0.54f);
                _birdTailRect.localRotation = Quaternion.Euler(0f, 0f, 10f);
            }

            if (_birdImage != null)
            {
                // Maps velocity -1.1..0.9 to 0..1, so the body is darker when falling and lighter
                // when rising. At 0.66 it is 0.88 of the way to the light color.
                float t = Mathf.Clamp01((_birdVelocity + 1.1f) / 2f);
                _birdImage.color = Color.Lerp(
                    new Color(1f, 0.78f, 0.16f, 1f),
                    new Color(1f, 0.95f, 0.32f, 1f),
                    t);
            }

            if (_birdWingImage != null)
            {
                float flap = Mathf.Abs(Mathf.Sin(wingPhase));
                _birdWingImage.color = Color.Lerp(
                    new Color(0.96f, 0.58f, 0.10f, 1f),
                    new Color(1f, 0.72f, 0.16f, 1f),
                    flap);
            }
        }

        /// <summary>
        /// Each label is skipped when it has not been created yet; ResetGame can run before Show
        /// has built them.
        /// </summary>
        private static void UpdateHud()
        {
            if (_scoreText != null) _scoreText.text = $"Score: {_score}";
            if (_levelText != null) _levelText.text = $"Level: {_level}";
            if (_highScoreText != null) _highScoreText.text = $"High: {_highScore}";
            if (_pointsPerPipeText != null) _pointsPerPipeText.text = $"Pts/Pipe: {GetPointsPerPipe(_level)}";
            if (_earnedText != null) _earnedText.text = $"Earned: ${_earnedMoney}";
        }

        /// <summary>
        /// Step table by level: 1 point for levels 1–2, 3 for 3–4, 5 for 5–6, 7 for 7–8 and 10 from
        /// level 9 up. For example, level 3 needs 8 pipes and pays 24.
        /// </summary>
        private static int GetPointsPerPipe(int level)
        {
            if (level <= 2) return 1;
            if (level <= 4) return 3;
            if (level <= 6) return 5;
            if (level <= 8) return 7;
            return 10;
        }

        /// <summary>
        /// The object name is the label without spaces, for example "START RUN" becomes
        /// "STARTRUNBtn". Both the label and the button image fill the anchor box.
        /// </summary>
        private static GameObject CreateButton(Transform parent, string label, Vector2 anchorMin, Vector2 anchorMax, Color color, Action onClick)
        {
            var obj = new GameObject(label.Replace(" ", "") + "Btn");
            obj.transform.SetParent(parent, false);
            var rect = obj.AddComponent<RectTransform>();
            SetAnchors(rect, anchorMin.x, anchorMin.y, anchorMax.x, anchorMax.y);
            var img = obj.AddComponent<Image>();
            img.sprite = _roundedRectSprite;
            img.color = color;
            obj.AddComponent<Button>().onClick.AddListener((Action)onClick);

            var text = _createText != null
                ? _createText(obj.transform, label, 15, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white)
                : CreateFallbackText(obj.transform, label, 15, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(text.rectTransform, 0f, 0f, 1f, 1f);
            return obj;
        }

        /// <summary>
        /// Used only when Show did not supply a text factory. It falls back to Unity's built-in
        /// Arial when no font was given.
        /// </summary>
        private static Text CreateFallbackText(Transform parent, string content, int size, FontStyle style, TextAnchor anchor,
            Color color)
        {
            var obj = new GameObject("Text");
            obj.transform.SetParent(parent, false);
            var rect = obj.AddComponent<RectTransform>();
            SetAnchors(rect, 0f, 0f, 1f, 1f);

            var text = obj.AddComponent<Text>();
            text.text = content;
            text.font = _font ?? Resources.GetBuiltinResource<Font>("Arial.ttf");
            text.fontSize = size;
            text.fontStyle = style;
            text.alignment = anchor;
            text.color = color;
            return text;
        }

        /// <summary>
        /// Zeroing the offsets makes the rect exactly the anchor box, so every position is a pure
        /// fraction of the parent. A null rect is ignored.
        /// </summary>
        private static void SetAnchors(RectTransform rt, float minX, float minY, float maxX, float maxY)
        {
            if (rt == null) return;
            rt.anchorMin = new Vector2(minX, minY);
            rt.anchorMax = new Vector2(maxX, maxY);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Stores the score as plain integer text in the user's game folder. It is skipped for an
        /// empty user. Failures are logged instead of thrown, so game over still completes.
        /// </summary>
        private static void SaveHighScore()
        {
            try
            {
                if (string.IsNullOrEmpty(_currentUser)) return;
                File.WriteAllText(AccountPaths.GameFile(AccountPaths.UserDir(_currentUser), "flappybird_stats.txt"), _highScore.ToString());
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.GAMES, $"[FlappyBirdGame] Save high score failed: {ex.Message}");
            }
        }

        private static void LoadHighScore()
        {
            // Cleared first, so an empty user, missing file or unparsable text all leave 0 rather
            // than a previous user's score.
            _highScore = 0;
            try
            {
                if (string.IsNullOrEmpty(_currentUser)) return;
                string path = AccountPaths.GameFile(AccountPaths.UserDir(_currentUser), "flappybird_stats.txt");
                if (!File.Exists(path)) return;

                string raw = File.ReadAllText(path).Trim();
                if (int.TryParse(raw, out int parsed))
                    _highScore = parsed;
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.GAMES, $"[FlappyBirdGame] Load high score failed: {ex.Message}");
            }
        }
    }
}

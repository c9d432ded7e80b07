/*
 * Runs a single Plinko minigame as a Unity UI modal. A ball falls through a triangle of pegs in
 * normalized board coordinates, and its horizontal position when it lands picks a payout
 * multiplier. Initialize stores the host callbacks for balance, spending, winnings and credit
 * score, loads the per-user best win, and sets the difficulty and the bet cap. Show then builds
 * the modal and board with factories the host supplies. The drop button charges the bet through
 * the spend callback and starts the ball, and the host must call Update every frame to step the
 * physics until LandInSlot pays out, updates the session and best-win figures, and re-enables the
 * controls. All state is in static fields that every method shares, so only one game exists at a
 * time, and the best win is kept in a per-user key=value text file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace DradeNor
{
    public static class PlinkoGame
    {
        /// <summary>
        /// Set true by Show and false by CloseGame and Hide. Update does nothing while it is false,
        /// so a ball in flight simply pauses.
        /// </summary>
        private static bool _gameRunning = false;
        /// <summary>
        /// True from a paid drop until LandInSlot. While it is set, bet and difficulty changes are
        /// refused and the bet, difficulty and drop buttons are shown disabled.
        /// </summary>
        private static bool _ballDropping = false;
        /// <summary>
        /// Normally equal to ALL_BET_OPTIONS[_betIndex]. The starting 10 matches the starting index
        /// 1.
        /// </summary>
        private static int _currentBet = 10;
        private static int _totalWinnings = 0;
        private static int _highScore = 0;
        /// <summary>
        /// Normalized board coordinates, with (0,0) at the bottom-left and (1,1) at the top-right
        /// of the board container. The value is written directly into the ball's anchors.
        /// </summary>
        private static Vector2 _ballPosition;
        /// <summary>
        /// Measured in board fractions per second, because Update multiplies it by the frame's
        /// delta time.
        /// </summary>
        private static Vector2 _ballVelocity;
        private static float _ballRadius = 8f;
        /// <summary>
        /// Update scales this by 0.001, so 800 gives a downward acceleration of 0.8 board heights
        /// per second squared.
        /// </summary>
        private static float _gravity = 800f;
        /// <summary>
        /// Factor applied to velocity after a peg reflection and to horizontal speed after a
        /// side-wall bounce.
        /// </summary>
        private static float _bounceDamping = 0.7f;
        /// <summary>
        /// CreateBoard sets this to a fixed 500, independent of the container's real size.
        /// _boardWidth is used only to derive _pegSpacing.
        /// </summary>
        private static float _boardWidth;
        private static float _boardHeight;
        /// <summary>
        /// Both this and _slotCount are overwritten by SetupDifficulty from the difficulty tables.
        /// _slotCount always equals the length of the active multiplier row.
        /// </summary>
        private static int _pegRows = 12;
        private static int _slotCount = 9;
        /// <summary>
        /// Computed in CreateBoard as _boardWidth / (_pegRows + 1), for example 500 / 13 ≈ 38.5
        /// with 12 rows.
        /// </summary>
        private static float _pegSpacing;
        /// <summary>
        /// Normalized peg centres in creation order, index-aligned with _pegs. Collision checks
        /// read this list, and AnimatePegs overwrites its entries with the wobbled positions.
        /// </summary>
        private static List<Vector2> _pegPositions = new List<Vector2>();
        /// <summary>
        /// The active row of DIFFICULTY_MULTIPLIERS. Entry i is the payout factor for slot i,
        /// counted from the left edge.
        /// </summary>
        private static float[] _currentMultipliers;
        /// <summary>
        /// Parallel to _currentMultipliers. It gives each slot's base colour, which LandInSlot
        /// brightens or dims and DropBall restores.
        /// </summary>
        private static Color[] _currentColors;
        private static float _pegRadius = 6f;
        
        /// <summary>
        /// Root of the whole UI. Each call to Show destroys it and rebuilds it, and IsModalActive
        /// and Update both check it.
        /// </summary>
        private static GameObject _gameModal;
        /// <summary>
        /// Parent of every peg, slot and the ball. CreateBoard destroys its children before
        /// building new ones.
        /// </summary>
        private static GameObject _boardContainer;
        private static GameObject _ball;
        /// <summary>
        /// A fixed 500-slot array filled by CreateBoard. Entries after the last peg stay null,
        /// which AnimatePegs and ResetPegPositions skip.
        /// </summary>
        private static GameObject[] _pegs;
        private static GameObject[] _slots;
        private static Text[] _slotTexts;
        private static Text _balanceText;
        private static Text _betText;
        private static Text _winningsText;
        private static Text _resultText;
        private static Text _difficultyText;
        private static Text _highScoreText;
        /// <summary>
        /// These button objects are looked up again by the Update…Buttons methods, which toggle
        /// their interactable flag and tint them.
        /// </summary>
        private static GameObject _dropButton;
        private static GameObject _betUpButton;
        private static GameObject _betDownButton;
        private static GameObject _cashOutButton;
        private static GameObject _diffUpButton;
        private static GameObject _diffDownButton;
        
        /// <summary>
        /// Read only by UpdateMaxBet, which runs inside Initialize, so a change in credit score
        /// takes effect on the next Initialize.
        /// </summary>
        private static Func<int> _getCreditScore;
        private static Action<int> _onWin;
        /// <summary>
        /// Receives the bet when a drop starts. _onWin later receives the full payout, and
        /// _getBalance is read again after each call so the display shows the host's figure.
        /// </summary>
        private static Action<int> _onSpend;
        private static Func<float> _getBalance;
        private static Action _onClose;
        /// <summary>
        /// Selects the per-user score file. A null or empty value makes both LoadHighScore and
        /// SaveHighScore return without touching disk.
        /// </summary>
        private static string _currentUser;
        private static Font _font;
        /// <summary>
        /// Index 0 to 2 into DIFFICULTY_MULTIPLIERS, DIFFICULTY_PEG_ROWS and _difficultyNames. Only
        /// IncreaseDifficulty and DecreaseDifficulty change it, and both keep it within that range.
        /// </summary>
        private static int _difficulty = 1;
        private static string[] _difficultyNames = new string[] { "EASY", "MEDIUM", "HARD" };
        
        /// <summary>
        /// Rows of 9, 13 and 17 multipliers for easy, medium and hard. Each row is symmetric, with
        /// the edge slots paying most and the centre slots least. The row length becomes the slot
        /// count.
        /// </summary>
        private static readonly float[][] DIFFICULTY_MULTIPLIERS = new float[][]
        {
            new float[] { 5f, 2f, 1.5f, 1f, 0.5f, 1f, 1.5f, 2f, 5f },
            new float[] { 50f, 10f, 5f, 2f, 1f, 0.5f, 0.3f, 0.5f, 1f, 2f, 5f, 10f, 50f },
            new float[] { 100f, 40f, 15f, 6f, 2f, 1f, 0.2f, 0.2f, 0.2f, 0.2f, 0.2f, 1f, 2f, 6f, 15f, 40f, 100f }
        };
        
        /// <summary>
        /// Peg rows per difficulty, index-aligned with DIFFICULTY_MULTIPLIERS. CreateBoard divides
        /// by rows minus one, so each entry must be at least 2.
        /// </summary>
        private static readonly int[] DIFFICULTY_PEG_ROWS = new int[] { 8, 12, 16 };
        
        /// <summary>
        /// Ascending bet steps. The bet always comes from this list, limited by _maxBetAmount. Caps
        /// of 175, 125 and 75 are not steps, so with a 175 cap the highest reachable bet is 150.
        /// </summary>
        private static readonly int[] ALL_BET_OPTIONS = new int[] { 5, 10, 25, 50, 100, 150, 200, 250 };
        private static int _betIndex = 1;
        /// <summary>
        /// Set from the credit score by UpdateMaxBet. It decides how far IncreaseBet can climb.
        /// </summary>
        private static int _maxBetAmount = 50;
        
        /// <summary>
        /// Cached copy of the host balance. It is refreshed by Show, UpdateBetButtons, DropBall and
        /// LandInSlot, and the drop button's enabled state is tested against it.
        /// </summary>
        private static float _balance = 0f;
        private static Action _onBalanceChanged;
        /// <summary>
        /// Together with _stuckTimer, this detects a ball that has barely moved for more than two
        /// seconds. Update then gives it a random kick.
        /// </summary>
        private static Vector2 _lastBallPosition;
        private static float _stuckTimer = 0f;
        /// <summary>
        /// Seconds since the current drop began. DropBall resets it to zero, and it drives the
        /// phase of the peg wobble.
        /// </summary>
        private static float _pegAnimationTime = 0f;
        /// <summary>
        /// Rest positions of the pegs. CreateBoard clears it, and the first AnimatePegs call after
        /// a rebuild copies it from _pegPositions.
        /// </summary>
        private static List<Vector2> _originalPegPositions = new List<Vector2>();
        
        public static bool IsGameRunning => _gameRunning;
        /// <summary>
        /// activeSelf looks only at the modal's own flag, not at its parents. This is false before
        /// the first Show and after Hide or CloseGame.
        /// </summary>
        public static bool IsModalActive => _gameModal != null && _gameModal.activeSelf;
        
        /// <summary>
        /// Must run before Show, because Show reads the cached callbacks and CreateBoard needs the
        /// colours and multipliers that SetupDifficulty prepares. Show replaces the font given here
        /// with its own argument.
        /// </summary>
        public static void Initialize(string user, Font font, Action<int> onWin, Action<int> onSpend, Func<float> getBalance, Func<int> getCreditScore, Action onClose, Action onBalanceChanged = null)
        {
            _currentUser = user;
            _font = font;
            _onWin = onWin;
            _onSpend = onSpend;
            _getBalance = getBalance;
            _getCreditScore = getCreditScore;
            _onClose = onClose;
            _onBalanceChanged = onBalanceChanged;
            
            // LoadHighScore needs _currentUser from above, and UpdateMaxBet needs _getCreditScore.
            // Both are therefore called after all fields are assigned.
            LoadHighScore();
            SetupDifficulty();
            UpdateMaxBet();
        }
        
        /// <summary>
        /// Maps the credit score to a bet cap through descending thresholds, so the first match
        /// wins. For example, 720 passes 700 and gives a cap of 150. A missing callback counts as a
        /// score of 0, which gives the lowest cap of 50.
        /// </summary>
        private static void UpdateMaxBet()
        {
            int creditScore = _getCreditScore?.Invoke() ?? 0;
            if (creditScore >= 850) _maxBetAmount = 250;
            else if (creditScore >= 800) _maxBetAmount = 200;
            else if (creditScore >= 750) _maxBetAmount = 175;
            else if (creditScore >= 700) _maxBetAmount = 150;
            else if (creditScore >= 600) _maxBetAmount = 125;
            else if (creditScore >= 500) _maxBetAmount = 100;
            else if (creditScore >= 300) _maxBetAmount = 75;
            else _maxBetAmount = 50;
            
            // Only lowers an oversized bet; a bet already within the cap keeps its index. For
            // example, with a bet of 250 and a cap of 175, the downward scan rejects 250 and 200,
            // stops at index 5, and leaves the bet at 150. The temporary assignment of 175 is
            // always overwritten, because 5 is below every cap.
            if (_currentBet > _maxBetAmount)
            {
                _currentBet = _maxBetAmount;
                for (int i = ALL_BET_OPTIONS.Length - 1; i >= 0; i--)
                {
                    if (ALL_BET_OPTIONS[i] <= _maxBetAmount)
                    {
                        _betIndex = i;
                        _currentBet = ALL_BET_OPTIONS[_betIndex];
                        break;
                    }
                }
            }
        }
        
        /// <summary>
        /// Must run after every change to _difficulty and before CreateBoard. The board reads the
        /// slot count, peg rows, colours and multipliers set here.
        /// </summary>
        private static void SetupDifficulty()
        {
            _currentMultipliers = DIFFICULTY_MULTIPLIERS[_difficulty];
            _slotCount = _currentMultipliers.Length;
            _pegRows = DIFFICULTY_PEG_ROWS[_difficulty];
            _currentColors = GenerateColorsForMultipliers(_currentMultipliers);
        }
        
        /// <summary>
        /// Chooses a colour band for each multiplier, testing thresholds from the top so the first
        /// match wins. Larger multipliers turn redder and small ones greener. For example, 40 falls
        /// in the ≥25 band, 6 in the ≥4 band, and 0.2 in the final band.
        /// </summary>
        private static Color[] GenerateColorsForMultipliers(float[] multipliers)
        {
            Color[] colors = new Color[multipliers.Length];
            for (int i = 0; i < multipliers.Length; i++)
            {
                float m = multipliers[i];
                if (m >= 1000)
                    colors[i] = new Color(0.9f, 0.1f, 0.2f);
                else if (m >= 100)
                    colors[i] = new Color(1f, 0.15f, 0.15f);
                else if (m >= 25)
                    colors[i] = new Color(1f, 0.3f, 0.2f);
                else if (m >= 9)
                    colors[i] = new Color(1f, 0.45f, 0.2f);
                else if (m >= 4)
                    colors[i] = new Color(1f, 0.6f, 0.2f);
                else if (m >= 2)
                    colors[i] = new Color(1f, 0.75f, 0.2f);
                else if (m >= 1)
                    colors[i] = new Color(0.9f, 0.85f, 0.2f);
                else if (m >= 0.5f)
                    colors[i] = new Color(0.7f, 0.8f, 0.2f);
                else if (m >= 0.3f)
                    colors[i] = new Color(0.5f, 0.7f, 0.2f);
                else
                    colors[i] = new Color(0.3f, 0.55f, 0.2f);
            }
            return colors;
        }
        
        /// <summary>
        /// Returns the in-memory best single payout. It matches the file only after LoadHighScore
        /// has run.
        /// </summary>
        public static int GetHighScore()
        {
            return _highScore;
        }
        
        /// <summary>
        /// Builds the whole modal from scratch on each call. createBox receives the parent and two
        /// normalized corner points, and createText receives the parent, text, size, style,
        /// alignment and colour. Initialize must already have run, because the board layout needs
        /// the difficulty data.
        /// </summary>
        public static void Show(Transform parent, Font font, 
            Func<Transform, Vector2, Vector2, GameObject> createBox,
            Func<Transform, string, int, FontStyle, TextAnchor, Color, Text> createText)
        {
            _font = font;
            
            // Object.Destroy takes effect at the end of the frame, so the old modal may exist
            // alongside the new one until then.
            if (_gameModal != null)
                UnityEngine.Object.Destroy(_gameModal);
            
            // Takes a fresh reading so the balance label is current when it is created below.
            _balance = _getBalance?.Invoke() ?? 0f;
            
            _gameModal = createBox(parent, new Vector2(0.1f, 0.03f), new Vector2(0.9f, 0.97f));
            _gameModal.name = "PlinkoGameModal";
            // The factory is not required to add an Image, hence the null check before tinting.
            var modalImg = _gameModal.GetComponent<Image>();
            if (modalImg != null) modalImg.color = new Color(0.08f, 0.06f, 0.12f, 1f);
            
            var title = createText(_gameModal.transform, "PLINKO", 30, FontStyle.Bold, TextAnchor.UpperCenter, new Color(1f, 0.8f, 0.2f));
            title.rectTransform.anchorMin = new Vector2(0, 1);
            title.rectTransform.anchorMax = new Vector2(1, 1);
            title.rectTransform.pivot = new Vector2(0.5f, 1);
            title.rectTransform.sizeDelta = new Vector2(0, 50);
            title.rectTransform.anchoredPosition = new Vector2(0, -5);
            
            var closeBtn = new GameObject("CloseBtn");
            closeBtn.transform.SetParent(_gameModal.transform, false);
            var closeRT = closeBtn.AddComponent<RectTransform>();
            closeRT.anchorMin = new Vector2(1, 1);
            closeRT.anchorMax = new Vector2(1, 1);
            closeRT.pivot = new Vector2(1, 1);
            closeRT.sizeDelta = new Vector2(40, 40);
            closeRT.anchoredPosition = new Vector2(-10, -10);
            var closeImg = closeBtn.AddComponent<Image>();
            closeImg.color = new Color(0.8f, 0.2f, 0.2f);
            var closeButton = closeBtn.AddComponent<Button>();
            closeButton.onClick.AddListener(new System.Action(CloseGame));
            var closeText = createText(closeBtn.transform, "X", 20, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            closeText.rectTransform.anchorMin = Vector2.zero;
            closeText.rectTransform.anchorMax = Vector2.one;
            closeText.rectTransform.offsetMin = Vector2.zero;
            closeText.rectTransform.offsetMax = Vector2.zero;
            
            // The interpolation prints a literal dollar sign and then the balance with N0
            // formatting, so 1234.6 shows as "$1,235" in a culture that groups thousands with
            // commas.
            _balanceText = createText(_gameModal.transform, $"Balance: ${_balance:N0}", 16, FontStyle.Bold, TextAnchor.MiddleLeft, new Color(0.3f, 0.9f, 0.3f));
            _balanceText.rectTransform.anchorMin = new Vector2(0.05f, 0.92f);
            _balanceText.rectTransform.anchorMax = new Vector2(0.35f, 0.96f);
            _balanceText.rectTransform.offsetMin = Vector2.zero;
            _balanceText.rectTransform.offsetMax = Vector2.zero;
            
            _highScoreText = createText(_gameModal.transform, $"Best Win: ${_highScore}", 16, FontStyle.Bold, TextAnchor.MiddleRight, new Color(1f, 0.85f, 0.2f));
            _highScoreText.rectTransform.anchorMin = new Vector2(0.65f, 0.92f);
            _highScoreText.rectTransform.anchorMax = new Vector2(0.95f, 0.96f);
            _highScoreText.rectTransform.offsetMin = Vector2.zero;
            _highScoreText.rectTransform.offsetMax = Vector2.zero;
            
            _winningsText = createText(_gameModal.transform, $"Session: ${_totalWinnings}", 16, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.2f, 0.8f, 1f));
            _winningsText.rectTransform.anchorMin = new Vector2(0.35f, 0.92f);
            _winningsText.rectTransform.anchorMax = new Vector2(0.65f, 0.96f);
            _winningsText.rectTransform.offsetMin = Vector2.zero;
            _winningsText.rectTransform.offsetMax = Vector2.zero;
            
            // The board occupies 10%–90% of the modal's width and 22%–90% of its height. Every
            // peg, slot and ball anchor is a fraction of this rectangle.
            _boardContainer = new GameObject("PlinkoBoard");
            _boardContainer.transform.SetParent(_gameModal.transform, false);
            var boardRT = _boardContainer.AddComponent<RectTransform>();
            boardRT.anchorMin = new Vector2(0.1f, 0.22f);
            boardRT.anchorMax = new Vector2(0.9f, 0.9f);
            boardRT.offsetMin = Vector2.zero;
            boardRT.offsetMax = Vector2.zero;
            var boardBg = _boardContainer.AddComponent<Image>();
            boardBg.color = new Color(0.05f, 0.03f, 0.08f, 1f);
            
            // Placed over the middle of the board and hidden until a landing, a funds error or a
            // cash-out displays a message.
            _resultText = createText(_gameModal.transform, "", 22, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(1f, 0.8f, 0.2f));
            _resultText.rectTransform.anchorMin = new Vector2(0.1f, 0.5f);
            _resultText.rectTransform.anchorMax = new Vector2(0.9f, 0.58f);
            _resultText.rectTransform.offsetMin = Vector2.zero;
            _resultText.rectTransform.offsetMax = Vector2.zero;
            _resultText.gameObject.SetActive(false);
            
            _diffDownButton = CreateButton(_gameModal.transform, "<",
                new Vector2(0.1f, 0.14f), new Vector2(0.16f, 0.2f),
                () => DecreaseDifficulty(), createText, new Color(0.4f, 0.3f, 0.5f));
            
            // Green, amber or red for easy, medium or hard. UpdateDifficultyDisplay repeats the
            // same choice when the difficulty changes.
            var diffColor = _difficulty == 0 ? new Color(0.3f, 0.7f, 0.3f) : _difficulty == 1 ? new Color(0.8f, 0.6f, 0.2f) : new Color(0.8f, 0.2f, 0.2f);
            _difficultyText = createText(_gameModal.transform, _difficultyNames[_difficulty], 14, FontStyle.Bold, TextAnchor.MiddleCenter, diffColor);
            _difficultyText.rectTransform.anchorMin = new Vector2(0.16f, 0.14f);
            _difficultyText.rectTransform.anchorMax = new Vector2(0.3f, 0.2f);
            _difficultyText.rectTransform.offsetMin = Vector2.zero;
            _difficultyText.rectTransform.offsetMax = Vector2.zero;
            
            _diffUpButton = CreateButton(_gameModal.transform, ">",
                new Vector2(0.3f, 0.14f), new Vector2(0.36f, 0.2f),
                () => IncreaseDifficulty(), createText, new Color(0.4f, 0.3f, 0.5f));
            
            _betDownButton = CreateButton(_gameModal.transform, "-",
                new Vector2(0.38f, 0.14f), new Vector2(0.44f, 0.2f),
                () => DecreaseBet(), createText, new Color(0.6f, 0.3f, 0.3f));
            
            _betText = createText(_gameModal.transform, $"Bet: ${_currentBet}", 14, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            _betText.rectTransform.anchorMin = new Vector2(0.44f, 0.14f);
            _betText.rectTransform.anchorMax = new Vector2(0.6f, 0.2f);
            _betText.rectTransform.offsetMin = Vector2.zero;
            _betText.rectTransform.offsetMax = Vector2.zero;
            
            _betUpButton = CreateButton(_gameModal.transform, "+",
                new Vector2(0.6f, 0.14f), new Vector2(0.66f, 0.2f),
                () => IncreaseBet(), createText, new Color(0.3f, 0.6f, 0.3f));
            
            _dropButton = CreateButton(_gameModal.transform, "DROP BALL",
                new Vector2(0.68f, 0.14f), new Vector2(0.9f, 0.2f),
                () => DropBall(), createText, new Color(0.8f, 0.6f, 0.1f));
            
            // The label set here is replaced straight away by UpdateCashOutButton.
            _cashOutButton = CreateButton(_gameModal.transform, $"CASH OUT ${_totalWinnings}",
                new Vector2(0.3f, 0.02f), new Vector2(0.7f, 0.08f),
                () => DoCashOut(), createText, new Color(0.2f, 0.5f, 0.2f));
            UpdateCashOutButton();
            
            var hintText = createText(_gameModal.transform, "Change difficulty for different risk/reward! Higher risk = bigger wins!", 10, FontStyle.Italic, TextAnchor.MiddleCenter, new Color(0.5f, 0.5f, 0.5f));
            hintText.rectTransform.anchorMin = new Vector2(0, 0.09f);
            hintText.rectTransform.anchorMax = new Vector2(1, 0.13f);
            hintText.rectTransform.offsetMin = Vector2.zero;
            hintText.rectTransform.offsetMax = Vector2.zero;
            
            // Needs _boardContainer from above and the difficulty data prepared in Initialize.
            // Without them, _currentColors and _currentMultipliers would be null.
            CreateBoard();
            // CreateBoard always leaves the new ball hidden at its start anchor. If a drop was in
            // flight when the modal was last hidden, this shows the ball again, and the next
            // Update moves it to the kept _ballPosition.
            _ball.SetActive(_ballDropping);
            
            // The button refreshes come last because they read the balance and _ballDropping to
            // decide what may be clicked.
            _gameRunning = true;
            _gameModal.SetActive(true);
            UpdateBetButtons();
            UpdateDifficultyButtons();
        }
        
        /// <summary>
        /// Refused during a drop, because rebuilding the board mid-flight would change the
        /// multiplier table and slot count that LandInSlot reads. At the top difficulty nothing
        /// changes.
        /// </summary>
        private static void IncreaseDifficulty()
        {
            if (_ballDropping) return;
            if (_difficulty < 2)
            {
                _difficulty++;
                // SetupDifficulty must run before CreateBoard so the rebuilt board uses the new
                // rows, slots and colours.
                SetupDifficulty();
                UpdateDifficultyDisplay();
                CreateBoard();
            }
        }
        
        /// <summary>
        /// Mirror of IncreaseDifficulty. It does nothing at easy or while a ball is dropping.
        /// </summary>
        private static void DecreaseDifficulty()
        {
            if (_ballDropping) return;
            if (_difficulty > 0)
            {
                _difficulty--;
                SetupDifficulty();
                UpdateDifficultyDisplay();
                CreateBoard();
            }
        }
        
        /// <summary>
        /// Updates the difficulty label's text and colour, then refreshes the arrow buttons so they
        /// match the new index.
        /// </summary>
        private static void UpdateDifficultyDisplay()
        {
            if (_difficultyText != null)
            {
                _difficultyText.text = _difficultyNames[_difficulty];
                var diffColor = _difficulty == 0 ? new Color(0.3f, 0.7f, 0.3f) : _difficulty == 1 ? new Color(0.8f, 0.6f, 0.2f) : new Color(0.8f, 0.2f, 0.2f);
                _difficultyText.color = diffColor;
            }
            UpdateDifficultyButtons();
        }
        
        /// <summary>
        /// Disables and greys the left arrow at easy and the right arrow at hard, and disables both
        /// while a ball is dropping.
        /// </summary>
        private static void UpdateDifficultyButtons()
        {
            if (_diffDownButton != null)
            {
                var btn = _diffDownButton.GetComponent<Button>();
                var img = _diffDownButton.GetComponent<Image>();
                bool canDown = _difficulty > 0 && !_ballDropping;
                if (btn != null) btn.interactable = canDown;
                if (img != null) img.color = canDown ? new Color(0.4f, 0.3f, 0.5f) : new Color(0.25f, 0.25f, 0.25f);
            }
            if (_diffUpButton != null)
            {
                var btn = _diffUpButton.GetComponent<Button>();
                var img = _diffUpButton.GetComponent<Image>();
                bool canUp = _difficulty < 2 && !_ballDropping;
                if (btn != null) btn.interactable = canUp;
                if (img != null) img.color = canUp ? new Color(0.4f, 0.3f, 0.5f) : new Color(0.25f, 0.25f, 0.25f);
            }
        }
        
        /// <summary>
        /// Creates an Image with a Button that fills the given anchor box exactly, since its
        /// offsets are zeroed. A label covers the whole button. The object is named after the label
        /// text with "Btn" appended.
        /// </summary>
        private static GameObject CreateButton(Transform parent, string text, Vector2 anchorMin, Vector2 anchorMax, Action onClick, Func<Transform, string, int, FontStyle, TextAnchor, Color, Text> createText, Color bgColor)
        {
            var btn = new GameObject(text + "Btn");
            btn.transform.SetParent(parent, false);
            var rt = btn.AddComponent<RectTransform>();
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            var img = btn.AddComponent<Image>();
            img.color = bgColor;
            var button = btn.AddComponent<Button>();
            button.onClick.AddListener(new System.Action(() => onClick()));
            
            var txt = createText(btn.transform, text, 16, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            txt.rectTransform.anchorMin = Vector2.zero;
            txt.rectTransform.anchorMax = Vector2.one;
            txt.rectTransform.offsetMin = Vector2.zero;
            txt.rectTransform.offsetMax = Vector2.zero;
            
            return btn;
        }
        
        /// <summary>
        /// Rebuilds the pegs, slots and ball inside the container for the current difficulty. All
        /// positions are normalized anchors, so the layout scales with the container.
        /// </summary>
        private static void CreateBoard()
        {
            // Destroyed children disappear only at the end of the frame, so old and new objects
            // coexist briefly.
            if (_boardContainer != null)
            {
                foreach (Transform child in _boardContainer.transform)
                    UnityEngine.Object.Destroy(child.gameObject);
            }
            
            var boardRT = _boardContainer.GetComponent<RectTransform>();
            _boardWidth = 500f;
            _boardHeight = 450f;
            
            _pegSpacing = _boardWidth / (_pegRows + 1);
            _pegPositions.Clear();
            _originalPegPositions.Clear();
            
            // Pegs are drawn at 8, 7 or 6 pixels for boards of up to 8, up to 12, or more rows.
            float pegSizeBase = _pegRows <= 8 ? 8f : _pegRows <= 12 ? 7f : 6f;
            
            // The largest table has 16 rows of 3 to 18 pegs, 168 pegs in all, so this array never
            // fills with the shown tables.
            _pegs = new GameObject[500];
            int pegCount = 0;
            float pegTopY = 0.86f;
            float pegBottomY = 0.13f;
            // Vertical gap between rows in board fractions. For example, 8 rows give (0.86 − 0.13)
            // / 7 ≈ 0.104.
            float pegRowSpacing = (pegTopY - pegBottomY) / (_pegRows - 1);
            float maxServerWidth = 0.9f;
            // The per-row peg cap is one more than the slot count. In all three tables the last
            // row reaches it exactly: 3 + 7 = 10 on easy, 3 + 11 = 14 on medium and 3 + 15 = 18 on
            // hard.
            int extraSlots = _slotCount + 1;
            
            for (int row = 0; row < _pegRows; row++)
            {
                float yPos = pegTopY - (row * pegRowSpacing);
                
                // The first row has 3 pegs and each later row adds one, forming the triangle until
                // the cap is reached.
                int pegsInRow = 3 + row;
                if (pegsInRow > extraSlots) pegsInRow = extraSlots;
                
                // Row width grows in proportion to its peg count, and the row is centred. For
                // example, the first easy row has 0.9 × 3/10 = 0.27 of width with spacing 0.135
                // starting at 0.365, so its pegs sit at 0.365, 0.5 and 0.635.
                float rowWidth = maxServerWidth * (pegsInRow / (float)extraSlots);
                float xSpacing = pegsInRow > 1 ? rowWidth / (pegsInRow - 1) : 0;
                float startX = 0.5f - (rowWidth / 2);
                
                for (int i = 0; i < pegsInRow; i++)
                {
                    float xPos = startX + (i * xSpacing);
                    
                    // Pegs outside 0.04–0.96 are skipped. With the shown tables the widest row
                    // spans 0.05 to 0.95, so nothing is trimmed unless the layout numbers change.
                    if (xPos < 0.04f || xPos > 0.96f) continue;
                    
                    var pegGO = new GameObject($"Peg_{row}_{i}");
                    pegGO.transform.SetParent(_boardContainer.transform, false);
                    var rt = pegGO.AddComponent<RectTransform>();
                    rt.anchorMin = new Vector2(xPos, yPos);
                    rt.anchorMax = new Vector2(xPos, yPos);
                    rt.pivot = new Vector2(0.5f, 0.5f);
                    rt.sizeDelta = new Vector2(pegSizeBase, pegSizeBase);
                    
                    var pegImg = pegGO.AddComponent<Image>();
                    pegImg.color = new Color(0.9f, 0.85f, 1f);
                    // Each peg gets its own newly built 16-pixel circle sprite.
                    pegImg.sprite = CreateCircleSprite(16);
                    
                    // Added in the same step as the _pegs entry below, so index i names the same
                    // peg in both lists. AnimatePegs and ResetPegPositions rely on that.
                    _pegPositions.Add(new Vector2(xPos, yPos));
                    
                    if (pegCount < _pegs.Length)
                        _pegs[pegCount++] = pegGO;
                }
            }
            
            _slots = new GameObject[_slotCount];
            _slotTexts = new Text[_slotCount];
            
            // The slots span 0.025 to 0.975 of the board width, with a 0.003 gap on each side of
            // every slot. LandInSlot uses the same width and origin to turn x into a slot index.
            // For 9 slots the width is about 0.1056.
            float slotWidth = 0.95f / _slotCount;
            float startXSlot = 0.025f;
            
            for (int i = 0; i < _slotCount; i++)
            {
                var slotGO = new GameObject($"Slot_{i}");
                slotGO.transform.SetParent(_boardContainer.transform, false);
                var rt = slotGO.AddComponent<RectTransform>();
                rt.anchorMin = new Vector2(startXSlot + (i * slotWidth) + 0.003f, 0.01f);
                rt.anchorMax = new Vector2(startXSlot + ((i + 1) * slotWidth) - 0.003f, 0.1f);
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
                
                var img = slotGO.AddComponent<Image>();
                img.color = _currentColors[i];
                
                var textGO = new GameObject("Text");
                textGO.transform.SetParent(slotGO.transform, false);
                var textRT = textGO.AddComponent<RectTransform>();
                textRT.anchorMin = Vector2.zero;
                textRT.anchorMax = Vector2.one;
                textRT.offsetMin = Vector2.zero;
                textRT.offsetMax = Vector2.zero;
                var tx = textGO.AddComponent<Text>();
                tx.font = _font;
                tx.fontSize = _slotCount > 9 ? 11 : 13;
                tx.fontStyle = FontStyle.Bold;
                tx.alignment = TextAnchor.MiddleCenter;
                tx.color = Color.white;
                // This assignment supersedes the one above. 17 slots get size 9, 13 slots get 11,
                // and 9 slots get 13.
                tx.fontSize = _slotCount > 13 ? 9 : (_slotCount > 9 ? 11 : 13);
                
                // Multipliers of 1 or more print with no decimals, so the 1.5 slots show a rounded
                // whole number. Values below 1 keep one decimal, for example "0.3x".
                float m = _currentMultipliers[i];
                if (m >= 1000) tx.text = $"{m:F0}";
                else if (m >= 100) tx.text = $"{m:F0}x";
                else if (m >= 10) tx.text = $"{m:F0}x";
                else if (m >= 1) tx.text = $"{m:F0}x";
                else tx.text = $"{m:F1}x";
                
                _slots[i] = slotGO;
                _slotTexts[i] = tx;
            }
            
            // The ball starts hidden at the top centre. DropBall moves it to the randomized start
            // before showing it.
            _ball = new GameObject("Ball");
            _ball.transform.SetParent(_boardContainer.transform, false);
            var ballRT = _ball.AddComponent<RectTransform>();
            ballRT.anchorMin = new Vector2(0.5f, 0.95f);
            ballRT.anchorMax = new Vector2(0.5f, 0.95f);
            ballRT.pivot = new Vector2(0.5f, 0.5f);
            ballRT.sizeDelta = new Vector2(10f, 10f);
            var ballImg = _ball.AddComponent<Image>();
            ballImg.color = new Color(1f, 0.85f, 0.2f);
            ballImg.sprite = CreateCircleSprite(32);
            _ball.SetActive(false);
        }
        
        /// <summary>
        /// Draws a square RGBA circle texture. Inside the radius, brightness falls from 1 at the
        /// centre to 0.7 at the rim, and a one-pixel band beyond it fades alpha to 0. With a
        /// resolution of 16 the centre is 8 and the radius 7, so a pixel 7.5 away gets alpha 0.5.
        /// </summary>
        private static Sprite CreateCircleSprite(int resolution)
        {
            var tex = new Texture2D(resolution, resolution, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            
            float center = resolution / 2f;
            float radius = (resolution / 2f) - 1f;
            
            for (int y = 0; y < resolution; y++)
            {
                for (int x = 0; x < resolution; x++)
                {
                    float dist = Vector2.Distance(new Vector2(x, y), new Vector2(center, center));
                    if (dist <= radius)
                    {
                        float brightness = 1f - (dist / radius) * 0.3f;
                        tex.SetPixel(x, y, new Color(brightness, brightness, brightness, 1f));
                    }
                    else if (dist <= radius + 1f)
                    {
                        float alpha = 1f - (dist - radius);
                        tex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                    }
                    else
                    {
                        tex.SetPixel(x, y, new Color(0f, 0f, 0f, 0f));
                    }
                }
            }
            // SetPixel changes only the CPU copy of the texture. Apply uploads it so the sprite
            // shows the drawn pixels.
            tex.Apply();
            
            // Setting pixels-per-unit equal to the resolution makes the sprite one unit wide, with
            // its pivot at the centre.
            return Sprite.Create(tex, new Rect(0, 0, resolution, resolution), new Vector2(0.5f, 0.5f), resolution);
        }
        
        /// <summary>
        /// Wired to the X button. Unlike Hide, it also notifies the host through _onClose. A ball
        /// in flight keeps its state and resumes when Show is called again.
        /// </summary>
        private static void CloseGame()
        {
            _gameRunning = false;
            _gameModal.SetActive(false);
            _onClose?.Invoke();
        }
        
        /// <summary>
        /// A ball in flight stays in flight, paused, and falls on when the game is shown again.
        /// </summary>
        public static void Hide()
        {
            _gameRunning = false;
            if (_gameModal != null)
                _gameModal.SetActive(false);
        }
        
        /// <summary>
        /// Moves to the next bet step that does not exceed the cap. Because the steps are
        /// ascending, the first step found is the next one, and if none qualifies nothing changes
        /// and the display is not touched.
        /// </summary>
        private static void IncreaseBet()
        {
            if (_ballDropping) return;
            for (int i = _betIndex + 1; i < ALL_BET_OPTIONS.Length; i++)
            {
                if (ALL_BET_OPTIONS[i] <= _maxBetAmount)
                {
                    _betIndex = i;
                    _currentBet = ALL_BET_OPTIONS[_betIndex];
                    UpdateBetDisplay();
                    UpdateBetButtons();
                    break;
                }
            }
        }
        
        /// <summary>
        /// Steps down one option. A lower step can never exceed the cap, so no cap check is needed
        /// here.
        /// </summary>
        private static void DecreaseBet()
        {
            if (_ballDropping) return;
            if (_betIndex > 0)
            {
                _betIndex--;
                _currentBet = ALL_BET_OPTIONS[_betIndex];
                UpdateBetDisplay();
                UpdateBetButtons();
            }
        }
        
        private static void UpdateBetDisplay()
        {
            if (_betText != null)
                _betText.text = $"Bet: ${_currentBet}";
        }
        
        /// <summary>
        /// Refreshes the cached balance and its label along with all the bet controls. The drop
        /// button is enabled only when the balance covers the current bet and no ball is dropping.
        /// </summary>
        private static void UpdateBetButtons()
        {
            _balance = _getBalance?.Invoke() ?? 0f;
            
            if (_balanceText != null)
                _balanceText.text = $"Balance: ${_balance:N0}";
            
            if (_betDownButton != null)
            {
                var btn = _betDownButton.GetComponent<Button>();
                var img = _betDownButton.GetComponent<Image>();
                bool canDown = _betIndex > 0 && !_ballDropping;
                if (btn != null) btn.interactable = canDown;
                if (img != null) img.color = canDown ? new Color(0.6f, 0.3f, 0.3f) : new Color(0.3f, 0.3f, 0.3f);
            }
            
            if (_betUpButton != null)
            {
                var btn = _betUpButton.GetComponent<Button>();
                var img = _betUpButton.GetComponent<Image>();
                // Bet-up stays enabled only while some higher step is within the cap. The scan
                // uses the same rule as IncreaseBet.
                bool canUp = false;
                for (int i = _betIndex + 1; i < ALL_BET_OPTIONS.Length; i++)
                {
                    if (ALL_BET_OPTIONS[i] <= _maxBetAmount)
                    {
                        canUp = true;
                        break;
                    }
                }
                canUp = canUp && !_ballDropping;
                if (btn != null) btn.interactable = canUp;
                if (img != null) img.color = canUp ? new Color(0.3f, 0.6f, 0.3f) : new Color(0.3f, 0.3f, 0.3f);
            }
            
            if (_dropButton != null)
            {
                var btn = _dropButton.GetComponent<Button>();
                var img = _dropButton.GetComponent<Image>();
                bool canDrop = _balance >= _currentBet && !_ballDropping;
                if (btn != null) btn.interactable = canDrop;
                if (img != null) img.color = canDrop ? new Color(0.8f, 0.6f, 0.1f) : new Color(0.4f, 0.4f, 0.4f);
                
                var btnText = _dropButton.GetComponentInChildren<Text>();
                if (btnText != null)
                {
                    // The label checks run in order: lack of funds first when idle, then
                    // "dropping" during a drop, otherwise the normal label.
                    if (_balance < _currentBet && !_ballDropping)
                        btnText.text = "INSUFFICIENT FUNDS";
                    else if (_ballDropping)
                        btnText.text = "DROPPING...";
                    else
                        btnText.text = "DROP BALL";
                }
            }
        }
        
        /// <summary>
        /// Checks funds against a fresh balance, charges the bet, resets the slot colours, places
        /// the ball randomly near the top, and marks the drop active. From then on, Update moves
        /// the ball each frame until it lands.
        /// </summary>
        private static void DropBall()
        {
            if (_ballDropping) return;
            
            _balance = _getBalance?.Invoke() ?? 0f;
            
            // If funds are short, an error appears in the result text and nothing is charged or
            // started.
            if (_balance < _currentBet)
            {
                if (_resultText != null)
                {
                    _resultText.text = "Not enough funds!";
                    _resultText.color = new Color(1f, 0.3f, 0.3f);
                    _resultText.gameObject.SetActive(true);
                }
                return;
            }
            
            // The stake is taken before the ball moves. LandInSlot later pays the full payout, so
            // the net result of a drop is the payout minus the bet.
            _onSpend?.Invoke(_currentBet);
            
            _balance = _getBalance?.Invoke() ?? 0f;
            _onBalanceChanged?.Invoke();
            
            if (_balanceText != null)
                _balanceText.text = $"Balance: ${_balance:N0}";
            
            if (_resultText != null)
                _resultText.gameObject.SetActive(false);
            
            // Undoes the lit and dimmed colours that the previous landing applied to the slots.
            for (int i = 0; i < _slotCount; i++)
            {
                if (i < _slots.Length && _slots[i] != null)
                {
                    var slotImg = _slots[i].GetComponent<Image>();
                    slotImg.color = _currentColors[i];
                }
            }
            
            // The ball starts within ±0.02 of centre at height 0.92, above the first peg row at
            // 0.86. It has a small random sideways drift and a slight downward speed.
            float startOffset = UnityEngine.Random.Range(-0.02f, 0.02f);
            _ballPosition = new Vector2(0.5f + startOffset, 0.92f);
            _ballVelocity = new Vector2(UnityEngine.Random.Range(-0.02f, 0.02f), -0.05f);
            // The stuck timer and last position are reset so a previous drop's history cannot
            // trigger a kick.
            _stuckTimer = 0f;
            _lastBallPosition = _ballPosition;
            
            if (_ball != null)
            {
                var ballRT = _ball.GetComponent<RectTransform>();
                ballRT.anchorMin = new Vector2(_ballPosition.x, _ballPosition.y);
                ballRT.anchorMax = new Vector2(_ballPosition.x, _ballPosition.y);
                ballRT.sizeDelta = new Vector2(10f, 10f);
                _ball.SetActive(true);
            }
            
            _ballDropping = true;
            _pegAnimationTime = 0f;
            
            // These refreshes disable the bet, difficulty and drop controls now that _ballDropping
            // is true.
            UpdateBetButtons();
            UpdateDifficultyButtons();
            
            DabLogger.Info(DabLogger.LogModule.GAMES, $"[DopeBank] Plinko ball dropped! Bet: ${_currentBet}, Balance: ${_balance}");
        }
        
        /// <summary>
        /// Moves each peg around its rest point on sine and cosine curves. The x amplitude is 0.004
        /// and the y amplitude 0.002, and each peg's phase is shifted by 0.7 radians per index. The
        /// moved positions are written back into _pegPositions, so collisions test against the
        /// wobbling pegs.
        /// </summary>
        private static void AnimatePegs(float dt)
        {
            if (_pegs == null || _pegPositions.Count == 0) return;
            
            _pegAnimationTime += dt;
            
            // The rest positions are copied from the first call after CreateBoard. Taking a new
            // list keeps the later writes to _pegPositions from changing this snapshot.
            if (_originalPegPositions.Count == 0)
            {
                _originalPegPositions = new List<Vector2>(_pegPositions);
            }
            
            float wobbleAmount = 0.004f;
            float wobbleSpeed = 8f;
            
            for (int i = 0; i < _pegPositions.Count && i < _pegs.Length; i++)
            {
                if (_pegs[i] == null) continue;
                
                var pegRT = _pegs[i].GetComponent<RectTransform>();
                if (pegRT == null) continue;
                
                float phase = i * 0.7f;
                float wobbleX = Mathf.Sin(_pegAnimationTime * wobbleSpeed + phase) * wobbleAmount;
                float wobbleY = Mathf.Cos(_pegAnimationTime * wobbleSpeed * 1.3f + phase * 0.5f) * wobbleAmount * 0.5f;
                
                Vector2 origPos = _originalPegPositions[i];
                float newX = origPos.x + wobbleX;
                float newY = origPos.y + wobbleY;
                
                pegRT.anchorMin = new Vector2(newX, newY);
                pegRT.anchorMax = new Vector2(newX, newY);
                _pegPositions[i] = new Vector2(newX, newY);
            }
        }
        
        /// <summary>
        /// Returns every peg to its snapshot position so the board lies still between drops. With
        /// no snapshot the pegs never moved, so there is nothing to do.
        /// </summary>
        private static void ResetPegPositions()
        {
            if (_originalPegPositions.Count == 0) return;
            
            for (int i = 0; i < _pegPositions.Count && i < _pegs.Length; i++)
            {
                if (_pegs[i] == null) continue;
                if (i >= _originalPegPositions.Count) continue;
                
                var pegRT = _pegs[i].GetComponent<RectTransform>();
                if (pegRT == null) continue;
                
                Vector2 origPos = _originalPegPositions[i];
                pegRT.anchorMin = new Vector2(origPos.x, origPos.y);
                pegRT.anchorMax = new Vector2(origPos.x, origPos.y);
                _pegPositions[i] = origPos;
            }
        }
        
        /// <summary>
        /// The host must call this every frame. It does work only while a drop is running and the
        /// modal is shown. It uses unscaled time, so the ball still moves when Time.timeScale is
        /// zero.
        /// </summary>
        public static void Update()
        {
            if (!_gameRunning || !_ballDropping || _gameModal == null || !_gameModal.activeSelf) return;
            
            float dt = Time.unscaledDeltaTime;
            
            AnimatePegs(dt);
            
            // The ball counts as stuck when it has moved less than 0.001 since the previous frame.
            // After more than two seconds of that, it gets a random sideways kick and an extra
            // downward push.
            if (Vector2.Distance(_ballPosition, _lastBallPosition) < 0.001f)
            {
                _stuckTimer += dt;
                if (_stuckTimer > 2f)
                {
                    _ballVelocity.x += UnityEngine.Random.Range(-0.1f, 0.1f);
                    _ballVelocity.y -= 0.05f;
                    _stuckTimer = 0f;
                }
            }
            else
            {
                _stuckTimer = 0f;
            }
            _lastBallPosition = _ballPosition;
            
            // At 60 frames per second, dt is about 0.0167, so each frame adds about 0.0133
            // downward speed.
            _ballVelocity.y -= _gravity * dt * 0.001f;
            
            // The speed cap of 0.4 board per second means the fall from 0.92 to below 0.12 takes
            // at least two seconds.
            float maxSpeed = 0.4f;
            if (_ballVelocity.magnitude > maxSpeed)
                _ballVelocity = _ballVelocity.normalized * maxSpeed;
            
            // A ball that is rising or nearly stalled above 0.15 gets an extra 0.005 downward
            // speed each frame, which keeps it falling.
            if (_ballVelocity.y > -0.01f && _ballPosition.y > 0.15f)
            {
                _ballVelocity.y -= 0.005f;
            }
            
            _ballPosition += _ballVelocity * dt;
            
            float pegSizeNorm = 0.006f;
            float ballSizeNorm = 0.006f;
            // A collision happens within a combined distance of 0.012 in board fractions.
            float minDist = pegSizeNorm + ballSizeNorm;
            
            foreach (var peg in _pegPositions)
            {
                float dist = Vector2.Distance(_ballPosition, peg);
                // The lower bound avoids normalizing a near-zero vector when the ball sits almost
                // exactly on a peg centre.
                if (dist < minDist && dist > 0.0005f)
                {
                    Vector2 normal = (_ballPosition - peg).normalized;
                    // The velocity is reflected off the contact normal, scaled by 0.7, and given a
                    // random ±0.05 sideways jitter. Any upward result is turned into a downward
                    // one at 30% strength, and a near-zero vertical speed is set to −0.04.
                    _ballVelocity = Vector2.Reflect(_ballVelocity, normal) * _bounceDamping;
                    
                    _ballVelocity.x += UnityEngine.Random.Range(-0.05f, 0.05f);
                    
                    if (_ballVelocity.y > 0) _ballVelocity.y = -Mathf.Abs(_ballVelocity.y) * 0.3f;
                    if (Mathf.Abs(_ballVelocity.y) < 0.02f) _ballVelocity.y = -0.04f;
                    
                    // The ball is pushed to 0.022 from the peg centre, well outside the 0.012
                    // contact range, so the same peg cannot catch it again next frame. The break
                    // limits handling to one peg per frame.
                    _ballPosition = peg + normal * (minDist + 0.01f);
                    
                    break;
                }
            }
            
            // The side walls sit at 0.03 and 0.97. The ball is moved back inside, and its
            // horizontal speed is pointed inward with a minimum of 0.01.
            if (_ballPosition.x < 0.03f)
            {
                _ballPosition.x = 0.035f;
                _ballVelocity.x = Mathf.Abs(_ballVelocity.x) * _bounceDamping + 0.01f;
            }
            else if (_ballPosition.x > 0.97f)
            {
                _ballPosition.x = 0.965f;
                _ballVelocity.x = -Mathf.Abs(_ballVelocity.x) * _bounceDamping - 0.01f;
            }
            
            if (_ball != null)
            {
                var ballRT = _ball.GetComponent<RectTransform>();
                ballRT.anchorMin = new Vector2(_ballPosition.x, _ballPosition.y);
                ballRT.anchorMax = new Vector2(_ballPosition.x, _ballPosition.y);
            }
            
            // Below 0.12 the ball has passed the lowest peg row at 0.13 and reached the slot band.
            // Leaving the outer bounds also ends the drop, with x pulled into 0.05–0.95 so it maps
            // to a slot.
            if (_ballPosition.y < 0.12f)
            {
                LandInSlot();
            }
            else if (_ballPosition.y > 1.1f || _ballPosition.y < -0.1f || 
                _ballPosition.x < -0.1f || _ballPosition.x > 1.1f)
            {
                _ballPosition.x = Mathf.Clamp(_ballPosition.x, 0.05f, 0.95f);
                LandInSlot();
            }
        }
        
        /// <summary>
        /// Ends the drop, maps the ball's x to a slot using the geometry from CreateBoard, pays
        /// out, and updates the session, best-win, message and slot highlight. For example, with 9
        /// slots, x = 0.5 gives (0.475) / 0.1056 ≈ 4.5, so slot 4 pays 0.5x, and a bet of 10 wins
        /// 5.
        /// </summary>
        private static void LandInSlot()
        {
            _ballDropping = false;
            ResetPegPositions();
            
            float slotWidth = 0.95f / _slotCount;
            int slotIndex = Mathf.FloorToInt((_ballPosition.x - 0.025f) / slotWidth);
            // The clamp keeps the index inside the array even if x lies beyond the slot band's
            // edges.
            slotIndex = Mathf.Clamp(slotIndex, 0, _slotCount - 1);
            
            float multiplier = _currentMultipliers[slotIndex];
            // Mathf.RoundToInt rounds halves to the even number. So 25 × 0.3 = 7.5 gives 8, but 5
            // × 0.5 = 2.5 gives 2.
            int winAmount = Mathf.RoundToInt(_currentBet * multiplier);
            
            // A payout of zero calls no host callback. The stake charged in DropBall is then the
            // whole loss.
            if (winAmount > 0)
            {
                _onWin?.Invoke(winAmount);
                _onBalanceChanged?.Invoke();
            }
            
            // The session figure is net of stake. For example, a bet of 100 landing on 0.2x pays
            // 20 and adds −80.
            int netWins = winAmount - _currentBet;
            _totalWinnings += netWins;
            
            // The best win is the largest single payout, not a net amount. It is saved as soon as
            // it is beaten.
            if (winAmount > _highScore)
            {
                _highScore = winAmount;
                SaveHighScore();
                if (_highScoreText != null)
                    _highScoreText.text = $"Best Win: ${_highScore}";
            }
            
            if (_resultText != null)
            {
                // Messages come in tiers: 10x and up is huge, 5x and up is big, and 1x and up is a
                // win (1x just returns the stake). Anything below 1x shows the amount lost.
                if (multiplier >= 10)
                {
                    _resultText.text = $"HUGE WIN! {multiplier}x = ${winAmount}!";
                    _resultText.color = new Color(1f, 0.3f, 0.3f);
                }
                else if (multiplier >= 5)
                {
                    _resultText.text = $"BIG WIN! {multiplier}x = ${winAmount}!";
                    _resultText.color = new Color(1f, 0.8f, 0.2f);
                }
                else if (multiplier >= 1)
                {
                    _resultText.text = $"Win! {multiplier}x = ${winAmount}";
                    _resultText.color = new Color(0.3f, 0.9f, 0.3f);
                }
                else
                {
                    _resultText.text = $"{multiplier}x = ${winAmount} (Lost ${_currentBet - winAmount})";
                    _resultText.color = new Color(1f, 0.4f, 0.4f);
                }
                _resultText.gameObject.SetActive(true);
            }
            
            // The landing slot is brightened by 0.3 per channel, capped at 1, and every other slot
            // is halved with alpha kept at 1. DropBall restores the base colours.
            for (int i = 0; i < _slotCount; i++)
            {
                if (i < _slots.Length && _slots[i] != null)
                {
                    var slotImg = _slots[i].GetComponent<Image>();
                    if (i == slotIndex)
                    {
                        Color litColor = _currentColors[i];
                        litColor.r = Mathf.Min(1f, litColor.r + 0.3f);
                        litColor.g = Mathf.Min(1f, litColor.g + 0.3f);
                        litColor.b = Mathf.Min(1f, litColor.b + 0.3f);
                        slotImg.color = litColor;
                    }
                    else
                    {
                        Color dimColor = _currentColors[i] * 0.5f;
                        dimColor.a = 1f;
                        slotImg.color = dimColor;
                    }
                }
            }
            
            // The balance is read again after the payout so the label and the drop button reflect
            // the host's new figure.
            _balance = _getBalance?.Invoke() ?? 0f;
            if (_balanceText != null)
                _balanceText.text = $"Balance: ${_balance:N0}";
            
            UpdateBetButtons();
            UpdateCashOutButton();
            
            if (_winningsText != null)
            {
                _winningsText.text = $"Session: ${_totalWinnings}";
                _winningsText.color = _totalWinnings >= 0 ? new Color(0.2f, 0.8f, 1f) : new Color(1f, 0.4f, 0.4f);
            }
            
            DabLogger.Info(DabLogger.LogModule.GAMES, $"[DopeBank] Plinko landed in slot {slotIndex + 1}! {multiplier}x = ${winAmount}");
        }
        
        /// <summary>
        /// Shows a session summary and resets the session counter. It calls none of the host
        /// callbacks, so it moves no money; the payouts already went through _onWin. It does
        /// nothing unless the session is in profit.
        /// </summary>
        private static void DoCashOut()
        {
            if (_totalWinnings <= 0) return;
            
            if (_resultText != null)
            {
                _resultText.text = $"Session complete! +${_totalWinnings}";
                _resultText.color = new Color(0.3f, 1f, 0.3f);
                _resultText.gameObject.SetActive(true);
            }
            
            _totalWinnings = 0;
            UpdateCashOutButton();
            
            if (_winningsText != null)
                _winningsText.text = $"Session: $0";
        }
        
        /// <summary>
        /// The cash-out button's label and tint follow the session total. The button stays
        /// clickable, and DoCashOut ignores clicks when the total is not positive.
        /// </summary>
        private static void UpdateCashOutButton()
        {
            if (_cashOutButton != null)
            {
                var txt = _cashOutButton.GetComponentInChildren<Text>();
                if (txt != null)
                    txt.text = _totalWinnings > 0 ? $"Session Total: ${_totalWinnings}" : "No Winnings Yet";
                
                var img = _cashOutButton.GetComponent<Image>();
                if (img != null)
                    img.color = _totalWinnings > 0 ? new Color(0.2f, 0.5f, 0.2f) : new Color(0.3f, 0.3f, 0.3f);
            }
        }
        
        /// <summary>
        /// Performs a read-modify-write on the shared per-user scores file, so other keys in it are
        /// kept. Only lines that split into exactly one key and an integer value survive the
        /// rewrite. An example line is "PlinkoHighScore=500". Any exception is logged rather than
        /// thrown.
        /// </summary>
        public static void SaveHighScore()
        {
            try
            {
                if (string.IsNullOrEmpty(_currentUser)) return;
                string path = AccountPaths.GameFile(AccountPaths.UserDir(_currentUser), "game_scores.txt");
                Dictionary<string, int> scores = new Dictionary<string, int>();
                
                if (File.Exists(path))
                {
                    foreach (var line in File.ReadAllLines(path))
                    {
                        var parts = line.Split('=');
                        if (parts.Length == 2 && int.TryParse(parts[1].Trim(), out int val))
                            scores[parts[0].Trim()] = val;
                    }
                }
                
                // The Plinko entry is replaced or added. Other keys keep whatever values were read
                // above.
                scores["PlinkoHighScore"] = _highScore;
                
                var lines = new List<string>();
                foreach (var kvp in scores)
                    lines.Add($"{kvp.Key}={kvp.Value}");
                File.WriteAllLines(path, lines.ToArray());
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.GAMES, "[DopeBank] Failed to save Plinko score: " + ex.Message);
            }
        }
        
        /// <summary>
        /// Resets the best win to 0 first, so a missing user, a missing file or an unparsable line
        /// leaves it at 0. If several lines match the key, the last one wins. Exceptions are
        /// logged, keeping 0 or the value already read.
        /// </summary>
        public static void LoadHighScore()
        {
            _highScore = 0;
            try
            {
                if (string.IsNullOrEmpty(_currentUser)) return;
                string path = AccountPaths.GameFile(AccountPaths.UserDir(_currentUser), "game_scores.txt");
                if (File.Exists(path))
                {
                    foreach (var line in File.ReadAllLines(path))
                    {
                        var parts = line.Split('=');
                        if (parts.Length == 2 && parts[0].Trim() == "PlinkoHighScore" && int.TryParse(parts[1].Trim(), out int val))
                        {
                            _highScore = val;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.GAMES, "[DopeBank] Failed to load Plinko score: " + ex.Message);
            }
        }
    }
}

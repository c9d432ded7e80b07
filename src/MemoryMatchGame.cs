/*
 * Runs a timed card-pairs mini-game inside a Unity UI modal, with all state held in static fields.
 * Initialize stores the user and callbacks and loads the saved best score. Show builds the modal
 * and opens the difficulty picker, whose buttons call StartGame; that shuffles symbol pairs, and
 * BuildGrid makes one clickable card per slot that routes to OnCardClicked. The host must call
 * Update every frame to run the countdown, fade match highlights and turn a mismatched pair back
 * face down. EndGame keeps a higher best score, reports the result through the end callback and
 * shows the game-over panel, whose button returns to the picker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace DradeNor
{
    /// <summary>
    /// Memory match / pairs game.
    /// Flip cards to find matching pairs before time runs out.
    /// 3 difficulty levels with increasing grid sizes.
    /// </summary>
    public static class MemoryMatchGame
    {
        /// <summary>
        /// Phase gates the flow: OnCardClicked acts only in Playing, and Checking blocks clicks
        /// while a mismatched pair stays visible. Update counts the timer down only in Playing, so
        /// the clock pauses during Checking.
        /// </summary>
        private enum Phase { DifficultySelect, Playing, Checking, GameOver }
        private static Phase _phase = Phase.DifficultySelect;
        /// <summary>
        /// Besides the grid size, this picks the base points per match in OnCardClicked: 0 gives
        /// 10, 1 gives 15, and any other value gives 25.
        /// </summary>
        private static int _difficulty = 0; // 0=easy 4x3, 1=medium 4x4, 2=hard 5x4

        // Card config
        private static int _gridCols = 4;
        private static int _gridRows = 3;
        /// <summary>
        /// Must be exactly half of cols times rows, because StartGame fills every slot from a list
        /// of 2 * _totalPairs ids. It must also stay at most 10, since each id indexes SYMBOLS and
        /// SYMBOL_COLORS; hard mode uses all ten.
        /// </summary>
        private static int _totalPairs = 6;
        private static int _matchedPairs = 0;

        // Card data
        private static int[] _cardSymbols; // index into SYMBOLS
        private static bool[] _cardMatched;
        /// <summary>
        /// Matched cards keep this true and are never reset, so clicks on them are rejected by both
        /// the matched and the flipped checks.
        /// </summary>
        private static bool[] _cardFlipped; // currently showing face
        private static readonly string[] SYMBOLS = { "$", "#", "@", "&", "%", "+", "*", "!", "=", "?" };
        /// <summary>
        /// Parallel to SYMBOLS: the same id picks both the glyph and its colour in ShowCard.
        /// </summary>
        private static readonly Color[] SYMBOL_COLORS = {
            new Color(0.2f, 0.8f, 0.3f), new Color(0.3f, 0.5f, 0.9f), new Color(0.9f, 0.2f, 0.2f),
            new Color(0.6f, 0.3f, 0.8f), new Color(0.9f, 0.6f, 0.1f), new Color(0.2f, 0.8f, 0.8f),
            new Color(0.9f, 0.85f, 0.1f), new Color(0.9f, 0.3f, 0.6f), new Color(0.2f, 0.7f, 0.6f),
            new Color(0.9f, 0.5f, 0.7f)
        };

        // Score
        private static int _score = 0;
        private static int _highScore = 0;
        private static int _combo = 0;
        /// <summary>
        /// Seconds left, set per difficulty in StartGame. It is also the base of the speed bonus
        /// when every pair is found.
        /// </summary>
        private static float _timer = 60f;
        private static float _checkTimer = 0f; // delay before hiding unmatched cards
        /// <summary>
        /// -1 means no card. Both are set at once only for an instant on a match, or for the whole
        /// Checking phase after a mismatch.
        /// </summary>
        private static int _firstFlipped = -1;
        private static int _secondFlipped = -1;
        /// <summary>
        /// After a match the two cards show bright green for 0.4 s; when this runs out, Update
        /// switches them to COLOR_CARD_MATCHED.
        /// </summary>
        private static float _matchFlashTimer = 0f;
        private static int _lastMatchIdx1 = -1;
        private static int _lastMatchIdx2 = -1;

        // Colors
        private static readonly Color COLOR_GOLD = new Color(1f, 0.84f, 0f);
        private static readonly Color COLOR_CARD_DOWN = new Color(0.18f, 0.20f, 0.28f);
        private static readonly Color COLOR_CARD_UP = new Color(0.12f, 0.12f, 0.16f);
        private static readonly Color COLOR_CARD_MATCHED = new Color(0.10f, 0.25f, 0.12f);
        private static readonly Color COLOR_BG = new Color(0.06f, 0.06f, 0.10f, 1f);

        // UI
        private static GameObject _gameModal;
        private static Image _modalBgImage;
        private static Text _titleText;
        private static Text _highScoreText;
        private static Text _timerText;
        private static Text _scoreText;
        private static Text _matchesText;
        private static Text _comboText;
        private static Text _statusText;

        // Difficulty select
        private static GameObject _difficultyPanel;

        // Grid
        private static GameObject _gridContainer;
        private static GameObject[] _cardObjects;
        private static Image[] _cardImages;
        private static Text[] _cardTexts;

        // Game over
        private static GameObject _gameOverPanel;
        private static Text _gameOverText;
        private static Text _finalScoreText;
        private static GameObject _playAgainButton;

        // Callbacks
        private static Action<int, string> _onGameEnd;
        private static Action _onClose;
        private static string _currentUser;
        private static Font _font;
        /// <summary>
        /// Captured in Show and reused later by ShowDifficultySelect and BuildGrid, so Show must
        /// run before either of them.
        /// </summary>
        private static Func<Transform, Vector2, Vector2, GameObject> _createBox;
        private static Func<Transform, string, int, FontStyle, TextAnchor, Color, Text> _createText;

        /// <summary>
        /// Update returns at once unless this is true, so no timers advance while the modal is
        /// hidden or destroyed.
        /// </summary>
        public static bool IsModalActive => _gameModal != null && _gameModal.activeSelf;
        /// <summary>
        /// The user name decides where stats are read and written. LoadStats runs here so
        /// GetHighScore reports the saved value before Show is ever called. Show later replaces the
        /// font stored here.
        /// </summary>
        public static void Initialize(string user, Font font, Action<int, string> onGameEnd, Action onClose, Func<string> unused)
        {
            _currentUser = user;
            _font = font;
            _onGameEnd = onGameEnd;
            _onClose = onClose;
            LoadStats();
        }

        public static int GetHighScore() => _highScore;

        /// <summary>
        /// A missing file leaves the high score at 0. Any IO error is logged and otherwise
        /// ignored.
        /// </summary>
        private static void LoadStats()
        {
            _highScore = 0;
            try
            {
                var path = AccountPaths.GameFile(AccountPaths.UserDir(_currentUser), "memorymatch_stats.txt");
                if (File.Exists(path))
                {
                    var lines = File.ReadAllLines(path);
                    // Only the first line is read. On text that does not parse, TryParse writes 0
                    // into _highScore, so a bad file also yields a best score of 0.
                    if (lines.Length >= 1) int.TryParse(lines[0], out _highScore);
                }
            }
            catch (Exception ex) { DabLogger.Minor(DabLogger.LogModule.GAMES, $"[MemoryMatchGame] Failed to load stats: {ex.Message}"); }
        }

        private static void SaveStats()
        {
            // The file holds nothing but the best score as text, and WriteAllText replaces any
            // earlier content. Errors are logged and the game carries on.
            try { File.WriteAllText(AccountPaths.GameFile(AccountPaths.UserDir(_currentUser), "memorymatch_stats.txt"), _highScore.ToString()); }
            catch (Exception ex) { DabLogger.Minor(DabLogger.LogModule.GAMES, $"[MemoryMatchGame] Failed to save stats: {ex.Message}"); }
        }

        #region Show / Hide

        /// <summary>
        /// Calls Hide first, so a second Show destroys the old modal instead of stacking a new one
        /// on it. The modal covers 10%–90% of the parent's width and 3%–97% of its height.
        /// </summary>
        public static void Show(Transform parent, Font font,
            Func<Transform, Vector2, Vector2, GameObject> createBox,
            Func<Transform, string, int, FontStyle, TextAnchor, Color, Text> createText)
        {
            Hide();
            _font = font;
            _createBox = createBox;
            _createText = createText;

            _gameModal = createBox(parent, new Vector2(0.10f, 0.03f), new Vector2(0.90f, 0.97f));
            _gameModal.name = "MemoryMatchGameModal";
            // Guarded because the box factory may return an object without an Image, in which case
            // the background keeps whatever the factory gave it.
            _modalBgImage = _gameModal.GetComponent<Image>();
            if (_modalBgImage != null) _modalBgImage.color = COLOR_BG;

            _titleText = createText(_gameModal.transform, "MEMORY MATCH", 24, FontStyle.Bold, TextAnchor.MiddleCenter, COLOR_GOLD);
            SetAnchors(_titleText.rectTransform, 0.25f, 0.93f, 0.75f, 0.99f);

            // Anchor and pivot both sit at the top-right corner, so this 40x40 button stays 10
            // units in from that corner at any modal size.
            var closeBtn = new GameObject("CloseBtn");
            closeBtn.transform.SetParent(_gameModal.transform, false);
            var cbRT = closeBtn.AddComponent<RectTransform>();
            cbRT.anchorMin = new Vector2(1f, 1f); cbRT.anchorMax = new Vector2(1f, 1f);
            cbRT.pivot = new Vector2(1f, 1f); cbRT.sizeDelta = new Vector2(40, 40);
            cbRT.anchoredPosition = new Vector2(-10, -10);
            closeBtn.AddComponent<Image>().color = new Color(0.8f, 0.2f, 0.2f);
            var cbButton = closeBtn.AddComponent<Button>();
            var cbProxy = closeBtn.AddComponent<ButtonActionProxy>();
            // The click goes through a ButtonActionProxy: the lambda is registered and the proxy's
            // Invoke is wired to onClick. Closing tears down the modal first and only then tells
            // the host through _onClose.
            cbProxy.SetId(ButtonActionProxy.Register(() => { Hide(); _onClose?.Invoke(); }));
            cbButton.onClick.AddListener(cbProxy.Invoke);
            var xTxt = createText(closeBtn.transform, "X", 20, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(xTxt.rectTransform, 0, 0, 1, 1);

            // The $ in front of the braces is a literal character inside the interpolated string,
            // so a best of 120 shows as "Best: $120".
            _highScoreText = createText(_gameModal.transform, $"Best: ${_highScore}", 12, FontStyle.Normal, TextAnchor.MiddleRight, new Color(0.9f, 0.7f, 0.2f));
            SetAnchors(_highScoreText.rectTransform, 0.70f, 0.93f, 0.90f, 0.99f);

            // Timer
            _timerText = createText(_gameModal.transform, "", 16, FontStyle.Bold, TextAnchor.MiddleLeft, new Color(0.9f, 0.3f, 0.3f));
            SetAnchors(_timerText.rectTransform, 0.05f, 0.88f, 0.25f, 0.93f);

            // Stats row
            _scoreText = createText(_gameModal.transform, "Score: $0", 14, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(_scoreText.rectTransform, 0.3f, 0.88f, 0.55f, 0.93f);

            _matchesText = createText(_gameModal.transform, "", 14, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.3f, 0.8f, 0.3f));
            SetAnchors(_matchesText.rectTransform, 0.55f, 0.88f, 0.75f, 0.93f);

            _comboText = createText(_gameModal.transform, "", 14, FontStyle.Bold, TextAnchor.MiddleRight, COLOR_GOLD);
            SetAnchors(_comboText.rectTransform, 0.75f, 0.88f, 0.95f, 0.93f);

            // Status text
            _statusText = createText(_gameModal.transform, "", 16, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(_statusText.rectTransform, 0.1f, 0.03f, 0.9f, 0.10f);

            // Grid container
            _gridContainer = new GameObject("GridContainer");
            _gridContainer.transform.SetParent(_gameModal.transform, false);
            var gRT = _gridContainer.AddComponent<RectTransform>();
            SetAnchors(gRT, 0.05f, 0.12f, 0.95f, 0.86f);
            var gImg = _gridContainer.AddComponent<Image>();
            gImg.color = new Color(0.04f, 0.04f, 0.06f);
            _gridContainer.SetActive(false);

            // Game over panel
            _gameOverPanel = new GameObject("GameOverPanel");
            _gameOverPanel.transform.SetParent(_gameModal.transform, false);
            var goRT = _gameOverPanel.AddComponent<RectTransform>();
            SetAnchors(goRT, 0.15f, 0.30f, 0.85f, 0.70f);
            var goImg = _gameOverPanel.AddComponent<Image>();
            goImg.color = new Color(0.08f, 0.08f, 0.12f, 0.95f);
            _gameOverPanel.SetActive(false);

            _gameOverText = createText(_gameOverPanel.transform, "GAME OVER!", 28, FontStyle.Bold, TextAnchor.MiddleCenter, COLOR_GOLD);
            SetAnchors(_gameOverText.rectTransform, 0.05f, 0.65f, 0.95f, 0.90f);
            _finalScoreText = createText(_gameOverPanel.transform, "", 18, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(_finalScoreText.rectTransform, 0.05f, 0.40f, 0.95f, 0.60f);

            _playAgainButton = new GameObject("PlayAgainButton");
            _playAgainButton.transform.SetParent(_gameOverPanel.transform, false);
            var paRT = _playAgainButton.AddComponent<RectTransform>();
            SetAnchors(paRT, 0.2f, 0.08f, 0.8f, 0.35f);
            var paImg = _playAgainButton.AddComponent<Image>();
            paImg.color = new Color(0.2f, 0.6f, 0.3f);
            var paTxt = createText(_playAgainButton.transform, "PLAY AGAIN", 18, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(paTxt.rectTransform, 0, 0, 1, 1);
            var paButton = _playAgainButton.AddComponent<Button>();
            var paProxy = _playAgainButton.AddComponent<ButtonActionProxy>();
            // Play again returns to difficulty select rather than restarting at the same
            // difficulty.
            paProxy.SetId(ButtonActionProxy.Register(() => ShowDifficultySelect()));
            paButton.onClick.AddListener(paProxy.Invoke);

            ShowDifficultySelect();
        }

        /// <summary>
        /// Needs _gameModal, _gridContainer and _gameOverPanel from Show. Any earlier panel is
        /// destroyed and a new one with three buttons is built, and the HUD texts are blanked until
        /// a round starts.
        /// </summary>
        private static void ShowDifficultySelect()
        {
            _phase = Phase.DifficultySelect;
            _gridContainer.SetActive(false);
            _gameOverPanel.SetActive(false);
            if (_difficultyPanel != null) UnityEngine.Object.Destroy(_difficultyPanel);

            _difficultyPanel = new GameObject("DifficultyPanel");
            _difficultyPanel.transform.SetParent(_gameModal.transform, false);
            var dpRT = _difficultyPanel.AddComponent<RectTransform>();
            SetAnchors(dpRT, 0.10f, 0.20f, 0.90f, 0.85f);

            var title = _createText(_difficultyPanel.transform, "SELECT DIFFICULTY", 22, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(title.rectTransform, 0.05f, 0.80f, 0.95f, 0.95f);

            // Easy
            var easyBtn = new GameObject("EasyBtn");
            easyBtn.transform.SetParent(_difficultyPanel.transform, false);
            var easyRT = easyBtn.AddComponent<RectTransform>();
            SetAnchors(easyRT, 0.1f, 0.55f, 0.9f, 0.75f);
            easyBtn.AddComponent<Image>().color = new Color(0.15f, 0.40f, 0.20f);
            // The grid, time and pay shown in these labels are fixed text. They are not read from
            // the values that StartGame and OnCardClicked use.
            var easyTxt = _createText(easyBtn.transform, "EASY  -  4x3 Grid  |  60s  |  $10/match", 14, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(easyTxt.rectTransform, 0, 0, 1, 1);
            var easyButton = easyBtn.AddComponent<Button>();
            var easyProxy = easyBtn.AddComponent<ButtonActionProxy>();
            easyProxy.SetId(ButtonActionProxy.Register(() => StartGame(0)));
            easyButton.onClick.AddListener(easyProxy.Invoke);

            // Medium
            var medBtn = new GameObject("MedBtn");
            medBtn.transform.SetParent(_difficultyPanel.transform, false);
            var medRT = medBtn.AddComponent<RectTransform>();
            SetAnchors(medRT, 0.1f, 0.30f, 0.9f, 0.50f);
            medBtn.AddComponent<Image>().color = new Color(0.40f, 0.35f, 0.10f);
            var medTxt = _createText(medBtn.transform, "MEDIUM  -  4x4 Grid  |  50s  |  $15/match", 14, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(medTxt.rectTransform, 0, 0, 1, 1);
            var medButton = medBtn.AddComponent<Button>();
            var medProxy = medBtn.AddComponent<ButtonActionProxy>();
            medProxy.SetId(ButtonActionProxy.Register(() => StartGame(1)));
            medButton.onClick.AddListener(medProxy.Invoke);

            // Hard
            var hardBtn = new GameObject("HardBtn");
            hardBtn.transform.SetParent(_difficultyPanel.transform, false);
            var hardRT = hardBtn.AddComponent<RectTransform>();
            SetAnchors(hardRT, 0.1f, 0.05f, 0.9f, 0.25f);
            hardBtn.AddComponent<Image>().color = new Color(0.50f, 0.15f, 0.15f);
            var hardTxt = _createText(hardBtn.transform, "HARD  -  5x4 Grid  |  40s  |  $25/match", 14, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(hardTxt.rectTransform, 0, 0, 1, 1);
            var hardButton = hardBtn.AddComponent<Button>();
            var hardProxy = hardBtn.AddComponent<ButtonActionProxy>();
            hardProxy.SetId(ButtonActionProxy.Register(() => StartGame(2)));
            hardButton.onClick.AddListener(hardProxy.Invoke);

            _timerText.text = "";
            _scoreText.text = "";
            _matchesText.text = "";
            _comboText.text = "";
            _statusText.text = "";
        }

        #endregion

        #region Game Logic

        /// <summary>
        /// Resets all per-round state and then picks grid size, pair count and time from the
        /// difficulty. Any value other than 0, 1 or 2 leaves the previous round's grid settings and
        /// time in place.
        /// </summary>
        private static void StartGame(int difficulty)
        {
            _difficulty = difficulty;
            _phase = Phase.Playing;
            _score = 0;
            _matchedPairs = 0;
            _combo = 0;
            _firstFlipped = -1;
            _secondFlipped = -1;
            _matchFlashTimer = 0f;

            switch (difficulty)
            {
                case 0: _gridCols = 4; _gridRows = 3; _totalPairs = 6; _timer = 60f; break;
                case 1: _gridCols = 4; _gridRows = 4; _totalPairs = 8; _timer = 50f; break;
                case 2: _gridCols = 5; _gridRows = 4; _totalPairs = 10; _timer = 40f; break;
            }

            int totalCards = _gridCols * _gridRows;
            _cardSymbols = new int[totalCards];
            _cardMatched = new bool[totalCards];
            _cardFlipped = new bool[totalCards];

            // Create pairs
            var symbolList = new List<int>();
            // Adds each id twice, giving the two cards of a pair, e.g. easy yields 0,0,1,1,…,5,5
            // for 12 slots.
            for (int i = 0; i < _totalPairs; i++)
            {
                symbolList.Add(i);
                symbolList.Add(i);
            }

            // Shuffle
            for (int i = symbolList.Count - 1; i > 0; i--)
            {
                // Fisher–Yates shuffle. Random.Range with int arguments excludes its upper bound,
                // so i + 1 lets an element stay where it is.
                int j = UnityEngine.Random.Range(0, i + 1);
                int tmp = symbolList[i]; symbolList[i] = symbolList[j]; symbolList[j] = tmp;
            }
            // The list has exactly totalCards entries only because _totalPairs * 2 equals cols *
            // rows for every configured difficulty.
            for (int i = 0; i < totalCards; i++)
            {
                _cardSymbols[i] = symbolList[i];
                _cardMatched[i] = false;
                _cardFlipped[i] = false;
            }

            if (_difficultyPanel != null) { UnityEngine.Object.Destroy(_difficultyPanel); _difficultyPanel = null; }
            _gameOverPanel.SetActive(false);
            _gridContainer.SetActive(true);

            BuildGrid();
            UpdateUI();
        }

        /// <summary>
        /// Layout uses anchor fractions of the container: a 2% outer margin and 1% gaps. Example
        /// for 4 columns: cardW = (1 - 0.04 - 0.03) / 4 = 0.2325, so column 1 starts at x = 0.02 +
        /// 0.2425 = 0.2625.
        /// </summary>
        private static void BuildGrid()
        {
            // Clear existing
            for (int i = _gridContainer.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(_gridContainer.transform.GetChild(i).gameObject);

            int total = _gridCols * _gridRows;
            _cardObjects = new GameObject[total];
            _cardImages = new Image[total];
            _cardTexts = new Text[total];

            float pad = 0.02f;
            float cardW = (1f - pad * 2 - (_gridCols - 1) * 0.01f) / _gridCols;
            float cardH = (1f - pad * 2 - (_gridRows - 1) * 0.01f) / _gridRows;

            for (int row = 0; row < _gridRows; row++)
            {
                for (int col = 0; col < _gridCols; col++)
                {
                    // Row-major slot index; this is the same index used by _cardSymbols,
                    // _cardMatched and _cardFlipped.
                    int idx = row * _gridCols + col;
                    float x = pad + col * (cardW + 0.01f);
                    // UI anchors count y upward from the bottom, so row 0 is placed at the top.
                    // With 3 rows cardH ≈ 0.3133, and row 0 spans about 0.667 to 0.98.
                    float y = 1f - pad - (row + 1) * cardH - row * 0.01f;

                    var card = new GameObject($"Card_{idx}");
                    card.transform.SetParent(_gridContainer.transform, false);
                    var crt = card.AddComponent<RectTransform>();
                    SetAnchors(crt, x, y, x + cardW, y + cardH);

                    var img = card.AddComponent<Image>();
                    img.color = COLOR_CARD_DOWN;

                    var txt = _createText(card.transform, "", 28, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
                    SetAnchors(txt.rectTransform, 0, 0, 1, 1);

                    var button = card.AddComponent<Button>();
                    var proxy = card.AddComponent<ButtonActionProxy>();
                    int capturedIdx = idx;
                    // Each card's lambda holds its own slot index, so a click reports which card
                    // was pressed.
                    proxy.SetId(ButtonActionProxy.Register(() => OnCardClicked(capturedIdx)));
                    button.onClick.AddListener(proxy.Invoke);

                    _cardObjects[idx] = card;
                    _cardImages[idx] = img;
                    _cardTexts[idx] = txt;
                }
            }
        }

        /// <summary>
        /// A click is ignored unless the round is Playing and the card is still face down and
        /// unmatched. The first valid click is stored, and the second either scores a match or
        /// starts the Checking delay.
        /// </summary>
        private static void OnCardClicked(int idx)
        {
            if (_phase != Phase.Playing) return;
            if (_cardMatched[idx]) return;
            if (_cardFlipped[idx]) return; // already showing
            // Stops a third card from being turned while a pair is still pending.
            if (_firstFlipped >= 0 && _secondFlipped >= 0) return; // waiting for check

            // Flip this card
            _cardFlipped[idx] = true;
            ShowCard(idx, true);

            if (_firstFlipped < 0)
            {
                _firstFlipped = idx;
                return;
            }
            else
            {
                _secondFlipped = idx;
                if (_cardSymbols[_firstFlipped] == _cardSymbols[_secondFlipped])
                {
                    // Match!
                    _cardMatched[_firstFlipped] = true;
                    _cardMatched[_secondFlipped] = true;
                    _matchedPairs++;
                    _combo++;

                    int basePts = _difficulty == 0 ? 10 : _difficulty == 1 ? 15 : 25;
                    // The combo multiplies the base points, capped at 4. Example on medium: the
                    // third match in a row earns 15 * 3 = 45, and the fifth earns 15 * 4 = 60.
                    int multiplier = Mathf.Min(_combo, 4);
                    int pts = basePts * multiplier;
                    _score += pts;

                    _lastMatchIdx1 = _firstFlipped;
                    _lastMatchIdx2 = _secondFlipped;
                    _matchFlashTimer = 0.4f;

                    // Highlight matched cards
                    if (_cardImages[_firstFlipped] != null) _cardImages[_firstFlipped].color = new Color(0.15f, 0.50f, 0.20f);
                    if (_cardImages[_secondFlipped] != null) _cardImages[_secondFlipped].color = new Color(0.15f, 0.50f, 0.20f);

                    _statusText.text = _combo > 1 ? $"MATCH! {multiplier}x Combo! +${pts}" : $"MATCH! +${pts}";
                    _statusText.color = new Color(0.3f, 0.9f, 0.3f);

                    // Clearing both lets the next click start a new pair right away, with no
                    // Checking delay after a match.
                    _firstFlipped = -1;
                    _secondFlipped = -1;

                    // Check win
                    if (_matchedPairs >= _totalPairs)
                    {
                        // Whole seconds left, times two. Example: 23.7 s left gives 23 * 2 = 46
                        // bonus points.
                        int bonus = Mathf.FloorToInt(_timer) * 2;
                        _score += bonus;
                        _statusText.text = $"ALL MATCHED! Speed Bonus: +${bonus}";
                        EndGame();
                        // Returning here skips UpdateUI, so the final totals appear on the
                        // game-over panel that EndGame fills in.
                        return;
                    }
                }
                else
                {
                    // No match — schedule hide
                    _phase = Phase.Checking;
                    _checkTimer = 0.8f;
                    // A miss breaks the streak, so the next match is scored at 1x again.
                    _combo = 0;
                    _statusText.text = "No match...";
                    _statusText.color = new Color(0.8f, 0.4f, 0.2f);
                }
            }

            UpdateUI();
        }

        /// <summary>
        /// Only changes how the card looks; callers update _cardFlipped themselves.
        /// </summary>
        private static void ShowCard(int idx, bool faceUp)
        {
            if (_cardImages[idx] == null || _cardTexts[idx] == null) return;

            if (faceUp)
            {
                int sym = _cardSymbols[idx];
                _cardImages[idx].color = COLOR_CARD_UP;
                _cardTexts[idx].text = SYMBOLS[sym];
                _cardTexts[idx].color = SYMBOL_COLORS[sym];
            }
            else
            {
                _cardImages[idx].color = COLOR_CARD_DOWN;
                _cardTexts[idx].text = "";
            }
        }

        private static void UpdateUI()
        {
            // F0 rounds to whole seconds, so 59.6 s left shows "60s".
            if (_timerText != null) _timerText.text = $"Time: {_timer:F0}s";
            if (_scoreText != null) _scoreText.text = $"Score: ${_score}";
            if (_matchesText != null) _matchesText.text = $"Pairs: {_matchedPairs}/{_totalPairs}";
            // The combo is shown only from the second match in a row onward.
            if (_comboText != null) _comboText.text = _combo > 1 ? $"Combo: {_combo}x" : "";
        }

        /// <summary>
        /// Reached either when all pairs are found or when the timer runs out. The best score is
        /// raised before SaveStats, so the file always gets the current best. The host callback
        /// fires only for a score above 0.
        /// </summary>
        private static void EndGame()
        {
            _phase = Phase.GameOver;

            if (_score > _highScore)
            {
                _highScore = _score;
                if (_highScoreText != null) _highScoreText.text = $"Best: ${_highScore}";
            }

            if (_score > 0) _onGameEnd?.Invoke(_score, "Memory Match");
            SaveStats();

            _gameOverPanel.SetActive(true);
            // Telling the two endings apart relies on the pair count alone, since both paths end
            // up here.
            if (_matchedPairs >= _totalPairs)
            {
                _gameOverText.text = "ALL MATCHED!";
                _gameOverText.color = new Color(0.3f, 0.9f, 0.3f);
            }
            else
            {
                _gameOverText.text = "TIME'S UP!";
                _gameOverText.color = new Color(0.9f, 0.3f, 0.3f);
            }
            _finalScoreText.text = $"Total Score: ${_score}\nMatches: {_matchedPairs}/{_totalPairs}";
        }

        #endregion

        #region Update

        /// <summary>
        /// Must be called by the host each frame. Per-frame time drives the countdown, the match
        /// flash and the mismatch delay.
        /// </summary>
        public static void Update()
        {
            if (!IsModalActive) return;
            float dt = Time.deltaTime;

            if (_phase == Phase.Playing)
            {
                _timer -= dt;
                // Clamped to 0 so the HUD and the speed-bonus arithmetic never see a negative
                // time. The return skips the rest of this frame's work once the round is over.
                if (_timer <= 0f) { _timer = 0f; EndGame(); return; }
                if (_timerText != null)
                {
                    _timerText.text = $"Time: {_timer:F0}s";
                    // Colour bands: red below 10 s, orange below 20 s, green otherwise.
                    if (_timer < 10f) _timerText.color = new Color(0.9f, 0.2f, 0.2f);
                    else if (_timer < 20f) _timerText.color = new Color(0.9f, 0.6f, 0.2f);
                    else _timerText.color = new Color(0.3f, 0.8f, 0.3f);
                }

                // Match flash fade
                if (_matchFlashTimer > 0f)
                {
                    _matchFlashTimer -= dt;
                    if (_matchFlashTimer <= 0f)
                    {
                        // The -1 checks cover a flash whose indices were already cleared.
                        if (_lastMatchIdx1 >= 0 && _cardImages[_lastMatchIdx1] != null)
                            _cardImages[_lastMatchIdx1].color = COLOR_CARD_MATCHED;
                        if (_lastMatchIdx2 >= 0 && _cardImages[_lastMatchIdx2] != null)
                            _cardImages[_lastMatchIdx2].color = COLOR_CARD_MATCHED;
                        _lastMatchIdx1 = -1;
                        _lastMatchIdx2 = -1;
                    }
                }
            }
            else if (_phase == Phase.Checking)
            {
                _checkTimer -= dt;
                if (_checkTimer <= 0f)
                {
                    // Hide non-matched cards
                    if (_firstFlipped >= 0) { _cardFlipped[_firstFlipped] = false; ShowCard(_firstFlipped, false); }
                    if (_secondFlipped >= 0) { _cardFlipped[_secondFlipped] = false; ShowCard(_secondFlipped, false); }
                    _firstFlipped = -1;
                    _secondFlipped = -1;
                    _phase = Phase.Playing;
                    _statusText.text = "";
                }
            }
        }
        #endregion

        /// <summary>
        /// Zero offsets make the rect fill its anchor box exactly. All coordinates are fractions of
        /// the parent rect.
        /// </summary>
        private static void SetAnchors(RectTransform rt, float minX, float minY, float maxX, float maxY)
        { rt.anchorMin = new Vector2(minX, minY); rt.anchorMax = new Vector2(maxX, maxY); rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero; }

        /// <summary>
        /// Deactivating before Destroy hides the modal in the current frame, because Unity carries
        /// out Destroy later. The cleared references make IsModalActive false, so Update stops.
        /// </summary>
        public static void Hide()
        {
            _phase = Phase.DifficultySelect;
            if (_difficultyPanel != null) { UnityEngine.Object.Destroy(_difficultyPanel); _difficultyPanel = null; }
            if (_gameModal != null) { _gameModal.SetActive(false); UnityEngine.Object.Destroy(_gameModal); _gameModal = null; }
            _gridContainer = null; _gameOverPanel = null;
            _cardObjects = null; _cardImages = null; _cardTexts = null;
        }
    }
}

/*
 * Runs a double-or-nothing coin flip game as a Unity UI modal whose stake, payout and balance all
 * go through callbacks passed to Initialize. Initialize must run first: it stores the callbacks,
 * loads the per-user stats file and caps the bet by credit score. Show builds the modal and
 * ResetGame puts it in the betting phase. From there play moves through StartFlip, then Update,
 * which the owner must call each frame because this static class gets no Unity callbacks. Update
 * hands off to CompleteFlip, then LetItRide, CashOut or ResetGame. EndGame records each finished
 * game in a 20-entry history and writes it to disk. All state lives in static fields shared by
 * every method, so only one modal can exist at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using MelonLoader;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DradeNor
{
    /// <summary>
    /// Coin Flip Game: Bet that a coin flip lands on your chosen side.
    /// 50% chance to win; the multiplier grows by 0.5x with each consecutive win.
    /// Players can "Let it ride" (stake the winnings again) or cash out.
    /// Visual: 3D spinning coin, animated backgrounds, flip history.
    /// </summary>
    public static class CoinFlipGame
    {
        // State
        private static bool _gameRunning = false;
        /// <summary>
        /// True from the moment a flip starts until CompleteFlip runs; Update animates the coin
        /// only while both this and _isFlipping are set.
        /// </summary>
        private static bool _waitingForFlip = false;
        private static int _currentBet = 25;
        private static int _currentWinnings = 0;
        private static int _consecutiveWins = 0;
        /// <summary>
        /// Holds the multiplier the next win would pay, 1 + 0.5 × (wins + 1). After the first win
        /// it becomes 2.0. ResetGame sets it back to 1.5.
        /// </summary>
        private static float _currentMultiplier = 1.5f;
        private static int _bestWin = 0;
        private static float _balance = 0f;
        private static string _playerChoice = "HEADS"; // HEADS or TAILS
        private static string _flipResult = ""; // HEADS or TAILS
        private static bool _lastWon = false;
        /// <summary>
        /// Assigned in StartFlip only when the streak is zero, so across a let-it-ride chain it
        /// keeps the first stake while _currentBet grows. EndGame reports this value as the entry's
        /// bet.
        /// </summary>
        private static int _originalBet = 25; // Track the original bet for display

        // Flip animation state
        private static float _flipTimer = 0f;
        /// <summary>
        /// Update compares _flipTimer against this. Both the deceleration curve and the bounce are
        /// computed from _flipTimer / _flipDuration, so changing it stretches the whole animation
        /// evenly.
        /// </summary>
        private static float _flipDuration = 2.5f; // Slower flip for casino feel
        private static bool _isFlipping = false;
        private static float _coinAngle = 0f;
        /// <summary>
        /// Measured in revolutions per second. Update lerps it toward 0.5 as the flip progresses
        /// and turns it into radians by multiplying by 2π.
        /// </summary>
        private static float _coinRotSpeed = 0f;
        private static float _bounceY = 0f;
        /// <summary>
        /// Tracks which face is currently drawn. Update uses it to repaint the coin only when the
        /// visible side actually changes, not every frame.
        /// </summary>
        private static bool _showingHeads = true; // Current visible side during flip

        // Result celebration
        private static float _resultFlashTimer = 0f;
        private static bool _showingResult = false;
        private static float _shakeTimer = 0f;
        private static float _multiplierPulseTimer = 0f;
        private static float _glowPulseTimer = 0f;

        // Particle system
        private static List<GameObject> _particles = new List<GameObject>();
        private static List<Vector2> _particlePositions = new List<Vector2>();
        private static List<float> _particleSpeeds = new List<float>();
        private static List<float> _particlePhases = new List<float>();

        // Streak dots
        private static List<GameObject> _streakDots = new List<GameObject>();

        // Bet options
        private static readonly int[] ALL_BET_OPTIONS = { 5, 10, 25, 50, 100, 150, 200, 250 };
        /// <summary>
        /// Index into ALL_BET_OPTIONS, which is in ascending order. This value is the player's
        /// chosen bet. It is persisted as the second line of the stats file, and ResetGame rebuilds
        /// _currentBet from it after a ride has replaced the bet with winnings.
        /// </summary>
        private static int _betIndex = 2; // Default $25
        /// <summary>
        /// The credit-score ceiling. Some tiers (75, 125, 175) fall between bet options, so the
        /// actual top bet is the largest option at or below this value.
        /// </summary>
        private static int _maxBetAmount = 50;

        // UI Elements
        private static GameObject _gameModal;
        private static Image _modalBgImage;
        private static Text _balanceText;
        private static Text _bestWinText;
        private static Text _betText;
        private static Text _creditLimitText;
        private static Text _multiplierText;
        private static Text _winningsText;
        private static Text _statusText;

        // 3D Coin display (layered images for 3D effect)
        private static Text _coinFaceText; // "H" or "T"
        private static GameObject _displayArea;
        private static GameObject _coinContainer;
        private static GameObject _coinOuterRing;
        private static GameObject _coinInnerFace;
        private static GameObject _coinEdge;
        private static GameObject _coinGlow;
        private static Image _coinOuterRingImage;
        private static Image _coinInnerFaceImage;
        private static Image _coinEdgeImage;
        private static Image _coinGlowImage;

        // Phase panels
        private static GameObject _betPanel;
        private static GameObject _playingPanel;
        private static GameObject _resultPanel;

        // Choice buttons
        private static GameObject _headsButton;
        private static GameObject _tailsButton;

        // Action buttons
        private static GameObject _flipButton;
        private static GameObject _letItRideButton;
        private static GameObject _cashOutButton;
        private static GameObject _newGameButton;
        private static GameObject _betUpButton;
        private static GameObject _betDownButton;

        // History - scrolling
        private static GameObject _historyScrollContent;
        /// <summary>
        /// Kept newest first and capped at 20 entries, both by EndGame and by LoadStats. SaveStats
        /// writes it in this order.
        /// </summary>
        private static List<CoinFlipHistoryEntry> _flipHistory = new List<CoinFlipHistoryEntry>();

        // Callbacks
        private static Action<int> _onWin;
        /// <summary>
        /// Called with the stake when a flip starts from the betting phase. Ride flips never call
        /// it.
        /// </summary>
        private static Action<int> _onSpend;
        /// <summary>
        /// Read whenever the cached _balance is refreshed: in Show, LetItRide, ResetGame and
        /// UpdateBetButtons. StartFlip checks the cached value rather than calling this.
        /// </summary>
        private static Func<float> _getBalance;
        private static Func<int> _getCreditScore;
        private static Action _onClose;
        private static Action _refreshDashboard;
        private static string _currentUser;
        private static Font _font;

        // Factory references
        private static Func<Transform, Vector2, Vector2, GameObject> _createBox;
        /// <summary>
        /// A text factory taking a parent, content, font size, style, alignment and color. Every
        /// label in the modal is made through it. Show stores it before any Create method runs, so
        /// those methods can call it.
        /// </summary>
        private static Func<Transform, string, int, FontStyle, TextAnchor, Color, Text> _createText;

        // --- Color Palette ---
        private static readonly Color COLOR_GREEN = new Color(0.2f, 0.8f, 0.3f);
        private static readonly Color COLOR_YELLOW = new Color(0.9f, 0.8f, 0.2f);
        private static readonly Color COLOR_ORANGE = new Color(0.95f, 0.5f, 0.1f);
        private static readonly Color COLOR_RED = new Color(0.9f, 0.2f, 0.2f);
        private static readonly Color COLOR_GOLD = new Color(1f, 0.84f, 0f);
        private static readonly Color COLOR_GOLD_DARK = new Color(0.7f, 0.55f, 0.1f);
        private static readonly Color COLOR_GOLD_LIGHT = new Color(1f, 0.9f, 0.5f);
        private static readonly Color COLOR_SILVER = new Color(0.75f, 0.78f, 0.82f);
        private static readonly Color COLOR_SILVER_DARK = new Color(0.5f, 0.52f, 0.56f);
        private static readonly Color COLOR_SILVER_LIGHT = new Color(0.88f, 0.9f, 0.93f);
        private static readonly Color COLOR_EDGE = new Color(0.45f, 0.35f, 0.15f);
        /// <summary>
        /// Background tints used for the modal: neutral, a green flash on a win and a red flash on
        /// a loss. Update eases back toward the neutral tint 1.5 s after a result.
        /// </summary>
        private static readonly Color COLOR_BG_NORMAL = new Color(0.06f, 0.06f, 0.10f, 1f);
        private static readonly Color COLOR_BG_WIN = new Color(0.06f, 0.10f, 0.06f, 1f);
        private static readonly Color COLOR_BG_LOSS = new Color(0.10f, 0.06f, 0.06f, 1f);

        // Modal state checks
        public static bool IsModalActive => _gameModal != null && _gameModal.activeSelf;

        /// <summary>Public API: Initialize the coin flip game with dependencies and callbacks.</summary>
        public static void Initialize(string user, Font font,
                                      Action<int> onWin, Action<int> onSpend, Func<float> getBalance,
                                      Func<int> getCreditScore, Action onClose,
                                      Action refreshDashboard)
        {
            // Only stores references here; nothing is drawn. Show needs these callbacks, so this
            // must run before the first Show.
            _currentUser = user;
            _font = font;
            _onWin = onWin;
            _onSpend = onSpend;
            _getBalance = getBalance;
            _getCreditScore = getCreditScore;
            _onClose = onClose;
            _refreshDashboard = refreshDashboard;
            // LoadStats may restore a saved bet index above what the current credit score allows.
            // UpdateMaxBet then lowers _currentBet, so the order matters.
            LoadStats();
            UpdateMaxBet();
        }

        /// <summary>Public API: Get the best win amount for this user.</summary>
        public static int GetBestWin()
        {
            // Holds whatever LoadStats read or EndGame last raised. It is 0 before Initialize or
            // when no stats file exists.
            return _bestWin;
        }

        /// <summary>Update max bet based on credit score.</summary>
        private static void UpdateMaxBet()
        {
            // With no score callback the score counts as 0, which falls into the lowest tier, $50.
            // For example, a score of 720 gives a cap of 150, and 650 gives 125.
            int score = _getCreditScore?.Invoke() ?? 0;
            if (score >= 850) _maxBetAmount = 250;
            else if (score >= 800) _maxBetAmount = 200;
            else if (score >= 750) _maxBetAmount = 175;
            else if (score >= 700) _maxBetAmount = 150;
            else if (score >= 600) _maxBetAmount = 125;
            else if (score >= 500) _maxBetAmount = 100;
            else if (score >= 300) _maxBetAmount = 75;
            else _maxBetAmount = 50;

            // Clamp current bet
            if (_currentBet > _maxBetAmount)
            {
                // Scans from the largest option down for the first one that fits. A cap of 125
                // lands on 100 at index 4, and a cap of 175 lands on 150 at index 5. It always
                // stops, because the smallest tier (50) is at least the smallest option.
                for (int i = ALL_BET_OPTIONS.Length - 1; i >= 0; i--)
                {
                    if (ALL_BET_OPTIONS[i] <= _maxBetAmount)
                    {
                        _betIndex = i;
                        _currentBet = ALL_BET_OPTIONS[i];
                        break;
                    }
                }
            }
        }

        /// <summary>Load stats from file.</summary>
        private static void LoadStats()
        {
            // Resets to defaults first, so a missing or unreadable file leaves a best win of 0 and
            // an empty history rather than values from a previous user.
            _bestWin = 0; _flipHistory.Clear();
            try
            {
                string userDir = AccountPaths.UserDir(_currentUser);
                string statsFile = AccountPaths.GameFile(userDir, "coinflip_stats.txt");
                if (File.Exists(statsFile))
                {
                    string[] lines = File.ReadAllLines(statsFile);
                    if (lines.Length >= 1) int.TryParse(lines[0], out _bestWin);
                    // int.TryParse writes 0 to its out parameter on failure, so a corrupt second
                    // line resets the bet to the first option rather than keeping the old index.
                    if (lines.Length >= 2) int.TryParse(lines[1], out _betIndex);
                    // Clamping guards the array lookup on the next line against an out-of-range
                    // saved index. The credit cap is applied later, by UpdateMaxBet.
                    _betIndex = Mathf.Clamp(_betIndex, 0, ALL_BET_OPTIONS.Length - 1);
                    _currentBet = ALL_BET_OPTIONS[_betIndex];

                    _flipHistory.Clear();
                    // Stops at 20 entries so a longer file cannot grow the history past the cap
                    // that EndGame enforces.
                    for (int i = 2; i < lines.Length && _flipHistory.Count < 20; i++)
                    {
                        string[] parts = lines[i].Split('|');
                        // Lines with fewer than seven fields are skipped silently. Parse failures
                        // inside an accepted line leave that field at 0.
                        if (parts.Length >= 7)
                        {
                            var entry = new CoinFlipHistoryEntry();
                            int.TryParse(parts[0], out entry.BetAmount);
                            int.TryParse(parts[1], out entry.ConsecutiveWins);
                            float.TryParse(parts[2], out entry.FinalMultiplier);
                            int.TryParse(parts[3], out entry.FinalWinnings);
                            // Won is stored as "1" or "0"; any other text reads as a loss.
                            entry.Won = parts[4] == "1";
                            entry.LastChoice = parts[5];
                            entry.LastResult = parts[6];
                            _flipHistory.Add(entry);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any I/O or parse exception is logged and swallowed. The game keeps whatever
                // defaults and entries were already set before the failure.
                DabLogger.Minor(DabLogger.LogModule.GAMES, $"[CoinFlipGame] Failed to load stats: {ex.Message}");
            }
        }

        /// <summary>Save stats to file.</summary>
        private static void SaveStats()
        {
            try
            {
                string userDir = AccountPaths.UserDir(_currentUser);
                string statsFile = AccountPaths.GameFile(userDir, "coinflip_stats.txt");
                // Builds the same layout LoadStats reads: the best win, the bet index, then the
                // history newest first.
                var lines = new List<string>();
                lines.Add(_bestWin.ToString());
                lines.Add(_betIndex.ToString());

                foreach (var entry in _flipHistory)
                {
                    // The multiplier is written with one decimal place, which holds the exact
                    // value because multipliers step in 0.5 increments.
                    lines.Add($"{entry.BetAmount}|{entry.ConsecutiveWins}|{entry.FinalMultiplier:F1}|{entry.FinalWinnings}|{(entry.Won ? "1" : "0")}|{entry.LastChoice}|{entry.LastResult}");
                }
                File.WriteAllLines(statsFile, lines);
            }
            catch (Exception ex)
            {
                // Write failures are only logged, so a failed save goes unnoticed in play; the
                // in-memory stats stay current.
                DabLogger.Minor(DabLogger.LogModule.GAMES, $"[CoinFlipGame] Failed to save stats: {ex.Message}");
            }
        }

        // --- Public API ---

        public static void Show(Transform parent, Font font,
                                Func<Transform, Vector2, Vector2, GameObject> createBox,
                                Func<Transform, string, int, FontStyle, TextAnchor, Color, Text> createText)
        {
            // Destroys any existing modal first, so calling Show twice rebuilds the UI instead of
            // stacking a second copy.
            Hide();
            _font = font;
            _createBox = createBox;
            _createText = createText;

            // Caches the balance for the affordability checks. UpdateMaxBet runs again in case the
            // credit score changed since Initialize.
            _balance = _getBalance?.Invoke() ?? 0f;
            UpdateMaxBet();

            // The anchors are fractions of the parent, so the modal covers 80% of its width and
            // 94% of its height.
            _gameModal = createBox.Invoke(parent, new Vector2(0.1f, 0.03f), new Vector2(0.9f, 0.97f));
            _gameModal.name = "CoinFlipGameModal";

            // Only tinted if the box factory attached an Image. The win, loss and fade effects all
            // check this reference for null.
            _modalBgImage = _gameModal.GetComponent<Image>();
            if (_modalBgImage != null) _modalBgImage.color = COLOR_BG_NORMAL;

            // Title
            var titleText = createText.Invoke(_gameModal.transform, "COIN FLIP", 24, FontStyle.Bold, TextAnchor.MiddleCenter, COLOR_GOLD);
            SetAnchors(titleText.rectTransform, 0.25f, 0.93f, 0.75f, 0.99f);

            // Close button
            CreateCloseButton();

            // Balance display
            _balanceText = createText.Invoke(_gameModal.transform, $"Balance: ${_balance:N0}", 12, FontStyle.Normal, TextAnchor.MiddleLeft, new Color(0.6f, 0.6f, 0.6f));
            SetAnchors(_balanceText.rectTransform, 0.03f, 0.93f, 0.25f, 0.99f);

            // Best win display
            _bestWinText = createText.Invoke(_gameModal.transform, $"Best: ${_bestWin:N0}", 12, FontStyle.Normal, TextAnchor.MiddleRight, new Color(0.9f, 0.7f, 0.2f));
            SetAnchors(_bestWinText.rectTransform, 0.75f, 0.93f, 0.92f, 0.99f);

            // 3D Coin display area
            CreateDisplayArea();

            // Bet panel
            CreateBetPanel();

            // Playing panel
            CreatePlayingPanel();

            // Result panel
            CreateResultPanel();

            // History display
            CreateHistoryPanel();
            // Must follow CreateHistoryPanel, because it returns early while _historyScrollContent
            // is null.
            RefreshHistoryDisplay();

            // Has to come after every panel exists: ResetGame calls SetActive on the panels
            // without null checks. It also zeroes any streak or winnings left from before the
            // rebuild.
            ResetGame();
            UpdateBetButtons();

            DabLogger.Info(DabLogger.LogModule.GAMES, "[CoinFlipGame] Visual overhaul modal opened");
        }

        // --- UI Creation ---

        private static void CreateCloseButton()
        {
            // A fixed 40×40 pixel square pinned to the modal's top-right corner and inset 10 px.
            // It uses a pivot and offset rather than the fractional SetAnchors helper.
            var closeGo = new GameObject("CloseBtn");
            closeGo.transform.SetParent(_gameModal.transform, false);
            var rt = closeGo.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(1f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            rt.sizeDelta = new Vector2(40, 40);
            rt.anchoredPosition = new Vector2(-10, -10);

            var img = closeGo.AddComponent<Image>();
            img.color = new Color(0.8f, 0.2f, 0.2f);
            var btn = closeGo.AddComponent<Button>();
            var proxy = closeGo.AddComponent<ButtonActionProxy>();
            // Closing settles a flip in the air and cashes out waiting winnings, then tears down
            // the modal before notifying the owner, so _onClose sees IsModalActive as false.
            proxy.SetId(ButtonActionProxy.Register(() => { if (_isFlipping) CompleteFlip(); CashOut(); Hide(); _onClose?.Invoke(); }));
            // The Button forwards to the proxy, which runs the action registered under its id.
            // Every button in this class is wired the same way.
            btn.onClick.AddListener(proxy.Invoke);

            var xText = _createText.Invoke(closeGo.transform, "X", 20, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            xText.rectTransform.anchorMin = Vector2.zero;
            xText.rectTransform.anchorMax = Vector2.one;
            xText.rectTransform.offsetMin = Vector2.zero;
            xText.rectTransform.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Create the 3D coin display area with spinning coin visuals.
        /// Uses layered Image components for 3D depth.
        /// The coin spins by squashing its X scale (cos rotation) to simulate a flip.
        /// </summary>
        private static void CreateDisplayArea()
        {
            // Display area card
            _displayArea = new GameObject("DisplayArea");
            // Covers the upper part of the modal, from 0.36 to 0.91 of its height. The coin,
            // particles, streak dots and result labels are all positioned in fractions of this
            // rectangle.
            _displayArea.transform.SetParent(_gameModal.transform, false);
            var areaRt = _displayArea.AddComponent<RectTransform>();
            SetAnchors(areaRt, 0.02f, 0.36f, 0.98f, 0.91f);
            var areaBg = _displayArea.AddComponent<Image>();
            areaBg.color = new Color(0.03f, 0.03f, 0.06f, 1f);

            // Background particles
            CreateBackgroundParticles();

            // Coin glow (behind the coin, visible on win)
            _coinGlow = new GameObject("CoinGlow");
            // Added before the coin container, so it draws behind the coin. Its rectangle is wider
            // than the coin, so it shows as a halo.
            _coinGlow.transform.SetParent(_displayArea.transform, false);
            var glowRt = _coinGlow.AddComponent<RectTransform>();
            SetAnchors(glowRt, 0.30f, 0.30f, 0.70f, 0.85f);
            _coinGlowImage = _coinGlow.AddComponent<Image>();
            // Starts fully transparent. Update sets the alpha each frame once a win makes it
            // visible.
            _coinGlowImage.color = new Color(0.2f, 0.8f, 0.3f, 0f);
            _coinGlow.SetActive(false);

            // Coin container - this is the shape that spins
            _coinContainer = new GameObject("CoinContainer");
            // This is the object Update scales on X to fake the spin. It also moves its anchors to
            // bounce and shake the coin.
            _coinContainer.transform.SetParent(_displayArea.transform, false);
            var containerRt = _coinContainer.AddComponent<RectTransform>();
            // These are the rest anchors. Update restores exactly these values after a flip and
            // after a shake, so change them everywhere together.
            SetAnchors(containerRt, 0.35f, 0.35f, 0.65f, 0.90f);

            // Outer ring (the outer "edge" of the coin)
            _coinOuterRing = new GameObject("CoinOuterRing");
            _coinOuterRing.transform.SetParent(_coinContainer.transform, false);
            var outerRt = _coinOuterRing.AddComponent<RectTransform>();
            SetAnchors(outerRt, 0f, 0f, 1f, 1f);
            _coinOuterRingImage = _coinOuterRing.AddComponent<Image>();
            _coinOuterRingImage.color = COLOR_GOLD_DARK;

            // Inner face (slightly inset to suggest coin face)
            _coinInnerFace = new GameObject("CoinInnerFace");
            // Parented under the outer ring, not the container. When Update hides the ring while
            // the coin is edge-on, the face and its letter vanish with it.
            _coinInnerFace.transform.SetParent(_coinOuterRing.transform, false);
            var innerRt = _coinInnerFace.AddComponent<RectTransform>();
            SetAnchors(innerRt, 0.08f, 0.06f, 0.92f, 0.94f);
            _coinInnerFaceImage = _coinInnerFace.AddComponent<Image>();
            _coinInnerFaceImage.color = COLOR_GOLD_LIGHT;

            // Coin edge (visible when coin is edge-on, thin line)
            _coinEdge = new GameObject("CoinEdge");
            _coinEdge.transform.SetParent(_coinContainer.transform, false);
            var edgeRt = _coinEdge.AddComponent<RectTransform>();
            // A vertical bar over the middle 10% of the container's width. It is shown only while
            // Update judges the coin to be edge-on.
            SetAnchors(edgeRt, 0.45f, 0f, 0.55f, 1f);
            _coinEdgeImage = _coinEdge.AddComponent<Image>();
            _coinEdgeImage.color = COLOR_EDGE;
            _coinEdge.SetActive(false);

            // Coin face label (H or T) - text on the inner face
            _coinFaceText = _createText.Invoke(_coinInnerFace.transform, "?", 42, FontStyle.Bold, TextAnchor.MiddleCenter, COLOR_GOLD_DARK);
            SetAnchors(_coinFaceText.rectTransform, 0f, 0f, 1f, 1f);

            // Status text (below coin)
            _statusText = _createText.Invoke(_displayArea.transform, "Pick your side!", 18, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.7f, 0.7f, 0.7f));
            SetAnchors(_statusText.rectTransform, 0.1f, 0.18f, 0.9f, 0.30f);

            // Multiplier text (below status)
            _multiplierText = _createText.Invoke(_displayArea.transform, "1.5x", 36, FontStyle.Bold, TextAnchor.MiddleCenter, COLOR_GREEN);
            // Drawn in the bottom strip under the status text. CompleteFlip sets it to the
            // multiplier just paid, and ResetGame restores "1.5x".
            SetAnchors(_multiplierText.rectTransform, 0.30f, 0.06f, 0.70f, 0.18f);

            // Winnings text (bottom)
            _winningsText = _createText.Invoke(_displayArea.transform, "", 16, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(_winningsText.rectTransform, 0.25f, 0f, 0.75f, 0.07f);
        }

        private static void CreateBackgroundParticles()
        {
            // Clears the lists because Show may run again after Hide. The old particle objects
            // were children of the destroyed modal.
            _particles.Clear();
            _particlePositions.Clear();
            _particleSpeeds.Clear();
            _particlePhases.Clear();

            int particleCount = 18;
            for (int i = 0; i < particleCount; i++)
            {
                var particle = new GameObject($"Particle_{i}");
                particle.transform.SetParent(_displayArea.transform, false);
                var rt = particle.AddComponent<RectTransform>();

                float startX = UnityEngine.Random.Range(0.02f, 0.98f);
                float startY = UnityEngine.Random.Range(0.05f, 0.95f);
                float size = UnityEngine.Random.Range(0.008f, 0.015f);
                // Width is 0.008 to 0.015 of the area, and height is 1.5 times that. After the
                // first frame UpdateBackgroundParticles replaces the size with one derived from
                // the particle's speed.
                SetAnchors(rt, startX, startY, startX + size, startY + size * 1.5f);

                var img = particle.AddComponent<Image>();
                float brightness = UnityEngine.Random.Range(0.15f, 0.35f);
                // Red is scaled up and blue down, giving a warm amber tint. The alpha of 0.2 to
                // 0.5 keeps the particles faint.
                img.color = new Color(brightness * 1.2f, brightness, brightness * 0.5f, UnityEngine.Random.Range(0.2f, 0.5f));

                // The same index i goes into all four lists, which is what keeps them parallel.
                _particles.Add(particle);
                _particlePositions.Add(new Vector2(startX, startY));
                _particleSpeeds.Add(UnityEngine.Random.Range(0.003f, 0.012f));
                _particlePhases.Add(UnityEngine.Random.Range(0f, Mathf.PI * 2f));
            }
        }

        private static void CreateBetPanel()
        {
            // The bet, playing and result panels share the lower-left rectangle. Only one is
            // active at a time, and StartFlip, CompleteFlip, LetItRide and ResetGame switch
            // between them.
            _betPanel = new GameObject("BetPanel");
            _betPanel.transform.SetParent(_gameModal.transform, false);
            var betRt = _betPanel.AddComponent<RectTransform>();
            SetAnchors(betRt, 0.02f, 0.02f, 0.48f, 0.34f);

            // Bet label
            var betLabelText = _createText.Invoke(_betPanel.transform, "PLACE YOUR BET", 13, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.7f, 0.7f, 0.7f));
            SetAnchors(betLabelText.rectTransform, 0.02f, 0.88f, 0.98f, 0.98f);

            // Bet amount selector
            var betContainer = new GameObject("BetContainer");
            betContainer.transform.SetParent(_betPanel.transform, false);
            var betContainerRt = betContainer.AddComponent<RectTransform>();
            // The selector is split across its width: down arrow 0–0.2, value 0.2–0.8, up arrow
            // 0.8–1.
            SetAnchors(betContainerRt, 0.05f, 0.68f, 0.95f, 0.86f);

            // Down arrow
            _betDownButton = new GameObject("BetDownButton");
            _betDownButton.transform.SetParent(betContainer.transform, false);
            var downRt = _betDownButton.AddComponent<RectTransform>();
            SetAnchors(downRt, 0f, 0f, 0.2f, 1f);
            var downImg = _betDownButton.AddComponent<Image>();
            downImg.color = new Color(0.6f, 0.3f, 0.3f);
            var downText = _createText.Invoke(_betDownButton.transform, "<", 20, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(downText.rectTransform, 0f, 0f, 1f, 1f);
            var downBtn = _betDownButton.AddComponent<Button>();
            var downProxy = _betDownButton.AddComponent<ButtonActionProxy>();
            // DecreaseBet and IncreaseBet both ignore presses while a game is running.
            // UpdateBetButtons also greys the arrows out then.
            downProxy.SetId(ButtonActionProxy.Register(DecreaseBet));
            downBtn.onClick.AddListener(downProxy.Invoke);

            // Bet display
            var betDisplay = new GameObject("BetDisplay");
            betDisplay.transform.SetParent(betContainer.transform, false);
            var dispRt = betDisplay.AddComponent<RectTransform>();
            SetAnchors(dispRt, 0.2f, 0f, 0.8f, 1f);
            var dispImg = betDisplay.AddComponent<Image>();
            dispImg.color = new Color(0.1f, 0.1f, 0.15f, 1f);
            // Shows the bet as it was at build time. UpdateBetDisplay rewrites it after each arrow
            // press.
            _betText = _createText.Invoke(betDisplay.transform, $"${_currentBet}", 18, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(_betText.rectTransform, 0f, 0f, 1f, 1f);

            // Up arrow
            _betUpButton = new GameObject("BetUpButton");
            _betUpButton.transform.SetParent(betContainer.transform, false);
            var upRt = _betUpButton.AddComponent<RectTransform>();
            SetAnchors(upRt, 0.8f, 0f, 1f, 1f);
            var upImg = _betUpButton.AddComponent<Image>();
            upImg.color = new Color(0.3f, 0.6f, 0.3f);
            var upText = _createText.Invoke(_betUpButton.transform, ">", 20, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(upText.rectTransform, 0f, 0f, 1f, 1f);
            var upBtn = _betUpButton.AddComponent<Button>();
            var upProxy = _betUpButton.AddComponent<ButtonActionProxy>();
            upProxy.SetId(ButtonActionProxy.Register(IncreaseBet));
            upBtn.onClick.AddListener(upProxy.Invoke);

            // Credit info
            int creditScore = _getCreditScore?.Invoke() ?? 0;
            // The score is read once here, while the cap comes from the UpdateMaxBet call just
            // before. The label is not refreshed while the modal stays open.
            _creditLimitText = _createText.Invoke(_betPanel.transform, $"Credit: {creditScore} | Max: ${_maxBetAmount}", 9, FontStyle.Italic, TextAnchor.MiddleLeft, new Color(0.4f, 0.4f, 0.4f));
            SetAnchors(_creditLimitText.rectTransform, 0.05f, 0.58f, 0.95f, 0.67f);

            // Choice selection - HEADS / TAILS toggle
            _headsButton = new GameObject("HeadsButton");
            _headsButton.transform.SetParent(_betPanel.transform, false);
            var headsRt = _headsButton.AddComponent<RectTransform>();
            // HEADS and TAILS split the row with a gap from 0.47 to 0.53. HEADS starts highlighted
            // to match the default _playerChoice.
            SetAnchors(headsRt, 0.05f, 0.30f, 0.47f, 0.55f);
            var headsImg = _headsButton.AddComponent<Image>();
            headsImg.color = new Color(0.7f, 0.55f, 0.1f); // Gold (HEADS default selected)
            var headsText = _createText.Invoke(_headsButton.transform, "HEADS", 16, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(headsText.rectTransform, 0f, 0f, 1f, 1f);
            var headsBtn = _headsButton.AddComponent<Button>();
            var headsProxy = _headsButton.AddComponent<ButtonActionProxy>();
            // Each lambda captures a fixed string, and CompleteFlip compares it with the flip
            // result. The strings must match "HEADS" and "TAILS" exactly.
            headsProxy.SetId(ButtonActionProxy.Register(() => SelectChoice("HEADS")));
            headsBtn.onClick.AddListener(headsProxy.Invoke);

            _tailsButton = new GameObject("TailsButton");
            _tailsButton.transform.SetParent(_betPanel.transform, false);
            var tailsRt = _tailsButton.AddComponent<RectTransform>();
            SetAnchors(tailsRt, 0.53f, 0.30f, 0.95f, 0.55f);
            var tailsImg = _tailsButton.AddComponent<Image>();
            tailsImg.color = new Color(0.4f, 0.4f, 0.45f); // Silver (TAILS not selected yet)
            var tailsText = _createText.Invoke(_tailsButton.transform, "TAILS", 16, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(tailsText.rectTransform, 0f, 0f, 1f, 1f);
            var tailsBtn = _tailsButton.AddComponent<Button>();
            var tailsProxy = _tailsButton.AddComponent<ButtonActionProxy>();
            tailsProxy.SetId(ButtonActionProxy.Register(() => SelectChoice("TAILS")));
            tailsBtn.onClick.AddListener(tailsProxy.Invoke);

            // Flip button
            _flipButton = new GameObject("FlipButton");
            _flipButton.transform.SetParent(_betPanel.transform, false);
            var flipRt = _flipButton.AddComponent<RectTransform>();
            SetAnchors(flipRt, 0.05f, 0.04f, 0.95f, 0.26f);
            var flipImg = _flipButton.AddComponent<Image>();
            flipImg.color = new Color(0.8f, 0.6f, 0.1f);
            var flipText = _createText.Invoke(_flipButton.transform, "FLIP COIN!", 18, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(flipText.rectTransform, 0f, 0f, 1f, 1f);
            var flipBtn = _flipButton.AddComponent<Button>();
            var flipProxy = _flipButton.AddComponent<ButtonActionProxy>();
            // StartFlip itself refuses to run during a game or when the cached balance is below
            // the bet, in addition to the interactable flag that UpdateBetButtons sets.
            flipProxy.SetId(ButtonActionProxy.Register(StartFlip));
            flipBtn.onClick.AddListener(flipProxy.Invoke);
        }

        private static void CreatePlayingPanel()
        {
            // Occupies the same rectangle as the bet panel and starts hidden. StartFlip and
            // LetItRide show it while the coin spins.
            _playingPanel = new GameObject("PlayingPanel");
            _playingPanel.transform.SetParent(_gameModal.transform, false);
            var playRt = _playingPanel.AddComponent<RectTransform>();
            SetAnchors(playRt, 0.02f, 0.02f, 0.48f, 0.34f);
            _playingPanel.SetActive(false);

            var flippingText = _createText.Invoke(_playingPanel.transform, "Flipping...", 18, FontStyle.Bold, TextAnchor.MiddleCenter, COLOR_YELLOW);
            SetAnchors(flippingText.rectTransform, 0.05f, 0.50f, 0.95f, 0.85f);

            // Reads _currentBet once when the panel is created.
            var betInfoText = _createText.Invoke(_playingPanel.transform, $"Bet: ${_currentBet}", 14, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.7f, 0.7f, 0.7f));
            SetAnchors(betInfoText.rectTransform, 0.05f, 0.15f, 0.95f, 0.45f);
        }

        private static void CreateResultPanel()
        {
            // Starts hidden. After a win it shows all three buttons; after a loss CompleteFlip
            // hides Let It Ride and Cash Out, leaving only New Game.
            _resultPanel = new GameObject("ResultPanel");
            _resultPanel.transform.SetParent(_gameModal.transform, false);
            var resultRt = _resultPanel.AddComponent<RectTransform>();
            SetAnchors(resultRt, 0.02f, 0.02f, 0.48f, 0.34f);
            _resultPanel.SetActive(false);

            // "Let it ride" button (yellow)
            _letItRideButton = new GameObject("LetItRideButton");
            _letItRideButton.transform.SetParent(_resultPanel.transform, false);
            var riRt = _letItRideButton.AddComponent<RectTransform>();
            SetAnchors(riRt, 0.05f, 0.55f, 0.47f, 0.95f);
            var riImg = _letItRideButton.AddComponent<Image>();
            riImg.color = COLOR_YELLOW;
            var riText = _createText.Invoke(_letItRideButton.transform, "LET IT\nRIDE!", 14, FontStyle.Bold, TextAnchor.MiddleCenter, Color.black);
            SetAnchors(riText.rectTransform, 0f, 0f, 1f, 1f);
            var riBtn = _letItRideButton.AddComponent<Button>();
            var riProxy = _letItRideButton.AddComponent<ButtonActionProxy>();
            // The logging wrappers only add a log line before calling LetItRide or CashOut. The
            // close button calls CashOut directly and skips the log.
            riProxy.SetId(ButtonActionProxy.Register(LetItRideWithLogging));
            riBtn.onClick.AddListener(riProxy.Invoke);

            // "Cash out" button (green)
            _cashOutButton = new GameObject("CashOutButton");
            _cashOutButton.transform.SetParent(_resultPanel.transform, false);
            var coRt = _cashOutButton.AddComponent<RectTransform>();
            SetAnchors(coRt, 0.53f, 0.55f, 0.95f, 0.95f);
            var coImg = _cashOutButton.AddComponent<Image>();
            coImg.color = COLOR_GREEN;
            var coText = _createText.Invoke(_cashOutButton.transform, "CASH\nOUT!", 14, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(coText.rectTransform, 0f, 0f, 1f, 1f);
            var coBtn = _cashOutButton.AddComponent<Button>();
            var coProxy = _cashOutButton.AddComponent<ButtonActionProxy>();
            // Cash out pays the stored winnings through EndGame and then returns to the betting
            // phase.
            coProxy.SetId(ButtonActionProxy.Register(CashOutWithLogging));
            coBtn.onClick.AddListener(coProxy.Invoke);

            // "New game" button (blue)
            _newGameButton = new GameObject("NewGameButton");
            _newGameButton.transform.SetParent(_resultPanel.transform, false);
            var ngRt = _newGameButton.AddComponent<RectTransform>();
            SetAnchors(ngRt, 0.05f, 0.05f, 0.95f, 0.45f);
            var ngImg = _newGameButton.AddComponent<Image>();
            ngImg.color = new Color(0.4f, 0.4f, 0.6f);
            var ngText = _createText.Invoke(_newGameButton.transform, "NEW GAME", 16, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(ngText.rectTransform, 0f, 0f, 1f, 1f);
            var ngBtn = _newGameButton.AddComponent<Button>();
            var ngProxy = _newGameButton.AddComponent<ButtonActionProxy>();
            // ResetGame doesn't record anything, so pressing New Game after a loss relies on
            // EndGame having already logged that loss.
            ngProxy.SetId(ButtonActionProxy.Register(ResetGame));
            ngBtn.onClick.AddListener(ngProxy.Invoke);
        }

        private static void CreateHistoryPanel()
        {
            // History container with dark background
            var historyContainer = new GameObject("HistoryContainer");
            // Fills the lower-right rectangle beside whichever action panel is active.
            historyContainer.transform.SetParent(_gameModal.transform, false);
            var histRt = historyContainer.AddComponent<RectTransform>();
            SetAnchors(histRt, 0.52f, 0.02f, 0.98f, 0.34f);
            var histBg = historyContainer.AddComponent<Image>();
            histBg.color = new Color(0.08f, 0.08f, 0.10f, 1f);
            // The Mask clips scrolled rows to the container. showMaskGraphic keeps the dark
            // background visible rather than using it only as a stencil.
            var histMask = historyContainer.AddComponent<Mask>();
            histMask.showMaskGraphic = true;

            // "GAME HISTORY" label
            var histLabelText = _createText.Invoke(historyContainer.transform, "GAME HISTORY", 12, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.7f, 0.7f, 0.7f));
            histLabelText.rectTransform.anchorMin = new Vector2(0.02f, 0.90f);
            histLabelText.rectTransform.anchorMax = new Vector2(0.98f, 1.00f);
            histLabelText.rectTransform.offsetMin = Vector2.zero;
            histLabelText.rectTransform.offsetMax = Vector2.zero;

            // ScrollRect for history
            var scrollRect = historyContainer.AddComponent<ScrollRect>();
            // Vertical scrolling only. Clamped movement stops at the content edges instead of
            // springing back.
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.scrollSensitivity = 15f;

            // Content container (scrollable)
            _historyScrollContent = new GameObject("HistoryContent");
            _historyScrollContent.transform.SetParent(historyContainer.transform, false);
            var contentRt = _historyScrollContent.AddComponent<RectTransform>();
            // Anchored to the top edge with a top pivot, so rows placed at negative Y hang
            // downward. RefreshHistoryDisplay sets its height to match.
            contentRt.anchorMin = new Vector2(0f, 1f);
            contentRt.anchorMax = new Vector2(1f, 1f);
            contentRt.pivot = new Vector2(0.5f, 1f);
            contentRt.anchoredPosition = Vector2.zero;
            scrollRect.content = contentRt;
        }

        /// <summary>Refresh the history display with scrolling entries.</summary>
        private static void RefreshHistoryDisplay()
        {
            // The panel doesn't exist before Show or after Hide, and then there is nothing to draw
            // into.
            if (_historyScrollContent == null) return;

            // Clear old entries
            for (int i = _historyScrollContent.transform.childCount - 1; i >= 0; i--)
            {
                // Destroy takes effect at the end of the frame, so the old rows briefly coexist
                // with the new ones. That is harmless because each row is placed by an explicit
                // anchored position rather than by a layout group.
                var child = _historyScrollContent.transform.GetChild(i);
                if (child != null) UnityEngine.Object.Destroy(child.gameObject);
            }

            // Rows start 3 px below the top and step down by the 32 px row height plus a 2 px gap.
            float entryY = -3f;
            float entryHeight = 32f;

            // An empty history shows a placeholder and sets a fixed 50 px content height, which
            // leaves the scroll view nothing to scroll.
            if (_flipHistory.Count == 0)
            {
                var emptyText = _createText.Invoke(_historyScrollContent.transform, "No games yet", 10, FontStyle.Italic, TextAnchor.MiddleCenter, new Color(0.4f, 0.4f, 0.4f));
                emptyText.rectTransform.anchorMin = new Vector2(0f, 1f);
                emptyText.rectTransform.anchorMax = new Vector2(1f, 1f);
                emptyText.rectTransform.pivot = new Vector2(0.5f, 1f);
                emptyText.rectTransform.anchoredPosition = new Vector2(0, -20);
                emptyText.rectTransform.sizeDelta = new Vector2(0, 30);

                _historyScrollContent.GetComponent<RectTransform>().sizeDelta = new Vector2(0, 50);
                return;
            }

            // Iterates newest first, so the latest game sits at the top of the list.
            foreach (var entry in _flipHistory)
            {
                var rowGo = new GameObject("Entry");
                rowGo.transform.SetParent(_historyScrollContent.transform, false);
                var rowRt = rowGo.AddComponent<RectTransform>();
                rowRt.anchorMin = new Vector2(0f, 1f);
                rowRt.anchorMax = new Vector2(1f, 1f);
                rowRt.pivot = new Vector2(0.5f, 1f);
                rowRt.anchoredPosition = new Vector2(0, entryY);
                // Anchors span the full width, so a -6 width delta makes each row 6 px narrower
                // than the content, 3 px on each side.
                rowRt.sizeDelta = new Vector2(-6, entryHeight);

                var rowBg = rowGo.AddComponent<Image>();
                // The row background is green for a cashed-out game and red for a bust. The text
                // colors below follow the same split.
                rowBg.color = entry.Won ? new Color(0.1f, 0.18f, 0.1f, 0.8f) : new Color(0.18f, 0.1f, 0.1f, 0.8f);

                // Multiplier indicator
                var multText = _createText.Invoke(rowGo.transform, $"{entry.FinalMultiplier:F1}x", 10, FontStyle.Bold, TextAnchor.MiddleLeft, COLOR_YELLOW);
                SetAnchors(multText.rectTransform, 0.03f, 0.5f, 0.25f, 1f);

                // Win/Loss indicator
                string winLoss;
                Color winLossColor;
                // A win shows the payout and a loss shows the original stake as lost. A bust after
                // a streak therefore shows the first bet, not the larger ride amount.
                if (entry.Won)
                {
                    winLoss = $"+${entry.FinalWinnings}";
                    winLossColor = COLOR_GREEN;
                }
                else
                {
                    winLoss = $"-${entry.BetAmount}";
                    winLossColor = COLOR_RED;
                }
                var resultText = _createText.Invoke(rowGo.transform, winLoss, 10, FontStyle.Bold, TextAnchor.MiddleRight, winLossColor);
                SetAnchors(resultText.rectTransform, 0.70f, 0.5f, 0.97f, 1f);

                // Details (bet + choice/result)
                var detailsText = _createText.Invoke(rowGo.transform, $"Bet: ${entry.BetAmount}", 8, FontStyle.Normal, TextAnchor.MiddleLeft, new Color(0.5f, 0.5f, 0.5f));
                SetAnchors(detailsText.rectTransform, 0.03f, 0f, 0.50f, 0.5f);

                var choiceText = _createText.Invoke(rowGo.transform, $"{entry.LastChoice}: {entry.LastResult}", 8, FontStyle.Normal, TextAnchor.MiddleRight, new Color(0.5f, 0.5f, 0.5f));
                SetAnchors(choiceText.rectTransform, 0.50f, 0f, 0.97f, 0.5f);

                // Example: three entries move entryY from -3 to -105, giving a content height of
                // 115.
                entryY -= (entryHeight + 2);
            }

            // Abs turns the final negative offset into a height, plus 10 px of bottom padding, so
            // the ScrollRect knows how far it can scroll.
            _historyScrollContent.GetComponent<RectTransform>().sizeDelta = new Vector2(0, Mathf.Abs(entryY) + 10);
        }

        // --- Choice Selection ---

        /// <summary>Select HEADS or TAILS as the player's prediction.</summary>
        private static void SelectChoice(string choice)
        {
            // Only the stored choice matters for payout. The coloring below is feedback only, and
            // the coin preview shows the picked side before the flip.
            _playerChoice = choice;

            // Update button visuals to show selection
            var headsImg = _headsButton.GetComponent<Image>();
            var tailsImg = _tailsButton.GetComponent<Image>();

            // Anything other than "HEADS" is treated as TAILS here, matching how the buttons pass
            // only those two strings.
            if (choice == "HEADS")
            {
                headsImg.color = new Color(0.7f, 0.55f, 0.1f); // Gold = selected
                tailsImg.color = new Color(0.3f, 0.3f, 0.35f); // Dim = not selected
            }
            else
            {
                headsImg.color = new Color(0.3f, 0.3f, 0.35f); // Dim = not selected
                tailsImg.color = new Color(0.55f, 0.57f, 0.62f); // Silver = selected
            }

            // Update the coin face to show the choice
            UpdateCoinFace(choice == "HEADS");
        }

        /// <summary>Update the 3D coin visual to show H (HEADS) or T (TAILS).</summary>
        private static void UpdateCoinFace(bool heads)
        {
            // Keeping _showingHeads in sync stops Update's face-change check from repainting the
            // coin on the first frame of a flip.
            _showingHeads = heads;

            if (_coinFaceText != null)
            {
                // Heads uses gold and tails uses silver across the letter, ring and face, so the
                // side can be read by color even while the coin is edge-on or blurred.
                _coinFaceText.text = heads ? "H" : "T";
                _coinFaceText.color = heads ? COLOR_GOLD_DARK : COLOR_SILVER_DARK;
            }

            if (_coinOuterRingImage != null)
            {
                _coinOuterRingImage.color = heads ? COLOR_GOLD_DARK : COLOR_SILVER_DARK;
            }

            if (_coinInnerFaceImage != null)
            {
                _coinInnerFaceImage.color = heads ? COLOR_GOLD_LIGHT : COLOR_SILVER_LIGHT;
            }
        }

        // --- Flip Logic ---

        /// <summary>Start a new coin flip with 3D animation.</summary>
        private static void StartFlip()
        {
            // Uses the cached _balance. Both refusal cases return silently, matching the disabled
            // Flip button.
            if (_gameRunning || _balance < _currentBet) return;

            // Spend the bet (this deducts from balance and saves to backend)
            _onSpend?.Invoke(_currentBet);

            // Refresh dashboard to show updated balance with bet deducted
            _refreshDashboard?.Invoke();

            // For first stage, reset original bet
            if (_consecutiveWins == 0)
                _originalBet = _currentBet;

            // These flags together start the animation in Update. _gameRunning also locks the bet
            // arrows, the Flip button and CashOut until CompleteFlip clears it.
            _gameRunning = true;
            _isFlipping = true;
            _flipTimer = 0f;
            _waitingForFlip = true;
            _showingResult = false;
            _resultFlashTimer = 0f;
            _shakeTimer = 0f;

            // Reset 3D coin spin state
            _coinAngle = 0f;
            // 14 revolutions per second at the start. Update slows this to 0.5 by the end of the
            // 2.5 s flip.
            _coinRotSpeed = 14f; // Fast initial spin
            _bounceY = 0f;

            // Switch to playing panel
            _betPanel.SetActive(false);
            _playingPanel.SetActive(true);
            _resultPanel.SetActive(false);

            // Hide coin glow
            if (_coinGlow != null) _coinGlow.SetActive(false);

            if (_statusText != null)
            {
                _statusText.text = "Flipping...";
                _statusText.color = COLOR_YELLOW;
            }

            // Logs the bet and choice at flip start; the outcome is only decided later, in
            // CompleteFlip.
            DabLogger.Info(DabLogger.LogModule.GAMES, $"[CoinFlipGame] Started flip with bet ${_currentBet}, choice: {_playerChoice}");
        }

        /// <summary>Complete the flip and evaluate the result.</summary>
        private static void CompleteFlip()
        {
            // All three flags are cleared before the outcome is decided. This also lets the close
            // button's CashOut, which runs right after, pass its running-game guard.
            _isFlipping = false;
            _waitingForFlip = false;
            _gameRunning = false;

            // Determine the result - 50% chance
            _flipResult = UnityEngine.Random.value < 0.5f ? "HEADS" : "TAILS";
            // The coin's face during the animation has no bearing on the result; the outcome is
            // drawn fresh here and the coin is then set to match.
            _lastWon = (_flipResult == _playerChoice);

            // Set the final coin face
            UpdateCoinFace(_flipResult == "HEADS");

            // Reset coin container to full size (face forward)
            if (_coinContainer != null)
                _coinContainer.transform.localScale = Vector3.one;

            // Hide edge view
            if (_coinEdge != null)
                _coinEdge.SetActive(false);
            if (_coinOuterRing != null)
                _coinOuterRing.SetActive(true);

            _showingResult = true;
            _resultFlashTimer = 0f;

            if (_lastWon)
            {
                // The streak counter is what drives the multiplier. It carries over through
                // LetItRide and is zeroed only by ResetGame.
                _consecutiveWins++;

                // Multiplier: 1 + 0.5 * consecutive wins (first win = 1.5x, second = 2x, third = 2.5x, etc.)
                float m = 1f + (_consecutiveWins * 0.5f);
                // The stake compounds across a ride. Betting 25: the first win pays
                // floor(25×1.5)=37. Riding 37, the second win pays floor(37×2.0)=74. Riding 74,
                // the third pays floor(74×2.5)=185.
                _currentWinnings = Mathf.FloorToInt(_currentBet * m);
                // Stores the multiplier a further win would use: 2.0 after the first win and 2.5
                // after the second.
                _currentMultiplier = 1f + (_consecutiveWins + 1) * 0.5f;

                if (_multiplierText != null)
                {
                    // F1 formatting shows values such as 1.5x and 2.0x. GetMultiplierColor shifts
                    // the label from green toward red as the streak grows.
                    _multiplierText.text = $"{m:F1}x";
                    _multiplierText.color = GetMultiplierColor(m);
                }
                if (_winningsText != null)
                {
                    _winningsText.text = $"WINNINGS: ${_currentWinnings}";
                }
                if (_statusText != null)
                {
                    _statusText.text = $"YOU WIN!  {m:F1}x";
                    _statusText.color = COLOR_GREEN;
                }

                // Show coin glow on win
                if (_coinGlow != null)
                {
                    _coinGlow.SetActive(true);
                    _glowPulseTimer = 0f;
                }

                // Multiplier pulse
                _multiplierPulseTimer = 0.4f;

                // Green tinted background
                if (_modalBgImage != null)
                    _modalBgImage.color = COLOR_BG_WIN;

                // Switch to result panel
                _playingPanel.SetActive(false);
                // Both buttons are shown again because a previous loss may have hidden them, and
                // the panel's layout relies on them being present.
                _letItRideButton.SetActive(true);
                _cashOutButton.SetActive(true);
                _resultPanel.SetActive(true);

                // Adds one dot per win since the start of this streak.
                UpdateStreakDots();
            }
            else
            {
                // Lost
                if (_multiplierText != null) _multiplierText.color = COLOR_RED;
                if (_statusText != null)
                {
                    // The winnings from earlier wins in the streak were never credited, so a bust
                    // loses all of them along with the original stake.
                    _statusText.text = "BUSTED!";
                    _statusText.color = COLOR_RED;
                }

                // Red flash
                if (_modalBgImage != null)
                    _modalBgImage.color = COLOR_BG_LOSS;

                // Trigger shake
                _shakeTimer = 0.4f;

                // Red coin on loss
                if (_coinInnerFaceImage != null)
                    _coinInnerFaceImage.color = new Color(0.9f, 0.3f, 0.3f);
                if (_coinOuterRingImage != null)
                    _coinOuterRingImage.color = new Color(0.6f, 0.2f, 0.2f);

                // Hide playing panel and end the game
                _playingPanel.SetActive(false);
                // Records the loss and saves. EndGame skips ResetGame for a loss, so the red coin
                // and BUSTED text stay visible.
                EndGame(false);
                // The loss stays on screen until New Game is pressed
                _letItRideButton.SetActive(false);
                // The result panel is reused with only New Game visible, which is the only way
                // back to the betting phase after a loss.
                _cashOutButton.SetActive(false);
                _resultPanel.SetActive(true);
            }
        }

        /// <summary>Get color for multiplier based on value.</summary>
        private static Color GetMultiplierColor(float m)
        {
            // Multipliers step by 0.5. 1.5 is green, 2.5 is halfway to yellow, 3.0 is yellow, 3.5
            // is halfway to orange, 4.0 is orange and 5.0 is halfway to red. Above 6.0 the lerp is
            // capped at full red.
            if (m < 2f) return COLOR_GREEN;
            if (m < 3f) return Color.Lerp(COLOR_GREEN, COLOR_YELLOW, (m - 2f));
            if (m < 4f) return Color.Lerp(COLOR_YELLOW, COLOR_ORANGE, (m - 3f));
            return Color.Lerp(COLOR_ORANGE, COLOR_RED, Mathf.Min((m - 4f) / 2f, 1f));
        }

        /// <summary>Update streak dot indicators.</summary>
        private static void UpdateStreakDots()
        {
            // Clear old dots
            foreach (var dot in _streakDots)
            {
                if (dot != null)
                    UnityEngine.Object.Destroy(dot);
            }
            _streakDots.Clear();

            // Clears first so repeated wins redraw the row from scratch. With no display area or
            // no streak, it leaves the row empty.
            if (_displayArea == null || _consecutiveWins <= 0) return;

            // Create dots for each consecutive win, color-coded
            int dotCount = Mathf.Min(_consecutiveWins, 10);
            // Sizes are fractions of the display area's width. Example: 10 dots need 10×0.03 +
            // 9×0.005 = 0.345 of the width.
            float dotSize = 0.03f;
            float totalWidth = dotCount * dotSize + (dotCount - 1) * 0.005f;
            // Centers the row. For 10 dots, startX = 0.5 − 0.1725 = 0.3275.
            float startX = 0.5f - totalWidth / 2f;

            for (int i = 0; i < dotCount; i++)
            {
                var dot = new GameObject($"StreakDot_{i}");
                dot.transform.SetParent(_displayArea.transform, false);
                var dotRt = dot.AddComponent<RectTransform>();
                // Each dot moves right by its width plus a 0.005 gap.
                float dotX = startX + i * (dotSize + 0.005f);
                SetAnchors(dotRt, dotX, 0.20f, dotX + dotSize, 0.24f);
                var dotImg = dot.AddComponent<Image>();

                // Color based on win count - first 2 green, 3rd-4th yellow, 5th-7th orange, 8+ red
                Color dotColor;
                // Color follows the dot's position, so the fifth win adds an orange dot while the
                // first four keep their colors.
                if (i < 2) dotColor = COLOR_GREEN;
                else if (i < 4) dotColor = COLOR_YELLOW;
                else if (i < 7) dotColor = COLOR_ORANGE;
                else dotColor = COLOR_RED;

                dotImg.color = dotColor;
                _streakDots.Add(dot);
            }
        }

        /// <summary>Let it ride - stake the current winnings on the next flip.</summary>
        private static void LetItRide()
        {
            // The ride stake is the unpaid winnings. It never goes through _onSpend, because those
            // winnings were never credited through _onWin.
            int rideAmount = _currentWinnings;
            // Re-reads the balance before comparing, because the cached value may be out of date
            // after the earlier _onSpend.
            _balance = _getBalance?.Invoke() ?? 0f;

            // Winnings larger than the balance can't ride; cash out instead
            if (rideAmount > _balance)
            {
                CashOut();
                return;
            }

            // The winnings become the new bet
            _currentBet = rideAmount;
            // Zeroed so a CashOut before this flip resolves has nothing to pay. A bust on this
            // flip then leaves nothing to collect.
            _currentWinnings = 0;

            // Sets the same animation flags as StartFlip but leaves _consecutiveWins and
            // _originalBet alone, so the streak and the recorded first stake carry on.
            _gameRunning = true;
            _isFlipping = true;
            _flipTimer = 0f;
            _waitingForFlip = true;
            _showingResult = false;
            _resultFlashTimer = 0f;

            // Reset coin spin state
            _coinAngle = 0f;
            _coinRotSpeed = 14f;
            _bounceY = 0f;

            // Update panels
            _resultPanel.SetActive(false);
            // Shows the spinning-coin panel again. The streak dots are left in place and are
            // redrawn on the next win.
            _playingPanel.SetActive(true);

            // Hide glow
            if (_coinGlow != null) _coinGlow.SetActive(false);

            // Reset background
            if (_modalBgImage != null) _modalBgImage.color = COLOR_BG_NORMAL;

            if (_statusText != null)
            {
                _statusText.text = "Flipping...";
                _statusText.color = COLOR_YELLOW;
            }

            // Refresh balance display
            if (_balanceText != null)
                _balanceText.text = $"Balance: ${_balance:N0}";
        }

        /// <summary>Let it ride with logging - called by proxy button.</summary>
        private static void LetItRideWithLogging()
        {
            DabLogger.Info(DabLogger.LogModule.GAMES, "[CoinFlipGame] Let It Ride button clicked");
            LetItRide();
        }

        /// <summary>Cash out current winnings.</summary>
        private static void CashOut()
        {
            // Returns without paying while a flip is running or when there is nothing to collect,
            // such as after a bust or when the close button is pressed from the betting phase.
            if (_gameRunning || _currentWinnings <= 0) return;

            // _gameRunning stays set through EndGame, blocking a second payout if Cash Out is
            // pressed again. ResetGame clears it at the end of EndGame.
            _gameRunning = true;
            _isFlipping = false;
            _waitingForFlip = false;
            _flipTimer = 0f;

            // Hide result panel
            _resultPanel.SetActive(false);

            // End the game with winnings
            EndGame(true);
        }

        /// <summary>Cash out with logging - called by proxy button.</summary>
        private static void CashOutWithLogging()
        {
            DabLogger.Info(DabLogger.LogModule.GAMES, "[CoinFlipGame] Cash Out button clicked");
            CashOut();
        }

        /// <summary>End the game session.</summary>
        private static void EndGame(bool won)
        {
            // Add to history
            var historyEntry = new CoinFlipHistoryEntry
            {
                BetAmount = _originalBet,
                ConsecutiveWins = _consecutiveWins,
                FinalMultiplier = _consecutiveWins == 0 ? 1.5f : 1f + (_consecutiveWins * 0.5f),
                FinalWinnings = won ? _currentWinnings : 0,
                Won = won,
                LastChoice = _playerChoice,
                LastResult = _flipResult
            };
            // Inserted at the front so the history stays newest first. Removing the last element
            // then drops the oldest entry once there are 21.
            _flipHistory.Insert(0, historyEntry);
            // Keeps the same 20-entry cap that LoadStats applies when reading.
            if (_flipHistory.Count > 20)
                _flipHistory.RemoveAt(_flipHistory.Count - 1);

            // Only a cash-out with a positive amount credits the player. A loss records 0 and pays
            // nothing.
            if (won && _currentWinnings > 0)
            {
                // This is the only place winnings reach the balance. Earlier wins in a ride chain
                // are paid here in one sum, through _currentWinnings.
                _onWin?.Invoke(_currentWinnings);

                // Refresh dashboard to show updated balance with winnings
                _refreshDashboard?.Invoke();

                // Best win compares single cash-outs, not lifetime totals. For example, the 185
                // from a three-win ride replaces a best of 100.
                if (_currentWinnings > _bestWin)
                {
                    _bestWin = _currentWinnings;
                    if (_bestWinText != null)
                        _bestWinText.text = $"Best: ${_bestWin:N0}";
                }
            }

            RefreshHistoryDisplay();
            // SaveStats runs after the history insert and any best-win update, so the file
            // captures both. ResetGame comes last, on a cash-out only, because it zeroes
            // _consecutiveWins and _currentWinnings, which the entry and payout above still read.
            SaveStats();
            if (won) ResetGame();
        }

        /// <summary>Reset game to start state.</summary>
        private static void ResetGame()
        {
            // Returns every piece of game state to the betting phase. Show, New Game and each
            // cash-out all end here.
            _gameRunning = false;
            _waitingForFlip = false;
            _isFlipping = false;
            _flipTimer = 0f;
            _consecutiveWins = 0;
            _currentWinnings = 0;
            _currentMultiplier = 1.5f;
            // Restores the chosen bet from the index, since a ride may have replaced _currentBet
            // with winnings.
            _currentBet = ALL_BET_OPTIONS[_betIndex];
            _originalBet = _currentBet;
            // The choice always goes back to HEADS, and the button colors below are reset to
            // match, so a TAILS pick does not carry into the next game.
            _playerChoice = "HEADS";

            // Reset result state
            _showingResult = false;
            _resultFlashTimer = 0f;
            _shakeTimer = 0f;
            _multiplierPulseTimer = 0f;

            // Reset coin spin state
            _coinAngle = 0f;
            _coinRotSpeed = 0f;
            _bounceY = 0f;

            // Switch panels
            _betPanel.SetActive(true);
            _playingPanel.SetActive(false);
            _resultPanel.SetActive(false);

            // Reset coin visual
            if (_coinContainer != null)
                _coinContainer.transform.localScale = Vector3.one;
            if (_coinEdge != null)
                _coinEdge.SetActive(false);

            // Show HEADS colors as default
            UpdateCoinFace(true);

            // UpdateCoinFace(true) wrote "H" just before. This replaces it with "?" so the coin
            // shows no side until the player picks one.
            if (_coinFaceText != null)
                _coinFaceText.text = "?";

            // Hide glow
            if (_coinGlow != null) _coinGlow.SetActive(false);

            // Reset multiplier display
            if (_multiplierText != null)
            {
                _multiplierText.text = "1.5x";
                _multiplierText.color = COLOR_GREEN;
                _multiplierText.transform.localScale = Vector3.one;
            }
            if (_winningsText != null)
                _winningsText.text = "";
            if (_statusText != null)
            {
                _statusText.text = "Pick your side!";
                _statusText.color = new Color(0.7f, 0.7f, 0.7f);
            }

            // Reset background
            if (_modalBgImage != null)
                _modalBgImage.color = COLOR_BG_NORMAL;

            // Clear streak dots
            foreach (var dot in _streakDots)
            {
                if (dot != null) UnityEngine.Object.Destroy(dot);
            }
            _streakDots.Clear();

            // Refresh balance
            _balance = _getBalance?.Invoke() ?? 0f;
            if (_balanceText != null)
                _balanceText.text = $"Balance: ${_balance:N0}";

            // Reset choice buttons to default (HEADS selected)
            if (_headsButton != null)
            {
                var headsImg = _headsButton.GetComponent<Image>();
                if (headsImg != null) headsImg.color = new Color(0.7f, 0.55f, 0.1f);
            }
            if (_tailsButton != null)
            {
                var tailsImg = _tailsButton.GetComponent<Image>();
                if (tailsImg != null) tailsImg.color = new Color(0.3f, 0.3f, 0.35f);
            }

            // Refreshes the balance and re-enables the bet and Flip buttons now that _gameRunning
            // is false.
            UpdateBetButtons();
        }

        /// <summary>Increase bet to next allowed option.</summary>
        private static void IncreaseBet()
        {
            // Arrows do nothing during a flip or a pending result, so the stake can't change after
            // money is committed.
            if (_gameRunning) return;

            // Moves to the next option at or below the cap. Once one option exceeds the cap every
            // later one does too, so at the cap nothing changes.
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

        /// <summary>Decrease bet to previous option.</summary>
        private static void DecreaseBet()
        {
            // Lowering needs no cap check, because every earlier option is smaller than the
            // current one.
            if (_gameRunning) return;
            // Stops at index 0, the $5 option.
            if (_betIndex > 0)
            {
                _betIndex--;
                _currentBet = ALL_BET_OPTIONS[_betIndex];
                UpdateBetDisplay();
                UpdateBetButtons();
            }
        }

        /// <summary>Update bet display text.</summary>
        private static void UpdateBetDisplay()
        {
            // Skipped when the modal isn't built.
            if (_betText != null)
                _betText.text = $"${_currentBet}";
        }

        /// <summary>Update bet button interactability and colors.</summary>
        private static void UpdateBetButtons()
        {
            // Re-reads the balance because the affordability check below depends on it, and a
            // spend or win may have changed it.
            _balance = _getBalance?.Invoke() ?? 0f;
            if (_balanceText != null)
                _balanceText.text = $"Balance: ${_balance:N0}";

            if (_betDownButton != null)
            {
                var btn = _betDownButton.GetComponent<Button>();
                var img = _betDownButton.GetComponent<Image>();
                // The arrow colors mirror their interactable state: red and green when usable,
                // grey when locked.
                bool canDecrease = _betIndex > 0 && !_gameRunning;
                if (btn != null) btn.interactable = canDecrease;
                if (img != null) img.color = canDecrease ? new Color(0.6f, 0.3f, 0.3f) : new Color(0.3f, 0.3f, 0.3f);
            }

            if (_betUpButton != null)
            {
                var btn = _betUpButton.GetComponent<Button>();
                var img = _betUpButton.GetComponent<Image>();
                bool canIncrease = false;
                // Uses the same scan as IncreaseBet, so the up arrow is enabled exactly when a
                // press would change the bet.
                for (int i = _betIndex + 1; i < ALL_BET_OPTIONS.Length; i++)
                {
                    if (ALL_BET_OPTIONS[i] <= _maxBetAmount) { canIncrease = true; break; }
                }
                canIncrease = canIncrease && !_gameRunning;
                if (btn != null) btn.interactable = canIncrease;
                if (img != null) img.color = canIncrease ? new Color(0.3f, 0.6f, 0.3f) : new Color(0.3f, 0.3f, 0.3f);
            }

            if (_flipButton != null)
            {
                var btn = _flipButton.GetComponent<Button>();
                var img = _flipButton.GetComponent<Image>();
                // Example: a balance of 20 with a bet of 25 disables Flip and shows INSUFFICIENT
                // FUNDS until the bet is lowered to 10 or less.
                bool canFlip = _balance >= _currentBet && !_gameRunning;
                if (btn != null) btn.interactable = canFlip;
                if (img != null)
                    img.color = canFlip ? new Color(0.8f, 0.6f, 0.1f) : new Color(0.4f, 0.4f, 0.4f);

                var flipText = _flipButton.GetComponentInChildren<Text>();
                if (flipText != null)
                {
                    // The button keeps its normal label while a game runs, even if the balance is
                    // short, because it is only a lockout then.
                    if (_balance < _currentBet && !_gameRunning)
                        flipText.text = "INSUFFICIENT FUNDS";
                    else
                        flipText.text = "FLIP COIN!";
                }
            }
        }

        /// <summary>Set anchors on a RectTransform.</summary>
        private static void SetAnchors(RectTransform rt, float minX, float minY, float maxX, float maxY)
        {
            // Zero offsets make the rectangle follow its anchors exactly, which is why every
            // position in this class is a fraction of the parent.
            rt.anchorMin = new Vector2(minX, minY);
            rt.anchorMax = new Vector2(maxX, maxY);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>Update the 3D coin flip animation each frame.</summary>
        public static void Update()
        {
            // Does nothing before Show or after Hide, so calling it every frame costs nothing
            // while the modal is closed.
            if (!IsModalActive) return;
            // All timers run on scaled delta time, so pausing time scale also freezes the flip.
            float dt = Time.deltaTime;

            // Update background particles
            UpdateBackgroundParticles(dt);

            // Both flags are required. CompleteFlip clears them, and that is what ends this block
            // after one completion.
            if (_isFlipping && _waitingForFlip)
            {
                // The flip lasts _flipDuration seconds of game time, not a fixed number of frames.
                _flipTimer += dt;

                // On the first frame at or past the duration the else branch runs and settles the
                // flip.
                if (_flipTimer < _flipDuration)
                {
                    // Flip animation using cos(angle) to simulate 3D rotation:
                    // 1.0 = face forward, -1.0 = face back, 0 = edge-on. By squashing the
                    // X axis with abs(cos), we simulate turning a flat object in 3D space.

                    // Deceleration curve: quadratic slow-down
                    float t = _flipTimer / _flipDuration;
                    // Squaring t makes the slowdown gentle early and steep late. At t = 0.5 only a
                    // quarter of the drop has happened.
                    float decelProgress = t * t;
                    // At t = 0.5 the speed is 14 + (0.5 − 14) × 0.25 ≈ 10.6 revolutions per
                    // second. At t = 1 it reaches 0.5.
                    float rotSpeedCurrent = Mathf.Lerp(_coinRotSpeed, 0.5f, decelProgress);

                    // Revolutions per second times dt times 2π gives radians to add this frame.
                    _coinAngle += rotSpeedCurrent * dt * Mathf.PI * 2f;

                    // cos(angle) gives facing: 1 = front, -1 = back, 0 = edge
                    float wPos = Mathf.Cos(_coinAngle);
                    // The absolute value is the width factor, and the sign of the cosine decides
                    // which face is visible.
                    float absW = Mathf.Abs(wPos);

                    // Apply squashed X scale for 3D spin effect
                    if (_coinContainer != null)
                    {
                        // Subtle bounce during the flip
                        float bounceOffset = Mathf.Sin(t * Mathf.PI) * 0.08f * (1f - t);
                        var containerRt = _coinContainer.GetComponent<RectTransform>();
                        if (containerRt != null)
                        {
                            // Raise the coin by the bounce offset
                            float yMin = 0.35f + bounceOffset;
                            float yMax = 0.90f + bounceOffset;
                            // Example: at t = 0.5 the offset is sin(π/2) × 0.08 × 0.5 = 0.04,
                            // raising both anchor edges 4% of the area's height. At t = 0 and t =
                            // 1 the offset is 0.
                            SetAnchors(containerRt, 0.35f, yMin, 0.65f, yMax);
                        }

                        // Squash along X to simulate rotation around the vertical axis
                        // Minimum scale at edge-on is very thin but not zero (so coin is always visible)
                        _coinContainer.transform.localScale = new Vector3(
                            Mathf.Max(absW, 0.04f), 1f, 1f
                        );
                    }

                    // When edge-on (absW below threshold), show thin edge bar
                    bool isEdgeOn = absW < 0.15f;
                    // The coin counts as edge-on while |cos| < 0.15. Then the edge bar replaces
                    // the ring and face, which would otherwise be a near-invisible sliver.
                    if (_coinEdge != null)
                        _coinEdge.SetActive(isEdgeOn);
                    if (_coinOuterRing != null)
                        _coinOuterRing.SetActive(!isEdgeOn);

                    // Loop H → T → H → T during flip
                    // Determine which face is visible: when wPos > 0, H is visible; when wPos < 0, T is visible
                    bool nowHeads = wPos > 0f;
                    // The face is only swapped when the coin is not edge-on and the side has
                    // changed. The letter and colors change while the face is hidden, then
                    // reappear on the other side.
                    if (nowHeads != _showingHeads && !isEdgeOn)
                    {
                        _showingHeads = nowHeads;
                        if (_coinFaceText != null)
                        {
                            _coinFaceText.text = _showingHeads ? "H" : "T";
                            _coinFaceText.color = _showingHeads ? COLOR_GOLD_DARK : COLOR_SILVER_DARK;
                        }
                        if (_coinOuterRingImage != null)
                        {
                            _coinOuterRingImage.color = _showingHeads ? COLOR_GOLD_DARK : COLOR_SILVER_DARK;
                        }
                        if (_coinInnerFaceImage != null)
                        {
                            _coinInnerFaceImage.color = _showingHeads ? COLOR_GOLD_LIGHT : COLOR_SILVER_LIGHT;
                        }
                    }

                    // Animate status text with dots
                    int dotCount = ((int)(_flipTimer * 3f)) % 4;
                    // The dot count cycles 0 to 3 at three steps per second: 1.0 s gives three
                    // dots and 1.4 s gives none.
                    string dots = new string('.', dotCount);
                    if (_statusText != null)
                        _statusText.text = "Flipping" + dots;
                }
                else
                {
                    // Flip complete - reset to normal size
                    if (_coinContainer != null)
                    {
                        var containerRt = _coinContainer.GetComponent<RectTransform>();
                        if (containerRt != null)
                            SetAnchors(containerRt, 0.35f, 0.35f, 0.65f, 0.90f);
                    }
                    // The anchors are put back first, so the coin rests at its home position when
                    // CompleteFlip swaps in the final face.
                    CompleteFlip();
                }
            }

            // Result flash animation - pulse and colored glow + shake
            if (_showingResult)
            {
                // _showingResult stays true until LetItRide, StartFlip, ResetGame or Hide clears
                // it, so the glow keeps pulsing while a win waits for a decision.
                _resultFlashTimer += dt;

                if (_lastWon)
                {
                    // Win pulse: coin scales up briefly then glow pulsates
                    if (_resultFlashTimer < 0.3f && _coinContainer != null)
                    {
                        // Over 0.3 s the scale runs 1 → 1.15 → 1 along a half sine.
                        float pulseT = _resultFlashTimer / 0.3f;
                        // This sine scaling on both axes replaces the X-only squash from the flip,
                        // now that the coin faces forward.
                        float scale = 1f + 0.15f * Mathf.Sin(pulseT * Mathf.PI);
                        _coinContainer.transform.localScale = new Vector3(scale, scale, 1f);
                    }
                    else if (_resultFlashTimer >= 0.3f && _coinContainer != null)
                    {
                        _coinContainer.transform.localScale = Vector3.one;
                    }

                    // Glow pulse
                    if (_coinGlow != null && _coinGlowImage != null)
                    {
                        _glowPulseTimer += dt;
                        // The alpha oscillates between 0.15 and 0.45, with a period of 2π/4 ≈ 1.57
                        // s.
                        float glowAlpha = 0.3f + 0.15f * Mathf.Sin(_glowPulseTimer * 4f);
                        _coinGlowImage.color = new Color(0.2f, 0.9f, 0.3f, glowAlpha);
                    }

                    // Multiplier pulse animation
                    if (_multiplierPulseTimer > 0f && _multiplierText != null)
                    {
                        _multiplierPulseTimer -= dt;
                        // CompleteFlip sets the timer to 0.4, so the label starts at 1.3× size and
                        // shrinks linearly back to 1× over 0.4 s.
                        float scale = 1f + 0.3f * Mathf.Max(0, _multiplierPulseTimer / 0.4f);
                        _multiplierText.transform.localScale = Vector3.one * scale;
                    }
                    else if (_multiplierText != null)
                    {
                        _multiplierText.transform.localScale = Vector3.one;
                    }
                }

                // The shake only runs for a loss, while its 0.4 s timer is still positive.
                if (!_lastWon && _shakeTimer > 0f)
                {
                    _shakeTimer -= dt;
                    if (_coinContainer != null)
                    {
                        // The amplitude falls linearly with the remaining time, so the jitter dies
                        // out. Random offsets are at most 1% horizontally and 0.5% vertically of
                        // the display area.
                        float shakeT = _shakeTimer / 0.4f;
                        float shakeX = UnityEngine.Random.Range(-0.01f, 0.01f) * shakeT;
                        float shakeY = UnityEngine.Random.Range(-0.005f, 0.005f) * shakeT;
                        var containerRt = _coinContainer.GetComponent<RectTransform>();
                        if (containerRt != null)
                            SetAnchors(containerRt, 0.35f + shakeX, 0.35f + shakeY, 0.65f + shakeX, 0.90f + shakeY);
                    }

                    // Reset position when shake ends
                    if (_shakeTimer <= 0f && _coinContainer != null)
                    {
                        var containerRt = _coinContainer.GetComponent<RectTransform>();
                        if (containerRt != null)
                            SetAnchors(containerRt, 0.35f, 0.35f, 0.65f, 0.90f);
                    }
                }

                // Fade back to normal background after brief flash
                if (_resultFlashTimer > 1.5f && _modalBgImage != null)
                {
                    var targetBg = COLOR_BG_NORMAL;
                    // Each frame moves a fraction dt×3 of the remaining distance, so the tint
                    // approaches the neutral color gradually rather than snapping to it.
                    _modalBgImage.color = Color.Lerp(_modalBgImage.color, targetBg, dt * 3f);
                }
            }
        }

        /// <summary>Update animated background particles - drifting upward gently.</summary>
        private static void UpdateBackgroundParticles(float dt)
        {
            // The lists are empty after Hide, so this returns immediately until Show rebuilds the
            // particles.
            if (_particles == null || _particles.Count == 0) return;

            // The sway phase is taken from global time rather than a per-particle timer, so
            // particles keep a steady rhythm across frames.
            float time = Time.time;
            for (int i = 0; i < _particles.Count; i++)
            {
                if (_particles[i] == null) continue;
                var rt = _particles[i].GetComponent<RectTransform>();
                if (rt == null) continue;

                float speed = _particleSpeeds[i];
                float phase = _particlePhases[i];
                Vector2 pos = _particlePositions[i];

                // Drift upward with slow horizontal sway
                float newY = pos.y + speed * dt;
                // The sine is added to the stored x every frame, so horizontal movement builds up
                // over time rather than staying centered on the start position.
                float newX = pos.x + Mathf.Sin(time * speed * 2f + phase) * 0.0005f;

                // Wrap around: when particle goes off top, reset to bottom
                if (newY > 1.05f)
                {
                    // A particle moving past the top is moved below the bottom edge at a new
                    // random x, so the flow never empties. At 0.003 to 0.012 units per second one
                    // pass of 1.1 units takes roughly 92 to 367 seconds.
                    newY = -0.05f;
                    newX = UnityEngine.Random.Range(0.02f, 0.98f);
                }

                // Writing the new position back is what makes the drift cumulative between frames.
                _particlePositions[i] = new Vector2(newX, newY);

                // Update visual position
                float particleSize = 0.008f + (speed * 0.3f);
                // Here the size comes from the speed, 0.0089 to 0.0116 wide, so faster particles
                // are slightly larger.
                SetAnchors(rt, newX, newY, newX + particleSize, newY + particleSize * 1.5f);
            }
        }

        /// <summary>Hide the game modal.</summary>
        public static void Hide()
        {
            // Clears the animation flags without settling a flip in progress or paying winnings;
            // the close button does that before calling Hide.
            _gameRunning = false;
            _isFlipping = false;
            _waitingForFlip = false;
            _showingResult = false;

            // Clean up particles
            _particles.Clear();
            _particlePositions.Clear();
            _particleSpeeds.Clear();
            _particlePhases.Clear();
            // Only the lists are cleared here. The dot and particle objects are children of the
            // modal and are destroyed with it.
            _streakDots.Clear();

            if (_gameModal != null)
            {
                _gameModal.SetActive(false);
                // Destroy is deferred to the end of the frame. SetActive(false) runs first so
                // IsModalActive turns false at once and Update stops touching the modal this
                // frame.
                UnityEngine.Object.Destroy(_gameModal);
                _gameModal = null;
            }

            // Nulling these makes the null checks elsewhere skip them. Text and Image fields are
            // not nulled; once destroyed, Unity's null comparison reports them as null.
            _displayArea = null;
            _coinContainer = null;
            _coinOuterRing = null;
            _coinInnerFace = null;
            _coinEdge = null;
            _coinGlow = null;
            _betPanel = null;
            _playingPanel = null;
            _resultPanel = null;
            _historyScrollContent = null;
        }

        /// <summary>Data class for history entries.</summary>
        private class CoinFlipHistoryEntry
        {
            /// <summary>
            /// Fields are written in this order by SaveStats and read back by index in LoadStats:
            /// bet, streak, multiplier, payout, won flag, choice and result.
            /// </summary>
            public int BetAmount;
            public int ConsecutiveWins;
            public float FinalMultiplier;
            public int FinalWinnings;
            public bool Won;
            public string LastChoice;
            public string LastResult;
        }
    }
}

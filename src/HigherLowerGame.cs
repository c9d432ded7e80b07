/*
 * Runs a higher-or-lower card game inside a Unity UI modal, with all game state held in static
 * fields. Initialize stores the host's money and credit callbacks and loads saved stats; Show
 * builds the modal and deals the first cards; Update must then run each frame to animate the flip,
 * which ends in CompleteReveal. A round moves through three panels in the same spot: bet and pick,
 * revealing, then result, where a win can be ridden into the next round or cashed out. The stake
 * leaves the balance through the spend callback only on a streak's first round. Winnings are paid
 * through the win callback in EndGame, which also records history and saves it per user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

// ============================================================
// Higher or Lower Game - Dynamic bets + diverse colors
// ============================================================

namespace DradeNor
{
    /// <summary>
    /// Being static, only one game and one modal exist at a time; Show calls Hide first, so a
    /// second Show replaces the modal rather than stacking another one.
    /// </summary>
    public static class HigherLowerGame
    {
        // ==================== GAME STATE ====================
        private static bool _gameRunning = false;
        /// <summary>
        /// Stake for the coming reveal. On a streak's first round it is the chosen option from
        /// ALL_BET_OPTIONS; after Let It Ride it becomes the previous payout, so it can hold
        /// amounts that are not in the option list.
        /// </summary>
        private static int _currentBet = 25;
        /// <summary>
        /// Stake taken from the balance when the streak began; history rows record this figure,
        /// since later rounds risk only winnings already won.
        /// </summary>
        private static int _originalBet = 25;
        /// <summary>
        /// Payout waiting after a win, and zero after a reset, after riding and after a loss.
        /// CashOut and LetItRide both refuse to act while it is zero, which makes the close
        /// button's CashOut call do nothing after a loss.
        /// </summary>
        private static int _currentWinnings = 0;
        /// <summary>
        /// Wins in the current streak. Zero means the next reveal is a fresh paid round; above zero
        /// it locks the bet arrows and skips the balance check.
        /// </summary>
        private static int _consecutiveWins = 0;
        /// <summary>
        /// Multiplier the next correct guess would pay, shown between rounds: 1 + 0.5 × (wins + 1),
        /// so 1.5 before any win and 2.0 after one.
        /// </summary>
        private static float _currentMultiplier = 1.5f;
        private static int _bestWin = 0;
        /// <summary>
        /// Cached balance from the getBalance callback, refreshed by Show, ResetGame, LetItRide and
        /// UpdateBetButtons.
        /// </summary>
        private static float _balance = 0f;
        /// <summary>
        /// Holds "HIGHER", "LOWER" or empty; empty blocks StartReveal and sets the reveal button's
        /// prompt text.
        /// </summary>
        private static string _playerChoice = "";
        /// <summary>
        /// Outcome of the last reveal; Update reads it to choose between the win animations and the
        /// loss shake.
        /// </summary>
        private static bool _lastWon = false;

        // ==================== CARDS ====================
        private class Card
        {
            public int Rank; // 2-14
            public int Suit; // 0=Spades, 1=Hearts, 2=Diamonds, 3=Clubs

            /// <summary>
            /// Face cards and the ace map to letters; 2 to 10 print as numbers, so "10" is the only
            /// two-character rank.
            /// </summary>
            public string RankText => Rank switch
            {
                14 => "A", 13 => "K", 12 => "Q", 11 => "J",
                _ => Rank.ToString()
            };

            public string SuitSymbol => Suit switch
            {
                0 => "♠", 1 => "♥", 2 => "♦", 3 => "♣",
                _ => "?"
            };

            /// <summary>
            /// One-letter suit codes used in saved history, where a card is written as its rank
            /// text plus this code, such as "QH".
            /// </summary>
            public string SuitCode => Suit switch
            {
                0 => "S", 1 => "H", 2 => "D", 3 => "C",
                _ => "?"
            };

            /// <summary>
            /// Hearts and diamonds draw in red, spades and clubs in near-black; DisplayCard applies
            /// this color to both the rank and the suit text.
            /// </summary>
            public Color SuitColor => (Suit == 1 || Suit == 2)
                ? new Color(0.9f, 0.15f, 0.15f)
                : new Color(0.15f, 0.15f, 0.2f);
        }

        /// <summary>
        /// Draw pile with index 0 as the top. Cards leave it through DrawCard and come back only
        /// when ShuffleDeck rebuilds all 52.
        /// </summary>
        private static List<Card> _deck = new List<Card>();
        /// <summary>
        /// Face-up card the player guesses against.
        /// </summary>
        private static Card _currentCard;
        /// <summary>
        /// Face-down card drawn before the guess; the reveal only shows it, so the outcome is fixed
        /// when ResetGame or LetItRide draws it.
        /// </summary>
        private static Card _nextCard;

        // ==================== REVEAL ANIMATION ====================
        private static bool _isRevealing = false;
        /// <summary>
        /// Seconds since the reveal started; compared with _revealDuration to end the spin.
        /// </summary>
        private static float _revealTimer = 0f;
        /// <summary>
        /// Spin length in seconds; Update calls CompleteReveal once the timer reaches it.
        /// </summary>
        private static float _revealDuration = 1.5f;
        /// <summary>
        /// Accumulated spin angle in radians; its cosine sets the card's horizontal squash and
        /// which face shows.
        /// </summary>
        private static float _cardAngle = 0f;
        /// <summary>
        /// Starting spin rate in turns per second, set by StartReveal and eased down toward 0.5 in
        /// Update.
        /// </summary>
        private static float _cardRotSpeed = 0f;
        /// <summary>
        /// True while the next card's face is showing mid-spin, so each face swap happens once per
        /// crossing rather than every frame.
        /// </summary>
        private static bool _showingFront = false;
        /// <summary>
        /// Enables the post-reveal animations in Update; cleared by LetItRide, ResetGame and Hide.
        /// </summary>
        private static bool _showingResult = false;
        private static float _resultTimer = 0f;
        /// <summary>
        /// Counts down from 0.4 s after a loss; jitter strength scales with the fraction still
        /// left.
        /// </summary>
        private static float _shakeTimer = 0f;
        /// <summary>
        /// Counts down from 0.4 s after a win to shrink the multiplier text from 1.25 back to
        /// normal size.
        /// </summary>
        private static float _pulseTimer = 0f;
        /// <summary>
        /// Drives the sine pulse of the green glow's alpha while a win is on screen.
        /// </summary>
        private static float _glowTimer = 0f;
        /// <summary>
        /// Four parallel lists describe the background particles by index. They are filled and
        /// cleared together, so one index always refers to the same particle.
        /// </summary>
        private static List<GameObject> _particles = new List<GameObject>();
        private static List<Vector2> _particlePositions = new List<Vector2>();
        private static List<float> _particleSpeeds = new List<float>();
        private static List<float> _particlePhases = new List<float>();
        /// <summary>
        /// Streak indicator objects, destroyed and rebuilt on each win.
        /// </summary>
        private static List<GameObject> _streakDots = new List<GameObject>();

        // ==================== DYNAMIC BET LIMITS ====================
        private static readonly int[] ALL_BET_OPTIONS = { 5, 10, 25, 50, 100, 150, 200, 250 };
        /// <summary>
        /// Index into ALL_BET_OPTIONS for the chosen base stake. It is saved as the second line of
        /// the stats file, and ResetGame restores _currentBet from it after a ride has changed the
        /// stake.
        /// </summary>
        private static int _betIndex = 2; // Starting at $25
        /// <summary>
        /// Limit from the credit score, set by UpdateMaxBet. It can fall between options, and then
        /// the highest option below it is the real maximum.
        /// </summary>
        private static int _maxBetAmount = 50; // Based on credit score

        // ==================== COLORS ====================
        private static readonly Color COLOR_GREEN = new Color(0.2f, 0.8f, 0.3f);
        private static readonly Color COLOR_YELLOW = new Color(0.9f, 0.8f, 0.2f);
        private static readonly Color COLOR_ORANGE = new Color(0.95f, 0.5f, 0.1f);
        private static readonly Color COLOR_RED = new Color(0.9f, 0.2f, 0.2f);
        private static readonly Color COLOR_GOLD = new Color(1f, 0.84f, 0f);
        private static readonly Color COLOR_CARD_WHITE = new Color(0.95f, 0.93f, 0.90f);
        private static readonly Color COLOR_CARD_BACK = new Color(0.15f, 0.2f, 0.35f);
        /// <summary>
        /// Modal tints. The win and loss versions shift only the green or red channel a little, and
        /// Update fades back to the normal tint 1.5 s after a result.
        /// </summary>
        private static readonly Color COLOR_BG_NORMAL = new Color(0.06f, 0.06f, 0.10f, 1f);
        private static readonly Color COLOR_BG_WIN = new Color(0.06f, 0.10f, 0.06f, 1f);
        private static readonly Color COLOR_BG_LOSS = new Color(0.10f, 0.06f, 0.06f, 1f);

        // ==================== HISTORY ====================
        private static List<HLHistoryEntry> _gameHistory = new List<HLHistoryEntry>();

        /// <summary>
        /// One finished game. _gameHistory keeps these newest first, capped at 20, and each is
        /// saved as one pipe-separated line.
        /// </summary>
        private class HLHistoryEntry
        {
            /// <summary>
            /// Stake taken when the streak began, not the ridden amount.
            /// </summary>
            public int BetAmount;
            /// <summary>
            /// Wins reached before the game ended; for a cash-out this is the whole winning streak.
            /// </summary>
            public int ConsecutiveWins;
            /// <summary>
            /// Multiplier of the last correct guess, or 1.5 when the very first guess lost.
            /// </summary>
            public float FinalMultiplier;
            /// <summary>
            /// Amount paid out; zero for a loss.
            /// </summary>
            public int FinalWinnings;
            public bool Won;
            /// <summary>
            /// Rank text plus suit code, such as "10S", for the face-up card and for the revealed
            /// card.
            /// </summary>
            public string CardShown;
            public string CardRevealed;
        }

        // ==================== UI REFERENCES ====================
        private static GameObject _gameModal;
        /// <summary>
        /// The modal's own Image, tinted for normal, win and loss states; every use checks it for
        /// null because GetComponent can return none.
        /// </summary>
        private static Image _modalBgImage;
        private static Text _balanceText;
        private static Text _bestWinText;
        private static Text _betText;
        private static Text _creditLimitText;
        private static Text _multiplierText;
        private static Text _winningsText;
        private static Text _statusText;

        // Phases
        private static GameObject _betPanel;
        /// <summary>
        /// The bet, playing and result panels share the same anchors at bottom left, and the code
        /// shows only one of them at a time.
        /// </summary>
        private static GameObject _playingPanel;
        private static GameObject _resultPanel;

        // Display
        private static GameObject _displayArea;
        private static GameObject _currentCardGO;
        private static GameObject _nextCardGO;
        private static Text _currentRankText;
        private static Text _currentSuitText;
        private static Text _nextRankText;
        private static Text _nextSuitText;
        private static Image _currentCardBg;
        private static Image _nextCardBg;
        /// <summary>
        /// Card-back cover over the next card's face; it is visible whenever the next card is still
        /// hidden.
        /// </summary>
        private static GameObject _nextCardBack;
        private static GameObject _cardGlow;
        private static Image _cardGlowImage;

        // Buttons
        private static GameObject _higherButton, _lowerButton, _flipButton;
        /// <summary>
        /// Let It Ride and Cash Out are the two result buttons that CompleteReveal hides on a loss
        /// and shows again on a win.
        /// </summary>
        private static GameObject _letItRideButton, _cashOutButton, _newGameButton;
        private static GameObject _betUpButton, _betDownButton;

        // History
        private static GameObject _historyScrollContent;

        // Callbacks
        private static Action<int> _onWin;
        /// <summary>
        /// Money moves only through the spend and win callbacks; this class reads the balance
        /// through _getBalance and never sets it.
        /// </summary>
        private static Action<int> _onSpend;
        private static Func<float> _getBalance;
        private static Func<int> _getCreditScore;
        private static Action _onClose;
        private static Action _refreshDashboard;
        private static string _currentUser;
        private static Font _font;
        /// <summary>
        /// Host-supplied builders, used for the modal box and for every label in the game.
        /// </summary>
        private static Func<Transform, Vector2, Vector2, GameObject> _createBox;
        private static Func<Transform, string, int, FontStyle, TextAnchor, Color, Text> _createText;

        /// <summary>
        /// True only while a modal exists and is active. Update returns at once otherwise, and Hide
        /// sets _gameModal to null so this turns false.
        /// </summary>
        public static bool IsModalActive => _gameModal != null && _gameModal.activeSelf;

        /// <summary>
        /// Stores the user and host callbacks, then loads saved stats before UpdateMaxBet, so a bet
        /// index read from file is pulled down to the credit limit. Show and the game flow rely on
        /// the callbacks stored here; without them the balance and credit score read as 0.
        /// </summary>
        public static void Initialize(
            string user, Font font,
            Action<int> onWin, Action<int> onSpend,
            Func<float> getBalance, Func<int> getCreditScore,
            Action onClose, Action refreshDashboard)
        {
            _currentUser = user;
            _font = font;
            _onWin = onWin;
            _onSpend = onSpend;
            _getBalance = getBalance;
            _getCreditScore = getCreditScore;
            _onClose = onClose;
            _refreshDashboard = refreshDashboard;
            LoadStats();
            UpdateMaxBet();
        }

        public static int GetBestWin() => _bestWin;

        private static void UpdateMaxBet()
        {
            // A missing credit callback counts as score 0, which lands in the lowest tier.
            int credit = _getCreditScore?.Invoke() ?? 0;
            // Tiers by score. Example: 760 gives 175, and since no option equals 175, this clamp
            // and IncreaseBet both settle on 150.
            if (credit >= 850) _maxBetAmount = 250;
            else if (credit >= 800) _maxBetAmount = 200;
            else if (credit >= 750) _maxBetAmount = 175;
            else if (credit >= 700) _maxBetAmount = 150;
            else if (credit >= 600) _maxBetAmount = 125;
            else if (credit >= 500) _maxBetAmount = 100;
            else if (credit >= 300) _maxBetAmount = 75;
            else _maxBetAmount = 50;

            // Only lowers the stake; a bet already within the limit is left as chosen.
            if (_currentBet > _maxBetAmount)
            {
                // Scans options from the top for the first one within the limit. Example: limit 75
                // with a bet of 250 picks 50 at index 3.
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

        // ==================== PERSISTENCE ====================

        private static void LoadStats()
        {
            // Defaults are set first, so a missing or unreadable file leaves a best win of 0 and
            // no history.
            _bestWin = 0; _gameHistory.Clear();
            try
            {
                // One stats file per user directory, located through AccountPaths.
                string statsFile = AccountPaths.GameFile(AccountPaths.UserDir(_currentUser), "higherlower_stats.txt");
                if (File.Exists(statsFile))
                {
                    string[] lines = File.ReadAllLines(statsFile);
                    if (lines.Length >= 1) int.TryParse(lines[0], out _bestWin);
                    if (lines.Length >= 2) int.TryParse(lines[1], out _betIndex);
                    // The clamp stops an out-of-range saved index from reading past the options
                    // array.
                    _betIndex = Mathf.Clamp(_betIndex, 0, ALL_BET_OPTIONS.Length - 1);
                    _currentBet = ALL_BET_OPTIONS[_betIndex];

                    _gameHistory.Clear();
                    for (int i = 2; i < lines.Length && _gameHistory.Count < 20; i++)
                    {
                        // Fields are split on '|'; the card strings never contain one, since they
                        // are rank text plus a suit letter. Lines with fewer than seven fields are
                        // skipped.
                        string[] p = lines[i].Split('|');
                        if (p.Length >= 7)
                        {
                            var e = new HLHistoryEntry();
                            int.TryParse(p[0], out e.BetAmount);
                            int.TryParse(p[1], out e.ConsecutiveWins);
                            float.TryParse(p[2], out e.FinalMultiplier);
                            int.TryParse(p[3], out e.FinalWinnings);
                            // Won is stored as "1" or "0"; any other text reads as a loss.
                            e.Won = p[4] == "1";
                            e.CardShown = p[5];
                            e.CardRevealed = p[6];
                            _gameHistory.Add(e);
                        }
                    }
                }
            }
            catch (Exception ex) { DabLogger.Minor(DabLogger.LogModule.GAMES, $"[HigherLowerGame] Failed to load stats: {ex.Message}", null); }
        }

        private static void SaveStats()
        {
            try
            {
                string statsFile = AccountPaths.GameFile(AccountPaths.UserDir(_currentUser), "higherlower_stats.txt");
                // Writes the layout LoadStats reads: best win, bet index, then one line per
                // history entry, newest first.
                var lines = new List<string> { _bestWin.ToString(), _betIndex.ToString() };
                foreach (var e in _gameHistory)
                    lines.Add($"{e.BetAmount}|{e.ConsecutiveWins}|{e.FinalMultiplier:F1}|{e.FinalWinnings}|{(e.Won ? "1" : "0")}|{e.CardShown}|{e.CardRevealed}");
                // WriteAllLines replaces the whole file on each save.
                File.WriteAllLines(statsFile, lines);
            }
            catch (Exception ex) { DabLogger.Minor(DabLogger.LogModule.GAMES, $"[HigherLowerGame] Failed to save stats: {ex.Message}", null); }
        }

        // ==================== CARD LOGIC ====================

        private static void ShuffleDeck()
        {
            // Rebuilds all 52 cards, ranks 2 to 14 in four suits, discarding whatever was left.
            _deck.Clear();
            for (int suit = 0; suit < 4; suit++)
                for (int rank = 2; rank <= 14; rank++)
                    _deck.Add(new Card { Rank = rank, Suit = suit });
            // Fisher–Yates shuffle. Random.Range with int arguments excludes the upper bound, so i
            // + 1 lets card i stay where it is.
            for (int i = _deck.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                var t = _deck[i]; _deck[i] = _deck[j]; _deck[j] = t;
            }
        }

        private static Card DrawCard()
        {
            // Reshuffles when fewer than five cards remain; the new deck is complete, so a card
            // already on the table can be drawn again.
            if (_deck.Count < 5) ShuffleDeck();
            // Takes from the front; RemoveAt(0) shifts the remaining cards down.
            var card = _deck[0];
            _deck.RemoveAt(0);
            return card;
        }

        // ==================== SHOW / HIDE ====================

        public static void Show(Transform parent, Font font,
            Func<Transform, Vector2, Vector2, GameObject> createBox,
            Func<Transform, string, int, FontStyle, TextAnchor, Color, Text> createText)
        {
            // Tears down any previous modal so repeated Show calls do not stack windows.
            Hide();
            _font = font; _createBox = createBox; _createText = createText;
            // Reads the balance, and through UpdateMaxBet the credit score, fresh on each open.
            _balance = _getBalance?.Invoke() ?? 0f;
            UpdateMaxBet();
            // Each Show starts from a full shuffled deck.
            ShuffleDeck();

            // Modal background
            _gameModal = createBox(parent, new Vector2(0.10f, 0.03f), new Vector2(0.90f, 0.97f));
            _gameModal.name = "HigherLowerGameModal";
            // Tinted through the game when the box carries an Image.
            _modalBgImage = _gameModal.GetComponent<Image>();
            if (_modalBgImage != null) _modalBgImage.color = COLOR_BG_NORMAL;

            // ===== TITLE =====
            var title = _createText(_gameModal.transform, "HIGHER OR LOWER", 22, FontStyle.Bold, TextAnchor.MiddleCenter, COLOR_GOLD);
            SetAnchors(title.rectTransform, 0.20f, 0.93f, 0.80f, 0.99f);

            // Close button
            CreateCloseButton();

            // Balance + Best
            _balanceText = _createText(_gameModal.transform, $"Balance: ${_balance:N0}", 12, FontStyle.Normal, TextAnchor.MiddleLeft, new Color(0.6f, 0.6f, 0.6f));
            SetAnchors(_balanceText.rectTransform, 0.03f, 0.93f, 0.22f, 0.99f);

            _bestWinText = _createText(_gameModal.transform, $"Best: ${_bestWin:N0}", 12, FontStyle.Normal, TextAnchor.MiddleRight, new Color(0.9f, 0.7f, 0.2f));
            SetAnchors(_bestWinText.rectTransform, 0.78f, 0.93f, 0.92f, 0.99f);

            // ===== DISPLAY AREA (top middle) =====
            CreateDisplayArea();

            // ===== BOTTOM LEFT: Betting Controls =====
            CreateBetPanel();

            // ===== BOTTOM LEFT: Playing Controls =====
            CreatePlayingPanel();

            // ===== BOTTOM LEFT: Result Controls =====
            CreateResultPanel();

            // ===== BOTTOM RIGHT: History Panel =====
            CreateHistoryPanel();
            // The panels must exist before ResetGame, which calls SetActive on them without null
            // checks; ResetGame then deals the first two cards.
            RefreshHistoryDisplay();

            ResetGame();
            UpdateBetButtons();
        }

        private static void CreateCloseButton()
        {
            // A fixed 40×40 square pinned to the modal's top-right corner, 10 units in from each
            // edge.
            var btnGO = new GameObject("CloseBtn");
            btnGO.transform.SetParent(_gameModal.transform, false);
            var rect = btnGO.AddComponent<RectTransform>();
            rect.anchorMin = new Vector2(1, 1); rect.anchorMax = new Vector2(1, 1);
            rect.pivot = new Vector2(1, 1); rect.sizeDelta = new Vector2(40, 40);
            rect.anchoredPosition = new Vector2(-10, -10);
            var img = btnGO.AddComponent<Image>();
            img.color = new Color(0.8f, 0.2f, 0.2f);
            var btn = btnGO.AddComponent<Button>();
            var proxy = btnGO.AddComponent<ButtonActionProxy>();
            // Clicks go through ButtonActionProxy and a registered id rather than the lambda
            // directly. Every button in this class follows the same pattern. Closing settles a
            // reveal under way and cashes out waiting winnings first.
            proxy.SetId(ButtonActionProxy.Register(() => { if (_isRevealing) CompleteReveal(); CashOut(); Hide(); _onClose?.Invoke(); }));
            btn.onClick.AddListener(proxy.Invoke);
            var xt = _createText(btnGO.transform, "X", 20, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(xt.rectTransform, 0, 0, 1, 1);
        }

        private static void CreateDisplayArea()
        {
            // Top band of the modal between anchors 0.36 and 0.91. Cards, labels, particles and
            // streak dots are its children, so their anchors are fractions of this area.
            _displayArea = new GameObject("DisplayArea");
            _displayArea.transform.SetParent(_gameModal.transform, false);
            var rect = _displayArea.AddComponent<RectTransform>();
            SetAnchors(rect, 0.02f, 0.36f, 0.98f, 0.91f);
            var img = _displayArea.AddComponent<Image>();
            img.color = new Color(0.03f, 0.03f, 0.06f, 1f);

            // Background particles
            CreateBackgroundParticles();

            // Card glow (behind next card)
            _cardGlow = new GameObject("CardGlow");
            // Created before the cards so it sits behind them, since later siblings draw on top in
            // Unity UI.
            _cardGlow.transform.SetParent(_displayArea.transform, false);
            var glowRect = _cardGlow.AddComponent<RectTransform>();
            SetAnchors(glowRect, 0.56f, 0.20f, 0.90f, 0.90f);
            _cardGlowImage = _cardGlow.AddComponent<Image>();
            // Transparent and inactive until a correct guess; Update then pulses its alpha.
            _cardGlowImage.color = new Color(0, 0, 0, 0);
            _cardGlow.SetActive(false);

            // ===== CURRENT CARD (left side) =====
            _currentCardGO = new GameObject("CurrentCard");
            _currentCardGO.transform.SetParent(_displayArea.transform, false);
            var curRect = _currentCardGO.AddComponent<RectTransform>();
            // Left card slot, 30% of the area's width and 66% of its height.
            SetAnchors(curRect, 0.12f, 0.22f, 0.42f, 0.88f);

            // Card bg (white border)
            _currentCardBg = _currentCardGO.AddComponent<Image>();
            // Outer frame; the inner child is inset by 5% and 3%, leaving a light border.
            _currentCardBg.color = COLOR_CARD_WHITE;

            // Inner card
            var curInner = new GameObject("CurInner");
            curInner.transform.SetParent(_currentCardGO.transform, false);
            var ci = curInner.AddComponent<RectTransform>();
            SetAnchors(ci, 0.05f, 0.03f, 0.95f, 0.97f);
            curInner.AddComponent<Image>().color = new Color(0.90f, 0.88f, 0.85f);

            // Rank text
            _currentRankText = _createText(_currentCardGO.transform, "?", 40, FontStyle.Bold, TextAnchor.MiddleCenter, Color.black);
            // Rank fills the upper middle band and the suit the lower band; DisplayCard sets text
            // and color on both.
            SetAnchors(_currentRankText.rectTransform, 0.10f, 0.35f, 0.90f, 0.70f);

            // Suit text
            _currentSuitText = _createText(_currentCardGO.transform, "", 24, FontStyle.Bold, TextAnchor.MiddleCenter, Color.black);
            SetAnchors(_currentSuitText.rectTransform, 0.10f, 0.10f, 0.90f, 0.35f);

            // Current card label
            var curLabel = _createText(_displayArea.transform, "CURRENT", 12, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.5f, 0.5f, 0.5f));
            SetAnchors(curLabel.rectTransform, 0.12f, 0.12f, 0.42f, 0.20f);

            // ===== NEXT CARD (right side) =====
            _nextCardGO = new GameObject("NextCard");
            _nextCardGO.transform.SetParent(_displayArea.transform, false);
            var nextRect = _nextCardGO.AddComponent<RectTransform>();
            // Right card slot; the loss shake in Update offsets these same anchor values and then
            // restores them, so a change here must be matched there.
            SetAnchors(nextRect, 0.58f, 0.22f, 0.88f, 0.88f);

            _nextCardBg = _nextCardGO.AddComponent<Image>();
            _nextCardBg.color = COLOR_CARD_WHITE;

            var nextInner = new GameObject("NextInner");
            nextInner.transform.SetParent(_nextCardGO.transform, false);
            var ni = nextInner.AddComponent<RectTransform>();
            SetAnchors(ni, 0.05f, 0.03f, 0.95f, 0.97f);
            nextInner.AddComponent<Image>().color = new Color(0.90f, 0.88f, 0.85f);

            _nextRankText = _createText(_nextCardGO.transform, "", 40, FontStyle.Bold, TextAnchor.MiddleCenter, Color.black);
            SetAnchors(_nextRankText.rectTransform, 0.10f, 0.35f, 0.90f, 0.70f);

            _nextSuitText = _createText(_nextCardGO.transform, "", 24, FontStyle.Bold, TextAnchor.MiddleCenter, Color.black);
            SetAnchors(_nextSuitText.rectTransform, 0.10f, 0.10f, 0.90f, 0.35f);

            // Card back pattern (shown during reveal)
            _nextCardBack = new GameObject("NextCardBack");
            // Child of the next card, added after its rank and suit texts so it covers them;
            // hiding it shows the face.
            _nextCardBack.transform.SetParent(_nextCardGO.transform, false);
            var backRect = _nextCardBack.AddComponent<RectTransform>();
            SetAnchors(backRect, 0f, 0f, 1f, 1f);
            _nextCardBack.AddComponent<Image>().color = COLOR_CARD_BACK;

            // Two inset rectangles give the back a nested border look.
            var pat1 = new GameObject("BackPattern1");
            pat1.transform.SetParent(_nextCardBack.transform, false);
            SetAnchors(pat1.AddComponent<RectTransform>(), 0.08f, 0.05f, 0.92f, 0.95f);
            pat1.AddComponent<Image>().color = new Color(0.12f, 0.16f, 0.28f);

            var pat2 = new GameObject("BackPattern2");
            pat2.transform.SetParent(_nextCardBack.transform, false);
            SetAnchors(pat2.AddComponent<RectTransform>(), 0.15f, 0.10f, 0.85f, 0.90f);
            pat2.AddComponent<Image>().color = new Color(0.18f, 0.22f, 0.38f);

            var backText = _createText(_nextCardBack.transform, "?", 36, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.25f, 0.30f, 0.45f));
            SetAnchors(backText.rectTransform, 0f, 0f, 1f, 1f);

            // Next card label
            var nextLabel = _createText(_displayArea.transform, "NEXT", 12, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.5f, 0.5f, 0.5f));
            SetAnchors(nextLabel.rectTransform, 0.58f, 0.12f, 0.88f, 0.20f);

            // VS separator
            var vsText = _createText(_displayArea.transform, "VS", 20, FontStyle.Bold, TextAnchor.MiddleCenter, COLOR_YELLOW);
            SetAnchors(vsText.rectTransform, 0.42f, 0.45f, 0.58f, 0.60f);

            // Status text
            _statusText = _createText(_displayArea.transform, "Place your bet!", 18, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.7f, 0.7f, 0.7f));
            // Status line shared by prompts, the reveal's animated dots and the result text.
            SetAnchors(_statusText.rectTransform, 0.10f, 0.01f, 0.90f, 0.12f);

            // Multiplier
            _multiplierText = _createText(_displayArea.transform, "1.5x", 32, FontStyle.Bold, TextAnchor.MiddleCenter, COLOR_GREEN);
            // Sits above the winnings line, centered between the two cards.
            SetAnchors(_multiplierText.rectTransform, 0.42f, 0.68f, 0.58f, 0.82f);

            // Winnings
            _winningsText = _createText(_displayArea.transform, "", 14, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(_winningsText.rectTransform, 0.42f, 0.60f, 0.58f, 0.70f);
        }

        private static void CreateBackgroundParticles()
        {
            _particles.Clear(); _particlePositions.Clear(); _particleSpeeds.Clear(); _particlePhases.Clear();
            // Fifteen small specks at random positions, each given its own drift speed and sway
            // phase, stored at the same index in the parallel lists.
            for (int i = 0; i < 15; i++)
            {
                var go = new GameObject($"Particle_{i}");
                go.transform.SetParent(_displayArea.transform, false);
                var rt = go.AddComponent<RectTransform>();
                float x = UnityEngine.Random.Range(0.02f, 0.98f);
                float y = UnityEngine.Random.Range(0.05f, 0.95f);
                float sz = UnityEngine.Random.Range(0.006f, 0.012f);
                // Height is 1.5 times width, both in fractions of the display area.
                SetAnchors(rt, x, y, x + sz, y + sz * 1.5f);
                float bright = UnityEngine.Random.Range(0.15f, 0.35f);
                var img = go.AddComponent<Image>();
                // Blue is raised by 1.2 for a cool tint; alpha between 0.15 and 0.4 keeps them
                // faint.
                img.color = new Color(bright, bright * 0.9f, bright * 1.2f, UnityEngine.Random.Range(0.15f, 0.4f));
                _particles.Add(go); _particlePositions.Add(new Vector2(x, y));
                _particleSpeeds.Add(UnityEngine.Random.Range(0.002f, 0.008f));
                _particlePhases.Add(UnityEngine.Random.Range(0f, Mathf.PI * 2f));
            }
        }

        // ===== BET PANEL =====
        private static void CreateBetPanel()
        {
            // Holds the stake arrows, credit line, choice buttons and reveal button; it is shown
            // only between reveals.
            _betPanel = new GameObject("BetPanel");
            _betPanel.transform.SetParent(_gameModal.transform, false);
            var rect = _betPanel.AddComponent<RectTransform>();
            SetAnchors(rect, 0.02f, 0.02f, 0.48f, 0.34f);

            // Bet section label
            var betLabel = _createText(_betPanel.transform, "PLACE YOUR BET", 13, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.7f, 0.7f, 0.7f));
            SetAnchors(betLabel.rectTransform, 0.02f, 0.88f, 0.98f, 0.98f);

            // Bet controls
            var betCtrl = new GameObject("BetContainer");
            betCtrl.transform.SetParent(_betPanel.transform, false);
            SetAnchors(betCtrl.AddComponent<RectTransform>(), 0.05f, 0.68f, 0.95f, 0.86f);

            // The arrows go through CreateButton; UpdateBetButtons greys them out during a reveal
            // and for the rest of a streak.
            _betDownButton = CreateButton(betCtrl.transform, "<", 0.00f, 0, 0.20f, 1, new Color(0.6f, 0.3f, 0.3f), () => DecreaseBet());

            var betDisp = new GameObject("BetDisplay");
            betDisp.transform.SetParent(betCtrl.transform, false);
            SetAnchors(betDisp.AddComponent<RectTransform>(), 0.20f, 0, 0.80f, 1);
            betDisp.AddComponent<Image>().color = new Color(0.10f, 0.10f, 0.15f);
            _betText = _createText(betDisp.transform, $"${_currentBet}", 18, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(_betText.rectTransform, 0, 0, 1, 1);

            _betUpButton = CreateButton(betCtrl.transform, ">", 0.80f, 0, 1.00f, 1, new Color(0.3f, 0.6f, 0.3f), () => IncreaseBet());

            // Credit limit warning
            int credit = _getCreditScore?.Invoke() ?? 0;
            // Built from the score read here and the limit UpdateMaxBet set earlier in Show.
            _creditLimitText = _createText(_betPanel.transform, $"Credit: {credit} | Max: ${_maxBetAmount}", 9, FontStyle.Italic, TextAnchor.MiddleLeft, new Color(0.4f, 0.4f, 0.4f));
            SetAnchors(_creditLimitText.rectTransform, 0.05f, 0.58f, 0.95f, 0.67f);

            // Higher button
            _higherButton = new GameObject("HigherButton");
            _higherButton.transform.SetParent(_betPanel.transform, false);
            SetAnchors(_higherButton.AddComponent<RectTransform>(), 0.05f, 0.30f, 0.47f, 0.55f);
            // Higher starts green and Lower red; SelectChoice greys out whichever is not picked.
            _higherButton.AddComponent<Image>().color = new Color(0.2f, 0.6f, 0.3f);
            var hTxt = _createText(_higherButton.transform, "HIGHER", 16, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(hTxt.rectTransform, 0, 0, 1, 1);
            var hBtn = _higherButton.AddComponent<Button>();
            var hProxy = _higherButton.AddComponent<ButtonActionProxy>();
            // Picking a side only stores it; the reveal needs a separate press.
            hProxy.SetId(ButtonActionProxy.Register(() => SelectChoice("HIGHER")));
            hBtn.onClick.AddListener(hProxy.Invoke);

            // Lower button
            _lowerButton = new GameObject("LowerButton");
            _lowerButton.transform.SetParent(_betPanel.transform, false);
            SetAnchors(_lowerButton.AddComponent<RectTransform>(), 0.53f, 0.30f, 0.95f, 0.55f);
            _lowerButton.AddComponent<Image>().color = new Color(0.6f, 0.3f, 0.3f);
            var lTxt = _createText(_lowerButton.transform, "LOWER", 16, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(lTxt.rectTransform, 0, 0, 1, 1);
            var lBtn = _lowerButton.AddComponent<Button>();
            var lProxy = _lowerButton.AddComponent<ButtonActionProxy>();
            lProxy.SetId(ButtonActionProxy.Register(() => SelectChoice("LOWER")));
            lBtn.onClick.AddListener(lProxy.Invoke);

            // Reveal button
            _flipButton = new GameObject("RevealButton");
            _flipButton.transform.SetParent(_betPanel.transform, false);
            SetAnchors(_flipButton.AddComponent<RectTransform>(), 0.05f, 0.04f, 0.95f, 0.26f);
            _flipButton.AddComponent<Image>().color = new Color(0.8f, 0.6f, 0.1f);
            var fTxt = _createText(_flipButton.transform, "REVEAL CARD!", 18, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(fTxt.rectTransform, 0, 0, 1, 1);
            var fBtn = _flipButton.AddComponent<Button>();
            var fProxy = _flipButton.AddComponent<ButtonActionProxy>();
            // StartReveal repeats the running, choice and balance checks itself instead of relying
            // on the button's interactable state.
            fProxy.SetId(ButtonActionProxy.Register(() => StartReveal()));
            fBtn.onClick.AddListener(fProxy.Invoke);
        }

        // ===== PLAYING PANEL =====
        private static void CreatePlayingPanel()
        {
            // Shown only while the card spins; it has no buttons, so the close button is the only
            // control during a reveal.
            _playingPanel = new GameObject("PlayingPanel");
            _playingPanel.transform.SetParent(_gameModal.transform, false);
            SetAnchors(_playingPanel.AddComponent<RectTransform>(), 0.02f, 0.02f, 0.48f, 0.34f);
            _playingPanel.SetActive(false);

            var pt = _createText(_playingPanel.transform, "Revealing...", 18, FontStyle.Bold, TextAnchor.MiddleCenter, COLOR_YELLOW);
            SetAnchors(pt.rectTransform, 0.05f, 0.50f, 0.95f, 0.85f);
            // Shows _currentBet as it stands when the modal is built.
            var bi = _createText(_playingPanel.transform, $"Bet: ${_currentBet}", 14, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.7f, 0.7f, 0.7f));
            SetAnchors(bi.rectTransform, 0.05f, 0.15f, 0.95f, 0.45f);
        }

        // ===== RESULT PANEL =====
        private static void CreateResultPanel()
        {
            // Shown after each reveal. On a loss CompleteReveal hides Let It Ride and Cash Out,
            // leaving only New Game.
            _resultPanel = new GameObject("ResultPanel");
            _resultPanel.transform.SetParent(_gameModal.transform, false);
            SetAnchors(_resultPanel.AddComponent<RectTransform>(), 0.02f, 0.02f, 0.48f, 0.34f);
            _resultPanel.SetActive(false);

            _letItRideButton = new GameObject("LetItRideButton");
            _letItRideButton.transform.SetParent(_resultPanel.transform, false);
            SetAnchors(_letItRideButton.AddComponent<RectTransform>(), 0.05f, 0.55f, 0.47f, 0.95f);
            _letItRideButton.AddComponent<Image>().color = COLOR_YELLOW;
            var lrt = _createText(_letItRideButton.transform, "LET IT\nRIDE!", 14, FontStyle.Bold, TextAnchor.MiddleCenter, Color.black);
            SetAnchors(lrt.rectTransform, 0, 0, 1, 1);
            var lrBtn = _letItRideButton.AddComponent<Button>();
            var lrProxy = _letItRideButton.AddComponent<ButtonActionProxy>();
            lrProxy.SetId(ButtonActionProxy.Register(() => LetItRide()));
            lrBtn.onClick.AddListener(lrProxy.Invoke);

            _cashOutButton = new GameObject("CashOutButton");
            _cashOutButton.transform.SetParent(_resultPanel.transform, false);
            SetAnchors(_cashOutButton.AddComponent<RectTransform>(), 0.53f, 0.55f, 0.95f, 0.95f);
            _cashOutButton.AddComponent<Image>().color = COLOR_GREEN;
            var cot = _createText(_cashOutButton.transform, "CASH\nOUT!", 14, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(cot.rectTransform, 0, 0, 1, 1);
            var coBtn = _cashOutButton.AddComponent<Button>();
            var coProxy = _cashOutButton.AddComponent<ButtonActionProxy>();
            // CashOut pays and resets; it does nothing without pending winnings.
            coProxy.SetId(ButtonActionProxy.Register(() => CashOut()));
            coBtn.onClick.AddListener(coProxy.Invoke);

            _newGameButton = new GameObject("NewGameButton");
            _newGameButton.transform.SetParent(_resultPanel.transform, false);
            SetAnchors(_newGameButton.AddComponent<RectTransform>(), 0.05f, 0.05f, 0.95f, 0.45f);
            _newGameButton.AddComponent<Image>().color = new Color(0.4f, 0.4f, 0.6f);
            var ngt = _createText(_newGameButton.transform, "NEW GAME", 16, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(ngt.rectTransform, 0, 0, 1, 1);
            var ngBtn2 = _newGameButton.AddComponent<Button>();
            var ngProxy = _newGameButton.AddComponent<ButtonActionProxy>();
            // ResetGame zeroes _currentWinnings without calling EndGame, so pending winnings are
            // neither paid nor recorded on this path.
            ngProxy.SetId(ButtonActionProxy.Register(() => ResetGame()));
            ngBtn2.onClick.AddListener(ngProxy.Invoke);
        }

        // ===== HISTORY PANEL (scrolling list) =====
        private static void CreateHistoryPanel()
        {
            // History box at bottom right; the Mask clips rows that scroll outside it.
            var container = new GameObject("HistoryContainer");
            container.transform.SetParent(_gameModal.transform, false);
            SetAnchors(container.AddComponent<RectTransform>(), 0.52f, 0.02f, 0.98f, 0.34f);
            container.AddComponent<Image>().color = new Color(0.08f, 0.08f, 0.10f, 1f);
            container.AddComponent<Mask>().showMaskGraphic = true;

            // History title
            var hTitle = _createText(container.transform, "GAME HISTORY", 12, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.7f, 0.7f, 0.7f));
            hTitle.rectTransform.anchorMin = new Vector2(0.02f, 0.90f);
            hTitle.rectTransform.anchorMax = new Vector2(0.98f, 1.00f);
            hTitle.rectTransform.offsetMin = Vector2.zero;
            hTitle.rectTransform.offsetMax = Vector2.zero;

            // Scroll rect
            var scrollRect = container.AddComponent<UnityEngine.UI.ScrollRect>();
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.movementType = UnityEngine.UI.ScrollRect.MovementType.Clamped;
            scrollRect.scrollSensitivity = 15f;

            _historyScrollContent = new GameObject("HistoryContent");
            _historyScrollContent.transform.SetParent(container.transform, false);
            var contentRect = _historyScrollContent.AddComponent<RectTransform>();
            // Content is pinned to the top edge with a top pivot, so rows placed at negative y
            // fill downward and RefreshHistoryDisplay sets the height.
            contentRect.anchorMin = new Vector2(0f, 1f);
            contentRect.anchorMax = new Vector2(1f, 1f);
            contentRect.pivot = new Vector2(0.5f, 1f);
            contentRect.anchoredPosition = Vector2.zero;

            scrollRect.content = contentRect;
        }

        /// <summary>
        /// Shared builder for the bet arrows: a colored box with a centered label, wired through a
        /// registered proxy like the other buttons.
        /// </summary>
        private static GameObject CreateButton(Transform parent, string text, float minX, float minY, float maxX, float maxY, Color color, Action onClick)
        {
            var go = new GameObject(text + "Btn");
            go.transform.SetParent(parent, false);
            var rect = go.AddComponent<RectTransform>();
            SetAnchors(rect, minX, minY, maxX, maxY);
            go.AddComponent<Image>().color = color;
            var txt = _createText(go.transform, text, 20, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(txt.rectTransform, 0, 0, 1, 1);
            var btn = go.AddComponent<Button>();
            var proxy = go.AddComponent<ButtonActionProxy>();
            proxy.SetId(ButtonActionProxy.Register(onClick));
            btn.onClick.AddListener(proxy.Invoke);
            return go;
        }

        private static void SelectChoice(string choice)
        {
            _playerChoice = choice;
            var hImg = _higherButton.GetComponent<Image>();
            var lImg = _lowerButton.GetComponent<Image>();
            // Any value other than "HIGHER" is treated as lower, here and in CompleteReveal.
            if (choice == "HIGHER")
            {
                hImg.color = new Color(0.2f, 0.6f, 0.3f);
                lImg.color = new Color(0.3f, 0.3f, 0.35f);
            }
            else
            {
                hImg.color = new Color(0.3f, 0.3f, 0.35f);
                lImg.color = new Color(0.6f, 0.3f, 0.3f);
            }
            // Refreshes the reveal button, which becomes clickable once a side is picked, as long
            // as funds allow.
            UpdateBetButtons();
        }

        private static void DisplayCard(Card card, Text rankText, Text suitText)
        {
            // Does nothing for a null card; either text may also be null.
            if (card == null) return;
            if (rankText != null) { rankText.text = card.RankText; rankText.color = card.SuitColor; }
            if (suitText != null) { suitText.text = card.SuitSymbol; suitText.color = card.SuitColor; }
        }

        // ==================== GAME FLOW ====================

        private static void StartReveal()
        {
            // Ignored mid-reveal or when no side is picked.
            if (_gameRunning || string.IsNullOrEmpty(_playerChoice)) return;
            // The balance check applies only to the first round; later rounds stake winnings
            // already won rather than new money.
            if (_balance < _currentBet && _consecutiveWins == 0) { return; }

            // Deduct bet on first round
            if (_consecutiveWins == 0)
            {
                // The whole stake leaves the balance up front, and a win later pays the full
                // payout in EndGame rather than the net gain.
                _onSpend?.Invoke(_currentBet);
                _refreshDashboard?.Invoke();
                // Remembered for history, since _currentBet changes when winnings are ridden.
                _originalBet = _currentBet;
            }

            _gameRunning = true;
            _isRevealing = true;
            _revealTimer = 0f;
            _showingResult = false;
            _showingFront = false;
            _cardAngle = 0f;
            // Starting spin rate; Update eases it down as the timer runs.
            _cardRotSpeed = 10f; // rotations per second

            // Switch to playing mode
            _betPanel.SetActive(false);
            // Hiding the bet panel also removes the choice, arrow and reveal buttons until the
            // result is in.
            _playingPanel.SetActive(true);
            _resultPanel.SetActive(false);
            if (_cardGlow != null) _cardGlow.SetActive(false);

            if (_modalBgImage != null) _modalBgImage.color = COLOR_BG_NORMAL;
            if (_statusText != null)
            {
                _statusText.text = "Revealing...";
                _statusText.color = COLOR_YELLOW;
            }
        }

        private static void CompleteReveal()
        {
            _isRevealing = false;
            // Both flags drop first, so the CashOut the close button runs right after this is not
            // blocked by _gameRunning.
            _gameRunning = false;

            // Show the actual card
            if (_nextCardBack != null) _nextCardBack.SetActive(false);
            // Forces the face up at full scale, since the spin may have stopped with the back
            // showing or the card squashed.
            DisplayCard(_nextCard, _nextRankText, _nextSuitText);
            if (_nextCardGO != null) _nextCardGO.transform.localScale = Vector3.one;

            // Determine result
            bool correct;
            // Equal ranks count as correct for either choice.
            if (_nextCard.Rank == _currentCard.Rank)
                correct = true; // Tie = safe
            else if (_playerChoice == "HIGHER")
                correct = _nextCard.Rank > _currentCard.Rank;
            else
                correct = _nextCard.Rank < _currentCard.Rank;

            // Set before the result branches, so Update starts the matching animation on the next
            // frame.
            _lastWon = correct;
            _showingResult = true;
            _resultTimer = 0f;

            if (correct)
            {
                _consecutiveWins++;
                // Multiplier grows by 0.5 per win and applies to the current stake, which after
                // riding is the last payout, so payouts compound. Example from $25: first win at
                // 1.5x gives 37 (floored from 37.5); riding, a second win at 2.0x gives 74; a
                // third at 2.5x gives 185.
                float multiplier = 1f + (_consecutiveWins * 0.5f);
                _currentWinnings = Mathf.FloorToInt(_currentBet * multiplier);
                // Preview for the next round: after one win this is 2.0.
                _currentMultiplier = 1f + ((_consecutiveWins + 1) * 0.5f);

                // Update displays
                if (_multiplierText != null)
                {
                    _multiplierText.text = $"{multiplier:F1}x";
                    _multiplierText.color = GetMultiplierColor(multiplier);
                }
                if (_winningsText != null) _winningsText.text = $"${_currentWinnings}";

                if (_statusText != null)
                {
                    _statusText.text = "CORRECT!  " + _nextCard.RankText + " " + _nextCard.SuitSymbol;
                    _statusText.color = COLOR_GREEN;
                }

                // Glow effect
                if (_cardGlow != null)
                {
                    _cardGlow.SetActive(true);
                    _glowTimer = 0f;
                }

                // Starts the 0.4 s multiplier pop in Update.
                _pulseTimer = 0.4f;
                if (_modalBgImage != null) _modalBgImage.color = COLOR_BG_WIN;

                // Win path: both result buttons are shown again, since a previous loss may have
                // hidden them.
                _playingPanel.SetActive(false);
                if (_letItRideButton != null) _letItRideButton.SetActive(true);
                if (_cashOutButton != null) _cashOutButton.SetActive(true);
                _resultPanel.SetActive(true);
                // Adds a dot for the new win.
                UpdateStreakDots();
            }
            else
            {
                // Lost
                if (_multiplierText != null) _multiplierText.color = COLOR_RED;
                if (_statusText != null)
                {
                    _statusText.text = "WRONG!  " + _nextCard.RankText + " " + _nextCard.SuitSymbol;
                    _statusText.color = COLOR_RED;
                }
                if (_modalBgImage != null) _modalBgImage.color = COLOR_BG_LOSS;
                _shakeTimer = 0.4f;
                // The pink tint stays until LetItRide or ResetGame restores the white background.
                if (_nextCardBg != null) _nextCardBg.color = new Color(1f, 0.7f, 0.7f);

                _playingPanel.SetActive(false);
                // A loss pays nothing. The stake was already taken in StartReveal, so EndGame only
                // records the entry; the loss stays on screen until New Game resets.
                EndGame(false);
                // On a loss only New Game remains in the result panel.
                if (_letItRideButton != null) _letItRideButton.SetActive(false);
                if (_cashOutButton != null) _cashOutButton.SetActive(false);
                _resultPanel.SetActive(true);
            }
        }

        private static Color GetMultiplierColor(float m)
        {
            // Color ramps with the multiplier: green below 2, then green to yellow, yellow to
            // orange, and orange to red across 4 to 6. Examples: 2.5 is halfway from green to
            // yellow, 5.0 halfway from orange to red, and 6 or more is pure red.
            if (m < 2f) return COLOR_GREEN;
            if (m < 3f) return Color.Lerp(COLOR_GREEN, COLOR_YELLOW, (m - 2f));
            if (m < 4f) return Color.Lerp(COLOR_YELLOW, COLOR_ORANGE, (m - 3f));
            return Color.Lerp(COLOR_ORANGE, COLOR_RED, Mathf.Min((m - 4f) / 2f, 1f));
        }

        private static void UpdateStreakDots()
        {
            // Old dots are destroyed before rebuilding, so the row matches the current streak.
            foreach (var dot in _streakDots) if (dot != null) UnityEngine.Object.Destroy(dot);
            _streakDots.Clear();
            if (_displayArea == null || _consecutiveWins <= 0) return;

            // At most ten dots; a longer streak still shows ten.
            int max = Mathf.Min(_consecutiveWins, 10);
            float dotW = 0.03f, gap = 0.005f;
            // The row is centered on 0.5. Example with three wins: width is 3 × 0.03 + 2 × 0.005 =
            // 0.10, so the dots start at 0.45, 0.485 and 0.52.
            float totalW = max * dotW + (max - 1) * gap;
            float sx = 0.5f - totalW / 2f;

            for (int i = 0; i < max; i++)
            {
                var dot = new GameObject($"StreakDot_{i}");
                dot.transform.SetParent(_displayArea.transform, false);
                var rect = dot.AddComponent<RectTransform>();
                float x = sx + i * (dotW + gap);
                SetAnchors(rect, x, 0.92f, x + dotW, 0.96f);

                Color dc;
                // Dots one and two are green, three and four yellow, five to seven orange, eight
                // to ten red.
                if (i < 2) dc = COLOR_GREEN;
                else if (i < 4) dc = COLOR_YELLOW;
                else if (i < 7) dc = COLOR_ORANGE;
                else dc = COLOR_RED;
                dot.AddComponent<Image>().color = dc;
                _streakDots.Add(dot);
            }
        }

        private static void LetItRide()
        {
            // Works only after a win: a loss or reset leaves winnings at zero, and clicks
            // mid-reveal are ignored.
            if (_gameRunning || _currentWinnings <= 0) return;

            // The whole payout becomes the new stake and nothing is paid now; the balance is
            // untouched.
            _currentBet = _currentWinnings;
            _currentWinnings = 0;
            // The revealed card becomes the one to beat, and the new hidden card drawn here fixes
            // the next outcome.
            _currentCard = _nextCard;
            _nextCard = DrawCard();

            // Reset visuals
            DisplayCard(_currentCard, _currentRankText, _currentSuitText);
            if (_nextCardBack != null) _nextCardBack.SetActive(true);
            if (_nextRankText != null) _nextRankText.text = "";
            if (_nextSuitText != null) _nextSuitText.text = "";
            if (_nextCardBg != null) _nextCardBg.color = COLOR_CARD_WHITE;
            if (_nextCardGO != null) _nextCardGO.transform.localScale = Vector3.one;
            // Clearing the choice forces a new pick before the next reveal.
            _playerChoice = "";
            _showingResult = false;

            // Switch back to betting mode
            _resultPanel.SetActive(false);
            _betPanel.SetActive(true);
            _playingPanel.SetActive(false);
            if (_cardGlow != null) _cardGlow.SetActive(false);
            if (_modalBgImage != null) _modalBgImage.color = COLOR_BG_NORMAL;

            // Reset button colors
            if (_higherButton != null) _higherButton.GetComponent<Image>().color = new Color(0.2f, 0.6f, 0.3f);
            if (_lowerButton != null) _lowerButton.GetComponent<Image>().color = new Color(0.6f, 0.3f, 0.3f);

            // Reset multiplier display
            if (_multiplierText != null)
            {
                // Shows the multiplier the next win would pay, taken from _currentMultiplier as
                // set in CompleteReveal.
                _multiplierText.text = $"{_currentMultiplier:F1}x";
                _multiplierText.color = GetMultiplierColor(_currentMultiplier);
                _multiplierText.transform.localScale = Vector3.one;
            }
            if (_winningsText != null) _winningsText.text = $"Bet: ${_currentBet}";
            if (_statusText != null)
            {
                _statusText.text = $"Streak: {_consecutiveWins}! Pick HIGHER or LOWER!";
                _statusText.color = COLOR_YELLOW;
            }

            _balance = _getBalance?.Invoke() ?? 0f;
            if (_balanceText != null) _balanceText.text = $"Balance: ${_balance:N0}";
            if (_betText != null) _betText.text = $"${_currentBet}";
            // The bet arrows stay disabled because the streak count is now above zero.
            UpdateBetButtons();
        }

        private static void CashOut()
        {
            // Ignored mid-reveal or with nothing won; the close button relies on this when it
            // calls CashOut after a loss or a reset.
            if (_gameRunning || _currentWinnings <= 0) return;
            // Hidden before EndGame, whose ResetGame then shows the bet panel.
            _resultPanel.SetActive(false);
            EndGame(true);
        }

        /// <summary>
        /// Records the game, pays out a win, saves, and then resets after a win. ResetGame must
        /// come last because it clears the streak and winnings this method reads.
        /// </summary>
        private static void EndGame(bool won)
        {
            // Records the last pair on the table: for a cash-out, the card beaten and the card
            // revealed; for a loss, the card that lost.
            string shown = _currentCard != null ? (_currentCard.RankText + _currentCard.SuitCode) : "?";
            string revealed = _nextCard != null ? (_nextCard.RankText + _nextCard.SuitCode) : "?";

            // FinalMultiplier is 1.5 for a first-round loss and otherwise the multiplier of the
            // last win; a loss after three wins records 2.5.
            var entry = new HLHistoryEntry
            {
                BetAmount = _originalBet,
                ConsecutiveWins = _consecutiveWins,
                FinalMultiplier = _consecutiveWins == 0 ? 1.5f : 1f + (_consecutiveWins * 0.5f),
                FinalWinnings = won ? _currentWinnings : 0,
                Won = won,
                CardShown = shown,
                CardRevealed = revealed
            };
            // Newest goes first, and the list is trimmed from the oldest end to 20, matching the
            // load limit.
            _gameHistory.Insert(0, entry);
            if (_gameHistory.Count > 20) _gameHistory.RemoveAt(_gameHistory.Count - 1);

            // Pays the full payout through the win callback; the stake already left the balance in
            // StartReveal.
            if (won && _currentWinnings > 0)
            {
                _onWin?.Invoke(_currentWinnings);
                _refreshDashboard?.Invoke();
                // Best win tracks the largest single payout, not net profit.
                if (_currentWinnings > _bestWin)
                {
                    _bestWin = _currentWinnings;
                    if (_bestWinText != null) _bestWinText.text = $"Best: ${_bestWin:N0}";
                }
            }

            RefreshHistoryDisplay();
            // Saves after every recorded game, win or loss.
            SaveStats();
            if (won) ResetGame();
        }

        private static void ResetGame()
        {
            _gameRunning = false;
            _isRevealing = false;
            _showingResult = false;
            _consecutiveWins = 0;
            _currentWinnings = 0;
            _currentMultiplier = 1.5f;
            // Restores the base stake from _betIndex, undoing a ridden stake.
            _currentBet = ALL_BET_OPTIONS[_betIndex];
            _originalBet = _currentBet;
            _playerChoice = "";

            // UI mode
            _betPanel.SetActive(true);
            _playingPanel.SetActive(false);
            _resultPanel.SetActive(false);

            // Cards
            _currentCard = DrawCard();
            // Both cards come from the running deck; apart from DrawCard's low-deck reshuffle,
            // only Show starts a fresh one.
            _nextCard = DrawCard();
            DisplayCard(_currentCard, _currentRankText, _currentSuitText);
            // Next card face-down again, with its white background and normal scale after any loss
            // tint or pop.
            if (_nextCardBack != null) _nextCardBack.SetActive(true);
            if (_nextRankText != null) _nextRankText.text = "";
            if (_nextSuitText != null) _nextSuitText.text = "";
            if (_nextCardBg != null) _nextCardBg.color = COLOR_CARD_WHITE;
            if (_nextCardGO != null) _nextCardGO.transform.localScale = Vector3.one;

            // Effects
            if (_cardGlow != null) _cardGlow.SetActive(false);
            if (_modalBgImage != null) _modalBgImage.color = COLOR_BG_NORMAL;

            // Multiplier display
            if (_multiplierText != null)
            {
                _multiplierText.text = "1.5x";
                _multiplierText.color = COLOR_GREEN;
                _multiplierText.transform.localScale = Vector3.one;
            }
            if (_winningsText != null) _winningsText.text = "";
            if (_statusText != null)
            {
                _statusText.text = "Pick HIGHER or LOWER!";
                _statusText.color = new Color(0.7f, 0.7f, 0.7f);
            }

            // Buttons
            if (_higherButton != null) _higherButton.GetComponent<Image>().color = new Color(0.2f, 0.6f, 0.3f);
            if (_lowerButton != null) _lowerButton.GetComponent<Image>().color = new Color(0.6f, 0.3f, 0.3f);

            // Destroys the streak dots; Hide only clears this list, because there the dots go down
            // with the modal.
            foreach (var dot in _streakDots) if (dot != null) UnityEngine.Object.Destroy(dot);
            _streakDots.Clear();

            // Read after EndGame's payout callback, so a cash-out shows in the balance at once.
            _balance = _getBalance?.Invoke() ?? 0f;
            if (_balanceText != null) _balanceText.text = $"Balance: ${_balance:N0}";
            UpdateBetButtons();
        }

        // ==================== HISTORY DISPLAY ====================

        private static void RefreshHistoryDisplay()
        {
            // Returns early until the history panel exists.
            if (_historyScrollContent == null) return;

            // Clear existing
            for (int i = _historyScrollContent.transform.childCount - 1; i >= 0; i--)
            {
                // Removes every old row; Destroy takes effect at the end of the frame, so new rows
                // are added beside the dying ones for that frame.
                var child = _historyScrollContent.transform.GetChild(i);
                if (child != null) UnityEngine.Object.Destroy(child.gameObject);
            }

            // Rows are 32 tall with a gap of 2, starting 3 below the top. Example with three
            // entries: yPos ends at -3 - 3 × 34 = -105, so the content height becomes 115.
            float entryHeight = 32f;
            float gap = 2f;
            float yPos = -3f;

            if (_gameHistory.Count == 0)
            {
                var noData = _createText(_historyScrollContent.transform, "No games yet", 10, FontStyle.Italic, TextAnchor.MiddleCenter, new Color(0.4f, 0.4f, 0.4f));
                noData.rectTransform.anchorMin = new Vector2(0f, 1f);
                noData.rectTransform.anchorMax = new Vector2(1f, 1f);
                noData.rectTransform.pivot = new Vector2(0.5f, 1f);
                noData.rectTransform.anchoredPosition = new Vector2(0f, -20f);
                noData.rectTransform.sizeDelta = new Vector2(0f, 30f);
                // Content height for the placeholder alone.
                _historyScrollContent.GetComponent<RectTransform>().sizeDelta = new Vector2(0f, 50f);
                return;
            }

            // Rows follow list order, newest at the top.
            foreach (var entry in _gameHistory)
            {
                var row = new GameObject("Entry");
                row.transform.SetParent(_historyScrollContent.transform, false);
                var rowRect = row.AddComponent<RectTransform>();
                rowRect.anchorMin = new Vector2(0f, 1f);
                rowRect.anchorMax = new Vector2(1f, 1f);
                rowRect.pivot = new Vector2(0.5f, 1f);
                rowRect.anchoredPosition = new Vector2(0f, yPos);
                // Width -6 with stretched anchors leaves 3 units on each side.
                rowRect.sizeDelta = new Vector2(-6f, entryHeight);

                var bg = row.AddComponent<Image>();
                // Green background for wins, red for losses.
                bg.color = entry.Won ? new Color(0.1f, 0.18f, 0.1f, 0.8f) : new Color(0.18f, 0.1f, 0.1f, 0.8f);

                // Multiplier
                var multText = _createText(row.transform, $"{entry.FinalMultiplier:F1}x", 10, FontStyle.Bold, TextAnchor.MiddleLeft, COLOR_YELLOW);
                SetAnchors(multText.rectTransform, 0.03f, 0.50f, 0.25f, 1f);

                // Win/loss amount
                string balStr = entry.Won ? $"+${entry.FinalWinnings}" : $"-${entry.BetAmount}";
                // A loss shows the starting stake as lost, while a win shows the full payout
                // rather than the net.
                Color balCol = entry.Won ? COLOR_GREEN : COLOR_RED;
                var balT = _createText(row.transform, balStr, 10, FontStyle.Bold, TextAnchor.MiddleRight, balCol);
                SetAnchors(balT.rectTransform, 0.60f, 0.50f, 0.97f, 1f);

                // Cards
                var cardsT = _createText(row.transform, $"{entry.CardShown} > {entry.CardRevealed}", 8, FontStyle.Normal, TextAnchor.MiddleLeft, new Color(0.5f, 0.5f, 0.5f));
                SetAnchors(cardsT.rectTransform, 0.03f, 0.00f, 0.97f, 0.50f);

                yPos -= (entryHeight + gap);
            }

            // Height from the last row's bottom plus 10 padding lets the ScrollRect reach every
            // row.
            _historyScrollContent.GetComponent<RectTransform>().sizeDelta = new Vector2(0f, Mathf.Abs(yPos) + 10f);
        }

        // ==================== BET CONTROLS ====================

        private static void IncreaseBet()
        {
            // The stake cannot change during a reveal.
            if (_gameRunning) return;
            // Moves to the next option at or under the limit. Options ascend, so once one is too
            // high none after it fits, and nothing changes.
            for (int i = _betIndex + 1; i < ALL_BET_OPTIONS.Length; i++)
            {
                if (ALL_BET_OPTIONS[i] <= _maxBetAmount)
                {
                    _betIndex = i;
                    _currentBet = ALL_BET_OPTIONS[_betIndex];
                    UpdateBetDisplay();
                    UpdateBetButtons();
                    return;
                }
            }
        }

        private static void DecreaseBet()
        {
            if (_gameRunning) return;
            // Index 0 is the floor; lower options always stay within the limit, so no check is
            // needed.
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
            if (_betText != null) _betText.text = $"${_currentBet}";
        }

        private static void UpdateBetButtons()
        {
            // Fetches the balance on each call so the reveal button reflects the latest callback
            // value.
            _balance = _getBalance?.Invoke() ?? 0f;
            if (_balanceText != null) _balanceText.text = $"Balance: ${_balance:N0}";

            if (_betDownButton != null)
            {
                var b = _betDownButton.GetComponent<Button>();
                var img = _betDownButton.GetComponent<Image>();
                // Arrows lock during a reveal and for the rest of a streak, where the stake is
                // ridden winnings.
                bool can = _betIndex > 0 && !_gameRunning && _consecutiveWins == 0;
                if (b != null) b.interactable = can;
                if (img != null) img.color = can ? new Color(0.6f, 0.3f, 0.3f) : new Color(0.3f, 0.3f, 0.3f);
            }

            if (_betUpButton != null)
            {
                var b = _betUpButton.GetComponent<Button>();
                var img = _betUpButton.GetComponent<Image>();
                bool canMore = false;
                // Enabled only if some higher option fits the limit, the same test IncreaseBet
                // uses.
                for (int i = _betIndex + 1; i < ALL_BET_OPTIONS.Length; i++)
                {
                    if (ALL_BET_OPTIONS[i] <= _maxBetAmount) { canMore = true; break; }
                }
                canMore = canMore && !_gameRunning && _consecutiveWins == 0;
                if (b != null) b.interactable = canMore;
                if (img != null) img.color = canMore ? new Color(0.3f, 0.6f, 0.3f) : new Color(0.3f, 0.3f, 0.3f);
            }

            if (_flipButton != null)
            {
                var b = _flipButton.GetComponent<Button>();
                var img = _flipButton.GetComponent<Image>();
                bool hasChoice = !string.IsNullOrEmpty(_playerChoice);
                // Funds matter only on the first round; a streak can always continue.
                bool hasMoney = _balance >= _currentBet || _consecutiveWins > 0;
                bool can = hasMoney && !_gameRunning && hasChoice;
                if (b != null) b.interactable = can;
                if (img != null) img.color = can ? new Color(0.8f, 0.6f, 0.1f) : new Color(0.4f, 0.4f, 0.4f);

                // The label is the first Text child, the one created with the button.
                var flipText = _flipButton.GetComponentInChildren<Text>();
                if (flipText != null)
                {
                    // A missing choice takes priority over missing funds in the label.
                    if (!hasChoice) flipText.text = "PICK HIGHER OR LOWER";
                    else if (!hasMoney) flipText.text = "INSUFFICIENT FUNDS";
                    else flipText.text = "REVEAL CARD!";
                }
            }
        }

        private static void SetAnchors(RectTransform rt, float minX, float minY, float maxX, float maxY)
        {
            // Zero offsets make the rect fill exactly its anchor box, so positions throughout this
            // class are fractions of the parent.
            rt.anchorMin = new Vector2(minX, minY);
            rt.anchorMax = new Vector2(maxX, maxY);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        // ==================== UPDATE LOOP ====================

        public static void Update()
        {
            // Nothing animates unless a caller runs this each frame while the modal is open.
            if (!IsModalActive) return;
            float dt = Time.deltaTime;

            // Particles drift on every frame, not only during reveals.
            UpdateBackgroundParticles(dt);

            if (_isRevealing)
            {
                _revealTimer += dt;

                if (_revealTimer < _revealDuration)
                {
                    // Squared progress eases the spin rate from 10 turns per second toward 0.5,
                    // gently at first and steeply near the end. Example: halfway through,
                    // progress² is 0.25, giving 7.625 turns per second.
                    float progress = _revealTimer / _revealDuration;
                    float accel = progress * progress;
                    float currentRotSpeed = Mathf.Lerp(_cardRotSpeed, 0.5f, accel);
                    // Turns per second times 2π gives radians per second.
                    _cardAngle += currentRotSpeed * dt * Mathf.PI * 2f;

                    // Squash effect based on cos(angle)
                    float squashCos = Mathf.Cos(_cardAngle);
                    // Scaling the width by |cos| gives a flip look; the 0.04 floor keeps the card
                    // from vanishing edge-on.
                    float absCos = Mathf.Abs(squashCos);

                    if (_nextCardGO != null)
                        _nextCardGO.transform.localScale = new Vector3(Mathf.Max(absCos, 0.04f), 1f, 1f);

                    // Swap front/back logic:
                    // When cos goes below 0 (entering back-face half), show the FRONT
                    // When cos goes above 0 again (entering front-face half), show the BACK
                    if (squashCos < 0f && !_showingFront)
                    {
                        // The face appears each time the cosine turns negative, the far half of a
                        // turn.
                        _showingFront = true;
                        if (_nextCardBack != null) _nextCardBack.SetActive(false);
                        DisplayCard(_nextCard, _nextRankText, _nextSuitText);
                    }
                    else if (squashCos > 0f && _showingFront && progress < 0.5f)
                    {
                        // The back returns only in the first half of the reveal; after that, once
                        // the face shows it stays until the end.
                        _showingFront = false;
                        if (_nextCardBack != null) _nextCardBack.SetActive(true);
                        if (_nextRankText != null) _nextRankText.text = "";
                        if (_nextSuitText != null) _nextSuitText.text = "";
                    }

                    // Cycles from zero to three dots, one step every third of a second.
                    int dots = (int)(_revealTimer * 3f) % 4;
                    if (_statusText != null) _statusText.text = "Revealing" + new string('.', dots);
                }
                else
                {
                    // The timer reached the duration, so the outcome is settled; CompleteReveal
                    // clears _isRevealing, which stops this branch.
                    CompleteReveal();
                }
            }

            // Impact + shake after card lands
            if (_showingResult)
            {
                _resultTimer += dt;

                if (_lastWon)
                {
                    // CELEBRATION: scale pop on card
                    if (_resultTimer < 0.3f && _nextCardGO != null)
                    {
                        // Half a sine over 0.3 s: scale rises to 1.12 at 0.15 s and returns to 1.
                        float popAmount = 0.12f * Mathf.Sin((_resultTimer / 0.3f) * Mathf.PI);
                        _nextCardGO.transform.localScale = new Vector3(1f + popAmount, 1f + popAmount, 1f);
                    }
                    else if (_nextCardGO != null)
                    {
                        _nextCardGO.transform.localScale = Vector3.one;
                    }

                    // Glow pulse
                    if (_cardGlowImage != null)
                    {
                        _glowTimer += dt;
                        // Alpha swings between 0.10 and 0.40 around 0.25.
                        float g = 0.25f + 0.15f * Mathf.Sin(_glowTimer * 4f);
                        _cardGlowImage.color = new Color(0.2f, 0.9f, 0.3f, g);
                    }

                    // Multiplier celebration pulse
                    if (_pulseTimer > 0f && _multiplierText != null)
                    {
                        _pulseTimer -= dt;
                        // Scale falls linearly from 1.25 to 1 as the 0.4 s timer runs out.
                        float p = 1f + 0.25f * Mathf.Max(0f, _pulseTimer / 0.4f);
                        _multiplierText.transform.localScale = Vector3.one * p;
                    }
                    else if (_multiplierText != null)
                    {
                        _multiplierText.transform.localScale = Vector3.one;
                    }
                }
                else
                {
                    // LOSS: screen shake on next card
                    if (_shakeTimer > 0f)
                    {
                        _shakeTimer -= dt;
                        // Fraction of the shake left; jitter shrinks with it so the shake dies
                        // out.
                        float t = _shakeTimer / 0.4f;
                        if (_nextCardGO != null)
                        {
                            float jitter = UnityEngine.Random.Range(-0.008f, 0.008f) * t;
                            float jitterY = UnityEngine.Random.Range(-0.005f, 0.005f) * t;
                            var rect = _nextCardGO.GetComponent<RectTransform>();
                            // Offsets the same base anchors used when the card was built.
                            if (rect != null) SetAnchors(rect, 0.58f + jitter, 0.22f + jitterY, 0.88f + jitter, 0.88f + jitterY);
                        }
                        // On the last shake frame the card goes back exactly to its base anchors.
                        if (_shakeTimer <= 0f && _nextCardGO != null)
                        {
                            var rect = _nextCardGO.GetComponent<RectTransform>();
                            if (rect != null) SetAnchors(rect, 0.58f, 0.22f, 0.88f, 0.88f);
                        }
                    }
                }

                // Background color fade
                if (_resultTimer > 1.5f && _modalBgImage != null)
                {
                    // After 1.5 s the tint eases toward normal; lerping by dt × 3 each frame
                    // closes the gap exponentially.
                    _modalBgImage.color = Color.Lerp(_modalBgImage.color, COLOR_BG_NORMAL, dt * 3f);
                }
            }
        }

        private static void UpdateBackgroundParticles(float dt)
        {
            if (_particles == null || _particles.Count == 0) return;
            float t = Time.time;
            for (int i = 0; i < _particles.Count; i++)
            {
                if (_particles[i] == null) continue;
                var rect = _particles[i].GetComponent<RectTransform>();
                if (rect == null) continue;
                float speed = _particleSpeeds[i];
                float phase = _particlePhases[i];
                Vector2 pos = _particlePositions[i];
                // Positions are in fractions of the display area; speeds of 0.002 to 0.008 per
                // second make a full rise take about two to nine minutes.
                float newY = pos.y + speed * dt;
                // Small sideways sway from a sine of time, offset per particle by its phase.
                float newX = pos.x + Mathf.Sin(t * speed * 2f + phase) * 0.0004f;
                // Past the top edge, a particle wraps to just below the bottom at a new random x.
                if (newY > 1.05f) { newY = -0.05f; newX = UnityEngine.Random.Range(0.02f, 0.98f); }
                _particlePositions[i] = new Vector2(newX, newY);
                // Size now comes from speed, 0.0066 to 0.0084, so faster specks are larger, unlike
                // the random size set at creation.
                float sz = 0.006f + speed * 0.3f;
                SetAnchors(rect, newX, newY, newX + sz, newY + sz * 1.5f);
            }
        }

        public static void Hide()
        {
            // Flags are cleared so no reveal or result branch resumes if a modal is built again.
            _gameRunning = false;
            _isRevealing = false;
            _showingResult = false;
            // Lists are cleared, not destroyed: their objects are children of the modal and go
            // with it.
            _particles.Clear(); _particlePositions.Clear(); _particleSpeeds.Clear(); _particlePhases.Clear();
            _streakDots.Clear();

            if (_gameModal != null)
            {
                // Deactivated first because Destroy waits until the frame ends; this hides the
                // modal at once.
                _gameModal.SetActive(false);
                UnityEngine.Object.Destroy(_gameModal);
                _gameModal = null;
            }

            // References are nulled so the null checks elsewhere skip the destroyed objects.
            _displayArea = null; _currentCardGO = null; _nextCardGO = null;
            _nextCardBack = null; _cardGlow = null; _betPanel = null;
            _playingPanel = null; _resultPanel = null;
            _historyScrollContent = null;
        }
    }
}

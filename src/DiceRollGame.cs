/*
 * Runs a two-dice over/under betting minigame as a Unity UI modal that it builds itself and
 * animates every frame. Initialize stores the host's balance, spend, win, credit-score and close
 * callbacks and loads saved stats. Show builds the modal through the caller's box and text
 * factories, and the host must call Update every frame while the modal is open. A roll spends the
 * stake through the host and fixes both dice at once, then Update animates random faces for 2.2
 * seconds. CompleteRoll then pays floor(stake × multiplier) through the win callback, records the
 * roll and saves the stats file. All state is static and shared, so only one modal is live at a
 * time; Show begins with Hide, which destroys the previous modal and settles any roll in flight.
 */
using MelonLoader;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.UI;

namespace DradeNor
{
    /// <summary>
    /// DICE ROLL GAME - bet whether two dice land over or under a target number, with pips and animations
    /// </summary>
    public static class DiceRollGame
    {
        /// <summary>
        /// True from StartRoll until CompleteRoll; while it is set, bet and target changes are
        /// ignored and StartRoll refuses a second roll.
        /// </summary>
        private static bool _gameRunning = false;
        /// <summary>
        /// Stake for the next roll, always taken from ALL_BET_OPTIONS and kept in step with
        /// _betIndex (25 is index 2).
        /// </summary>
        private static int _currentBet = 25;
        /// <summary>
        /// Largest single gross payout seen; it is saved as the first line of the stats file.
        /// </summary>
        private static int _bestWin = 0;
        /// <summary>
        /// Cached copy of the host balance, re-read in Show, ResetGame and UpdateBetButtons; it is
        /// not re-read between spending the stake and ResetGame.
        /// </summary>
        private static float _balance = 0f;
        /// <summary>
        /// The code only ever sets "OVER" or "UNDER"; GetCurrentMultiplier reads anything other
        /// than "OVER" from the under table.
        /// </summary>
        private static string _prediction = "OVER";
        /// <summary>
        /// Dice total that the prediction is compared with; the target buttons keep it within 2 to
        /// 12.
        /// </summary>
        private static int _targetNumber = 7;
        /// <summary>
        /// Real outcomes, drawn in StartRoll before the animation starts; the faces shown while
        /// rolling are separate random values.
        /// </summary>
        private static int _die1Result = 0;
        private static int _die2Result = 0;

        /// <summary>
        /// Outcome of the last roll, which Update reads to choose between the win pulse and the
        /// loss shake.
        /// </summary>
        private static bool _lastWon = false;
        private static int _lastWinAmount = 0;

        /// <summary>
        /// Roll animation phase: Update cycles random faces and jitters the dice until _rollTimer
        /// reaches _rollDuration.
        /// </summary>
        private static bool _isRolling = false;
        /// <summary>
        /// Seconds since the roll began; the roll resolves once this reaches _rollDuration (2.2 s).
        /// </summary>
        private static float _rollTimer = 0f;
        private static float _rollDuration = 2.2f;
        /// <summary>
        /// Random face values shown while rolling, replaced at every swap interval.
        /// </summary>
        private static int _displayDie1 = 1;
        private static int _displayDie2 = 1;
        /// <summary>
        /// Value of _rollTimer at which the next random face swap happens.
        /// </summary>
        private static float _nextFaceSwap = 0f;
        /// <summary>
        /// Result phase after CompleteRoll; _resultTimer counts it up and the game resets at 2.5 s.
        /// </summary>
        private static bool _showingResult = false;
        private static float _resultTimer = 0f;
        /// <summary>
        /// Countdowns from 0.4 s that drive the loss shake and the win payout pulse.
        /// </summary>
        private static float _shakeTimer = 0f;
        private static float _pulseTimer = 0f;

        /// <summary>
        /// Parallel lists for the background motes: entry i of each list belongs to particle i, so
        /// all four must be filled and cleared together.
        /// </summary>
        private static List<GameObject> _particles = new List<GameObject>();
        private static List<Vector2> _particlePositions = new List<Vector2>();
        private static List<float> _particleSpeeds = new List<float>();
        private static List<float> _particlePhases = new List<float>();

        /// <summary>
        /// Payout text colors by risk tier, plus the gold used for the title.
        /// </summary>
        private static Color COLOR_GREEN = new Color(0.2f, 0.8f, 0.3f);
        private static Color COLOR_YELLOW = new Color(0.9f, 0.8f, 0.2f);
        private static Color COLOR_RED = new Color(0.9f, 0.2f, 0.2f);
        private static Color COLOR_GOLD = new Color(1f, 0.84f, 0f);

        /// <summary>
        /// Die face, inset face and pip tints, and the modal background tints; the background
        /// switches to the win or loss tint on a result and fades back.
        /// </summary>
        private static Color COLOR_DIE_WHITE = new Color(0.95f, 0.95f, 0.97f);
        private static Color COLOR_DIE_SHADOW = new Color(0.85f, 0.85f, 0.88f);
        private static Color COLOR_PIP = new Color(0.15f, 0.15f, 0.2f);
        private static Color COLOR_BG_NORMAL = new Color(0.06f, 0.06f, 0.1f, 1f);
        private static Color COLOR_BG_WIN = new Color(0.06f, 0.10f, 0.06f, 1f);
        private static Color COLOR_BG_LOSS = new Color(0.10f, 0.06f, 0.06f, 1f);

        /// <summary>
        /// Selectable stakes in ascending order; bet stepping and max-bet capping both rely on this
        /// order to stop at the first option above the limit.
        /// </summary>
        private static readonly int[] ALL_BET_OPTIONS = { 5, 10, 25, 50, 100, 150, 200, 250 };
        /// <summary>
        /// Index into ALL_BET_OPTIONS for _currentBet; it is saved as the second line of the stats
        /// file.
        /// </summary>
        private static int _betIndex = 2;
        /// <summary>
        /// Credit-based ceiling on the stake, set by UpdateMaxBet. It can fall between options
        /// (175, 125, 75), and then the highest option not above it is the real cap.
        /// </summary>
        private static int _maxBetAmount = 50;

        /// <summary>
        /// Payout multipliers indexed by target number, 0 to 12. Indices 0 and 1 are never read
        /// because the target stays in 2 to 12. A 0 entry marks a bet no total can win (OVER 12,
        /// UNDER 2), and StartRoll refuses it. Example: OVER 7 reads index 7, which is 2.0x.
        /// </summary>
        private static readonly float[] OVER_MULTIPLIERS = { 0f, 0f, 1.1f, 1.2f, 1.3f, 1.5f, 1.8f, 2.0f, 2.5f, 3.5f, 6.0f, 12.0f, 0f };
        /// <summary>
        /// Mirror of the over table: UNDER 3 pays 12.0x and UNDER 12 pays 1.1x.
        /// </summary>
        private static readonly float[] UNDER_MULTIPLIERS = { 0f, 0f, 0f, 12.0f, 6.0f, 3.5f, 2.5f, 2.0f, 1.8f, 1.5f, 1.3f, 1.2f, 1.1f };

        /// <summary>
        /// One recorded roll. SaveStats writes it as a pipe-separated line in field order, with
        /// Multiplier to one decimal.
        /// </summary>
        private class DiceHistoryEntry
        {
            public int BetAmount;
            public int Die1;
            public int Die2;
            public int Total;
            public int Target;
            /// <summary>
            /// Copy of the prediction at roll time.
            /// </summary>
            public string Prediction;
            public bool Won;
            /// <summary>
            /// Gross payout credited on a win, 0 on a loss; history rows show the stake instead for
            /// losses.
            /// </summary>
            public int Winnings;
            public float Multiplier;
        }
        /// <summary>
        /// Newest-first list of at most 20 rolls, loaded from and saved to the stats file.
        /// </summary>
        private static List<DiceHistoryEntry> _rollHistory = new List<DiceHistoryEntry>();

        /// <summary>
        /// Root of the UI; it is null when no modal exists, and IsModalActive depends on it.
        /// </summary>
        private static GameObject _gameModal;
        private static Image _modalBgImage;
        /// <summary>
        /// Labels rewritten in place after the build; _creditLimitText is only written at build
        /// time.
        /// </summary>
        private static Text _balanceText, _bestWinText, _betText, _creditLimitText;
        private static Text _statusText, _payoutText, _targetText;
        private static GameObject _displayArea;
        /// <summary>
        /// Die faces. Their anchors are rewritten every frame during the roll jitter and the loss
        /// shake, and ResetDiePositions restores the base boxes.
        /// </summary>
        private static GameObject _die1Container, _die2Container;
        private static Image _die1BgImage, _die2BgImage;
        /// <summary>
        /// Green highlight rectangles slightly larger than each die, shown only after a win.
        /// </summary>
        private static GameObject _die1Glow, _die2Glow;
        private static Image _die1GlowImage, _die2GlowImage;
        /// <summary>
        /// Seven pip slots per die, laid out by CreateDiePips; SetDieFace shows a subset of them to
        /// draw a value.
        /// </summary>
        private static GameObject[] _die1Pips = new GameObject[7];
        private static GameObject[] _die2Pips = new GameObject[7];
        /// <summary>
        /// The bet panel and the rolling panel share one rectangle, and only one of them is active
        /// at a time.
        /// </summary>
        private static GameObject _betPanel, _rollingPanel;
        private static GameObject _overButton, _underButton;
        private static GameObject _rollButton;
        private static GameObject _betUpButton, _betDownButton;
        private static GameObject _targetUpButton, _targetDownButton;
        /// <summary>
        /// Content object of the history ScrollRect, rebuilt by RefreshHistoryDisplay.
        /// </summary>
        private static GameObject _historyScrollContent;

        /// <summary>
        /// Host callbacks. Spend receives the stake when a roll starts and win receives the gross
        /// payout, each followed by refreshDashboard. getBalance and getCreditScore are polled, and
        /// a null delegate reads as 0.
        /// </summary>
        private static Action<int> _onWin;
        private static Action<int> _onSpend;
        private static Func<float> _getBalance;
        private static Func<int> _getCreditScore;
        private static Action _onClose;
        private static Action _refreshDashboard;
        private static string _currentUser;

        /// <summary>
        /// Caller-supplied factories used for all text and for the modal box; they are set in Show
        /// and must be in place before any Create method runs.
        /// </summary>
        private static Font _font;
        private static Func<Transform, Vector2, Vector2, GameObject> _createBox;
        private static Func<Transform, string, int, FontStyle, TextAnchor, Color, Text> _createText;

        /// <summary>
        /// True only while the modal exists and is active; Update does nothing otherwise.
        /// </summary>
        public static bool IsModalActive => _gameModal != null && _gameModal.activeSelf;

        /// <summary>
        /// Wires the host callbacks and loads the user's saved stats. LoadStats runs before
        /// UpdateMaxBet so that a saved bet index above the credit limit is lowered at once.
        /// Without this call the callbacks are null: the null-conditional calls then skip spending
        /// and paying, and the balance reads 0.
        /// </summary>
        public static void Initialize(String user, Font font, Action<int> onWin, Action<int> onSpend,
            Func<float> getBalance, Func<int> getCreditScore, Action onClose, Action refreshDashboard)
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

        /// <summary>
        /// Best single payout, as loaded or as raised by the latest win.
        /// </summary>
        public static int GetBestWin() => _bestWin;

        /// <summary>
        /// Maps the credit score to a stake ceiling in bands; for example, 760 gives 175. Only if
        /// the current bet is above the ceiling does it walk the options downward to the largest
        /// one that fits, so with 175 the bet becomes 150 (index 5). A lower bet is never raised.
        /// </summary>
        private static void UpdateMaxBet()
        {
            // A missing credit callback counts as score 0, which gives the lowest ceiling, 50.
            int score = _getCreditScore?.Invoke() ?? 0;
            if (score >= 850) _maxBetAmount = 250;
            else if (score >= 800) _maxBetAmount = 200;
            else if (score >= 750) _maxBetAmount = 175;
            else if (score >= 700) _maxBetAmount = 150;
            else if (score >= 600) _maxBetAmount = 125;
            else if (score >= 500) _maxBetAmount = 100;
            else if (score >= 300) _maxBetAmount = 75;
            else _maxBetAmount = 50;

            if (_currentBet > _maxBetAmount)
            {
                // Options ascend, so the first hit from the top is the largest allowed stake; 5
                // fits under every ceiling, so the loop always finds one.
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

        private static void LoadStats()
        {
            // Reset first so that a missing or broken file leaves no stats from an earlier load.
            _bestWin = 0; _rollHistory.Clear();
            try
            {
                string path = AccountPaths.GameFile(AccountPaths.UserDir(_currentUser), "diceroll_stats.txt");
                if (File.Exists(path))
                {
                    string[] lines = File.ReadAllLines(path);
                    // int.TryParse writes 0 when it fails, so a corrupt value becomes 0 rather
                    // than keeping the old one.
                    if (lines.Length >= 1) int.TryParse(lines[0], out _bestWin);
                    if (lines.Length >= 2) int.TryParse(lines[1], out _betIndex);
                    // Clamped so an out-of-range saved index can't read past the options; the
                    // credit cap is applied afterwards by UpdateMaxBet.
                    _betIndex = Mathf.Clamp(_betIndex, 0, ALL_BET_OPTIONS.Length - 1);
                    _currentBet = ALL_BET_OPTIONS[_betIndex];

                    _rollHistory.Clear();
                    // Rows start on the third line, and only the first 20 well-formed rows are
                    // kept, the same cap CompleteRoll enforces.
                    for (int i = 2; i < lines.Length && _rollHistory.Count < 20; i++)
                    {
                        string[] parts = lines[i].Split('|');
                        // Rows with fewer than 8 fields are skipped. The ninth field, the
                        // multiplier, is optional and stays 0 when absent.
                        if (parts.Length >= 8)
                        {
                            var entry = new DiceHistoryEntry();
                            int.TryParse(parts[0], out entry.BetAmount);
                            int.TryParse(parts[1], out entry.Die1);
                            int.TryParse(parts[2], out entry.Die2);
                            int.TryParse(parts[3], out entry.Total);
                            int.TryParse(parts[4], out entry.Target);
                            entry.Prediction = parts[5];
                            // Won is stored as "1" or "0"; any other text reads as a loss.
                            entry.Won = parts[6] == "1";
                            int.TryParse(parts[7], out entry.Winnings);
                            if (parts.Length >= 9) float.TryParse(parts[8], out entry.Multiplier);
                            _rollHistory.Add(entry);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.GAMES, "[DiceRollGame] Failed to load stats: " + ex.Message);
            }
        }

        /// <summary>
        /// Replaces the file with the best win, the bet index and the history rows, newest first; a
        /// failure is logged and play continues.
        /// </summary>
        private static void SaveStats()
        {
            try
            {
                string path = AccountPaths.GameFile(AccountPaths.UserDir(_currentUser), "diceroll_stats.txt");
                var lines = new List<string> { _bestWin.ToString(), _betIndex.ToString() };
                foreach (var entry in _rollHistory)
                    lines.Add($"{entry.BetAmount}|{entry.Die1}|{entry.Die2}|{entry.Total}|{entry.Target}|{entry.Prediction}|{(entry.Won ? "1" : "0")}|{entry.Winnings}|{entry.Multiplier:F1}");
                File.WriteAllLines(path, lines);
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.GAMES, "[DiceRollGame] Failed to save stats: " + ex.Message);
            }
        }

        /// <summary>
        /// Looks up the payout for the current prediction and target. An out-of-range target
        /// returns 1, although the buttons keep it within 2 to 12. Example: UNDER 5 reads
        /// UNDER_MULTIPLIERS[5], which is 3.5x.
        /// </summary>
        private static float GetCurrentMultiplier()
        {
            if (_prediction == "OVER")
            {
                if (_targetNumber < 2 || _targetNumber > 12) return 1f;
                return OVER_MULTIPLIERS[_targetNumber];
            }
            else
            {
                if (_targetNumber < 2 || _targetNumber > 12) return 1f;
                return UNDER_MULTIPLIERS[_targetNumber];
            }
        }

        /// <summary>
        /// Builds the modal from scratch under parent. Hide runs first, so any earlier modal is
        /// destroyed and its references cleared. The factories must be stored before any Create
        /// call uses them. Balance and credit cap are re-read so the new UI reflects the host's
        /// current state.
        /// </summary>
        public static void Show(Transform parent, Font font,
            Func<Transform, Vector2, Vector2, GameObject> createBox,
            Func<Transform, string, int, FontStyle, TextAnchor, Color, Text> createText)
        {
            Hide();
            _font = font;
            _createBox = createBox;
            _createText = createText;
            _balance = _getBalance?.Invoke() ?? 0f;
            UpdateMaxBet();

            // Anchors are fractions of the parent: the modal spans 10% to 90% of the width and 3%
            // to 97% of the height.
            _gameModal = createBox(parent, new Vector2(0.10f, 0.03f), new Vector2(0.90f, 0.97f));
            _gameModal.name = "DiceRollGameModal";
            _modalBgImage = _gameModal.GetComponent<Image>();
            // The Image from the box factory, if it adds one, is kept so that result tints can
            // recolor the whole modal.
            if (_modalBgImage != null) _modalBgImage.color = COLOR_BG_NORMAL;

            var titleText = createText(_gameModal.transform, "DICE ROLL", 24, FontStyle.Bold, TextAnchor.MiddleCenter, COLOR_GOLD);
            SetAnchors(titleText.rectTransform, 0.25f, 0.93f, 0.75f, 0.99f);

            CreateCloseButton();

            _balanceText = createText(_gameModal.transform, $"Balance: ${_balance:N0}", 12, FontStyle.Normal, TextAnchor.MiddleLeft, new Color(0.6f, 0.6f, 0.6f));
            SetAnchors(_balanceText.rectTransform, 0.03f, 0.93f, 0.25f, 0.99f);

            _bestWinText = createText(_gameModal.transform, $"Best: ${_bestWin:N0}", 12, FontStyle.Normal, TextAnchor.MiddleRight, new Color(0.9f, 0.7f, 0.2f));
            SetAnchors(_bestWinText.rectTransform, 0.75f, 0.93f, 0.92f, 0.99f);

            // Creation order matters: ResetGame and SelectPrediction use the panels and buttons
            // made here without null checks, and RefreshHistoryDisplay needs the scroll content.
            CreateDisplayArea();
            CreateBetPanel();
            CreateRollingPanel();
            CreateHistoryPanel();
            RefreshHistoryDisplay();
            ResetGame();
            // Reapplies the prediction kept in static state from the last session, so the toggle
            // colors and the payout match it.
            SelectPrediction(_prediction);
            UpdateBetButtons();
            UpdatePayoutDisplay();
        }

        /// <summary>
        /// Adds a 40×40 red button pinned 10 px inside the top-right corner; clicking it tears down
        /// the modal and then notifies the host.
        /// </summary>
        private static void CreateCloseButton()
        {
            var closeBtn = new GameObject("CloseBtn");
            closeBtn.transform.SetParent(_gameModal.transform, false);
            var rt = closeBtn.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(1, 1);
            rt.anchorMax = new Vector2(1, 1);
            rt.pivot = new Vector2(1, 1);
            rt.sizeDelta = new Vector2(40, 40);
            rt.anchoredPosition = new Vector2(-10, -10);
            var img = closeBtn.AddComponent<Image>();
            img.color = new Color(0.8f, 0.2f, 0.2f);
            var btn = closeBtn.AddComponent<Button>();
            var proxy = closeBtn.AddComponent<ButtonActionProxy>();
            // As with every button here, the click goes through a ButtonActionProxy holding a
            // registered id. Hide runs before _onClose, so the host sees the modal already gone.
            proxy.SetId(ButtonActionProxy.Register(() => { Hide(); _onClose?.Invoke(); }));
            btn.onClick.AddListener(new Action(proxy.Invoke));
            var xTextControl = _createText(closeBtn.transform, "X", 20, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(xTextControl.rectTransform, 0, 0, 1, 1);
        }

        /// <summary>
        /// Builds the dice stage. Children are added in drawing order: particles first so they sit
        /// behind everything, then each glow before its die so it shows as a border, then the inset
        /// face and pips on each die, then the labels.
        /// </summary>
        private static void CreateDisplayArea()
        {
            _displayArea = new GameObject("DisplayArea");
            _displayArea.transform.SetParent(_gameModal.transform, false);
            var rt = _displayArea.AddComponent<RectTransform>();
            // The stage fills 36% to 91% of the modal height, above the bet and history panels.
            SetAnchors(rt, 0.02f, 0.36f, 0.98f, 0.91f);
            var img = _displayArea.AddComponent<Image>();
            img.color = new Color(0.03f, 0.03f, 0.06f, 1f);

            CreateBackgroundParticles();

            _die1Glow = new GameObject("Die1Glow");
            _die1Glow.transform.SetParent(_displayArea.transform, false);
            var glow1Rt = _die1Glow.AddComponent<RectTransform>();
            // The glow box extends 0.02 beyond the die box on every side (the die box is 0.15–0.41
            // by 0.32–0.86).
            SetAnchors(glow1Rt, 0.13f, 0.30f, 0.43f, 0.88f);
            _die1GlowImage = _die1Glow.AddComponent<Image>();
            _die1GlowImage.color = new Color(0, 0, 0, 0);
            _die1Glow.SetActive(false);

            _die2Glow = new GameObject("Die2Glow");
            _die2Glow.transform.SetParent(_displayArea.transform, false);
            var glow2Rt = _die2Glow.AddComponent<RectTransform>();
            SetAnchors(glow2Rt, 0.57f, 0.30f, 0.87f, 0.88f);
            _die2GlowImage = _die2Glow.AddComponent<Image>();
            _die2GlowImage.color = new Color(0, 0, 0, 0);
            _die2Glow.SetActive(false);

            _die1Container = new GameObject("Die1");
            _die1Container.transform.SetParent(_displayArea.transform, false);
            var d1Rt = _die1Container.AddComponent<RectTransform>();
            // Base die box. ResetDiePositions and the jitter and shake code in Update repeat these
            // exact numbers, so they must change together.
            SetAnchors(d1Rt, 0.15f, 0.32f, 0.41f, 0.86f);
            _die1BgImage = _die1Container.AddComponent<Image>();
            _die1BgImage.color = COLOR_DIE_WHITE;

            var d1Shadow = new GameObject("Die1Inner");
            d1Shadow.transform.SetParent(_die1Container.transform, false);
            var d1InnerRt = d1Shadow.AddComponent<RectTransform>();
            // The inset face leaves a thin rim of the lighter die color as a bevel.
            SetAnchors(d1InnerRt, 0.04f, 0.03f, 0.96f, 0.97f);
            var d1InnerImg = d1Shadow.AddComponent<Image>();
            d1InnerImg.color = COLOR_DIE_SHADOW;

            CreateDiePips(_die1Container.transform, _die1Pips);

            _die2Container = new GameObject("Die2");
            _die2Container.transform.SetParent(_displayArea.transform, false);
            var d2Rt = _die2Container.AddComponent<RectTransform>();
            SetAnchors(d2Rt, 0.59f, 0.32f, 0.85f, 0.86f);
            _die2BgImage = _die2Container.AddComponent<Image>();
            _die2BgImage.color = COLOR_DIE_WHITE;

            var d2Shadow = new GameObject("Die2Inner");
            d2Shadow.transform.SetParent(_die2Container.transform, false);
            var d2InnerRt = d2Shadow.AddComponent<RectTransform>();
            SetAnchors(d2InnerRt, 0.04f, 0.03f, 0.96f, 0.97f);
            var d2InnerImg = d2Shadow.AddComponent<Image>();
            d2InnerImg.color = COLOR_DIE_SHADOW;

            CreateDiePips(_die2Container.transform, _die2Pips);

            // UpdateTargetDisplay rewrites this label when the target buttons change the target.
            _targetText = _createText(_displayArea.transform, $"TARGET: 7", 14, FontStyle.Bold, TextAnchor.MiddleCenter, COLOR_YELLOW);
            SetAnchors(_targetText.rectTransform, 0.38f, 0.50f, 0.62f, 0.62f);

            _statusText = _createText(_displayArea.transform, "Pick OVER or UNDER!", 18, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.7f, 0.7f, 0.7f));
            SetAnchors(_statusText.rectTransform, 0.10f, 0.14f, 0.90f, 0.28f);

            // Overwritten by UpdatePayoutDisplay at the end of Show with the real multiplier.
            _payoutText = _createText(_displayArea.transform, "Payout: 2.0x", 28, FontStyle.Bold, TextAnchor.MiddleCenter, COLOR_GREEN);
            SetAnchors(_payoutText.rectTransform, 0.25f, 0.02f, 0.75f, 0.14f);

            // Both dice start on face 1, the same face ResetGame sets.
            SetDieFace(_die1Pips, 1);
            SetDieFace(_die2Pips, 1);
        }

        /// <summary>
        /// Creates seven hidden pip squares per die at fixed slots: 0 center, 1 top-left, 2
        /// top-right, 3 bottom-left, 4 bottom-right, 5 middle-left, 6 middle-right. SetDieFace
        /// depends on this slot order.
        /// </summary>
        private static void CreateDiePips(Transform parent, GameObject[] pips)
        {
            float[][] pipPositions = new float[][] {
                new float[] { 0.50f, 0.50f },
                new float[] { 0.22f, 0.78f },
                new float[] { 0.78f, 0.78f },
                new float[] { 0.22f, 0.22f },
                new float[] { 0.78f, 0.22f },
                new float[] { 0.22f, 0.50f },
                new float[] { 0.78f, 0.50f }
            };
            // Half-size in die anchor units, so each pip spans 24% of the die; the center pip, for
            // example, covers 0.38 to 0.62.
            float pipSize = 0.12f;
            for (int i = 0; i < 7; i++)
            {
                var pip = new GameObject($"Pip_{i}");
                pip.transform.SetParent(parent, false);
                var rt = pip.AddComponent<RectTransform>();
                float cx = pipPositions[i][0];
                float cy = pipPositions[i][1];
                SetAnchors(rt, cx - pipSize, cy - pipSize, cx + pipSize, cy + pipSize);
                var img = pip.AddComponent<Image>();
                img.color = COLOR_PIP;
                // Hidden until SetDieFace turns on the pips for a value.
                pip.SetActive(false);
                pips[i] = pip;
            }
        }

        /// <summary>
        /// Hides every pip, then shows the pattern for value: 2 and 3 use the top-left/bottom-right
        /// diagonal, 4 the corners, 5 the corners plus center, 6 the corners plus the middle row. A
        /// value outside 1 to 6 leaves the die blank. The pips array must already be filled by
        /// CreateDiePips.
        /// </summary>
        private static void SetDieFace(GameObject[] pips, int value)
        {
            for (int i = 0; i < 7; i++)
                if (pips[i] != null) pips[i].SetActive(false);
            switch (value)
            {
                case 1: pips[0].SetActive(true); break;
                case 2: pips[1].SetActive(true); pips[4].SetActive(true); break;
                case 3: pips[1].SetActive(true); pips[0].SetActive(true); pips[4].SetActive(true); break;
                case 4: pips[1].SetActive(true); pips[2].SetActive(true); pips[3].SetActive(true); pips[4].SetActive(true); break;
                case 5: pips[1].SetActive(true); pips[2].SetActive(true); pips[0].SetActive(true); pips[3].SetActive(true); pips[4].SetActive(true); break;
                case 6: pips[1].SetActive(true); pips[2].SetActive(true); pips[5].SetActive(true); pips[6].SetActive(true); pips[3].SetActive(true); pips[4].SetActive(true); break;
            }
        }

        /// <summary>
        /// Spawns 15 faint motes at random spots in the display area. Each gets a random size, a
        /// bluish-gray color and alpha, a rise speed of 0.002 to 0.008 anchor units per second and
        /// a wobble phase. The four lists are cleared first so their indices line up with the new
        /// objects.
        /// </summary>
        private static void CreateBackgroundParticles()
        {
            _particles.Clear();
            _particlePositions.Clear();
            _particleSpeeds.Clear();
            _particlePhases.Clear();

            for (int i = 0; i < 15; i++)
            {
                var particle = new GameObject($"Particle_{i}");
                particle.transform.SetParent(_displayArea.transform, false);
                var rt = particle.AddComponent<RectTransform>();

                float x = UnityEngine.Random.Range(0.02f, 0.98f);
                float y = UnityEngine.Random.Range(0.05f, 0.95f);
                float size = UnityEngine.Random.Range(0.006f, 0.012f);
                // Motes are 1.5 times taller than wide, sized as fractions of the display area.
                SetAnchors(rt, x, y, x + size, y + size * 1.5f);

                var img = particle.AddComponent<Image>();
                float gray = UnityEngine.Random.Range(0.15f, 0.35f);
                img.color = new Color(gray, gray * 0.8f, gray * 1.2f, UnityEngine.Random.Range(0.15f, 0.4f));

                _particles.Add(particle);
                _particlePositions.Add(new Vector2(x, y));
                _particleSpeeds.Add(UnityEngine.Random.Range(0.002f, 0.008f));
                _particlePhases.Add(UnityEngine.Random.Range(0f, Mathf.PI * 2f));
            }
        }

        /// <summary>
        /// Builds the betting controls: the bet stepper, the credit note, the target stepper, the
        /// OVER/UNDER toggles and the roll button. The panel fills the lower left of the modal.
        /// </summary>
        private static void CreateBetPanel()
        {
            _betPanel = new GameObject("BetPanel");
            _betPanel.transform.SetParent(_gameModal.transform, false);
            var rt = _betPanel.AddComponent<RectTransform>();
            SetAnchors(rt, 0.02f, 0.02f, 0.48f, 0.34f);

            var betTitle = _createText(_betPanel.transform, "PLACE YOUR BET", 13, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.7f, 0.7f, 0.7f));
            SetAnchors(betTitle.rectTransform, 0.02f, 0.88f, 0.98f, 0.98f);

            var betContainer = new GameObject("BetContainer");
            betContainer.transform.SetParent(_betPanel.transform, false);
            var betCRt = betContainer.AddComponent<RectTransform>();
            SetAnchors(betCRt, 0.05f, 0.72f, 0.95f, 0.86f);
            // The stepper arrows take the outer 20% on each side; UpdateBetButtons later sets
            // whether they are enabled and their colors.
            _betDownButton = CreateButton(betContainer.transform, "<", 0.00f, 0f, 0.20f, 1f, new Color(0.6f, 0.3f, 0.3f), () => DecreaseBet());
            var betDispObj = new GameObject("BetDisplay");
            betDispObj.transform.SetParent(betContainer.transform, false);
            var betDRt = betDispObj.AddComponent<RectTransform>();
            SetAnchors(betDRt, 0.20f, 0f, 0.80f, 1f);
            var betBg = betDispObj.AddComponent<Image>();
            betBg.color = new Color(0.1f, 0.1f, 0.15f);
            _betText = _createText(betDispObj.transform, $"${_currentBet}", 18, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(_betText.rectTransform, 0, 0, 1, 1);
            _betUpButton = CreateButton(betContainer.transform, ">", 0.80f, 0f, 1.00f, 1f, new Color(0.3f, 0.6f, 0.3f), () => IncreaseBet());

            // The credit score and cap are written into the label once, at build time.
            int score = _getCreditScore?.Invoke() ?? 0;
            _creditLimitText = _createText(_betPanel.transform, $"Credit: {score} | Max: ${_maxBetAmount}", 9, FontStyle.Italic, TextAnchor.MiddleLeft, new Color(0.4f, 0.4f, 0.4f));
            SetAnchors(_creditLimitText.rectTransform, 0.05f, 0.62f, 0.95f, 0.71f);

            var targetTitle = _createText(_betPanel.transform, "TARGET", 11, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.6f, 0.6f, 0.6f));
            SetAnchors(targetTitle.rectTransform, 0.02f, 0.50f, 0.98f, 0.60f);

            // UpdateTargetDisplay looks up the names TargetContainer and TargetDisplay, so
            // renaming them stops the target label from refreshing.
            var targetContainer = new GameObject("TargetContainer");
            targetContainer.transform.SetParent(_betPanel.transform, false);
            var tCRt = targetContainer.AddComponent<RectTransform>();
            SetAnchors(tCRt, 0.20f, 0.38f, 0.80f, 0.50f);
            _targetDownButton = CreateButton(targetContainer.transform, "<", 0.00f, 0f, 0.25f, 1f, new Color(0.5f, 0.4f, 0.2f), () => DecreaseTarget());
            var targetDispObj = new GameObject("TargetDisplay");
            targetDispObj.transform.SetParent(targetContainer.transform, false);
            var tDRt = targetDispObj.AddComponent<RectTransform>();
            SetAnchors(tDRt, 0.25f, 0f, 0.75f, 1f);
            var tBg = targetDispObj.AddComponent<Image>();
            tBg.color = new Color(0.15f, 0.12f, 0.05f);
            var tTxt = _createText(targetDispObj.transform, $"{_targetNumber}", 22, FontStyle.Bold, TextAnchor.MiddleCenter, COLOR_YELLOW);
            SetAnchors(tTxt.rectTransform, 0, 0, 1, 1);
            _targetUpButton = CreateButton(targetContainer.transform, ">", 0.75f, 0f, 1.00f, 1f, new Color(0.5f, 0.4f, 0.2f), () => IncreaseTarget());

            // Prediction toggles; SelectPrediction uses their Image colors to mark the selection.
            _overButton = new GameObject("OverButton");
            _overButton.transform.SetParent(_betPanel.transform, false);
            var overRt = _overButton.AddComponent<RectTransform>();
            SetAnchors(overRt, 0.05f, 0.20f, 0.47f, 0.36f);
            var overImg = _overButton.AddComponent<Image>();
            overImg.color = new Color(0.2f, 0.6f, 0.3f);
            var overText = _createText(_overButton.transform, "OVER", 16, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(overText.rectTransform, 0, 0, 1, 1);
            var overBtn = _overButton.AddComponent<Button>();
            var overProxy = _overButton.AddComponent<ButtonActionProxy>();
            overProxy.SetId(ButtonActionProxy.Register(() => SelectPrediction("OVER")));
            overBtn.onClick.AddListener(new Action(overProxy.Invoke));

            _underButton = new GameObject("UnderButton");
            _underButton.transform.SetParent(_betPanel.transform, false);
            var underRt = _underButton.AddComponent<RectTransform>();
            SetAnchors(underRt, 0.53f, 0.20f, 0.95f, 0.36f);
            var underImg = _underButton.AddComponent<Image>();
            underImg.color = new Color(0.4f, 0.4f, 0.45f);
            var underText = _createText(_underButton.transform, "UNDER", 16, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(underText.rectTransform, 0, 0, 1, 1);
            var underBtn = _underButton.AddComponent<Button>();
            var underProxy = _underButton.AddComponent<ButtonActionProxy>();
            underProxy.SetId(ButtonActionProxy.Register(() => SelectPrediction("UNDER")));
            underBtn.onClick.AddListener(new Action(underProxy.Invoke));

            // Roll button; UpdateBetButtons disables and relabels it when the balance is below the
            // stake.
            _rollButton = new GameObject("RollButton");
            _rollButton.transform.SetParent(_betPanel.transform, false);
            var rollRt = _rollButton.AddComponent<RectTransform>();
            SetAnchors(rollRt, 0.05f, 0.04f, 0.95f, 0.18f);
            var rollImg = _rollButton.AddComponent<Image>();
            rollImg.color = new Color(0.8f, 0.6f, 0.1f);
            var rollText = _createText(_rollButton.transform, "ROLL DICE!", 18, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(rollText.rectTransform, 0, 0, 1, 1);
            var rollBtn = _rollButton.AddComponent<Button>();
            var rollProxy = _rollButton.AddComponent<ButtonActionProxy>();
            rollProxy.SetId(ButtonActionProxy.Register(() => StartRoll()));
            rollBtn.onClick.AddListener(new Action(rollProxy.Invoke));
        }

        /// <summary>
        /// Shown in place of the bet panel, over the same rectangle, while a roll is in progress;
        /// its bet label is written once at build.
        /// </summary>
        private static void CreateRollingPanel()
        {
            _rollingPanel = new GameObject("RollingPanel");
            _rollingPanel.transform.SetParent(_gameModal.transform, false);
            var rt = _rollingPanel.AddComponent<RectTransform>();
            SetAnchors(rt, 0.02f, 0.02f, 0.48f, 0.34f);
            // Starts hidden; StartRoll and ResetGame toggle it against the bet panel.
            _rollingPanel.SetActive(false);

            var rollingText = _createText(_rollingPanel.transform, "Rolling...", 20, FontStyle.Bold, TextAnchor.MiddleCenter, COLOR_YELLOW);
            SetAnchors(rollingText.rectTransform, 0.05f, 0.50f, 0.95f, 0.85f);
            var betInfo = _createText(_rollingPanel.transform, $"Bet: ${_currentBet}", 14, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.7f, 0.7f, 0.7f));
            SetAnchors(betInfo.rectTransform, 0.05f, 0.15f, 0.95f, 0.45f);
        }

        /// <summary>
        /// Builds the scrollable history box. A Mask clips rows to the container, and the
        /// ScrollRect scrolls vertically only and clamps at the ends. The content is top-anchored
        /// with a top pivot, so rows grow down from the top edge; RefreshHistoryDisplay sets its
        /// height.
        /// </summary>
        private static void CreateHistoryPanel()
        {
            var histContainer = new GameObject("HistoryContainer");
            histContainer.transform.SetParent(_gameModal.transform, false);
            var histRt = histContainer.AddComponent<RectTransform>();
            SetAnchors(histRt, 0.52f, 0.02f, 0.98f, 0.34f);
            var histBg = histContainer.AddComponent<Image>();
            histBg.color = new Color(0.08f, 0.08f, 0.10f, 1f);

            var histMask = histContainer.AddComponent<Mask>();
            histMask.showMaskGraphic = true;

            var histTitle = _createText(histContainer.transform, "GAME HISTORY", 12, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.7f, 0.7f, 0.7f));
            histTitle.rectTransform.anchorMin = new Vector2(0.02f, 0.90f);
            histTitle.rectTransform.anchorMax = new Vector2(0.98f, 1.00f);
            histTitle.rectTransform.offsetMin = Vector2.zero;
            histTitle.rectTransform.offsetMax = Vector2.zero;

            var scrollRect = histContainer.AddComponent<ScrollRect>();
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.scrollSensitivity = 15;

            _historyScrollContent = new GameObject("HistoryContent");
            _historyScrollContent.transform.SetParent(histContainer.transform, false);
            var contentRt = _historyScrollContent.AddComponent<RectTransform>();
            contentRt.anchorMin = new Vector2(0, 1);
            contentRt.anchorMax = new Vector2(1, 1);
            contentRt.pivot = new Vector2(0.5f, 1);
            contentRt.anchoredPosition = Vector2.zero;

            scrollRect.content = contentRt;
        }

        /// <summary>
        /// Generic colored button with a centered label, named from that label (for example
        /// "&lt;Btn"); the click runs onClick through a registered proxy.
        /// </summary>
        private static GameObject CreateButton(Transform parent, string text, float minX, float minY, float maxX, float maxY, Color color, Action onClick)
        {
            var btnObj = new GameObject(text + "Btn");
            btnObj.transform.SetParent(parent, false);
            var rt = btnObj.AddComponent<RectTransform>();
            SetAnchors(rt, minX, minY, maxX, maxY);
            var img = btnObj.AddComponent<Image>();
            img.color = color;
            var txt = _createText(btnObj.transform, text, 20, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(txt.rectTransform, 0, 0, 1, 1);
            var btn = btnObj.AddComponent<Button>();
            var proxy = btnObj.AddComponent<ButtonActionProxy>();
            proxy.SetId(ButtonActionProxy.Register(onClick));
            btn.onClick.AddListener(new Action(proxy.Invoke));
            return btnObj;
        }

        /// <summary>
        /// Stores the prediction, highlights the chosen toggle (green for OVER, reddish for UNDER),
        /// grays the other and refreshes the payout. It has no running check; the toggles can't be
        /// clicked during a roll because the bet panel is inactive then.
        /// </summary>
        private static void SelectPrediction(string pred)
        {
            _prediction = pred;
            var overImg = _overButton.GetComponent<Image>();
            var underImg = _underButton.GetComponent<Image>();
            if (pred == "OVER")
            {
                overImg.color = new Color(0.2f, 0.6f, 0.3f);
                underImg.color = new Color(0.3f, 0.3f, 0.35f);
            }
            else
            {
                overImg.color = new Color(0.3f, 0.3f, 0.35f);
                underImg.color = new Color(0.5f, 0.3f, 0.3f);
            }
            UpdatePayoutDisplay();
        }

        /// <summary>
        /// Raises the target by one, up to 12, and is ignored during a roll. Example: moving OVER
        /// 11 to 12 shows 0.0x, and StartRoll then refuses to roll.
        /// </summary>
        private static void IncreaseTarget()
        {
            if (_gameRunning) return;
            if (_targetNumber >= 12) return;
            _targetNumber++;
            UpdateTargetDisplay();
            UpdatePayoutDisplay();
        }

        /// <summary>
        /// Lowers the target by one, down to 2, and is ignored during a roll.
        /// </summary>
        private static void DecreaseTarget()
        {
            if (_gameRunning) return;
            if (_targetNumber <= 2) return;
            _targetNumber--;
            UpdateTargetDisplay();
            UpdatePayoutDisplay();
        }

        /// <summary>
        /// Updates both target labels: the one in the display area, and the number inside the
        /// target stepper, which is found by child name.
        /// </summary>
        private static void UpdateTargetDisplay()
        {
            if (_targetText != null) _targetText.text = $"TARGET: {_targetNumber}";
            var container = _betPanel?.transform.Find("TargetContainer");
            if (container != null)
            {
                var display = container.Find("TargetDisplay");
                if (display != null)
                {
                    var textComp = display.GetComponentInChildren<Text>();
                    if (textComp != null) textComp.text = $"{_targetNumber}";
                }
            }
        }

        /// <summary>
        /// Shows the multiplier to one decimal and colors it by risk: 6x and above red, 3x up to 6x
        /// yellow, below 3x green. Example: OVER 9 shows 3.5x in yellow; a bet that can't win shows
        /// 0.0x in green.
        /// </summary>
        private static void UpdatePayoutDisplay()
        {
            float mult = GetCurrentMultiplier();
            if (_payoutText != null)
            {
                _payoutText.text = $"Payout: {mult:F1}x";
                if (mult >= 6f) _payoutText.color = COLOR_RED;
                else if (mult >= 3f) _payoutText.color = COLOR_YELLOW;
                else _payoutText.color = COLOR_GREEN;
            }
        }

        /// <summary>
        /// Starts a roll. It refuses while a roll is running, when the cached balance is below the
        /// stake, or when the bet can't win. Both dice are drawn here, so the animation in Update
        /// only decides when the result shows, not what it is.
        /// </summary>
        private static void StartRoll()
        {
            if (_gameRunning || _balance < _currentBet) return;
            float mult = GetCurrentMultiplier();
            // A zero multiplier means OVER 12 or UNDER 2, which no total can satisfy.
            if (mult <= 0f) return;

            // The stake is charged up front; CompleteRoll credits the gross payout only on a win.
            _onSpend?.Invoke(_currentBet);
            _refreshDashboard?.Invoke();

            // Both flags are set: _gameRunning locks the controls, and _isRolling drives the
            // animation in Update.
            _gameRunning = true;
            _isRolling = true;
            _rollTimer = 0f;
            _showingResult = false;
            _resultTimer = 0f;
            // A swap time of 0 makes Update show a new face on the first frame.
            _nextFaceSwap = 0f;

            // Random.Range with int arguments excludes the upper bound, so each die gives 1 to 6.
            _die1Result = UnityEngine.Random.Range(1, 7);
            _die2Result = UnityEngine.Random.Range(1, 7);

            // Hiding the bet panel keeps bet, target and prediction from changing mid-roll.
            _betPanel.SetActive(false);
            _rollingPanel.SetActive(true);

            if (_die1Glow != null) _die1Glow.SetActive(false);
            if (_die2Glow != null) _die2Glow.SetActive(false);

            if (_modalBgImage != null) _modalBgImage.color = COLOR_BG_NORMAL;
            if (_statusText != null)
            {
                _statusText.text = "Rolling...";
                _statusText.color = COLOR_YELLOW;
            }
        }

        /// <summary>
        /// Resolves the roll: it shows the real faces, clears scale and jitter, judges the bet,
        /// pays through the host, sets up the result animation and records the roll. It is called
        /// from Update when the timer runs out and from Hide when the modal closes mid-roll.
        /// </summary>
        private static void CompleteRoll()
        {
            _isRolling = false;
            _gameRunning = false;

            SetDieFace(_die1Pips, _die1Result);
            SetDieFace(_die2Pips, _die2Result);
            // Clears any leftover scale so the result animation starts from 1.
            if (_die1Container != null) _die1Container.transform.localScale = Vector3.one;
            if (_die2Container != null) _die2Container.transform.localScale = Vector3.one;
            ResetDiePositions();

            int total = _die1Result + _die2Result;
            // The comparisons are strict, so a total equal to the target loses either way.
            // Example: 4+5=9 with OVER 7 wins; 3+4=7 loses with both OVER 7 and UNDER 7.
            bool won = (_prediction == "OVER" && total > _targetNumber) ||
                       (_prediction == "UNDER" && total < _targetNumber);

            _lastWon = won;
            // Read again at this point; target and prediction can't change after StartRoll because
            // the bet panel is hidden.
            float mult = GetCurrentMultiplier();
            // Gross payout, rounded down; the stake was already taken in StartRoll. Example: 25 at
            // 2.0x pays 50, a net gain of 25, while 25 at 1.1x pays 27, a net gain of 2.
            int winAmount = won ? Mathf.FloorToInt(_currentBet * mult) : 0;
            _lastWinAmount = winAmount;

            _showingResult = true;
            _resultTimer = 0f;

            if (won)
            {
                if (_statusText != null)
                {
                    _statusText.text = $"YOU WIN!  {total} is {_prediction} {_targetNumber}!";
                    _statusText.color = COLOR_GREEN;
                }
                if (_payoutText != null)
                {
                    _payoutText.text = $"+${winAmount}  ({mult:F1}x)";
                    _payoutText.color = COLOR_GREEN;
                }
                // Starts the 0.4 s payout text pulse that Update runs.
                _pulseTimer = 0.4f;
                if (_modalBgImage != null) _modalBgImage.color = COLOR_BG_WIN;

                if (_die1Glow != null)
                {
                    _die1Glow.SetActive(true);
                    _die1GlowImage.color = new Color(0.2f, 0.9f, 0.3f, 0.3f);
                }
                if (_die2Glow != null)
                {
                    _die2Glow.SetActive(true);
                    _die2GlowImage.color = new Color(0.2f, 0.9f, 0.3f, 0.3f);
                }

                // Credits the payout to the host, then redraws its dashboard.
                _onWin?.Invoke(winAmount);
                _refreshDashboard?.Invoke();
                // The best win is compared against the gross payout.
                if (winAmount > _bestWin)
                {
                    _bestWin = winAmount;
                    if (_bestWinText != null) _bestWinText.text = $"Best: ${_bestWin:N0}";
                }
            }
            else
            {
                if (_statusText != null)
                {
                    _statusText.text = $"BUSTED!  {total} is NOT {_prediction} {_targetNumber}";
                    _statusText.color = COLOR_RED;
                }
                if (_payoutText != null)
                {
                    _payoutText.text = $"-${_currentBet}";
                    _payoutText.color = COLOR_RED;
                }
                // Starts the 0.4 s shake in Update; the pink die tint stays until ResetGame.
                _shakeTimer = 0.4f;
                if (_modalBgImage != null) _modalBgImage.color = COLOR_BG_LOSS;

                if (_die1BgImage != null) _die1BgImage.color = new Color(1f, 0.7f, 0.7f);
                if (_die2BgImage != null) _die2BgImage.color = new Color(1f, 0.7f, 0.7f);
            }

            var entry = new DiceHistoryEntry
            {
                BetAmount = _currentBet,
                Die1 = _die1Result,
                Die2 = _die2Result,
                Total = total,
                Target = _targetNumber,
                Prediction = _prediction,
                Won = won,
                Winnings = winAmount,
                Multiplier = mult
            };
            // The newest entry goes first, and trimming the tail keeps at most 20, the same limit
            // LoadStats reads back.
            _rollHistory.Insert(0, entry);
            if (_rollHistory.Count > 20) _rollHistory.RemoveAt(_rollHistory.Count - 1);
            // Saved after every roll, whether it won or lost.
            SaveStats();
        }

        /// <summary>
        /// Puts both dice back on their base boxes, undoing any jitter or shake offset; the numbers
        /// must match those in CreateDisplayArea.
        /// </summary>
        private static void ResetDiePositions()
        {
            if (_die1Container != null)
            {
                var rt = _die1Container.GetComponent<RectTransform>();
                if (rt != null) SetAnchors(rt, 0.15f, 0.32f, 0.41f, 0.86f);
            }
            if (_die2Container != null)
            {
                var rt = _die2Container.GetComponent<RectTransform>();
                if (rt != null) SetAnchors(rt, 0.59f, 0.32f, 0.85f, 0.86f);
            }
        }

        /// <summary>
        /// Returns the modal to the betting state. It clears all phase flags and timers, swaps the
        /// panels back and shows face 1 on white dice at normal scale and position. It also hides
        /// the glows, restores the background and status, re-reads the balance and refreshes the
        /// payout and bet controls.
        /// </summary>
        private static void ResetGame()
        {
            _gameRunning = false;
            _isRolling = false;
            _showingResult = false;
            _rollTimer = 0f;
            _resultTimer = 0f;
            _shakeTimer = 0f;
            _pulseTimer = 0f;

            // The panels are used here without null checks, so ResetGame only works once they are
            // built.
            _betPanel.SetActive(true);
            _rollingPanel.SetActive(false);

            SetDieFace(_die1Pips, 1);
            SetDieFace(_die2Pips, 1);
            if (_die1BgImage != null) _die1BgImage.color = COLOR_DIE_WHITE;
            if (_die2BgImage != null) _die2BgImage.color = COLOR_DIE_WHITE;
            if (_die1Container != null) _die1Container.transform.localScale = Vector3.one;
            if (_die2Container != null) _die2Container.transform.localScale = Vector3.one;
            ResetDiePositions();

            if (_die1Glow != null) _die1Glow.SetActive(false);
            if (_die2Glow != null) _die2Glow.SetActive(false);

            if (_modalBgImage != null) _modalBgImage.color = COLOR_BG_NORMAL;
            if (_statusText != null)
            {
                _statusText.text = "Pick OVER or UNDER!";
                _statusText.color = new Color(0.7f, 0.7f, 0.7f);
            }

            // Re-read so the balance shown includes the spend and any payout from the finished
            // roll.
            _balance = _getBalance?.Invoke() ?? 0f;
            if (_balanceText != null) _balanceText.text = $"Balance: ${_balance:N0}";

            UpdatePayoutDisplay();
            UpdateBetButtons();
        }

        /// <summary>
        /// Rebuilds the history list from _rollHistory. Old rows are destroyed first; Unity defers
        /// Destroy to the end of the frame, so they still count as children until then, but nothing
        /// below reads the child list.
        /// </summary>
        private static void RefreshHistoryDisplay()
        {
            if (_historyScrollContent == null) return;

            for (int i = _historyScrollContent.transform.childCount - 1; i >= 0; i--)
            {
                var child = _historyScrollContent.transform.GetChild(i);
                if (child != null) UnityEngine.Object.Destroy(child.gameObject);
            }

            // Rows are placed by hand from the top: each is 32 high with a gap of 2, starting 3
            // below the edge.
            float yPos = -3f;
            float itemH = 32f;

            // An empty history shows one placeholder line in a fixed content height of 50.
            if (_rollHistory.Count == 0)
            {
                var emptyText = _createText(_historyScrollContent.transform, "No games yet", 10, FontStyle.Italic, TextAnchor.MiddleCenter, new Color(0.4f, 0.4f, 0.4f));
                emptyText.rectTransform.anchorMin = new Vector2(0, 1);
                emptyText.rectTransform.anchorMax = new Vector2(1, 1);
                emptyText.rectTransform.pivot = new Vector2(0.5f, 1);
                emptyText.rectTransform.anchoredPosition = new Vector2(0, -20);
                emptyText.rectTransform.sizeDelta = new Vector2(0, 30);
                var contentRt2 = _historyScrollContent.GetComponent<RectTransform>();
                contentRt2.sizeDelta = new Vector2(0, 50);
                return;
            }

            foreach (var entry in _rollHistory)
            {
                var row = new GameObject("Entry");
                row.transform.SetParent(_historyScrollContent.transform, false);
                var rt = row.AddComponent<RectTransform>();
                rt.anchorMin = new Vector2(0, 1);
                rt.anchorMax = new Vector2(1, 1);
                rt.pivot = new Vector2(0.5f, 1);
                rt.anchoredPosition = new Vector2(0, yPos);
                // A width of -6 with a centered pivot trims 3 from each side of the content.
                rt.sizeDelta = new Vector2(-6, itemH);

                var rowBg = row.AddComponent<Image>();
                // Row background is tinted green for a win and red for a loss.
                rowBg.color = entry.Won ? new Color(0.1f, 0.18f, 0.1f, 0.8f) : new Color(0.18f, 0.1f, 0.1f, 0.8f);

                var detailText = _createText(row.transform, $"[{entry.Die1}+{entry.Die2}]={entry.Total}", 9, FontStyle.Bold, TextAnchor.MiddleLeft, Color.white);
                SetAnchors(detailText.rectTransform, 0.03f, 0.50f, 0.45f, 1f);

                // Wins show the gross payout, losses the stake.
                string resultText = entry.Won ? $"+${entry.Winnings}" : $"-${entry.BetAmount}";
                Color resultColor = entry.Won ? COLOR_GREEN : COLOR_RED;
                var resultTextComp = _createText(row.transform, resultText, 10, FontStyle.Bold, TextAnchor.MiddleRight, resultColor);
                SetAnchors(resultTextComp.rectTransform, 0.6f, 0.50f, 0.97f, 1f);

                var predText = _createText(row.transform, $"{entry.Prediction} {entry.Target} ({entry.Multiplier:F1}x)", 8, FontStyle.Normal, TextAnchor.MiddleLeft, new Color(0.5f, 0.5f, 0.5f));
                SetAnchors(predText.rectTransform, 0.03f, 0f, 0.97f, 0.5f);

                // Each row moves the next one down by its height plus the gap, 34 in all.
                yPos -= (itemH + 2f);
            }

            // The content height covers every row plus a margin. After n rows yPos is -3 - 34n, so
            // 20 rows give 683 + 10 = 693, which gives the ScrollRect its scroll range.
            var contentRt = _historyScrollContent.GetComponent<RectTransform>();
            contentRt.sizeDelta = new Vector2(0, Mathf.Abs(yPos) + 10);
        }

        /// <summary>
        /// Moves to the next option that fits under the credit cap; since options ascend, if the
        /// next one is too large none fits and nothing changes. Ignored during a roll.
        /// </summary>
        private static void IncreaseBet()
        {
            if (_gameRunning) return;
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

        /// <summary>
        /// Steps down one option and stops at the first (5); going down needs no cap check.
        /// </summary>
        private static void DecreaseBet()
        {
            if (_gameRunning) return;
            if (_betIndex <= 0) return;
            _betIndex--;
            _currentBet = ALL_BET_OPTIONS[_betIndex];
            UpdateBetDisplay();
            UpdateBetButtons();
        }

        private static void UpdateBetDisplay()
        {
            if (_betText != null) _betText.text = $"${_currentBet}";
        }

        /// <summary>
        /// Re-reads the balance and sets each control's enabled state and color. Down needs a lower
        /// option, up needs a higher option within the cap, and roll needs an affordable stake; all
        /// three are disabled during a roll. Example: with a cap of 100 and a bet of 100, up is
        /// disabled.
        /// </summary>
        private static void UpdateBetButtons()
        {
            _balance = _getBalance?.Invoke() ?? 0f;
            if (_balanceText != null) _balanceText.text = $"Balance: ${_balance:N0}";

            if (_betDownButton != null)
            {
                var btn = _betDownButton.GetComponent<Button>();
                var img = _betDownButton.GetComponent<Image>();
                // Down is allowed whenever a lower option exists, since lower options always fit
                // under a cap the current bet already fits.
                bool can = _betIndex > 0 && !_gameRunning;
                if (btn != null) btn.interactable = can;
                if (img != null) img.color = can ? new Color(0.6f, 0.3f, 0.3f) : new Color(0.3f, 0.3f, 0.3f);
            }

            if (_betUpButton != null)
            {
                var btn = _betUpButton.GetComponent<Button>();
                var img = _betUpButton.GetComponent<Image>();
                bool can = false;
                for (int i = _betIndex + 1; i < ALL_BET_OPTIONS.Length; i++)
                    if (ALL_BET_OPTIONS[i] <= _maxBetAmount) { can = true; break; }
                can = can && !_gameRunning;
                if (btn != null) btn.interactable = can;
                if (img != null) img.color = can ? new Color(0.3f, 0.6f, 0.3f) : new Color(0.3f, 0.3f, 0.3f);
            }

            if (_rollButton != null)
            {
                var btn = _rollButton.GetComponent<Button>();
                var img = _rollButton.GetComponent<Image>();
                bool can = _balance >= _currentBet && !_gameRunning;
                if (btn != null) btn.interactable = can;
                if (img != null) img.color = can ? new Color(0.8f, 0.6f, 0.1f) : new Color(0.4f, 0.4f, 0.4f);
                var txt = _rollButton.GetComponentInChildren<Text>();
                // The label changes only when no roll is running and the balance is below the
                // stake.
                if (txt != null) txt.text = _balance < _currentBet && !_gameRunning ? "INSUFFICIENT FUNDS" : "ROLL DICE!";
            }
        }

        /// <summary>
        /// Stretches rt over the anchor box with zero offsets, so every position is a pure fraction
        /// of the parent; all layout and animation here goes through it.
        /// </summary>
        private static void SetAnchors(RectTransform rt, float minX, float minY, float maxX, float maxY)
        {
            rt.anchorMin = new Vector2(minX, minY);
            rt.anchorMax = new Vector2(maxX, maxY);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Per-frame driver that the host must call. It moves the motes, then runs the roll phase
        /// until 2.2 s: slowing face swaps, shrinking jitter and animated dots. Then comes the
        /// result phase, with the win pulse and glow or the loss shake; the background fades after
        /// 1.5 s and betting returns at 2.5 s. CompleteRoll sets _showingResult, so the result
        /// phase starts in the same frame the roll ends.
        /// </summary>
        public static void Update()
        {
            if (!IsModalActive) return;
            float dt = Time.deltaTime;

            UpdateBackgroundParticles(dt);

            if (_isRolling)
            {
                _rollTimer += dt;

                if (_rollTimer < _rollDuration)
                {
                    float t = _rollTimer / _rollDuration;

                    // The interval grows linearly from 0.05 s to 0.30 s so the faces slow before
                    // landing; at 1.1 s (t = 0.5) a new face appears every 0.175 s.
                    float swapInterval = 0.05f + (t * 0.25f);
                    if (_rollTimer >= _nextFaceSwap)
                    {
                        _displayDie1 = UnityEngine.Random.Range(1, 7);
                        _displayDie2 = UnityEngine.Random.Range(1, 7);
                        SetDieFace(_die1Pips, _displayDie1);
                        SetDieFace(_die2Pips, _displayDie2);
                        _nextFaceSwap = _rollTimer + swapInterval;
                    }

                    // The jitter range shrinks from 0.015 to 0.003 anchor units as t goes from 0
                    // to 1, and each die gets its own random offset every frame.
                    float offsetRange = 0.015f * (1f - t * 0.8f);
                    float d1dx = UnityEngine.Random.Range(-offsetRange, offsetRange);
                    float d1dy = UnityEngine.Random.Range(-offsetRange, offsetRange);
                    float d2dx = UnityEngine.Random.Range(-offsetRange, offsetRange);
                    float d2dy = UnityEngine.Random.Range(-offsetRange, offsetRange);

                    var d1Rt = _die1Container?.GetComponent<RectTransform>();
                    if (d1Rt != null) SetAnchors(d1Rt, 0.15f + d1dx, 0.32f + d1dy, 0.41f + d1dx, 0.86f + d1dy);
                    var d2Rt = _die2Container?.GetComponent<RectTransform>();
                    if (d2Rt != null) SetAnchors(d2Rt, 0.59f + d2dx, 0.32f + d2dy, 0.85f + d2dx, 0.86f + d2dy);

                    // Three steps per second, cycling through 0 to 3 dots; at 1.5 s, 4 % 4 gives
                    // none.
                    int dots = (int)(_rollTimer * 3) % 4;
                    if (_statusText != null) _statusText.text = "Rolling" + new string('.', dots);
                }
                else
                {
                    CompleteRoll();
                }
            }

            if (_showingResult)
            {
                _resultTimer += dt;

                if (_lastWon)
                {
                    if (_resultTimer < 0.3f)
                    {
                        // A half-sine bump over 0.3 s: the scale peaks at 1.12 at 0.15 s and
                        // returns to 1 at 0.3 s, and the else branch snaps it to exactly 1
                        // afterwards.
                        float scale = 1f + 0.12f * Mathf.Sin((_resultTimer / 0.3f) * Mathf.PI);
                        if (_die1Container != null) _die1Container.transform.localScale = new Vector3(scale, scale, 1f);
                        if (_die2Container != null) _die2Container.transform.localScale = new Vector3(scale, scale, 1f);
                    }
                    else
                    {
                        if (_die1Container != null) _die1Container.transform.localScale = Vector3.one;
                        if (_die2Container != null) _die2Container.transform.localScale = Vector3.one;
                    }

                    if (_die1GlowImage != null && _die2GlowImage != null)
                    {
                        // Glow alpha swings between 0.10 and 0.40 at about 0.64 cycles per second.
                        float glow = 0.25f + 0.15f * Mathf.Sin(_resultTimer * 4f);
                        _die1GlowImage.color = new Color(0.2f, 0.9f, 0.3f, glow);
                        _die2GlowImage.color = new Color(0.2f, 0.9f, 0.3f, glow);
                    }

                    if (_pulseTimer > 0 && _payoutText != null)
                    {
                        _pulseTimer -= dt;
                        // Scale falls linearly from 1.25 to 1 as the 0.4 s pulse timer runs out;
                        // Max keeps it from dropping below 1 on the last frame.
                        float scale = 1f + 0.25f * Mathf.Max(0f, _pulseTimer / 0.4f);
                        _payoutText.transform.localScale = Vector3.one * scale;
                    }
                    else if (_payoutText != null)
                    {
                        _payoutText.transform.localScale = Vector3.one;
                    }
                }
                else
                {
                    if (_shakeTimer > 0)
                    {
                        _shakeTimer -= dt;
                        // Intensity falls from 1 to 0 over 0.4 s. Both dice share one offset, up
                        // to ±0.008 horizontally and ±0.005 vertically at full strength.
                        float intensity = _shakeTimer / 0.4f;
                        float shakeX = UnityEngine.Random.Range(-0.008f, 0.008f) * intensity;
                        float shakeY = UnityEngine.Random.Range(-0.005f, 0.005f) * intensity;

                        var d1Rt = _die1Container?.GetComponent<RectTransform>();
                        if (d1Rt != null) SetAnchors(d1Rt, 0.15f + shakeX, 0.32f + shakeY, 0.41f + shakeX, 0.86f + shakeY);
                        var d2Rt = _die2Container?.GetComponent<RectTransform>();
                        if (d2Rt != null) SetAnchors(d2Rt, 0.59f + shakeX, 0.32f + shakeY, 0.85f + shakeX, 0.86f + shakeY);

                        // Snaps back once the shake ends so the last random offset doesn't remain.
                        if (_shakeTimer <= 0) ResetDiePositions();
                    }
                }

                if (_resultTimer > 1.5f && _modalBgImage != null)
                {
                    // A lerp by dt*3 each frame moves a fraction of the remaining distance, so the
                    // tint eases toward normal rather than arriving at a fixed time.
                    _modalBgImage.color = Color.Lerp(_modalBgImage.color, COLOR_BG_NORMAL, dt * 3);
                }

                if (_resultTimer > 2.5f)
                {
                    // History is rebuilt only at reset, so the new row appears when the board
                    // returns to betting.
                    RefreshHistoryDisplay();
                    ResetGame();
                }
            }
        }

        /// <summary>
        /// Moves each mote up by its speed per second and sways it with a small sine term. A mote
        /// above 1.05 wraps to -0.05 at a new random x. Its size is recomputed from speed: 0.0066
        /// to 0.0084 wide and 1.5 times as tall.
        /// </summary>
        private static void UpdateBackgroundParticles(float dt)
        {
            if (_particles == null || _particles.Count == 0) return;
            float time = Time.time;

            for (int i = 0; i < _particles.Count; i++)
            {
                // Skips entries whose objects have been destroyed.
                if (_particles[i] == null) continue;
                var rt = _particles[i].GetComponent<RectTransform>();
                if (rt == null) continue;

                float speed = _particleSpeeds[i];
                float phase = _particlePhases[i];
                Vector2 pos = _particlePositions[i];

                float newY = pos.y + (speed * dt);
                // The sine term is added to the stored x, which is then written back, so each
                // frame's sway starts from the previous frame's x.
                float wobbleX = pos.x + Mathf.Sin(time * speed * 2f + phase) * 0.0004f;

                if (newY > 1.05f)
                {
                    newY = -0.05f;
                    wobbleX = UnityEngine.Random.Range(0.02f, 0.98f);
                }

                _particlePositions[i] = new Vector2(wobbleX, newY);

                float size = 0.006f + speed * 0.3f;
                SetAnchors(rt, wobbleX, newY, wobbleX + size, newY + size * 1.5f);
            }
        }

        /// <summary>
        /// Tears down the modal. A roll still animating is resolved first by CompleteRoll, so a
        /// stake already spent is paid if it won and is recorded. Then the flags and particle lists
        /// are cleared, the modal is destroyed and the main references are nulled, so IsModalActive
        /// turns false and Update stops.
        /// </summary>
        public static void Hide()
        {
            if (_isRolling && _gameModal != null) CompleteRoll();
            _gameRunning = false;
            _isRolling = false;
            _showingResult = false;
            // Cleared so UpdateBackgroundParticles does no work until CreateBackgroundParticles
            // refills the lists on the next Show.
            _particles.Clear();
            _particlePositions.Clear();
            _particleSpeeds.Clear();
            _particlePhases.Clear();
            if (_gameModal != null)
            {
                _gameModal.SetActive(false);
                UnityEngine.Object.Destroy(_gameModal);
                _gameModal = null;
            }
            _displayArea = null;
            _die1Container = null;
            _die2Container = null;
            _betPanel = null;
            _rollingPanel = null;
            _historyScrollContent = null;
            _die1Glow = null;
            _die2Glow = null;
        }
    }
}

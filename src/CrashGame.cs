/*
 * Runs a crash-style betting mini game inside a Unity UI modal, with all its state held in static
 * fields. Initialize stores the host's callbacks and loads saved stats, and Show builds the modal
 * using the caller's box and text factories. The host must then call Update every frame. Update
 * grows the multiplier, moves the rocket, trail and stars, and crashes the round once the
 * multiplier reaches the crash point drawn in StartGame. Money moves only through the onSpend and
 * onWin callbacks, and the balance shown is always re-read from getBalance. CashOut and Crash
 * write a history row and save stats to a per-user text file, and Update returns to the betting
 * panel 2.5 seconds later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace DradeNor
{
    /// <summary>
    /// Being static, there is one game per process: a second Show replaces the first modal, and
    /// every field below outlives Hide except those Hide nulls or clears.
    /// </summary>
    public static class CrashGame
    {
        /// <summary>
        /// Round state: idle has all three flags false, and a running round has only _gameRunning
        /// true. After CashOut, _gameRunning and _cashedOut are both true; after Crash, only
        /// _crashed is true. Update picks its branch from these flags.
        /// </summary>
        private static bool _gameRunning = false;
        private static bool _crashed = false;
        private static bool _cashedOut = false;
        /// <summary>
        /// Current payout factor, starting at 1.0 each round and grown by Update; a cash-out pays
        /// floor(bet × this).
        /// </summary>
        private static float _currentMultiplier = 1.0f;
        /// <summary>
        /// Multiplier at which the round ends, drawn in StartGame between 1.0 and 1000.
        /// </summary>
        private static float _crashPoint = 0f;
        /// <summary>
        /// Must equal ALL_BET_OPTIONS[_betIndex]; every path that changes one of them also sets the
        /// other.
        /// </summary>
        private static int _currentBet = 25;
        /// <summary>
        /// Payout of the last cash-out, the full amount including the stake.
        /// </summary>
        private static int _winnings = 0;
        /// <summary>
        /// Largest multiplier the player has cashed out at, kept as the second line of the stats
        /// file.
        /// </summary>
        private static float _highestMultiplier = 1.0f;
        private static int _bestWin = 0;
        /// <summary>
        /// Cached copy of getBalance, refreshed by Show, StartGame, CashOut, the post-round reset
        /// and UpdateBetButtons. StartGame's affordability check reads this cache rather than
        /// calling the delegate.
        /// </summary>
        private static float _balance = 0f;
        /// <summary>
        /// Seconds since launch; drives both the multiplier's acceleration and the rocket's
        /// horizontal position.
        /// </summary>
        private static float _gameTimer = 0f;
        /// <summary>
        /// Seconds since the round ended; once past 2.5 the betting panel returns.
        /// </summary>
        private static float _resetTimer = 0f;
        /// <summary>
        /// Base growth rate per second; _speedIncreaseRate adds this much more for each second of
        /// flight, so at 10 s the rate is 0.06 + 10 × 0.015 = 0.21.
        /// </summary>
        private static float _multiplierSpeed = 0.06f;
        private static float _speedIncreaseRate = 0.015f;
        
        /// <summary>
        /// Lower-left anchor of the rocket as a fraction of the graph area; each frame's old and
        /// new values span one trail segment.
        /// </summary>
        private static float _rocketX = 0f;
        private static float _rocketY = 0f;
        /// <summary>
        /// Trail pieces, oldest first; AddTrailSegment drops index 0 once there are more than 100.
        /// </summary>
        private static List<GameObject> _trailSegments = new List<GameObject>();
        /// <summary>
        /// Parallel lists: index i of _stars, _starBasePositions and _starSpeeds describe the same
        /// star, so they are filled, reset and cleared together.
        /// </summary>
        private static List<GameObject> _stars = new List<GameObject>();
        private static List<Vector2> _starBasePositions = new List<Vector2>();
        private static List<float> _starSpeeds = new List<float>();
        
        /// <summary>
        /// Ascending bet steps, and the increase logic relies on this order. Index 2 is 25,
        /// matching the defaults of _currentBet and _betIndex.
        /// </summary>
        private static readonly int[] ALL_BET_OPTIONS = { 5, 10, 25, 50, 100, 150, 200, 250 };
        private static int _betIndex = 2;
        /// <summary>
        /// Cap derived from the credit score by UpdateMaxBet. It can fall between steps (75, 125,
        /// 175), in which case the highest step below it is the largest allowed bet.
        /// </summary>
        private static int _maxBetAmount = 50;
        
        /// <summary>
        /// Newest first, at most 20 entries; CashOut and Crash insert at index 0 and drop the last
        /// entry.
        /// </summary>
        private static List<CrashHistoryEntry> _crashHistory = new List<CrashHistoryEntry>();
        
        /// <summary>
        /// Color stops used by GetMultiplierColor; green also marks winning results in the history
        /// list and the reset multiplier label.
        /// </summary>
        private static readonly Color COLOR_GREEN = new Color(0.2f, 0.8f, 0.3f);
        private static readonly Color COLOR_YELLOW = new Color(0.9f, 0.8f, 0.2f);
        private static readonly Color COLOR_ORANGE = new Color(0.95f, 0.5f, 0.1f);
        private static readonly Color COLOR_RED = new Color(0.9f, 0.2f, 0.2f);
        private static readonly Color COLOR_CRASHED = new Color(0.8f, 0.1f, 0.1f);
        private static readonly Color COLOR_CASHED_OUT = new Color(0.3f, 0.9f, 0.4f);
        private static readonly Color COLOR_CASHOUT_ACTIVE = new Color(0.2f, 0.8f, 0.3f);
        private static readonly Color COLOR_CASHOUT_DISABLED = new Color(0.3f, 0.3f, 0.3f);

        /// <summary>
        /// One finished round as stored in the stats file and drawn in the history list; losses
        /// keep Winnings and CashOutMultiplier at 0.
        /// </summary>
        private class CrashHistoryEntry
        {
            public float CrashPoint;
            public int BetAmount;
            public bool Won;
            public int Winnings;
            public float CashOutMultiplier;
        }

        /// <summary>
        /// UI references built by Show. Hide nulls the modal, containers and panels, and
        /// IsModalActive reads _gameModal to decide whether Update runs.
        /// </summary>
        private static GameObject _gameModal;
        private static GameObject _graphContainer;
        private static GameObject _rocket;
        private static GameObject _trailContainer;
        private static Text _multiplierText;
        private static Text _statusText;
        private static Text _betAmountText;
        private static Text _balanceText;
        private static Text _potentialWinText;
        private static Text _bestWinText;
        private static Text _betText;
        private static Text _creditLimitText;
        private static GameObject _cashOutButton;
        private static Image _cashOutButtonImage;
        private static Text _cashOutButtonText;
        private static GameObject _betPanel;
        private static GameObject _playingPanel;
        private static GameObject _launchButton;
        private static GameObject _betUpButton;
        private static GameObject _betDownButton;
        
        private static GameObject _historyScrollContent;

        /// <summary>
        /// Host callbacks from Initialize. onSpend takes the stake at launch and onWin pays the
        /// full payout at cash-out. getBalance and getCreditScore are read back each time rather
        /// than tracked here.
        /// </summary>
        private static Action<int> _onWin;
        private static Action<int> _onSpend;
        private static Func<float> _getBalance;
        private static Func<int> _getCreditScore;
        private static Action _onClose;
        private static Action _refreshDashboard;
        /// <summary>
        /// Name used with AccountPaths to build the per-user stats file path.
        /// </summary>
        private static string _currentUser;
        private static Font _font;
        
        /// <summary>
        /// Factories supplied to Show for the modal box and every text label; _createText must be
        /// set before any Create method runs.
        /// </summary>
        private static Func<Transform, Vector2, Vector2, GameObject> _createBox;
        private static Func<Transform, string, int, FontStyle, TextAnchor, Color, Text> _createText;
        
        /// <summary>
        /// False once Hide has nulled the modal or if the modal object is inactive, which stops
        /// Update entirely.
        /// </summary>
        public static bool IsModalActive => _gameModal != null && _gameModal.activeSelf;

        /// <summary>
        /// Must run before Show. It stores the user and callbacks, then loads stats before
        /// UpdateMaxBet, so a saved bet larger than the current credit cap is lowered at once.
        /// </summary>
        public static void Initialize(string user, Font font, Action<int> onWin, Action<int> onSpend,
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
        /// Best single payout, stake included, from the loaded file or from this session.
        /// </summary>
        public static int GetBestWin() => _bestWin;

        /// <summary>
        /// Maps the credit score to a bet cap in tiers, then lowers the bet if it no longer fits.
        /// Example: a score of 620 gives a cap of 125. A bet of 150 is above that cap, so the loop
        /// walks down from 250 and stops at 100, which is index 4.
        /// </summary>
        private static void UpdateMaxBet()
        {
            // With no score delegate the score counts as 0, giving the lowest cap of 50.
            int creditScore = _getCreditScore?.Invoke() ?? 0;
            
            if (creditScore >= 850) _maxBetAmount = 250;
            else if (creditScore >= 800) _maxBetAmount = 200;
            else if (creditScore >= 750) _maxBetAmount = 175;
            else if (creditScore >= 700) _maxBetAmount = 150;
            else if (creditScore >= 600) _maxBetAmount = 125;
            else if (creditScore >= 500) _maxBetAmount = 100;
            else if (creditScore >= 300) _maxBetAmount = 75;
            else _maxBetAmount = 50;
            
            // Only lowers the bet; a bet already within the cap is kept even if the cap rose. The
            // smallest step, 5, is below every cap, so the loop always finds a step.
            if (_currentBet > _maxBetAmount)
            {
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
            try
            {
                string target = AccountPaths.UserDir(_currentUser);
                string path = AccountPaths.GameFile(target, "crash_stats.txt");
                
                // Reset first so a missing or short file leaves default stats rather than values
                // from an earlier user. The bet index is not reset here, so without a file the
                // current bet stays.
                _bestWin = 0;
                _highestMultiplier = 1.0f;
                _crashHistory.Clear();
                if (System.IO.File.Exists(path))
                {
                    string[] lines = System.IO.File.ReadAllLines(path);
                    // A failed TryParse writes 0 to its out target. A corrupt first line therefore
                    // yields a best win of 0, and a corrupt third line yields bet index 0, which
                    // selects $5.
                    if (lines.Length >= 1) int.TryParse(lines[0], out _bestWin);
                    if (lines.Length >= 2) float.TryParse(lines[1], out _highestMultiplier);
                    if (lines.Length >= 3) int.TryParse(lines[2], out _betIndex);
                    // The clamp keeps a saved index in range, so 9 becomes 7 ($250); UpdateMaxBet
                    // may still lower the bet afterwards in Initialize.
                    _betIndex = Mathf.Clamp(_betIndex, 0, ALL_BET_OPTIONS.Length - 1);
                    _currentBet = ALL_BET_OPTIONS[_betIndex];
                    
                    _crashHistory.Clear();
                    // History rows start at the fourth line, and reading stops at 20 entries to
                    // match the in-memory cap.
                    for (int i = 3; i < lines.Length && _crashHistory.Count < 20; i++)
                    {
                        // Row format is crash|bet|won|winnings|cashout, with won written as 1 or
                        // 0; rows with fewer than five fields are skipped.
                        string[] parts = lines[i].Split('|');
                        if (parts.Length >= 5)
                        {
                            CrashHistoryEntry entry = new CrashHistoryEntry();
                            float.TryParse(parts[0], out entry.CrashPoint);
                            int.TryParse(parts[1], out entry.BetAmount);
                            entry.Won = parts[2] == "1";
                            int.TryParse(parts[3], out entry.Winnings);
                            float.TryParse(parts[4], out entry.CashOutMultiplier);
                            _crashHistory.Add(entry);
                        }
                    }
                }
            }
            catch (Exception ex) { DabLogger.Minor(DabLogger.LogModule.GAMES, $"[CrashGame] Failed to load stats: {ex.Message}"); }
        }

        /// <summary>
        /// Writes the layout LoadStats reads, with floats to two decimals, rewriting the whole file
        /// after each CashOut or Crash. Failures are only logged.
        /// </summary>
        private static void SaveStats()
        {
            try
            {
                string target = AccountPaths.UserDir(_currentUser);
                string path = AccountPaths.GameFile(target, "crash_stats.txt");
                List<string> lines = new List<string> { _bestWin.ToString(), _highestMultiplier.ToString("F2"), _betIndex.ToString() };
                // History is written newest first, the order _crashHistory keeps, so a reload
                // restores the same list.
                foreach (var entry in _crashHistory)
                    lines.Add($"{entry.CrashPoint:F2}|{entry.BetAmount}|{(entry.Won ? "1" : "0")}|{entry.Winnings}|{entry.CashOutMultiplier:F2}");
                System.IO.File.WriteAllLines(path, lines);
            }
            catch (Exception ex) { DabLogger.Minor(DabLogger.LogModule.GAMES, $"[CrashGame] Failed to save stats: {ex.Message}"); }
        }

        /// <summary>
        /// Builds the modal under parent. The bet cap and balance are recomputed first because they
        /// feed the labels created below.
        /// </summary>
        public static void Show(Transform parent, Font font,
            Func<Transform, Vector2, Vector2, GameObject> createBox,
            Func<Transform, string, int, FontStyle, TextAnchor, Color, Text> createText)
        {
            // A modal left from an earlier Show is destroyed so only one exists; Unity carries out
            // the destroy at the end of the frame.
            if (_gameModal != null)
                GameObject.Destroy(_gameModal);
                
            UpdateMaxBet();
            _balance = _getBalance?.Invoke() ?? 0f;

            _createBox = createBox;
            _createText = createText;

            // Anchors span 80% of the parent's width and 94% of its height.
            _gameModal = createBox(parent, new Vector2(0.1f, 0.03f), new Vector2(0.9f, 0.97f));
            _gameModal.name = "CrashGameModal";

            // The background is tinted only if the box factory added an Image.
            var bg = _gameModal.GetComponent<Image>();
            if (bg != null) bg.color = new Color(0.08f, 0.06f, 0.12f, 1f);

            // Order matters. The graph area creates the stars and the balance and best-win labels,
            // the bet panel creates the buttons UpdateBetButtons styles, and the playing panel
            // creates the history content RefreshHistoryDisplay fills. ResetGameState then
            // re-scatters the new stars and resets the labels.
            CreateCloseButton();
            CreateGraphArea();
            CreateBetPanel();
            CreatePlayingPanel();
            RefreshHistoryDisplay();
            UpdateBetButtons();
            ResetGameState();

            DabLogger.Info(DabLogger.LogModule.GAMES, "[CrashGame] Modal opened with moving stars");
        }
        
        /// <summary>
        /// Adds a 40×40 red button pinned 10 px inside the top-right corner. Its registered action
        /// runs Hide before the host's onClose, so the modal is already gone when the host reacts.
        /// </summary>
        private static void CreateCloseButton()
        {
            var closeBtn = new GameObject("CloseBtn"); closeBtn.transform.SetParent(_gameModal.transform, false);
            RectTransform cr = closeBtn.AddComponent<RectTransform>(); cr.anchorMin = new Vector2(1, 1); cr.anchorMax = new Vector2(1, 1); cr.pivot = new Vector2(1, 1); cr.sizeDelta = new Vector2(40, 40); cr.anchoredPosition = new Vector2(-10, -10);
            closeBtn.AddComponent<Image>().color = new Color(0.8f, 0.2f, 0.2f);
            Button cb = closeBtn.AddComponent<Button>(); 
            var closeProxy = closeBtn.AddComponent<ButtonActionProxy>(); closeProxy.SetId(ButtonActionProxy.Register(() => { Hide(); _onClose?.Invoke(); })); cb.onClick.AddListener(closeProxy.Invoke);
            Text closeText = _createText(closeBtn.transform, "X", 20, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            closeText.rectTransform.anchorMin = Vector2.zero; closeText.rectTransform.anchorMax = Vector2.one; closeText.rectTransform.offsetMin = Vector2.zero; closeText.rectTransform.offsetMax = Vector2.zero;
        }
        
        /// <summary>
        /// Builds the flight area in the upper part of the modal. Siblings draw in creation order:
        /// stars sit behind the ground, launch pad, trail and rocket, and the multiplier and status
        /// text draw last, over the rocket.
        /// </summary>
        private static void CreateGraphArea()
        {
            _graphContainer = new GameObject("GraphContainer"); _graphContainer.transform.SetParent(_gameModal.transform, false);
            RectTransform gr = _graphContainer.AddComponent<RectTransform>();
            SetAnchors(gr, 0.02f, 0.35f, 0.98f, 0.90f);
            Image graphBg = _graphContainer.AddComponent<Image>(); graphBg.color = new Color(0.02f, 0.03f, 0.08f, 1f);
            
            // Clearing first keeps the three star lists parallel when the area is rebuilt.
            _stars.Clear();
            _starBasePositions.Clear();
            _starSpeeds.Clear();
            
            for (int i = 0; i < 35; i++)
            {
                GameObject star = new GameObject($"Star_{i}");
                star.transform.SetParent(_graphContainer.transform, false);
                
                RectTransform starRT = star.AddComponent<RectTransform>();
                
                float baseX = UnityEngine.Random.Range(0.02f, 0.98f);
                // Stars start above 0.15 so they stay clear of the ground strip, which covers the
                // bottom 8%.
                float baseY = UnityEngine.Random.Range(0.15f, 0.98f);
                
                // Each star is a tiny rectangle 0.004 wide and 0.008 tall in anchor units.
                SetAnchors(starRT, baseX, baseY, baseX + 0.004f, baseY + 0.008f);
                
                float brightness = UnityEngine.Random.Range(0.3f, 0.8f);
                Image starImage = star.AddComponent<Image>();
                starImage.color = new Color(brightness, brightness, brightness * 1.1f, UnityEngine.Random.Range(0.4f, 0.9f));
                
                _stars.Add(star);
                _starBasePositions.Add(new Vector2(baseX, baseY));
                
                // Three speed bands give a sense of depth. Indices 0–11 move fastest (0.8–1.2),
                // 12–23 are in the middle (0.4–0.8), and 24–34 are slowest (0.2–0.5).
                float speed;
                if (i < 12)
                    speed = UnityEngine.Random.Range(0.8f, 1.2f);
                else if (i < 24)
                    speed = UnityEngine.Random.Range(0.4f, 0.8f);
                else
                    speed = UnityEngine.Random.Range(0.2f, 0.5f);
                    
                _starSpeeds.Add(speed);
            }
            
            GameObject ground = new GameObject("Ground"); ground.transform.SetParent(_graphContainer.transform, false);
            RectTransform gr2 = ground.AddComponent<RectTransform>(); SetAnchors(gr2, 0f, 0f, 1f, 0.08f);
            Image groundImg = ground.AddComponent<Image>(); groundImg.color = new Color(0.12f, 0.18f, 0.12f, 1f);
            
            GameObject launchPad = new GameObject("LaunchPad"); launchPad.transform.SetParent(_graphContainer.transform, false);
            RectTransform lpr = launchPad.AddComponent<RectTransform>(); SetAnchors(lpr, 0.03f, 0.06f, 0.08f, 0.08f);
            Image lpImg = launchPad.AddComponent<Image>(); lpImg.color = new Color(0.4f, 0.4f, 0.4f, 1f);
            
            // A full-size container lets trail segments use the same anchor coordinates as the
            // rocket. It is created before the rocket so the rocket draws on top of the trail.
            _trailContainer = new GameObject("TrailContainer"); _trailContainer.transform.SetParent(_graphContainer.transform, false);
            RectTransform trr = _trailContainer.AddComponent<RectTransform>(); SetAnchors(trr, 0f, 0f, 1f, 1f);
            
            _rocket = new GameObject("Rocket"); _rocket.transform.SetParent(_graphContainer.transform, false);
            // The start rectangle is 0.05 wide and 0.10 tall. Update and ResetGameState use the
            // same box, with _rocketX/_rocketY as its lower-left corner.
            RectTransform rr = _rocket.AddComponent<RectTransform>(); SetAnchors(rr, 0.05f, 0.10f, 0.10f, 0.20f);
            Image rocketImg = _rocket.AddComponent<Image>(); rocketImg.color = new Color(0.9f, 0.9f, 0.95f, 1f);
            
            // Flames sit on the rocket's left 30% and the nose cone on its right, so the rocket
            // points along +x, its direction of travel.
            GameObject flames = new GameObject("Flames"); flames.transform.SetParent(_rocket.transform, false);
            RectTransform fr = flames.AddComponent<RectTransform>(); SetAnchors(fr, 0f, 0.2f, 0.3f, 0.8f);
            Image flameImg = flames.AddComponent<Image>(); flameImg.color = new Color(1f, 0.5f, 0.1f, 0.9f);
            
            GameObject rocketStripe = new GameObject("Stripe"); rocketStripe.transform.SetParent(_rocket.transform, false);
            RectTransform rs = rocketStripe.AddComponent<RectTransform>(); SetAnchors(rs, 0.2f, 0.45f, 0.8f, 0.55f);
            Image stripeImg = rocketStripe.AddComponent<Image>(); stripeImg.color = new Color(0.8f, 0.2f, 0.2f, 1f);
            
            GameObject rocketTip = new GameObject("NoseCone"); rocketTip.transform.SetParent(_rocket.transform, false);
            RectTransform rt = rocketTip.AddComponent<RectTransform>(); SetAnchors(rt, 0.70f, 0.30f, 0.95f, 0.70f);
            Image tipImg = rocketTip.AddComponent<Image>(); tipImg.color = new Color(0.7f, 0.7f, 0.8f, 1f);
            
            GameObject multiplierContainer = new GameObject("MultiplierContainer"); multiplierContainer.transform.SetParent(_graphContainer.transform, false);
            RectTransform mr = multiplierContainer.AddComponent<RectTransform>(); SetAnchors(mr, 0.35f, 0.5f, 0.65f, 0.7f);
            // The label fills its container so it stays centred over the graph while Update scales
            // it.
            _multiplierText = _createText(multiplierContainer.transform, "1.00x", 48, FontStyle.Bold, TextAnchor.MiddleCenter, COLOR_GREEN);
            _multiplierText.rectTransform.anchorMin = Vector2.zero; _multiplierText.rectTransform.anchorMax = Vector2.one; _multiplierText.rectTransform.offsetMin = Vector2.zero; _multiplierText.rectTransform.offsetMax = Vector2.zero;
            
            GameObject statusContainer = new GameObject("StatusContainer"); statusContainer.transform.SetParent(_graphContainer.transform, false);
            RectTransform str = statusContainer.AddComponent<RectTransform>(); SetAnchors(str, 0.35f, 0.35f, 0.65f, 0.45f);
            _statusText = _createText(statusContainer.transform, "Place your bet!", 16, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.6f, 0.6f, 0.6f));
            _statusText.rectTransform.anchorMin = Vector2.zero; _statusText.rectTransform.anchorMax = Vector2.one; _statusText.rectTransform.offsetMin = Vector2.zero; _statusText.rectTransform.offsetMax = Vector2.zero;
            
            // The best-win and balance labels are children of the modal, not of the graph, and sit
            // in the top strip above it.
            _bestWinText = _createText(_gameModal.transform, $"Best: ${_bestWin}", 12, FontStyle.Normal, TextAnchor.MiddleRight, new Color(0.7f, 0.7f, 0.3f));
            _bestWinText.rectTransform.anchorMin = new Vector2(0.82f, 0.92f); _bestWinText.rectTransform.anchorMax = new Vector2(0.94f, 0.98f); _bestWinText.rectTransform.offsetMin = Vector2.zero; _bestWinText.rectTransform.offsetMax = Vector2.zero;
            
            _balanceText = _createText(_gameModal.transform, $"Balance: ${_balance:N0}", 12, FontStyle.Normal, TextAnchor.MiddleLeft, Color.white);
            _balanceText.rectTransform.anchorMin = new Vector2(0.02f, 0.92f); _balanceText.rectTransform.anchorMax = new Vector2(0.18f, 0.98f); _balanceText.rectTransform.offsetMin = Vector2.zero; _balanceText.rectTransform.offsetMax = Vector2.zero;
        }
        
        /// <summary>
        /// Scrolls stars leftward while a round runs; when idle or ended they hold still. Each
        /// frame moves a star by deltaTime × 0.05 × speed, so a speed-1 star crosses the full width
        /// in about 20 seconds.
        /// </summary>
        private static void UpdateMovingStars()
        {
            if (_stars == null || _stars.Count == 0 || !_gameRunning)
                return;
            
            float timeOffset = Time.deltaTime * 0.05f;
            
            for (int i = 0; i < _stars.Count; i++)
            {
                if (_stars[i] == null) continue;
                
                RectTransform starRT = _stars[i].GetComponent<RectTransform>();
                if (starRT == null) continue;
                
                Vector2 basePos = _starBasePositions[i];
                float speed = _starSpeeds[i];
                
                // The offset is based on the time since the last frame and is subtracted from a
                // base that is updated every frame, so each star drifts at a steady speed.
                float currentX = basePos.x - (timeOffset * speed);
                
                // Once a star passes -0.1 it wraps to the right edge. Example: -0.1001 % 1.2 is
                // -0.1001, so the star lands at 0.9999.
                if (currentX < -0.1f)
                {
                    currentX = 1.1f + (currentX % 1.2f);
                    _starBasePositions[i] = new Vector2(currentX, basePos.y);
                }
                else
                {
                    _starBasePositions[i] = new Vector2(currentX, basePos.y);
                }
                
                // A vertical bob of ±0.005 is added to the stored y, which is never changed, so
                // the bob does not accumulate.
                float yOffset = Mathf.Sin(_gameTimer * speed) * 0.005f;
                float currentY = basePos.y + yOffset;
                
                SetAnchors(starRT, currentX, currentY, currentX + 0.004f, currentY + 0.008f);
            }
        }
        
        /// <summary>
        /// Holds the betting controls in the lower-left quarter. This panel and the playing panel
        /// share the same anchors, and StartGame and Update switch which one is active.
        /// </summary>
        private static void CreateBetPanel()
        {
            _betPanel = new GameObject("BetPanel"); _betPanel.transform.SetParent(_gameModal.transform, false);
            RectTransform betPanelRT = _betPanel.AddComponent<RectTransform>();
            SetAnchors(betPanelRT, 0.02f, 0.02f, 0.5f, 0.32f);
            
            Text betLabel = _createText(_betPanel.transform, "BET AMOUNT", 14, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            betLabel.rectTransform.anchorMin = new Vector2(0.02f, 0.75f); betLabel.rectTransform.anchorMax = new Vector2(0.98f, 0.95f); betLabel.rectTransform.offsetMin = Vector2.zero; betLabel.rectTransform.offsetMax = Vector2.zero;
            
            GameObject betContainer = new GameObject("BetContainer"); betContainer.transform.SetParent(_betPanel.transform, false);
            RectTransform bcr = betContainer.AddComponent<RectTransform>(); SetAnchors(bcr, 0.05f, 0.45f, 0.95f, 0.7f);
            
            // Each button's click goes through a ButtonActionProxy whose Invoke is the listener.
            // The target action (DecreaseBet, IncreaseBet or StartGame) is registered once here.
            _betDownButton = new GameObject("BetDownButton"); _betDownButton.transform.SetParent(betContainer.transform, false);
            RectTransform bdb = _betDownButton.AddComponent<RectTransform>(); SetAnchors(bdb, 0f, 0f, 0.25f, 1f);
            Image down1 = _betDownButton.AddComponent<Image>(); down1.color = new Color(0.6f, 0.3f, 0.3f);
            Text downLabel1 = _createText(_betDownButton.transform, "<", 20, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            downLabel1.rectTransform.anchorMin = Vector2.zero; downLabel1.rectTransform.anchorMax = Vector2.one; downLabel1.rectTransform.offsetMin = Vector2.zero; downLabel1.rectTransform.offsetMax = Vector2.zero;
            Button downBtn1 = _betDownButton.AddComponent<Button>() as Button; var proxy1 = _betDownButton.AddComponent<ButtonActionProxy>(); proxy1.SetId(ButtonActionProxy.Register(DecreaseBet)); downBtn1.onClick.AddListener(proxy1.Invoke);
            
            GameObject betDisplay = new GameObject("BetDisplay"); betDisplay.transform.SetParent(betContainer.transform, false);
            RectTransform bdr = betDisplay.AddComponent<RectTransform>(); SetAnchors(bdr, 0.25f, 0f, 0.75f, 1f);
            Image betDisplayImg = betDisplay.AddComponent<Image>(); betDisplayImg.color = new Color(0.1f, 0.1f, 0.15f, 1f);
            _betText = _createText(betDisplay.transform, $"${_currentBet}", 16, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            _betText.rectTransform.anchorMin = Vector2.zero; _betText.rectTransform.anchorMax = Vector2.one; _betText.rectTransform.offsetMin = Vector2.zero; _betText.rectTransform.offsetMax = Vector2.zero;
            
            _betUpButton = new GameObject("BetUpButton"); _betUpButton.transform.SetParent(betContainer.transform, false);
            RectTransform bub = _betUpButton.AddComponent<RectTransform>(); SetAnchors(bub, 0.75f, 0f, 1f, 1f);
            Image up1 = _betUpButton.AddComponent<Image>(); up1.color = new Color(0.3f, 0.6f, 0.3f);
            Text upLabel1 = _createText(_betUpButton.transform, ">", 20, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            upLabel1.rectTransform.anchorMin = Vector2.zero; upLabel1.rectTransform.anchorMax = Vector2.one; upLabel1.rectTransform.offsetMin = Vector2.zero; upLabel1.rectTransform.offsetMax = Vector2.zero;
            Button upBtn1 = _betUpButton.AddComponent<Button>() as Button; var proxy2 = _betUpButton.AddComponent<ButtonActionProxy>(); proxy2.SetId(ButtonActionProxy.Register(IncreaseBet)); upBtn1.onClick.AddListener(proxy2.Invoke);
            
            GameObject creditContainer = new GameObject("CreditContainer"); creditContainer.transform.SetParent(_betPanel.transform, false);
            RectTransform ccr = creditContainer.AddComponent<RectTransform>(); SetAnchors(ccr, 0.05f, 0.3f, 0.95f, 0.4f);
            // The credit score and cap are written once; the label only changes when Show rebuilds
            // the panel.
            int creditScore = _getCreditScore?.Invoke() ?? 0;
            _creditLimitText = _createText(creditContainer.transform, $"Credit: {creditScore} | Max: ${_maxBetAmount}", 9, FontStyle.Italic, TextAnchor.MiddleLeft, new Color(0.4f, 0.4f, 0.4f));
            _creditLimitText.rectTransform.anchorMin = Vector2.zero; _creditLimitText.rectTransform.anchorMax = Vector2.one; _creditLimitText.rectTransform.offsetMin = Vector2.zero; _creditLimitText.rectTransform.offsetMax = Vector2.zero;
            
            _launchButton = new GameObject("LaunchButton"); _launchButton.transform.SetParent(_betPanel.transform, false);
            RectTransform lbr = _launchButton.AddComponent<RectTransform>(); SetAnchors(lbr, 0.05f, 0.05f, 0.95f, 0.25f);
            Image lbImg = _launchButton.AddComponent<Image>(); lbImg.color = new Color(0.8f, 0.6f, 0.1f);
            Text lbLabel = _createText(_launchButton.transform, "LAUNCH", 16, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            lbLabel.rectTransform.anchorMin = Vector2.zero; lbLabel.rectTransform.anchorMax = Vector2.one; lbLabel.rectTransform.offsetMin = Vector2.zero; lbLabel.rectTransform.offsetMax = Vector2.zero;
            Button lbBtn = _launchButton.AddComponent<Button>() as Button; var proxy3 = _launchButton.AddComponent<ButtonActionProxy>(); proxy3.SetId(ButtonActionProxy.Register(StartGame)); lbBtn.onClick.AddListener(proxy3.Invoke);
        }
        
        /// <summary>
        /// Builds the in-round panel, hidden until launch, with the stake, potential payout and
        /// cash-out button. It also builds the history list on the right, which stays visible in
        /// both phases.
        /// </summary>
        private static void CreatePlayingPanel()
        {
            _playingPanel = new GameObject("PlayingPanel"); _playingPanel.transform.SetParent(_gameModal.transform, false);
            RectTransform ppr = _playingPanel.AddComponent<RectTransform>();
            SetAnchors(ppr, 0.02f, 0.02f, 0.5f, 0.32f);
            _playingPanel.SetActive(false);
            
            _betAmountText = _createText(_playingPanel.transform, $"Bet: ${_currentBet}", 12, FontStyle.Normal, TextAnchor.MiddleLeft, Color.white);
            _betAmountText.rectTransform.anchorMin = new Vector2(0.05f, 0.7f); _betAmountText.rectTransform.anchorMax = new Vector2(0.50f, 0.9f); _betAmountText.rectTransform.offsetMin = Vector2.zero; _betAmountText.rectTransform.offsetMax = Vector2.zero;
            
            _potentialWinText = _createText(_playingPanel.transform, $"Potential: ${_currentBet}", 12, FontStyle.Normal, TextAnchor.MiddleLeft, Color.white);
            _potentialWinText.rectTransform.anchorMin = new Vector2(0.05f, 0.5f); _potentialWinText.rectTransform.anchorMax = new Vector2(0.50f, 0.7f); _potentialWinText.rectTransform.offsetMin = Vector2.zero; _potentialWinText.rectTransform.offsetMax = Vector2.zero;
            
            _cashOutButton = new GameObject("CashOutButton"); _cashOutButton.transform.SetParent(_playingPanel.transform, false);
            RectTransform cor = _cashOutButton.AddComponent<RectTransform>();
            SetAnchors(cor, 0.55f, 0.1f, 0.95f, 0.9f);
            _cashOutButtonImage = _cashOutButton.AddComponent<Image>();
            _cashOutButtonImage.color = COLOR_CASHOUT_ACTIVE;
            _cashOutButtonText = _createText(_cashOutButton.transform, $"CASH OUT\n${_currentBet}", 14, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            _cashOutButtonText.rectTransform.anchorMin = Vector2.zero; _cashOutButtonText.rectTransform.anchorMax = Vector2.one; _cashOutButtonText.rectTransform.offsetMin = Vector2.zero; _cashOutButtonText.rectTransform.offsetMax = Vector2.zero;
            Button coBtn = _cashOutButton.AddComponent<Button>() as Button;
            var coProxy = _cashOutButton.AddComponent<ButtonActionProxy>(); coProxy.SetId(ButtonActionProxy.Register(CashOut)); coBtn.onClick.AddListener(coProxy.Invoke);

            GameObject historyContainer = new GameObject("HistoryContainer"); historyContainer.transform.SetParent(_gameModal.transform, false);
            RectTransform hcr = historyContainer.AddComponent<RectTransform>();
            SetAnchors(hcr, 0.52f, 0.02f, 0.98f, 0.32f);
            Image hcImg = historyContainer.AddComponent<Image>(); hcImg.color = new Color(0.08f, 0.08f, 0.1f, 1f);
            // The Mask clips history rows to the container, and the container's own Image stays
            // visible as the list background.
            var mask = historyContainer.AddComponent<Mask>();
            mask.showMaskGraphic = true;
            Text historyLabel = _createText(historyContainer.transform, "GAME HISTORY", 12, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.7f, 0.7f, 0.7f));
            historyLabel.rectTransform.anchorMin = new Vector2(0.02f, 0.9f); historyLabel.rectTransform.anchorMax = new Vector2(0.98f, 1f); historyLabel.rectTransform.offsetMin = Vector2.zero; historyLabel.rectTransform.offsetMax = Vector2.zero;
            
            // Scrolling is vertical only and clamped. The content grows downward from the top
            // because its pivot and anchors sit at the top edge.
            var scrollRect = historyContainer.AddComponent<ScrollRect>();
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.scrollSensitivity = 15;
            
            _historyScrollContent = new GameObject("HistoryContent");
            _historyScrollContent.transform.SetParent(historyContainer.transform, false);
            RectTransform scrollContentRT = _historyScrollContent.AddComponent<RectTransform>();
            scrollContentRT.anchorMin = new Vector2(0, 1);
            scrollContentRT.anchorMax = new Vector2(1, 1);
            scrollContentRT.pivot = new Vector2(0.5f, 1);
            scrollContentRT.anchoredPosition = Vector2.zero;
            
            // RefreshHistoryDisplay later sets the content height to fit the rows, which gives the
            // ScrollRect its range.
            scrollRect.content = scrollContentRT;
        }
        
        /// <summary>
        /// Moves to the next step that fits the cap. Because steps ascend, if the next one is above
        /// the cap, none after it fit either. Example: with a cap of 75 at $50, $100 is too high,
        /// so nothing changes.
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
                    break;
                }
            }
        }
        
        /// <summary>
        /// Lower steps are always within the cap, so only index 0 stops the decrease. Balance is
        /// not checked here; UpdateBetButtons disables launch when the bet exceeds the balance.
        /// </summary>
        private static void DecreaseBet()
        {
            if (_gameRunning) return;
            
            if (_betIndex > 0)
            {
                _betIndex--;
                _currentBet = ALL_BET_OPTIONS[_betIndex];
                UpdateBetDisplay();
                UpdateBetButtons();
            }
        }
        
        /// <summary>
        /// Updates only the bet panel's label; the playing panel's labels are set at launch.
        /// </summary>
        private static void UpdateBetDisplay()
        {
            if (_betText != null)
                _betText.text = $"${_currentBet}";
        }
        
        /// <summary>
        /// Re-reads the balance and sets the enabled state and grey tint of all three betting
        /// buttons. Call it after any change to the bet, cap, balance or running state.
        /// </summary>
        private static void UpdateBetButtons()
        {
            _balance = _getBalance?.Invoke() ?? 0f;
            
            if (_balanceText != null)
                _balanceText.text = $"Balance: ${_balance:N0}";
            
            if (_betDownButton != null)
            {
                var downBtn = _betDownButton.GetComponent<Button>();
                var downImg = _betDownButton.GetComponent<Image>();
                bool canDecrease = _betIndex > 0 && !_gameRunning;
                
                if (downBtn != null) downBtn.interactable = canDecrease;
                if (downImg != null) downImg.color = canDecrease ? new Color(0.6f, 0.3f, 0.3f) : new Color(0.3f, 0.3f, 0.3f);
            }
            
            if (_betUpButton != null)
            {
                var upBtn = _betUpButton.GetComponent<Button>();
                var upImg = _betUpButton.GetComponent<Image>();
                
                // Uses the same scan as IncreaseBet, so the up button is enabled exactly when a
                // click would change the bet.
                bool canIncrease = false;
                for (int i = _betIndex + 1; i < ALL_BET_OPTIONS.Length; i++)
                {
                    if (ALL_BET_OPTIONS[i] <= _maxBetAmount)
                    {
                        canIncrease = true;
                        break;
                    }
                }
                
                canIncrease = canIncrease && !_gameRunning;
                
                if (upBtn != null) upBtn.interactable = canIncrease;
                if (upImg != null) upImg.color = canIncrease ? new Color(0.3f, 0.6f, 0.3f) : new Color(0.3f, 0.3f, 0.3f);
            }
            
            if (_launchButton != null)
            {
                var launchBtn = _launchButton.GetComponent<Button>();
                var launchImg = _launchButton.GetComponent<Image>();
                // Launch needs the cached balance to cover the stake; a balance of 24.5 with a $25
                // bet shows INSUFFICIENT FUNDS.
                bool canLaunch = _balance >= _currentBet && !_gameRunning;
                
                if (launchBtn != null) launchBtn.interactable = canLaunch;
                if (launchImg != null) launchImg.color = canLaunch ? new Color(0.8f, 0.6f, 0.1f) : new Color(0.4f, 0.4f, 0.4f);
                
                var launchText = _launchButton.GetComponentInChildren<Text>();
                if (launchText != null)
                {
                    if (_balance < _currentBet && !_gameRunning)
                        launchText.text = "INSUFFICIENT FUNDS";
                    else if (_gameRunning)
                        launchText.text = "LAUNCHING...";
                    else
                        launchText.text = "LAUNCH";
                }
            }
        }

        /// <summary>
        /// Returns the graph and labels to the pre-launch look without touching panels, balance or
        /// history, so callers switch panels themselves. The rocket is shown again because Crash
        /// hides it.
        /// </summary>
        private static void ResetGameState()
        {
            _gameRunning = false;
            _crashed = false;
            _cashedOut = false;
            _currentMultiplier = 1.0f;
            _gameTimer = 0f;
            _resetTimer = 0f;
            _rocketX = 0.05f;
            _rocketY = 0.10f;
            
            ClearTrail();
            ResetStarPositions();
            
            if (_rocket != null)
            {
                var rr = _rocket.GetComponent<RectTransform>();
                if (rr != null) SetAnchors(rr, 0.05f, 0.10f, 0.10f, 0.20f);
                _rocket.SetActive(true);
            }
            
            if (_multiplierText != null) 
            { 
                _multiplierText.text = "1.00x"; 
                _multiplierText.color = COLOR_GREEN;
                _multiplierText.transform.localScale = Vector3.one;
            }
            if (_statusText != null) 
            { 
                _statusText.text = "Place your bet!"; 
                _statusText.color = new Color(0.6f, 0.6f, 0.6f);
            }
            
            if (_cashOutButtonImage != null) _cashOutButtonImage.color = COLOR_CASHOUT_ACTIVE;
            if (_cashOutButtonText != null) _cashOutButtonText.text = $"CASH OUT\n${_currentBet}";
        }
        
        /// <summary>
        /// Scatters every star to a fresh random spot in the same ranges used at creation; each
        /// star keeps its speed.
        /// </summary>
        private static void ResetStarPositions()
        {
            if (_stars == null || _stars.Count == 0)
                return;
            
            for (int i = 0; i < _stars.Count; i++)
            {
                if (_stars[i] == null) continue;
                
                float baseX = UnityEngine.Random.Range(0.02f, 0.98f);
                float baseY = UnityEngine.Random.Range(0.15f, 0.98f);
                
                RectTransform starRT = _stars[i].GetComponent<RectTransform>();
                if (starRT != null)
                {
                    SetAnchors(starRT, baseX, baseY, baseX + 0.004f, baseY + 0.008f);
                }
                
                _starBasePositions[i] = new Vector2(baseX, baseY);
            }
        }

        /// <summary>
        /// Destroys all trail segments. The null check skips segments Unity has already destroyed,
        /// such as after the modal was torn down.
        /// </summary>
        private static void ClearTrail()
        {
            foreach (var segment in _trailSegments)
            {
                if (segment != null)
                    GameObject.Destroy(segment);
            }
            _trailSegments.Clear();
        }

        /// <summary>
        /// Starts a round: charges the stake through onSpend, draws the crash point, resets the
        /// rocket and trail, and swaps to the playing panel.
        /// </summary>
        private static void StartGame()
        {
            if (_gameRunning) return;
            // Checks the cached balance from the last refresh, and the stake is taken through
            // onSpend before any round state changes.
            if (_balance < _currentBet) return;
            
            _onSpend?.Invoke(_currentBet);
            _refreshDashboard?.Invoke();
            
            _gameRunning = true;
            _crashed = false;
            _cashedOut = false;
            _gameTimer = 0f;
            _resetTimer = 0f;
            
            // Crash point = 0.96 / r, floored at 1.0 and capped at 1000: r = 0.5 gives 1.92x, r =
            // 0.2 gives 4.8x, and r = 0.0001 gives 9600, capped to 1000. Any r at or above 0.96
            // gives 1.0, which crashes on the first running frame because the multiplier rises
            // above 1 at once; that is about 4% of rounds. A crash point of at least x has a
            // probability near 0.96 / x.
            float r = UnityEngine.Random.Range(0.0001f, 1f);
            _crashPoint = Mathf.Min(Mathf.Max(1.0f, 0.96f / r), 1000f);
            
            _currentMultiplier = 1.0f;
            _rocketX = 0.05f;
            _rocketY = 0.10f;
            
            ClearTrail();
            
            if (_rocket != null)
            {
                var rr = _rocket.GetComponent<RectTransform>();
                if (rr != null) SetAnchors(rr, 0.05f, 0.10f, 0.10f, 0.20f);
                _rocket.SetActive(true);
            }
            
            if (_betPanel != null) _betPanel.SetActive(false);
            if (_playingPanel != null) _playingPanel.SetActive(true);
            
            if (_betAmountText != null) _betAmountText.text = $"Bet: ${_currentBet}";
            if (_potentialWinText != null) _potentialWinText.text = $"Potential: ${_currentBet}";
            if (_multiplierText != null) 
            { 
                _multiplierText.text = "1.00x"; 
                _multiplierText.color = COLOR_GREEN;
                _multiplierText.transform.localScale = Vector3.one;
            }
            if (_statusText != null) 
            { 
                _statusText.text = "Rocket is launching!"; 
                _statusText.color = new Color(0.6f, 0.6f, 0.6f);
            }
            if (_cashOutButtonImage != null) _cashOutButtonImage.color = COLOR_CASHOUT_ACTIVE;
            if (_cashOutButtonText != null) _cashOutButtonText.text = $"CASH OUT\n${_currentBet}";
            
            // Re-read after onSpend so the label shows the balance minus the stake.
            _balance = _getBalance?.Invoke() ?? 0f;
            if (_balanceText != null) _balanceText.text = $"Balance: ${_balance:N0}";
            
            DabLogger.Info(DabLogger.LogModule.GAMES, $"[CrashGame] Started game with bet ${_currentBet}, crash point: {_crashPoint:F2}x");
        }

        /// <summary>
        /// Rebuilds the history list from _crashHistory, with one 32-unit row per entry and 2 units
        /// between rows, or a placeholder when the list is empty.
        /// </summary>
        private static void RefreshHistoryDisplay()
        {
            if (_historyScrollContent == null) return;
            
            DabLogger.Info(DabLogger.LogModule.GAMES, $"[CrashGame] RefreshHistoryDisplay: _crashHistory.Count = {_crashHistory.Count}");
            
            // Destroy is deferred to the end of the frame, so old rows still exist while the new
            // ones are added.
            foreach (Transform child in _historyScrollContent.transform)
                GameObject.Destroy(child.gameObject);
            
            // Rows hang from the top of the content: the first starts 3 units down, and each next
            // one starts 34 units lower.
            float rowY = -3;
            float rowHeight = 32;
            
            if (_crashHistory.Count == 0)
            {
                Text emptyText = _createText(_historyScrollContent.transform, "No games yet", 10, FontStyle.Italic, TextAnchor.MiddleCenter, new Color(0.4f, 0.4f, 0.4f));
                emptyText.rectTransform.anchorMin = new Vector2(0, 1);
                emptyText.rectTransform.anchorMax = new Vector2(1, 1);
                emptyText.rectTransform.pivot = new Vector2(0.5f, 1);
                emptyText.rectTransform.anchoredPosition = new Vector2(0, -20);
                emptyText.rectTransform.sizeDelta = new Vector2(0, 30);
                var contentRTEmpty = _historyScrollContent.GetComponent<RectTransform>();
                contentRTEmpty.sizeDelta = new Vector2(0, 50);
            }
            else
            {
                DabLogger.Info(DabLogger.LogModule.GAMES, "[CrashGame] RefreshHistoryDisplay: Creating history entries with original method");
                
                foreach (var entry in _crashHistory)
                {
                    GameObject entryObj = new GameObject("Entry"); entryObj.transform.SetParent(_historyScrollContent.transform, false);
                    RectTransform eory = entryObj.AddComponent<RectTransform>();
                    eory.anchorMin = new Vector2(0, 1);
                    eory.anchorMax = new Vector2(1, 1);
                    eory.pivot = new Vector2(0.5f, 1);
                    eory.anchoredPosition = new Vector2(0, rowY);
                    // With stretched horizontal anchors, a width of -6 makes the row 6 units
                    // narrower than the content, 3 units on each side.
                    eory.sizeDelta = new Vector2(-6, rowHeight);
                    
                    Image entryBg = entryObj.AddComponent<Image>();
                    entryBg.color = entry.Won ? new Color(0.1f, 0.18f, 0.1f, 0.8f) : new Color(0.18f, 0.1f, 0.1f, 0.8f);
                    
                    // The crash point is colored in three bands: at least 2.0, at least 1.5, and
                    // below 1.5.
                    string crashColorHex = entry.CrashPoint >= 2.0f ? "#4CAF50" : (entry.CrashPoint >= 1.5f ? "#FFC107" : "#F44336");
                    string multiplierText = $"<color={crashColorHex}>{entry.CrashPoint:F2}x</color>";
                    Text multText = _createText(entryObj.transform, multiplierText, 10, FontStyle.Bold, TextAnchor.MiddleLeft, Color.white);
                    SetAnchors(multText.rectTransform, 0.03f, 0.5f, 0.35f, 1f);
                    
                    string resultText;
                    Color resultColor;
                    if (entry.Won)
                    {
                        // Wins are shown as profit. A $25 bet cashed out at 1.80x stored Winnings
                        // of 45, so the row reads +$20.
                        int netWin = entry.Winnings - entry.BetAmount;
                        resultText = $"+${netWin}";
                        resultColor = COLOR_GREEN;
                    }
                    else
                    {
                        resultText = $"-${entry.BetAmount}";
                        resultColor = COLOR_RED;
                    }
                    Text resText = _createText(entryObj.transform, resultText, 10, FontStyle.Bold, TextAnchor.MiddleRight, resultColor);
                    SetAnchors(resText.rectTransform, 0.55f, 0.5f, 0.97f, 1f);
                    
                    Text betAmtText = _createText(entryObj.transform, $"Bet: ${entry.BetAmount}", 8, FontStyle.Normal, TextAnchor.MiddleLeft, new Color(0.5f, 0.5f, 0.5f));
                    SetAnchors(betAmtText.rectTransform, 0.03f, 0.0f, 0.5f, 0.5f);
                    
                    // The right side of the second line shows the cash-out multiplier for wins and
                    // BUST for losses; a win with no stored multiplier leaves it blank.
                    if (entry.Won && entry.CashOutMultiplier > 0)
                    {
                        Text cashText = _createText(entryObj.transform, $"@{entry.CashOutMultiplier:F2}x", 8, FontStyle.Normal, TextAnchor.MiddleRight, new Color(0.5f, 0.8f, 0.5f));
                        SetAnchors(cashText.rectTransform, 0.55f, 0.0f, 0.97f, 0.5f);
                    }
                    else if (!entry.Won)
                    {
                        Text crashText = _createText(entryObj.transform, "BUST", 8, FontStyle.Normal, TextAnchor.MiddleRight, new Color(0.6f, 0.4f, 0.4f));
                        SetAnchors(crashText.rectTransform, 0.55f, 0.0f, 0.97f, 0.5f);
                    }
                    
                    rowY -= (rowHeight + 2);
                }
                
                var contentRT = _historyScrollContent.GetComponent<RectTransform>();
                // Content height covers every row plus 10 units. Three rows end with rowY = -3 -
                // 3×34 = -105, so the height is 115; 20 rows give 693.
                contentRT.sizeDelta = new Vector2(0, Mathf.Abs(rowY) + 10);
                DabLogger.Info(DabLogger.LogModule.GAMES, $"[CrashGame] RefreshHistoryDisplay: Set scroll content size to {Mathf.Abs(rowY) + 10}");
            }
        }

        /// <summary>
        /// Ends the round as a win at the current multiplier. _gameRunning stays true, but
        /// _cashedOut stops the growth branch in Update and starts the 2.5-second reset wait.
        /// </summary>
        private static void CashOut()
        {
            // Rejects clicks outside a live round, after a crash, and any second click in the same
            // round.
            if (!_gameRunning || _crashed || _cashedOut) return;
            
            _cashedOut = true;
            float cashedOutAt = _currentMultiplier;
            // The payout rounds down and includes the stake. Example: $25 at 2.37x is 59.25, paid
            // as $59, a profit of $34.
            _winnings = Mathf.FloorToInt(_currentBet * cashedOutAt);
            
            _onWin?.Invoke(_winnings);
            _refreshDashboard?.Invoke();
            
            CrashHistoryEntry entry = new CrashHistoryEntry
            {
                CrashPoint = _crashPoint,
                BetAmount = _currentBet,
                Won = true,
                Winnings = _winnings,
                CashOutMultiplier = cashedOutAt
            };
            _crashHistory.Insert(0, entry);
            // Keeps at most 20 entries by dropping the oldest, which is the last one.
            if (_crashHistory.Count > 20) _crashHistory.RemoveAt(_crashHistory.Count - 1);
            DabLogger.Info(DabLogger.LogModule.GAMES, $"[CrashGame] CashOut: Added history entry. Total entries: {_crashHistory.Count}");
            
            // The best win compares full payouts, not profit.
            if (_winnings > _bestWin)
            {
                _bestWin = _winnings;
                if (_bestWinText != null) _bestWinText.text = $"Best: ${_bestWin:N0}";
            }
            
            if (cashedOutAt > _highestMultiplier)
            {
                _highestMultiplier = cashedOutAt;
            }
            
            if (_multiplierText != null) 
            {
                _multiplierText.text = $"{cashedOutAt:F2}x";
                _multiplierText.color = COLOR_CASHED_OUT;
            }
            int profit = _winnings - _currentBet;
            if (_statusText != null) 
            {
                _statusText.text = $"CASHED OUT! +${profit} profit!"; 
                _statusText.color = COLOR_CASHED_OUT;
            }
            
            _balance = _getBalance?.Invoke() ?? 0f;
            if (_balanceText != null) 
                _balanceText.text = $"Balance: ${_balance:N0}";
            
            // The button is only greyed out; CashOut's own guard blocks a second payout.
            if (_cashOutButtonImage != null) _cashOutButtonImage.color = COLOR_CASHOUT_DISABLED;
            if (_cashOutButtonText != null) _cashOutButtonText.text = $"WON!\n${_winnings}";
            
            _resetTimer = 0f;
            
            DabLogger.Info(DabLogger.LogModule.GAMES, $"[CrashGame] Cashed out at {cashedOutAt:F2}x, won ${_winnings} (profit: ${profit})");
            // Saved right away so the win and history survive if the modal is closed before the
            // reset.
            SaveStats();
        }
        
        /// <summary>
        /// Ends the round as a loss at the crash point. It is reached only from Update, which
        /// clamps the multiplier to the crash point just before the call.
        /// </summary>
        private static void Crash()
        {
            // Clearing _gameRunning and setting _crashed moves Update into the reset-wait branch
            // on the next frame.
            _crashed = true;
            _gameRunning = false;
            
            // A loss row is written only when no cash-out happened. The stake was already taken at
            // launch, so no money moves here.
            if (!_cashedOut)
            {
                CrashHistoryEntry entry = new CrashHistoryEntry
                {
                    CrashPoint = _crashPoint,
                    BetAmount = _currentBet,
                    Won = false,
                    Winnings = 0,
                    CashOutMultiplier = 0f
                };
                _crashHistory.Insert(0, entry);
                if (_crashHistory.Count > 20) _crashHistory.RemoveAt(_crashHistory.Count - 1);
                DabLogger.Info(DabLogger.LogModule.GAMES, $"[CrashGame] Crash: Added history entry (loss). Total entries: {_crashHistory.Count}");
            }
            
            // The rocket stays hidden until ResetGameState shows it again.
            if (_rocket != null) _rocket.SetActive(false);
            if (_multiplierText != null) 
            { 
                _multiplierText.text = "CRASHED!"; 
                _multiplierText.color = COLOR_CRASHED;
            }
            
            if (!_cashedOut)
            {
                if (_statusText != null) 
                {
                    _statusText.text = $"Crashed at {_crashPoint:F2}x - Lost ${_currentBet}"; 
                    _statusText.color = COLOR_CRASHED;
                }
                if (_cashOutButtonText != null) _cashOutButtonText.text = "BUST!";
            }
            
            if (_cashOutButtonImage != null) _cashOutButtonImage.color = COLOR_CASHOUT_DISABLED;
            
            _resetTimer = 0f;
            DabLogger.Info(DabLogger.LogModule.GAMES, $"[CrashGame] Crashed at {_crashPoint:F2}x");
            SaveStats();
        }
        
        /// <summary>
        /// Shows the payout a cash-out would give right now, floor(bet × multiplier), on both the
        /// button and the potential label; $50 at 1.33x shows $66.
        /// </summary>
        private static void UpdateCashOutButton()
        {
            if (_cashOutButtonText == null) return;
            int potentialWin = Mathf.FloorToInt(_currentBet * _currentMultiplier);
            _cashOutButtonText.text = $"CASH OUT\n${potentialWin}";
            
            if (_potentialWinText != null)
                _potentialWinText.text = $"Potential: ${potentialWin}";
        }

        /// <summary>
        /// Blends through the color stops: green below 1.5, green to yellow by 2.5, yellow to
        /// orange by 5, then orange toward red, fully red from 15. So 2.0 is halfway between green
        /// and yellow, and 10 is halfway between orange and red.
        /// </summary>
        private static Color GetMultiplierColor(float m)
        {
            if (m < 1.5f) return COLOR_GREEN;
            else if (m < 2.5f) return Color.Lerp(COLOR_GREEN, COLOR_YELLOW, (m - 1.5f) / 1.0f);
            else if (m < 5f) return Color.Lerp(COLOR_YELLOW, COLOR_ORANGE, (m - 2.5f) / 2.5f);
            else return Color.Lerp(COLOR_ORANGE, COLOR_RED, Mathf.Min((m - 5f) / 10f, 1f));
        }

        /// <summary>
        /// Adds a rectangle from the previous rocket corner to the new one, padded by 0.006 in x
        /// and 0.012 in y so it stays visible when the rocket barely moved. Once more than 100
        /// segments exist, the oldest is destroyed, so about 1.7 seconds of trail shows at 60
        /// frames per second.
        /// </summary>
        private static void AddTrailSegment(float x1, float y1, float x2, float y2, Color c)
        {
            if (_trailContainer == null) return;
            GameObject s = new GameObject("T"); s.transform.SetParent(_trailContainer.transform, false);
            SetAnchors(s.AddComponent<RectTransform>(), x1, y1, x2 + 0.006f, y2 + 0.012f);
            s.AddComponent<Image>().color = new Color(c.r, c.g, c.b, 0.8f);
            _trailSegments.Add(s);
            if (_trailSegments.Count > 100) { GameObject o = _trailSegments[0]; _trailSegments.RemoveAt(0); if (o != null) GameObject.Destroy(o); }
        }

        /// <summary>
        /// Places a RectTransform purely by anchors, as fractions of its parent. Offsets are zeroed
        /// so the rectangle matches the anchors exactly.
        /// </summary>
        private static void SetAnchors(RectTransform rt, float minX, float minY, float maxX, float maxY)
        {
            rt.anchorMin = new Vector2(minX, minY);
            rt.anchorMax = new Vector2(maxX, maxY);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Must be called by the host every frame, and nothing happens while the modal is missing
        /// or inactive. A running round advances the simulation, an ended round waits 2.5 seconds
        /// and then returns to betting, and idle does nothing.
        /// </summary>
        public static void Update()
        {
            if (!IsModalActive) return;
            
            if (_gameRunning && !_crashed && !_cashedOut)
            {
                _gameTimer += Time.deltaTime;
                
                // Growth is proportional to the multiplier at a rate that rises over time, so
                // log(multiplier) grows by about 0.5 × (0.06t + 0.0075t²). That is roughly 1.96x
                // at 10 s and 8.2x at 20 s.
                float acceleratedSpeed = _multiplierSpeed + (_gameTimer * _speedIncreaseRate);
                _currentMultiplier += acceleratedSpeed * Time.deltaTime * _currentMultiplier * 0.5f;
                
                // The crash check comes before drawing, so the label never shows a value past the
                // crash point, and the clamp makes history and status report the exact crash
                // point.
                if (_currentMultiplier >= _crashPoint)
                {
                    _currentMultiplier = _crashPoint;
                    Crash();
                    return;
                }
                
                if (_multiplierText != null)
                {
                    _multiplierText.text = $"{_currentMultiplier:F2}x";
                    _multiplierText.color = GetMultiplierColor(_currentMultiplier);
                    // The text grows 1.2% per unit of multiplier, capped at 20% larger from about
                    // 17.7x.
                    float scale = 1f + Mathf.Min((_currentMultiplier - 1f) * 0.012f, 0.2f);
                    _multiplierText.transform.localScale = Vector3.one * scale;
                }
                
                float oldX = _rocketX, oldY = _rocketY;
                // Horizontal position follows time and reaches its 0.88 limit after about 33
                // seconds. Vertical position follows the multiplier: 2.00x puts it at 0.18, and it
                // reaches the 0.82 limit near 9.9x.
                _rocketX = Mathf.Clamp(0.05f + (_gameTimer * 0.025f), 0.05f, 0.88f);
                _rocketY = Mathf.Clamp(0.10f + ((_currentMultiplier - 1f) / 8f) * 0.65f, 0.10f, 0.82f);
                
                if (_rocket != null)
                {
                    var rr = _rocket.GetComponent<RectTransform>();
                    if (rr != null) SetAnchors(rr, _rocketX, _rocketY, _rocketX + 0.05f, _rocketY + 0.10f);
                }
                
                // The color is taken after the update so the trail matches the label.
                AddTrailSegment(oldX, oldY, _rocketX, _rocketY, GetMultiplierColor(_currentMultiplier));
                UpdateMovingStars();
                UpdateCashOutButton();
            }
            else if (_crashed || _cashedOut)
            {
                // Counts time in either ended state; CashOut and Crash set it to zero.
                _resetTimer += Time.deltaTime;
                
                // Order matters. Panels switch first, and RefreshHistoryDisplay adds the finished
                // round. ResetGameState then clears the flags, so UpdateBetButtons sees
                // _gameRunning false and re-enables the controls.
                if (_resetTimer > 2.5f)
                {
                    if (_betPanel != null) _betPanel.SetActive(true);
                    if (_playingPanel != null) _playingPanel.SetActive(false);
                    _balance = _getBalance?.Invoke() ?? 0f;
                    if (_balanceText != null) _balanceText.text = $"Balance: ${_balance:N0}";
                    RefreshHistoryDisplay();
                    ResetGameState();
                    UpdateBetButtons();
                }
            }
        }
        
        /// <summary>
        /// Tears down the modal and drops references, so IsModalActive turns false and Update
        /// stops. A round still running at this point ends with no payout and no history row.
        /// Stats, history, bet and best win stay in memory for the next Show.
        /// </summary>
        public static void Hide()
        {
            ClearTrail();
            _gameRunning = false;
            _crashed = false;
            _cashedOut = false;
            
            if (_gameModal != null)
            {
                _gameModal.SetActive(false);
                GameObject.Destroy(_gameModal);
                _gameModal = null;
            }
            
            _graphContainer = null;
            _trailContainer = null;
            _rocket = null;
            _historyScrollContent = null;
            _betPanel = null;
            _playingPanel = null;
            _launchButton = null;
            _betUpButton = null;
            _betDownButton = null;
            // The star lists are emptied together so a later CreateGraphArea refills them in step.
            _stars.Clear();
            _starBasePositions.Clear();
            _starSpeeds.Clear();
        }
    }
}

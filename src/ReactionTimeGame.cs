/*
 * A static reaction-time minigame drawn with Unity UI, whose shared static state is driven by
 * button clicks and by a per-frame Update call from the host. Initialize stores the user, the
 * callbacks and the loaded high score, and Show builds the modal through the injected box and text
 * factories. The start button calls StartGame, which resets the run and hands off to
 * StartNextRound. Update then moves the round from a random red wait to green, and
 * OnDisplayClicked scores either a premature click or the measured reaction. After the pause that
 * follows, AdvanceRound starts the next round or calls EndGame, which shows the summary, saves the
 * best total and reports positive earnings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace DradeNor
{
    /// <summary>
    /// Reaction Time Challenge.
    /// Test your reflexes! Screen turns red → wait for it to turn green → click as fast as possible.
    /// Earnings based on reaction time: faster = more money.
    /// </summary>
    public static class ReactionTimeGame
    {
        // === GAME STATE ===
        private enum Phase { Idle, Waiting, Ready, Clicked, TooEarly, GameOver }

        /// <summary>
        /// Both OnDisplayClicked and Update branch on this; Update has no Idle or GameOver case, so
        /// nothing advances until StartGame runs.
        /// </summary>
        private static Phase _phase = Phase.Idle;
        /// <summary>
        /// Zero-based round index into _roundTimes and _roundEarnings; UpdateRoundDots treats dots
        /// below it as finished and the dot at it as current.
        /// </summary>
        private static int _currentRound = 0;
        /// <summary>
        /// Sets how many dots CreateRoundDots builds and the loop bounds in StartGame and EndGame.
        /// </summary>
        private static int _totalRounds = 5;
        /// <summary>
        /// Grows by frame time during Waiting until it reaches _waitDuration, which StartNextRound
        /// picks at random each round.
        /// </summary>
        private static float _waitTimer = 0f;
        private static float _waitDuration = 0f;
        /// <summary>
        /// Time.time captured when the screen turns green; a reaction in ms is (Time.time - this) *
        /// 1000.
        /// </summary>
        private static float _reactionStartTime = 0f;
        /// <summary>
        /// Per-round reaction in ms; -1 marks a too-early click and 0 means not yet played.
        /// </summary>
        private static float[] _roundTimes = new float[5]; // accumulator cleared at StartGame
        private static int[] _roundEarnings = new int[5]; // same
        /// <summary>
        /// Sum of valid-click earnings for the current run, compared with _highScore in EndGame.
        /// </summary>
        private static int _totalEarnings = 0;
        /// <summary>
        /// Best run total, read by LoadStats, shown as "Best: $N" and written by SaveStats.
        /// </summary>
        private static int _highScore = 0;

        // Timers driving the phase changes from Update()
        private static float _phaseTimer = 0f;
        private static float _pulseTimer = 0f;

        // === UI ===
        private static GameObject _gameModal;
        /// <summary>
        /// Can be null when the box factory returns an object with no Image; Show checks before
        /// colouring it.
        /// </summary>
        private static Image _modalBgImage;
        private static GameObject _displayArea;
        private static Image _displayBgImage;
        private static Text _titleText;
        private static Text _highScoreText;
        private static Text _instructionText;
        private static Text _bigText;
        private static Text _msText;
        private static Text _roundText;
        private static Text _earningsText;
        private static GameObject _resultsPanel;
        private static Text _totalText;
        private static GameObject _startButton;
        /// <summary>
        /// Transparent button covering the display area; it is active only between StartNextRound
        /// and EndGame, so clicks outside a run never reach OnDisplayClicked.
        /// </summary>
        private static GameObject _clickArea;

        // Round indicator dots — rebuilt per Show() call
        private static List<GameObject> _roundDots = new List<GameObject>();

        // === COLORS ===
        private static readonly Color COLOR_RED = new Color(0.7f, 0.12f, 0.12f);
        private static readonly Color COLOR_GREEN = new Color(0.1f, 0.65f, 0.2f);
        /// <summary>
        /// Shared by too-early feedback (background, dots) and by the 350 to 500 ms band in
        /// GetReactionColor.
        /// </summary>
        private static readonly Color COLOR_YELLOW = new Color(0.8f, 0.7f, 0.1f);
        private static readonly Color COLOR_BG = new Color(0.06f, 0.06f, 0.1f, 1f);
        private static readonly Color COLOR_GOLD = new Color(1f, 0.84f, 0f);

        /// <summary>Returns whether the reaction time game modal is currently visible.</summary>
        public static bool IsModalActive => _gameModal != null && _gameModal.activeSelf;

        // === DAB Integration ===
        private static string _currentUser;
        /// <summary>
        /// Receives the run total and the label "Reaction Time"; EndGame calls it only for a
        /// positive total.
        /// </summary>
        private static Action<int, string> _onGameEnd;
        /// <summary>
        /// Called by the close button after Hide has torn down the modal.
        /// </summary>
        private static Action _onClose;
        private static Font _font;
        /// <summary>
        /// Called with a parent and two Vector2 corners; Show passes (0.1,0.03) and (0.9,0.97) for
        /// the modal.
        /// </summary>
        private static Func<Transform, Vector2, Vector2, GameObject> _createBox;
        private static Func<Transform, string, int, FontStyle, TextAnchor, Color, Text> _createText;

        /// <summary>
        /// Initialize with user session and callbacks for DAB integration.
        /// </summary>
        public static void Initialize(string user, Font font,
            Action<int, string> onGameEnd, Action onClose,
            Func<string> unused)
        {
            _currentUser = user;
            _font = font;
            _onGameEnd = onGameEnd;
            _onClose = onClose;
            // Must come after _currentUser is set, because LoadStats builds the stats path from
            // that user.
            LoadStats();
        }

        /// <summary>
        /// Get high score for export.
        /// </summary>
        public static int GetHighScore() => _highScore;

        // === PERSISTENCE ===
        private static void LoadStats()
        {
            // A missing or unreadable stats file leaves the game playable. Any error is logged and
            // the score starts from 0.
            _highScore = 0;
            // The file holds one line with the best total as a plain integer, the same text
            // SaveStats writes.
            try
            {
                string path = AccountPaths.GameFile(AccountPaths.UserDir(_currentUser), "reactiontime_stats.txt");
                if (File.Exists(path))
                {
                    string[] lines = File.ReadAllLines(path);
                    // Only the first line is read; int.TryParse writes 0 on unparseable text, so a
                    // file holding "abc" gives a high score of 0 rather than an exception, and an
                    // empty file leaves it at 0.
                    if (lines.Length >= 1) int.TryParse(lines[0], out _highScore);
                }
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.GAMES, $"[ReactionTimeGame] Failed to load stats: {ex.Message}");
            }
        }

        private static void SaveStats()
        {
            try
            {
                string path = AccountPaths.GameFile(AccountPaths.UserDir(_currentUser), "reactiontime_stats.txt");
                // Overwrites the file with just the number, matching the first-line format
                // LoadStats parses; failures are logged and swallowed.
                File.WriteAllText(path, _highScore.ToString());
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.GAMES, $"[ReactionTimeGame] Failed to save stats: {ex.Message}");
            }
        }

        // === SHOW / HIDE ===
        public static void Show(Transform parent, Font font, Func<Transform, Vector2, Vector2, GameObject> createBox, Func<Transform, string, int, FontStyle, TextAnchor, Color, Text> createText)
        {
            // Hide first so a repeated Show replaces the previous modal instead of stacking a
            // second one.
            Hide();
            _font = font;
            _createBox = createBox;
            _createText = createText;

            // Modal spans 10% to 90% of the parent's width and 3% to 97% of its height.
            _gameModal = createBox(parent, new Vector2(0.1f, 0.03f), new Vector2(0.9f, 0.97f));
            _gameModal.name = "ReactionTimeGameModal";
            _modalBgImage = _gameModal.GetComponent<Image>();
            if (_modalBgImage != null) _modalBgImage.color = COLOR_BG;

            // Title
            _titleText = _createText(_gameModal.transform, "REACTION TIME", 24, FontStyle.Bold, TextAnchor.MiddleCenter, COLOR_GOLD);
            // Zero offsets make the rect fill its anchor box exactly, here the middle half of the
            // width and the top 6% of the modal.
            SetAnchors(_titleText.rectTransform, 0.25f, 0.93f, 0.75f, 0.99f);

            // Close button
            var closeGO = new GameObject("CloseBtn");
            // worldPositionStays is false so the new child keeps local layout values under the
            // modal.
            closeGO.transform.SetParent(_gameModal.transform, false);
            var closeRect = closeGO.AddComponent<RectTransform>();
            // Anchor and pivot both at the top-right corner, so the 40x40 box sits 10 px in from
            // the right and top edges.
            closeRect.anchorMin = new Vector2(1f, 1f); closeRect.anchorMax = new Vector2(1f, 1f);
            closeRect.pivot = new Vector2(1f, 1f); closeRect.sizeDelta = new Vector2(40f, 40f);
            closeRect.anchoredPosition = new Vector2(-10f, -10f);
            closeGO.AddComponent<Image>().color = new Color(0.8f, 0.2f, 0.2f);
            var closeBtn = closeGO.AddComponent<Button>();
            var closeProxy = closeGO.AddComponent<ButtonActionProxy>();
            // The lambda is registered with ButtonActionProxy and its id stored on the proxy,
            // whose Invoke becomes the Button listener; the click area and start button use the
            // same pattern.
            closeProxy.SetId(ButtonActionProxy.Register(() => { Hide(); _onClose?.Invoke(); }));
            closeBtn.onClick.AddListener(closeProxy.Invoke);
            SetAnchors(_createText(closeGO.transform, "X", 20, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white).rectTransform, 0f, 0f, 1f, 1f);

            // High score display
            _highScoreText = _createText(_gameModal.transform, $"Best: ${_highScore}", 12, FontStyle.Normal, TextAnchor.MiddleRight, new Color(0.9f, 0.7f, 0.2f));
            // The interpolated string prints a literal dollar sign before the value, e.g. a high
            // score of 120 shows "Best: $120".
            SetAnchors(_highScoreText.rectTransform, 0.7f, 0.93f, 0.9f, 0.99f);

            // === DISPLAY AREA (big button that changes color) ===
            _displayArea = new GameObject("DisplayArea");
            _displayArea.transform.SetParent(_gameModal.transform, false);
            var daRect = _displayArea.AddComponent<RectTransform>();
            // Display area covers 5% to 95% of the width and 20% to 91% of the height, leaving the
            // bottom band for the start button and results panel.
            SetAnchors(daRect, 0.05f, 0.20f, 0.95f, 0.91f);
            _displayBgImage = _displayArea.AddComponent<Image>();
            _displayBgImage.color = new Color(0.15f, 0.15f, 0.2f);

            // Click area (full display)
            _clickArea = new GameObject("ClickArea");
            _clickArea.transform.SetParent(_displayArea.transform, false);
            var clickRect = _clickArea.AddComponent<RectTransform>();
            SetAnchors(clickRect, 0f, 0f, 1f, 1f);
            // The Image has zero alpha but still acts as the raycast target the Button needs to
            // receive clicks.
            _clickArea.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f); // invisible
            var clickBtn = _clickArea.AddComponent<Button>();
            var clickProxy = _clickArea.AddComponent<ButtonActionProxy>();
            clickProxy.SetId(ButtonActionProxy.Register(OnDisplayClicked));
            clickBtn.onClick.AddListener(clickProxy.Invoke);
            // Stays inactive until StartNextRound, so clicking the idle screen does nothing.
            _clickArea.SetActive(false);

            // Big text in display area
            _bigText = _createText(_displayArea.transform, "REACTION TIME", 36, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(_bigText.rectTransform, 0.05f, 0.45f, 0.95f, 0.70f);

            // Instruction text
            _instructionText = _createText(_displayArea.transform, "Test your reflexes!\nClick when the screen turns GREEN.", 16, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.7f, 0.7f, 0.7f));
            SetAnchors(_instructionText.rectTransform, 0.05f, 0.20f, 0.95f, 0.42f);

            // === MILLISECOND DISPLAY ===
            _msText = _createText(_displayArea.transform, "", 48, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            // Overlaps the instruction text's band; StartGame clears the instructions, so the two
            // are not shown together.
            SetAnchors(_msText.rectTransform, 0.15f, 0.15f, 0.85f, 0.40f);

            // === EARNINGS DISPLAY ===
            _earningsText = _createText(_displayArea.transform, "", 20, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.3f, 0.9f, 0.3f));
            SetAnchors(_earningsText.rectTransform, 0.25f, 0.05f, 0.75f, 0.18f);

            // === ROUND INDICATOR ===
            _roundText = _createText(_displayArea.transform, "", 14, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.6f, 0.6f, 0.6f));
            // Sits just under the round dots, which CreateRoundDots places at 0.90 to 0.96 of the
            // display height.
            SetAnchors(_roundText.rectTransform, 0.30f, 0.82f, 0.70f, 0.92f);

            // Round dots (5 rounds visualized as small squares)
            CreateRoundDots();

            // === RESULTS PANEL (hidden until game over) ===
            _resultsPanel = new GameObject("ResultsPanel");
            _resultsPanel.transform.SetParent(_gameModal.transform, false);
            var rpRect = _resultsPanel.AddComponent<RectTransform>();
            SetAnchors(rpRect, 0.05f, 0.03f, 0.95f, 0.18f);
            // Starts hidden, and StartGame hides it again at the start of each run.
            _resultsPanel.SetActive(false);

            _totalText = _createText(_resultsPanel.transform, "", 16, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetAnchors(_totalText.rectTransform, 0f, 0f, 1f, 1f);

            // === START BUTTON ===
            _startButton = new GameObject("StartButton");
            _startButton.transform.SetParent(_gameModal.transform, false);
            var startRect = _startButton.AddComponent<RectTransform>();
            // Shares the bottom band with the results panel, inside its 0.03 to 0.18 height range.
            SetAnchors(startRect, 0.25f, 0.05f, 0.75f, 0.16f);
            _startButton.AddComponent<Image>().color = new Color(0.2f, 0.6f, 0.3f);
            SetAnchors(_createText(_startButton.transform, "START GAME", 20, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white).rectTransform, 0f, 0f, 1f, 1f);
            var startBtn = _startButton.AddComponent<Button>();
            var startProxy = _startButton.AddComponent<ButtonActionProxy>();
            startProxy.SetId(ButtonActionProxy.Register(StartGame));
            startBtn.onClick.AddListener(startProxy.Invoke);

            // Idle means Update does nothing until the start button is pressed.
            _phase = Phase.Idle;
        }

        /// <summary>
        /// Lays the dots out as a centred row; with 5 rounds the width is 5*0.04 + 4*0.015 = 0.26,
        /// so startX is 0.37 and the dots begin at 0.37, 0.425, 0.48, 0.535 and 0.59, ending at
        /// 0.63.
        /// </summary>
        private static void CreateRoundDots()
        {
            // Remove old dots
            foreach (var d in _roundDots)
                if (d != null) UnityEngine.Object.Destroy(d);
            // Existing dots are destroyed before the list is cleared, so a rebuild does not leave
            // a second row behind.
            _roundDots.Clear();

            float dotSize = 0.04f;
            float totalWidth = _totalRounds * dotSize + (_totalRounds - 1) * 0.015f;
            float startX = 0.5f - totalWidth / 2f;

            for (int i = 0; i < _totalRounds; i++)
            {
                var dot = new GameObject($"RoundDot_{i}");
                dot.transform.SetParent(_displayArea.transform, false);
                var dRect = dot.AddComponent<RectTransform>();
                float x = startX + i * (dotSize + 0.015f);
                SetAnchors(dRect, x, 0.90f, x + dotSize, 0.96f);
                dot.AddComponent<Image>().color = new Color(0.25f, 0.25f, 0.3f);
                _roundDots.Add(dot);
            }
        }

        /// <summary>
        /// Colour thresholds: a negative time (too early) is yellow, under 200 ms bright green,
        /// under 350 ms yellow-green, anything else orange; e.g. 240 ms gives yellow-green.
        /// </summary>
        private static void UpdateRoundDots()
        {
            for (int i = 0; i < _roundDots.Count; i++)
            {
                // Destroyed dots compare equal to null in Unity and are skipped rather than
                // throwing.
                if (_roundDots[i] == null) continue;
                var img = _roundDots[i].GetComponent<Image>();
                if (img == null) continue;

                // After EndGame _currentRound equals _totalRounds, so every dot is coloured as a
                // completed round.
                if (i < _currentRound)
                {
                    // Completed round
                    if (_roundTimes[i] < 0f) img.color = COLOR_YELLOW; // too early
                    else if (_roundTimes[i] < 200f) img.color = new Color(0.2f, 0.9f, 0.3f); // excellent
                    else if (_roundTimes[i] < 350f) img.color = new Color(0.5f, 0.8f, 0.2f); // good
                    else img.color = new Color(0.8f, 0.5f, 0.2f); // slow
                }
                else if (i == _currentRound)
                {
                    img.color = Color.white; // current round
                }
                else
                {
                    img.color = new Color(0.25f, 0.25f, 0.3f); // upcoming
                }
            }
        }

        // === GAME LOGIC ===
        private static void StartGame()
        {
            // Runs from both START GAME and PLAY AGAIN, so every run starts from round 0 with no
            // earnings.
            _currentRound = 0;
            _totalEarnings = 0;
            // Zero the per-run result accumulators BEFORE StartNextRound, which
            // renders the fresh round dots from them.
            for (int i = 0; i < _totalRounds; i++)
            {
                _roundTimes[i] = 0f;
                _roundEarnings[i] = 0;
            }

            _startButton.SetActive(false);
            _resultsPanel.SetActive(false);
            _instructionText.text = "";
            // Restores the font sizes EndGame shrinks and enlarges for its summary.
            _msText.fontSize = 48;
            _earningsText.fontSize = 20;

            StartNextRound();
        }

        private static void StartNextRound()
        {
            _phase = Phase.Waiting;
            // Each round waits a random 1.5 to 5 seconds, so the player cannot predict when green
            // appears.
            _waitDuration = UnityEngine.Random.Range(1.5f, 5f);
            _waitTimer = 0f;
            _phaseTimer = 0f;

            // Show red (wait)
            _displayBgImage.color = COLOR_RED;
            _bigText.text = "WAIT...";
            _bigText.color = Color.white;
            _msText.text = "";
            _earningsText.text = "";
            // Shown one-based, e.g. index 0 displays "Round 1 / 5".
            _roundText.text = $"Round {_currentRound + 1} / {_totalRounds}";
            // Enables clicks for this round; a click before green becomes a too-early result.
            _clickArea.SetActive(true);
            UpdateRoundDots();
            // Wait-phase loop runs in Update() via _phaseTimer
        }

        /// <summary>
        /// Only Waiting and Ready react; in TooEarly and Clicked a click only refreshes the dots,
        /// so extra clicks during the pause are not scored twice.
        /// </summary>
        private static void OnDisplayClicked()
        {
            if (_phase == Phase.Waiting)
            {
                // TOO EARLY!
                _phase = Phase.TooEarly;
                // Restarting the phase timer gives the 1.5 s too-early pause in Update a fresh
                // start.
                _phaseTimer = 0f;
                _displayBgImage.color = COLOR_YELLOW;
                _bigText.text = "TOO EARLY!";
                _bigText.color = new Color(0.2f, 0.2f, 0.2f);
                _msText.text = "";
                _earningsText.text = "$0";
                _earningsText.color = COLOR_YELLOW;
                // -1 is the sentinel that UpdateRoundDots and EndGame read as too early; the round
                // earns nothing.
                _roundTimes[_currentRound] = -1f;
                _roundEarnings[_currentRound] = 0;
                // TooEarly → 1.5s → advance handled in Update()
            }
            else if (_phase == Phase.Ready)
            {
                // Measure reaction time!
                float reactionMs = (Time.time - _reactionStartTime) * 1000f;
                // Time.time is fixed for a frame, so timing has frame resolution; green at 10.000
                // s and a click handled at 10.237 s give 237 ms, earning $30 and "GREAT!".
                _phase = Phase.Clicked;
                _phaseTimer = 0f;
                _roundTimes[_currentRound] = reactionMs;

                // Calculate earnings
                int earnings = CalculateEarnings(reactionMs);
                _roundEarnings[_currentRound] = earnings;
                // Only valid clicks add to the run total; too-early rounds leave it unchanged.
                _totalEarnings += earnings;

                _displayBgImage.color = new Color(0.08f, 0.3f, 0.12f);
                _bigText.text = GetReactionRating(reactionMs);
                _bigText.color = Color.white;
                _msText.text = $"{reactionMs:F0} ms";
                _msText.color = GetReactionColor(reactionMs);
                _earningsText.text = $"+${earnings}";
                _earningsText.color = new Color(0.3f, 0.9f, 0.3f);

                // Clicked → 2s → advance handled in Update()
            }

            UpdateRoundDots();
        }

        /// <summary>
        /// Tiers use strict less-than, so exactly 150 ms pays 40, not 50; a run pays at most 5 * 50
        /// = 250.
        /// </summary>
        private static int CalculateEarnings(float ms)
        {
            if (ms < 150f) return 50;
            if (ms < 200f) return 40;
            if (ms < 250f) return 30;
            if (ms < 350f) return 25;
            if (ms < 500f) return 15;
            if (ms < 700f) return 10;
            return 5;
        }

        /// <summary>
        /// Uses the same thresholds as CalculateEarnings, so the rating always matches the payout
        /// tier.
        /// </summary>
        private static string GetReactionRating(float ms)
        {
            if (ms < 150f) return "INCREDIBLE!";
            if (ms < 200f) return "AMAZING!";
            if (ms < 250f) return "GREAT!";
            if (ms < 350f) return "GOOD!";
            if (ms < 500f) return "OK";
            if (ms < 700f) return "SLOW";
            return "VERY SLOW";
        }

        /// <summary>
        /// Four coarser bands, used both for the live counter in Update and for the final time
        /// shown on click.
        /// </summary>
        private static Color GetReactionColor(float ms)
        {
            if (ms < 200f) return new Color(0.2f, 1f, 0.3f);
            if (ms < 350f) return new Color(0.5f, 0.9f, 0.2f);
            if (ms < 500f) return COLOR_YELLOW;
            return new Color(0.9f, 0.5f, 0.2f);
        }

        /// <summary>
        /// Reached only from Update after the too-early or clicked pause; round 5 completing ends
        /// the run.
        /// </summary>
        private static void AdvanceRound()
        {
            _currentRound++;
            if (_currentRound >= _totalRounds)
            {
                EndGame();
            }
            else
            {
                StartNextRound();
            }
        }

        /// <summary>
        /// Builds one summary line per round, e.g. "R1: 237ms = $30  R2: TOO EARLY = $0  ".
        /// </summary>
        private static void EndGame()
        {
            _phase = Phase.GameOver;
            _clickArea.SetActive(false);

            _displayBgImage.color = new Color(0.08f, 0.08f, 0.12f);
            _bigText.text = "GAME OVER!";
            _bigText.color = COLOR_GOLD;
            _roundText.text = "";

            // Show round times
            string times = "";
            for (int i = 0; i < _totalRounds; i++)
            {
                // A negative stored time is printed as TOO EARLY instead of a millisecond value.
                string t = _roundTimes[i] < 0 ? "TOO EARLY" : $"{_roundTimes[i]:F0}ms";
                times += $"R{i+1}: {t} = ${_roundEarnings[i]}  ";
            }
            _msText.text = times;
            // Shrunk so all round results fit on one line in the millisecond text area.
            _msText.fontSize = 12;
            _msText.color = new Color(0.7f, 0.7f, 0.7f);
            _earningsText.text = $"Total: ${_totalEarnings}";
            _earningsText.color = COLOR_GOLD;
            _earningsText.fontSize = 24;

            // High score
            if (_totalEarnings > _highScore)
            {
                // Updated only when the run strictly beats the best, so equalling it changes
                // nothing.
                _highScore = _totalEarnings;
                if (_highScoreText != null) _highScoreText.text = $"Best: ${_highScore}";
                SaveStats();
            }

            // Bank earnings
            if (_totalEarnings > 0)
            {
                // A run with every round too early totals 0, and the host is not called.
                _onGameEnd?.Invoke(_totalEarnings, "Reaction Time");
            }

            SaveStats();

            _startButton.SetActive(true);
            // Finds the label created in Show under the start button and relabels it for the next
            // run.
            Text startText = _startButton.GetComponentInChildren<Text>();
            if (startText != null) startText.text = "PLAY AGAIN";

            UpdateRoundDots();
        }

        // === UPDATE LOOP — timers drive the phases ===
        public static void Update()
        {
            // The host must call this every frame; it returns early while no modal exists or it is
            // hidden.
            if (!IsModalActive) return;
            float dt = Time.deltaTime;

            switch (_phase)
            {
                case Phase.Waiting:
                    _waitTimer += dt;
                    _phaseTimer += dt;
                    // The pulse factor stays between 0.65 and 0.75, giving a dim red that slowly
                    // breathes.
                    float pulse = 0.7f + 0.05f * Mathf.Sin(_phaseTimer * 2f);
                    if (_displayBgImage != null)
                        _displayBgImage.color = new Color(pulse * 0.17f, pulse * 0.02f, pulse * 0.02f);
                    // Animate "WAIT..." dots (~2 cycles/sec)
                    int dots = (int)(_phaseTimer * 2f) % 4;
                    // Dot count is floor(t*2) mod 4, so at t = 1.7 s it shows "WAIT..." and at t =
                    // 2.1 s it wraps back to "WAIT".
                    if (_bigText != null) _bigText.text = "WAIT" + new string('.', dots);

                    // The switch to green happens on the frame the wait is reached, and the
                    // reaction clock starts from that frame's Time.time.
                    if (_waitTimer >= _waitDuration)
                    {
                        _phase = Phase.Ready;
                        _reactionStartTime = Time.time;
                        _phaseTimer = 0f;
                        if (_displayBgImage != null) _displayBgImage.color = COLOR_GREEN;
                        if (_bigText != null) { _bigText.text = "CLICK NOW!"; _bigText.color = Color.white; _bigText.fontSize = 42; }
                        if (_msText != null) _msText.text = "";
                    }
                    break;

                case Phase.Ready:
                    _phaseTimer += dt;
                    // Pulse the green background
                    float gp = 0.65f + 0.08f * Mathf.Sin(_phaseTimer * 6f);
                    // The green factor stays between 0.57 and 0.73, pulsing faster than the red
                    // wait.
                    if (_displayBgImage != null)
                        _displayBgImage.color = new Color(0.1f * gp, gp, 0.2f * gp);
                    // Show elapsed ms
                    float elapsed = (Time.time - _reactionStartTime) * 1000f;
                    // Live elapsed counter coloured by band, so the player sees the time climbing
                    // until they click.
                    if (_msText != null)
                    {
                        _msText.text = $"{elapsed:F0} ms";
                        _msText.color = GetReactionColor(elapsed);
                    }
                    break;

                case Phase.TooEarly:
                    _phaseTimer += dt;
                    // A too-early round shows its yellow screen for just over 1.5 seconds before
                    // moving on.
                    if (_phaseTimer > 1.5f)
                        AdvanceRound();
                    break;

                case Phase.Clicked:
                    _phaseTimer += dt;
                    // Scale pop on earnings text for first 0.3s
                    if (_phaseTimer < 0.3f && _earningsText != null)
                    {
                        // Scale follows half a sine wave, peaking at 1.2 at 0.15 s and returning
                        // to 1 by 0.3 s.
                        float ps = 1f + 0.2f * Mathf.Sin(_phaseTimer / 0.3f * Mathf.PI);
                        _earningsText.transform.localScale = Vector3.one * ps;
                    }
                    else if (_earningsText != null)
                    {
                        // Resets the scale so the earnings text does not stay enlarged after the
                        // pop.
                        _earningsText.transform.localScale = Vector3.one;
                    }
                    // The result stays on screen for 2 seconds before the next round begins.
                    if (_phaseTimer > 2f)
                        AdvanceRound();
                    break;
            }
        }

        // === HELPERS ===
        private static void SetAnchors(RectTransform rt, float minX, float minY, float maxX, float maxY)
        {
            // Coordinates are fractions of the parent, and zeroed offsets make the rect match the
            // anchor box exactly.
            rt.anchorMin = new Vector2(minX, minY);
            rt.anchorMax = new Vector2(maxX, maxY);
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
        }

        public static void Hide()
        {
            // Setting Idle first stops the Update branches that move rounds forward; a missing
            // modal skips the teardown.
            _phase = Phase.Idle;
            _roundDots.Clear();
            // Destroying the modal also removes its children, including the dots whose list was
            // just cleared.
            if (_gameModal != null) { _gameModal.SetActive(false); UnityEngine.Object.Destroy(_gameModal); _gameModal = null; }
            _displayArea = null; _clickArea = null; _resultsPanel = null; _startButton = null;
        }
    }
}

/*
 * Runs a ten-by-twenty falling-blocks game inside a modal, keeping all state in static fields.
 * Show builds a grid of cell images, StartGame clears the board and spawns the first piece, and
 * Update reads keys and a fall timer to move, rotate, drop and lock the piece. Lock clears full
 * rows and scores them, and Spawn ends the run when a new piece cannot fit. EndGame saves a new
 * high score to the user's stats file and reports a positive score through the onGameEnd callback.
 * Render repaints every cell from the board plus the falling piece after each change.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace DradeNor
{
    /// <summary>
    /// Block Drop: a static, single-instance falling-blocks game in the pattern of SnakeGame.
    /// Initialize must run before Show, and the host calls Update every frame. Left/Right move,
    /// Up rotates, Down drops faster and Space drops at once. The score, in dollars, is paid as
    /// pending winnings when the run ends.
    /// </summary>
    public static class TetrisGame
    {
        private const int W = 10;
        private const int H = 20;

        /// <summary>
        /// The cells of each piece (I, O, T, S, Z, L, J) around the cell it turns about, with y
        /// up. Row 0 of the board is the bottom.
        /// </summary>
        private static readonly Vector2Int[][] SHAPES =
        {
            new[] { new Vector2Int(-1, 0), new Vector2Int(0, 0), new Vector2Int(1, 0), new Vector2Int(2, 0) },
            new[] { new Vector2Int(0, 0), new Vector2Int(1, 0), new Vector2Int(0, 1), new Vector2Int(1, 1) },
            new[] { new Vector2Int(-1, 0), new Vector2Int(0, 0), new Vector2Int(1, 0), new Vector2Int(0, 1) },
            new[] { new Vector2Int(-1, 0), new Vector2Int(0, 0), new Vector2Int(0, 1), new Vector2Int(1, 1) },
            new[] { new Vector2Int(-1, 1), new Vector2Int(0, 1), new Vector2Int(0, 0), new Vector2Int(1, 0) },
            new[] { new Vector2Int(-1, 0), new Vector2Int(0, 0), new Vector2Int(1, 0), new Vector2Int(1, 1) },
            new[] { new Vector2Int(-1, 1), new Vector2Int(-1, 0), new Vector2Int(0, 0), new Vector2Int(1, 0) },
        };

        /// <summary>
        /// Index 0 is the empty-cell colour and index i + 1 colours piece i, matching the values
        /// stored in _board, so this array needs one entry more than SHAPES.
        /// </summary>
        private static readonly Color[] COLORS =
        {
            new Color(0.10f, 0.10f, 0.14f),
            new Color(0.30f, 0.85f, 0.95f), new Color(0.95f, 0.85f, 0.25f), new Color(0.70f, 0.40f, 0.90f),
            new Color(0.35f, 0.85f, 0.40f), new Color(0.95f, 0.30f, 0.30f), new Color(0.95f, 0.60f, 0.20f),
            new Color(0.30f, 0.45f, 0.95f),
        };

        /// <summary>
        /// Dollars for 1, 2, 3 or 4 rows cleared at once, times the level.
        /// </summary>
        private static readonly int[] LINE_SCORES = { 0, 10, 30, 50, 80 };

        private static readonly int[,] _board = new int[W, H]; // 0 empty, else piece index + 1
        /// <summary>
        /// The falling piece's cells relative to _pos, a copy of a SHAPES entry so rotating never
        /// changes the table; null when no piece is falling, which Render checks.
        /// </summary>
        private static Vector2Int[] _cells;
        /// <summary>
        /// Board cell of the piece's pivot, the cell it turns about.
        /// </summary>
        private static Vector2Int _pos;
        private static int _piece;
        /// <summary>
        /// _level starts at 1 and rises by one for every ten rows cleared in the run.
        /// </summary>
        private static int _score, _lines, _level = 1, _highScore;
        /// <summary>
        /// _running means a piece is falling and input is read; _gameOver means the last run ended,
        /// so Space or Enter restarts it.
        /// </summary>
        private static bool _running, _gameOver;
        /// <summary>
        /// Seconds gathered since the last step down; each step and each spawn reset it.
        /// </summary>
        private static float _fallTimer;

        private static GameObject _modal;
        private static Image[,] _cellImgs;
        private static Text _scoreText, _statusText, _highText;
        private static GameObject _startBtn;

        /// <summary>
        /// Receives the score and the game name, only when a run ends with a score above zero.
        /// </summary>
        private static Action<int, string> _onGameEnd;
        private static Action _onClose;
        private static Font _font;
        private static string _currentUser = "";

        public static bool IsModalActive => _modal != null && _modal.activeSelf;

        /// <summary>
        /// The fifth parameter is not read.
        /// </summary>
        public static void Initialize(string user, Font font, Action<int, string> onGameEnd, Action onClose, Func<string> unused)
        {
            _currentUser = user;
            _font = font;
            _onGameEnd = onGameEnd;
            _onClose = onClose;
            // Loads the high score for this user, so Initialize must run before a run ends or that
            // user's record is compared against the wrong value.
            LoadStats();
        }

        public static int GetHighScore() => _highScore;

        /// <summary>
        /// Each call destroys and rebuilds the modal; the board starts empty and idle.
        /// </summary>
        public static void Show(Transform parent, Font font, Func<Transform, Vector2, Vector2, GameObject> createBox, Func<Transform, string, int, FontStyle, TextAnchor, Color, Text> createText)
        {
            _font = font;
            // Destroying the old modal drops any run in progress without calling onGameEnd.
            if (_modal != null) UnityEngine.Object.Destroy(_modal);
            _running = false;
            _gameOver = false;

            _modal = createBox(parent, new Vector2(0.25f, 0.03f), new Vector2(0.75f, 0.97f));
            _modal.name = "TetrisGameModal";
            var modalImg = _modal.GetComponent<Image>();
            if (modalImg != null) modalImg.color = new Color(0.06f, 0.05f, 0.10f, 1f);

            var title = createText(_modal.transform, "BLOCK DROP", 26, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(0.75f, 0.55f, 1f));
            SetRect(title.rectTransform, 0.15f, 0.93f, 0.85f, 0.99f);

            // The X button closes through CloseGame, which pays nothing for the current run.
            CreateButton(_modal.transform, "X", 0.88f, 0.935f, 0.98f, 0.99f, new Color(0.82f, 0.22f, 0.2f), CloseGame, createText);

            _scoreText = createText(_modal.transform, "", 14, FontStyle.Bold, TextAnchor.MiddleLeft, Color.white);
            SetRect(_scoreText.rectTransform, 0.05f, 0.885f, 0.70f, 0.93f);
            _highText = createText(_modal.transform, "", 14, FontStyle.Bold, TextAnchor.MiddleRight, new Color(0.96f, 0.86f, 0.30f));
            SetRect(_highText.rectTransform, 0.70f, 0.885f, 0.95f, 0.93f);

            // The board keeps the 1:2 shape of its 10 x 20 cells.
            var board = new GameObject("Board");
            board.transform.SetParent(_modal.transform, false);
            var boardRt = board.AddComponent<RectTransform>();
            // Centred anchors with a fixed 300 by 600 size, so each cell is 30 by 30 before its
            // 1-unit inset on every side.
            SetRect(boardRt, 0.5f, 0.5f, 0.5f, 0.5f);
            boardRt.sizeDelta = new Vector2(300f, 600f);
            boardRt.anchoredPosition = new Vector2(0f, 20f);
            board.AddComponent<Image>().color = new Color(0.03f, 0.03f, 0.05f, 1f);
            _cellImgs = new Image[W, H];
            for (int x = 0; x < W; x++)
            {
                for (int y = 0; y < H; y++)
                {
                    var cell = new GameObject("Cell_" + x + "_" + y);
                    cell.transform.SetParent(board.transform, false);
                    var rt = cell.AddComponent<RectTransform>();
                    // Each cell's anchors are its fraction of the board with y counted from the
                    // bottom, matching board row 0; for example, cell (3, 0) spans x 0.3 to 0.4
                    // and y 0 to 0.05.
                    SetRect(rt, (float)x / W, (float)y / H, (float)(x + 1) / W, (float)(y + 1) / H);
                    rt.offsetMin = new Vector2(1f, 1f);
                    rt.offsetMax = new Vector2(-1f, -1f);
                    _cellImgs[x, y] = cell.AddComponent<Image>();
                }
            }

            _statusText = createText(_modal.transform, "", 16, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(1f, 0.4f, 0.4f));
            SetRect(_statusText.rectTransform, 0.05f, 0.10f, 0.95f, 0.15f);
            _startBtn = CreateButton(_modal.transform, "START", 0.35f, 0.045f, 0.65f, 0.10f, new Color(0.35f, 0.25f, 0.6f), StartGame, createText);

            var info = createText(_modal.transform, "Left/Right move | Up rotate | Down faster | Space drop", 11, FontStyle.Normal, TextAnchor.MiddleCenter, new Color(0.65f, 0.65f, 0.7f));
            SetRect(info.rectTransform, 0.03f, 0.005f, 0.97f, 0.045f);

            // Clears what an earlier run left, so Render paints an empty board with no falling
            // piece until START is pressed.
            Array.Clear(_board, 0, _board.Length);
            _cells = null;
            _modal.SetActive(true);
            Render();
        }

        /// <summary>
        /// The click goes through a ButtonActionProxy that holds the registered action's id, and
        /// the button's listener invokes the proxy.
        /// </summary>
        private static GameObject CreateButton(Transform parent, string label, float minX, float minY, float maxX, float maxY, Color color, Action onClick,
            Func<Transform, string, int, FontStyle, TextAnchor, Color, Text> createText)
        {
            var go = new GameObject(label + "_Btn");
            go.transform.SetParent(parent, false);
            SetRect(go.AddComponent<RectTransform>(), minX, minY, maxX, maxY);
            go.AddComponent<Image>().color = color;
            var btn = go.AddComponent<Button>();
            var proxy = go.AddComponent<ButtonActionProxy>();
            proxy.SetId(ButtonActionProxy.Register(onClick));
            btn.onClick.AddListener(new Action(proxy.Invoke));
            var txt = createText(go.transform, label, 16, FontStyle.Bold, TextAnchor.MiddleCenter, Color.white);
            SetRect(txt.rectTransform, 0f, 0f, 1f, 1f);
            return go;
        }

        /// <summary>
        /// Stretches rt over the anchor box with zero offsets, so the anchors alone set its size.
        /// </summary>
        private static void SetRect(RectTransform rt, float minX, float minY, float maxX, float maxY)
        {
            rt.anchorMin = new Vector2(minX, minY);
            rt.anchorMax = new Vector2(maxX, maxY);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        private static void StartGame()
        {
            Array.Clear(_board, 0, _board.Length);
            _score = 0;
            _lines = 0;
            _level = 1;
            _fallTimer = 0f;
            _gameOver = false;
            _running = true;
            // START is hidden during a run; EndGame shows it again.
            if (_startBtn != null) _startBtn.SetActive(false);
            if (_statusText != null) _statusText.text = "";
            Spawn();
            Render();
        }

        /// <summary>
        /// Stops the run without paying, hides the modal and hands back to the host.
        /// </summary>
        private static void CloseGame()
        {
            // Clearing _running before hiding the modal stops Update from reading keys, so no
            // piece moves after close.
            _running = false;
            if (_modal != null) _modal.SetActive(false);
            _onClose?.Invoke();
        }

        public static void Update()
        {
            // While hidden or idle, only a restart after a game over is accepted, by Space or
            // Enter.
            if (!IsModalActive || !_running)
            {
                if (IsModalActive && _gameOver && (Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return)))
                    StartGame();
                return;
            }

            // Moves and turns act once per key press; holding a key does not repeat them.
            if (Input.GetKeyDown(KeyCode.LeftArrow)) TryMove(-1, 0);
            if (Input.GetKeyDown(KeyCode.RightArrow)) TryMove(1, 0);
            if (Input.GetKeyDown(KeyCode.UpArrow)) Rotate();
            // Space hard-drops: the piece steps down until blocked and locks in the same frame,
            // skipping the timer.
            if (Input.GetKeyDown(KeyCode.Space))
            {
                while (TryMove(0, -1)) { }
                Lock();
            }
            else
            {
                // Unscaled time keeps the game running whatever time scale the host game sets.
                _fallTimer += Time.unscaledDeltaTime;
                // The fall interval is 0.8 s at level 1, 0.07 s less per level and never under 0.1
                // s, while holding Down forces 0.05 s; level 5 gives 0.8 - 0.28 = 0.52 s, and
                // level 11 or later gives 0.1 s.
                float interval = Input.GetKey(KeyCode.DownArrow) ? 0.05f : Mathf.Max(0.1f, 0.8f - 0.07f * (_level - 1));
                if (_fallTimer >= interval)
                {
                    // Resetting to zero instead of subtracting the interval discards leftover
                    // time.
                    _fallTimer = 0f;
                    // A piece that cannot step down locks on this tick, so it gets no extra delay
                    // once it rests.
                    if (!TryMove(0, -1)) Lock();
                }
            }
            Render();
        }

        /// <summary>
        /// A placement fits when every cell lies on the board and is empty; a cell above row 19
        /// counts as off the board.
        /// </summary>
        private static bool Fits(Vector2Int[] cells, Vector2Int pos)
        {
            foreach (var c in cells)
            {
                int x = c.x + pos.x, y = c.y + pos.y;
                if (x < 0 || x >= W || y < 0 || y >= H || _board[x, y] != 0) return false;
            }
            return true;
        }

        /// <summary>
        /// Moves only when the whole piece fits at the new spot; the returned bool lets the hard
        /// drop loop until a step fails.
        /// </summary>
        private static bool TryMove(int dx, int dy)
        {
            var next = new Vector2Int(_pos.x + dx, _pos.y + dy);
            if (!Fits(_cells, next)) return false;
            _pos = next;
            return true;
        }

        /// <summary>
        /// Turns the piece a quarter clockwise, trying one cell left or right when it does not
        /// fit in place. The square piece does not turn.
        /// </summary>
        private static void Rotate()
        {
            // Index 1 in SHAPES is the square.
            if (_piece == 1) return;
            var turned = new Vector2Int[_cells.Length];
            // Maps (x, y) to (y, -x), a clockwise quarter turn with y up; for example, the T's top
            // cell (0, 1) goes to (1, 0).
            for (int i = 0; i < _cells.Length; i++) turned[i] = new Vector2Int(_cells[i].y, -_cells[i].x);
            // Tries in place, then one cell left, then one right; if none fit, the piece stays as
            // it was, because _cells and _pos change only on success.
            foreach (int dx in new[] { 0, -1, 1 })
            {
                var pos = new Vector2Int(_pos.x + dx, _pos.y);
                if (Fits(turned, pos)) { _cells = turned; _pos = pos; return; }
            }
        }

        private static void Spawn()
        {
            // The int overload of Random.Range excludes the upper bound, so indices 0 to 6 are all
            // possible.
            _piece = UnityEngine.Random.Range(0, SHAPES.Length);
            _cells = (Vector2Int[])SHAPES[_piece].Clone();
            // The pivot starts at column 4, row 18; shapes reach up to y + 1, so their top cells
            // land in row 19, the top row.
            _pos = new Vector2Int(W / 2 - 1, H - 2);
            _fallTimer = 0f;
            // When the new piece overlaps blocks the run ends; EndGame clears _cells, so Render
            // then skips the piece.
            if (!Fits(_cells, _pos)) EndGame();
        }

        /// <summary>
        /// Writes the piece into the board, clears full rows, scores them and spawns the next
        /// piece.
        /// </summary>
        private static void Lock()
        {
            // Board cells store the piece index plus one, so 0 stays free to mean empty and the
            // value indexes COLORS directly.
            foreach (var c in _cells) _board[c.x + _pos.x, c.y + _pos.y] = _piece + 1;
            int cleared = 0;
            for (int y = 0; y < H; y++)
            {
                bool full = true;
                for (int x = 0; x < W && full; x++) full = _board[x, y] != 0;
                if (!full) continue;
                // Shifts every row from y upward down by one and fills the top row with empty
                // cells.
                for (int yy = y; yy < H; yy++)
                    for (int x = 0; x < W; x++)
                        _board[x, yy] = yy + 1 < H ? _board[x, yy + 1] : 0;
                cleared++;
                // Stepping y back re-checks the same row, which now holds the row that was above
                // it, so stacked full rows are all cleared.
                y--;
            }
            if (cleared > 0)
            {
                // Clearing 2 rows at level 3 adds 30 × 3 = 90; a piece spans at most four rows, so
                // cleared never exceeds the table's last index of 4.
                _score += LINE_SCORES[cleared] * _level;
                _lines += cleared;
                // Level is 1 plus the whole tens of lines: 10 lines give level 2 and 25 lines give
                // level 3.
                _level = 1 + _lines / 10;
            }
            Spawn();
        }

        private static void EndGame()
        {
            _running = false;
            _gameOver = true;
            _cells = null;
            // Compared before _highScore is updated, so a tie neither counts as a new high nor
            // saves.
            bool isNewHigh = _score > _highScore;
            if (isNewHigh)
            {
                _highScore = _score;
                SaveStats();
            }
            // The score reaches the host only here, at the end of a run, and only when above zero.
            if (_score > 0) _onGameEnd?.Invoke(_score, "Block Drop");
            if (_statusText != null)
                _statusText.text = isNewHigh ? $"NEW HIGH SCORE! +${_score} to pending" : $"GAME OVER  |  +${_score} to pending";
            if (_startBtn != null) _startBtn.SetActive(true);
            DabLogger.Info(DabLogger.LogModule.GAMES, $"Block Drop over: score {_score}, lines {_lines}");
        }

        private static void Render()
        {
            // Nothing is painted before Show has built the cell images.
            if (_cellImgs == null) return;
            for (int x = 0; x < W; x++)
                for (int y = 0; y < H; y++)
                    _cellImgs[x, y].color = COLORS[_board[x, y]];
            if (_cells != null)
                foreach (var c in _cells) _cellImgs[c.x + _pos.x, c.y + _pos.y].color = COLORS[_piece + 1];
            if (_scoreText != null) _scoreText.text = $"Score: ${_score}   Lines: {_lines}   Level: {_level}";
            if (_highText != null) _highText.text = $"High: ${_highScore}";
        }

        private static void LoadStats()
        {
            // A missing or unreadable file leaves the high score at 0; a first line that does not
            // parse sets it to 0 too, because TryParse writes its default.
            _highScore = 0;
            try
            {
                // The stats file sits in the user's game folder, so each user keeps their own high
                // score.
                string path = AccountPaths.GameFile(AccountPaths.UserDir(_currentUser), "tetris_stats.txt");
                if (File.Exists(path))
                {
                    var lines = File.ReadAllLines(path);
                    // Only the first line is read; SaveStats writes just the number.
                    if (lines.Length >= 1) int.TryParse(lines[0], out _highScore);
                }
            }
            catch (Exception ex) { DabLogger.Minor(DabLogger.LogModule.GAMES, $"[TetrisGame] Failed to load stats: {ex.Message}"); }
        }

        private static void SaveStats()
        {
            // Overwrites the whole file with the high score; a failure is logged and does not stop
            // the game.
            try { File.WriteAllText(AccountPaths.GameFile(AccountPaths.UserDir(_currentUser), "tetris_stats.txt"), _highScore.ToString()); }
            catch (Exception ex) { DabLogger.Minor(DabLogger.LogModule.GAMES, $"[TetrisGame] Failed to save stats: {ex.Message}"); }
        }
    }
}

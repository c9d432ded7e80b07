/*
 * Builds the games menu for a chosen category, opens each game, and moves game money between a
 * pending integer balance and a savings sub-account found by the name "Game Funds". Each enabled
 * menu button hides the games modal and calls a Show method. That method first calls the game's
 * Initialize with the current user, font and callbacks, then calls Show under _modalDim. Free
 * games report winnings through OnGameWinnings. The betting games take stakes from the Game Funds
 * account through OnPlinkoSpend and add wins to the pending balance through OnPlinkoWin. Cash-out
 * moves the pending total into the account, and both the pending total and the withdrawal window
 * are saved to per-user files.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using DradeNor.Games;

namespace DradeNor
{
    public partial class BankController
    {
        // === GAMES SYSTEM ===
        
        private void PopulateGameCategory(int category)
        {
            // Rebuilds the scroll content for category 0 (Play & Win), 1 (Daily) or 2 (Gambling).
            // It clears the old children, stacks a caption and buttons downward from the top, then
            // sizes the content to fit. Any other category value only clears the list and sets the
            // height to 20.
            if (_gamesScrollContent != null)
            {
                // Unity's Destroy is deferred to the end of the frame, so the old rows still exist
                // while the new ones are added during this call.
                for (int i = _gamesScrollContent.transform.childCount - 1; i >= 0; i--)
                    UnityEngine.Object.Destroy(_gamesScrollContent.transform.GetChild(i).gameObject);
            }
            
            // yPos is the top edge of the next row, measured downward from the content's top. Each
            // button takes 70 of height plus a 10 gap, so yPos drops 80 per button.
            float yPos = -10f;
            float btnHeight = 70f;
            float spacing = 10f;
            
            if (category == 0) // Play & Win
            {
                // The caption is stretched across the top with 10 units of margin on each side and
                // is 25 high. The following 30 drop leaves a 5-unit gap before the first button.
                Text infoText = CreateText(_gamesScrollContent.transform, "Win money just by playing! Earnings go to Pending.", 10, FontStyle.Italic, TextAnchor.MiddleLeft, new Color(0.5f, 0.5f, 0.5f));
                infoText.rectTransform.anchorMin = new Vector2(0f, 1f);
                infoText.rectTransform.anchorMax = new Vector2(1f, 1f);
                infoText.rectTransform.pivot = new Vector2(0.5f, 1f);
                infoText.rectTransform.anchoredPosition = new Vector2(0f, yPos);
                infoText.rectTransform.sizeDelta = new Vector2(-20f, 25f);
                yPos -= 30f;
                
                // The action hides the games modal before opening the game. The return action
                // passed to Initialize reopens the menu through ShowGamesModal.
                CreateTabbedGameButton(_gamesScrollContent.transform, "Snake", $"Classic snake - High Score: {SnakeGame.GetHighScore()}", yPos, btnHeight, () => { _gamesModal.SetActive(false); ShowSnakeGame(); }, new Color(0.18f, 0.28f, 0.18f));
                yPos -= btnHeight + spacing;
                
                CreateTabbedGameButton(_gamesScrollContent.transform, "Minesweeper", $"Clear the mines - High Score: ${MinesweeperGame.GetHighScore()}", yPos, btnHeight, () => { _gamesModal.SetActive(false); ShowMinesweeperGame(); }, new Color(0.18f, 0.28f, 0.18f));
                yPos -= btnHeight + spacing;
                
                CreateTabbedGameButton(_gamesScrollContent.transform, "Stacker", "Stack to the top! Win $25, $50, or $100!", yPos, btnHeight, () => { _gamesModal.SetActive(false); ShowStackerGame(); }, new Color(0.15f, 0.22f, 0.3f));
                yPos -= btnHeight + spacing;

                CreateTabbedGameButton(_gamesScrollContent.transform, "Block Drop", $"Classic falling blocks! High Score: ${TetrisGame.GetHighScore()}", yPos, btnHeight, () => { _gamesModal.SetActive(false); ShowTetrisGame(); }, new Color(0.2f, 0.15f, 0.35f));
                yPos -= btnHeight + spacing;

                CreateTabbedGameButton(_gamesScrollContent.transform, "Memory Match", $"Find matching pairs! High Score: ${MemoryMatchGame.GetHighScore()}", yPos, btnHeight, () => { _gamesModal.SetActive(false); ShowMemoryMatchGame(); }, new Color(0.15f, 0.3f, 0.25f));
                yPos -= btnHeight + spacing;

                CreateTabbedGameButton(_gamesScrollContent.transform, "Reaction Time", $"Test your reflexes! Best: ${ReactionTimeGame.GetHighScore()}", yPos, btnHeight, () => { _gamesModal.SetActive(false); ShowReactionTimeGame(); }, new Color(0.3f, 0.2f, 0.15f));
                yPos -= btnHeight + spacing;

                CreateTabbedGameButton(_gamesScrollContent.transform, "Brick Breaker", $"Break all the bricks! High Score: ${BrickBreakerGame.GetHighScore()}", yPos, btnHeight, () => { _gamesModal.SetActive(false); ShowBrickBreakerGame(); }, new Color(0.25f, 0.15f, 0.15f));
                yPos -= btnHeight + spacing;

                CreateTabbedGameButton(_gamesScrollContent.transform, "Flappy Bird", $"Level-based flappy run! High Score: ${FlappyBirdGame.GetHighScore()}", yPos, btnHeight, () => { _gamesModal.SetActive(false); ShowFlappyBirdGame(); }, new Color(0.12f, 0.22f, 0.34f));
                yPos -= btnHeight + spacing;
            }
            else if (category == 1) // Daily Games
            {
                Text infoText = CreateText(_gamesScrollContent.transform, "Free plays that reset every 24 hours!", 10, FontStyle.Italic, TextAnchor.MiddleLeft, new Color(0.5f, 0.5f, 0.5f));
                infoText.rectTransform.anchorMin = new Vector2(0f, 1f);
                infoText.rectTransform.anchorMax = new Vector2(1f, 1f);
                infoText.rectTransform.pivot = new Vector2(0.5f, 1f);
                infoText.rectTransform.anchoredPosition = new Vector2(0f, yPos);
                infoText.rectTransform.sizeDelta = new Vector2(-20f, 25f);
                yPos -= 30f;
                
                // Uses only the Hours and Minutes parts of the remaining TimeSpan, for example
                // "Next: 5h 12m". The countdown appears only when CanSpin is false.
                string spinStatus = WheelOfFortuneGame.CanSpin() ? "Spin available!" : $"Next: {WheelOfFortuneGame.GetTimeUntilNextSpin().Hours}h {WheelOfFortuneGame.GetTimeUntilNextSpin().Minutes}m";
                CreateTabbedGameButton(_gamesScrollContent.transform, "Wheel of Fortune", $"Spin to win up to $500! - {spinStatus}", yPos, btnHeight, () => { _gamesModal.SetActive(false); ShowWheelOfFortuneGame(); }, new Color(0.35f, 0.2f, 0.4f));
                yPos -= btnHeight + spacing;
                
                // A null action makes CreateTabbedGameButton draw this row greyed out with no
                // Button, so clicking it does nothing.
                CreateTabbedGameButton(_gamesScrollContent.transform, "Coming Soon", "More daily games will be added!", yPos, btnHeight, null, new Color(0.2f, 0.2f, 0.2f));
                yPos -= btnHeight + spacing;
            }
            else if (category == 2) // Gambling
            {
                Text infoText = CreateText(_gamesScrollContent.transform, "Bet from your Game Balance for a chance to win big!", 10, FontStyle.Italic, TextAnchor.MiddleLeft, new Color(0.5f, 0.5f, 0.5f));
                infoText.rectTransform.anchorMin = new Vector2(0f, 1f);
                infoText.rectTransform.anchorMax = new Vector2(1f, 1f);
                infoText.rectTransform.pivot = new Vector2(0.5f, 1f);
                infoText.rectTransform.anchoredPosition = new Vector2(0f, yPos);
                infoText.rectTransform.sizeDelta = new Vector2(-20f, 25f);
                yPos -= 30f;
                
                CreateTabbedGameButton(_gamesScrollContent.transform, "Plinko", $"Drop balls for big multipliers! Best: ${PlinkoGame.GetHighScore()}", yPos, btnHeight, () => { _gamesModal.SetActive(false); ShowPlinkoGame(); }, new Color(0.4f, 0.28f, 0.12f));
                yPos -= btnHeight + spacing;
                
                CreateTabbedGameButton(_gamesScrollContent.transform, "Crash", $"Cash out before it crashes! Best: ${CrashGame.GetBestWin()}", yPos, btnHeight, () => { _gamesModal.SetActive(false); ShowCrashGame(); }, new Color(0.5f, 0.3f, 0.1f));
                yPos -= btnHeight + spacing;
                
                CreateTabbedGameButton(_gamesScrollContent.transform, "Coin Flip", $"Double or nothing! Best: ${CoinFlipGame.GetBestWin()}", yPos, btnHeight, () => { _gamesModal.SetActive(false); ShowCoinFlipGame(); }, new Color(0.6f, 0.45f, 0.15f));
                yPos -= btnHeight + spacing;
                
                CreateTabbedGameButton(_gamesScrollContent.transform, "Dice Roll", $"Over or Under! Best: ${DiceRollGame.GetBestWin()}", yPos, btnHeight, () => { _gamesModal.SetActive(false); ShowDiceRollGame(); }, new Color(0.4f, 0.35f, 0.15f));
                yPos -= btnHeight + spacing;
                
                CreateTabbedGameButton(_gamesScrollContent.transform, "Higher or Lower", $"Card streak game! Best: ${HigherLowerGame.GetBestWin()}", yPos, btnHeight, () => { _gamesModal.SetActive(false); ShowHigherLowerGame(); }, new Color(0.3f, 0.18f, 0.4f));
                yPos -= btnHeight + spacing;
            }
            
            // The height is the distance covered plus a 10 bottom margin. For category 0: start at
            // -10, drop 30 for the caption, then eight rows of 80 reach -680, giving 690. Category
            // 1 gives 210 and category 2 gives 450.
            _gamesScrollContent.GetComponent<RectTransform>().sizeDelta = new Vector2(0f, Mathf.Abs(yPos) + 10f);
        }

        /// <summary>
        /// Builds one top-anchored row: a tinted background, a bold title in the upper half and a
        /// smaller description in the lower half. A null onClick marks the row as locked, which
        /// greys the background and text and leaves out the Button component.
        /// </summary>
        private void CreateTabbedGameButton(Transform parent, string title, string description, float yPos, float height, Action onClick, Color bgColor)
        {
            GameObject btn = new GameObject(title + "Btn");
            btn.transform.SetParent(parent, false);
            var img = btn.AddComponent<Image>();
            // Locked rows ignore bgColor and use a fixed translucent grey.
            img.color = onClick == null ? new Color(0.15f, 0.15f, 0.15f, 0.5f) : bgColor;
            RectTransform rect = btn.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(0f, yPos);
            // A width of -10 with stretched anchors and a centred pivot leaves 5 units free on
            // each side of the parent.
            rect.sizeDelta = new Vector2(-10f, height);
            if (onClick != null)
            {
                var btnComp = btn.AddComponent<Button>();
                // The click is routed through ButtonActionProxy. The action is registered, the
                // returned id is stored on the proxy, and the Button listener calls proxy.Invoke.
                var proxy = btn.AddComponent<ButtonActionProxy>();
                proxy.SetId(ButtonActionProxy.Register(onClick));
                btnComp.onClick.AddListener(new Action(proxy.Invoke));
            }

            bool isLocked = onClick == null;
            // The title colour defaults to green and is then overridden by the background tint.
            // Red and blue both above 0.3 gives pink. Red above 0.3 with green above 0.2 and blue
            // below 0.2 gives gold. Wheel of Fortune (0.35, 0.2, 0.4) is pink, since its green is
            // not above 0.2. Plinko (0.4, 0.28, 0.12) is gold. Higher or Lower (0.3, 0.18, 0.4)
            // stays green because its red is not above 0.3.
            Color titleColor = isLocked ? new Color(0.4f, 0.4f, 0.4f) : new Color(0.4f, 0.9f, 0.4f);
            if (bgColor.r > 0.3f && bgColor.b > 0.3f) titleColor = isLocked ? new Color(0.4f, 0.4f, 0.4f) : new Color(0.9f, 0.5f, 0.9f);
            if (bgColor.r > 0.3f && bgColor.g > 0.2f && bgColor.b < 0.2f) titleColor = isLocked ? new Color(0.4f, 0.4f, 0.4f) : new Color(1f, 0.8f, 0.3f);

            Text txt = CreateText(btn.transform, title, 16, FontStyle.Bold, TextAnchor.MiddleLeft, titleColor);
            // The title fills 50% to 95% of the row height and the description fills 8% to 50%.
            // Both are inset 3% from each side, and zeroed offsets make the anchors define the
            // exact rectangle.
            txt.rectTransform.anchorMin = new Vector2(0.03f, 0.5f);
            txt.rectTransform.anchorMax = new Vector2(0.97f, 0.95f);
            txt.rectTransform.offsetMin = Vector2.zero;
            txt.rectTransform.offsetMax = Vector2.zero;

            Text descText = CreateText(btn.transform, description, 11, FontStyle.Normal, TextAnchor.MiddleLeft, isLocked ? new Color(0.35f, 0.35f, 0.35f) : new Color(0.6f, 0.6f, 0.6f));
            descText.rectTransform.anchorMin = new Vector2(0.03f, 0.08f);
            descText.rectTransform.anchorMax = new Vector2(0.97f, 0.5f);
            descText.rectTransform.offsetMin = Vector2.zero;
            descText.rectTransform.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Initialize runs before Show so the game has the user, font, winnings callback and
        /// return-to-menu action before it builds anything. Show receives wrappers around CreateBox
        /// and CreateText to build its UI under the dimmed overlay.
        /// </summary>
        private void ShowSnakeGame()
        {
            SnakeGame.Initialize(_currentUser, _font, OnGameWinnings, () => ShowGamesModal(), null);
            SnakeGame.Show(_modalDim.transform, _font,
                (parent, pos, size) => CreateBox(parent, pos, size),
                (parent, text, size, style, align, color) => CreateText(parent, text, size, style, align, color));

            // Records the game's path through UpdateUrl once the game is shown.
            UpdateUrl("/settings/games/snake");
        }

        private void ShowMinesweeperGame()
        {
            // Unlike Snake, Minesweeper's Initialize is called with only four arguments.
            MinesweeperGame.Initialize(
                _currentUser,
                _font,
                OnGameWinnings,
                () => ShowGamesModal()
            );
            
            MinesweeperGame.Show(_modalDim.transform, _font,
                (parent, pos, size) => CreateBox(parent, pos, size),
                (parent, text, size, style, align, color) => CreateText(parent, text, size, style, align, color));

            UpdateUrl("/settings/games/minesweeper");
        }

        private void ShowStackerGame()
        {
            // Stacker's Show takes only a parent transform, so it gets no box or text factories.
            StackerGame.Initialize(_currentUser, _font, OnGameWinnings, () => ShowGamesModal());
            StackerGame.Show(_modalDim.transform);
            UpdateUrl("/settings/games/stacker");
        }

        private void ShowWheelOfFortuneGame()
        {
            WheelOfFortuneGame.Initialize(_currentUser, _font, OnGameWinnings, () => ShowGamesModal());
            WheelOfFortuneGame.Show(_modalDim.transform);
            UpdateUrl("/settings/games/wheel");
        }

        private void ShowPlinkoGame()
        {
            // The betting games all use the same wiring. Wins go to OnPlinkoWin and stakes to
            // OnPlinkoSpend. The available stake comes from GetGameFundsBalance, and the credit
            // score is read through a lambda at the time the game asks. RebuildAccountsList lets
            // the game refresh the account list after balances change.
            PlinkoGame.Initialize(_currentUser, _font, OnPlinkoWin, OnPlinkoSpend, GetGameFundsBalance, () => GetCurrentCreditScore(), () => ShowGamesModal(), RebuildAccountsList);
            PlinkoGame.Show(_modalDim.transform, _font,
                (parent, pos, size) => CreateBox(parent, pos, size),
                (parent, text, size, style, align, color) => CreateText(parent, text, size, style, align, color));
            UpdateUrl("/settings/games/plinko");
        }

        private void ShowCrashGame()
        {
            // Uses the same callbacks as Plinko, so Crash wins and bets share the same pending
            // balance and Game Funds account.
            CrashGame.Initialize(_currentUser, _font, OnPlinkoWin, OnPlinkoSpend, GetGameFundsBalance, () => GetCurrentCreditScore(), () => ShowGamesModal(), RebuildAccountsList);
            CrashGame.Show(_modalDim.transform, _font,
                (parent, pos, size) => CreateBox(parent, pos, size),
                (parent, text, size, style, align, color) => CreateText(parent, text, size, style, align, color));
            UpdateUrl("/settings/games/crash");
        }

        private void ShowCoinFlipGame()
        {
            CoinFlipGame.Initialize(_currentUser, _font, OnPlinkoWin, OnPlinkoSpend, GetGameFundsBalance, () => GetCurrentCreditScore(), () => ShowGamesModal(), RebuildAccountsList);
            CoinFlipGame.Show(_modalDim.transform, _font,
                (parent, pos, size) => CreateBox(parent, pos, size),
                (parent, text, size, style, align, color) => CreateText(parent, text, size, style, align, color));
            UpdateUrl("/settings/games/coinflip");
        }

        private void ShowDiceRollGame()
        {
            DiceRollGame.Initialize(_currentUser, _font, OnPlinkoWin, OnPlinkoSpend, GetGameFundsBalance, () => GetCurrentCreditScore(), () => ShowGamesModal(), RebuildAccountsList);
            DiceRollGame.Show(_modalDim.transform, _font,
                (parent, pos, size) => CreateBox(parent, pos, size),
                (parent, text, size, style, align, color) => CreateText(parent, text, size, style, align, color));
            UpdateUrl("/settings/games/diceroll");
        }

        private void ShowHigherLowerGame()
        {
            HigherLowerGame.Initialize(_currentUser, _font, OnPlinkoWin, OnPlinkoSpend, GetGameFundsBalance, () => GetCurrentCreditScore(), () => ShowGamesModal(), RebuildAccountsList);
            HigherLowerGame.Show(_modalDim.transform, _font,
                (parent, pos, size) => CreateBox(parent, pos, size),
                (parent, text, size, style, align, color) => CreateText(parent, text, size, style, align, color));
            UpdateUrl("/settings/games/higherlower");
        }

        private void ShowTetrisGame()
        {
            // Wired like Snake: winnings go to the pending balance, and the fifth argument is
            // null.
            TetrisGame.Initialize(_currentUser, _font, OnGameWinnings, () => ShowGamesModal(), null);
            TetrisGame.Show(_modalDim.transform, _font,
                (parent, pos, size) => CreateBox(parent, pos, size),
                (parent, text, size, style, align, color) => CreateText(parent, text, size, style, align, color));
            UpdateUrl("/settings/games/tetris");
        }

        private void ShowMemoryMatchGame()
        {
            MemoryMatchGame.Initialize(_currentUser, _font, OnGameWinnings, () => ShowGamesModal(), null);
            MemoryMatchGame.Show(_modalDim.transform, _font,
                (parent, pos, size) => CreateBox(parent, pos, size),
                (parent, text, size, style, align, color) => CreateText(parent, text, size, style, align, color));
            UpdateUrl("/settings/games/memorymatch");
        }

        private void ShowReactionTimeGame()
        {
            ReactionTimeGame.Initialize(_currentUser, _font, OnGameWinnings, () => ShowGamesModal(), null);
            ReactionTimeGame.Show(_modalDim.transform, _font,
                (parent, pos, size) => CreateBox(parent, pos, size),
                (parent, text, size, style, align, color) => CreateText(parent, text, size, style, align, color));
            UpdateUrl("/settings/games/reactiontime");
        }

        private void ShowBrickBreakerGame()
        {
            BrickBreakerGame.Initialize(_currentUser, _font, OnGameWinnings, () => ShowGamesModal(), null);
            BrickBreakerGame.Show(_modalDim.transform, _font,
                (parent, pos, size) => CreateBox(parent, pos, size),
                (parent, text, size, style, align, color) => CreateText(parent, text, size, style, align, color));
            UpdateUrl("/settings/games/brickbreaker");
        }

        private void ShowFlappyBirdGame()
        {
            FlappyBirdGame.Initialize(_currentUser, _font, OnGameWinnings, () => ShowGamesModal(), null);
            FlappyBirdGame.Show(_modalDim.transform, _font,
                (parent, pos, size) => CreateBox(parent, pos, size),
                (parent, text, size, style, align, color) => CreateText(parent, text, size, style, align, color));
            UpdateUrl("/settings/games/flappybird");
        }

        /// <summary>
        /// Adds a betting win to the pending integer balance, not to the Game Funds account. The
        /// money reaches the account only through OnCashOutToGameFunds. The balance is saved
        /// immediately so it survives a reload.
        /// </summary>
        private void OnPlinkoWin(int amount)
        {
            _gameFundsBalance += amount;
            SaveGameFunds();
            DabLogger.Info(DabLogger.LogModule.GAMES, $"Plinko win: +${amount}, Total pending: ${_gameFundsBalance}");
        }

        /// <summary>
        /// Deducts a stake from the Game Funds account. If the account is missing or its balance is
        /// below the amount, nothing is deducted or saved, and the caller gets no signal. For
        /// example, a balance of 30 with an amount of 50 stays at 30, so callers compare against
        /// GetGameFundsBalance first.
        /// </summary>
        private void OnPlinkoSpend(int amount)
        {
            // Use game funds from Game Funds account
            var gameFundsAccount = _subAccounts.Find(a => a.FriendlyName == "Game Funds");
            if (gameFundsAccount != null && gameFundsAccount.Balance >= amount)
            {
                gameFundsAccount.Balance -= amount;
                SaveUserBankAccounts();
                DabLogger.Info(DabLogger.LogModule.GAMES, $"Plinko bet: -${amount}, Game Balance: ${gameFundsAccount.Balance}");
            }
        }
        
        /// <summary>
        /// Returns the balance of the first account named exactly "Game Funds", or 0 when there is
        /// no such account.
        /// </summary>
        private float GetGameFundsBalance()
        {
            var gameFundsAccount = _subAccounts.Find(a => a.FriendlyName == "Game Funds");
            return gameFundsAccount?.Balance ?? 0f;
        }

        /// <summary>
        /// Creates the Game Funds savings account on demand, with newly generated routing and
        /// account numbers and a zero balance. It does nothing if an account with that name already
        /// exists, so repeated calls add only one account.
        /// </summary>
        private void EnsureGameFundsAccount()
        {
            var gameFundsAccount = _subAccounts.Find(a => a.FriendlyName == "Game Funds");
            if (gameFundsAccount == null)
            {
                gameFundsAccount = new BankSubAccount()
                {
                    FriendlyName = "Game Funds",
                    Type = BankSubAccountType.Savings,
                    RoutingNumber = GenerateRoutingNumber9(),
                    AccountNumber = GenerateAccountNumber12(),
                    Balance = 0f,
                    HasSavingsGoal = false,
                    SavingsGoal = 0f,
                    GoalName = "",
                    GoalDeadline = ""
                };
                _subAccounts.Add(gameFundsAccount);
                SaveUserBankAccounts();
                
                // The shop payment dropdown is refreshed only when both its dropdown and its
                // status text exist, so the new account can then be selected there.
                if (_gamePurchaseAccountDropdown != null && _gamePurchaseStatusText != null)
                {
                    ShopPaymentUI.RefreshAccountDropdown(_gamePurchaseAccountDropdown, _gamePurchaseStatusText, this);
                }
                
                // Rebuilds the account list so the new account appears immediately.
                RebuildAccountsList();
                DabLogger.Info(DabLogger.LogModule.GAMES, "Created Game Funds account");
            }
        }

        /// <summary>
        /// Free games credit their winnings here, to the pending balance; the string argument is
        /// not read.
        /// </summary>
        private void OnGameWinnings(int amount, string unused)
        {
            _gameFundsBalance += amount;
            SaveGameFunds();
            DabLogger.Info(DabLogger.LogModule.GAMES, $"Game winnings added: ${amount}, Total pending: ${_gameFundsBalance}");
        }

        /// <summary>
        /// Moves the whole pending balance into the Game Funds account, creating the account first
        /// if needed. A pending balance of zero or less returns early. If the account still cannot
        /// be found, the pending balance is left unchanged.
        /// </summary>
        private void OnCashOutToGameFunds()
        {
            if (_gameFundsBalance <= 0) return;
            
            var gameFundsAccount = _subAccounts.Find(a => a.FriendlyName == "Game Funds");
            if (gameFundsAccount == null)
            {
                EnsureGameFundsAccount();
                gameFundsAccount = _subAccounts.Find(a => a.FriendlyName == "Game Funds");
            }
            
            if (gameFundsAccount != null)
            {
                // The amount is captured before pending is zeroed so the notification and log
                // report what was moved. For example, pending 120 and account 30 leave the account
                // at 150 and send a deposit notice of 120.
                int amountToTransfer = _gameFundsBalance;
                
                gameFundsAccount.Balance += amountToTransfer;
                _gameFundsBalance = 0;
                
                // Both files are saved so the account gain and the zeroed pending balance are
                // written together.
                SaveUserBankAccounts();
                SaveGameFunds();
                RebuildAccountsList();
                
                if (_gameFundsText != null)
                    _gameFundsText.text = "$0";
                if (_gameBalanceText != null)
                    _gameBalanceText.text = $"${gameFundsAccount.Balance:N0}";
                // The cash-out button is disabled by greying its image and text and destroying its
                // Button component, so it cannot be clicked again in this view.
                if (_cashOutButton != null)
                {
                    var img = _cashOutButton.GetComponent<Image>();
                    if (img != null) img.color = new Color(0.3f, 0.3f, 0.3f);
                    var btn = _cashOutButton.GetComponent<Button>();
                    if (btn != null) UnityEngine.Object.Destroy(btn);
                    var txt = _cashOutButton.GetComponentInChildren<Text>();
                    if (txt != null) txt.color = new Color(0.5f, 0.5f, 0.5f);
                }
                
                BankContact.NotifyDeposit(amountToTransfer, gameFundsAccount.Balance, "Game Winnings Cash Out");
                DabLogger.Info(DabLogger.LogModule.GAMES, $"Cashed out ${amountToTransfer} to Game Funds account, New balance: ${gameFundsAccount.Balance}");
            }
        }

        /// <summary>
        /// Writes the pending balance as plain integer text to the user's game funds file. With no
        /// current user nothing is written. IO errors are logged as critical instead of being
        /// thrown.
        /// </summary>
        private void SaveGameFunds()
        {
            try
            {
                if (string.IsNullOrEmpty(_currentUser)) return;
                string path = AccountPaths.GameFunds(AccountPaths.UserDir(_currentUser));
                System.IO.File.WriteAllText(path, _gameFundsBalance.ToString());
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.GAMES, $"Failed to save game funds: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads the pending balance. A missing file or non-integer text keeps the current value.
        /// The withdrawal state loads inside the same try, so an exception while reading the funds
        /// file means it is not loaded.
        /// </summary>
        private void LoadGameFunds()
        {
            try
            {
                if (string.IsNullOrEmpty(_currentUser)) return;
                string path = AccountPaths.GameFunds(AccountPaths.UserDir(_currentUser));
                if (System.IO.File.Exists(path))
                {
                    string value = System.IO.File.ReadAllText(path).Trim();
                    if (int.TryParse(value, out int balance))
                    {
                        _gameFundsBalance = balance;
                    }
                }
                LoadGameFundsWithdrawalState();
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.GAMES, $"Failed to load game funds: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Stores the last withdrawal time as DateTime ticks and the amount withdrawn in the
        /// current window, separated by '|'. LoadGameFundsWithdrawalState reads this format back.
        /// </summary>
        private void SaveGameFundsWithdrawalState()
        {
            try
            {
                if (string.IsNullOrEmpty(_currentUser)) return;
                string path = AccountPaths.GameWithdrawalState(AccountPaths.UserDir(_currentUser));
                string data = $"{_lastGameFundsWithdrawal.Ticks}|{_withdrawnThisPeriod}";
                System.IO.File.WriteAllText(path, data);
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.GAMES, $"Failed to save withdrawal state: {ex.Message}");
            }
        }
        
        private void LoadGameFundsWithdrawalState()
        {
            try
            {
                if (string.IsNullOrEmpty(_currentUser)) return;
                string path = AccountPaths.GameWithdrawalState(AccountPaths.UserDir(_currentUser));
                if (System.IO.File.Exists(path))
                {
                    // Expects at least two '|'-separated fields. Each field is parsed on its own,
                    // so a bad field keeps its previous value while the other field still loads.
                    string[] parts = System.IO.File.ReadAllText(path).Trim().Split('|');
                    if (parts.Length >= 2)
                    {
                        if (long.TryParse(parts[0], out long ticks))
                            _lastGameFundsWithdrawal = new System.DateTime(ticks);
                        if (float.TryParse(parts[1], out float withdrawn))
                            _withdrawnThisPeriod = withdrawn;

                        // Starts a fresh 10-minute window when loading. If 10 or more minutes have
                        // passed since the last withdrawal, the withdrawn amount is cleared. For
                        // example, 250 withdrawn 12 minutes ago becomes 0, while 250 withdrawn 4
                        // minutes ago stays.
                        if ((System.DateTime.Now - _lastGameFundsWithdrawal).TotalMinutes >= 10)
                            _withdrawnThisPeriod = 0f;
                    }
                }
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.GAMES, $"Failed to load withdrawal state: {ex.Message}");
            }
        }

        /// <summary>
        /// Accounts are identified only by their FriendlyName, so renaming an account changes the
        /// result.
        /// </summary>
        private bool IsGameFundsAccount(BankSubAccount account)
        {
            return account != null && account.FriendlyName == "Game Funds";
        }

        private bool IsOnlineGameBalanceAccount(BankSubAccount account)
        {
            return account != null && account.FriendlyName == "Online - Game Balance";
        }

        /// <summary>
        /// Shows a strip at the bottom of the account detail modal with either the remaining
        /// allowance or a reset countdown. Any existing strip is removed first, so repeated calls
        /// leave just one.
        /// </summary>
        private void ShowGameFundsWithdrawalLimitInfo()
        {
            HideGameFundsWithdrawalLimitInfo();
            
            if (_accountDetailModal == null) return;
            
            float limit = GetGameFundsWithdrawalLimit();
            float allowance = GetRemainingWithdrawalAllowance();
            float timeUntilReset = GetTimeUntilWithdrawalReset();
            
            string displayText;
            Color textColor;
            
            // timeUntilReset is read as fractional minutes: 3.5 gives mins 3 and secs 30, shown as
            // "Resets in 3:30". This branch requires both an exhausted allowance and a positive
            // wait; otherwise the allowance line is shown.
            if (allowance <= 0 && timeUntilReset > 0)
            {
                int mins = Mathf.FloorToInt(timeUntilReset);
                int secs = Mathf.FloorToInt((timeUntilReset - mins) * 60);
                displayText = $"Withdrawal Limit Reached | Resets in {mins}:{secs:D2}";
                textColor = new Color(1f, 0.4f, 0.4f);
            }
            else
            {
                displayText = $"Withdraw Limit: ${allowance:N0} / ${limit:N0} per 10 min (Credit: {GetCurrentCreditScore()})";
                // The text is green while more than half the limit remains and orange otherwise.
                // With a limit of 1000, an allowance of 600 is green and 400 is orange.
                textColor = allowance > limit * 0.5f ? new Color(0.5f, 0.8f, 0.5f) : new Color(1f, 0.7f, 0.3f);
            }
            
            _gameFundsLimitBg = new GameObject("LimitInfoBg");
            _gameFundsLimitBg.transform.SetParent(_accountDetailModal.transform, false);
            RectTransform limitRt = _gameFundsLimitBg.AddComponent<RectTransform>();
            // Anchored to 8%–92% of the modal's width and 2%–8% of its height, with zero offsets.
            limitRt.anchorMin = new Vector2(0.08f, 0.02f);
            limitRt.anchorMax = new Vector2(0.92f, 0.08f);
            limitRt.offsetMin = Vector2.zero;
            limitRt.offsetMax = Vector2.zero;
            Image limitBgImg = _gameFundsLimitBg.AddComponent<Image>();
            limitBgImg.color = new Color(0.15f, 0.12f, 0.1f, 0.95f);
            
            _gameFundsLimitText = CreateText(_gameFundsLimitBg.transform, displayText, 10, FontStyle.Normal, TextAnchor.MiddleCenter, textColor);
            _gameFundsLimitText.rectTransform.anchorMin = Vector2.zero;
            _gameFundsLimitText.rectTransform.anchorMax = Vector2.one;
            _gameFundsLimitText.rectTransform.offsetMin = Vector2.zero;
            _gameFundsLimitText.rectTransform.offsetMax = Vector2.zero;
        }
        
        /// <summary>
        /// Destroys the strip and clears both references. The text is a child of the strip, so it
        /// is destroyed along with it.
        /// </summary>
        private void HideGameFundsWithdrawalLimitInfo()
        {
            if (_gameFundsLimitBg != null)
            {
                Destroy(_gameFundsLimitBg);
                _gameFundsLimitBg = null;
            }
            _gameFundsLimitText = null;
        }
    }
}

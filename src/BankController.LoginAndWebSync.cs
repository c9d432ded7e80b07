/*
 * Handles the bank's sign-up and sign-in buttons and the game's two-way sync with a web server.
 * Registration checks the input, may charge a penalty, registers on the server when it is
 * reachable, writes the local account file and then signs in through OnLoginClicked. Login asks
 * the server first and falls back to local checks only when the server cannot be reached. It then
 * runs freeze, closure, file and password checks before loading per-user settings and showing the
 * dashboard. SyncPortfolioToWeb snapshots balances on the main thread, pushes them from a
 * background task and queues website actions for ProcessPendingWebsiteActions, which carries each
 * out and confirms it; busy flags make each step skip a call while its earlier run is still going.
 */
using System;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Net.Http;
using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;
using MelonLoader;
using DradeNor.TrashGrabber;
using UnityEngine.SceneManagement;

namespace DradeNor;

public partial class BankController : MonoBehaviour
{
    /// <summary>
    /// Validates the form, takes the penalty if one applies, creates the server account and then
    /// the local file, and finally logs the new user in. Each failure shows a message in
    /// _registerError and returns before anything further is written.
    /// </summary>
    private void OnRegisterClicked()
    {
        // Clears any message left from an earlier attempt, so a later failure shows only its own
        // error.
        UiBuilders.SetError(_registerError, "");
        // Missing input fields count as empty text. Trimming means a name typed as "  bob  " is
        // checked and stored as "bob".
        var username = (_regUserInput?.text ?? "").Trim();
        var pass = (_regPassInput?.text ?? "").Trim();
        var nickname = (_regNickInput?.text ?? "").Trim();
        
        // Checks run in order and the first failure wins. "ab" fails here on length; "a-b" passes
        // the length check but fails the character rule below.
        if (username.Length < 3) { UiBuilders.SetError(_registerError, "Username must be at least 3 characters."); return; }
        // The upper length limit is the value of BankController.LocalDerivedKeyBytes, and the
        // message quotes the same constant, so both change together.
        if (username.Length > BankController.LocalDerivedKeyBytes) { UiBuilders.SetError(_registerError, $"Username must be {BankController.LocalDerivedKeyBytes} characters or less."); return; }
        // The password is trimmed before this check, so leading or trailing spaces do not count
        // toward the six characters.
        if (pass.Length < 6) { UiBuilders.SetError(_registerError, "Password must be at least 6 characters."); return; }
        if (!System.Text.RegularExpressions.Regex.IsMatch(username, @"^[a-zA-Z0-9_]+$")) { UiBuilders.SetError(_registerError, "Username can only contain letters, numbers, and underscores."); return; }
        
        // The file path and all server calls below use the sanitized name, not the raw input.
        var safeName = SanitizeUsername(username);
        
        // Default nickname to "My Account" if none provided
        if (string.IsNullOrWhiteSpace(nickname))
        {
            nickname = "My Account";
        }

        // Makes sure the accounts folder exists before the path is built and tested; the call does
        // nothing when the folder is already there.
        Directory.CreateDirectory(Main.AccountsPath);
        var path = GetAccountPath(safeName);
        // An existing local file blocks registration before any penalty is charged or any server
        // call is made.
        if (File.Exists(path)) { UiBuilders.SetError(_registerError, "That username is already taken."); return; }

        // Check for prior security violations - 5000 penalty for new accounts. It is taken before
        // the server account is made, so a registration denied for want of it leaves none there.
        float REGISTRATION_PENALTY = 5000f;
        // Records which balance paid the penalty, so a refund goes back to the same place. It
        // stays null when no penalty was due.
        FundingSource? penaltySource = null;
        // Cash is tried first and card only if cash cannot cover the full 5000. A partial payment
        // split across both is never taken.
        if (BankSecurity.HasPriorViolations(Main.AccountsPath))
        {
            if (GameBalances.TrySpend(REGISTRATION_PENALTY, FundingSource.Cash, "Account Registration Penalty")) penaltySource = FundingSource.Cash;
            else if (GameBalances.TrySpend(REGISTRATION_PENALTY, FundingSource.Card, "Account Registration Penalty")) penaltySource = FundingSource.Card;
            
            // Neither balance could pay, so registration stops here with no money taken and no
            // account created.
            if (penaltySource == null)
            {
                UiBuilders.SetError(_registerError, $"ACCOUNT REGISTRATION DENIED\n\nPENALTY: $5,000 required due to prior security violation.\nYou need $5,000 in cash or card to create a new account.\n\nInsufficient funds to pay penalty.");
                return;
            }
            // Saves the game right after the spend, so the charge persists even if a later step
            // fails.
            ForceGameSave();
        }
        
        // Create account with WebAPI integration
        if (_webApiAvailable)
        {
            DabLogger.Info(DabLogger.LogModule.BANK, $"Registering user '{safeName}' via WebAPI...");
            // The server account is created before the local file, so a server rejection leaves no
            // local file behind.
            var registerResponse = WebApiClient.Register(safeName, pass, nickname, true);

            // On server failure, a penalty taken earlier is deposited back to its source. The game
            // is saved again only when that refund succeeds.
            if (!registerResponse.Success)
            {
                // A penalty taken above goes back where it came from.
                if (penaltySource != null && GameBalances.TryDeposit(REGISTRATION_PENALTY, penaltySource.Value, "Account Registration Penalty Refund")) ForceGameSave();
                UiBuilders.SetError(_registerError, $"Registration failed: {registerResponse.Error}");
                DabLogger.Minor(DabLogger.LogModule.BANK, $"WebAPI registration failed: {registerResponse.Error}");
                return;
            }

            DabLogger.Info(DabLogger.LogModule.BANK, $"WebAPI registration successful! User ID: {registerResponse.UserId}");
            
            // Kept for the zero-balance sync at the end. The login call below overwrites it when
            // its own server login succeeds.
            _webApiUserId = registerResponse.UserId;
        }
        else
        {
            // With the server offline, only the local file is written; _webApiUserId keeps
            // whatever value it already held.
            DabLogger.Info(DabLogger.LogModule.BANK, "WebAPI offline - creating local account only");
        }

        // The local record stores only a hash of the password, made by CreateLocalPasswordHash,
        // plus the nickname and today's date.
        var acc = new BankAccountData
        {
            Username = safeName,
            PassHash = BankController.CreateLocalPasswordHash(pass),
            AccountNickname = nickname,
            Created = DateTime.Now.ToString("yyyy-MM-dd")
        };
        // The file is written only after every check and the server step have passed.
        SaveAccount(path, acc);

        // The new user is signed in through the login's own path, which also gets the server
        // token and loads every per-user setting.
        _loginUserInput.text = safeName;
        // The untrimmed original is no longer needed; the trimmed password is put into the login
        // form so OnLoginClicked reads exactly what was registered.
        _loginPassInput.text = pass;
        OnLoginClicked();

        // Initial zero balance sync for the new web user, now that the login holds its token
        if (_webApiAvailable && _webApiUserId > 0)
        {
            // Failures of this initial zero-balance push are ignored, so a network error cannot
            // undo a registration that already succeeded.
            try
            {
                WebApiClient.UpdateBalance(_webApiUserId, 0f, 0f, false);
            }
            catch { }
        }
    }

    /// <summary>
    /// The order of checks matters: server authentication, then freeze, closure, local file and
    /// local password. Only after all of them pass are _currentUser and the per-user systems set.
    /// Any failure shows a message or modal and returns early.
    /// </summary>
    private void OnLoginClicked()
    {
        UiBuilders.SetError(_loginError, "");
        var username = (_loginUserInput?.text ?? "").Trim();
        var pass = (_loginPassInput?.text ?? "").Trim();
        
        // Both fields are required; an empty username is still passed to the auth-failure log as
        // the empty string.
        if (username.Length < 1 || pass.Length < 1) 
        { 
            UiBuilders.SetError(_loginError, "Please enter username and password."); 
            DabLogger.AuthFailed(username, "Empty username or password");
            return; 
        }
        // Every later lookup (server, file path, freeze and closure records, settings) uses this
        // sanitized name.
        var u = SanitizeUsername(username);

        // FIRST - always try WebAPI authentication if available
        if (_webApiAvailable)
        {
            DabLogger.Info(DabLogger.LogModule.BANK, $"Attempting WebAPI login for '{u}'...");

            // Wrong credentials reported by the server end login here. Only an error starting with
            // "Exception:" or containing "Empty response" lets the local check take over.
            var loginResponse = WebApiClient.Login(u, pass, "tool");

            if (!loginResponse.Success)
            {
                // Only fall back to local auth if the server is genuinely unreachable
                // (empty response or network exception), NOT for wrong credentials
                bool serverUnreachable = loginResponse.Error != null &&
                    (loginResponse.Error.StartsWith("Exception:", StringComparison.OrdinalIgnoreCase) ||
                     loginResponse.Error.Contains("Empty response"));

                if (serverUnreachable)
                {
                    DabLogger.Minor(DabLogger.LogModule.BANK, $"Server unreachable, falling back to local auth: {loginResponse.Error}");
                    // Clearing the flag makes the rest of this login, and later calls to
                    // SyncPortfolioToWeb and ProcessPendingWebsiteActions, skip the server until
                    // something sets the flag again.
                    _webApiAvailable = false;
                }
                else
                {
                    // Server responded but says credentials are wrong - trust it!
                    UiBuilders.SetError(_loginError, "Login failed: " + loginResponse.Error);
                    DabLogger.AuthFailed(u, "WebAPI login failed: " + loginResponse.Error);
                    return;
                }
            }
            else
            {
                DabLogger.Info(DabLogger.LogModule.BANK, $"? WebAPI login successful! User: {loginResponse.Nickname}");

                // This server user id is used by every later server call in this file, including
                // the freeze sync and the action fetches.
                _webApiUserId = loginResponse.UserId;

                // Ensure local account exists for this web user
                var localPath = GetAccountPath(u);
                // An account that exists only on the server gets a local file hashed from the
                // password just entered. That lets the local password check below pass. An
                // existing local file is left as it is and still has to match.
                if (!File.Exists(localPath))
                {
                    DabLogger.Info(DabLogger.LogModule.BANK, "Creating local account from WebAPI authentication...");
                    // The nickname falls back to the username, and the creation date falls back to
                    // today, when the server returns none.
                    var newAcc = new BankAccountData
                    {
                        Username = u,
                        PassHash = BankController.CreateLocalPasswordHash(pass),
                        AccountNickname = loginResponse.Nickname ?? u,
                        Created = loginResponse.CreatedAt ?? DateTime.Now.ToString("yyyy-MM-dd")
                    };
                    SaveAccount(localPath, newAcc);
                }
            }
        }
        
        // SECOND - check freeze status
        // Migrate account to per-user folder structure if needed
        AccountPaths.MigrateIfNeeded(AccountPaths.UserDir(u), u);

        // A frozen account can still get in if the website has queued a restore. Otherwise login
        // stops at the frozen modal.
        if (BankSecurity.IsAccountFrozen(Main.AccountsPath, u))
        {
            // Before showing the freeze modal, check for a pending restore_accounts
            // action from the website. If found, process the restore, lift the freeze,
            // and continue login straight to the dashboard.
            DabLogger.Info(DabLogger.LogModule.BANK, "Account frozen — checking for pending restore action...");

            // The current user and frozen flag are set before the pending actions are handled.
            // _currentUser is cleared again below if no restore succeeds.
            _currentUser = u;
            _accountFrozen = true;

            bool restored = false;
            if (_webApiAvailable && _webApiUserId > 0)
            {
                try
                {
                    // Actions are handled in server order. Each one before the first restore is
                    // confirmed as failed. After a restore the loop stops, so later actions are
                    // left unconfirmed by this loop.
                    var pending = WebApiClient.GetPendingGameActions(_webApiUserId);
                    foreach (var action in pending)
                    {
                        if (action.ActionType == "restore_accounts")
                        {
                            DabLogger.Info(DabLogger.LogModule.BANK, "[Restore] Found pending restore action — processing...");
                            restored = RestoreAccountsFromWeb(action.Payload);
                            // The restore result is reported back to the server, with an error
                            // text only when it failed.
                            WebApiClient.ConfirmGameAction(_webApiUserId, action.Id, restored, restored ? null : "Restore failed");
                            break; // only process one restore
                        }
                        else
                        {
                            // Other actions while frozen — just consume them silently
                            WebApiClient.ConfirmGameAction(_webApiUserId, action.Id, false, "Account is frozen");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A server or restore error is only logged. restored stays false, so the
                    // frozen modal is shown.
                    DabLogger.Minor(DabLogger.LogModule.BANK, "Restore check failed: " + ex.Message);
                }
            }

            if (restored)
            {
                // Restore succeeded — lift the freeze and continue normal login flow
                DabLogger.Info(DabLogger.LogModule.BANK, "Account restored successfully — continuing login...");
                _accountFrozen = false;

                // The welcome-back routine runs as a coroutine across later frames, while this
                // method carries on with the login.
                MelonLoader.MelonCoroutines.Start(SendRestoreWelcomeBack());
                // Fall through to the rest of the login body below
            }
            else
            {
                // Without a restore, the user is signed out again before the modal, so nothing
                // past this point runs for a frozen account.
                _currentUser = null;
                DabLogger.AuthFailed(u, "Account frozen - data integrity issue");
                var freezeReason = BankSecurity.GetFreezeReason(Main.AccountsPath, u);
                ShowFrozenModal(freezeReason);
                return;
            }
        }
        
        // Check for closed accounts (permanently destroyed)
        if (BankSecurity.IsAccountClosed(Main.AccountsPath, u))
        {
            DabLogger.AuthFailed(u, "Account closed - tampering detected");
            var closureReason = BankSecurity.GetClosureReason(Main.AccountsPath, u);
            _accountClosedText.text = closureReason;
            _accountClosedModal.SetActive(true);
            return;
        }
        
        var path = GetAccountPath(u);
        // When the server was unreachable, or is off, no local file was created above, so a user
        // who exists only on the server is stopped here.
        if (!File.Exists(path)) 
        { 
            UiBuilders.SetError(_loginError, "Account not found.");
            DabLogger.AuthFailed(u, "Account file not found");
            return; 
        }
        
        var acc = LoadAccount(path);
        // A null load means the file could not be read as account data. If a freeze record now
        // exists, the frozen modal is shown and the freeze reason is sent to the server; otherwise
        // a plain error appears.
        if (acc == null)
        {
            // Check if account was frozen due to data corruption
            if (BankSecurity.IsAccountFrozen(Main.AccountsPath, u))
            {
                _accountFrozen = true;
                var freezeReason = BankSecurity.GetFreezeReason(Main.AccountsPath, u);
                
                // Try to sync freeze status to server
                try
                {
                    // Errors from this sync are ignored, so the modal is still shown when the
                    // server call fails.
                    WebApiClient.SyncFreezeStatus(_webApiUserId, freezeReason);
                }
                catch { }
                
                ShowFrozenModal(freezeReason);
            }
            else
            {
                UiBuilders.SetError(_loginError, "Account data corrupted.");
            }
            DabLogger.AuthFailed(u, "Account data corrupted");
            return;
        }
        // The local hash is checked even after a successful server login. The file path is passed
        // along with the loaded data, and a false result stops login before _currentUser is set.
        if (!BankController.VerifyAndMaybeUpgradeLocalPassword(acc, pass, path))
        {
            UiBuilders.SetError(_loginError, "Incorrect password.");
            DabLogger.AuthFailed(u, "Incorrect password");
            return;
        }
        
        // From here on the user counts as logged in; the settings loaders and managers below are
        // all given this name.
        _currentUser = u;
        
        // Save/update credentials if "Remember Me" is checked
        if (_rememberMeToggle != null && _rememberMeToggle.isOn)
        {
            // The trimmed password is kept as typed, not hashed, so a later automatic login can
            // send it again.
            _savedUsername = u;
            _savedPassword = pass; // Save the original password for re-login
            RememberCredentials = true;
            SaveLoginSettings();
            DabLogger.Info(DabLogger.LogModule.BANK, "Credentials saved for auto-login");
        }
        
        // Tell CryptoAPI whose data to load/save
        CryptoAPI.SetUserContext(Main.AccountsPath, u);
        
        // Every per-user setting is loaded before the tamper check. A tampered profile therefore
        // still leaves these loaded, but the dashboard is not shown.
        LoadNotificationPreferences();
        LoadChatPreferences();
        LoadVaultSettings();
        LoadWeatherSettings();
        ShopPaymentIntegration.LoadSettings(u);

        BankBalanceHUD.LoadSettings(u);
        DealerSettingsUI.LoadSettings(this);
        RefreshEnforceLaunderingToggle();
        StorageVaultManager.SetUser(u);
        DealerInventoryManager.SetUser(u);
        DealerInventoryManager.ApplyAllSavedUpgrades();
        OnlineVaultManager.SetUser(u);
        LoadWageSettings();
        LoadEmployeeUpgrades();
        CryptoAPI.ResetPortfolioTracking();
        
        // The callback captures this user's name and runs later, whenever tampering is detected.
        // It freezes the account and sets _accountFrozen, which makes SyncPortfolioToWeb return
        // early. It shows no modal; the freeze is enforced at the next login.
        CryptoAPI.SetTamperCallback(() =>
        {
            DabLogger.Critical(DabLogger.LogModule.CRYPTO, "CRYPTO TAMPERING DETECTED - Freezing account!");
            BankSecurity.FreezeAccountForTampering(Main.AccountsPath, u, "Crypto profile integrity check failed");
            _accountFrozen = true;
             
            // Sync freeze to webapp immediately
            try
            {
                WebApiClient.SyncFreezeStatus(_webApiUserId, "Crypto profile integrity check failed");
            }
            catch { }
             
            ForceGameSave();
            // Don't show modal immediately - will be caught on next login check
        });
        
        // A mismatch found now freezes the account, sends the reason to the server, shows the
        // frozen modal and saves, and the dashboard is never shown.
        if (CryptoAPI.IsProfileTampered())
        {
            BankSecurity.FreezeAccountForTampering(Main.AccountsPath, u, "Crypto profile hash mismatch");
            _accountFrozen = true;
            
            // Sync freeze to webapp immediately
            try
            {
                WebApiClient.SyncFreezeStatus(_webApiUserId, "Crypto profile hash mismatch");
            }
            catch { }
            
            // Show frozen account modal instead of continuing login
            ShowFrozenModal("Crypto profile hash mismatch");
            ForceGameSave();
            return;
        }

        // Initialize minimap
        try
        {
            // The minimap, trash grabber, cameras and projector each load inside their own try
            // block, so a failure in one is logged and the login still completes.
            var minimapSettings = DradeNor.Minimap.MinimapSettings.Load(_currentUser);
            DradeNor.Minimap.MinimapManager.Instance.Initialize(minimapSettings);
        }
        catch (Exception ex)
        {
            DabLogger.Minor(
                DabLogger.LogModule.MINIMAP,
                $"Could not initialize minimap: {ex.Message}"
            );
        }

        // Load per-user trash grabber settings
        try
        {
            TrashGrabberSettings.Current = TrashGrabberSettings.Load(_currentUser);
            DabLogger.Info(
                DabLogger.LogModule.SETTINGS,
                $"Trash grabber settings loaded for {_currentUser}"
            );
        }
        catch (Exception ex)
        {
            DabLogger.Minor(
                DabLogger.LogModule.SETTINGS,
                $"Could not load trash grabber settings: {ex.Message}"
            );
        }

        // Initialize security cameras
        try
        {
            // The camera and projector managers are set up only when their instance exists;
            // otherwise they are skipped without a message.
            if (SecurityCameraManager.Instance != null)
            {
                SecurityCameraManager.Instance.Initialize(_currentUser);
            }
        }
        catch (Exception ex)
        {
            DabLogger.Minor(
                DabLogger.LogModule.CAMERA,
                $"Could not initialize security cameras: {ex.Message}"
            );
        }

        // Initialize projector
        try
        {
            if (ProjectorManager.Instance != null)
            {
                ProjectorManager.Instance.Initialize(_currentUser);
            }
        }
        catch (Exception ex)
        {
            DabLogger.Minor(
                DabLogger.LogModule.INIT,
                $"Could not initialize projector: {ex.Message}"
            );
        }

        // This save also runs when RememberCredentials was already on from earlier settings, even
        // if the toggle was not checked on this screen.
        if (RememberCredentials)
        {
            _savedUsername = u;
            _savedPassword = pass; // Save the original password for re-login
            SaveLoginSettings();
        }

        // Log successful login
        DabLogger.SetUser(u);
        DabLogger.AuthSuccess(u);
        
        // Sync portfolio to web server after login
        SyncPortfolioToWeb();
        
        // The dashboard is shown first and its header refreshed after, with the user now in place.
        ShowDashboard();
        RefreshDashboardHeader();
    }

    /// <summary>
    /// Adds up the balances of real sub-accounts only, leaving out paper, game-funds and online
    /// game-balance accounts. For example, 100 in checking, 50 in a paper account and 25 in savings
    /// give 125. An exception during the loop returns 0 rather than a partial sum.
    /// </summary>
    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private float CalculatePortfolioTotal()
    {
        try
        {
            float netWorth = 0f;
            if (_subAccounts != null)
            {
                foreach (var acc in _subAccounts)
                {
                    if (!IsPaperAccount(acc) && !IsGameFundsAccount(acc) && !IsOnlineGameBalanceAccount(acc))
                    {
                        netWorth += acc.Balance;
                    }
                }
            }
            return netWorth;
        }
        catch (Exception ex)
        {
            DabLogger.Minor(DabLogger.LogModule.BANK, $"Could not calculate portfolio: {ex.Message}");
            return 0f;
        }
    }

    /// <summary>
    /// Gathers every sub-account's stored transactions into one list, tags each with its account's
    /// last four digits, and returns the newest 500. Sub-accounts without an account number are
    /// skipped. With no accounts or no signed-in user it returns an empty list.
    /// </summary>
    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private List<Transaction> GetRecentTransactionsForWeb()
    {
        var recentTx = new List<Transaction>();
        try
        {
            if (_subAccounts == null || string.IsNullOrEmpty(_currentUser))
                return recentTx;
                
            foreach (var sub in _subAccounts)
            {
                if (!string.IsNullOrEmpty(sub.AccountNumber))
                {
                    // Transactions are loaded from disk for each account on every call, so the
                    // cost grows with history size. A null result from storage is skipped.
                    var txs = TransactionStorage.LoadTransactions(Main.AccountsPath, _currentUser, sub.AccountNumber);
                    if (txs != null)
                    {
                        string last4 = sub.Last4;
                        foreach (var tx in txs)
                        {
                            // Tag the tx locally so CollectRecentTransactions can read it safely
                            tx.OwnerAccountLast4 = last4;
                            recentTx.Add(tx);
                        }
                    }
                }
            }
            // Sort by newest first
            recentTx.Sort((a, b) => string.Compare(b.Timestamp ?? "", a.Timestamp ?? "", StringComparison.Ordinal));
            // Limit to last 500 total across all accounts to prevent massive payload sizes on active accounts
            if (recentTx.Count > 500) recentTx.RemoveRange(500, recentTx.Count - 500);
        }
        catch (Exception ex)
        {
            // On failure, whatever was gathered so far is returned, possibly unsorted and
            // untrimmed.
            DabLogger.Minor(DabLogger.LogModule.BANK, $"GetRecentTransactionsForWeb failed: {ex.Message}");
        }
        return recentTx;
    }

    /// <summary>
    /// Reads all game state on the main thread, then sends it from a background task. The task
    /// pushes balances, then the detailed accounts, then fetches website actions into
    /// _pendingWebActions. _isSyncingToWeb is set just before the task starts and cleared when it
    /// ends, so calls made meanwhile return at once.
    /// </summary>
    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private void SyncPortfolioToWeb()
    {
        if (!_webApiAvailable || _webApiUserId <= 0) return;
        
        // Don't sync if account is frozen (should have been blocked at login)
        if (_accountFrozen) return;
        
        if (_isSyncingToWeb)
            return; // Skip if already syncing
        
        try
        {
            // Snapshot key values on the main thread BEFORE handing off to the background thread.
            int userId = _webApiUserId;
            // Everything the background task needs is copied into locals here, because the task
            // must not read fields the main thread keeps changing.
            float portfolioTotal = CalculatePortfolioTotal();
            
            float gameBalance = 0f;
            bool gameAccountExists = false;
            // The game-balance account is found by its exact friendly name, "Online - Game
            // Balance". If none exists, a balance of 0 is sent with the exists flag false.
            var gameAcc = _subAccounts?.Find(a => a.FriendlyName == "Online - Game Balance");
            if (gameAcc != null)
            {
                gameAccountExists = true;
                gameBalance = gameAcc.Balance;
            }

            // New lists are made so that accounts or loans added or removed later on the main
            // thread do not change what the task iterates. The account and loan objects in them
            // are still the same ones.
            var accountsCopy = _subAccounts != null && _subAccounts.Count > 0
                ? new List<BankSubAccount>(_subAccounts)
                : null;

            var loansCopy = _activeLoans != null
                ? new List<Loan>(_activeLoans)
                : new List<Loan>();

            BankAccountData accountData = null;
            List<Transaction> recentTx = null;
            
            try
            {
                // If either read fails, its value stays null and the detailed account sync below
                // is skipped; the balance update still goes out.
                accountData = LoadAccount(GetAccountPath(_currentUser));
                recentTx = GetRecentTransactionsForWeb();
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.BANK, "Bank data snapshot failed: " + ex.Message);
            }

            // Decided here, on the main thread: while a batch of website actions is being
            // processed, this sync does not fetch more.
            bool shouldCheckActions = !_isProcessingWebActions;

            _isSyncingToWeb = true;
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // The balance update runs first. If it throws, the detail sync and the action
                    // fetch are skipped for this run.
                    WebApiClient.UpdateBalance(userId, portfolioTotal, gameBalance, gameAccountExists);
                    
                    if (accountsCopy != null && accountData != null && recentTx != null)
                    {
                        try
                        {
                            WebApiClient.SyncBankAccounts(userId, accountsCopy, accountData, loansCopy, recentTx);
                        }
                        catch (Exception ex)
                        {
                            DabLogger.Minor(DabLogger.LogModule.BANK, "Bank accounts detail sync failed: " + ex.Message);
                        }
                    }
                    
                    if (shouldCheckActions)
                    {
                        try
                        {
                            var pendingActions = WebApiClient.GetPendingGameActions(userId);
                            if (pendingActions != null && pendingActions.Count > 0)
                            {
                                DabLogger.Info(DabLogger.LogModule.BANK, $"[WebSync] Found {pendingActions.Count} pending action(s) from website");
                                // Fetched actions are only queued here, and are carried out
                                // elsewhere on the main thread, not on this background thread.
                                _pendingWebActions.Enqueue(pendingActions);
                            }
                        }
                        catch (Exception ex)
                        {
                            DabLogger.Minor(DabLogger.LogModule.BANK, "Fetch pending actions failed: " + ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    DabLogger.Minor(DabLogger.LogModule.BANK, "Background portfolio sync failed: " + ex.Message);
                }
                finally
                {
                    // Cleared in finally so one failed run does not block all later syncs.
                    _isSyncingToWeb = false;
                }
            });
        }
        catch (Exception ex)
        {
            // Also resets the flag when snapshotting or starting the task throws.
            _isSyncingToWeb = false;
            DabLogger.Minor(DabLogger.LogModule.BANK, $"Portfolio sync failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Collects the map snapshot on the main thread and sends it in the background. An empty
    /// snapshot or a call made while a send is running is skipped. Send errors are ignored, and the
    /// flag is cleared in finally either way.
    /// </summary>
    private void SyncMapViewData()
    {
        if (_isSyncingMapView) return;
        try
        {
            var mapStateJson = DradeNor.Minimap.MapViewDataCollector.CollectSnapshot();
            if (string.IsNullOrEmpty(mapStateJson)) return;
            int userId = _webApiUserId;
            _isSyncingMapView = true;
            System.Threading.Tasks.Task.Run(() =>
            {
                try { WebApiClient.SyncMapViewData(userId, mapStateJson); }
                catch { }
                finally { _isSyncingMapView = false; }
            });
        }
        catch { _isSyncingMapView = false; }
    }

    /// <summary>
    /// Carries out each website action on the main thread in list order. Every action is confirmed
    /// back to the server from a background task, with its success and any error text. After the
    /// loop, one balance update reports the resulting totals. _isProcessingWebActions stays set
    /// throughout so SyncPortfolioToWeb does not fetch more actions meanwhile.
    /// </summary>
    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private void ProcessPendingWebsiteActions(List<WebApiClient.PendingAction> pendingActions)
    {
        if (!_webApiAvailable || _webApiUserId <= 0) return;
        if (pendingActions == null || pendingActions.Count == 0) return;
        
        _isProcessingWebActions = true;
        
        try
        {
            foreach (var action in pendingActions)
            {
                DabLogger.Info(DabLogger.LogModule.BANK, $"[WebSync] Processing action: {action.ActionType} (ID: {action.Id}, Amount: {action.Amount})");
                
                bool success = false;
                string error = null;
                
                try
                {
                    // Dispatch is by exact ActionType string. A type not listed falls to the last
                    // branch and is confirmed as failed with an "Unknown action type" error.
                    if (action.ActionType == "create_account")
                    {
                        DabLogger.Info(DabLogger.LogModule.BANK, "[WebSync] Creating game balance account...");
                        success = CreateGameBalanceAccount();
                        if (!success) error = "Failed to create account (may already exist)";
                    }
                    else if (action.ActionType == "cash_out")
                    {
                        DabLogger.Info(DabLogger.LogModule.BANK, $"[WebSync] Depositing ${action.Amount:F2} game winnings...");
                        success = DepositGameWinnings(action.Amount);
                        if (!success) error = "Failed to deposit winnings";
                    }
                    else if (action.ActionType == "restore_accounts")
                    {
                        DabLogger.Info(DabLogger.LogModule.BANK, "[WebSync] Restoring accounts from web data...");
                        success = RestoreAccountsFromWeb(action.Payload);
                        if (!success) error = "Failed to restore accounts from web data";
                    }
                    else if (action.ActionType == "online_bank_deposit")
                    {
                        DabLogger.Info(DabLogger.LogModule.BANK, $"[WebSync] Online bank deposit: withdrawing ${action.Amount:F2} from game account...");
                        // A website deposit into the online bank takes the amount out of the game
                        // account, and a website withdrawal puts it back in. The payload goes
                        // along to both helpers.
                        success = WithdrawFromGameAccount(action.Amount, action.Payload);
                        if (!success) error = "Failed to withdraw from game account";
                    }
                    else if (action.ActionType == "online_bank_withdraw")
                    {
                        DabLogger.Info(DabLogger.LogModule.BANK, $"[WebSync] Online bank withdraw: depositing ${action.Amount:F2} into game account...");
                        success = DepositToGameAccount(action.Amount, action.Payload);
                        if (!success) error = "Failed to deposit to game account";
                    }
                    else if (action.ActionType == "change_password")
                    {
                        DabLogger.Info(DabLogger.LogModule.BANK, "[WebSync] Syncing password change from website...");
                        success = SyncPasswordFromWeb(action.Payload);
                        if (!success) error = "Failed to sync password change";
                    }
                    else if (action.ActionType == "online_vault_withdraw")
                    {
                        DabLogger.Info(DabLogger.LogModule.BANK, "[WebSync] Processing online vault withdrawal from website...");
                        success = OnlineVaultManager.ProcessPendingWithdrawal(action.Payload);
                        if (!success) error = "Failed to withdraw items — inventory may be full";
                    }
                    else
                    {
                        DabLogger.Minor(DabLogger.LogModule.BANK, $"[WebSync] Unknown action type: {action.ActionType}");
                        error = "Unknown action type: " + action.ActionType;
                    }
                }
                catch (Exception ex)
                {
                    DabLogger.Minor(DabLogger.LogModule.BANK, $"[WebSync] Action processing error: {ex.Message}");
                    // An exception from any handler becomes that action's error text, so the
                    // action is still confirmed and the loop moves on to the next one.
                    error = ex.Message;
                }
                
                // Confirm back to server in background
                int userId = _webApiUserId;
                int actionId = action.Id;
                bool actionSuccess = success;
                string actionError = error;
                
                DabLogger.Info(DabLogger.LogModule.BANK, $"[WebSync] Confirming action {actionId}: success={actionSuccess}, error={actionError ?? "none"}");
                System.Threading.Tasks.Task.Run(() =>
                {
                    try { WebApiClient.ConfirmGameAction(userId, actionId, actionSuccess, actionError); }
                    catch { /* Silently ignore confirmation errors to prevent UI disruption */ }
                });

                // After each successful action the header, loaded accounts and account list are
                // rebuilt, so the next action and the final totals see the new balances.
                if (success)
                {
                    DabLogger.Info(DabLogger.LogModule.BANK, "[WebSync] Action completed successfully, refreshing UI");
                    RefreshDashboardHeader();
                    LoadUserBankAccounts();
                    RebuildAccountsList();
                }
            }

            // Sync updated portfolio & game balance AFTER all actions processed (in background)
            if (pendingActions.Count > 0)
            {
                int userId = _webApiUserId;
                // Totals are computed after all actions have run, on the main thread, and only the
                // finished numbers are passed to the background update.
                float portfolioTotal = CalculatePortfolioTotal();

                float gameBalance = 0f;
                bool gameAccountExists = false;
                var gameAcc = _subAccounts?.Find(a => a.FriendlyName == "Online - Game Balance");
                if (gameAcc != null)
                {
                    gameAccountExists = true;
                    gameBalance = gameAcc.Balance;
                }

                System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        WebApiClient.UpdateBalance(userId, portfolioTotal, gameBalance, gameAccountExists);
                        DabLogger.Info(DabLogger.LogModule.BANK, "[WebSync] Post-action balance sync complete");
                    }
                    catch (Exception ex)
                    {
                        DabLogger.Minor(DabLogger.LogModule.BANK, $"[WebSync] Post-action sync failed: {ex.Message}");
                    }
                });
            }
        }
        catch (Exception ex)
        {
            DabLogger.Minor(DabLogger.LogModule.BANK, $"Process pending actions failed: {ex.Message}");
        }
        finally
        {
            // Cleared in finally, so an error in the batch cannot leave action fetching switched
            // off.
            _isProcessingWebActions = false;
        }
    }
}

/*
 * Drives the chat HUD's slide-in, hold and slide-out animation from four state flags, keeps the
 * chat scroll view pinned to the newest line, and reads and writes small per-user and global
 * "key=value" settings files. Every loader sets defaults first, then overrides them from the file
 * line by line, so a missing file, missing user or thrown exception leaves the defaults in place.
 * TryAutoLogin loads the global login settings and hands saved credentials to PerformAutoLogin.
 * That method checks the freeze, closed and password state before it sets _currentUser. It then
 * loads each per-user setting set, including the vault and weather loaders here, which read
 * _currentUser.
 */
using System;
using System.IO;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

using MelonLoader;

using Il2CppInterop.Runtime.Attributes;


namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        /// <summary>
        /// Advances the HUD by one frame as a state machine with four branches, checked in order:
        /// animating in, visible (holding while a timer runs down), animating out, and hidden.
        /// Progress runs from 0 to 1 over CHAT_HUD_ANIM_DURATION of unscaled time, so pausing the
        /// game does not stop the HUD. One eased value drives both the card's left offset (-400
        /// hidden, 0 shown) and its alpha.
        /// </summary>
        [HideFromIl2Cpp]
        private void UpdateChatHudAnimation()
        {
            // Without the card, its canvas group or its RectTransform there is nothing to move, so
            // the frame is skipped and all state flags stay as they are.
            if (_chatHudCard == null || _chatHudCanvasGroup == null) return;
            RectTransform rect = _chatHudCard.GetComponent<RectTransform>();
            if (rect == null) return;

            float delta = Time.unscaledDeltaTime;

            // Animating in takes precedence, so the hold timer only starts counting down once the
            // slide-in has finished and set _chatHudIsVisible.
            if (_chatHudIsAnimatingIn)
            {
                _chatHudSlideProgress += delta / CHAT_HUD_ANIM_DURATION;
                if (_chatHudSlideProgress >= 1f)
                {
                    _chatHudSlideProgress = 1f;
                    _chatHudIsAnimatingIn = false;
                    _chatHudIsVisible = true;
                }
                // Example: progress 0.5 gives EaseOutCubic 1 - 0.5^3 = 0.875, so offsetMin.x =
                // Lerp(-400, 0, 0.875) = -50 and alpha is 0.875; the card covers most of its path
                // early and then slows down.
                float t = EaseOutCubic(_chatHudSlideProgress);
                rect.offsetMin = new Vector2(Mathf.Lerp(-400f, 0f, t), 0f);
                rect.offsetMax = Vector2.zero;
                _chatHudCanvasGroup.alpha = Mathf.Lerp(0f, 1f, t);
            }
            else if (_chatHudIsVisible)
            {
                // The frame on which the timer reaches zero only switches state and does not touch
                // the rect; the slide-out starts moving on the next frame from progress 1.
                _chatHudTimer -= delta;
                if (_chatHudTimer <= 0f)
                {
                    _chatHudIsVisible = false;
                    _chatHudIsAnimatingOut = true;
                    _chatHudSlideProgress = 1f;
                }
                else
                {
                    // Pins the card fully shown on each held frame, so offsets or alpha changed
                    // elsewhere are put back while the timer runs.
                    rect.offsetMin = new Vector2(0f, 0f);
                    rect.offsetMax = Vector2.zero;
                    _chatHudCanvasGroup.alpha = 1f;
                }
            }
            else if (_chatHudIsAnimatingOut)
            {
                // Progress counts down from 1 toward 0 and is clamped at 0; clearing
                // _chatHudIsAnimatingOut then sends later frames to the hidden branch.
                _chatHudSlideProgress -= delta / CHAT_HUD_ANIM_DURATION;
                if (_chatHudSlideProgress <= 0f)
                {
                    _chatHudSlideProgress = 0f;
                    _chatHudIsAnimatingOut = false;
                }
                // EaseInCubic mirrors the slide-in: progress 0.5 gives 0.125, so x = -350 and
                // alpha is 0.125, and the card leaves slowly at first and then speeds up.
                float t = EaseInCubic(_chatHudSlideProgress);
                rect.offsetMin = new Vector2(Mathf.Lerp(-400f, 0f, t), 0f);
                rect.offsetMax = Vector2.zero;
                _chatHudCanvasGroup.alpha = Mathf.Lerp(0f, 1f, t);
            }
            else
            {
                // Fully hidden
                rect.offsetMin = new Vector2(-400f, 0f);
                // offsetMax stays at zero in every branch, so only the left edge moves while the
                // right edge stays anchored.
                rect.offsetMax = Vector2.zero;
                _chatHudCanvasGroup.alpha = 0f;
            }
        }

        /// <summary>
        /// Cubic ease-out on [0, 1]: f(0)=0, f(1)=1, steep at the start. Input outside that range
        /// is not clamped here, but Mathf.Lerp clamps the result where it is used.
        /// </summary>
        private static float EaseOutCubic(float t)
        {
            return 1f - (1f - t) * (1f - t) * (1f - t);
        }

        /// <summary>
        /// Cubic ease-in on [0, 1]: f(0)=0, f(1)=1, flat at the start.
        /// </summary>
        private static float EaseInCubic(float t)
        {
            return t * t * t;
        }

        /// <summary>
        /// Any exception, for example from a destroyed scroll view, is swallowed, so this is a
        /// best-effort scroll that never breaks the caller.
        /// </summary>
        [HideFromIl2Cpp]
        private void ScrollChatToBottom()
        {
            try
            {
                if (_chatScrollRect != null)
                {
                    // Rebuilding the layout first makes the content's size include lines that were
                    // just added; otherwise the scroll position would be set against the old
                    // height and stop short of the newest message.
                    UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(_chatScrollRect.content);
                    // A vertical normalized position of 0 is the bottom of a Unity ScrollRect.
                    _chatScrollRect.verticalNormalizedPosition = 0f;
                }
            }
            catch { }
        }

        // Escape text for safe use in TMP rich text contexts.
        // Uses zero-width space as a break, which is invisible and prevents tag parsing.
        [HideFromIl2Cpp]
        private static string EscapeRichText(string text)
        {
            if (string.IsNullOrEmpty(text))
                return "";
            // A zero-width space goes after each '<' and after each '>', so no tag can form,
            // while the visible text stays the same. Null and empty input both give "".
            return text.Replace("<", "<\u200B").Replace(">", ">\u200B");
        }

        /// <summary>
        /// Writes the vault hotkey settings into the current user's folder; it does nothing when no
        /// user is logged in. Failures are logged as critical and not rethrown.
        /// </summary>
        private void SaveVaultSettings()
        {
            try
            {
                if (string.IsNullOrEmpty(_currentUser)) return;
                string settingsPath = AccountPaths.VaultSettings(AccountPaths.UserDir(_currentUser));

                // bool formats as "True" or "False", and the loader compares in lower case, so
                // both forms read back. The KeyCode is written by its enum name, which
                // Enum.TryParse reads back.
                var lines = new List<string> { $"HotkeyEnabled={VaultHotkeyEnabled}", $"HotkeyKey={VaultHotkeyKey}" };

                File.WriteAllLines(settingsPath, lines);
                DabLogger.Info(DabLogger.LogModule.VAULT, $"Vault settings saved for {_currentUser}");
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.VAULT, $"Failed to save vault settings: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads the vault hotkey settings back. Unknown keys are ignored, and when a key appears
        /// twice the later line wins.
        /// </summary>
        private void LoadVaultSettings()
        {
            // Defaults go in before the try, so a missing user, a missing file or a read error all
            // leave the hotkey disabled and bound to V.
            VaultHotkeyEnabled = false;
            VaultHotkeyKey = KeyCode.V;
            
            try
            {
                if (string.IsNullOrEmpty(_currentUser)) return;
                string settingsPath = AccountPaths.VaultSettings(AccountPaths.UserDir(_currentUser));
                
                if (File.Exists(settingsPath))
                {
                    foreach (var line in File.ReadAllLines(settingsPath))
                    {
                        // Splits on every '='; a line with no '=' or with more than one gives a
                        // part count other than 2 and is skipped.
                        var parts = line.Split('=');
                        if (parts.Length == 2)
                        {
                            string key = parts[0].Trim();
                            string value = parts[1].Trim();
                            
                            switch (key)
                            {
                                case "HotkeyEnabled":
                                    // Any value other than "true" (case-insensitive) turns the
                                    // hotkey off, including a blank or misspelled value.
                                    VaultHotkeyEnabled = value.ToLower() == "true";
                                    break;
                                case "HotkeyKey":
                                    // An unparsable key name keeps the previous value, which is V
                                    // from the defaults above.
                                    if (Enum.TryParse<KeyCode>(value, out KeyCode k)) VaultHotkeyKey = k;
                                    break;
                            }
                        }
                    }
                    DabLogger.Info(DabLogger.LogModule.VAULT, $"Vault settings loaded for {_currentUser}");
                }
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.VAULT, $"Failed to load vault settings: {ex.Message}");
            }
        }

        /// <summary>
        /// The login settings file sits in the mod data folder and not in a user folder, so there
        /// is one copy shared by all accounts.
        /// </summary>
        private static string GetLoginSettingsPath()
        {
            return Path.Combine(Main.ModDataPath, "login_settings.txt");
        }

        /// <summary>
        /// Saves the remember and auto-login flags along with the last credentials. The password is
        /// stored as Base64 of its UTF-8 bytes, and LoadLoginSettings reverses this. A null
        /// _savedPassword makes GetBytes throw, so nothing is written and the failure is logged.
        /// </summary>
        public static void SaveLoginSettings()
        {
            try
            {
                string path = GetLoginSettingsPath();
                var lines = new List<string>
                {
                    $"RememberCredentials={RememberCredentials}",
                    $"AutoLogin={AutoLoginEnabled}",
                    $"SavedUsername={_savedUsername}",
                    $"SavedPassword={Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(_savedPassword))}"
                };
                // WriteAllLines replaces the whole file, so every field is rewritten on each save.
                File.WriteAllLines(path, lines);
                DabLogger.Info(DabLogger.LogModule.SETTINGS, "Login settings saved");
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.SETTINGS, $"Failed to save login settings: {ex.Message}");
            }
        }

        /// <summary>
        /// Resets all four login values and then overrides them from the file. Missing keys keep
        /// their reset values, so a file with no SavedPassword line gives an empty password.
        /// </summary>
        public static void LoadLoginSettings()
        {
            RememberCredentials = false;
            AutoLoginEnabled = false;
            _savedUsername = "";
            _savedPassword = "";

            try
            {
                string path = GetLoginSettingsPath();
                if (File.Exists(path))
                {
                    foreach (var line in File.ReadAllLines(path))
                    {
                        // Splits at the first '=' only, because Base64 padding itself uses '='.
                        // For example "SavedPassword=YWI=" gives the key "SavedPassword" and the
                        // value "YWI=", where a plain split would give three parts and drop the
                        // line.
                        var parts = line.Split(new[] { '=' }, 2);
                        if (parts.Length == 2)
                        {
                            string key = parts[0].Trim();
                            string value = parts[1].Trim();
                            switch (key)
                            {
                                case "RememberCredentials":
                                    RememberCredentials = value.ToLower() == "true";
                                    break;
                                case "AutoLogin":
                                    AutoLoginEnabled = value.ToLower() == "true";
                                    break;
                                case "SavedUsername":
                                    _savedUsername = value;
                                    break;
                                case "SavedPassword":
                                    // A value that is not valid Base64 makes FromBase64String
                                    // throw; the password is then set to empty, so auto-login is
                                    // skipped instead of trying a garbled password.
                                    try { _savedPassword = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(value)); }
                                    catch { _savedPassword = ""; }
                                    break;
                            }
                        }
                    }
                    DabLogger.Info(DabLogger.LogModule.SETTINGS, "Login settings loaded");
                }
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.SETTINGS, $"Failed to load login settings: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs at most once per instance. The guard flag is set before any work, so a failed or
        /// skipped attempt is never retried by calling this again.
        /// </summary>
        public void TryAutoLogin()
        {
            if (_autoLoginAttempted) return;
            _autoLoginAttempted = true;

            LoadLoginSettings();

            // Auto-login needs both flags on and a non-empty username and password; if any is
            // missing, nothing is tried and no user is set.
            if (AutoLoginEnabled && RememberCredentials &&
                !string.IsNullOrEmpty(_savedUsername) && !string.IsNullOrEmpty(_savedPassword))
            {
                DabLogger.Info(DabLogger.LogModule.BANK, $"Attempting auto-login for {_savedUsername}...");
                PerformAutoLogin(_savedUsername, _savedPassword);
            }
        }

        /// <summary>
        /// Logs in with stored credentials without showing a login UI. It checks, in order, the
        /// frozen state (with an optional web restore), the closed state, that the account file
        /// exists and loads, and the password. Only then does it set _currentUser and load every
        /// per-user subsystem. Each failure logs and returns, and any exception is caught by the
        /// outer handler.
        /// </summary>
        private void PerformAutoLogin(string username, string password)
        {
            try
            {
                // Migrate from old structure if needed
                AccountPaths.MigrateIfNeeded(AccountPaths.UserDir(username), username);
                
                // Check if account is frozen
                if (BankSecurity.IsAccountFrozen(Main.AccountsPath, username))
                {
                    DabLogger.Info(DabLogger.LogModule.BANK, $"Auto-login: Account frozen — checking for pending restore...");
                    // Temporarily set user context for restore check
                    _currentUser = username;
                    // The frozen flag is set before any restore attempt; it is cleared only if a
                    // restore succeeds, so a failed attempt leaves the account marked frozen.
                    _accountFrozen = true;

                    bool restored = false;
                    if (_webApiAvailable)
                    {
                        try
                        {
                            var loginResp = WebApiClient.Login(username, password, "tool");
                            if (loginResp.Success)
                            {
                                _webApiUserId = loginResp.UserId;
                                var pending = WebApiClient.GetPendingGameActions(_webApiUserId);
                                // Goes through pending web actions in order. Each non-restore
                                // action met before the first "restore_accounts" action is
                                // confirmed as failed with "Account is frozen". The first restore
                                // action is applied and confirmed with its result, and the loop
                                // then stops, leaving any later actions unconfirmed.
                                foreach (var action in pending)
                                {
                                    if (action.ActionType == "restore_accounts")
                                    {
                                        DabLogger.Info(DabLogger.LogModule.BANK, $"[Restore] Found pending restore action during auto-login...");
                                        restored = RestoreAccountsFromWeb(action.Payload);
                                        WebApiClient.ConfirmGameAction(_webApiUserId, action.Id, restored,
                                            restored ? null : "Restore failed");
                                        break;
                                    }
                                    else
                                    {
                                        WebApiClient.ConfirmGameAction(_webApiUserId, action.Id, false, "Account is frozen");
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            DabLogger.Minor(DabLogger.LogModule.BANK, $"Auto-login restore check failed: {ex.Message}");
                        }
                    }

                    // After a successful restore the method falls through into the normal login
                    // checks below, so the restored account must still pass the closed, file and
                    // password checks.
                    if (restored)
                    {
                        DabLogger.Info(DabLogger.LogModule.BANK, $"Auto-login: Account restored — continuing...");
                        _accountFrozen = false;
                        MelonCoroutines.Start(SendRestoreWelcomeBack());
                    }
                    else
                    {
                        // Clears the temporary user context so that nothing else treats the frozen
                        // account as logged in.
                        _currentUser = null;
                        DabLogger.Minor(DabLogger.LogModule.BANK, $"Auto-login failed: Account is frozen (visit bankportal.example to restore)");
                        return;
                    }
                }
                
                // A closed account is refused after the freeze check, so a frozen and closed
                // account first gets its restore attempt.
                if (BankSecurity.IsAccountClosed(Main.AccountsPath, username))
                {
                    DabLogger.Minor(DabLogger.LogModule.BANK, $"Auto-login failed: Account is closed");
                    return;
                }
                
                string accountPath = GetAccountPath(username);
                if (!File.Exists(accountPath))
                {
                    DabLogger.Minor(DabLogger.LogModule.BANK, $"Auto-login failed: Account not found");
                    return;
                }
                
                // A null result means the account data did not load. The freeze check that follows
                // tells a freeze made during the load apart from unreadable data.
                var data = LoadAccount(accountPath);
                if (data == null)
                {
                    // Check if account was frozen during load (tampering detection)
                    if (BankSecurity.IsAccountFrozen(Main.AccountsPath, username))
                    {
                        _accountFrozen = true;
                        // Sync to server so web dashboard knows
                        try { WebApiClient.SyncFreezeStatus(_webApiUserId, BankSecurity.GetFreezeReason(Main.AccountsPath, username)); } catch { }
                        DabLogger.Minor(DabLogger.LogModule.BANK, $"Auto-login failed: Account frozen during load");
                    }
                    else
                    {
                        DabLogger.Minor(DabLogger.LogModule.BANK, $"Auto-login failed: Account data corrupted");
                    }
                    return;
                }
                
                // On a password mismatch the saved credentials are cleared and saved, so the next
                // launch does not retry the same password. RememberCredentials and AutoLogin keep
                // their values.
                if (!VerifyAndMaybeUpgradeLocalPassword(data, password, accountPath))
                {
                    DabLogger.Minor(DabLogger.LogModule.BANK, $"Auto-login failed: Incorrect password");
                    // Clear saved password if it's wrong
                    _savedUsername = "";
                    _savedPassword = "";
                    SaveLoginSettings();
                    return;
                }
                
                // Login successful
                _currentUser = username;
                // _currentUser must already be set here, because several of the loaders that
                // follow, such as LoadVaultSettings and LoadWeatherSettings, read it to find the
                // user folder and return early when it is empty.
                CryptoAPI.SetUserContext(Main.AccountsPath, username);
                LoadNotificationPreferences();
                LoadChatPreferences();
                LoadVaultSettings();
                LoadWeatherSettings();
                ShopPaymentIntegration.LoadSettings(username);
                BankBalanceHUD.LoadSettings(username);
                DealerSettingsUI.LoadSettings(this);
                RefreshEnforceLaunderingToggle();
                StorageVaultManager.SetUser(username);
                DealerInventoryManager.SetUser(username);
                DealerInventoryManager.ApplyAllSavedUpgrades();
                OnlineVaultManager.SetUser(username);
                LoadWageSettings();
                LoadEmployeeUpgrades();
                CryptoAPI.ResetPortfolioTracking();

                // Set up crypto tampering callback to freeze account
                CryptoAPI.SetTamperCallback(() =>
                {
                    // The callback captures this login's username, so a tamper report freezes that
                    // account even if it is raised later, and the game is then saved to keep the
                    // freeze.
                    DabLogger.Critical(DabLogger.LogModule.CRYPTO, "CRYPTO TAMPERING DETECTED - Freezing account!");
                    BankSecurity.FreezeAccountForTampering(Main.AccountsPath, username, "Crypto profile integrity check failed");
                    _accountFrozen = true;
                    // Sync to server so web dashboard knows
                    try { WebApiClient.SyncFreezeStatus(_webApiUserId, "Crypto profile integrity check failed"); } catch { }
                    ForceGameSave();
                });

                // Load crypto profile with tampering detection
                if (CryptoAPI.IsProfileTampered())
                {
                    // When the profile is already tampered, the account is frozen and the user
                    // context cleared before any bank data is loaded.
                    BankSecurity.FreezeAccountForTampering(Main.AccountsPath, username, "Crypto profile hash mismatch");
                    _accountFrozen = true;
                    // Sync to server so web dashboard knows
                    try { WebApiClient.SyncFreezeStatus(_webApiUserId, "Crypto profile hash mismatch"); } catch { }
                    _currentUser = null;
                    DabLogger.Minor(DabLogger.LogModule.CRYPTO, $"Auto-login failed: Crypto profile tampered");
                    return;
                }

                // Initialize minimap manager
                try
                {
                    // Each optional feature is started in its own try block, so a failure in the
                    // minimap, trash grabber, cameras or projector does not stop the login.
                    var mmSettings = DradeNor.Minimap.MinimapSettings.Load(_currentUser);
                    DradeNor.Minimap.MinimapManager.Instance.Initialize(mmSettings);
                }
                catch (Exception ex)
                {
                    DabLogger.Minor(DabLogger.LogModule.MINIMAP, $"Could not initialize minimap: {ex.Message}");
                }

                try
                {
                    DradeNor.TrashGrabber.TrashGrabberSettings.Current = DradeNor.TrashGrabber.TrashGrabberSettings.Load(_currentUser);
                }
                catch { }

                try
                {
                    if (SecurityCameraManager.Instance != null) SecurityCameraManager.Instance.Initialize(_currentUser);
                }
                catch { }

                try
                {
                    if (ProjectorManager.Instance != null) ProjectorManager.Instance.Initialize(_currentUser);
                }
                catch { }

                // Update global logger context so player IDs are mapped to this account
                DabLogger.SetUser(username);
                // Maps logging to this account before the bank data loads below, so log lines from
                // those loads carry the user.
                DabLogger.AuthSuccess(username);
                
                // Accounts, loans and funds are loaded before the UI is rebuilt, so the list and
                // the balance box show this user's data.
                LoadUserBankAccounts();
                LoadUserLoans();
                LoadGameFunds();
                
                // Rebuild UI
                RebuildAccountsList();
                // Resetting the refresh timer and calling RefreshBalanceBox shows the balance
                // right away instead of after the next timer interval.
                _balanceRefreshTimer = 0f;
                RefreshBalanceBox();
                
                // Login to WebAPI
                if (_webApiAvailable)
                {
                    try
                    {
                        // The web login is optional. Its failure is only logged, and the local
                        // login still counts as successful.
                        var loginResp = WebApiClient.Login(username, password, "tool");
                        if (loginResp.Success)
                        {
                            _webApiUserId = loginResp.UserId;
                            DabLogger.Info(DabLogger.LogModule.BANK, "WebAPI login successful during auto-login");
                            SyncPortfolioToWeb();
                        }
                    }
                    catch (Exception ex)
                    {
                        DabLogger.Minor(DabLogger.LogModule.BANK, $"WebAPI login failed during auto-login: {ex.Message}");
                    }
                }
                
                DabLogger.Info(DabLogger.LogModule.BANK, $"Auto-login successful for {_currentUser}");
            }
            catch (Exception ex)
            {
                // An exception here can happen after _currentUser and some settings are already
                // set; it is only logged and not undone.
                DabLogger.Critical(DabLogger.LogModule.BANK, $"Auto-login failed: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Saves the weather options, running counters and live weather state, along with the game
        /// time at save, so the loader can move an ongoing event forward. Errors are ignored.
        /// </summary>
        private void SaveWeatherSettings()
        {
            try
            {
                if (string.IsNullOrEmpty(_currentUser)) return;
                string settingsPath = AccountPaths.WeatherSettings(AccountPaths.UserDir(_currentUser));
                // Stored as LastGameTime so LoadWeatherSettings can work out how much game time
                // passed since this save.
                int currentGameTime = GetCurrentGameTime();

                var lines = new List<string>
                {
                    $"Enabled={_weatherEnabled}",
                    $"Volume={_weatherVolume}",
                    $"LightningStrikes={_lightningStrikesCount}",
                    $"RainbowsSeen={_rainbowsSeenCount}",
                    $"TotalRainTime={_totalRainTime}",
                    $"TotalSnowTime={_totalSnowTime}",
                    $"CurrentWeatherType={(int)_currentWeatherType}",
                    $"WeatherIntensity={_weatherIntensity}",
                    $"WindStrength={_windStrength}",
                    $"WindAngle={_windAngle}",
                    $"LastGameTime={currentGameTime}",
                    $"GameTimeOffset={_weatherGameTimeOffset}"
                };

                // Event lines are written only while an event is active. The loader treats the
                // presence of EventType as "an event was saved".
                if (_currentWeatherEvent != null)
                {
                    lines.Add($"EventType={(int)_currentWeatherEvent.Type}");
                    lines.Add($"EventStartTime={_currentWeatherEvent.StartTime}");
                    lines.Add($"EventDuration={_currentWeatherEvent.Duration}");
                    lines.Add($"EventIntensity={_currentWeatherEvent.Intensity}");
                    lines.Add($"EventHasLightning={_currentWeatherEvent.HasLightning}");
                    lines.Add($"EventRainbowAfter={_currentWeatherEvent.RainbowAfter}");
                    lines.Add($"EventWindStrength={_currentWeatherEvent.WindStrength}");
                    lines.Add($"EventWindAngle={_currentWeatherEvent.WindAngle}");
                    lines.Add($"EventTemperature={_currentWeatherEvent.Temperature}");
                }

                File.WriteAllLines(settingsPath, lines);
            }
            catch { /* silent */ }
        }
        
        /// <summary>
        /// Restores weather state for the current user. If weather is enabled and an event was
        /// saved, the event is rebuilt with its start time moved forward by the game time since the
        /// save, and a forecast is generated. If weather is disabled, all effects are cleared.
        /// </summary>
        private void LoadWeatherSettings()
        {
            // Only these fields get defaults; the current weather type, intensity and wind keep
            // their earlier values when their lines are missing from the file.
            _weatherEnabled = false;
            _weatherVolume = 50f;
            _lightningStrikesCount = 0;
            _rainbowsSeenCount = 0;
            _totalRainTime = 0f;
            _totalSnowTime = 0f;
            _lastSavedGameTime = 0;
            _weatherGameTimeOffset = 0;

            // Event loading variables
            bool hasEvent = false;
            // Event fields are gathered in locals and are only turned into a WeatherEvent after
            // the whole file is read, so the order of lines in the file does not matter.
            int eventType = 0;
            float eventStartTime = 0f;
            float eventDuration = 0f;
            float eventIntensity = 0f;
            bool eventHasLightning = false;
            bool eventRainbowAfter = false;
            float eventWindStrength = 0f;
            float eventWindAngle = 0f;
            float eventTemperature = 70f;

            try
            {
                // With no user, the method returns before either the forecast or the clear step
                // runs.
                if (string.IsNullOrEmpty(_currentUser)) return;
                string settingsPath = AccountPaths.WeatherSettings(AccountPaths.UserDir(_currentUser));
                if (File.Exists(settingsPath))
                {
                    foreach (var line in File.ReadAllLines(settingsPath))
                    {
                        // Splits on every '=', so a line with extra '=' characters is skipped.
                        var parts = line.Split('=');
                        if (parts.Length == 2)
                        {
                            string key = parts[0].Trim();
                            string value = parts[1].Trim();

                            switch (key)
                            {
                                // TryParse writes the type's default on failure, so a malformed
                                // value sets the field to false or 0 instead of keeping its
                                // default; for example "Volume=abc" gives a volume of 0, not 50.
                                case "Enabled": bool.TryParse(value, out _weatherEnabled); break;
                                case "Volume": float.TryParse(value, out _weatherVolume); break;
                                case "LightningStrikes": int.TryParse(value, out _lightningStrikesCount); break;
                                case "RainbowsSeen": int.TryParse(value, out _rainbowsSeenCount); break;
                                case "TotalRainTime": float.TryParse(value, out _totalRainTime); break;
                                case "TotalSnowTime": float.TryParse(value, out _totalSnowTime); break;
                                case "CurrentWeatherType":
                                    // The enum value is stored as an int and cast back without a
                                    // range check.
                                    if (int.TryParse(value, out int wt)) _currentWeatherType = (WeatherType)wt;
                                    break;
                                case "WeatherIntensity": float.TryParse(value, out _weatherIntensity); break;
                                case "WindStrength": float.TryParse(value, out _windStrength); break;
                                case "WindAngle": float.TryParse(value, out _windAngle); break;
                                case "LastGameTime": int.TryParse(value, out _lastSavedGameTime); break;
                                case "GameTimeOffset": int.TryParse(value, out _weatherGameTimeOffset); break;

                                // Load event variables
                                case "EventType":
                                    // Only a parsable EventType marks the event as present; the
                                    // other Event lines are read but ignored unless it exists.
                                    if (int.TryParse(value, out eventType)) hasEvent = true;
                                    break;
                                case "EventStartTime": float.TryParse(value, out eventStartTime); break;
                                case "EventDuration": float.TryParse(value, out eventDuration); break;
                                case "EventIntensity": float.TryParse(value, out eventIntensity); break;
                                case "EventHasLightning": bool.TryParse(value, out eventHasLightning); break;
                                case "EventRainbowAfter": bool.TryParse(value, out eventRainbowAfter); break;
                                case "EventWindStrength": float.TryParse(value, out eventWindStrength); break;
                                case "EventWindAngle": float.TryParse(value, out eventWindAngle); break;
                                case "EventTemperature": float.TryParse(value, out eventTemperature); break;
                            }
                        }
                    }
                }

                // Restore weather state if enabled
                if (_weatherEnabled && hasEvent)
                {
                    int currentGameTime = GetCurrentGameTime();
                    int minutesSinceSave = currentGameTime - _lastSavedGameTime;
                    // Moves the event forward by the game minutes elapsed, times 60. Example:
                    // EventStartTime 100, saved at game time 600 and loaded at 630, gives 30 * 60
                    // = 1800 and a StartTime of 1900. A missing LastGameTime counts as 0.
                    float currentTime = eventStartTime + (minutesSinceSave * 60f);

                    // Reconstruct the event
                    _currentWeatherEvent = new WeatherEvent
                    {
                        Type = (WeatherType)eventType,
                        StartTime = currentTime,
                        Duration = eventDuration,
                        Intensity = eventIntensity,
                        HasLightning = eventHasLightning,
                        RainbowAfter = eventRainbowAfter,
                        WindStrength = eventWindStrength,
                        WindAngle = eventWindAngle,
                        Temperature = eventTemperature
                    };

                    // The targets are set equal to the loaded current values, so the weather
                    // resumes at its saved state instead of blending in from another state.
                    _targetWeatherType = _currentWeatherType;
                    _targetWeatherIntensity = _weatherIntensity;
                    _targetWindStrength = _windStrength;
                    _targetWindAngle = _windAngle;

                    ApplyWeatherSettings();
                }

                // The forecast is only generated when weather is enabled; otherwise any effects
                // that are still active are cleared, whether or not the file existed.
                if (_weatherEnabled)
                {
                    GenerateWeatherForecast();
                }
                else
                {
                    ClearAllWeatherEffects();
                }
            }
            catch { /* silent */ }
        }
    }
}

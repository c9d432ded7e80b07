/*
 * Watches the user's bank, account and loans files for changes made outside this code, saves and
 * loads per-user banking data, and drives parts of the phone banking UI. Tamper detection keeps
 * one SHA-256 hash per file in _lastBankFileHash, _lastAccountFileHash and _lastLoansFileHash.
 * CheckForTampering compares fresh hashes against them, and LoadUserBankAccounts and
 * SaveUserBankAccounts reseed the bank hash whenever this code itself reads or writes that file,
 * so its own writes do not look like changes. A failed integrity check freezes the account, shows
 * a modal and logs out through DelayedLogout, while game saves go through ForceGameSave,
 * optionally deferred behind a running save. The rest covers animated balance text, the version
 * panel, account ordering, modal bookkeeping and themed tab toggles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using HarmonyLib;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Managing;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.Attributes;
using System.Diagnostics;
using FileVersionInfo = System.Diagnostics.FileVersionInfo;
using MelonLoader;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.Persistence.Loaders;
using Il2CppScheduleOne.Persistence.Loaders.Bank;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Map;
using UnityEngine.Video;

using Il2CppScheduleOne.UI.Phone.ATM;
using System.Collections.Concurrent;
using EntityClassIdentity = Il2CppScheduleOne.EntityFramework.ClassIdentity;

namespace DradeNor
{
public partial class BankController : MonoBehaviour
{
    /// <summary>
    /// For each file, the first call only records its hash. Later calls act only when the hash
    /// differs, and even then they judge by whether the file still loads rather than by the change
    /// itself, so any change that still loads becomes the new baseline.
    /// </summary>
    private void CheckForTampering()
    {
        if (string.IsNullOrEmpty(_currentUser)) return;

        string bankPath = BankStorage.GetUserBankPath(Main.AccountsPath, _currentUser);
        if (!File.Exists(bankPath)) return;

        // Any exception from the reads below lands in the catch at the end and leaves the stored
        // hashes untouched, so the same comparison repeats on the next call.
        try
        {
            string content = File.ReadAllText(bankPath);
            string hash = ComputeQuickHash(content);
            
            // Initial seed if needed
            if (string.IsNullOrEmpty(_lastBankFileHash)) 
            {
                _lastBankFileHash = hash;
            }
            else if (hash != _lastBankFileHash)
            {
                // CHECK VALIDITY immediately
                // If the file is invalid (null), it means TAMPERING (crash etc)
                if (BankStorage.Load(bankPath) == null)
                {
                    // Freeze account permanently
                    BankSecurity.FreezeAccountForTampering(Main.AccountsPath, _currentUser, "Bank file integrity check failed");
                    
                    // Update local state
                    _accountFrozen = true;
                    
                    // Sync freeze status to server if user has web sync
                    try { WebApiClient.SyncFreezeStatus(_webApiUserId, "Bank file integrity check failed"); } catch {}
                    
                    ShowFrozenModal("Bank file integrity check failed");

                    // Delayed force logout - give player 5 seconds to read the message
                    MelonCoroutines.Start(DelayedLogout());
                    // Returning here skips the account and loans checks, so at most one freeze is
                    // raised per call.
                    return;
                }

                // If valid, update hash and continue (handles back-to-back consecutive saves)
                _lastBankFileHash = hash;
            }

            // === CHECK ACCOUNT FILE (credit score/score) ===
            string accountPath = GetAccountPath(_currentUser);
            // The account file follows the same seed-then-compare pattern as the bank file, with a
            // null result from LoadAccount taken as the sign of an unreadable file.
            if (File.Exists(accountPath))
            {
                string accountContent = File.ReadAllText(accountPath);
                string accountHash = ComputeQuickHash(accountContent);
                
                if (string.IsNullOrEmpty(_lastAccountFileHash))
                {
                    _lastAccountFileHash = accountHash;
                }
                else if (accountHash != _lastAccountFileHash)
                {
                    if (LoadAccount(accountPath) == null)
                    {
                        DabLogger.Critical(DabLogger.LogModule.SECURITY, "TAMPER DETECTED: Credit score file corrupted during runtime check", null);
                        
                        // Freeze account permanently
                        BankSecurity.FreezeAccountForTampering(Main.AccountsPath, _currentUser, "Credit score file integrity check failed");
                        
                        // Update local state
                        _accountFrozen = true;
                        
                        // Sync freeze status to server if user has web sync
                        try { WebApiClient.SyncFreezeStatus(_webApiUserId, "Credit score file integrity check failed"); } catch {}
                        
                        ShowFrozenModal("Credit score file integrity check failed");
                        
                        // Delayed force logout - give player 5 seconds to read the message
                        MelonCoroutines.Start(DelayedLogout());
                        return;
                    }
                    else
                    {
                        // The new hash is adopted only after the file has loaded, so the next call
                        // compares against this version.
                        _lastAccountFileHash = accountHash;
                    }
                }
            }

            // === CHECK LOANS FILE (debt/loans) ===
            string loansPath = AccountPaths.Loans(AccountPaths.UserDir(_currentUser));
            // The loans file is judged differently: not by parsing but by whether reloading it
            // loses every loan.
            if (File.Exists(loansPath))
            {
                string loansContent = File.ReadAllText(loansPath);
                string loansHash = ComputeQuickHash(loansContent);
                
                if (string.IsNullOrEmpty(_lastLoansFileHash))
                {
                    _lastLoansFileHash = loansHash;
                }
                else if (loansHash != _lastLoansFileHash)
                {
                    // Try to reload loans - if loans disappear, that's tampering
                    int loansBefore = _activeLoans.Count;
                    // The check relies on LoadUserLoans refreshing _activeLoans from disk, and its
                    // count is compared with the one taken just before the call.
                    LoadUserLoans();
                    
                    // Only a drop from at least one loan to none counts. For example, 2 loans
                    // before and 0 after triggers the logout, while 2 before and 1 after, or 0
                    // before, simply adopts the new hash. Unlike the two branches above, this one
                    // neither calls FreezeAccountForTampering nor sets _accountFrozen; it reuses
                    // whatever freeze reason is already stored.
                    if (loansBefore > 0 && _activeLoans.Count == 0)
                    {
                        // Loans disappeared - possible tampering
                        DabLogger.Critical(DabLogger.LogModule.SECURITY, "TAMPER DETECTED: Loan file corrupted during runtime check", null);
                        
                        // Use the stored freeze reason if there is one
                        string freezeReason = BankSecurity.GetFreezeReason(Main.AccountsPath, _currentUser);
                        // A null from GetFreezeReason falls back to the fixed text.
                        ShowFrozenModal(freezeReason ?? "Loan data corrupted");

                        // Force logout
                        MelonCoroutines.Start(DelayedLogout());
                        return;
                    }
                    else
                    {
                        _lastLoansFileHash = loansHash;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Silently ignore read errors to avoid spam
            _ = ex;
        }
    }

    /// <summary>
    /// Coroutine started by the tamper branches. HideFromIl2Cpp keeps it out of the Il2Cpp type
    /// registration, which cannot expose a managed IEnumerator return.
    /// </summary>
    [HideFromIl2Cpp]
    private System.Collections.IEnumerator DelayedLogout()
    {
        // WaitForSeconds follows scaled game time, so a slowed or paused Time.timeScale stretches
        // this delay.
        yield return new UnityEngine.WaitForSeconds(5f);  // Give player 5 seconds to read the message
        _accountClosedModal.SetActive(false);
        // _accountClosedModal is hidden before OnLogoutClicked runs.
        OnLogoutClicked();
    }

    /// <summary>
    /// Returns the SHA-256 of the UTF-8 text as 64 upper-case hex characters. BitConverter yields
    /// byte pairs separated by dashes, and removing the dashes leaves the plain hex string.
    /// Identical text always gives the identical value, which is all the change checks need.
    /// </summary>
    string ComputeQuickHash(string content)
    {
        using (var sha256 = SHA256.Create())
        {
            return BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(content))).Replace("-", "");
        }
    }

    /// <summary>
    /// Shows BaseUrl followed by path in the URL label; it does nothing until _urlText has been
    /// created.
    /// </summary>
    void UpdateUrl(string path)
    {
        if (_urlText != null)
            _urlText.text = BaseUrl + path;
    }

    /// <summary>
    /// Requests an immediate game save, but skips when SaveManager or LoadManager is missing or a
    /// save is already running; it does not queue the request. Callers that need to wait for a
    /// running save go through ForceGameSaveDelayed. Exceptions are logged and swallowed.
    /// </summary>
    void ForceGameSave()
    {
        // Trigger the game to write changes to disk
        try
        {
            var saveManager = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.SaveManager>.Instance;
            if (saveManager == null)
            {
                DabLogger.Minor(DabLogger.LogModule.IO, "ForceGameSave: SaveManager is null!", null);
                return;
            }

            if (saveManager.IsSaving)
            {
                DabLogger.Minor(DabLogger.LogModule.IO, "ForceGameSave: Save already in progress, skipping.", null);
                return;
            }

            // Get the loaded game folder path from LoadManager
            var loadManager = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.LoadManager>.Instance;
            if (loadManager == null)
            {
                DabLogger.Minor(DabLogger.LogModule.IO, "ForceGameSave: LoadManager is null!", null);
                return;
            }

            // Saving into LoadedGameFolderPath writes to the game that was loaded; an empty path
            // falls through to the parameterless overload below.
            string folderPath = loadManager.LoadedGameFolderPath;
            if (!string.IsNullOrEmpty(folderPath))
            {
                saveManager.Save(folderPath);
                DabLogger.Info(DabLogger.LogModule.IO, $"ForceGameSave: Save triggered to '{folderPath}'", null);
            }
            else
            {
                // Fallback without path (will still save to current game)
                saveManager.Save();
                DabLogger.Info(DabLogger.LogModule.IO, "ForceGameSave: Save triggered (default path)", null);
            }
        }
        catch (Exception ex)
        {
            DabLogger.Critical(DabLogger.LogModule.IO, "ForceGameSave FAILED: " + ex.Message, null);
        }
    }

    /// <summary>
    /// Returns at once and leaves the waiting to the coroutine, so the save is requested at least
    /// delaySeconds later (0.5 s by default).
    /// </summary>
    [HideFromIl2Cpp]
    void ForceGameSaveDelayed(float delaySeconds = 0.5f)
    {
        MelonCoroutines.Start(ForceGameSaveAfterDelay(delaySeconds));
    }

    /// <summary>
    /// Waits delaySeconds, then, if a save is running, polls IsSaving every 0.1 s for about 5 s
    /// (roughly 50 polls) before calling ForceGameSave. ForceGameSave still skips when a save is
    /// running, so after a timeout the request ends with that skip and the log lines.
    /// </summary>
    [HideFromIl2Cpp]
    private System.Collections.IEnumerator ForceGameSaveAfterDelay(float delaySeconds)
    {
        // Wait before saving to let other operations complete
        yield return new UnityEngine.WaitForSeconds(delaySeconds);

        // Check if a save is already in progress — wait for it to finish first
        bool saveInProgress = false;
        // The singleton lookup is wrapped in try, so a failure counts as no save in progress and
        // the coroutine moves straight to ForceGameSave.
        try
        {
            var saveManager = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.SaveManager>.Instance;
            saveInProgress = (saveManager != null && saveManager.IsSaving);
        }
        catch { }

        if (saveInProgress)
        {
            DabLogger.Info(DabLogger.LogModule.IO, "ForceGameSaveDelayed: Waiting for current save to finish...", null);
            // Wait up to 5 seconds for existing save to finish
            float timeout = 5f;
            while (timeout > 0f)
            {
                yield return new UnityEngine.WaitForSeconds(0.1f);
                timeout -= 0.1f;
                
                bool stillSaving = false;
                try
                {
                    var sm = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.SaveManager>.Instance;
                    stillSaving = (sm != null && sm.IsSaving);
                }
                catch { }
                
                // A save that finishes at any poll breaks out early; otherwise the loop ends once
                // the timeout reaches zero.
                if (!stillSaving) break;
            }
            
            if (timeout <= 0f)
            {
                DabLogger.Minor(DabLogger.LogModule.IO, "ForceGameSaveDelayed: Timed out waiting for save to finish.", null);
            }
        }

        // Now trigger our save
        ForceGameSave();
    }

    /// <summary>
    /// Reads the current game cash and card balances and only records them as targets;
    /// AnimateBalances does the drawing. The animation restarts only when a value differs from the
    /// current target, so calling this repeatedly with unchanged balances only re-reads them.
    /// </summary>
    void RefreshBalanceBox()
    {
        if (_balancesText == null) return;

        if (GameBalances.TryGet(out float cash, out float card))
        {
            if (cash != _targetCash || card != _targetCard)
            {
                _targetCash = cash;
                _targetCard = card;
                _balanceAnimating = true;
            }
        }
        else
        {
            // When balances cannot be read, the box shows dashes instead of numbers.
            _balancesText.text = "<color=#9fd3ff><b>Balances</b></color>\nCash: --\nCard: --\nTotal: --";
        }
    }

    // === BALANCE ANIMATION ===
    [HideFromIl2Cpp]
    void AnimateBalances()
    {
        // Intended to run every frame, it returns at once when the box does not exist or both
        // displayed values have reached their targets.
        if (!_balanceAnimating || _balancesText == null) return;

        float speed = 8f;
        float dt = Time.unscaledDeltaTime;

        // Exponential easing, where each frame closes dt*8 of the remaining gap. At 60 fps dt is
        // about 0.0167, so t is about 0.133, and a jump from 0 to 1000 shows about 133 after the
        // first frame and 248 after the second. Unscaled time keeps the animation moving while the
        // game is paused.
        _displayedCash = Mathf.Lerp(_displayedCash, _targetCash, dt * speed);
        _displayedCard = Mathf.Lerp(_displayedCard, _targetCard, dt * speed);

        // Lerp never lands exactly on the target, so a gap under 1 snaps to it; without this the
        // flag below would never clear.
        if (Mathf.Abs(_displayedCash - _targetCash) < 1f) _displayedCash = _targetCash;
        if (Mathf.Abs(_displayedCard - _targetCard) < 1f) _displayedCard = _targetCard;

        float total = _displayedCash + _displayedCard;
        _balancesText.text =
            $"<color=#9fd3ff><b>Balances</b></color>\n" +
            $"Cash: {GameBalances.FormatRich(_displayedCash)}\n" +
            $"Card: {GameBalances.FormatRich(_displayedCard)}\n" +
            $"Total: {GameBalances.FormatRich(total)}";

        // Exact equality holds here because the snaps above assign the targets directly.
        if (_displayedCash == _targetCash && _displayedCard == _targetCard)
            _balanceAnimating = false;
    }

    // === VERSION / UPDATE CHECKER ===
    void CheckForUpdates()
    {
        // Use the server-authoritative required version if available
        if (!string.IsNullOrEmpty(_serverRequiredVersion) && _serverRequiredVersion != "0.0.0")
            _latestVersion = _serverRequiredVersion;
        else
            _latestVersion = "V1.1.0"; // Fallback

        // No request is made in CheckForUpdates. The latest version comes from
        // _serverRequiredVersion when it is set and not "0.0.0", and otherwise falls back to the
        // same string as the local version, which the display then reports as up to date.
        _versionChecked = true;
        _versionCheckRunning = false;
        UpdateVersionDisplay();
    }

    void UpdateVersionDisplay()
    {
        if (_versionText == null) return;

        string myVersion = "V1.1.0"; // Hardcoded because protected props in BasePlugin can throw NRE when called on canvas frame

        // Until CheckForUpdates has set _versionChecked, the panel shows Checking...
        if (!_versionChecked)
        {
            _versionText.text =
                $"<color=#9fd3ff><b>Mod Version</b></color>\n" +
                $"Your Version: <color=#ffc857>{myVersion}</color>\n" +
                $"Latest Version: <color=#aaaaaa>Checking...</color>";
            return;
        }

        // The literal "ERROR" in _latestVersion selects the could-not-check text instead of a
        // comparison.
        if (_latestVersion == "ERROR")
        {
            _versionText.text =
                $"<color=#9fd3ff><b>Mod Version</b></color>\n" +
                $"Your Version: <color=#ffc857>{myVersion}</color>\n" +
                $"Latest Version: <color=#aaaaaa>Unknown</color>\n" +
                $"<color=#aaaaaa>Could not check</color>";
            return;
        }

        // The comparison trims and ignores case, so "v1.1.0 " matches "V1.1.0". Any other
        // difference counts as an update: "V1.2.0" and "V1.0.0" both show Update Available.
        bool upToDate = string.Equals(myVersion.Trim(), _latestVersion.Trim(), StringComparison.OrdinalIgnoreCase);

        if (upToDate)
        {
            _versionText.text =
                $"<color=#9fd3ff><b>Mod Version</b></color>\n" +
                $"Your Version: <color=#ffc857>{myVersion}</color>\n" +
                $"Latest Version: <color=#ffc857>{_latestVersion}</color>\n" +
                $"<color=#21d463>Up to Date!</color>";
        }
        else
        {
            _versionText.text =
                $"<color=#9fd3ff><b>Mod Version</b></color>\n" +
                $"Your Version: <color=#ffc857>{myVersion}</color>\n" +
                $"Latest Version: <color=#ffc857>{_latestVersion}</color>\n" +
                $"<color=#e83b3b>Update Available!</color>";
        }
    }
// === MULTI-ACCOUNT BANK SYSTEM ===
void LoadUserBankAccounts()
{
    // _subAccounts is reset first, so every early return leaves an empty list rather than the
    // previous contents.
    _subAccounts = new List<BankSubAccount>();
    
    if (string.IsNullOrEmpty(_currentUser)) return;
    
    string userBankPath = BankStorage.GetUserBankPath(Main.AccountsPath, _currentUser);

    // Seed hash from disk before Load() potentially freezes/purges tampered data
    if (File.Exists(userBankPath))
    {
        try 
        { 
            // A read error here is ignored and leaves _lastBankFileHash as it was.
            string content = File.ReadAllText(userBankPath); 
            _lastBankFileHash = ComputeQuickHash(content); 
        } catch {}
    }
    
    List<BankSubAccount> loaded = BankStorage.Load(userBankPath);

    // === TAMPER DETECTION ===
    // Automatic retry: if Load() returned null but the file exists, don't immediately block.
    // The file might be mid-write, in a backup restore, or transiently locked.
    if (loaded == null && File.Exists(userBankPath))
    {
        // This blocks the calling thread for 150 ms, so the game stalls that long whenever the
        // first load fails.
        System.Threading.Thread.Sleep(150);
        loaded = BankStorage.Load(userBankPath);
    }

    // A missing file is not treated as tampering: Load returning null with no file falls through
    // and yields an empty account list. When the file exists but still fails after the retry, the
    // logout below happens at once, with no modal shown first.
    if (loaded == null && File.Exists(userBankPath))
    {
        // CONFIRMED: File exists but is unreadable AFTER retry. This is tampering.
        BankSecurity.FreezeAccountForTampering(Main.AccountsPath, _currentUser, "Bank accounts file decryption failed");
        _accountFrozen = true; 
        
        // Sync freeze status to server if user has web sync
        try { WebApiClient.SyncFreezeStatus(_webApiUserId, "Bank accounts file decryption failed"); } catch {}
        
        // Log out immediately to prevent using the account without accounts
        OnLogoutClicked();
        return;
    }
    
    _subAccounts = loaded ?? new List<BankSubAccount>();
    // The order file is loaded after the accounts, so SortAccountsByOrder has both.
    LoadAccountOrder();
}

void SaveUserBankAccounts()
{
    if (string.IsNullOrEmpty(_currentUser)) return;
    string userBankPath = BankStorage.GetUserBankPath(Main.AccountsPath, _currentUser);
    // The hash below is taken from the file as written, not from _subAccounts, because
    // CheckForTampering compares against the file's text.
    BankStorage.Save(userBankPath, _subAccounts);
    
    // Update hash to prevent runtime checker from self-triggering freeze
    try
    {
        if (File.Exists(userBankPath))
        {
            string content = File.ReadAllText(userBankPath);
            _lastBankFileHash = ComputeQuickHash(content);
        }
    }
    catch {}
}

// === SAVE ORDER ===
void SaveAccountOrder()
{
    if (string.IsNullOrEmpty(_currentUser)) return;
    try
    {
        // Writes one account number per line in list order, replacing the previous file;
        // LoadAccountOrder reads it back line for line.
        File.WriteAllLines(AccountPaths.AccountOrder(AccountPaths.UserDir(_currentUser)), _accountOrder);
    }
    catch (Exception ex)
    {
        DabLogger.Minor(DabLogger.LogModule.SETTINGS, $"SaveAccountOrder failed: {ex.Message}");
    }
}

/// <summary>
/// Each save sits in its own try, so a failure in one store does not stop the rest. Errors are
/// swallowed here, so the final log line prints even if some saves failed.
/// </summary>
void SaveAllBankingData()
{
    if (string.IsNullOrEmpty(_currentUser))
    {
        DabLogger.Minor(DabLogger.LogModule.BANK, "SaveAllBankingData skipped — no user logged in.");
        return;
    }
    DabLogger.Info(DabLogger.LogModule.BANK, "Saving all banking data...");
    try { SaveGameFunds(); } catch { }
    try { SaveGameFundsWithdrawalState(); } catch { }
    // SaveUserBankAccounts also refreshes _lastBankFileHash, so a later tamper check does not
    // treat this write as a change.
    try { SaveUserBankAccounts(); } catch { }
    try { SaveUserLoans(); } catch { }
    try { SaveRecurringSchedules(); } catch { }
    try { SaveCryptoPortfolio(); } catch { }
    try { SaveNotificationPreferences(); } catch { }
    try { SaveChatPreferences(); } catch { }
    try { SaveVaultSettings(); } catch { }
    try { SaveWeatherSettings(); } catch { }
    try { SaveGraffitiSettings(); } catch { }
    try { SaveWageSettings(); } catch { }
    try { SaveEmployeeUpgrades(); } catch { }
    try { SaveAccountOrder(); } catch { }
    DabLogger.Info(DabLogger.LogModule.BANK, "All banking data saved.");
}

/// <summary>
/// A missing file or a read error both yield an empty order, which makes SortAccountsByOrder keep
/// the incoming account order.
/// </summary>
void LoadAccountOrder()
{
    _accountOrder = new List<string>();
    if (string.IsNullOrEmpty(_currentUser)) return;

    try
    {
        string orderFile = AccountPaths.AccountOrder(AccountPaths.UserDir(_currentUser));
        if (!File.Exists(orderFile)) return;
        _accountOrder = new List<string>(File.ReadAllLines(orderFile));
    }
    catch { _accountOrder = new List<string>(); }
}

/// <summary>
/// Accounts named in _accountOrder come first in file order, followed by every remaining account in
/// its original order. For example, order [B, A] with accounts [A, B, C] gives [B, A, C]; numbers
/// with no matching account are skipped.
/// </summary>
List<BankSubAccount> SortAccountsByOrder(List<BankSubAccount> accounts)
{
    var result = new List<BankSubAccount>();
    foreach (var num in _accountOrder)
    {
        var acct = accounts.Find(a => a.AccountNumber == num);
        if (acct != null) result.Add(acct);
    }
    foreach (var a in accounts)
    {
        if (!result.Contains(a)) result.Add(a);
    }
    return result;
}

Color GetAccountTypeColor(BankSubAccount a)
{
    // Paper, game-funds and online-balance accounts share one green regardless of Type. The others
    // are colored by Type, and any type other than Savings or Investment gets blue.
    if (IsPaperAccount(a) || IsGameFundsAccount(a) || IsOnlineGameBalanceAccount(a)) return new Color(0.4f, 0.7f, 0.4f, 1f);
    switch (a.Type)
    {
        case BankSubAccountType.Savings: return new Color(0.3f, 0.8f, 0.4f, 1f);
        case BankSubAccountType.Investment: return new Color(0.95f, 0.75f, 0.2f, 1f);
        default: return new Color(0.35f, 0.55f, 0.95f, 1f);
    }
}

// === MODAL SYSTEM ===
bool IsAnyModalOpen()
{
    // activeSelf reads the object's own flag, so a modal under a hidden parent still counts as
    // open. This list differs from CloseAllModals: _pinVerificationModal and _onlineVaultPage are
    // closed there but not checked here.
    if (_openAccountModal != null && _openAccountModal.activeSelf) return true;
    if (_accountDetailModal != null && _accountDetailModal.activeSelf) return true;
    if (_withdrawModal != null && _withdrawModal.activeSelf) return true;
    if (_depositModal != null && _depositModal.activeSelf) return true;
    if (_accountClosedModal != null && _accountClosedModal.activeSelf) return true;
    if (_recurringModal != null && _recurringModal.activeSelf) return true;
    if (_historyModal != null && _historyModal.activeSelf) return true;
    if (_statementModal != null && _statementModal.activeSelf) return true;
    if (_transferModal != null && _transferModal.activeSelf) return true;
    if (_settingsModal != null && _settingsModal.activeSelf) return true;
    if (_closeAccountModal != null && _closeAccountModal.activeSelf) return true;
    if (_storageVaultPage != null && _storageVaultPage.activeSelf) return true;
    if (_debugSettingsPage != null && _debugSettingsPage.activeSelf) return true;
    if (_graffitiSettingsPage != null && _graffitiSettingsPage.activeSelf) return true;
    // The dealer, tracker and enhanced pages come from DealerSettingsUI and are fetched on each
    // call; a null page counts as closed.
    GameObject dealerPage = DealerSettingsUI.GetDealerSettingsPage();
    if (dealerPage != null && dealerPage.activeSelf) return true;
    GameObject trackerPage = DealerSettingsUI.GetTrackerSettingsPage();
    if (trackerPage != null && trackerPage.activeSelf) return true;
    GameObject enhancedPage = DealerSettingsUI.GetEnhancedSettingsPage();
    if (enhancedPage != null && enhancedPage.activeSelf) return true;
    return false;
}

void CloseAllModals()
{
    // Null fields are skipped, so this can run before every modal has been built.
    if (_openAccountModal != null) _openAccountModal.SetActive(false);
    if (_recurringModal != null) _recurringModal.SetActive(false);
    if (_accountDetailModal != null) _accountDetailModal.SetActive(false);
    if (_withdrawModal != null) _withdrawModal.SetActive(false);
    if (_depositModal != null) _depositModal.SetActive(false);
    if (_accountClosedModal != null) _accountClosedModal.SetActive(false);
    if (_closeAccountModal != null) _closeAccountModal.SetActive(false);
    if (_historyModal != null) _historyModal.SetActive(false);
    if (_statementModal != null) _statementModal.SetActive(false);
    if (_transferModal != null) _transferModal.SetActive(false);
    if (_settingsModal != null) _settingsModal.SetActive(false);
    if (_pinVerificationModal != null) _pinVerificationModal.SetActive(false);
    if (_storageVaultPage != null) _storageVaultPage.SetActive(false);
    if (_onlineVaultPage != null) _onlineVaultPage.SetActive(false);
    if (_debugSettingsPage != null) _debugSettingsPage.SetActive(false);
    if (_graffitiSettingsPage != null) _graffitiSettingsPage.SetActive(false);
    GameObject dealerPage = DealerSettingsUI.GetDealerSettingsPage();
    if (dealerPage != null) dealerPage.SetActive(false);
    GameObject trackerPage = DealerSettingsUI.GetTrackerSettingsPage();
    if (trackerPage != null) trackerPage.SetActive(false);
    GameObject enhancedPage = DealerSettingsUI.GetEnhancedSettingsPage();
    if (enhancedPage != null) enhancedPage.SetActive(false);
    // The shared dim backdrop is hidden after all the modals and pages above.
    if (_modalDim != null) _modalDim.SetActive(false);
}

/// <summary>
/// Makes every currently visible input field readable again.
/// </summary>
[HideFromIl2Cpp]
void RefreshModalInputVisibility()
{
    // Login modals
    EnsureInputReadableIfVisible(_loginUserInput);
    EnsureInputReadableIfVisible(_loginPassInput);
    EnsureInputReadableIfVisible(_regUserInput);
    EnsureInputReadableIfVisible(_regPassInput);
    EnsureInputReadableIfVisible(_regNickInput);

    // Open Account modal
    EnsureInputReadableIfVisible(_friendlyNameInput);
    EnsureInputReadableIfVisible(_depositInput);

    // Withdraw / Deposit modals
    EnsureInputReadableIfVisible(_withdrawAmountInput);
    EnsureInputReadableIfVisible(_depositAmountInput);

    // Transfer modal
    EnsureInputReadableIfVisible(_transferAmountInput);

    // Settings modal
    EnsureInputReadableIfVisible(_bankPinInput);

    // Debug settings modal
    EnsureInputReadableIfVisible(_bank2FAThresholdInput);
    EnsureInputReadableIfVisible(_loanAmountInput);

    // Goal creation modal
    EnsureInputReadableIfVisible(_goalNameInput);
    EnsureInputReadableIfVisible(_goalAmountInput);

    // Search inputs
    EnsureInputReadableIfVisible(_settingsSearchInput);
    EnsureInputReadableIfVisible(_historySearchInput);

    // Recurring modal
    EnsureInputReadableIfVisible(_recurringAmountInput);
    EnsureInputReadableIfVisible(_recurringEveryInput);
    EnsureInputReadableIfVisible(_recurringLabelInput);

    // Crypto / prediction inputs
    EnsureInputReadableIfVisible(_cryptoAmountInput);
    EnsureInputReadableIfVisible(_predictionBetInput);

    // Shared modals
    EnsureInputReadableIfVisible(_pinVerificationInput);
    EnsureInputReadableIfVisible(_activeRenameInput);
}

[HideFromIl2Cpp]
void EnsureInputReadableIfVisible(InputField input)
{
    // Skips null fields and inputs that are inactive themselves or under an inactive parent, so
    // hidden modals are left alone.
    if (input == null || !input.gameObject.activeInHierarchy) return;
    EnsureInputReadable(input);
}


bool IsAnyInputFieldFocused()
{
    // Covers only the login, registration, account, amount, rename and chat inputs, a smaller set
    // than RefreshModalInputVisibility touches. Any exception from UI access is swallowed, and the
    // result is then false.
    try
    {
        if (_loginUserInput != null && _loginUserInput.isFocused) return true;
        if (_loginPassInput != null && _loginPassInput.isFocused) return true;
        if (_regUserInput != null && _regUserInput.isFocused) return true;
        if (_regPassInput != null && _regPassInput.isFocused) return true;
        if (_regNickInput != null && _regNickInput.isFocused) return true;
        if (_friendlyNameInput != null && _friendlyNameInput.isFocused) return true;
        if (_depositInput != null && _depositInput.isFocused) return true;
        if (_withdrawAmountInput != null && _withdrawAmountInput.isFocused) return true;
        if (_depositAmountInput != null && _depositAmountInput.isFocused) return true;
        if (_activeRenameInput != null && _activeRenameInput.isFocused) return true;
        if (_chatInputField != null && _chatInputField.isFocused) return true;
    }
    catch { /* Ignore UI access errors */ }
    return false;
}

/// <summary>
/// Builds one tab that fills the anchorMin to anchorMax fraction of parent with zero offsets; for
/// example, anchors (0,0) and (0.5,1) give the left half. It starts off, and the ToggleGroup
/// decides which tab is on.
/// </summary>
private UnityEngine.UI.Toggle CreateTabToggle(Transform parent, string label, Vector2 anchorMin, Vector2 anchorMax, UnityEngine.UI.ToggleGroup group)
{
    var go = new GameObject(label + "_Toggle");
    go.transform.SetParent(parent, false);

    var img = go.AddComponent<UnityEngine.UI.Image>();
    img.color = BankTheme.CardBg;

    var outline = go.AddComponent<UnityEngine.UI.Outline>();
    outline.effectColor = BankTheme.IsDark ? new Color(0.36f, 0.36f, 0.42f, 1f) : new Color(0.70f, 0.70f, 0.76f, 1f);
    outline.effectDistance = new Vector2(1f, -1f);
    ApplySoftShadow(go, 0.10f, -1f);

    var rect = go.GetComponent<RectTransform>();
    rect.anchorMin = anchorMin;
    rect.anchorMax = anchorMax;
    rect.offsetMin = Vector2.zero;
    rect.offsetMax = Vector2.zero;

    var toggle = go.AddComponent<UnityEngine.UI.Toggle>();
    toggle.group = group;
    toggle.isOn = false;

    // With graphic null there is no checkmark, and Transition.None means the ColorBlock set below
    // is not applied as a tint. The on and off look comes from updateVisual.
    toggle.targetGraphic = img;
    toggle.graphic = null;
    toggle.transition = UnityEngine.UI.Selectable.Transition.None;

    var colors = toggle.colors;
    colors.normalColor = BankTheme.CardBg;
    colors.highlightedColor = BankTheme.IsDark ? new Color(0.24f, 0.24f, 0.30f, 1f) : new Color(0.84f, 0.84f, 0.88f, 1f);
    colors.pressedColor = BankTheme.IsDark ? new Color(0.14f, 0.14f, 0.18f, 1f) : new Color(0.76f, 0.76f, 0.80f, 1f);
    colors.selectedColor = colors.highlightedColor;
    colors.disabledColor = BankTheme.IsDark ? new Color(0.20f, 0.20f, 0.24f, 1f) : new Color(0.80f, 0.80f, 0.84f, 1f);
    colors.fadeDuration = 0.08f;
    toggle.colors = colors;

    var txt = CreateText(go.transform, label, 16, FontStyle.Bold, TextAnchor.MiddleCenter, BankTheme.TextPrimary);
    txt.rectTransform.anchorMin = Vector2.zero;
    txt.rectTransform.anchorMax = Vector2.one;
    txt.rectTransform.offsetMin = Vector2.zero;
    txt.rectTransform.offsetMax = Vector2.zero;

    // On shows the accent fill, near-black text and a warm outline. Off restores the card
    // background, primary text and the theme outline used at creation.
    Action<bool> updateVisual = (bool on) =>
    {
        img.color = on ? BankTheme.Accent : BankTheme.CardBg;
        txt.color = on ? new Color(0.08f, 0.08f, 0.10f, 1f) : BankTheme.TextPrimary;
        outline.effectColor = on
            ? new Color(1f, 0.80f, 0.50f, 1f)
            : (BankTheme.IsDark ? new Color(0.36f, 0.36f, 0.42f, 1f) : new Color(0.70f, 0.70f, 0.76f, 1f));
    };

    // ConvertDelegate wraps the managed Action as the Il2Cpp UnityAction<bool> that onValueChanged
    // accepts.
    toggle.onValueChanged.AddListener(
        Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction<bool>>(updateVisual)
    );
    // Listeners fire only on changes, so the off look is applied once here by hand.
    updateVisual(false);

    return toggle;
}

}
}

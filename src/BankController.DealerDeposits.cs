/*
 * Handles a player's cash on the dealer side: it opens dealer checking accounts, takes in dealer
 * deposits and unlaundered sale cash, and moves laundered money into the spendable balance. It
 * also builds the laundering modal. Each money method finds the account by number and changes its
 * in-memory balances. It then writes a CSV transaction record, saves the user's accounts and the
 * game, refreshes the dashboard, HUD or list, and notifies through BankContact. Unlaundered cash
 * sits in UnlaunderedBalance until CompleteLaunderingOperation moves it into Balance. The modal
 * methods share cached text and fill lists that BuildLaunderingContent fills again on each build.
 */
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.Attributes;
using OwnLogger = DradeNor.DabLogger;
using DradeNor.UI;
using DradeNor.Economy;

namespace DradeNor
{
    // --- The Bank Controller Component ---
public partial class BankController : MonoBehaviour
    {
        /// <summary>Returns existing dealer account by name, or creates a new checking account.</summary>
        public BankSubAccount CreateDealerAccount(string friendlyName)
        {
            // Names are matched without regard to case, and null entries are skipped. Asking for
            // "dealer a" after "Dealer A" exists returns that same account, so repeat calls never
            // create a second account with the same name.
            var existing = _subAccounts.Find(a => a != null && string.Equals(a.FriendlyName, friendlyName, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                return existing;
            }

            var acc = new BankSubAccount
            {
                FriendlyName = friendlyName,
                Type = BankSubAccountType.Checking,
                RoutingNumber = GenerateRoutingNumber9(),
                AccountNumber = GenerateAccountNumber12(),
                Balance = 0f
            };
            // The account is added to the list before saving so that SaveUserBankAccounts writes
            // it out.
            _subAccounts.Add(acc);

            // Commit to user history file immediately so it lives on disk
            SaveUserBankAccounts();

            // Force UI reload so it shows up in the accounts grid if user opens dashboard
            RebuildAccountsList();

            // Update game purchase dropdown if shop UI is open
            if (_gamePurchaseAccountDropdown != null && _gamePurchaseStatusText != null)
            {
                // The dropdown is refreshed only when both its widget and its status text are set.
                ShopPaymentUI.RefreshAccountDropdown(_gamePurchaseAccountDropdown, _gamePurchaseStatusText, this);
            }

            DabLogger.Info(DabLogger.LogModule.BANK, "Created dealer account: " + friendlyName);
            return acc;
        }

        /// <summary>Deposit cash from a dealer into a bank account.</summary>
        public bool DepositDealerCash(string accountNumber, decimal amount, string description)
        {
            try
            {
                // A missing account is logged as minor and reported as false, and no balance
                // changes.
                var acc = GetAccountByNumber(accountNumber);
                if (acc == null)
                {
                    DabLogger.Minor(DabLogger.LogModule.TRANS, "Dealer deposit failed - account not found", "AccountNumber=" + accountNumber);
                    return false;
                }

                // The decimal amount is converted to float because Balance is stored as a float.
                acc.Balance += (float)amount;

                // Log transaction to CSV
                TransactionStorage.LogTransaction(
                    accountsRoot: Main.AccountsPath,
                    username: _currentUser,
                    accountNumber: accountNumber,
                    type: "Dealer Deposit",
                    amount: (float)amount,
                    balanceAfter: acc.Balance,
                    description: description
                );

                // The user's account file is saved first, then the game save is forced, so both
                // hold the new balance.
                SaveUserBankAccounts();
                ForceGameSave();

                RefreshDashboardHeader();
                // An account with no name is called "Checking" in the deposit notification.
                var accName = acc.FriendlyName ?? "Checking";
                BankContact.NotifyDeposit((float)amount, acc.Balance, accName);
                DabLogger.BankDeposit(accountNumber, (float)amount, acc.Balance, "Dealer");
                return true;
            }
            catch (System.Exception ex)
            {
                // Any exception returns false. Because the balance is raised before logging and
                // saving, a failure after that step leaves the in-memory balance already
                // increased.
                DabLogger.Critical(DabLogger.LogModule.TRANS, "Dealer deposit failed", ex);
                return false;
            }
        }

        /// <summary>Deposit unlaundered cash from a sale. Goes into the account's UnlaunderedBalance.</summary>
        public bool DepositUnlaundered(string accountNumber, float amount, string description)
        {
            try
            {
                var acc = GetAccountByNumber(accountNumber);
                if (acc == null)
                {
                    DabLogger.Minor(DabLogger.LogModule.LAUNDER, "Unlaundered deposit failed - account not found", "AccountNumber=" + accountNumber);
                    return false;
                }

                // Only UnlaunderedBalance grows here. The logged balanceAfter and the notification
                // both report the unchanged spendable Balance.
                acc.UnlaunderedBalance += amount;
                TransactionStorage.LogTransaction(
                    accountsRoot: Main.AccountsPath,
                    username: _currentUser,
                    accountNumber: accountNumber,
                    type: "Unlaundered Deposit",
                    amount: amount,
                    balanceAfter: acc.Balance,
                    description: description
                );

                SaveUserBankAccounts();
                ForceGameSave();

                RefreshDashboardHeader();
                // Unlike a dealer deposit, this also rebuilds the accounts list and forces the
                // balance HUD to refresh.
                RebuildAccountsList();
                BankBalanceHUD.ForceRefresh();
                var accName2 = acc.FriendlyName ?? "Checking";
                BankContact.NotifyDeposit(amount, acc.Balance, accName2 + " (Unlaundered)");
                DabLogger.Info(DabLogger.LogModule.LAUNDER, $"Unlaundered deposit: ${amount:N2} to ****{acc.Last4}");
                return true;
            }
            catch (System.Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.LAUNDER, "Unlaundered deposit failed", ex);
                return false;
            }
        }

        /// <summary>Called when a laundering operation completes. Moves funds from UnlaunderedBalance to Balance.</summary>
        [HideFromIl2Cpp]
        public void CompleteLaunderingOperation(string accountNumber, float amount, string businessName)
        {
            try
            {
                var acc = GetAccountByNumber(accountNumber);
                if (acc == null)
                {
                    DabLogger.Minor(DabLogger.LogModule.LAUNDER, "Laundering complete but account not found: " + accountNumber);
                    return;
                }

                // Move from unlaundered to available balance
                float moveAmount = Math.Min(amount, acc.UnlaunderedBalance);
                if (moveAmount <= 0f)
                {
                    DabLogger.Minor(DabLogger.LogModule.LAUNDER, "Laundering complete but no unlaundered balance to move");
                    return;
                }

                // Funds are moved, not created: the sum of UnlaunderedBalance and Balance stays
                // the same.
                acc.UnlaunderedBalance -= moveAmount;
                acc.Balance += moveAmount;

                // Log transaction
                TransactionStorage.LogTransaction(
                    accountsRoot: Main.AccountsPath,
                    username: _currentUser,
                    accountNumber: accountNumber,
                    type: "Laundering Complete",
                    amount: moveAmount,
                    balanceAfter: acc.Balance,
                    description: $"Laundered via {businessName}"
                );

                // Accounts are saved before the UI refresh, and the game save comes after it.
                SaveUserBankAccounts();

                // Refresh UI IMMEDIATELY so account detail modal shows updated banking balance
                RebuildAccountsList();
                RefreshDashboardHeader();
                BankBalanceHUD.ForceRefresh();
                ForceGameSave();

                // Notify via bank contact
                BankContact.NotifyDeposit(moveAmount, acc.Balance, "Laundered via " + businessName);

                // Only the last four digits of the account are written to the log.
                DabLogger.Info(DabLogger.LogModule.LAUNDER, $"Laundering complete: ${moveAmount:N2} via {businessName} -> ****{acc.Last4}");
            }
            catch (Exception ex)
            {
                // The method returns void, so a failure is only logged and the caller is never
                // told.
                DabLogger.Critical(DabLogger.LogModule.LAUNDER, "Complete laundering failed", ex);
            }
        }

        /// <summary>Get total unlaundered balance across all accounts for HUD display.</summary>
        [HideFromIl2Cpp]
        public float GetTotalUnlaundered()
        {
            // A missing account list counts as zero unlaundered money.
            if (_subAccounts == null) return 0f;
            float total = 0f;
            foreach (var a in _subAccounts)
            {
                if (a == null) continue;
            // Paper, game-funds and online game balance accounts are left out of the total.
            if (IsPaperAccount(a) || IsGameFundsAccount(a) || IsOnlineGameBalanceAccount(a)) continue;
                total += a.UnlaunderedBalance;
            }
            return total;
        }

        /// <summary>
        /// Opens a fresh laundering modal each time, on top of the dimming layer, after hiding the
        /// other modals.
        /// </summary>
        [HideFromIl2Cpp]
        void ShowLaunderingModal()
        {
            try
            {
                // Close any open modals
                if (_launderingModal != null) Destroy(_launderingModal);
                if (_settingsModal != null) _settingsModal.SetActive(false);
                if (_accountDetailModal != null) _accountDetailModal.SetActive(false);
                if (_openAccountModal != null) _openAccountModal.SetActive(false);
                if (_bankSettingsModal != null) _bankSettingsModal.SetActive(false);

                // _modalDim must already exist, because the new panel is parented to it.
                _modalDim.SetActive(true);
                _launderRefreshTimer = Time.time;
                // The stored business and operation counts are set to -1 so that any real count
                // differs from them at the next comparison.
                _launderLastBizCount = -1;
                _launderLastOpCount = -1;
                // The cached text and fill references are cleared because BuildLaunderingContent
                // fills them again for the new panel.
                _launderSummaryText = null;
                _launderSourceLabel = null;
                _launderOpTexts.Clear();
                _launderCapTexts.Clear();
                _launderCapFills.Clear();
                _launderAvailTexts.Clear();

                // Main modal panel
                _launderingModal = CreateBox(_modalDim.transform, new Vector2(0.10f, 0.04f), new Vector2(0.90f, 0.96f));
                _launderingModal.name = "LaunderingModal";
                var panelImg = _launderingModal.GetComponent<Image>();
                if (panelImg != null) panelImg.color = BankTheme.PanelBg;

                // Title
                var title = CreateText(_launderingModal.transform, "MONEY LAUNDERING", 18, FontStyle.Bold, TextAnchor.MiddleCenter, BankTheme.Accent);
                title.rectTransform.anchorMin = new Vector2(0.1f, 0.955f);
                title.rectTransform.anchorMax = new Vector2(0.9f, 0.995f);
                title.rectTransform.offsetMin = Vector2.zero;
                title.rectTransform.offsetMax = Vector2.zero;

                // Close X button
                var closeBtn = UiBuilders.CreateButtonTopRight(_launderingModal.transform, "✕", 36, 36, new Vector2(-8, -8), () =>
                {
                    _launderingModal.SetActive(false);
                    _modalDim.SetActive(false);
                    RebuildAccountsList();
                    RefreshDashboardHeader();
                    BankBalanceHUD.ForceRefresh();
                    UpdateUrl("/dashboard");
                }, _font);
                var closeBtnImg = closeBtn.GetComponent<Image>();
                if (closeBtnImg != null) closeBtnImg.color = new Color(0.8f, 0.2f, 0.2f);

                // Build core content
                BuildLaunderingContent();
                UpdateUrl("/laundering");

                DabLogger.Info(DabLogger.LogModule.LAUNDER, "Laundering modal opened");
            }
            catch (System.Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.LAUNDER, "Failed to show laundering modal", ex);
            }
        }

        [HideFromIl2Cpp]
        void RefreshLaunderingModal()
        {
            // Does nothing unless the modal exists and is active, so a hidden modal is never
            // rebuilt in the background.
            if (_launderingModal == null || !_launderingModal.activeSelf) return;
            try
            {
                // The caches are cleared before the old content is destroyed, so no list still
                // points at objects that are about to go away.
                _launderSummaryText = null;
                _launderSourceLabel = null;
                _launderOpTexts.Clear();
                _launderCapTexts.Clear();
                _launderCapFills.Clear();
                _launderAvailTexts.Clear();

                // Children are gathered first and destroyed afterwards, so the child list does not
                // change while it is being walked. Only children named "DynContent" are removed,
                // so the title and close button stay.
                var toDestroy = new List<GameObject>();
                for (int i = 0; i < _launderingModal.transform.childCount; i++)
                {
                    var child = _launderingModal.transform.GetChild(i).gameObject;
                    if (child.name == "DynContent") toDestroy.Add(child);
                }
                foreach (var go in toDestroy) UnityEngine.Object.Destroy(go);

                // Unity's Destroy takes effect at the end of the frame, so the old and new content
                // both exist until then.
                BuildLaunderingContent();
            }
            catch { }
        }
    }
}

/*
 * Restores a user's bank sub-accounts, loans and credit score from a web JSON payload, moves money
 * into and out of game-balance accounts, and builds and shows the dashboard page. The restore,
 * deposit and withdraw methods change the shared in-memory _subAccounts or _activeLoans for
 * _currentUser and then persist through the save helpers. They report failure by returning false
 * rather than throwing. SetupDashboard creates the hidden page, the dim layer and every modal
 * under it; ShowDashboard later activates the page and loads the user's data into it.
 * OnLogoutClicked saves per-user state, resets shared managers and returns to login, and
 * BuildAccountsScroll supplies the scrolling container that RebuildAccountsList fills.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace DradeNor
{
    // ==================== BANK CONTROLLER CLASS ====================
    public partial class BankController : UnityEngine.MonoBehaviour
    {
        // ==================== RESTORE FROM WEB ====================
        [Il2CppInterop.Runtime.Attributes.HideFromIl2CppAttribute]
        private bool RestoreAccountsFromWeb(string jsonPayload)
        {
            // Applies the payload in a fixed order: unfreeze from backup, replace sub-accounts,
            // replace loans, rewrite the credit score, then clear the freeze state locally and on
            // the server. Any exception outside the credit-score step is caught below and turns
            // into false. Whatever earlier steps already wrote stays in place, so a partial
            // restore is possible.
            try
            {
                // A logged-in user is required because every file path written below is derived
                // from _currentUser.
                if (string.IsNullOrEmpty(jsonPayload) || string.IsNullOrEmpty(_currentUser))
                {
                    DabLogger.Minor(DabLogger.LogModule.BANK, "[Restore] No payload or no current user");
                    return false;
                }

                // JsonNode.Parse returns null only for a literal JSON null; malformed text throws
                // and lands in the outer catch.
                var root = System.Text.Json.Nodes.JsonNode.Parse(jsonPayload);
                if (root == null)
                {
                    DabLogger.Minor(DabLogger.LogModule.BANK, "[Restore] Failed to parse JSON payload");
                    return false;
                }

                // ===== Step 1: Unfreeze — restores all files from backup =====
                DabLogger.Info(DabLogger.LogModule.BANK, "[Restore] Step 1: Unfreezing account (restoring all files from backup)...");
                // Unfreezing runs before anything is written, so the restored data below
                // overwrites what the backup put back, not the other way round.
                BankSecurity.UnfreezeAccount(Main.AccountsPath, _currentUser);

                // ===== Step 2: Replace bank accounts =====
                var accountsNode = root["accounts"];
                // When "accounts" is absent, the current sub-accounts are kept. AsArray throws if
                // the node is not an array, which aborts the restore after the unfreeze has
                // already run.
                if (accountsNode != null)
                {
                    var restoredAccounts = new List<BankSubAccount>();
                    foreach (var acctNode in accountsNode.AsArray())
                    {
                        // Null array entries are skipped rather than producing empty accounts.
                        if (acctNode == null) continue;

                        var acct = new BankSubAccount();
                        acct.FriendlyName = acctNode["friendly_name"]?.GetValue<string>() ?? "Restored Account";
                        string typeStr = acctNode["account_type"]?.GetValue<string>() ?? "checking";
                        // Matching is case-insensitive. Any value other than investment or
                        // savings, including unknown or missing ones, becomes Checking.
                        if (typeStr.Equals("investment", StringComparison.OrdinalIgnoreCase))
                            acct.Type = BankSubAccountType.Investment;
                        else if (typeStr.Equals("savings", StringComparison.OrdinalIgnoreCase))
                            acct.Type = BankSubAccountType.Savings;
                        else
                            acct.Type = BankSubAccountType.Checking;

                        string acctNum = acctNode["account_number"]?.GetValue<string>() ?? "";
                        // When only the last four digits are sent, a full number is rebuilt by
                        // prefixing eight zeros. For example, last4 "1234" gives "000000001234";
                        // with neither field present the result is "000000000000".
                        if (string.IsNullOrEmpty(acctNum))
                        {
                            string last4 = acctNode["account_last4"]?.GetValue<string>() ?? "0000";
                            acctNum = "00000000" + last4;
                        }
                        acct.AccountNumber = acctNum;
                        acct.RoutingNumber = acctNode["routing_number"]?.GetValue<string>() ?? "000000000";
                        // JSON numbers are read as double and narrowed to float, the type the
                        // balances use.
                        acct.Balance = (float)(acctNode["balance"]?.GetValue<double>() ?? 0.0);
                        acct.OverdraftProtectionEnabled = acctNode["overdraft_enabled"]?.GetValue<bool>() ?? false;

                        string linkedNum = acctNode["linked_savings_account"]?.GetValue<string>() ?? "";
                        // Same zero-padding rule as the account number, except that a missing
                        // last4 leaves the link empty instead of producing an all-zero number.
                        if (string.IsNullOrEmpty(linkedNum))
                        {
                            string linkedLast4 = acctNode["linked_savings_last4"]?.GetValue<string>() ?? "";
                            linkedNum = string.IsNullOrEmpty(linkedLast4) ? "" : "00000000" + linkedLast4;
                        }
                        acct.LinkedSavingsAccountNumber = linkedNum;

                        acct.HasSavingsGoal = acctNode["has_savings_goal"]?.GetValue<bool>() ?? false;
                        acct.SavingsGoal = (float)(acctNode["savings_goal"]?.GetValue<double>() ?? 0.0);
                        acct.GoalName = acctNode["goal_name"]?.GetValue<string>() ?? "";
                        acct.GoalDeadline = acctNode["goal_deadline"]?.GetValue<string>() ?? "";
                        acct.LastInvestmentUpdate = acctNode["last_investment_update"]?.GetValue<string>() ?? "";
                        restoredAccounts.Add(acct);
                    }

                    // An empty or all-null accounts array leaves _subAccounts untouched, so this
                    // step cannot wipe every account.
                    if (restoredAccounts.Count > 0)
                    {
                        _subAccounts = restoredAccounts;
                        string bankPath = BankStorage.GetUserBankPath(Main.AccountsPath, _currentUser);
                        // Saved straight away to the user's bank path, so the file matches the new
                        // in-memory list before the loans are processed.
                        BankStorage.Save(bankPath, _subAccounts);
                        DabLogger.Info(DabLogger.LogModule.BANK, $"[Restore] Step 2: Wrote {restoredAccounts.Count} fresh bank accounts (re-encrypted)");
                    }
                }

                // ===== Step 3: Replace loans =====
                var loansNode = root["loans"];
                if (loansNode != null)
                {
                    // Unlike accounts, loans are replaced even when the array is empty, because
                    // the old list is cleared first.
                    _activeLoans.Clear();
                    foreach (var loanNode in loansNode.AsArray())
                    {
                        if (loanNode == null) continue;
                        // Missing fields get defaults: an 8-character hex id cut from a new GUID,
                        // 5% interest, taken now, and next payment an hour from now.
                        // TimeRemainingSeconds is reset to 3600 whatever the payload says.
                        _activeLoans.Add(new Loan
                        {
                            LoanId = loanNode["loan_id"]?.GetValue<string>() ?? Guid.NewGuid().ToString("N").Substring(0, 8),
                            PrincipalAmount = (float)(loanNode["principal_amount"]?.GetValue<double>() ?? 0.0),
                            RemainingBalance = (float)(loanNode["remaining_balance"]?.GetValue<double>() ?? 0.0),
                            InterestRate = (float)(loanNode["interest_rate"]?.GetValue<double>() ?? 0.05),
                            DateTaken = loanNode["date_taken"]?.GetValue<string>() ?? DateTime.Now.ToString("o"),
                            NextPaymentDue = loanNode["next_payment_due"]?.GetValue<string>() ?? DateTime.Now.AddHours(1).ToString("o"),
                            PaymentsRemaining = loanNode["payments_remaining"]?.GetValue<int>() ?? 0,
                            TotalPayments = loanNode["total_payments"]?.GetValue<int>() ?? 0,
                            PaymentAmount = (float)(loanNode["payment_amount"]?.GetValue<double>() ?? 0.0),
                            IsLate = loanNode["is_late"]?.GetValue<bool>() ?? false,
                            TimeRemainingSeconds = 3600.0f
                        });
                    }
                    SaveUserLoans();
                    DabLogger.Info(DabLogger.LogModule.BANK, $"[Restore] Step 3: Wrote {_activeLoans.Count} fresh loans (re-encrypted)");
                }
                else
                {
                    // With no "loans" key at all, the list is still emptied and saved, so the loan
                    // file always ends up matching the payload.
                    _activeLoans.Clear();
                    SaveUserLoans();
                    DabLogger.Info(DabLogger.LogModule.BANK, "[Restore] Step 3: No loans to restore, cleared loan file");
                }

                // ===== Step 4: Restore metadata (credit score) into main account file =====
                var metaNode = root["metadata"];
                if (metaNode != null)
                {
                    // Defaults to 650 when metadata exists but has no credit_score.
                    int creditScore = metaNode["credit_score"]?.GetValue<int>() ?? 650;
                    string accountPath = GetAccountPath(_currentUser);
                    // If the account file does not exist, the score is dropped without creating a
                    // file.
                    if (File.Exists(accountPath))
                    {
                        // This inner try means a failed score update is only logged and does not
                        // fail the whole restore.
                        try
                        {
                            var lines = File.ReadAllLines(accountPath);
                            // The score is stored encrypted as the value of a key=value line in
                            // the plain-text account file.
                            string encryptedScore = EncryptData(creditScore.ToString(), "ENCRYPTION_KEY_PLACEHOLDER");
                            bool found = false;
                            for (int i = 0; i < lines.Length; i++)
                            {
                                // The prefix check ignores case, and only the first matching line
                                // is replaced.
                                if (lines[i].StartsWith("CreditScore=", StringComparison.OrdinalIgnoreCase))
                                {
                                    lines[i] = "CreditScore=" + encryptedScore;
                                    found = true;
                                    break;
                                }
                            }
                            // When no CreditScore line exists, one is appended at the end of the
                            // file.
                            if (!found) lines = new List<string>(lines) { "CreditScore=" + encryptedScore }.ToArray();
                            File.WriteAllLines(accountPath, lines);
                            DabLogger.Info(DabLogger.LogModule.BANK, $"[Restore] Step 4: Restored credit score: {creditScore}");
                        }
                        catch (Exception scoreEx)
                        {
                             DabLogger.Minor(DabLogger.LogModule.BANK, "[Restore] Step 4: Failed to update credit score: " + scoreEx.Message);
                         }
                    }
                }

                // ===== Step 5: Clear freeze state =====
                _accountFrozen = false;
                // The recorded hashes are emptied because the bank and account files were
                // rewritten above, so the old values no longer describe them.
                _lastBankFileHash = "";
                _lastAccountFileHash = "";

                // ===== Step 6: Clear freeze entry in database =====
                try { WebApiClient.ClearFreezeStatus(_webApiUserId); } catch { }

                // The server-side freeze clear just above swallows any error, so completion is
                // reported even if that call failed.
                DabLogger.Info(DabLogger.LogModule.BANK, "[Restore] Account restoration complete!");
                return true;
            }
            catch (Exception e)
            {
                // Only the message text is logged; no exception object is passed along.
                DabLogger.Critical(DabLogger.LogModule.BANK, "[Restore] Failed to restore accounts: " + e.Message, (Exception)null);
                return false;
            }
        }
        // ==================== GAME BALANCE ACCOUNT MANAGEMENT ====================
[Il2CppInterop.Runtime.Attributes.HideFromIl2CppAttribute]
private bool CreateGameBalanceAccount()
{
    // Check if account already exists
    var existingAccount = _subAccounts?.Find(a => a.FriendlyName == "Online - Game Balance");
    // The game balance account is found by its exact friendly name. An existing one counts as
    // success, so repeated calls create at most one account with that name.
    if (existingAccount != null)
    {
        DabLogger.Info(DabLogger.LogModule.BANK, "Game balance account already exists");
        return true;
    }
    
    // If _subAccounts is null, the lookup above yields null and the Add below throws; the catch
    // turns that into false.
    try
    {
        // Create new checking account for game balance
        var gameAccount = new BankSubAccount
        {
            FriendlyName = "Online - Game Balance",
            Type = BankSubAccountType.Checking,
            RoutingNumber = GenerateRoutingNumber9(),
            AccountNumber = GenerateAccountNumber12(),
            Balance = 0.0f,
            OverdraftProtectionEnabled = false,
            HasSavingsGoal = false
        };
        
        _subAccounts.Add(gameAccount);
        // Persisted before the notification, so the number shown refers to an account already
        // saved.
        SaveUserBankAccounts();
        
        DabLogger.Info(DabLogger.LogModule.BANK, $"Created game balance account: {gameAccount.AccountNumber}");
        
        // Show notification
        BankContact.NotifyNewAccount("Checking", gameAccount.AccountNumber);
        
        return true;
    }
    catch (Exception ex)
    {
        DabLogger.Minor(DabLogger.LogModule.BANK, $"Failed to create game balance account: {ex.Message}");
        return false;
    }
}

[Il2CppInterop.Runtime.Attributes.HideFromIl2CppAttribute]
private bool DepositGameWinnings(float amount)
{
    // Zero and negative amounts are rejected before any lookup.
    if (amount <= 0.0f)
    {
        DabLogger.Minor(DabLogger.LogModule.BANK, "Invalid deposit amount");
        return false;
    }

    // Find or create game balance account
    var gameAccount = _subAccounts?.Find(a => a.FriendlyName == "Online - Game Balance");
    // The account is created on demand and then looked up again, because CreateGameBalanceAccount
    // returns only a bool.
    if (gameAccount == null)
    {
        if (!CreateGameBalanceAccount())
        {
            return false;
        }
        gameAccount = _subAccounts?.Find(a => a.FriendlyName == "Online - Game Balance");
        if (gameAccount == null)
        {
            return false;
        }
    }

    // The balance changes in memory before saving. If saving or logging throws, the catch returns
    // false, but the added amount stays in the in-memory balance.
    try
    {
        // Add winnings to account
        gameAccount.Balance += amount;
        SaveUserBankAccounts();
        
        // Log transaction
        TransactionStorage.LogTransaction(
            Main.AccountsPath,
            _currentUser,
            gameAccount.AccountNumber,
            "Website Cash Out",
            amount,
            gameAccount.Balance,
            "Cash out from website games"
        );

        // The ledger entry above records the deposit as a positive amount together with the
        // balance after the deposit.
        DabLogger.Info(DabLogger.LogModule.BANK, $"Deposited ${amount:F2} game winnings to {"Online - Game Balance"}");
        
        // Show notification
        BankContact.NotifyDeposit(amount, gameAccount.Balance, "Online - Game Balance");
        
        return true;
    }
    catch (Exception ex)
    {
        DabLogger.Minor(DabLogger.LogModule.BANK, $"Failed to deposit game winnings: {ex.Message}");
        return false;
    }
}

// Withdraw from online banking account -> debit selected game-balance account
// payloadJson should contain: game_account_last4 (last 4 digits of account)
private bool WithdrawFromGameAccount(float amount, string payloadJson)
{
    // The account is chosen by the last four digits of its number, not by name, so any sub-account
    // ending in those digits qualifies. When several share the suffix, the first in list order
    // wins.
    if (amount <= 0.0f)
    {
        DabLogger.Minor(DabLogger.LogModule.BANK, "Invalid withdrawal amount");
        return false;
    }

    // The deposit method below uses the same guards: no user, a null list or an empty list all
    // fail before the payload is read.
    if (string.IsNullOrEmpty(_currentUser) || _subAccounts == null || _subAccounts.Count == 0)
    {
        DabLogger.Minor(DabLogger.LogModule.BANK, "[OnlineBank] Cannot withdraw: no user or accounts not loaded");
        return false;
    }

    try
    {
        // Parse account identification from payload
        var payload = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.Nodes.JsonNode>(payloadJson ?? "{}");
        // A null payloadJson is treated as "{}", and a JSON null payload gives a null node. Both
        // produce an empty last4 that is rejected below.
        string gameLast4 = payload?["game_account_last4"]?.GetValue<string>() ?? "";

        // Exactly four characters are required. The characters are not checked to be digits, so
        // "12ab" passes here and then simply matches no account.
        if (string.IsNullOrEmpty(gameLast4) || gameLast4.Length != 4)
        {
            DabLogger.Minor(DabLogger.LogModule.BANK, "Invalid game account last4: '" + gameLast4 + "'");
            return false;
        }

        // Find game account by last4 of account number
        var gameAccount = _subAccounts.Find(a => a.AccountNumber != null && a.AccountNumber.Length >= 4 &&
            a.AccountNumber.Substring(a.AccountNumber.Length - 4) == gameLast4);

        if (gameAccount == null)
        {
            DabLogger.Minor(DabLogger.LogModule.BANK, "Game account ending in " + gameLast4 + " not found");
            return false;
        }

        // Check sufficient funds
        if (gameAccount.Balance < amount)
        {
            // An amount equal to the balance is allowed and leaves exactly zero. For example, a
            // balance of 50.00 with 50.00 requested passes, while a balance of 49.99 fails.
            DabLogger.Minor(DabLogger.LogModule.BANK, $"Insufficient funds in account ****{gameLast4}: ${gameAccount.Balance:F2} < ${amount:F2}");
            return false;
        }

        // Debit the game account
        gameAccount.Balance -= amount;
        // Persisted before logging. The ledger gets -amount and the post-debit balance, while the
        // deposit method logs a positive amount under the same label, so the sign tells the
        // directions apart.
        SaveUserBankAccounts();

        // Log transaction
        TransactionStorage.LogTransaction(
            Main.AccountsPath,
            _currentUser,
            gameAccount.AccountNumber,
            "Online Banking Transfer",
            -amount,
            gameAccount.Balance,
            "Transfer to online banking account"
        );

        DabLogger.Info(DabLogger.LogModule.BANK, $"Withdrew ${amount:F2} from account ****{gameLast4} for online banking deposit");

        // Show notification
        BankContact.NotifyWithdrawal(amount, gameAccount.Balance, gameAccount.FriendlyName);
        // The notification uses the matched account's own friendly name rather than the fixed
        // game-balance name.
        return true;
    }
    catch (Exception ex)
    {
        DabLogger.Minor(DabLogger.LogModule.BANK, "Failed to withdraw from game account: " + ex.Message);
        return false;
    }
}

// Deposit from online banking account -> credit selected game-balance account
// payloadJson should contain: game_account_last4 (last 4 digits of account)
private bool DepositToGameAccount(float amount, string payloadJson)
{
    // Mirrors the withdrawal lookup and validation, but a credit needs no balance check.
    if (amount <= 0.0f)
    {
        DabLogger.Minor(DabLogger.LogModule.BANK, "Invalid deposit amount");
        return false;
    }

    if (string.IsNullOrEmpty(_currentUser) || _subAccounts == null || _subAccounts.Count == 0)
    {
        DabLogger.Minor(DabLogger.LogModule.BANK, "[OnlineBank] Cannot deposit: no user or accounts not loaded");
        return false;
    }

    try
    {
        // Parse account identification from payload
        var payload = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.Nodes.JsonNode>(payloadJson ?? "{}");
        string gameLast4 = payload?["game_account_last4"]?.GetValue<string>() ?? "";

        if (string.IsNullOrEmpty(gameLast4) || gameLast4.Length != 4)
        {
            DabLogger.Minor(DabLogger.LogModule.BANK, "Invalid game account last4: '" + gameLast4 + "'");
            return false;
        }

        // Find game account by last4 of account number
        var gameAccount = _subAccounts.Find(a => a.AccountNumber != null && a.AccountNumber.Length >= 4 &&
            a.AccountNumber.Substring(a.AccountNumber.Length - 4) == gameLast4);

        if (gameAccount == null)
        {
            DabLogger.Minor(DabLogger.LogModule.BANK, "Game account ending in " + gameLast4 + " not found");
            return false;
        }

        // Credit the game account
        gameAccount.Balance += amount;
        // Saved before the positive ledger entry. If either step throws, the credit has already
        // been applied in memory.
        SaveUserBankAccounts();

        // Log transaction
        TransactionStorage.LogTransaction(
            Main.AccountsPath,
            _currentUser,
            gameAccount.AccountNumber,
            "Online Banking Transfer",
            amount,
            gameAccount.Balance,
            "Transfer from online banking account"
        );

        DabLogger.Info(DabLogger.LogModule.BANK, $"Deposited ${amount:F2} into account ****{gameLast4} from online banking");

        // Show notification
        BankContact.NotifyDeposit(amount, gameAccount.Balance, gameAccount.FriendlyName);
        // Success means the account was saved, logged and notified in that order.
        return true;
    }
    catch (Exception ex)
    {
        DabLogger.Minor(DabLogger.LogModule.BANK, "Failed to deposit to game account: " + ex.Message);
        return false;
    }
}

        // ==================== SETUP DASHBOARD ====================

        private void SetupDashboard(Transform parent)
        {
            // The whole page is built inactive; ShowDashboard is what turns it on.
            _dashboardPanel = UiBuilders.CreatePagePanel(parent, "DASHBOARD", _font);
            _dashboardPanel.SetActive(false);

            GameObject avatarObj = UiBuilders.CreateAvatarPortraitArea(_dashboardPanel.transform, _font);
            RectTransform avatarRt = avatarObj.GetComponent<RectTransform>();
            // Anchors are fractions of the panel. The avatar spans 3% to 28% of the width and 42%
            // to 86% of the height, and the status, balance and version boxes stack in the same
            // column from 0.40 down to 0.01.
            avatarRt.anchorMin = new Vector2(0.03f, 0.42f);
            avatarRt.anchorMax = new Vector2(0.28f, 0.86f);
            // includeInactive is true so the RawImage is found while the page is still hidden.
            _avatarImage = avatarObj.GetComponentInChildren<RawImage>(true);

            // Top anchors and a top pivot make this a full-width strip 36 units tall, placed 8
            // units below the top of the photo.
            _welcomeOnPhoto = CreateText(avatarObj.transform, "Welcome back, USER", 18, FontStyle.Bold, TextAnchor.UpperCenter, new Color(0.95f, 0.95f, 0.95f));
            RectTransform wRt = _welcomeOnPhoto.GetComponent<RectTransform>();
            wRt.anchorMin = new Vector2(0f, 1f); wRt.anchorMax = new Vector2(1f, 1f);
            wRt.pivot = new Vector2(0.5f, 1f); wRt.sizeDelta = new Vector2(0f, 36f);
            wRt.anchoredPosition = new Vector2(0f, -8f);

            GameObject statusBox = CreateBox(_dashboardPanel.transform, new Vector2(0.03f, 0.28f), new Vector2(0.28f, 0.40f));
            _accountStatusText = CreateText(statusBox.transform, "Account: Main\nStatus: <color=#21d463>Active</color>", 16, FontStyle.Bold, TextAnchor.UpperLeft, new Color(0.92f, 0.92f, 0.92f));
            // Positive offsetMin and negative offsetMax inset the text 14 units left and right and
            // 10 top and bottom inside its box.
            _accountStatusText.rectTransform.offsetMin = new Vector2(14, 10); _accountStatusText.rectTransform.offsetMax = new Vector2(-14, -10);

            GameObject balBox = CreateBox(_dashboardPanel.transform, new Vector2(0.03f, 0.15f), new Vector2(0.28f, 0.27f));
            _balancesText = CreateText(balBox.transform, "Balances\nCash: --\nCard: --\nTotal: --", 15, FontStyle.Normal, TextAnchor.UpperLeft, new Color(0.92f, 0.92f, 0.92f));
            _balancesText.rectTransform.offsetMin = new Vector2(14, 10); _balancesText.rectTransform.offsetMax = new Vector2(-14, -10);

            GameObject verBox = CreateBox(_dashboardPanel.transform, new Vector2(0.03f, 0.01f), new Vector2(0.28f, 0.14f));
            _versionText = CreateText(verBox.transform, "Checking for updates...", 13, FontStyle.Normal, TextAnchor.UpperLeft, new Color(0.92f, 0.92f, 0.92f));
            _versionText.rectTransform.offsetMin = new Vector2(14, 8); _versionText.rectTransform.offsetMax = new Vector2(-14, -8);
            // Started at build time, so the version box shows a result before the page is first
            // shown; ShowDashboard calls it again.
            CheckForUpdates();

            // ==================== ACCOUNTS PANEL ====================
            _accountsPanel = CreateBox(_dashboardPanel.transform, new Vector2(0.31f, 0.12f), new Vector2(0.97f, 0.86f));

            // Pinned to the top of the accounts panel, 18 units in from the left and 10 units
            // down, with a height of 36.
            _accountsHeader = CreateText(_accountsPanel.transform, "Your Accounts", 18, FontStyle.Bold, TextAnchor.UpperLeft, new Color(0.92f, 0.92f, 0.92f));
            RectTransform hRt = _accountsHeader.GetComponent<RectTransform>();
            hRt.anchorMin = new Vector2(0f, 1f);
            hRt.anchorMax = new Vector2(1f, 1f);
            hRt.pivot = new Vector2(0f, 1f);
            hRt.sizeDelta = new Vector2(0f, 36f);
            hRt.anchoredPosition = new Vector2(18f, -10f);


            _openAccountBtn = UiBuilders.CreateButtonTopRight(_accountsPanel.transform, "OPEN ACCOUNT", 220f, 44f, new Vector2(-18f, -14f), OnOpenAccountClicked, _font);

            // The scroll area is built before the empty-state text. In Unity UI later siblings
            // draw on top, so the message renders above the scroll area.
            BuildAccountsScroll(_accountsPanel.transform);

            _accountsEmptyText = CreateText(_accountsPanel.transform, "No accounts yet.\nClick OPEN ACCOUNT to create your first one.", 15, FontStyle.Normal, TextAnchor.UpperLeft, new Color(0.75f, 0.75f, 0.75f));
            RectTransform eRt = _accountsEmptyText.GetComponent<RectTransform>();
            eRt.anchorMin = new Vector2(0f, 1f);
            eRt.anchorMax = new Vector2(1f, 1f);
            eRt.pivot = new Vector2(0f, 1f);
            eRt.sizeDelta = new Vector2(0f, 54f);
            // Sits 54 units below the top, which places it under the header (10 down, 36 tall).
            eRt.anchoredPosition = new Vector2(18f, -54f);

            // The logout button is offset 18 units from the top-right corner, and the settings
            // buttons use a larger leftward offset of 220 to sit beside it.
            _logoutBtn = UiBuilders.CreateButtonTopRight(_dashboardPanel.transform, "LOGOUT", 180f, 44f, new Vector2(-18f, -14f), OnLogoutClicked, _font);
            UiBuilders.CreateButtonTopRight(_dashboardPanel.transform, "SETTINGS", 180f, 44f, new Vector2(-220f, -14f), OnBankSettingsClicked, _font);
            UiBuilders.CreateButtonTopRight(_dashboardPanel.transform, "BANK SETTINGS", 220f, 44f, new Vector2(-220f, -14f), OnBankSettingsClicked, _font);

            // ==================== MODAL SYSTEM ====================
            _modalDim = new GameObject("ModalDim");
            // Passing false keeps the new object's local layout instead of preserving a world
            // position.
            _modalDim.transform.SetParent(_dashboardPanel.transform, false);
            Image dimImg = _modalDim.AddComponent<Image>();
            dimImg.color = new Color(0f, 0f, 0f, 0.65f);
            // With raycasting off, the dim image itself does not catch clicks; clicks on the dark
            // area reach whatever lies behind it.
            dimImg.raycastTarget = false;
            RectTransform dimRt = _modalDim.GetComponent<RectTransform>();
            dimRt.anchorMin = Vector2.zero; dimRt.anchorMax = Vector2.one;
            // Zero offsets with 0-to-1 anchors stretch the dim over the whole dashboard panel.
            dimRt.offsetMin = Vector2.zero; dimRt.offsetMax = Vector2.zero;
            // Hidden until a modal opens. Every modal below is its child, so none of them can be
            // visible while this object is inactive.
            _modalDim.SetActive(false);

            // Build order sets the stacking, since later siblings draw on top. The PIN
            // verification modal is built last and appears above all the others.
            BuildOpenAccountModal(_modalDim.transform);
            BuildAccountDetailModal(_modalDim.transform);
            BuildCloseAccountModal(_modalDim.transform);
            BuildWithdrawModal(_modalDim.transform);
            BuildDepositModal(_modalDim.transform);
            BuildTransferModal(_modalDim.transform);
            BuildSettingsModal(_modalDim.transform);
            BuildBankSettingsModal(_modalDim.transform);
            BuildSecuritySettingsPage(_modalDim.transform);
            BuildNotificationSettingsPage(_modalDim.transform);
            BuildLoanManagementPage(_modalDim.transform);
            BuildGamePurchaseSettingsPage(_modalDim.transform);
            BuildMinimapSettingsPage(_modalDim.transform);
            BuildTrashGrabberSettingsPage(_modalDim.transform);
            BuildWeatherSettingsPage(_modalDim.transform);
            BuildGraffitiSettingsPage(_modalDim.transform);
            BuildDebugSettingsPage(_modalDim.transform);
            BuildModConfigPage(_modalDim.transform);
            BuildSecurityCamerasPage(_modalDim.transform);
            BuildWageManagerPage(_modalDim.transform);
            BuildChatPage(_modalDim.transform);
            // Unlike the pages around it, the chat HUD is parented to the root canvas, so its
            // visibility does not depend on the dim or the dashboard panel.
            BuildChatHudOverlay(_canvasGO.transform);
            // DealerSettingsUI receives this controller's box, text and URL helpers as delegates,
            // so its pages use the same builders and URL updates as the rest.
            DealerSettingsUI.BuildAllPages(_modalDim.transform, this, _font, (parent, aMin, aMax) => CreateBox(parent, aMin, aMax), (parent, msg, fs, style, align, col) => CreateText(parent, msg, fs, style, align, col), (url) => UpdateUrl(url));
            BuildRequestLoanModal(_modalDim.transform);
            BuildGoalModal(_modalDim.transform);
            BuildHistoryModal(_modalDim.transform);
            BuildStatementModal(_modalDim.transform);
            BuildRecurringModal(_modalDim.transform);
            BuildCryptoModal(_modalDim.transform);
            BuildPinVerificationModal(_modalDim.transform);
        }

        // ==================== DASHBOARD VIEW ====================

        private void ShowDashboard()
        {
            // Unity's bool conversion on objects skips panels that were never created or were
            // destroyed.
            if (_loginPanel) _loginPanel.SetActive(false);
            if (_registerPanel) _registerPanel.SetActive(false);
            _dashboardPanel.SetActive(true);
            UpdateUrl("/dashboard");

            // The passport photo is taken only when both the avatar image and the photo booth
            // exist.
            if (_avatarImage != null && _photoBooth != null)
                _photoBooth.TakePassportPhoto(_avatarImage);

            // Bank accounts, loans and game funds are loaded before the list and balance box are
            // rebuilt from them. Laundering state is initialized before its data and upgrades
            // load, and upgrades are applied only after loading.
            LoadUserBankAccounts();
            LoadUserLoans();
            LoadGameFunds(); // Load game balance from file
            LaunderingSystem.Initialize(this);
            LaunderingSystem.Load(_currentUser);
            LaunderingSystem.LoadUpgrades(_currentUser);
            LaunderingSystem.ApplyAllUpgrades();
            RebuildAccountsList();
            _balanceRefreshTimer = 0f;
            // Runs right after the loads, so the balance box reflects the accounts just read.
            RefreshBalanceBox();
            CheckForUpdates();
        }

        private void RefreshDashboardHeader()
        {
            // The header is rebuilt from the account file on each call and skipped without a user
            // or a readable file.
            if (string.IsNullOrEmpty(_currentUser)) return;
            BankAccountData acct = LoadAccount(GetAccountPath(_currentUser));
            if (acct == null) return;

            if (_welcomeOnPhoto != null)
                _welcomeOnPhoto.text = "Welcome back, " + acct.Username;
            // Unlike the placeholder set in SetupDashboard, this version adds the stored credit
            // score as a third line.
            if (_accountStatusText != null)
                _accountStatusText.text = $"Account: {acct.AccountNickname}\n" +
                                           $"Status: <color=#21d463>Active</color>\n" +
                                           $"Credit Score: <color=#ffc857>{acct.CreditScore}</color>";


            // Sub-accounts are re-read from storage as well, so the list below matches the file
            // rather than older in-memory data.
            LoadUserBankAccounts();
            RebuildAccountsList();
        }

        // ==================== LOGOUT ====================

        private void OnLogoutClicked()
        {
            // Per-user state is saved only when someone is logged in; the resets after this block
            // run in either case.
            if (!string.IsNullOrEmpty(_currentUser))
            {
                SaveGameFunds(); // Save game balance to file before logout
                // Saved before the in-memory counters are zeroed on the next lines; reversing the
                // order would persist zeros.
                SaveGameFundsWithdrawalState(); // Persist count before clearing
                _gameFundsBalance = 0; // the next user's LoadGameFunds keeps it when they have no file
                _withdrawnThisPeriod = 0f;
                SaveWeatherSettings(); // Persist weather controls before clearing
                LaunderingSystem.Clear(); // Save and clear laundering state
                DabLogger.AuthLogout(_currentUser);
            }
            // With the user and web id both cleared, nothing that reads them after logout acts for
            // the old account.
            _currentUser = null;
            _webApiUserId = 0;

            // Reset all in-memory upgrade state to defaults so nothing
            // carries over into the next session (new user or same user).
            DealerInventoryManager.ResetUpgrades();
            OnlineVaultManager.ResetState();
            _empUpgradesApplied = false;

            // Clear employee tracking
            _employeeUpgrades.Clear();
            // Per-employee names and speed multipliers are dropped so the next session starts
            // without them.
            _employeeCustomNames.Clear();
            BotanistTaskSpeedMultipliers.Clear();
            PackagingSpeedMultipliers.Clear();
            EmployeeSpeedMultipliers.Clear();
            // Modals close before the login screen appears, so no dialog is left over it.
            DabLogger.SetUser(null);
            CloseAllModals();
            ShowLogin();
        }

        // ==================== ACCOUNTS SCROLL ====================
        private void BuildAccountsScroll(Transform parent)
        {
            // Builds the standard ScrollRect chain: the scroll object, a masked viewport, then a
            // content object that holds the account rows.
            _accountsScrollGO = new GameObject("AccountsScroll");
            _accountsScrollGO.transform.SetParent(parent, false);
            // A faint 10% black background marks the scroll area.
            _accountsScrollGO.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.10f);

            RectTransform scrollRt = _accountsScrollGO.GetComponent<RectTransform>();
            scrollRt.anchorMin = new Vector2(0.02f, 0.05f);
            scrollRt.anchorMax = new Vector2(0.98f, 0.86f);
            scrollRt.offsetMin = Vector2.zero; scrollRt.offsetMax = Vector2.zero;

            GameObject vp = new GameObject("Viewport");
            vp.transform.SetParent(_accountsScrollGO.transform, false);
            // Mask needs a Graphic to clip against. The image is almost transparent and
            // showMaskGraphic is false, so it clips without being drawn.
            vp.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.01f);
            vp.AddComponent<Mask>().showMaskGraphic = false;
            RectTransform vpRt = vp.GetComponent<RectTransform>();
            vpRt.anchorMin = Vector2.zero; vpRt.anchorMax = Vector2.one;
            // The viewport is inset 10 units on every side inside the scroll area.
            vpRt.offsetMin = new Vector2(10, 10); vpRt.offsetMax = new Vector2(-10, -10);

            GameObject content = new GameObject("Content");
            content.transform.SetParent(vp.transform, false);
            _accountsContent = content.AddComponent<RectTransform>();
            // Top anchors and a top pivot keep the content fixed at the top, so it grows downward
            // as rows are added.
            _accountsContent.anchorMin = new Vector2(0, 1); _accountsContent.anchorMax = new Vector2(1, 1);
            _accountsContent.pivot = new Vector2(0.5f, 1); _accountsContent.sizeDelta = new Vector2(0, 10);

            VerticalLayoutGroup vlg = content.AddComponent<VerticalLayoutGroup>();
            // The layout sets child sizes: widths are forced to fill the content, and heights use
            // each row's preferred height.
            vlg.childControlHeight = true; vlg.childControlWidth = true;
            vlg.childForceExpandHeight = false; vlg.childForceExpandWidth = true;
            vlg.spacing = 10;
            // The fitter sets the content height to the rows plus spacing, so the scroll range
            // follows the list. For example, three 80-unit rows give 80*3 + 10*2 = 260.
            content.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            _accountsScroll = _accountsScrollGO.AddComponent<UnityEngine.UI.ScrollRect>();
            _accountsScroll.viewport = vpRt; _accountsScroll.content = _accountsContent;
            _accountsScroll.horizontal = false; _accountsScroll.vertical = true;
            // Clamped movement stops the content from being dragged past either end of the list.
            _accountsScroll.movementType = ScrollRect.MovementType.Clamped;
        }

    }
}

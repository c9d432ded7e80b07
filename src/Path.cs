/*
 * Builds file paths under a per-user accounts folder that is split into Banking, Crypto, Dealers,
 * Games, Settings, Security, Vault and Logs subfolders. Most getters go through Sub, which creates
 * the subfolder on first request. MigrateIfNeeded moves files from the older flat layout into
 * those subfolders once, recording completion with a ".migrated" marker file. HUDSettings is a
 * small serializable holder for a HUD's on/off state, position and size.
 */
using System;
using System.IO;

namespace DradeNor
{
    public static class AccountPaths
    {
        private const string BANKING = "Banking";
        private const string CRYPTO = "Crypto";
        private const string DEALERS = "Dealers";
        private const string GAMES = "Games";
        private const string SETTINGS = "Settings";
        private const string SECURITY = "Security";
        private const string VAULT = "Vault";
        private const string LOGS = "Logs";

        /// <summary>
        /// Refuses to create directories when userDir is empty, null or the root accounts folder
        /// itself. It still returns a combined path: for an empty userDir, the result is the
        /// relative path "Banking/account.txt". Otherwise, it creates the subfolder if needed and
        /// returns the file path inside it.
        /// </summary>
        private static string Sub(string userDir, string subfolder, string filename)
        {
            if (string.IsNullOrEmpty(userDir) || userDir == Main.AccountsPath)
            {
                DabLogger.Minor(DabLogger.LogModule.IO, "Sub() called with invalid userDir: '" + userDir + "' — skipping directory creation");
                return Path.Combine(userDir ?? "", subfolder, filename);
            }
            string dir = Path.Combine(userDir, subfolder);
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            return Path.Combine(dir, filename);
        }

        /// <summary>
        /// Only combines the path; it does not create the user folder.
        /// </summary>
        public static string UserDir(string username) =>
            Path.Combine(Main.AccountsPath, username);

        public static string AccountData(string userDir) => Sub(userDir, BANKING, "account.txt");
        public static string BankAccounts(string userDir) => Sub(userDir, BANKING, "accounts.txt");
        public static string Loans(string userDir) => Sub(userDir, BANKING, "loans.txt");
        public static string RecurringTransfers(string userDir) => Sub(userDir, BANKING, "recurring_transfers.txt");
        public static string LaunderingOps(string userDir) => Sub(userDir, BANKING, "laundering_ops.txt");
        /// <summary>
        /// Each account number gets its own file. Example: account "1234" maps to
        /// Banking/transactions_1234.txt.
        /// </summary>
        public static string Transactions(string userDir, string accountNumber) => Sub(userDir, BANKING, $"transactions_{accountNumber}.txt");

        public static string CryptoHoldings(string userDir) => Sub(userDir, CRYPTO, "crypto_holdings.txt");
        public static string CryptoTransactions(string userDir) => Sub(userDir, CRYPTO, "crypto_transactions.txt");
        public static string CryptoPortfolioHistory(string userDir) => Sub(userDir, CRYPTO, "crypto_portfolio_history.txt");
        public static string CryptoProfile(string userDir) => Sub(userDir, CRYPTO, "crypto_profile.txt");
        public static string CryptoPredictions(string userDir) => Sub(userDir, CRYPTO, "crypto_predictions.txt");
        public static string Crypto24hPrices(string userDir) => Sub(userDir, CRYPTO, "crypto_24h_prices.txt");

        public static string DealerTrackerSettings(string userDir) => Sub(userDir, DEALERS, "dealer_tracker_settings.txt");
        public static string DopeDealerSettings(string userDir) => Sub(userDir, DEALERS, "dope_dealer_settings.txt");
        public static string DealerUpgrades(string userDir) => Sub(userDir, DEALERS, "dealer_upgrades.json");
        public static string LaunderingUpgrades(string userDir) => Sub(userDir, DEALERS, "laundering_upgrades.json");

        /// <summary>
        /// Places any caller-supplied filename in the Games subfolder.
        /// </summary>
        public static string GameFile(string userDir, string filename) => Sub(userDir, GAMES, filename);

        public static string NotificationPrefs(string userDir) => Sub(userDir, SETTINGS, "notification_prefs.txt");
        public static string HudSettings(string userDir) => Sub(userDir, SETTINGS, "hud_settings.json");
        public static string ShopPaymentConfig(string userDir) => Sub(userDir, SETTINGS, "shop_payment_config.txt");
        public static string GameFunds(string userDir) => Sub(userDir, SETTINGS, "game_funds.txt");
        public static string GameWithdrawalState(string userDir) => Sub(userDir, SETTINGS, "game_withdrawal_state.txt");
        public static string MinimapSettings(string userDir) => Sub(userDir, SETTINGS, "minimap_settings.json");
        public static string TrashGrabberSettings(string userDir) => Sub(userDir, SETTINGS, "trash_grabber_settings.json");
        public static string WeatherSettings(string userDir) => Sub(userDir, SETTINGS, "weather_settings.txt");
        public static string AccountOrder(string userDir) => Sub(userDir, SETTINGS, "account_order.txt");
        public static string ChatPrefs(string userDir) => Sub(userDir, SETTINGS, "chat_prefs.txt");

        public static string SecurityCameras(string userDir) => Sub(userDir, SECURITY, "cameras.txt");

        public static string StorageVault(string userDir) => Sub(userDir, VAULT, "vault_data.json");
        public static string VaultSettings(string userDir) => Sub(userDir, VAULT, "vault_settings.txt");
        public static string OnlineVaultCache(string userDir) => Sub(userDir, VAULT, "online_vault_cache.json");

        /// <summary>
        /// Creates the Logs folder directly without Sub's guard, so an empty or root userDir still
        /// gets a Logs folder created.
        /// </summary>
        public static string LogsDirectory(string userDir)
        {
            string dir = Path.Combine(userDir, LOGS);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return dir;
        }

        public static string DebugLog(string userDir) => Path.Combine(LogsDirectory(userDir), "dab_debug.log");

        /// <summary>
        /// These three marker and backup paths sit directly in the user folder, and nothing is
        /// created for them here.
        /// </summary>
        public static string AccountClosed(string userDir) => Path.Combine(userDir, "ACCOUNT_CLOSED.txt");
        public static string AccountFrozen(string userDir) => Path.Combine(userDir, "ACCOUNT_FROZEN.txt");
        public static string FrozenBackup(string userDir) => Path.Combine(userDir, "_frozen_backup");

        /// <summary>
        /// Returns immediately when the marker exists or the user folder is missing. Building the
        /// moves table calls the path getters, which creates every target subfolder even when no
        /// old file exists.
        /// </summary>
        public static void MigrateIfNeeded(string userDir, string username)
        {
            string marker = Path.Combine(userDir, ".migrated");
            if (File.Exists(marker)) return;
            if (!Directory.Exists(userDir)) return;

            try
            {
                // Each pair maps an old flat filename to its new path. The two username-prefixed
                // files become Banking/account.txt and Banking/accounts.txt.
                var moves = new[]
                {
                    ($"{username}.txt", AccountData(userDir)),
                    ($"{username}_bank.txt", BankAccounts(userDir)),
                    ("loans.txt", Loans(userDir)),
                    ("recurring_transfers.txt", RecurringTransfers(userDir)),
                    ("crypto_holdings.txt", CryptoHoldings(userDir)),
                    ("crypto_transactions.txt", CryptoTransactions(userDir)),
                    ("crypto_portfolio_history.txt", CryptoPortfolioHistory(userDir)),
                    ("crypto_profile.txt", CryptoProfile(userDir)),
                    ("crypto_predictions.txt", CryptoPredictions(userDir)),
                    ("crypto_24h_prices.txt", Crypto24hPrices(userDir)),
                    ("dealer_tracker_settings.txt", DealerTrackerSettings(userDir)),
                    ("dope_dealer_settings.txt", DopeDealerSettings(userDir)),
                    ("dealer_upgrades.json", DealerUpgrades(userDir)),
                    ("coinflip_stats.txt", GameFile(userDir, "coinflip_stats.txt")),
                    ("crash_stats.txt", GameFile(userDir, "crash_stats.txt")),
                    ("diceroll_stats.txt", GameFile(userDir, "diceroll_stats.txt")),
                    ("higherlower_stats.txt", GameFile(userDir, "higherlower_stats.txt")),
                    ("brickbreaker_stats.txt", GameFile(userDir, "brickbreaker_stats.txt")),
                    ("memorymatch_stats.txt", GameFile(userDir, "memorymatch_stats.txt")),
                    ("reactiontime_stats.txt", GameFile(userDir, "reactiontime_stats.txt")),
                    ("tetris_stats.txt", GameFile(userDir, "tetris_stats.txt")),
                    ("game_scores.txt", GameFile(userDir, "game_scores.txt")),
                    ("stacker_score.txt", GameFile(userDir, "stacker_score.txt")),
                    ("wheel_data.txt", GameFile(userDir, "wheel_data.txt")),
                    ("notification_prefs.txt", NotificationPrefs(userDir)),
                    ("hud_settings.json", HudSettings(userDir)),
                    ("shop_payment_config.txt", ShopPaymentConfig(userDir)),
                    ("game_funds.txt", GameFunds(userDir)),
                    ("game_withdrawal_state.txt", GameWithdrawalState(userDir)),
                };

                foreach (var (oldName, newPath) in moves)
                {
                    string oldPath = Path.Combine(userDir, oldName);
                    // MoveIfExists leaves both files alone when the new path already exists, so
                    // data in the new layout is never overwritten and the old copy stays where it
                    // was.
                    MoveIfExists(oldPath, newPath);
                }

                try
                {
                    // GetFiles with a pattern searches only the top level of the user folder.
                    // Files already inside Banking are not matched again.
                    foreach (var txFile in Directory.GetFiles(userDir, "transactions_*.txt"))
                    {
                        string filename = Path.GetFileName(txFile);
                        string bankDir = Path.Combine(userDir, BANKING);
                        if (!Directory.Exists(bankDir)) Directory.CreateDirectory(bankDir);
                        string newPath = Path.Combine(bankDir, filename);
                        MoveIfExists(txFile, newPath);
                    }
                } catch { }

                // Only the marker's existence is checked, and its timestamp text is informational.
                // Because MoveIfExists swallows its own failures, a file that failed to move is
                // not retried once this marker exists.
                File.WriteAllText(marker, $"Migrated on {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                DabLogger.Info(DabLogger.LogModule.IO, $"Migrated account folder for '{username}' to subfolder structure.");
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.IO, $"Migration warning for '{username}': {ex.Message}");
            }
        }

        /// <summary>
        /// Moves only when the source exists and the destination does not, creating the destination
        /// folder first. Any exception is silently discarded.
        /// </summary>
        private static void MoveIfExists(string oldPath, string newPath)
        {
            try
            {
                if (File.Exists(oldPath) && !File.Exists(newPath))
                {
                    string dir = Path.GetDirectoryName(newPath);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                        Directory.CreateDirectory(dir);
                    File.Move(oldPath, newPath);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// A new instance starts enabled, at x -100 and y 60, with a size of 180 by 35.
    /// </summary>
    [Serializable]
    public class HUDSettings
    {
        public bool enabled = true;
        public float x = -100f;
        public float y = 60f;
        public float width = 180f;
        public float height = 35f;
    }
}

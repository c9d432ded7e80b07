/*
 * Keeps each user's local bank account on disk and drives the account-facing parts of the banking
 * app. LoadAccount and SaveAccount read and write Key=Value lines, passing the PIN and credit
 * score through the AES helpers, and a line that will not decrypt freezes the account. A password
 * check that succeeds against an older hash rehashes it and saves the file again, so
 * VerifyAndMaybeUpgradeLocalPassword needs the account's path as well. The credit score read back
 * from the file sets the Game Funds payout tier. The account list, investment growth, savings goal
 * and PIN prompt all work on the shared _subAccounts list and the modal fields of BankController.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;
using UnityEngine.UI;

namespace DradeNor
{
    /// <summary>
    /// What the server's version check answers: the mod version it requires and where to get it.
    /// </summary>
    public class ModVersionInfo
    {
        public string RequiredVersion { get; set; }
        public string UpdateUrl { get; set; }
    }

    /// <summary>
    /// Local accounts: the account file, password hashes, account numbers, the accounts list, the
    /// PIN prompt and the Game Funds withdrawal limit.
    /// </summary>
    public partial class BankController : MonoBehaviour
    {
        // Remembered login, read and written by LoadLoginSettings/SaveLoginSettings.
        public static bool RememberCredentials;
        public static bool AutoLoginEnabled;
        /// <summary>
        /// Both saved values start empty. SyncPasswordFromWeb can replace _savedPassword later, so
        /// a remembered login keeps working after the password is changed from the website.
        /// </summary>
        private static string _savedUsername = "";
        private static string _savedPassword = "";

        /// <summary>
        /// The key the encrypted lines of the account file use; RestoreAccountsFromWeb writes the
        /// credit score line with the same key.
        /// </summary>
        private const string AccountDataKey = "ENCRYPTION_KEY_PLACEHOLDER";

        /// <summary>
        /// Investment accounts grow by this share of their balance for each calendar day.
        /// </summary>
        private const float InvestmentDailyRate = 0.01f;

        // ==================== ACCOUNT FILE ====================

        private static string GetAccountPath(string user)
        {
            // The user name is passed through unchanged; SanitizeUsername is not applied here.
            // LoadAccount later takes the user name back from the folder two levels above the
            // returned file.
            return AccountPaths.AccountData(AccountPaths.UserDir(user));
        }

        /// <summary>
        /// Keeps letters, digits and underscores, so the name is always a safe folder name.
        /// </summary>
        private static string SanitizeUsername(string username)
        {
            var sb = new StringBuilder();
            // A null name is treated as empty, and each character is tested against plain ASCII
            // ranges only. For example, "John Doe-42!" becomes "JohnDoe42", accented letters are
            // dropped, and a name with no accepted characters gives an empty string rather than
            // null.
            foreach (char c in username ?? "")
            {
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_') sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes the account as Key=Value lines. The PIN and the credit score are encrypted, so
        /// a hand edit of either line fails to decrypt on the next load.
        /// </summary>
        [HideFromIl2Cpp]
        private static void SaveAccount(string path, BankAccountData data)
        {
            // A null account or an empty path returns without writing and without any signal, so a
            // caller cannot tell a skipped save from one that ran.
            if (data == null || string.IsNullOrEmpty(path)) return;
            var dir = Path.GetDirectoryName(path);
            // The folder is created on the first save, so a brand-new user needs no setup step
            // before the account is written.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Values are written raw. LoadAccount splits each line only at its first '=', so a
            // value that contains '=' still reads back whole.
            var lines = new List<string>
            {
                "Username=" + data.Username,
                "PassHash=" + data.PassHash,
                "AccountNickname=" + data.AccountNickname,
                "Created=" + data.Created,
                "TwoFactorEnabled=" + data.TwoFactorEnabled,
                "TwoFactorPIN=" + (string.IsNullOrEmpty(data.TwoFactorPIN) ? "" : EncryptData(data.TwoFactorPIN, AccountDataKey)),
                "TwoFactorThreshold=" + data.TwoFactorThreshold.ToString(CultureInfo.InvariantCulture),
                "CreditScore=" + EncryptData(data.CreditScore.ToString(CultureInfo.InvariantCulture), AccountDataKey)
            };
            // The whole file is replaced on every save. The stored file hash used by the runtime
            // tamper check is not refreshed here, which is why SyncPasswordFromWeb recomputes it
            // after its own save.
            File.WriteAllLines(path, lines);
        }

        /// <summary>
        /// Returns null when the file is missing, the account is frozen, or an encrypted line does
        /// not decrypt. The last case is a hand-edited file: it freezes the account first.
        /// </summary>
        [HideFromIl2Cpp]
        private static BankAccountData LoadAccount(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            // The file sits at <user>/Banking/account.txt.
            string userDir = Path.GetDirectoryName(Path.GetDirectoryName(path));
            // The name of the user folder is what gets passed to FreezeAccountForTampering. The
            // Username line inside the file plays no part in choosing which account is frozen.
            string username = Path.GetFileName(userDir);
            // The freeze marker file takes priority over the data. A frozen account never loads,
            // whatever its account file holds.
            if (File.Exists(AccountPaths.AccountFrozen(userDir))) return null;

            var data = new BankAccountData();
            // intact can only move from true to false. A single bad encrypted line marks the whole
            // file, even when every other line is fine.
            bool intact = true;
            foreach (var line in File.ReadAllLines(path))
            {
                // Splitting into at most two parts keeps any later '=' inside the value. This
                // matters because Base64 ciphertext often ends in '=' padding.
                var parts = line.Split(new[] { '=' }, 2);
                // Lines without '=' and keys not listed below are ignored. A key that appears
                // twice keeps the value from its last line.
                if (parts.Length != 2) continue;
                string value = parts[1].Trim();
                switch (parts[0].Trim())
                {
                    case "Username": data.Username = value; break;
                    case "PassHash": data.PassHash = value; break;
                    case "AccountNickname": data.AccountNickname = value; break;
                    case "Created": data.Created = value; break;
                    // Only the text "true", in any letter case, enables two-factor. Any other
                    // value gives false.
                    case "TwoFactorEnabled": data.TwoFactorEnabled = value.Equals("true", StringComparison.OrdinalIgnoreCase); break;
                    case "TwoFactorThreshold":
                        // An unparseable threshold keeps whatever default BankAccountData has and
                        // does not fail the load. The invariant culture matches the way
                        // SaveAccount wrote the number, with '.' as the decimal mark.
                        if (float.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out float threshold)) data.TwoFactorThreshold = threshold;
                        break;
                    case "TwoFactorPIN":
                        // An empty value means no PIN was ever set, matching how SaveAccount
                        // writes an unset PIN.
                        if (value.Length == 0) break;
                        string pin = DecryptData(value, AccountDataKey);
                        if (pin == null) intact = false; else data.TwoFactorPIN = pin;
                        break;
                    case "CreditScore":
                        string score = DecryptData(value, AccountDataKey);
                        // The score has to decrypt and then parse as an integer. If either step
                        // fails, the file is treated as tampered.
                        if (score != null && int.TryParse(score, NumberStyles.Integer, CultureInfo.InvariantCulture, out int s)) data.CreditScore = s;
                        else intact = false;
                        break;
                }
            }

            // The account is frozen before null is returned. The next load then stops at the
            // frozen-marker check instead of detecting the tampering again.
            if (!intact)
            {
                DabLogger.Critical(DabLogger.LogModule.SECURITY, "TAMPER DETECTED: account file does not decrypt", null);
                BankSecurity.FreezeAccountForTampering(Main.AccountsPath, username, "Account data decryption failed");
                return null;
            }
            return data;
        }

        /// <summary>
        /// AES with a SHA-256 key of the given text, IV written in front, Base64 out, as the
        /// balance encryption in BankSecurity does.
        /// </summary>
        private static string EncryptData(string plainText, string key)
        {
            try
            {
                using (var aes = Aes.Create())
                {
                    // The key is always the 32-byte SHA-256 digest of the key text, so any key
                    // text yields an AES-256 key.
                    aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
                    // A fresh random IV is used on every call, so encrypting the same value twice
                    // gives different text. Saved ciphertexts therefore cannot be compared to test
                    // whether two values are equal.
                    aes.GenerateIV();
                    using (var encryptor = aes.CreateEncryptor())
                    using (var ms = new MemoryStream())
                    {
                        // The 16-byte IV is written ahead of the ciphertext so DecryptData can
                        // read it back from the start of the decoded bytes.
                        ms.Write(aes.IV, 0, aes.IV.Length);
                        using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                        using (var sw = new StreamWriter(cs))
                        {
                            // Disposing the writer and the CryptoStream at the end of this block
                            // flushes the final padded block. ms.ToArray is called only after
                            // that, so the ciphertext is complete.
                            sw.Write(plainText ?? "");
                        }
                        return Convert.ToBase64String(ms.ToArray());
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The reverse of EncryptData; null for empty input, bad Base64 or the wrong key.
        /// </summary>
        private static string DecryptData(string cipherText, string key)
        {
            if (string.IsNullOrEmpty(cipherText)) return null;
            try
            {
                // Bad Base64 throws here. Input that decodes to fewer than 16 bytes throws at
                // Array.Copy. The catch turns both cases into null.
                byte[] full = Convert.FromBase64String(cipherText);
                using (var aes = Aes.Create())
                {
                    aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
                    byte[] iv = new byte[16];
                    Array.Copy(full, 0, iv, 0, 16);
                    aes.IV = iv;
                    using (var decryptor = aes.CreateDecryptor())
                    using (var ms = new MemoryStream(full, 16, full.Length - 16))
                    using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                    using (var sr = new StreamReader(cs))
                    {
                        // A wrong key normally fails the padding check and throws, which also
                        // yields null. The text is read back as UTF-8, which is what the
                        // StreamWriter in EncryptData wrote.
                        return sr.ReadToEnd();
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        // ==================== PASSWORDS ====================

        /// <summary>
        /// "PBKDF2$SHA256$iterations$salt$hash", salt and hash in Base64.
        /// </summary>
        public static string CreateLocalPasswordHash(string password)
        {
            // A new random salt is drawn on each call, so the same password hashes to a different
            // string every time. Stored hashes can only be checked through
            // VerifyAndMaybeUpgradeLocalPassword, never compared directly.
            byte[] salt = RandomNumberGenerator.GetBytes(LocalSaltBytes);
            byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password ?? "", salt, LocalHashIterations, HashAlgorithmName.SHA256, LocalDerivedKeyBytes);
            // The verifier removes LocalHashPrefix and expects the iteration count to come
            // immediately after it. The prefix therefore has to carry its own trailing '$'.
            return LocalHashPrefix + LocalHashIterations.ToString(CultureInfo.InvariantCulture) + "$" + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(hash);
        }

        /// <summary>
        /// Checks the password against the stored hash. An older hash (one with fewer iterations,
        /// or an unsalted SHA-256 hex string) that matches is replaced with a current one and the
        /// account file saved.
        /// </summary>
        [HideFromIl2Cpp]
        public static bool VerifyAndMaybeUpgradeLocalPassword(BankAccountData account, string password, string path)
        {
            // With no account or no stored hash, the check always fails and nothing is written.
            if (account == null || string.IsNullOrEmpty(account.PassHash)) return false;
            string stored = account.PassHash;
            bool ok;
            bool upgrade;
            if (stored.StartsWith(LocalHashPrefix, StringComparison.Ordinal))
            {
                var parts = stored.Substring(LocalHashPrefix.Length).Split('$');
                // A malformed stored hash fails without being upgraded. That covers the wrong
                // number of parts and an iteration count that is non-numeric, zero or negative.
                if (parts.Length != 3 || !int.TryParse(parts[0], out int iterations) || iterations <= 0) return false;
                byte[] salt, expected;
                try
                {
                    salt = Convert.FromBase64String(parts[1]);
                    expected = Convert.FromBase64String(parts[2]);
                }
                catch { return false; }
                // The derived length follows the stored hash, so a hash of any key length can
                // still be checked. FixedTimeEquals takes the same time wherever the first
                // differing byte falls.
                byte[] actual = Rfc2898DeriveBytes.Pbkdf2(password ?? "", salt, iterations, HashAlgorithmName.SHA256, expected.Length);
                ok = CryptographicOperations.FixedTimeEquals(actual, expected);
                // Example: a stored hash made with fewer iterations, or with a different key
                // length, is verified with its own settings and then flagged to be rehashed with
                // the current ones.
                upgrade = iterations != LocalHashIterations || expected.Length != LocalDerivedKeyBytes;
            }
            else
            {
                // The legacy form is the SHA-256 of the UTF-8 password, with no salt, in hex. The
                // case-insensitive comparison accepts stored hex in either upper or lower case.
                string legacy = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password ?? "")));
                ok = string.Equals(legacy, stored, StringComparison.OrdinalIgnoreCase);
                // A matching legacy hash is always rehashed.
                upgrade = true;
            }

            // Only a correct password leads to a rewrite, since the new hash needs the plain text.
            // A failed check never touches the file.
            if (ok && upgrade)
            {
                account.PassHash = CreateLocalPasswordHash(password);
                // SaveAccount rewrites every line. The PIN and score get fresh ciphertext with new
                // IVs, so the file's bytes change even though their values do not.
                SaveAccount(path, account);
            }
            return ok;
        }

        /// <summary>
        /// A "change_password" action from the website: payload {"new_password": "..."} becomes
        /// the local password of the signed-in user.
        /// </summary>
        [HideFromIl2Cpp]
        private bool SyncPasswordFromWeb(string payload)
        {
            // The website action needs a signed-in user. Without one it is refused with false.
            if (string.IsNullOrEmpty(_currentUser) || string.IsNullOrEmpty(payload)) return false;
            try
            {
                // A payload that is not valid JSON, or a new_password value that is not a string,
                // throws; the catch then returns false.
                var node = System.Text.Json.Nodes.JsonNode.Parse(payload);
                string newPassword = node?["new_password"]?.GetValue<string>();
                if (string.IsNullOrEmpty(newPassword)) return false;

                string path = GetAccountPath(_currentUser);
                // LoadAccount returns null for a frozen or tampered account, so a password change
                // from the website cannot reach such an account.
                var account = LoadAccount(path);
                if (account == null) return false;
                account.PassHash = CreateLocalPasswordHash(newPassword);
                SaveAccount(path, account);
                // The write is ours, so the runtime tamper check must not see it as a change.
                _lastAccountFileHash = ComputeQuickHash(File.ReadAllText(path));

                // The remembered password is replaced only when it belongs to the signed-in user.
                // A remembered login saved under another name is left alone.
                if (RememberCredentials && _savedUsername == _currentUser)
                {
                    _savedPassword = newPassword;
                    SaveLoginSettings();
                }
                DabLogger.Info(DabLogger.LogModule.BANK, "Password updated from website");
                return true;
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.BANK, "Password sync failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Turns a stored freeze reason (a short reason, or the whole ACCOUNT_FROZEN.txt text) into
        /// the line the frozen modal shows.
        /// </summary>
        private static string TranslateFreezeReason(string rawReason)
        {
            string reason = rawReason ?? "";
            // Only the first line starting with "Reason:" is used; text without one is taken
            // whole. Example: "Frozen\nReason: Credit score mismatch" gives "Credit score
            // mismatch", which maps to the account-file message.
            foreach (var line in reason.Split('\n'))
            {
                if (line.StartsWith("Reason:", StringComparison.Ordinal))
                {
                    reason = line.Substring("Reason:".Length);
                    break;
                }
            }
            // The Trim also removes a trailing '\r', so a reason read from a file with CRLF line
            // endings matches the prefixes below.
            reason = reason.Trim();
            if (reason.Length == 0 || reason == "Unknown") return "Unknown integrity check failure.";
            // The prefixes are tested in order and ignore case. The first prefix that matches
            // decides the message.
            if (reason.StartsWith("Bank", StringComparison.OrdinalIgnoreCase)) return "Your bank accounts file was changed outside the game.";
            if (reason.StartsWith("Credit score", StringComparison.OrdinalIgnoreCase) || reason.StartsWith("Account data", StringComparison.OrdinalIgnoreCase))
                return "Your account file was changed outside the game.";
            if (reason.StartsWith("Loan", StringComparison.OrdinalIgnoreCase)) return "Your loan records could not be verified.";
            if (reason.StartsWith("Crypto", StringComparison.OrdinalIgnoreCase)) return "Your crypto profile could not be verified.";
            // A reason that matches none of the prefixes is shown as it was stored.
            return reason;
        }

        // ==================== ACCOUNT NUMBERS ====================

        private static string GenerateRoutingNumber9()
        {
            return RandomDigits(9);
        }

        private static string GenerateAccountNumber12()
        {
            return RandomDigits(12);
        }

        /// <summary>
        /// A digit string of the given length whose first digit is never 0.
        /// </summary>
        private static string RandomDigits(int length)
        {
            var sb = new StringBuilder(length);
            // The first digit comes from 1 to 9 and the rest from 0 to 9; GetInt32's upper bound
            // is exclusive. A length below 1 still returns one digit, because that digit is
            // appended before the loop checks the length.
            sb.Append((char)('0' + RandomNumberGenerator.GetInt32(1, 10)));
            while (sb.Length < length) sb.Append((char)('0' + RandomNumberGenerator.GetInt32(0, 10)));
            return sb.ToString();
        }

        // ==================== ACCOUNTS LIST ====================

        /// <summary>
        /// One row per account in the saved order; a click opens the account's details.
        /// </summary>
        private void RebuildAccountsList()
        {
            // Nothing is built until the list content exists.
            if (_accountsContent == null) return;
            // Rows are destroyed from the last child to the first. Destroy completes at the end of
            // the frame, so the old rows stay in the hierarchy until then.
            for (int i = _accountsContent.childCount - 1; i >= 0; i--)
            {
                Destroy(_accountsContent.GetChild(i).gameObject);
            }

            // The sorted list is kept in _userAccountRowData for later use. A null _subAccounts is
            // shown as an empty list together with the empty-state text.
            _userAccountRowData = SortAccountsByOrder(_subAccounts ?? new List<BankSubAccount>());
            _userAccountCount = _userAccountRowData.Count;
            if (_accountsEmptyText != null) _accountsEmptyText.gameObject.SetActive(_userAccountCount == 0);

            foreach (var account in _userAccountRowData)
            {
                // Each click handler captures acct, which is the account of its own row.
                var acct = account;
                var row = new GameObject("Account_" + acct.FriendlyName);
                row.transform.SetParent(_accountsContent, false);
                row.AddComponent<RectTransform>();
                var layout = row.AddComponent<LayoutElement>();
                layout.preferredHeight = 72f;
                layout.minHeight = 72f;
                var bg = row.AddComponent<Image>();
                bg.color = BankTheme.CardBg;

                var accent = new GameObject("AccentBar");
                accent.transform.SetParent(row.transform, false);
                var art = accent.AddComponent<RectTransform>();
                art.anchorMin = new Vector2(0f, 0.1f);
                art.anchorMax = new Vector2(0f, 0.9f);
                art.pivot = new Vector2(0f, 0.5f);
                art.sizeDelta = new Vector2(5f, 0f);
                art.anchoredPosition = Vector2.zero;
                // The thin bar on the left takes its colour from the account's type, through
                // GetAccountTypeColor.
                accent.AddComponent<Image>().color = GetAccountTypeColor(acct);

                var name = CreateText(row.transform, acct.FriendlyName, 17, FontStyle.Bold, TextAnchor.MiddleLeft, BankTheme.TextPrimary);
                name.rectTransform.anchorMin = new Vector2(0.03f, 0.5f);
                name.rectTransform.anchorMax = new Vector2(0.65f, 0.95f);
                var info = CreateText(row.transform, $"{acct.Type} ****{acct.Last4}", 12, FontStyle.Normal, TextAnchor.MiddleLeft, BankTheme.TextDim);
                info.rectTransform.anchorMin = new Vector2(0.03f, 0.05f);
                info.rectTransform.anchorMax = new Vector2(0.65f, 0.5f);
                var balance = CreateText(row.transform, GameBalances.Format(acct.Balance), 18, FontStyle.Bold, TextAnchor.MiddleRight, BankTheme.Accent);
                balance.rectTransform.anchorMin = new Vector2(0.65f, 0f);
                balance.rectTransform.anchorMax = new Vector2(0.97f, 1f);

                var btn = row.AddComponent<Button>();
                btn.targetGraphic = bg;
                var proxy = row.AddComponent<ButtonActionProxy>();
                // The click lambda is handed to ButtonActionProxy by id, and onClick is wired to
                // proxy.Invoke after converting it for Il2Cpp, rather than to the lambda itself.
                proxy.SetId(ButtonActionProxy.Register(() => ShowAccountDetails(acct)));
                btn.onClick.AddListener(Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(new Action(proxy.Invoke)));
            }
        }

        private void OnOpenAccountClicked()
        {
            // Every field is reset on open, so a previous attempt's text or error never shows.
            // Checking and Cash are the default choices.
            UpdateUrl("/accounts/open");
            _openAccountError.text = "";
            _friendlyNameInput.text = "";
            _depositInput.text = "";
            _toggleChecking.isOn = true;
            _fundCash.isOn = true;
            _modalDim.SetActive(true);
            _openAccountModal.SetActive(true);
        }

        /// <summary>
        /// Once per calendar day, credits each investment account with its growth for the days
        /// since its last update.
        /// </summary>
        private void UpdateInvestmentAccounts()
        {
            if (string.IsNullOrEmpty(_currentUser) || _subAccounts == null) return;
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            // _lastInvestmentUpdateDate makes the work run at most once per calendar day in a
            // session. Calling this often therefore costs only a date comparison.
            if (_lastInvestmentUpdateDate == today) return;
            _lastInvestmentUpdateDate = today;

            bool changed = false;
            foreach (var acct in _subAccounts)
            {
                if (acct.Type != BankSubAccountType.Investment) continue;
                // An account with a missing or unreadable timestamp is stamped with the current
                // time and gains nothing. Its growth starts counting from that moment.
                if (!DateTime.TryParseExact(acct.LastInvestmentUpdate, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var last))
                {
                    acct.LastInvestmentUpdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    changed = true;
                    continue;
                }
                // Whole days are counted between dates, ignoring the time of day. From 23:59
                // yesterday to 00:01 today counts as 1 day.
                int days = (int)(DateTime.Now.Date - last.Date).TotalDays;
                if (days < 1) continue;
                // The growth compounds daily. Example: a balance of 1000 after 3 days gains 1000 ×
                // (1.01³ − 1) ≈ 30.30, for a new balance of about 1030.30.
                float gain = acct.Balance * ((float)Math.Pow(1.0 + InvestmentDailyRate, days) - 1f);
                acct.Balance += gain;
                // The timestamp moves to now, so the same days are never credited twice.
                acct.LastInvestmentUpdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                changed = true;
                // Only a positive gain writes a transaction and sends the interest message. The
                // timestamp has already moved either way.
                if (gain > 0f)
                {
                    TransactionStorage.LogTransaction(Main.AccountsPath, _currentUser, acct.AccountNumber, "InvestmentGain", gain, acct.Balance, $"Investment growth for {days} day(s)");
                    BankContact.NotifyInterest(gain, acct.FriendlyName);
                }
            }
            // The accounts are saved and the list redrawn only when at least one account changed.
            if (changed)
            {
                SaveUserBankAccounts();
                RebuildAccountsList();
            }
        }

        private void OnSaveGoalClicked()
        {
            // This needs an account picked in the details view; otherwise the click does nothing.
            if (_goalEditingAccount == null) return;
            string raw = (_goalAmountInput?.text ?? "").Trim();
            // The amount must parse with the invariant culture and be above zero. Otherwise an
            // error is shown and nothing is saved.
            if (!float.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out float amount) || amount <= 0f)
            {
                _goalError.text = "Enter a valid goal amount.";
                return;
            }
            string goalName = (_goalNameInput?.text ?? "").Trim();
            if (goalName.Length == 0) goalName = "Savings Goal";

            // The live entry with the same account number is looked up, so the change lands in the
            // list that SaveUserBankAccounts writes. The held reference is used only if no entry
            // matches.
            var account = _subAccounts.Find(a => a.AccountNumber == _goalEditingAccount.AccountNumber) ?? _goalEditingAccount;
            account.HasSavingsGoal = true;
            account.SavingsGoal = amount;
            account.GoalName = goalName;

            // The goal is written to disk and to the game save before the notice is sent and the
            // views are redrawn.
            SaveUserBankAccounts();
            ForceGameSave();
            BankContact.NotifyNewGoal(goalName, amount);
            RebuildAccountsList();
            _goalModal.SetActive(false);
            ShowAccountDetails(account);
            DabLogger.Info(DabLogger.LogModule.BANK, $"Savings goal set: {goalName} ${amount:N0}");
        }

        // ==================== PIN VERIFICATION ====================

        /// <summary>
        /// Asks for the account PIN; onVerified runs once the right PIN is entered.
        /// </summary>
        [HideFromIl2Cpp]
        private void ShowPinVerification(Action onVerified)
        {
            // Only one pending callback is kept. A second call replaces the first, and the first
            // then never runs.
            _pinVerificationCallback = onVerified;
            _pinVerificationInput.text = "";
            _pinVerificationError.text = "";
            UpdateUrl("/verify-pin");
            _modalDim.SetActive(true);
            _pinVerificationModal.SetActive(true);
        }

        private void BuildPinVerificationModal(Transform parent)
        {
            _pinVerificationModal = CreateBox(parent, new Vector2(0.32f, 0.30f), new Vector2(0.68f, 0.70f));
            _pinVerificationModal.name = "PinVerificationModal";
            ApplyModernModalShell(_pinVerificationModal);

            var title = CreateText(_pinVerificationModal.transform, "VERIFY PIN", 20, FontStyle.Bold, TextAnchor.MiddleCenter, BankTheme.Accent);
            title.rectTransform.anchorMin = new Vector2(0.05f, 0.84f);
            title.rectTransform.anchorMax = new Vector2(0.95f, 0.96f);
            var info = CreateText(_pinVerificationModal.transform, "This amount is above your security threshold.\nEnter your 4-digit PIN to continue.", 12, FontStyle.Italic, TextAnchor.MiddleCenter, BankTheme.TextSecondary);
            info.rectTransform.anchorMin = new Vector2(0.05f, 0.70f);
            info.rectTransform.anchorMax = new Vector2(0.95f, 0.84f);

            _pinVerificationInput = CreateModalInputCard(_pinVerificationModal.transform, "PIN", "4-digit PIN", new Vector2(0.15f, 0.44f), new Vector2(0.85f, 0.68f));
            // The Pin content type accepts digits only, and with a four-character limit the input
            // is at most four digits long. The check still compares it to the stored PIN as text.
            _pinVerificationInput.contentType = InputField.ContentType.Pin;
            _pinVerificationInput.characterLimit = 4;
            ForceInputFieldVisualState(_pinVerificationInput);

            _pinVerificationError = CreateText(_pinVerificationModal.transform, "", 13, FontStyle.Bold, TextAnchor.MiddleCenter, new Color(1f, 0.35f, 0.35f));
            _pinVerificationError.rectTransform.anchorMin = new Vector2(0.05f, 0.32f);
            _pinVerificationError.rectTransform.anchorMax = new Vector2(0.95f, 0.42f);

            UiBuilders.CreateButtonSplit(_pinVerificationModal.transform, "VERIFY", "CANCEL", 0f, 160f, 44f, OnPinVerifyClicked, () =>
            {
                _pinVerificationCallback = null;
                _pinVerificationModal.SetActive(false);
                if (_accountDetailModal != null) _accountDetailModal.SetActive(true);
            }, _font);
            StyleButtonInRoot(_pinVerificationModal, "VERIFY", true, false, true);
            StyleButtonInRoot(_pinVerificationModal, "CANCEL", false, false, true);
            PlaceSplitButtonsAtBottom(_pinVerificationModal, "VERIFY", "CANCEL", 14f, 160f, 24f, 44f);

            _pinVerificationModal.SetActive(false);
        }

        private void OnPinVerifyClicked()
        {
            // The PIN is read from the file on each attempt, so a PIN changed elsewhere applies at
            // once. A frozen or tampered account loads as null and always fails.
            var acct = LoadAccount(GetAccountPath(_currentUser));
            string pin = (_pinVerificationInput.text ?? "").Trim();
            // An account without a PIN can never pass. A wrong entry clears the field and keeps
            // the prompt open.
            if (acct == null || string.IsNullOrEmpty(acct.TwoFactorPIN) || !string.Equals(pin, acct.TwoFactorPIN, StringComparison.Ordinal))
            {
                _pinVerificationError.text = "Incorrect PIN.";
                _pinVerificationInput.text = "";
                return;
            }
            // The callback is cleared before it runs. If the callback opens the PIN prompt again,
            // its new callback is not wiped out.
            var callback = _pinVerificationCallback;
            _pinVerificationCallback = null;
            _pinVerificationModal.SetActive(false);
            callback?.Invoke();
        }

        // ==================== GAME FUNDS WITHDRAWAL LIMIT ====================

        private int GetCurrentCreditScore()
        {
            if (string.IsNullOrEmpty(_currentUser)) return 0;
            // No user, a missing file, or a frozen or tampered account all read as a score of 0,
            // which falls into the lowest tier.
            return LoadAccount(GetAccountPath(_currentUser))?.CreditScore ?? 0;
        }

        /// <summary>
        /// What Game Funds and the online game balance may pay out per 10 minutes, by credit
        /// score, on the same tiers as the games' bet caps.
        /// </summary>
        private float GetGameFundsWithdrawalLimit()
        {
            int score = GetCurrentCreditScore();
            // The tiers are checked from the top down. Example: a score of 720 gives 5000, 850 or
            // more gives 10000, and anything below 300 gives 1000.
            if (score >= 850) return 10000f;
            if (score >= 800) return 7500f;
            if (score >= 750) return 6000f;
            if (score >= 700) return 5000f;
            if (score >= 600) return 4000f;
            if (score >= 500) return 3000f;
            if (score >= 300) return 2000f;
            return 1000f;
        }

        private float GetRemainingWithdrawalAllowance()
        {
            float limit = GetGameFundsWithdrawalLimit();
            // Once the window has passed, the full limit is available again, even though
            // _withdrawnThisPeriod still holds the old total.
            if ((DateTime.Now - _lastGameFundsWithdrawal).TotalMinutes >= WITHDRAWAL_PERIOD_MINUTES) return limit;
            // The result never goes below zero, including when a lower score has dropped the limit
            // under the amount already withdrawn. Example: a limit of 5000 with 3200 withdrawn
            // leaves 1800.
            return Mathf.Max(0f, limit - _withdrawnThisPeriod);
        }

        /// <summary>
        /// Minutes, with a fraction, until the current 10-minute window ends; 0 when none runs.
        /// </summary>
        private float GetTimeUntilWithdrawalReset()
        {
            // If nothing has been withdrawn, there is no running window to wait for.
            if (_withdrawnThisPeriod <= 0f) return 0f;
            float elapsed = (float)(DateTime.Now - _lastGameFundsWithdrawal).TotalMinutes;
            // Example: a withdrawal 3.5 minutes ago, with a 10-minute window, leaves 6.5 minutes.
            return Mathf.Max(0f, WITHDRAWAL_PERIOD_MINUTES - elapsed);
        }

        // ==================== ACCOUNT CLOSED MODAL ====================

        /// <summary>
        /// The closed-account notice, built hidden. Update pulses ClosedTitle and jitters
        /// GlitchText while it is shown; the login fills _accountClosedText.
        /// </summary>
        private void BuildAccountClosedModal(Transform parent)
        {
            // The full-screen dimmer is the object stored as _accountClosedModal, so activating it
            // shows the whole notice. It is its own child of parent and does not use _modalDim.
            var dimmer = new GameObject("AccountClosedDimmer");
            dimmer.transform.SetParent(parent, false);
            var dimRect = dimmer.AddComponent<RectTransform>();
            dimRect.anchorMin = Vector2.zero;
            dimRect.anchorMax = Vector2.one;
            dimRect.offsetMin = Vector2.zero;
            dimRect.offsetMax = Vector2.zero;
            // The nearly opaque black hides the rest of the app behind the notice.
            dimmer.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.92f);

            var box = CreateBox(dimmer.transform, new Vector2(0.2f, 0.15f), new Vector2(0.8f, 0.85f));
            box.name = "AccountClosedModal";
            box.GetComponent<Image>().color = new Color(0.12f, 0.02f, 0.02f, 1f);
            var outline = box.AddComponent<Outline>();
            outline.effectColor = new Color(1f, 0.1f, 0.1f, 0.6f);
            outline.effectDistance = new Vector2(2f, -2f);

            var title = CreateText(box.transform, "ACCOUNT CLOSED", 30, FontStyle.Bold, TextAnchor.UpperCenter, new Color(1f, 0.05f, 0.05f));
            title.gameObject.name = "ClosedTitle";
            title.rectTransform.anchorMin = new Vector2(0f, 1f);
            title.rectTransform.anchorMax = new Vector2(1f, 1f);
            title.rectTransform.pivot = new Vector2(0.5f, 1f);
            title.rectTransform.sizeDelta = new Vector2(0f, 44f);
            title.rectTransform.anchoredPosition = new Vector2(0f, -60f);

            var glitch = CreateText(box.transform, "// SECURITY VIOLATION DETECTED //", 14, FontStyle.Bold, TextAnchor.UpperCenter, new Color(1f, 0.3f, 0f));
            glitch.gameObject.name = "GlitchText";
            glitch.rectTransform.anchorMin = new Vector2(0f, 1f);
            glitch.rectTransform.anchorMax = new Vector2(1f, 1f);
            glitch.rectTransform.pivot = new Vector2(0.5f, 1f);
            glitch.rectTransform.sizeDelta = new Vector2(0f, 26f);
            glitch.rectTransform.anchoredPosition = new Vector2(0f, -125f);

            _accountClosedText = CreateText(box.transform, "", 13, FontStyle.Normal, TextAnchor.UpperLeft, new Color(0.92f, 0.8f, 0.8f));
            _accountClosedText.rectTransform.anchorMin = new Vector2(0.06f, 0.12f);
            _accountClosedText.rectTransform.anchorMax = new Vector2(0.94f, 0.72f);

            // The X only hides the dimmer. It neither signs the user out nor clears
            // _accountClosedText.
            UiBuilders.CreateButtonTopRight(box.transform, "X", 44f, 44f, new Vector2(-8f, -8f), () => dimmer.SetActive(false), _font)
                .GetComponent<Image>().color = new Color(0.6f, 0.1f, 0.1f, 1f);

            // The notice is built hidden and stays that way until something activates
            // _accountClosedModal.
            dimmer.SetActive(false);
            _accountClosedModal = dimmer;
        }
    }
}

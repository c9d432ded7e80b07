/*
 * Protects stored balances and manages tamper freezes for a user's account folder. EncryptBalance
 * and TryDecryptBalance form a pair. Both derive an AES-256 key from the account number, the
 * routing number and a shared salt, and both use a short SHA-256 checksum of the balance text, one
 * writing it and the other checking it. A value therefore only decrypts and verifies under the
 * same two numbers it was written with. The remaining methods work on marker files and a backup
 * folder located through AccountPaths. Freezing moves the user's files into the backup and writes
 * ACCOUNT_FROZEN.txt, unfreezing moves them back and removes it, and the query methods test for or
 * read those markers.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;
using System.IO;

namespace DradeNor
{
    public static class BankSecurity
    {
        /// <summary>
        /// Mixed into both the AES key and the checksum, so changing it makes every previously
        /// saved balance fail to decrypt or verify.
        /// </summary>
        private const string MASTER_SALT = "<MASTER_SALT_PLACEHOLDER>";

        public static string EncryptBalance(float balance, string accountNumber, string routingNumber)
        {
            try
            {
                // Hashing this string gives a 32-byte key, which makes the Aes instance run
                // AES-256. TryDecryptBalance must rebuild the identical string, so the account and
                // routing numbers must be the same at save and at load; a null number concatenates
                // as empty.
                string rawKey = accountNumber + routingNumber + MASTER_SALT;
                byte[] keyBytes;
                using (var sha = SHA256.Create())
                {
                    keyBytes = sha.ComputeHash(Encoding.UTF8.GetBytes(rawKey));
                }

                // Invariant culture with at most two decimals keeps the text stable across
                // locales: 1234.5f becomes "1234.5", 0f becomes "0", and 10.126f rounds to
                // "10.13".
                string balanceStr = balance.ToString("0.##", CultureInfo.InvariantCulture);
                // The checksum covers this exact balance text, so the text recomputed on load must
                // match it character for character.
                string checksum = GenerateChecksum(balanceStr, accountNumber);
                // Base64 checksum characters never include '|', so this single separator lets
                // TryDecryptBalance split the payload into exactly two parts.
                string payload = balanceStr + "|" + checksum;

                using (Aes aes = Aes.Create())
                {
                    aes.Key = keyBytes;
                    // A fresh random IV on each call makes the same balance encrypt differently
                    // every time, and decryption needs it, so it is stored with the output.
                    aes.GenerateIV();

                    using (ICryptoTransform encryptor = aes.CreateEncryptor())
                    {
                        using (var ms = new MemoryStream())
                        {
                            // The 16-byte IV is written first, unencrypted, and TryDecryptBalance
                            // reads it back from the first 16 bytes.
                            ms.Write(aes.IV, 0, aes.IV.Length);
                            using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                            {
                                using (var sw = new StreamWriter(cs))
                                {
                                    sw.Write(payload);
                                }
                            }
                            // ToArray runs only after the writer and CryptoStream are disposed,
                            // because that disposal flushes the last padded block into the stream.
                            // The result is base64 of the IV followed by the ciphertext.
                            return Convert.ToBase64String(ms.ToArray());
                        }
                    }
                }
            }
            catch
            {
                // Any failure yields this sentinel instead of throwing. TryDecryptBalance rejects
                // it outright, so BankStorage.Load treats such a value as tampering.
                return "CORRUPTED";
            }
        }

        public static bool TryDecryptBalance(string encrypted, string accountNumber, string routingNumber, out float balance)
        {
            // Assigned first so the out value is set on the early returns. A value that parses but
            // fails the range check is left in place even though false is returned.
            balance = 0f;
            // Empty input or the encryption sentinel fails without any attempt to decode.
            if (string.IsNullOrEmpty(encrypted) || encrypted == "CORRUPTED") return false;

            try
            {
                string rawKey = accountNumber + routingNumber + MASTER_SALT;
                byte[] keyBytes;
                using (var sha = SHA256.Create())
                {
                    keyBytes = sha.ComputeHash(Encoding.UTF8.GetBytes(rawKey));
                }

                // Invalid base64 throws here, and the catch turns that into false.
                byte[] fullCipher = Convert.FromBase64String(encrypted);

                using (Aes aes = Aes.Create())
                {
                    aes.Key = keyBytes;
                    byte[] iv = new byte[16];
                    // Input shorter than 16 bytes makes Array.Copy throw, which also ends in
                    // false.
                    Array.Copy(fullCipher, 0, iv, 0, 16);
                    aes.IV = iv;

                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    {
                        // Decrypts only the bytes after the IV. With a wrong key the default
                        // padding check usually throws; when it does not, the garbled text fails
                        // the split or checksum test.
                        using (var ms = new MemoryStream(fullCipher, 16, fullCipher.Length - 16))
                        using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                        using (var sr = new StreamReader(cs))
                        {
                            string decrypted = sr.ReadToEnd();
                            string[] parts = decrypted.Split('|');
                            // Anything other than exactly one '|' fails; for example, "5|abc|x"
                            // splits into three parts.
                            if (parts.Length != 2) return false;

                            string balStr = parts[0];
                            // Only the account number enters the checksum; the routing number
                            // matters solely through the key.
                            string expectedChecksum = GenerateChecksum(balStr, accountNumber);
                            if (parts[1] != expectedChecksum) return false;

                            // NumberStyles.Any with the invariant culture reads back the "0.##"
                            // text written by EncryptBalance.
                            if (!float.TryParse(balStr, NumberStyles.Any, CultureInfo.InvariantCulture, out balance)) return false;
                            // Accepts 0 through 1,000,000,000 inclusive; negative or larger values
                            // fail even when the checksum matches.
                            if (balance < 0 || balance > 1_000_000_000) return false; // Upper bound check
                            
                            return true;
                        }
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        private static string GenerateChecksum(string data, string accountNumber)
        {
            // Uses the same salt as the key derivation in the encrypt and decrypt methods.
            string raw = data + accountNumber + MASTER_SALT;
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                // A SHA-256 hash is 32 bytes, or 44 base64 characters; keeping the first 16 keeps
                // 96 bits of it.
                return Convert.ToBase64String(hash).Substring(0, 16); // 16 chars
            }
        }

        /// <summary>
        /// Freeze a user's account due to tampering.
        /// Moves all account files to a _frozen_backup folder, writes ACCOUNT_FROZEN.txt.
        /// Account can be restored via the website.
        /// </summary>
        public static void FreezeAccountForTampering(string accountsRoot, string username, string reason)
        {
            try
            {
                // The user folder is created if missing so the marker file written at the end has
                // a folder to go in.
                var userDir = AccountPaths.UserDir(username);
                
                if (!Directory.Exists(userDir))
                    Directory.CreateDirectory(userDir);
                
                var backupDir = AccountPaths.FrozenBackup(userDir);
                
                if (!Directory.Exists(backupDir))
                    Directory.CreateDirectory(backupDir);
                
                // Move all account files to frozen backup
                try
                {
                    foreach (var file in Directory.GetFiles(userDir))
                    {
                        var fileName = Path.GetFileName(file);
                        // Marker files stay in the user folder so that the frozen and closed
                        // checks can still find them.
                        if (fileName == "ACCOUNT_FROZEN.txt" || fileName == "ACCOUNT_CLOSED.txt") continue;
                        var dest = Path.Combine(backupDir, fileName);
                        // File.Move throws when the destination already exists, for example from
                        // an earlier freeze that was not fully undone. That file then stays where
                        // it is and the loop continues.
                        try { File.Move(file, dest); } catch { }
                    }
                    foreach (var subDir in Directory.GetDirectories(userDir))
                    {
                        var dirName = Path.GetFileName(subDir);
                        // A subfolder carrying the backup folder's name is skipped so it is not
                        // moved into itself.
                        if (dirName == "_frozen_backup") continue;
                        var dest = Path.Combine(backupDir, dirName);
                        try { Directory.Move(subDir, dest); } catch { }
                    }
                }
                catch { }
                
                // The marker is written after the moves, so its presence is what IsAccountFrozen,
                // IsAccountClosed and the reason getters see, even when some moves failed.
                var frozenPath = AccountPaths.AccountFrozen(userDir);
                
                var frozenContent = 
                    "ACCOUNT FROZEN\n" +
                    $"------------------------------------------\n\n" +
                    $"Your account has been frozen due to a data integrity\n" +
                    $"check failure. This is often caused by mod updates,\n" +
                    $"game updates, or file sync conflicts.\n\n" +
                    $"Reason: {reason ?? "Unknown"}\n" +
                    $"Frozen At: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n\n" +
                    $"HOW TO RESTORE YOUR ACCOUNT:\n" +
                    $"1. Go to restore-portal.example\n" +
                    $"2. Log in to your account\n" +
                    $"3. Navigate to the Bank Accounts tab\n" +
                    $"4. Click 'Restore Account'\n" +
                    $"5. Start the game — your accounts will be restored\n\n" +
                    $"Your data has been backed up and is NOT lost.\n\n" +
                    $"- Dope Banking Security Division";
                
                // Overwrites any existing marker. Every error in this method is swallowed, so
                // callers receive no signal of failure.
                File.WriteAllText(frozenPath, frozenContent);
            }
            catch { }
        }
        
        /// <summary>Legacy permanent closure - kept for backward compat</summary>
        public static void CloseAccountForTampering(string accountsRoot, string username)
        {
            // Freezes the account instead of writing ACCOUNT_CLOSED.txt, so UnfreezeAccount can
            // undo the result.
            FreezeAccountForTampering(accountsRoot, username, "Unknown");
        }
        
        /// <summary>
        /// Unfreeze a tampered account.
        /// Restores files from _frozen_backup and removes the freeze marker.
        /// </summary>
        public static bool UnfreezeAccount(string accountsRoot, string username)
        {
            try
            {
                var userDir = AccountPaths.UserDir(username);
                var backupDir = AccountPaths.FrozenBackup(userDir);
                var frozenPath = AccountPaths.AccountFrozen(userDir);
                
                // Without a backup folder there is nothing to restore, so the marker is left in
                // place and false is returned.
                if (!Directory.Exists(backupDir))
                    return false;
                
                foreach (var file in Directory.GetFiles(backupDir))
                {
                    var dest = Path.Combine(userDir, Path.GetFileName(file));
                    try 
                    {
                        // The backup copy wins. An existing file of the same name in the user
                        // folder is deleted first, because File.Move will not overwrite.
                        if (File.Exists(dest)) File.Delete(dest);
                        File.Move(file, dest);
                    }
                    catch { }
                }
                foreach (var subDir in Directory.GetDirectories(backupDir))
                {
                    var dirName = Path.GetFileName(subDir);
                    var dest = Path.Combine(userDir, dirName);
                    try 
                    {
                        // Folders follow the same rule, with the current folder deleted
                        // recursively first.
                        if (Directory.Exists(dest)) Directory.Delete(dest, true);
                        Directory.Move(subDir, dest);
                    }
                    catch { }
                }
                
                // The marker is removed even if some items failed to move back.
                try { if (File.Exists(frozenPath)) File.Delete(frozenPath); } catch { }
                // A non-recursive delete succeeds only when the backup is empty, so anything that
                // could not be restored stays there. True is returned regardless.
                try { if (Directory.Exists(backupDir)) Directory.Delete(backupDir, false); } catch { }
                
                return true;
            }
            catch { return false; }
        }
        
        /// <summary>
        /// Check if an account is frozen.
        /// </summary>
        public static bool IsAccountFrozen(string accountsRoot, string username)
        {
            var userDir = AccountPaths.UserDir(username);
            var frozenPath = AccountPaths.AccountFrozen(userDir);
            // Only the frozen marker counts here; a closed marker on its own gives false, unlike
            // IsAccountClosed.
            return File.Exists(frozenPath);
        }
        
        /// <summary>
        /// Get the freeze reason for display.
        /// </summary>
        public static string GetFreezeReason(string accountsRoot, string username)
        {
            var userDir = AccountPaths.UserDir(username);
            var frozenPath = AccountPaths.AccountFrozen(userDir);
            if (File.Exists(frozenPath))
                return File.ReadAllText(frozenPath);
            return "";
        }
        
        /// <summary>
        /// Scans every folder directly under accountsRoot for a closed marker. Frozen markers are
        /// not counted, and any I/O error gives false.
        /// </summary>
        public static bool HasPriorViolations(string accountsRoot)
        {
            try
            {
                if (!Directory.Exists(accountsRoot)) return false;
                
                var userDirs = Directory.GetDirectories(accountsRoot);
                foreach (var userDir in userDirs)
                {
                    var closedPath = AccountPaths.AccountClosed(userDir);
                    if (File.Exists(closedPath))
                        return true;
                }
                return false;
            }
            catch (Exception) { return false; }
        }
        
        /// <summary>
        /// Check if an account is closed or frozen.
        /// </summary>
        public static bool IsAccountClosed(string accountsRoot, string username)
        {
            var userDir = AccountPaths.UserDir(username);
            // True when either the closed or the frozen marker exists.
            return File.Exists(AccountPaths.AccountClosed(userDir)) || File.Exists(AccountPaths.AccountFrozen(userDir));
        }
        
        /// <summary>
        /// Get the closure/freeze reason.
        /// </summary>
        public static string GetClosureReason(string accountsRoot, string username)
        {
            var userDir = AccountPaths.UserDir(username);
            var frozenPath = AccountPaths.AccountFrozen(userDir);
            // The frozen marker takes precedence when both exist; an empty string is returned when
            // neither does.
            if (File.Exists(frozenPath)) return File.ReadAllText(frozenPath);
            var closedPath = AccountPaths.AccountClosed(userDir);
            if (File.Exists(closedPath)) return File.ReadAllText(closedPath);
            return "";
        }
    }
}

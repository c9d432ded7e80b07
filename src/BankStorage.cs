using System;
using System.Collections.Generic;
using System.IO;

namespace DradeNor
{
    public static class BankStorage
    {
        public static string GetUserBankPath(string accountsRoot, string username)
        {
            return AccountPaths.BankAccounts(AccountPaths.UserDir(username));
        }

        public static List<BankSubAccount> Load(string path)
        {
            var accounts = new List<BankSubAccount>();
            if (!File.Exists(path))
            {
                DabLogger.Success(DabLogger.LogModule.IO, "No accounts file found (new user)", $"Path={Path.GetFileName(path)}");
                return accounts; // First time — no bank data yet
            }
            try
            {
                var lines = File.ReadAllLines(path);
                BankSubAccount current = null;
                bool tamperingDetected = false;

                foreach (var line in lines)
                {
                    var trimmed = (line ?? "").Trim();
                    if (trimmed.Length == 0) continue;

                    if (trimmed.Equals("[Account]", StringComparison.OrdinalIgnoreCase))
                    {
                        if (current != null) accounts.Add(current);
                        current = new BankSubAccount();
                        continue;
                    }

                    if (current == null) continue;

                    // Parse key=value
                    var idx = trimmed.IndexOf('=');
                    if (idx <= 0) continue;
                    var key = trimmed.Substring(0, idx).Trim();
                    var val = trimmed.Substring(idx + 1).Trim();

                    if (key.Equals("FriendlyName", StringComparison.OrdinalIgnoreCase)) current.FriendlyName = val;
                    else if (key.Equals("Type", StringComparison.OrdinalIgnoreCase)) 
                    {
                        if (val.Equals("Investment", StringComparison.OrdinalIgnoreCase)) current.Type = BankSubAccountType.Investment;
                        else if (val.Equals("Savings", StringComparison.OrdinalIgnoreCase)) current.Type = BankSubAccountType.Savings;
                        else current.Type = BankSubAccountType.Checking;
                    }
                    else if (key.Equals("RoutingNumber", StringComparison.OrdinalIgnoreCase)) current.RoutingNumber = val;
                    else if (key.Equals("AccountNumber", StringComparison.OrdinalIgnoreCase)) current.AccountNumber = val;
                    else if (key.Equals("BalanceEncrypted", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!BankSecurity.TryDecryptBalance(val, current.AccountNumber, current.RoutingNumber, out float decryptedBalance))
                        {
                            tamperingDetected = true;
                            break;
                        }
                        current.Balance = decryptedBalance;
                    }
                    else if (key.Equals("UnlaunderedBalanceEncrypted", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!BankSecurity.TryDecryptBalance(val, current.AccountNumber, current.RoutingNumber, out float unBal))
                        {
                            tamperingDetected = true;
                            break;
                        }
                        current.UnlaunderedBalance = unBal;
                    }
                    else if (key.Equals("Balance", StringComparison.OrdinalIgnoreCase) || key.Equals("UnlaunderedBalance", StringComparison.OrdinalIgnoreCase))
                    {
                        // Old unencrypted keys! Someone manually edited the file!
                        tamperingDetected = true;
                        break;
                    }
                    else if (key.Equals("LastInvestmentUpdate", StringComparison.OrdinalIgnoreCase)) current.LastInvestmentUpdate = val;
                    else if (key.Equals("OverdraftProtectionEnabled", StringComparison.OrdinalIgnoreCase)) bool.TryParse(val, out current.OverdraftProtectionEnabled);
                    else if (key.Equals("LinkedSavingsAccountNumber", StringComparison.OrdinalIgnoreCase)) current.LinkedSavingsAccountNumber = val;
                    else if (key.Equals("SavingsGoal", StringComparison.OrdinalIgnoreCase)) float.TryParse(val, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out current.SavingsGoal);
                    else if (key.Equals("HasSavingsGoal", StringComparison.OrdinalIgnoreCase)) bool.TryParse(val, out current.HasSavingsGoal);
                    else if (key.Equals("GoalName", StringComparison.OrdinalIgnoreCase)) current.GoalName = val;
                    else if (key.Equals("GoalDeadline", StringComparison.OrdinalIgnoreCase)) current.GoalDeadline = val;
                }
                    
                if (current != null && !tamperingDetected) accounts.Add(current);

                if (tamperingDetected)
                {
                    DabLogger.SecurityTamperDetected("BankAccounts");
                    // Return null to signal the caller that bank data is corrupted/tampered
                    return null;
                }
            }
            catch (Exception ex) { DabLogger.Critical(DabLogger.LogModule.IO, "Failed to load bank accounts", ex); return null; }

            // Ensure valid initial state if names are empty
            foreach (var acct in accounts)
            {
                if (string.IsNullOrWhiteSpace(acct.FriendlyName))
                {
                    if (acct.Type == BankSubAccountType.Investment) acct.FriendlyName = "Investment Account";
                    else if (acct.Type == BankSubAccountType.Savings) acct.FriendlyName = "Savings Account";
                    else acct.FriendlyName = "Checking Account";
                }
                if (string.IsNullOrWhiteSpace(acct.RoutingNumber)) acct.RoutingNumber = "000000000";
                if (string.IsNullOrWhiteSpace(acct.AccountNumber)) acct.AccountNumber = "000000000000";
            }

            DabLogger.Success(DabLogger.LogModule.IO, "Bank accounts loaded", $"Count={accounts.Count}");
            return accounts;
        }

        public static void Save(string path, List<BankSubAccount> accounts)
        {
            try
            {
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                using var writer = new StreamWriter(path + ".tmp", false);
                writer.WriteLine("# DradeNor User Bank Accounts");
                writer.WriteLine("# WARNING: Balance data is encrypted. DO NOT edit manually.");
                writer.WriteLine("# Tampering will result in account closure.");
                writer.WriteLine("");

                if (accounts == null) accounts = new List<BankSubAccount>();

                foreach (var acct in accounts)
                {
                    if (acct == null) continue;
                    
                    writer.WriteLine("[Account]");
                    writer.WriteLine($"FriendlyName={acct.FriendlyName}");
                    
                    var typeStr = acct.Type == BankSubAccountType.Investment ? "Investment" :
                                  acct.Type == BankSubAccountType.Savings ? "Savings" : "Checking";
                    writer.WriteLine($"Type={typeStr}");
                    
                    writer.WriteLine($"RoutingNumber={acct.RoutingNumber}");
                    writer.WriteLine($"AccountNumber={acct.AccountNumber}");
                    
                    string encryptedBalance = BankSecurity.EncryptBalance(acct.Balance, acct.AccountNumber, acct.RoutingNumber);
                    writer.WriteLine($"BalanceEncrypted={encryptedBalance}");
                    
                    if (acct.UnlaunderedBalance > 0)
                    {
                        string encryptedUnlaundered = BankSecurity.EncryptBalance(acct.UnlaunderedBalance, acct.AccountNumber, acct.RoutingNumber);
                        writer.WriteLine($"UnlaunderedBalanceEncrypted={encryptedUnlaundered}");
                    }

                    if (!string.IsNullOrEmpty(acct.LastInvestmentUpdate)) writer.WriteLine($"LastInvestmentUpdate={acct.LastInvestmentUpdate}");
                    
                    if (acct.OverdraftProtectionEnabled)
                    {
                        writer.WriteLine($"OverdraftProtectionEnabled=true");
                        if (!string.IsNullOrEmpty(acct.LinkedSavingsAccountNumber))
                            writer.WriteLine($"LinkedSavingsAccountNumber={acct.LinkedSavingsAccountNumber}");
                    }
                    
                    if (acct.HasSavingsGoal)
                    {
                        writer.WriteLine($"HasSavingsGoal=true");
                        writer.WriteLine($"SavingsGoal={acct.SavingsGoal.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
                        if (!string.IsNullOrEmpty(acct.GoalName)) writer.WriteLine($"GoalName={acct.GoalName}");
                        if (!string.IsNullOrEmpty(acct.GoalDeadline)) writer.WriteLine($"GoalDeadline={acct.GoalDeadline}");
                    }
                        
                    writer.WriteLine("");
                }
                writer.Close();
                if (File.Exists(path)) File.Replace(path + ".tmp", path, null);
                else File.Move(path + ".tmp", path);
                DabLogger.Success(DabLogger.LogModule.IO, "Bank accounts saved", $"Count={accounts?.Count ?? 0}");
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.IO, "Failed to save bank accounts", ex);
            }
        }
    }
}

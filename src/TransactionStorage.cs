/*
 * Keeps a per-account transaction history as a plain key=value text file, newest first and capped
 * at 100 entries. LogTransaction builds a Transaction and reads the existing file through the
 * private LoadTransactions. It then inserts the new entry at the top, trims the tail and rewrites
 * the whole file with SaveTransactions. Loading splits the file into blocks at ---TRANSACTION---
 * lines; saving writes the same layout, omitting empty optional fields so they load back as
 * defaults. Every public method catches and logs its own errors rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DradeNor
{
    public static class TransactionStorage
    {
        /// <summary>
        /// When a history grows past this size, its oldest entries are dropped; they sit at the end
        /// of the list.
        /// </summary>
        private const int MAX_TRANSACTIONS = 100;

        /// <summary>Path to a per-account transaction history file.</summary>
        public static string GetTransactionPath(string accountsRoot, string username, string accountNumber)
        {
            // The file location depends only on the user folder from AccountPaths and the account
            // number.
            return AccountPaths.Transactions(AccountPaths.UserDir(username), accountNumber);
        }

        /// <summary>Log a transaction to the account-specific history file.</summary>
        public static void LogTransaction(string accountsRoot, string username, string accountNumber,
            string type, float amount, float balanceAfter, string description,
            string relatedAccountNumber = "", string shopName = "", string shopCode = "",
            string itemsList = "", int totalItems = 0, string paymentMethod = "")
        {
            try
            {
                // The ID keeps the first 8 of the 32 hex digits a GUID has in "N" form. The
                // timestamp uses the round-trip "o" format in local time.
                var transaction = new Transaction
                {
                    TransactionId = Guid.NewGuid().ToString("N").Substring(0, 8),
                    Timestamp = DateTime.Now.ToString("o"),
                    Type = type,
                    Amount = amount,
                    BalanceAfter = balanceAfter,
                    Description = description,
                    RelatedAccountNumber = relatedAccountNumber ?? "",
                    ShopName = shopName ?? "",
                    ShopCode = shopCode ?? "",
                    ItemsList = itemsList ?? "",
                    TotalItems = totalItems,
                    PaymentMethod = paymentMethod ?? ""
                };

                var path = GetTransactionPath(accountsRoot, username, accountNumber);
                // Passing true makes a read failure rethrow, so logging is abandoned in the catch
                // below. Without this, the file would be rewritten with only the new entry and the
                // old history would be lost.
                var transactions = LoadTransactions(accountsRoot, username, accountNumber, true);
                 
                // Add new transaction at the beginning (newest first)
                transactions.Insert(0, transaction);
                
                // Limit to MAX_TRANSACTIONS
                if (transactions.Count > MAX_TRANSACTIONS)
                    transactions.RemoveRange(MAX_TRANSACTIONS, transactions.Count - MAX_TRANSACTIONS);

                SaveTransactions(path, transactions);
                // The N2 format uses the current culture, so this log text can differ by locale
                // from the invariant values stored in the file.
                DabLogger.Success(DabLogger.LogModule.TRANS, $"Transaction logged: {type}", $"Account={accountNumber}, Amount=${amount:N2}");
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.TRANS, "Failed to log transaction", ex);
            }
        }
        
        /// <summary>Load all transactions for an account.</summary>
        public static List<Transaction> LoadTransactions(string accountsRoot, string username, string accountNumber)
        {
            // The public form swallows read errors: after logging a failure it returns whatever
            // blocks were completed before it, possibly an empty list.
            return LoadTransactions(accountsRoot, username, accountNumber, false);
        }

        private static List<Transaction> LoadTransactions(string accountsRoot, string username, string accountNumber, bool throwOnError)
        {
            var transactions = new List<Transaction>();
            var path = GetTransactionPath(accountsRoot, username, accountNumber);
            // A missing file counts as an empty history, not an error.
            if (!File.Exists(path)) return transactions;
            
            try
            {
                var lines = File.ReadAllLines(path);
                Transaction current = null;
                
                foreach (var line in lines)
                {
                    // Header lines before the first marker are skipped because no block is open
                    // yet; each marker closes the previous block.
                    if (line.Trim() == "---TRANSACTION---")
                    {
                        if (current != null) transactions.Add(current);
                        current = new Transaction();
                    }
                    else if (current != null)
                    {
                        var idx = line.IndexOf('=');
                        // Lines without '=', or starting with it, are skipped. Splitting at the
                        // first '=' lets values themselves contain '='.
                        if (idx <= 0) continue;
                        var key = line.Substring(0, idx).Trim();
                        var val = line.Substring(idx + 1).Trim();
                        
                        // Keys match case-sensitively and unknown keys are ignored; a failed
                        // number parse leaves that field at zero.
                        switch (key)
                        {
                            case "TransactionId": current.TransactionId = val; break;
                            case "Timestamp": current.Timestamp = val; break;
                            case "Type": current.Type = val; break;
                            case "Amount": float.TryParse(val, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out current.Amount); break;
                            case "BalanceAfter": float.TryParse(val, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out current.BalanceAfter); break;
                            case "Description": current.Description = val; break;
                            case "RelatedAccountNumber": current.RelatedAccountNumber = val; break;
                            case "ShopName": current.ShopName = val; break;
                            case "ShopCode": current.ShopCode = val; break;
                            case "ItemsList": current.ItemsList = val; break;
                            case "TotalItems": int.TryParse(val, out current.TotalItems); break;
                            case "PaymentMethod": current.PaymentMethod = val; break;
                        }
                    }
                }
                // The last block has no marker after it, so it is added here.
                if (current != null) transactions.Add(current);
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.IO, $"Failed to load transactions: {ex.Message}", null);
                if (throwOnError) throw;
            }
            return transactions;
        }

        private static void SaveTransactions(string path, List<Transaction> transactions)
        {
            try
            {
                // Overwrites the whole file on each call with the given list, in order.
                using var writer = new StreamWriter(path, false);
                writer.WriteLine("# DradeNor - Transaction History");
                writer.WriteLine($"# Last updated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                writer.WriteLine("");
                
                foreach (var transaction in transactions)
                {
                    writer.WriteLine("---TRANSACTION---");
                    writer.WriteLine($"TransactionId={transaction.TransactionId}");
                    writer.WriteLine($"Timestamp={transaction.Timestamp}");
                    writer.WriteLine($"Type={transaction.Type}");
                    writer.WriteLine($"Amount={transaction.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
                    writer.WriteLine($"BalanceAfter={transaction.BalanceAfter.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
                    writer.WriteLine($"Description={transaction.Description}");
                    // Optional fields are written only when set, and TotalItems only when
                    // positive; the loader's defaults restore the omitted values.
                    if (!string.IsNullOrEmpty(transaction.RelatedAccountNumber)) writer.WriteLine($"RelatedAccountNumber={transaction.RelatedAccountNumber}");
                    if (!string.IsNullOrEmpty(transaction.ShopName)) writer.WriteLine($"ShopName={transaction.ShopName}");
                    if (!string.IsNullOrEmpty(transaction.ShopCode)) writer.WriteLine($"ShopCode={transaction.ShopCode}");
                    if (!string.IsNullOrEmpty(transaction.ItemsList)) writer.WriteLine($"ItemsList={transaction.ItemsList}");
                    if (transaction.TotalItems > 0) writer.WriteLine($"TotalItems={transaction.TotalItems}");
                    if (!string.IsNullOrEmpty(transaction.PaymentMethod)) writer.WriteLine($"PaymentMethod={transaction.PaymentMethod}");
                    writer.WriteLine("");
                }
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.IO, $"Failed to save transactions: {ex.Message}", null);
            }
        }
        
        public static void ClearTransactions(string accountsRoot, string username, string accountNumber)
        {
            try
            {
                var path = GetTransactionPath(accountsRoot, username, accountNumber);
                // Deletes the account's whole history file; a missing file makes this a no-op.
                if (File.Exists(path))
                {
                    File.Delete(path);
                    DabLogger.Info(DabLogger.LogModule.IO, "Transaction history cleared for account ****" + accountNumber.Substring(accountNumber.Length - 4), null);
                }
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.IO, $"Failed to clear transactions: {ex.Message}", null);
            }
        }
    }
}

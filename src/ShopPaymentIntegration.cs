/*
 * Sends the game's spending through a chosen bank sub-account when bank payments are switched on.
 * Harmony patches on cart checkout, online transactions and cash balance changes check that
 * account's balance and withdraw from it in place of the game's own money. The Cart.Buy and
 * employee deal-choice prefixes build a PurchaseContext and park it in one static slot, and
 * ProcessPurchase consumes it to label the next withdrawal. Initialize must supply the controller
 * first; until then account lookups give null, withdrawals fail and nothing is saved. Settings are
 * kept per user as key=value lines.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using Il2CppScheduleOne.UI.Shop;
using Il2CppScheduleOne.Money;

namespace DradeNor
{
    public static class ShopPaymentIntegration
    {
        /// <summary>
        /// Master switch: when false, ProcessPurchase refuses and every non-empty patch below
        /// returns early, so the game's own payment logic runs unchanged.
        /// </summary>
        public static bool EnableBankPayments { get; set; } = false;
        /// <summary>
        /// An empty value means no account is chosen, and GetPaymentAccount then returns null.
        /// </summary>
        public static string PaymentAccountNumber { get; set; } = "";

        /// <summary>
        /// Stays null until Initialize runs; every use goes through ?., so a missing controller
        /// shows up as a null account, a false withdrawal or a skipped save.
        /// </summary>
        private static BankController _controller;
        public static void Initialize(BankController controller)
        {
            _controller = controller;
            DabLogger.Info(DabLogger.LogModule.SHOP, "Shop Payment Integration initialized");
        }

        /// <summary>
        /// Returns null in four cases: no number is set, no controller is present, the number is
        /// not found, or the account is blocked. Only this path logs the block reason, so a blocked
        /// choice appears in the log whenever a purchase or checkout check runs.
        /// </summary>
        public static BankSubAccount GetPaymentAccount()
        {
            if (string.IsNullOrEmpty(PaymentAccountNumber))
                return null;

            var account = _controller?.GetAccountByNumber(PaymentAccountNumber);

            if (IsBlockedPaymentAccount(account, log: true))
                return null;

            return account;
        }

        /// <summary>
        /// Returns all accounts that are eligible to be selected as the shop-payment account.
        /// Paper Trading and Game Funds accounts are filtered out.
        /// </summary>
        public static System.Collections.Generic.List<BankSubAccount> GetAvailableAccounts()
        {
            // Null entries and blocked accounts are dropped, with logging off so that filling a
            // selection list does not flood the log.
            var all = _controller?.GetAllAccounts();
            var result = new System.Collections.Generic.List<BankSubAccount>();
            if (all == null) return result;

            foreach (var account in all)
            {
                if (account == null) continue;
                if (IsBlockedPaymentAccount(account, log: false)) continue;
                result.Add(account);
            }
            return result;
        }

        /// <summary>
        /// Null counts as blocked, so callers handle a missing account and a forbidden one the same
        /// way. Three tests run in order: the account number matches exactly, the friendly name
        /// equals "Game Funds", or the friendly name contains "Paper Trading" anywhere, all
        /// ignoring case. For example, "my paper trading 2" is blocked. A null friendly name
        /// becomes "" and matches neither name test.
        /// </summary>
        private static bool IsBlockedPaymentAccount(BankSubAccount account, bool log)
        {
            if (account == null) return true;

            if (string.Equals(account.AccountNumber, "PAPER00000000", System.StringComparison.OrdinalIgnoreCase))
            {
                if (log) DabLogger.Info(DabLogger.LogModule.SHOP, "Blocked: Cannot use Paper Trading account for shop payments");
                return true;
            }

            string fn = account.FriendlyName ?? "";
            if (string.Equals(fn, "Game Funds", System.StringComparison.OrdinalIgnoreCase))
            {
                if (log) DabLogger.Info(DabLogger.LogModule.SHOP, "Blocked: Cannot use Game Funds account for shop payments");
                return true;
            }

            if (fn.IndexOf("Paper Trading", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (log) DabLogger.Info(DabLogger.LogModule.SHOP, "Blocked: Cannot use Paper Trading account for shop payments");
                return true;
            }

            return false;
        }

        /// <summary>
        /// While true, the online and cash prefixes let the game's own money change go through
        /// untouched.
        /// </summary>
        public static bool BypassPaymentIntercept { get; set; } = false;

        /// <summary>
        /// Holds one context at a time: a new SetPendingContext replaces any earlier one. It is
        /// cleared only when ProcessPurchase gets past its balance check.
        /// </summary>
        private static PurchaseContext _pendingContext = null;

        /// <summary>
        /// Labels a withdrawal. ItemsList holds pipe-delimited lines, and TotalCost is stored for
        /// logging, but ProcessPurchase charges its own amount argument, not TotalCost.
        /// </summary>
        public class PurchaseContext
        {
            public string ShopName = "";
            public string ShopCode = "";
            public string ItemsList = "";
            public int TotalItems = 0;
            public float TotalCost = 0f;
            public string PaymentMethod = ""; // "Cash" or "Online"
            public string Summary = "";
        }

        public static void SetPendingContext(PurchaseContext ctx)
        {
            _pendingContext = ctx;
        }

        /// <summary>
        /// Reading and clearing together means one context labels at most one withdrawal.
        /// </summary>
        public static PurchaseContext ConsumePendingContext()
        {
            var ctx = _pendingContext;
            _pendingContext = null;
            return ctx;
        }

        /// <summary>
        /// Leaves the slot filled; the intercept patches use this to decide whether to add a new
        /// context or fill in the payment method on the one already there.
        /// </summary>
        public static PurchaseContext PeekPendingContext()
        {
            return _pendingContext;
        }

        /// <summary>
        /// Returns false, leaving the pending context in place, if payments are off, no usable
        /// account exists, or the balance is below amount. A balance equal to amount passes.
        /// Otherwise it consumes the context, and a missing context gives empty shop fields and a
        /// zero item count.
        /// </summary>
        public static bool ProcessPurchase(float amount, string description)
        {
            if (!EnableBankPayments)
                return false;

            var account = GetPaymentAccount();
            if (account == null || account.Balance < amount)
                return false;

            // Get context or create default
            var ctx = ConsumePendingContext();
            string shopName = ctx?.ShopName ?? "";
            string shopCode = ctx?.ShopCode ?? "";
            string items = ctx?.ItemsList ?? "";
            int itemCount = ctx?.TotalItems ?? 0;
            string method = ctx?.PaymentMethod ?? "";

            // Use context summary if available, otherwise use description
            string txnDesc = description;
            // A non-empty context summary replaces the caller's description in the transaction
            // record.
            if (ctx != null && !string.IsNullOrEmpty(ctx.Summary))
                txnDesc = ctx.Summary;

            // A missing controller counts as a failed withdrawal.
            bool success = _controller?.TryWithdrawFromAccountDetailed(
                account.AccountNumber,
                amount,
                txnDesc,
                shopName,
                shopCode,
                items,
                itemCount,
                method
            ) ?? false;

            // The notification goes out only after a successful withdrawal and only when
            // withdrawal notices are enabled.
            if (success && BankController.NotifyWithdrawals)
            {
                var msg = new System.Text.StringBuilder();
                msg.AppendLine($"? Purchase Complete");
                if (!string.IsNullOrEmpty(shopName))
                    msg.AppendLine($"?? {shopName}");
                // Amount is formatted with two decimals and group separators, so 1234.5 shows as
                // 1,234.50.
                msg.AppendLine($"?? ${amount:N2}");
                if (!string.IsNullOrEmpty(items))
                {
                    // Parse pipe-delimited items for cleaner display
                    var itemParts = items.Split('|');
                    int shownItems = 0;
                    // At most four non-blank item parts are listed; for example, six parts show
                    // four lines plus "...and 2 more".
                    foreach (var part in itemParts)
                    {
                        if (!string.IsNullOrWhiteSpace(part) && shownItems < 4)
                        {
                            msg.AppendLine($"  • {part.Trim()}");
                            shownItems++;
                        }
                    }
                    if (itemParts.Length > 4)
                        msg.AppendLine($"  ...and {itemParts.Length - 4} more");
                }
                msg.AppendLine($"{account.FriendlyName}");
                msg.AppendLine($"Balance: ${account.Balance:N2}");

                BankContact.NotifyPurchase(msg.ToString().TrimEnd());
            }

            return success;
        }

        /// <summary>
        /// Does nothing when no username is available. Any exception is swallowed without being
        /// reported, so a failed save goes unnoticed.
        /// </summary>
        public static void SaveSettings()
        {
            try
            {
                var username = _controller?.GetCurrentUsername();
                if (string.IsNullOrEmpty(username)) return;

                var userDir = AccountPaths.UserDir(username);
                var lines = new List<string>
                {
                    $"EnableBankPayments={EnableBankPayments}",
                    $"PaymentAccountNumber={PaymentAccountNumber}"
                };
                System.IO.File.WriteAllLines(AccountPaths.ShopPaymentConfig(userDir), lines);
            }
            catch { }
        }

        /// <summary>
        /// A missing file, or any exception, resets both settings to off and empty. Keys that are
        /// absent from an existing file keep their current values.
        /// </summary>
        public static void LoadSettings(string username)
        {
            try
            {
                var userDir = AccountPaths.UserDir(username);
                var path = AccountPaths.ShopPaymentConfig(userDir);

                if (!System.IO.File.Exists(path))
                {
                    EnableBankPayments = false;
                    PaymentAccountNumber = "";
                    return;
                }

                var lines = System.IO.File.ReadAllLines(path);
                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;

                    // A line that does not split into exactly two parts is skipped, so a value
                    // containing "=" is ignored.
                    var parts = line.Split('=');
                    if (parts.Length != 2) continue;

                    var key = parts[0].Trim();
                    var value = parts[1].Trim();

                    // An unparsable boolean leaves EnableBankPayments as it was. Unknown keys are
                    // ignored.
                    if (key == "EnableBankPayments" && bool.TryParse(value, out var enabled))
                        EnableBankPayments = enabled;
                    else if (key == "PaymentAccountNumber")
                        PaymentAccountNumber = value;
                }
            }
            catch
            {
                EnableBankPayments = false;
                PaymentAccountNumber = "";
            }
        }
        
        /// <summary>
        /// Empty body; calls have no effect.
        /// </summary>
        public static void SetBankingOperation(bool inOperation) { }
    }

    /// <summary>
    /// Rewrites the game's checkout verdict. A refusal about funds becomes an approval if the bank
    /// account covers the cart total. An approval becomes a refusal if no account is usable or its
    /// balance is short. Refusals for other reasons are left alone.
    /// </summary>
    [HarmonyPatch(typeof(Cart), "CanCheckout")]
    public static class CartCanCheckoutPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Cart __instance, ref bool __result, ref string reason)
        {
            if (!ShopPaymentIntegration.EnableBankPayments)
                return;

            var total = __instance.GetPriceSum();
            var bankAccount = ShopPaymentIntegration.GetPaymentAccount();

            if (!__result && reason != null)
            {
                // The match is case-sensitive on the game's reason text; a funds refusal worded
                // differently would pass through unchanged.
                if (reason.Contains("Insufficient") || reason.Contains("funds"))
                {
                    if (bankAccount == null)
                    {
                        reason = "No valid bank acct. Game Funds/Paper Trading blocked. Select real account in DAB.";
                        return;
                    }

                    // For example, with a total of 120 and a balance of 150 the checkout is
                    // allowed; with a balance of 100 the reason reads "Need $120.00 (have
                    // $100.00)".
                    if (bankAccount.Balance >= total)
                    {
                        __result = true;
                        reason = string.Empty;
                    }
                    else
                    {
                        reason = $"Insufficient bank balance. Need ${total:N2} (have ${bankAccount.Balance:N2}). Deposit via DAB.";
                    }
                    return;
                }
            }

            // This also runs after a refusal that was not about funds, but it only acts when the
            // result is true.
            if (__result)
            {
                if (bankAccount == null)
                {
                    __result = false;
                    reason = "No bank payment account selected. Set one in DAB settings.";
                    return;
                }

                if (bankAccount.Balance < total)
                {
                    __result = false;
                    reason = $"Insufficient bank balance. Need ${total:N2} (have ${bankAccount.Balance:N2}). Deposit via DAB.";
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Returning false from the prefix skips the game's CreateOnlineTransaction. Only negative unit
    /// amounts, which are spending, are intercepted.
    /// </summary>
    [HarmonyPatch(typeof(MoneyManager), "CreateOnlineTransaction")]
    public static class OnlineTransactionPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(string _transaction_Name, float _unit_Amount, float _quantity)
        {
            if (!ShopPaymentIntegration.EnableBankPayments || _unit_Amount >= 0f || ShopPaymentIntegration.BypassPaymentIntercept)
                return true;

            // The charge is the absolute value of unit amount times quantity; for example, -25
            // times 3 gives 75.
            float totalCost = Math.Abs(_unit_Amount * _quantity);
            var bankAccount = ShopPaymentIntegration.GetPaymentAccount();

            // With no usable account or too little balance, the purchase is stopped with an alert
            // and no money moves on either side.
            if (bankAccount == null)
            {
                BankContact.NotifyPurchaseAlert(
                    $"? Purchase Blocked\n{_transaction_Name}\n${totalCost:N2}\n\nNo payment account selected.");
                return false;
            }

            if (bankAccount.Balance < totalCost)
            {
                BankContact.NotifyPurchaseAlert(
                    $"? Insufficient Funds\n{_transaction_Name}\n${totalCost:N2}\nAvailable: ${bankAccount.Balance:N2}");
                return false;
            }

            // Capture context if not set
            var ctx = ShopPaymentIntegration.PeekPendingContext();
            if (ctx == null)
            {
                ShopPaymentIntegration.SetPendingContext(new ShopPaymentIntegration.PurchaseContext
                {
                    PaymentMethod = "Online",
                    Summary = _transaction_Name ?? "Online Purchase"
                });
            }
            else
            {
                // If the Cart.Buy patch already set it, update payment method
                if (string.IsNullOrEmpty(ctx.PaymentMethod))
                    ctx.PaymentMethod = "Online";
            }

            // On success the game's own transaction is skipped so the cost is not charged twice.
            // If the withdrawal fails, the game charges it normally.
            if (ShopPaymentIntegration.ProcessPurchase(totalCost, _transaction_Name ?? "Purchase"))
                return false;

            return true;
        }
    }

    /// <summary>
    /// Intercepts negative cash balance changes. Every intercepted change ends with the game's
    /// method skipped, whether or not the bank withdrawal succeeds.
    /// </summary>
    [HarmonyPatch(typeof(MoneyManager), "ChangeCashBalance")]
    public static class CashBalancePatch
    {
        [HarmonyPrefix]
        public static bool Prefix(ref float change)
        {
            if (!ShopPaymentIntegration.EnableBankPayments || change >= 0f || ShopPaymentIntegration.BypassPaymentIntercept)
                return true;

            // For example, a change of -40 becomes a withdrawal of 40.
            float totalCost = Math.Abs(change);
            var bankAccount = ShopPaymentIntegration.GetPaymentAccount();

            if (bankAccount == null)
            {
                BankContact.NotifyPurchaseAlert(
                    $"? Cash Purchase Blocked\n${totalCost:N2}\n\nNo payment account selected.");
                return false;
            }

            if (bankAccount.Balance < totalCost)
            {
                BankContact.NotifyPurchaseAlert(
                    $"? Insufficient Funds\n${totalCost:N2}\nAvailable: ${bankAccount.Balance:N2}");
                return false;
            }

            // Capture context if not set
            var ctx = ShopPaymentIntegration.PeekPendingContext();
            // With no context from Cart.Buy or an employee hire, the withdrawal is labelled as a
            // generic cash purchase.
            if (ctx == null)
            {
                ShopPaymentIntegration.SetPendingContext(new ShopPaymentIntegration.PurchaseContext
                {
                    PaymentMethod = "Cash",
                    Summary = "Cash Purchase"
                });
            }
            else
            {
                if (string.IsNullOrEmpty(ctx.PaymentMethod))
                    ctx.PaymentMethod = "Cash";
            }

            if (ShopPaymentIntegration.ProcessPurchase(totalCost, "Cash Purchase"))
            {
                // The ref argument is zeroed as well, so anything reading it after this prefix
                // sees no cash change.
                change = 0f;
                return false;
            }

            // Fallback: block the native transaction entirely to prevent the shop
            // from removing items without bank deposit
            return false;
        }
    }

    // Captures detailed shop info before purchase processing
    [HarmonyPatch(typeof(Cart), "Buy")]
    public static class CartBuyPatch
    {
        /// <summary>
        /// Builds the context before Buy runs, so a ProcessPurchase call that follows can label the
        /// withdrawal with shop and item details. Each game property read is wrapped in its own
        /// try, so one failing read leaves a default value instead of dropping the whole context.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(Cart __instance)
        {
            try
            {
                if (!ShopPaymentIntegration.EnableBankPayments) return;

                var ctx = new ShopPaymentIntegration.PurchaseContext();

                // Get shop info
                var shop = __instance.Shop;
                if (shop != null)
                {
                    try { ctx.ShopName = shop.ShopName ?? ""; } catch { ctx.ShopName = ""; }
                    try { ctx.ShopCode = shop.ShopCode ?? ""; } catch { ctx.ShopCode = ""; }
                }

                // Get cart contents - iterate the dictionary
                var dict = __instance.cartDictionary;
                if (dict != null && dict.Count > 0)
                {
                    var itemNames = new System.Collections.Generic.List<string>();
                    int totalItems = 0;

                    foreach (var kvp in dict)
                    {
                        var listing = kvp.Key;
                        int qty = kvp.Value;
                        // Null listings and non-positive quantities are skipped and do not count
                        // toward TotalItems.
                        if (listing == null || qty <= 0) continue;

                        totalItems += qty;

                        // Get item name from listing
                        string itemName = "Unknown Item";
                        float unitPrice = 0f;

                        try
                        {
                            var item = listing.Item;
                            if (item != null)
                            {
                                var name = item.Name;
                                if (!string.IsNullOrEmpty(name)) itemName = name;
                            }
                        }
                        catch { }

                        // Fallback: try to get name from the listing object directly
                        if (itemName == "Unknown Item")
                        {
                            try
                            {
                                string lname = listing.name;
                                if (!string.IsNullOrEmpty(lname)) itemName = lname;
                            }
                            catch { }
                        }

                        try { unitPrice = listing.Price; } catch { }

                        // Each line reads as "Item x2 @ $3.50", which matches the pipe-split
                        // layout used by the purchase notification.
                        string itemLine = $"{itemName} x{qty} @ ${unitPrice:N2}";
                        itemNames.Add(itemLine);
                    }

                    ctx.ItemsList = string.Join("|", itemNames);
                    ctx.TotalItems = totalItems;

                    // Create readable summary
                    string shopDisplay = !string.IsNullOrEmpty(ctx.ShopName) ? ctx.ShopName : "Shop";
                    // One line becomes the summary as is; two or three lines are joined with
                    // commas; four or more lines show the unit count instead. For example, four
                    // listings with quantities 1, 1, 2 and 3 give "Shop: 7 items".
                    if (itemNames.Count == 1)
                        ctx.Summary = $"{shopDisplay}: {itemNames[0]}";
                    else if (itemNames.Count <= 3)
                        ctx.Summary = $"{shopDisplay}: {string.Join(", ", itemNames)}";
                    else
                        ctx.Summary = $"{shopDisplay}: {totalItems} items";
                }
                else
                {
                    // Fallback summary when dictionary is empty or unavailable
                    string shopDisplay = !string.IsNullOrEmpty(ctx.ShopName) ? ctx.ShopName : "Shop";
                    ctx.Summary = $"{shopDisplay} Purchase";
                }

                // Recorded for the log; the amount actually charged comes from the intercepted
                // transaction.
                ctx.TotalCost = __instance.GetPriceSum();

                ShopPaymentIntegration.SetPendingContext(ctx);
                DabLogger.Info(DabLogger.LogModule.SHOP, $"Cart purchase captured: {ctx.Summary} (${ctx.TotalCost:N2}) - {ctx.TotalItems} item(s) from {ctx.ShopName}");
            }
            catch (System.Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.SHOP, $"Failed to capture cart details: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Empty postfix; it leaves the choice result unchanged.
    /// </summary>
    [HarmonyPatch(typeof(Il2CppScheduleOne.Dialogue.DialogueController_Employee), "CheckChoice")]
    public static class EmployeeCheckChoicePatch
    {
        [HarmonyPostfix]
        public static void Postfix(Il2CppScheduleOne.Dialogue.DialogueController_Employee __instance, string choiceLabel, ref bool __result, ref string invalidReason)
        {
            // Silent: no per-frame logging
        }
    }

    // Captures employee hire details when a deal is accepted
    [HarmonyPatch(typeof(Il2CppScheduleOne.Dialogue.DialogueController_Employee), "ChoiceCallback")]
    public static class EmployeeChoiceCallbackPatch
    {
        /// <summary>
        /// Acts only on choice labels containing "DEAL", ignoring case, and records the hire as a
        /// pending context for the withdrawal that follows.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(Il2CppScheduleOne.Dialogue.DialogueController_Employee __instance, string choiceLabel)
        {
            try
            {
                if (!ShopPaymentIntegration.EnableBankPayments) return;
                if (string.IsNullOrEmpty(choiceLabel)) return;

                if (!choiceLabel.ToUpperInvariant().Contains("DEAL")) return;

                // Try to gather signing fee from the Employee instance if available
                string employeeName = "Employee";
                string empType = "";
                float signingFee = 0f;
                float dailyWage = 0f;

                try
                {
                    // Any failed cast or read keeps the defaults, so the record can say "Employee"
                    // with a fee of 0.
                    var npc = __instance.TryCast<Il2CppScheduleOne.Dialogue.DialogueController>()?.npc;
                    if (npc != null)
                    {
                        var employee = npc.TryCast<Il2CppScheduleOne.Employees.Employee>();
                        if (employee != null)
                        {
                            signingFee = employee.SigningFee;
                            dailyWage = employee.DailyWage;
                            try { empType = employee.EmployeeType.ToString(); } catch { }
                        }
                        try
                        {
                            var fn = npc.FirstName ?? "";
                            var ln = npc.LastName ?? "";
                            var full = (fn + " " + ln).Trim();
                            if (!string.IsNullOrEmpty(full)) employeeName = full;
                        } catch { }
                    }
                }
                catch { }

                // Marked as Cash, so the cash intercept keeps this payment method instead of
                // filling in its own. The item list always has the signing fee line; the type and
                // wage lines are added only when they are known.
                var ctx = new ShopPaymentIntegration.PurchaseContext();
                ctx.ShopName = "Employee Hire";
                ctx.ShopCode = "EMPLOYEE";
                var items = new System.Collections.Generic.List<string>();
                items.Add($"Signing Fee x1 @ ${signingFee:N2}");
                if (!string.IsNullOrEmpty(empType)) items.Add($"Type: {empType}");
                if (dailyWage > 0f) items.Add($"Daily Wage: ${dailyWage:N2}");
                ctx.ItemsList = string.Join("|", items);
                ctx.TotalItems = 1;
                ctx.PaymentMethod = "Cash";
                ctx.TotalCost = signingFee;
                string typeStr = !string.IsNullOrEmpty(empType) ? $" ({empType})" : "";
                // With nothing readable, this gives "Hired Employee — Signing Fee $0.00".
                ctx.Summary = $"Hired {employeeName}{typeStr} — Signing Fee ${signingFee:N2}";

                ShopPaymentIntegration.SetPendingContext(ctx);
                DabLogger.Info(DabLogger.LogModule.SHOP, $"Employee hire captured: {ctx.Summary}, Daily Wage: ${dailyWage:N2}");
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.SHOP, $"EmployeeChoiceCallbackPatch error: {ex.Message}");
            }
        }
    }
}

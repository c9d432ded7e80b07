/*
 * Formats money amounts as dollar strings and reads, removes or adds the game's cash and online
 * balances through its MoneyManager. Every balance operation first finds the manager with
 * GetMoneyManager, which tries a static Instance property and then a scene search. TryGet reads
 * balances by trying several member names through reflection, while TrySpend and TryDeposit call
 * the manager directly. The spend and deposit methods set
 * ShopPaymentIntegration.BypassPaymentIntercept for the length of the call and always clear it on
 * exit, so a mod-driven balance change is kept apart from ordinary shop payments.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Globalization;
using Il2CppScheduleOne.Money;
using UnityEngine;

namespace DradeNor
{
    public static class GameBalances
    {
        /// <summary>
        /// Rounds to a whole number, then adds invariant thousands separators, so 1234.6f gives
        /// "$1,235". Math.Round rounds midpoints to even, so 2.5f gives "$2". A negative amount
        /// keeps its sign after the symbol, as in "$-50".
        /// </summary>
        public static string Format(float amount)
        {
            return "$" + Math.Round(amount).ToString("N0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Wraps the plain Format result in a green rich-text color tag for UI text that parses
        /// such tags.
        /// </summary>
        public static string FormatRich(float amount)
        {
            return "<color=#21d463>" + Format(amount) + "</color>";
        }

        /// <summary>
        /// Both outputs are zeroed first, so callers get 0 on every failure path. The method
        /// returns true whenever the manager exists, even if no listed member name matched and a
        /// balance silently stays 0. A conversion error inside ReadFloat is caught here and turns
        /// into false.
        /// </summary>
        public static bool TryGet(out float cash, out float card)
        {
            cash = 0f;
            card = 0f;

            try
            {
                var manager = GetMoneyManager();
                if (manager == null)
                    return false;

                cash = ReadFloat(manager, "cashBalance", "CashBalance", "cash", "Cash");
                // Names are tried in order and the first one that exists with a non-null value
                // wins, so onlineBalance takes priority over the card and bank spellings.
                card = ReadFloat(manager, "onlineBalance", "cardBalance", "bankBalance", "OnlineBalance", "CardBalance", "BankBalance");
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// An amount of zero or less counts as success without touching the manager. Cash spends
        /// are checked against the balance afterwards, but card spends are not.
        /// </summary>
        public static bool TrySpend(float amount, FundingSource source, string reason)
        {
            if (amount <= 0f)
                return true;

            // Bank withdraw/send/categories should not trip cash interception.
            ShopPaymentIntegration.BypassPaymentIntercept = true;
            // The flag is set before this try and cleared in the finally block, so every return
            // and exception path resets it. It is set to false rather than restored to an earlier
            // value.
            try
            {
                var manager = GetMoneyManager();
                if (manager == null)
                {
                    DabLogger.Minor(DabLogger.LogModule.BANK, "TrySpend: MoneyManager is null!", null);
                    return false;
                }

                if (source == FundingSource.Cash)
                {
                    float cashBefore = manager.cashBalance;

                    // The check happens before any change, so a failed check leaves the balance
                    // untouched.
                    if (cashBefore < amount)
                    {
                        DabLogger.Info(DabLogger.LogModule.BANK, $"TrySpend: Insufficient cash. Have={cashBefore}, Need={amount}", null);
                        return false;
                    }

                    // Use explicit overload (amount, networkSync, logTransaction)
                    manager.ChangeCashBalance(-amount, true, true);

                    float cashAfter = manager.cashBalance;
                    DabLogger.Info(DabLogger.LogModule.BANK, $"TrySpend CASH: before={cashBefore}, after={cashAfter}, expected={cashBefore - amount}", null);

                    // Verify spend
                    if (Math.Abs(cashAfter - (cashBefore - amount)) > 1f)
                    {
                        DabLogger.Minor(DabLogger.LogModule.BANK, "TrySpend CASH verification FAILED! Balance did not change as expected.", null);
                        return false;
                    }
                    return true;
                }
                else
                {
                    // This reads onlineBalance directly, whereas TryGet reads the online balance
                    // through reflection by name.
                    float cardBefore = manager.onlineBalance;
                    if (cardBefore < amount)
                    {
                        DabLogger.Info(DabLogger.LogModule.BANK, $"TrySpend: Insufficient card. Have={cardBefore}, Need={amount}", null);
                        return false;
                    }

                    // A null reason falls back to a default label, and the amount is passed
                    // negated so the transaction removes money.
                    manager.CreateOnlineTransaction(
                        reason ?? "Bank Deposit",
                        -amount,
                        1f,
                        null
                    );
                    // NOTE: CreateOnlineTransaction is async - balance updates on network round-trip.
                    DabLogger.Info(DabLogger.LogModule.BANK, $"TrySpend CARD: before={cardBefore}, deducting={amount} (async, skipping verification)", null);
                    return true;
                }
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.BANK, "TrySpend failed: " + ex.Message, null);
                return false;
            }
            finally
            {
                ShopPaymentIntegration.BypassPaymentIntercept = false;
            }
        }

        /// <summary>
        /// This mirrors TrySpend with the signs reversed. Cash gets the same 1-unit verification,
        /// while online deposits have no balance check, because adding money cannot overdraw.
        /// </summary>
        public static bool TryDeposit(float amount, FundingSource source, string reason)
        {
            if (amount <= 0f)
                return true;

            ShopPaymentIntegration.BypassPaymentIntercept = true;
            try
            {
                var manager = GetMoneyManager();
                if (manager == null)
                {
                    DabLogger.Minor(DabLogger.LogModule.BANK, "TryDeposit: MoneyManager is null!", null);
                    return false;
                }

                if (source == FundingSource.Cash)
                {
                    float cashBefore = manager.cashBalance;
                    // Use explicit overload (amount, networkSync, logTransaction)
                    manager.ChangeCashBalance(amount, true, true);
                    float cashAfter = manager.cashBalance;
                    DabLogger.Info(DabLogger.LogModule.BANK, $"TryDeposit CASH: before={cashBefore}, after={cashAfter}, expected={cashBefore + amount}", null);

                    // Verify deposit  
                    if (Math.Abs(cashAfter - (cashBefore + amount)) > 1f)
                    {
                        DabLogger.Minor(DabLogger.LogModule.BANK, "TryDeposit CASH verification FAILED! Balance did not change as expected.", null);
                        return false;
                    }
                    return true;
                }

                // Only non-cash sources reach this point, because the cash branch always returns.
                float cardBefore = manager.onlineBalance;
                manager.CreateOnlineTransaction(
                    reason ?? "Bank Withdrawal",
                    amount,
                    1f,
                    null
                );
                // NOTE: CreateOnlineTransaction is async - balance updates on network round-trip.
                DabLogger.Info(DabLogger.LogModule.BANK, $"TryDeposit CARD: before={cardBefore}, adding={amount} (async, skipping verification)", null);
                return true;
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.BANK, "TryDeposit failed: " + ex.Message, null);
                return false;
            }
            finally
            {
                ShopPaymentIntegration.BypassPaymentIntercept = false;
            }
        }


        /// <summary>
        /// The static Instance property is looked up by reflection, and a scene-wide
        /// FindObjectOfType search runs only when that property is missing or yields no
        /// MoneyManager. Any exception becomes null, which every caller treats as failure.
        /// </summary>
        private static MoneyManager GetMoneyManager()
        {
            try
            {
                var instanceProp = typeof(MoneyManager).GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
                if (instanceProp != null)
                {
                    var managerObj = instanceProp.GetValue(null, null);
                    var manager = managerObj as MoneyManager;
                    if (manager != null) return manager;
                }
                return UnityEngine.Object.FindObjectOfType<MoneyManager>();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// For each name, a public or non-public instance property is tried first, then a field of
        /// the same name. A member that exists but holds null falls through to the next candidate,
        /// and 0 is returned when nothing matches. Convert.ToSingle can throw for a non-numeric
        /// member value, so callers must catch.
        /// </summary>
        private static float ReadFloat(object obj, params string[] names)
        {
            if (obj == null)
                return 0f;

            var type = obj.GetType();
            foreach (var name in names)
            {
                var prop = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (prop != null)
                {
                    var value = prop.GetValue(obj, null);
                    if (value != null)
                        return Convert.ToSingle(value, CultureInfo.InvariantCulture);
                }

                var field = type.GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (field != null)
                {
                    var value = field.GetValue(obj);
                    if (value != null)
                        return Convert.ToSingle(value, CultureInfo.InvariantCulture);
                }
            }
            return 0f;
        }

        /// <summary>
        /// Method names are compared case-insensitively, and all overloads of a name are tried
        /// before the next name. A single float parameter gets only the amount, and two parameters
        /// starting with a float get the amount plus the reason, with null turned into an empty
        /// string. Any overload that throws, including one that rejects those arguments, is skipped
        /// by the catch. The first invocation that succeeds decides the result.
        /// </summary>
        private static bool InvokeFirstMatch(object obj, string[] methodNames, float amount, string reason)
        {
            var type = obj.GetType();
            foreach (var name in methodNames)
            {
                var methods = type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                    .Where(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase))
                    .ToArray();

                foreach (var method in methods)
                {
                    try
                    {
                        var ps = method.GetParameters();
                        object ret = null;
                        if (ps.Length == 1 && ps[0].ParameterType == typeof(float))
                        {
                            ret = method.Invoke(obj, new object[] { amount });
                        }
                        else if (ps.Length == 2 && ps[0].ParameterType == typeof(float) && ps[1].ParameterType == typeof(string))
                        {
                            ret = method.Invoke(obj, new object[] { amount, reason ?? "" });
                        }
                        else if (ps.Length == 2 && ps[0].ParameterType == typeof(float))
                        {
                            ret = method.Invoke(obj, new object[] { amount, reason ?? "" });
                        }
                        else
                        {
                            continue;
                        }

                        // A bool return is passed through as the result, while any other return
                        // type counts as success once the invocation did not throw.
                        if (method.ReturnType == typeof(bool))
                            return (bool)ret;
                        return true;
                    }
                    catch
                    {
                        // Try next overload.
                    }
                }
            }
            return false;
        }
    }
}

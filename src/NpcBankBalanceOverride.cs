/*
 * Makes NPC dialogue purchases, hires and slot bets depend on the selected bank payment account
 * rather than on cash alone, using Harmony patches on the game's dialogue and casino methods. Each
 * CheckChoice postfix works out the cost of the choice where it can, or passes -1 when it cannot.
 * It then hands the game's verdict to NpcBankBalanceOverride.Override, which may flip that verdict
 * either way based on the account balance. Each ChoiceCallback prefix records a PurchaseContext
 * through ShopPaymentIntegration.SetPendingContext before the game's callback runs. The vehicle
 * and slot machine patches can also stop the game's own method by returning false. Every patch
 * first checks ShopPaymentIntegration.EnableBankPayments and leaves the game untouched when it is
 * off.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Money;

namespace DradeNor;

/// <summary>
/// Shared decision logic that all the CheckChoice postfixes below call, so the balance rules live
/// in one place.
/// </summary>
public static class NpcBankBalanceOverride
{
    /// <summary>
    /// Rewrites a CheckChoice verdict in place: result is the game's allow flag and invalidReason
    /// is the text shown when it is false. A knownCost of zero or below means the caller found no
    /// price, which loosens the check on the false path and skips the balance check on the true
    /// path.
    /// </summary>
    public static void Override(ref bool result, ref string invalidReason,
        string npcName, float knownCost = -1f)
    {
        try
        {
            // With bank payments off, the game's verdict and reason pass through unchanged.
            if (!ShopPaymentIntegration.EnableBankPayments) return;

            // Fetched once up front; both branches below test it for null before reading Balance.
            var bankAccount = ShopPaymentIntegration.GetPaymentAccount();

            // The game refused the choice; only a cash shortfall is overridden here, so refusals
            // for any other reason keep the game's result.
            if (!result)
            {
                if (string.IsNullOrEmpty(invalidReason)) return;
                // The match is case-insensitive on the word insufficient, so a reason such as
                // Insufficient cash qualifies, while an empty reason or one about something else
                // returns early.
                if (!invalidReason.ToLowerInvariant().Contains("insufficient")) return;
                // Without an account the choice stays refused, but the reason now points at the
                // missing account instead of at missing cash.
                if (bankAccount == null)
                {
                    invalidReason = "No bank payment account selected. Set one in DAB settings.";
                    return;
                }

                // With a known cost the balance must cover it in full. For a cost of 500, a
                // balance of 750 flips result to true, while a balance of 300 keeps it false with
                // a reason reading Need $500.00 (have $300.00).
                if (knownCost > 0)
                {
                    if (bankAccount.Balance >= knownCost)
                    {
                        result = true;
                        // Cleared so that no stale cash message remains on a choice that is now
                        // allowed.
                        invalidReason = "";
                        // Logs the cost and balance the allowed choice was checked against.
                        DabLogger.Info(DabLogger.LogModule.SHOP,
                            $"{npcName} purchase allowed via bank: " +
                            $"${knownCost:N2} from {bankAccount.FriendlyName} (bal: ${bankAccount.Balance:N2})");
                    }
                    else
                    {
                        invalidReason = $"Insufficient bank balance. Need ${knownCost:N2} " +
                            $"(have ${bankAccount.Balance:N2}). Deposit via DAB.";
                    }
                }
                else if (bankAccount.Balance > 0)
                {
                    // Cost unknown: any balance above zero counts as enough, so a balance of 0.01
                    // still allows the choice.
                    result = true;
                    invalidReason = "";
                    DabLogger.Info(DabLogger.LogModule.SHOP,
                        $"{npcName} purchase allowed via bank " +
                        $"(cost unknown, {bankAccount.FriendlyName}: ${bankAccount.Balance:N2})");
                }
                else
                {
                    // Reached for a zero or negative balance with no known cost; result stays
                    // false.
                    invalidReason = $"Insufficient bank balance (${bankAccount.Balance:N2}). Deposit via DAB.";
                }
            }
            else
            {
                // The game allowed the choice, but with bank payments on, having no account now
                // blocks it even when cash would cover it.
                if (bankAccount == null)
                {
                    result = false;
                    invalidReason = "No bank payment account selected. Set one in DAB settings.";
                    return;
                }

                // Only a known cost can block here; with knownCost at -1 the game's allow stands
                // as long as an account exists. For example, a cost of 1200 against a balance of
                // 900 flips result to false.
                if (knownCost > 0 && bankAccount.Balance < knownCost)
                {
                    result = false;
                    invalidReason = $"Insufficient bank balance. Need ${knownCost:N2} " +
                        $"(have ${bankAccount.Balance:N2}). Deposit via DAB.";
                    DabLogger.Info(DabLogger.LogModule.SHOP,
                        $"{npcName} purchase BLOCKED: bank ${bankAccount.Balance:N2} < ${knownCost:N2}");
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure is logged at Minor level, and the patched method returns whatever result
            // and invalidReason hold at that point.
            DabLogger.Minor(DabLogger.LogModule.SHOP, $"{npcName} CheckChoice override error: {ex.Message}");
        }
    }
}

// ================ FIXER (employee hiring) ================

[HarmonyPatch(typeof(DialogueController_Fixer), nameof(DialogueController_Fixer.CheckChoice))]
public static class FixerCheckChoicePatch
{
    /// <summary>
    /// Runs after the game's CheckChoice, so __result and invalidReason already hold the game's
    /// verdict. Only the CONFIRM choice gets the signing fee as its cost; every other label passes
    /// -1, which Override treats as unknown.
    /// </summary>
    [HarmonyPostfix]
    public static void Postfix(DialogueController_Fixer __instance,
        string choiceLabel, ref bool __result, ref string invalidReason)
    {
        float knownCost = -1f;
        if (choiceLabel == "CONFIRM")
        {
            knownCost = EmployeeHiringIntegration.GetSigningFee(__instance);
        }
        NpcBankBalanceOverride.Override(ref __result, ref invalidReason, "Fixer", knownCost);
    }
}

[HarmonyPatch(typeof(DialogueController_Fixer), nameof(DialogueController_Fixer.ChoiceCallback))]
public static class FixerChoiceCallbackPatch
{
    /// <summary>
    /// Returns void, so the game's ChoiceCallback always runs afterwards. Its only job is to leave
    /// a PurchaseContext pending for the CONFIRM choice before that callback starts.
    /// </summary>
    [HarmonyPrefix]
    public static void Prefix(DialogueController_Fixer __instance, string choiceLabel)
    {
        try
        {
            if (!ShopPaymentIntegration.EnableBankPayments) return;
            if (choiceLabel != "CONFIRM") return;

            string typeName = EmployeeHiringIntegration.GetEmployeeTypeName(__instance);
            float fee = EmployeeHiringIntegration.GetSigningFee(__instance);
            // The daily wage is only logged; it is not part of the recorded cost.
            float wage = EmployeeHiringIntegration.GetDailyWage(__instance);

            // A fee of zero or below is shown as unknown and recorded as a TotalCost of 0, so a
            // fee of -1 never becomes a negative cost.
            string feeDisp = fee > 0 ? $"${fee:N2}" : "unknown";

            ShopPaymentIntegration.SetPendingContext(new ShopPaymentIntegration.PurchaseContext
            {
                ShopName = "The Fixer",
                ShopCode = "FIXER",
                ItemsList = typeName + " Signing Fee @ " + feeDisp,
                TotalItems = 1,
                PaymentMethod = "Cash",
                TotalCost = fee > 0 ? fee : 0f,
                Summary = $"Employee Hire: {typeName} ({feeDisp})"
            });
            DabLogger.Info(DabLogger.LogModule.SHOP,
                $"Employee hire context: {typeName}, " +
                $"fee {feeDisp}, wage ${wage:N2}/day");
        }
        catch (Exception ex)
        {
            DabLogger.Minor(DabLogger.LogModule.SHOP, $"Fixer context error: {ex.Message}");
        }
    }
}

// ================ DEALER ================

[HarmonyPatch(typeof(DialogueController_Dealer), nameof(DialogueController_Dealer.CheckChoice))]
public static class DealerCheckChoicePatch
{
    /// <summary>
    /// Unlike the Fixer patch, this one ignores the choice label, so the dealer's SigningFee
    /// becomes the known cost for every choice that CheckChoice is asked about.
    /// </summary>
    [HarmonyPostfix]
    public static void Postfix(DialogueController_Dealer __instance,
        ref bool __result, ref string invalidReason)
    {
        float knownCost = -1f;
        try
        {
            var dealer = __instance.Dealer;
            // If Dealer is null or reading it throws, knownCost stays -1 and Override falls back
            // to its cost-unknown rules.
            if (dealer != null) knownCost = dealer.SigningFee;
        }
        catch { }

        NpcBankBalanceOverride.Override(ref __result, ref invalidReason, "Dealer", knownCost);
    }
}

[HarmonyPatch(typeof(DialogueController_Dealer), nameof(DialogueController_Dealer.ChoiceCallback))]
public static class DealerChoiceCallbackPatch
{
    /// <summary>
    /// Records the hire for the CONFIRM choice only. A missing dealer leaves cost at 0 and the name
    /// at Dealer, so a context is still set, with a zero fee.
    /// </summary>
    [HarmonyPrefix]
    public static void Prefix(DialogueController_Dealer __instance, string choiceLabel)
    {
        try
        {
            if (!ShopPaymentIntegration.EnableBankPayments) return;
            if (choiceLabel != "CONFIRM") return;

            float cost = 0f;
            string dealerName = "Dealer";
            try
            {
                var dealer = __instance.Dealer;
                if (dealer != null)
                {
                    cost = dealer.SigningFee;
                    // name has its own try block, so a failure there keeps the fee that was
                    // already read.
                    try { dealerName = dealer.name ?? "Dealer"; } catch { }
                }
            }
            catch { }

            ShopPaymentIntegration.SetPendingContext(new ShopPaymentIntegration.PurchaseContext
            {
                ShopName = "Dealer Recruitment",
                ShopCode = "DEALER",
                ItemsList = $"Dealer Signing Fee @ ${cost:N2}",
                TotalItems = 1,
                PaymentMethod = "Cash",
                TotalCost = cost,
                Summary = $"Dealer Hire: {dealerName} (${cost:N2})"
            });
            DabLogger.Info(DabLogger.LogModule.SHOP, $"Dealer hire context: {dealerName}, fee ${cost:N2}");
        }
        catch (Exception ex)
        {
            DabLogger.Minor(DabLogger.LogModule.SHOP, $"Dealer context error: {ex.Message}");
        }
    }
}

// ================ ARMS DEALER ================

[HarmonyPatch(typeof(DialogueController_ArmsDealer), nameof(DialogueController_ArmsDealer.CheckChoice))]
public static class ArmsDealerCheckChoicePatch
{
    /// <summary>
    /// For CONFIRM the cost comes from chosenWeapon; any other label is treated as a weapon name
    /// and looked up in allWeapons.
    /// </summary>
    [HarmonyPostfix]
    public static void Postfix(DialogueController_ArmsDealer __instance,
        string choiceLabel, ref bool __result, ref string invalidReason)
    {
        float knownCost = -1f;
        try
        {
            if (choiceLabel == "CONFIRM")
            {
                var w = __instance.chosenWeapon;
                if (w != null) knownCost = w.Price;
            }
            else
            {
                var list = __instance.allWeapons;
                if (list != null)
                {
                    // Linear search that stops at the first weapon whose Name equals the label
                    // exactly; a label that matches no weapon leaves knownCost at -1.
                    foreach (var w in list)
                    {
                        if (w != null && w.Name == choiceLabel)
                        {
                            knownCost = w.Price;
                            break;
                        }
                    }
                }
            }
        }
        catch { }

        NpcBankBalanceOverride.Override(ref __result, ref invalidReason, "ArmsDealer", knownCost);
    }
}

[HarmonyPatch(typeof(DialogueController_ArmsDealer), nameof(DialogueController_ArmsDealer.ChoiceCallback))]
public static class ArmsDealerChoiceCallbackPatch
{
    /// <summary>
    /// Returns void, so the game's ChoiceCallback always runs. With no chosenWeapon on CONFIRM, no
    /// context is recorded at all, unlike the Dealer and Jen patches, which record a zero-cost
    /// context.
    /// </summary>
    [HarmonyPrefix]
    public static void Prefix(DialogueController_ArmsDealer __instance, string choiceLabel)
    {
        try
        {
            if (!ShopPaymentIntegration.EnableBankPayments) return;
            if (choiceLabel != "CONFIRM") return;

            var weapon = __instance.chosenWeapon;
            if (weapon == null) return;

            string wName = "Weapon";
            float price = 0f;
            // Name and Price are read in separate try blocks, so a failed name read still records
            // the real price, and the reverse.
            try { wName = weapon.Name ?? "Weapon"; } catch { }
            try { price = weapon.Price; } catch { }

            ShopPaymentIntegration.SetPendingContext(new ShopPaymentIntegration.PurchaseContext
            {
                ShopName = "Arms Dealer",
                ShopCode = "ARMSDEALER",
                ItemsList = $"{wName} x1 @ ${price:N2}",
                TotalItems = 1,
                PaymentMethod = "Cash",
                TotalCost = price,
                Summary = $"Arms Dealer: {wName} (${price:N2})"
            });
            DabLogger.Info(DabLogger.LogModule.SHOP, $"Arms dealer context: {wName}, ${price:N2}");
        }
        catch (Exception ex)
        {
            DabLogger.Minor(DabLogger.LogModule.SHOP, $"ArmsDealer context error: {ex.Message}");
        }
    }
}

// ================ SAM ================

[HarmonyPatch(typeof(DialogueController_Sam), nameof(DialogueController_Sam.CheckChoice))]
public static class SamCheckChoicePatch
{
    /// <summary>
    /// Sam's cost is a fixed 10000 instead of a value read from the instance. Every choice checked
    /// for Sam therefore needs a balance of at least 10000 to pass an insufficient-funds refusal,
    /// and is blocked when the game allows it but the balance is lower.
    /// </summary>
    [HarmonyPostfix]
    public static void Postfix(ref bool __result, ref string invalidReason)
    {
        NpcBankBalanceOverride.Override(ref __result, ref invalidReason, "Sam", 10000f);
    }
}

[HarmonyPatch(typeof(DialogueController_Sam), nameof(DialogueController_Sam.ChoiceCallback))]
public static class SamChoiceCallbackPatch
{
    /// <summary>
    /// Takes only the label, because the context here uses fixed values matching the 10000 passed
    /// in the postfix above; the confirming label is CONFIRM_DIG rather than CONFIRM.
    /// </summary>
    [HarmonyPrefix]
    public static void Prefix(string choiceLabel)
    {
        try
        {
            if (!ShopPaymentIntegration.EnableBankPayments) return;
            if (choiceLabel != "CONFIRM_DIG") return;

            ShopPaymentIntegration.SetPendingContext(new ShopPaymentIntegration.PurchaseContext
            {
                ShopName = "Sam's Tunnels",
                ShopCode = "SAM",
                ItemsList = "Tunnel Dig x1 @ $10,000.00",
                TotalItems = 1,
                PaymentMethod = "Cash",
                TotalCost = 10000f,
                Summary = $"Sam: Tunnel Dig ($10,000.00)"
            });
        }
        catch (Exception ex)
        {
            DabLogger.Minor(DabLogger.LogModule.SHOP, $"Sam context error: {ex.Message}");
        }
    }
}

// ================ JEN ================

[HarmonyPatch(typeof(DialogueController_Jen), nameof(DialogueController_Jen.CheckChoice))]
public static class JenCheckChoicePatch
{
    /// <summary>
    /// The key item's BasePurchasePrice is the known cost for every choice, whatever the label.
    /// </summary>
    [HarmonyPostfix]
    public static void Postfix(DialogueController_Jen __instance,
        ref bool __result, ref string invalidReason)
    {
        float knownCost = -1f;
        try
        {
            var keyItem = __instance.KeyItem;
            if (keyItem != null) knownCost = keyItem.BasePurchasePrice;
        }
        catch { }

        NpcBankBalanceOverride.Override(ref __result, ref invalidReason, "Jen", knownCost);
    }
}

[HarmonyPatch(typeof(DialogueController_Jen), nameof(DialogueController_Jen.ChoiceCallback))]
public static class JenChoiceCallbackPatch
{
    [HarmonyPrefix]
    public static void Prefix(DialogueController_Jen __instance, string choiceLabel)
    {
        try
        {
            if (!ShopPaymentIntegration.EnableBankPayments) return;
            // Jen's confirming label is CHOICE_CONFIRM, not CONFIRM; other labels record nothing.
            if (choiceLabel != "CHOICE_CONFIRM") return;

            float price = 0f;
            // Used when KeyItem is missing or its Name is null; when KeyItem is missing, price
            // also stays 0.
            string keyName = "Sewer Key";
            try
            {
                var keyItem = __instance.KeyItem;
                if (keyItem != null)
                {
                    price = keyItem.BasePurchasePrice;
                    try { keyName = keyItem.Name ?? "Sewer Key"; } catch { }
                }
            }
            catch { }

            ShopPaymentIntegration.SetPendingContext(new ShopPaymentIntegration.PurchaseContext
            {
                ShopName = "Jen",
                ShopCode = "JEN",
                ItemsList = $"{keyName} x1 @ ${price:N2}",
                TotalItems = 1,
                PaymentMethod = "Cash",
                TotalCost = price,
                Summary = $"Jen: {keyName} (${price:N2})"
            });
        }
        catch (Exception ex)
        {
            DabLogger.Minor(DabLogger.LogModule.SHOP, $"Jen context error: {ex.Message}");
        }
    }
}

// ================ MING ================

[HarmonyPatch(typeof(DialogueController_Ming), nameof(DialogueController_Ming.CheckChoice))]
public static class MingCheckChoicePatch
{
    [HarmonyPostfix]
    public static void Postfix(DialogueController_Ming __instance,
        ref bool __result, ref string invalidReason)
    {
        float knownCost = -1f;
        // The price is read straight off the controller for every choice; a throw leaves -1 for
        // Override.
        try { knownCost = __instance.Price; } catch { }

        NpcBankBalanceOverride.Override(ref __result, ref invalidReason, "Ming", knownCost);
    }
}

[HarmonyPatch(typeof(DialogueController_Ming), nameof(DialogueController_Ming.ChoiceCallback))]
public static class MingChoiceCallbackPatch
{
    [HarmonyPrefix]
    public static void Prefix(DialogueController_Ming __instance, string choiceLabel)
    {
        try
        {
            if (!ShopPaymentIntegration.EnableBankPayments) return;
            // Same CHOICE_CONFIRM label as Jen.
            if (choiceLabel != "CHOICE_CONFIRM") return;

            float price = 0f;
            try { price = __instance.Price; } catch { }

            ShopPaymentIntegration.SetPendingContext(new ShopPaymentIntegration.PurchaseContext
            {
                ShopName = "Ming",
                ShopCode = "MING",
                ItemsList = $"Property Purchase @ ${price:N2}",
                TotalItems = 1,
                PaymentMethod = "Cash",
                TotalCost = price,
                Summary = $"Ming: Room Purchase (${price:N2})"
            });
        }
        catch (Exception ex)
        {
            DabLogger.Minor(DabLogger.LogModule.SHOP, $"Ming context error: {ex.Message}");
        }
    }
}

// ================ SKATEBOARD SELLER ================

[HarmonyPatch(typeof(DialogueController_SkateboardSeller), nameof(DialogueController_SkateboardSeller.CheckChoice))]
public static class SkateboardSellerCheckChoicePatch
{
    /// <summary>
    /// Same lookup pattern as the arms dealer: the confirmed option is read from the field
    /// chosenWeapon, and other labels are matched by Name against Options.
    /// </summary>
    [HarmonyPostfix]
    public static void Postfix(DialogueController_SkateboardSeller __instance,
        string choiceLabel, ref bool __result, ref string invalidReason)
    {
        float knownCost = -1f;
        try
        {
            if (choiceLabel == "CONFIRM")
            {
                var s = __instance.chosenWeapon;
                if (s != null) knownCost = s.Price;
            }
            else
            {
                var list = __instance.Options;
                if (list != null)
                {
                    foreach (var o in list)
                    {
                        if (o != null && o.Name == choiceLabel)
                        {
                            knownCost = o.Price;
                            break;
                        }
                    }
                }
            }
        }
        catch { }

        NpcBankBalanceOverride.Override(ref __result, ref invalidReason, "SkateboardSeller", knownCost);
    }
}

[HarmonyPatch(typeof(DialogueController_SkateboardSeller), nameof(DialogueController_SkateboardSeller.ChoiceCallback))]
public static class SkateboardSellerChoiceCallbackPatch
{
    /// <summary>
    /// Returns without a context when no option is chosen; a missing Name falls back to Skateboard.
    /// </summary>
    [HarmonyPrefix]
    public static void Prefix(DialogueController_SkateboardSeller __instance, string choiceLabel)
    {
        try
        {
            if (!ShopPaymentIntegration.EnableBankPayments) return;
            if (choiceLabel != "CONFIRM") return;

            var opt = __instance.chosenWeapon;
            if (opt == null) return;

            string oName = "Skateboard";
            float price = 0f;
            try { oName = opt.Name ?? "Skateboard"; } catch { }
            try { price = opt.Price; } catch { }

            ShopPaymentIntegration.SetPendingContext(new ShopPaymentIntegration.PurchaseContext
            {
                ShopName = "Skate Shop",
                ShopCode = "SKATESHOP",
                ItemsList = $"{oName} x1 @ ${price:N2}",
                TotalItems = 1,
                PaymentMethod = "Cash",
                TotalCost = price,
                Summary = $"Skate Shop: {oName} (${price:N2})"
            });
            DabLogger.Info(DabLogger.LogModule.SHOP, $"Skateboard context: {oName}, ${price:N2}");
        }
        catch (Exception ex)
        {
            DabLogger.Minor(DabLogger.LogModule.SHOP, $"Skateboard context error: {ex.Message}");
        }
    }
}

// ================ VEHICLE SALESMAN ================

[HarmonyPatch(typeof(DialogueHandler_VehicleSalesman), nameof(DialogueHandler_VehicleSalesman.CheckChoice))]
public static class VehicleSalesmanCheckChoicePatch
{
    /// <summary>
    /// A cost is known only for BUY_CASH and BUY_ONLINE with a selectedVehicle; every other label
    /// passes -1.
    /// </summary>
    [HarmonyPostfix]
    public static void Postfix(DialogueHandler_VehicleSalesman __instance,
        string choiceLabel, ref bool __result, ref string invalidReason)
    {
        float knownCost = -1f;
        try
        {
            var v = __instance.selectedVehicle;
            if (v != null)
            {
                if (choiceLabel == "BUY_CASH" || choiceLabel == "BUY_ONLINE")
                    knownCost = v.price;
            }
        }
        catch { }

        NpcBankBalanceOverride.Override(ref __result, ref invalidReason, "VehicleSalesman", knownCost);
    }
}

[HarmonyPatch(typeof(DialogueHandler_VehicleSalesman), nameof(DialogueHandler_VehicleSalesman.ChoiceCallback))]
public static class VehicleSalesmanChoiceCallbackPatch
{
    /// <summary>
    /// A bool prefix: returning true lets the game's ChoiceCallback run, and false skips it. For
    /// BUY_CASH and BUY_ONLINE this patch performs the purchase itself. Every other label, a null
    /// selectedVehicle, disabled bank payments or an exception falls through to the game.
    /// </summary>
    [HarmonyPrefix]
    public static bool Prefix(DialogueHandler_VehicleSalesman __instance, string choiceLabel)
    {
        try
        {
            if (!ShopPaymentIntegration.EnableBankPayments) return true;

            var v = __instance.selectedVehicle;
            if (v == null) return true;

            if (choiceLabel == "BUY_CASH")
            {
                float vPrice = v.price;
                var bankAcc = ShopPaymentIntegration.GetPaymentAccount();
                // Checked here as well as in CheckChoice, so a blocked purchase raises an alert
                // and skips the original; for example, a price of 25000 against a balance of 18000
                // is blocked.
                if (bankAcc == null || bankAcc.Balance < vPrice)
                {
                    string reason = bankAcc == null
                        ? "No payment account selected."
                        : $"Available: ${bankAcc.Balance:N2}";
                    BankContact.NotifyPurchaseAlert(
                        $"? Vehicle Purchase Blocked\n" +
                        $"{v.vehicleName}\n" +
                        $"${vPrice:N2}\n" +
                        reason);
                    return false;
                }
                // The context is set before ProcessPurchase, so it is already in place when that
                // call runs.
                ShopPaymentIntegration.SetPendingContext(new ShopPaymentIntegration.PurchaseContext
                {
                    ShopName = "Vehicle Dealership",
                    ShopCode = "VEHICLE",
                    ItemsList = $"{v.vehicleName} x1 @ ${vPrice:N2}",
                    TotalItems = 1,
                    PaymentMethod = "Cash",
                    TotalCost = vPrice,
                    Summary = $"Vehicle: {v.vehicleName} (${vPrice:N2})"
                });
                // Only a true result plays the cash sound and spawns the vehicle; on false nothing
                // is spawned.
                if (ShopPaymentIntegration.ProcessPurchase(vPrice, "Vehicle: " + v.vehicleName))
                {
                    try
                    {
                        NetworkSingleton<MoneyManager>.Instance.PlayCashSound();
                    }
                    catch { }

                    try
                    {
                        // A spawn failure is only logged; ProcessPurchase has already returned by
                        // then and is not called again.
                        __instance.Salesman.Dealership.SpawnVehicle(v.vehicleCode);
                    }
                    catch (Exception ex2)
                    {
                        DabLogger.Minor(DabLogger.LogModule.SHOP, $"Vehicle spawn error: {ex2.Message}");
                    }
                }
                // Returns false whether or not ProcessPurchase succeeded, so the game's own
                // purchase code never runs for this label.
                return false;
            }

            // Same flow as BUY_CASH; the only difference in the context is the Online payment
            // method.
            if (choiceLabel == "BUY_ONLINE")
            {
                float vPrice = v.price;
                var bankAcc = ShopPaymentIntegration.GetPaymentAccount();
                if (bankAcc == null || bankAcc.Balance < vPrice)
                {
                    string reason = bankAcc == null
                        ? "No payment account selected."
                        : $"Available: ${bankAcc.Balance:N2}";
                    BankContact.NotifyPurchaseAlert(
                        $"? Vehicle Purchase Blocked\n" +
                        $"{v.vehicleName}\n" +
                        $"${vPrice:N2}\n" +
                        reason);
                    return false;
                }
                ShopPaymentIntegration.SetPendingContext(new ShopPaymentIntegration.PurchaseContext
                {
                    ShopName = "Vehicle Dealership",
                    ShopCode = "VEHICLE",
                    ItemsList = $"{v.vehicleName} x1 @ ${vPrice:N2}",
                    TotalItems = 1,
                    PaymentMethod = "Online",
                    TotalCost = vPrice,
                    Summary = $"Vehicle: {v.vehicleName} (${vPrice:N2})"
                });
                if (ShopPaymentIntegration.ProcessPurchase(vPrice, "Vehicle: " + v.vehicleName))
                {
                    try
                    {
                        NetworkSingleton<MoneyManager>.Instance.PlayCashSound();
                    }
                    catch { }

                    try
                    {
                        __instance.Salesman.Dealership.SpawnVehicle(v.vehicleCode);
                    }
                    catch (Exception ex2)
                    {
                        DabLogger.Minor(DabLogger.LogModule.SHOP, $"Vehicle spawn error: {ex2.Message}");
                    }
                }
                return false;
            }
        }
        catch (Exception ex)
        {
            DabLogger.Minor(DabLogger.LogModule.SHOP, $"Vehicle salesman callback error: {ex.Message}");
        }
        // Reached for unhandled labels and after a caught exception, so the game handles those
        // cases itself.
        return true;
    }
}

// ================ SLOT MACHINE ================

[HarmonyPatch(typeof(Il2CppScheduleOne.Casino.SlotMachine), nameof(Il2CppScheduleOne.Casino.SlotMachine.HandleHovered))]
public static class SlotMachineHandleHoveredPatch
{
    /// <summary>
    /// Runs after the game has set the handle's hover state and message, and may override both
    /// based on the bank account.
    /// </summary>
    [HarmonyPostfix]
    public static void Postfix(Il2CppScheduleOne.Casino.SlotMachine __instance)
    {
        try
        {
            if (!ShopPaymentIntegration.EnableBankPayments) return;
            // While the machine is spinning, the game's hover state is left alone.
            if (__instance.IsSpinning) return;

            int bet = 0;
            // currentBetAmount is tried first. If reading it throws, the bet is looked up in
            // BetAmounts by currentBetIndex, and the index is bounds-checked, so an index of 3 on
            // a three-entry array leaves bet at 0.
            try { bet = __instance.currentBetAmount; }
            catch
            {
                try
                {
                    var ba = Il2CppScheduleOne.Casino.SlotMachine.BetAmounts;
                    int bi = __instance.currentBetIndex;
                    if (ba != null && bi >= 0 && bi < ba.Length)
                        bet = ba[bi];
                }
                catch { }
            }
            // A bet of 0 covers both a real zero and a failed lookup; either way the game's state
            // stands.
            if (bet <= 0) return;

            float cash = 0f;
            // If the cash balance cannot be read, the patch returns without changing anything.
            try { cash = MoneyManager.Instance.cashBalance; } catch { return; }

            var bankAcc = ShopPaymentIntegration.GetPaymentAccount();

            // When cash covers the bet, the game's state is kept unless the bank cannot pay, so in
            // this branch the handle can only be turned invalid, never made usable.
            if (cash >= bet)
            {
                // Cash is sufficient, but DAB requires bank payment when enabled
                if (bankAcc == null)
                {
                    // Cash is enough, but with no account selected the pull is still marked
                    // invalid.
                    __instance.HandleIntObj.SetInteractableState(Il2CppScheduleOne.Interaction.InteractableObject.EInteractableState.Invalid);
                    __instance.HandleIntObj.SetMessage("No bank account selected");
                    return;
                }
                if (bankAcc.Balance < bet)
                {
                    __instance.HandleIntObj.SetInteractableState(Il2CppScheduleOne.Interaction.InteractableObject.EInteractableState.Invalid);
                    __instance.HandleIntObj.SetMessage($"Insufficient bank balance (${bankAcc.Balance:N2})");
                    return;
                }
            }
            else if (bankAcc == null)
            {
                // Cash is short and no account is selected: the handle is marked invalid with the
                // account message.
                __instance.HandleIntObj.SetInteractableState(Il2CppScheduleOne.Interaction.InteractableObject.EInteractableState.Invalid);
                __instance.HandleIntObj.SetMessage("No bank account selected");
            }
            else if (bankAcc.Balance >= bet)
            {
                // Cash is short but the bank covers the bet, so the handle is made usable; for
                // example, a bet of 50 with cash of 20 and a bank balance of 100 shows Pull
                // handle.
                __instance.HandleIntObj.SetInteractableState(Il2CppScheduleOne.Interaction.InteractableObject.EInteractableState.Default);
                __instance.HandleIntObj.SetMessage("Pull handle");
            }
            else
            {
                // Neither cash nor the bank covers the bet.
                __instance.HandleIntObj.SetInteractableState(Il2CppScheduleOne.Interaction.InteractableObject.EInteractableState.Invalid);
                __instance.HandleIntObj.SetMessage($"Insufficient bank balance (${bankAcc.Balance:N2})");
            }
        }
        catch (Exception ex)
        {
            DabLogger.Minor(DabLogger.LogModule.SHOP, $"SlotMachine hover patch error: {ex.Message}");
        }
    }
}

[HarmonyPatch(typeof(Il2CppScheduleOne.Casino.SlotMachine), nameof(Il2CppScheduleOne.Casino.SlotMachine.HandleInteracted))]
public static class SlotMachineHandleInteractedPatch
{
    /// <summary>
    /// Controls pulling the handle: returning false skips the game's HandleInteracted, and true
    /// lets the spin go ahead.
    /// </summary>
    [HarmonyPrefix]
    public static bool Prefix(Il2CppScheduleOne.Casino.SlotMachine __instance)
    {
        try
        {
            if (!ShopPaymentIntegration.EnableBankPayments) return true;

            if (__instance.IsSpinning) return true;

            int bet = 0;
            // Same two-step bet lookup as the hover patch.
            try { bet = __instance.currentBetAmount; }
            catch
            {
                try
                {
                    var ba = Il2CppScheduleOne.Casino.SlotMachine.BetAmounts;
                    int bi = __instance.currentBetIndex;
                    if (ba != null && bi >= 0 && bi < ba.Length)
                        bet = ba[bi];
                }
                catch { }
            }
            // A bet that cannot be determined lets the game's handler run without a bank check.
            if (bet <= 0) return true;

            var bankAcc = ShopPaymentIntegration.GetPaymentAccount();
            // A blocked pull raises an alert through BankContact instead of changing the handle
            // state.
            if (bankAcc == null)
            {
                BankContact.NotifyPurchaseAlert(
                    $"? Slot Machine Blocked\n" +
                    $"Bet: ${bet:N2}\n" +
                    $"No payment account selected.");
                return false;
            }
            if (bankAcc.Balance < bet)
            {
                BankContact.NotifyPurchaseAlert(
                    $"? Slot Machine Blocked\n" +
                    $"Bet: ${bet:N2}\n" +
                    $"Bank Balance: ${bankAcc.Balance:N2}");
                return false;
            }

            // The context is left pending only for a pull that passes both checks; TotalCost
            // receives the integer bet converted to float.
            ShopPaymentIntegration.SetPendingContext(new ShopPaymentIntegration.PurchaseContext
            {
                ShopName = "Casino Slots",
                ShopCode = "SLOTS",
                ItemsList = $"Slot Bet ${bet:N2}",
                TotalItems = 1,
                PaymentMethod = "Cash",
                TotalCost = bet,
                Summary = $"Slot Machine Bet: ${bet:N2}"
            });
            // Returning true runs the game's spin with the context already set.
            return true;
        }
        catch (Exception ex)
        {
            DabLogger.Minor(DabLogger.LogModule.SHOP, $"SlotMachine interact patch error: {ex.Message}");
            // On any error the game's handler still runs, so an exception in this patch never
            // stops the machine from being used.
            return true;
        }
    }
}

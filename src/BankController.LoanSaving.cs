/*
 * Saves the signed-in user's active loans to a per-user text file and opens the recurring-transfer
 * form for the account being viewed. Saving writes one block of key=value lines per loan in
 * `_activeLoans` and records a hash of the written text in `_lastLoansFileHash`. Opening the form
 * reloads the user's accounts, picks a default destination and resets the inputs before showing
 * the modal.
 */
using System;
using System.IO;
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.UI.Phone;
using UnityEngine.EventSystems;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.UI;
using System.Security.Cryptography;
using System.Text;
using Object = UnityEngine.Object;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.UI.MainMenu;

namespace DradeNor
{
    public partial class BankController : MonoBehaviour
    {
        private void SaveUserLoans()
        {
            // With no signed-in user there is no folder to write to, so nothing is saved.
            if (string.IsNullOrEmpty(_currentUser)) return;
            var path = AccountPaths.Loans(AccountPaths.UserDir(_currentUser));
            var sb = new StringBuilder();

            foreach (var loan in _activeLoans)
            {
                // Before saving, update TimeRemainingSeconds
                try
                {
                    // The time left is recomputed from the local clock. A payment due two hours
                    // from now gives 7200; a past due date gives a negative number; an unparsable
                    // date gives 0 through the catch.
                    var nextDue = DateTime.Parse(loan.NextPaymentDue);
                    var timeLeft = nextDue - DateTime.Now;
                    loan.TimeRemainingSeconds = (float)timeLeft.TotalSeconds;
                    loan.LastCheckTime = DateTime.Now.ToString("o");
                }
                catch
                {
                    loan.TimeRemainingSeconds = 0;
                    loan.LastCheckTime = DateTime.Now.ToString("o");
                }

                // Each loan starts with this marker line and lists its fields in a fixed order.
                sb.AppendLine("---LOAN---");
                sb.AppendLine($"LoanId={loan.LoanId}");
                // Invariant culture keeps the decimal point as '.' whatever the machine's locale
                // is.
                sb.AppendLine($"PrincipalAmount={loan.PrincipalAmount.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
                // Only the remaining balance and the payment amount go through EncryptData; the
                // other fields are written as plain text.
                var encryptedBalance = EncryptData(loan.RemainingBalance.ToString(System.Globalization.CultureInfo.InvariantCulture), "ENCRYPTION_KEY_PLACEHOLDER");
                sb.AppendLine($"RemainingBalance={encryptedBalance}");
                sb.AppendLine($"InterestRate={loan.InterestRate.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
                sb.AppendLine($"DateTaken={loan.DateTaken}");
                sb.AppendLine($"NextPaymentDue={loan.NextPaymentDue}");
                sb.AppendLine($"PaymentsRemaining={loan.PaymentsRemaining}");
                sb.AppendLine($"TotalPayments={loan.TotalPayments}");
                var encPayment = EncryptData(loan.PaymentAmount.ToString(System.Globalization.CultureInfo.InvariantCulture), "ENCRYPTION_KEY_PLACEHOLDER");
                sb.AppendLine($"PaymentAmount={encPayment}");
                sb.AppendLine($"IsLate={loan.IsLate}");

                sb.AppendLine($"TimeRemainingSeconds={loan.TimeRemainingSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
                sb.AppendLine($"LastCheckTime={loan.LastCheckTime}");
            }

            var content = sb.ToString();
            // The whole file is replaced on every save.
            File.WriteAllText(path, content);

            // A hashing failure is ignored, so the save itself still stands.
            try { _lastLoansFileHash = ComputeQuickHash(content); } catch { }
        }

        private void OnRecurringClicked()
        {
            if (_currentViewedAccount == null) return;

            LoadUserBankAccounts();
            // The viewed account is matched to its freshly loaded copy by account number, or kept
            // as it was if no copy is found. The reference comparison below depends on this match.
            _currentViewedAccount = _subAccounts?.Find(a => a.AccountNumber == _currentViewedAccount.AccountNumber) ?? _currentViewedAccount;
            if (_subAccounts != null && _subAccounts.Count > 1)
            {
                // The destination defaults to the first account that isn't the viewed one. With a
                // single account, `_recurringToIndex` keeps its old value.
                _recurringToIndex = 0;
                for (int i = 0; i < _subAccounts.Count; i++)
                {
                    if (_subAccounts[i] != _currentViewedAccount)
                    {
                        _recurringToIndex = i;
                        break;
                    }
                }
            }

            if (_recurringError != null) _recurringError.text = "";
            if (_recurringAmountInput != null) _recurringAmountInput.text = "";
            // The form defaults to every 7 units, with unit index 2.
            if (_recurringEveryInput != null) _recurringEveryInput.text = "7";
            if (_recurringLabelInput != null) _recurringLabelInput.text = "";
            _recurringUnitIndex = 2;
            UpdateRecurringDisplays();

            UpdateUrl($"/account/{_currentViewedAccount.Last4}/recurring");
            if (_accountDetailModal != null) _accountDetailModal.SetActive(false);
            _recurringModal.SetActive(true);
            SwitchRecurringTab(0);
            LoadRecurringSchedules();
            RebuildRecurringList();
        }
    }
}

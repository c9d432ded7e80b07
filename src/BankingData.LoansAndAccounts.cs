/*
 * Plain serializable data holders for loans, transaction records and bank sub-accounts, all using
 * public fields with non-null string defaults. BankStorage.Save and Load write and read the
 * BankSubAccount fields, encrypting the two balances. TransactionStorage writes and reads
 * Transaction records.
 */
using System;

namespace DradeNor
{
    [Serializable]
    public class Loan
    {
        public string LoanId = "";
        public float PrincipalAmount;
        public float RemainingBalance;
        public float InterestRate = 0.05f; // 5% interest
        public int PaymentsRemaining;
        public int TotalPayments;
        public float PaymentAmount;
        public string DateTaken = "";
        public string NextPaymentDue = "";
        public string LastCheckTime = "";
        public bool IsLate;
        public float TimeRemainingSeconds;
    }

    [Serializable]
    public class Transaction
    {
        public string TransactionId = "";
        public string Timestamp = "";
        public string Type = "";
        public float Amount;
        public float BalanceAfter;
        public string Description = "";
        public string RelatedAccountNumber = "";
        public string ShopName = "";
        public string ShopCode = "";
        public string ItemsList = "";
        public int TotalItems;
        public string PaymentMethod = "";
        public string OwnerAccountLast4 = "";
    }

    [Serializable]
    public class BankSubAccount
    {
        public BankSubAccountType Type;
        public string FriendlyName = "My Account";
        public string Last4
        {
            get
            {
                // A short display form of the account number: "123456789012" gives "9012", a
                // number of four or fewer characters is returned whole, and an empty or null
                // number gives "0000".
                if (string.IsNullOrEmpty(AccountNumber)) return "0000";
                if (AccountNumber.Length > 4) return AccountNumber.Substring(AccountNumber.Length - 4);
                return AccountNumber;
            }
        }
        public string RoutingNumber = "";
        public string AccountNumber = "";
        public float Balance;
        /// <summary>
        /// BankStorage.Save writes this only when it is above zero, so a zero value loads back as
        /// the default 0.
        /// </summary>
        public float UnlaunderedBalance;
        public string LastInvestmentUpdate = "";
        public bool OverdraftProtectionEnabled;
        public string LinkedSavingsAccountNumber = "";
        public float SavingsGoal;
        public bool HasSavingsGoal;
        public string GoalName = "";
        public string GoalDeadline = "";
    }
}

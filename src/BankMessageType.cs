/*
 * Message categories numbered 0 to 12; each value is set explicitly, so reordering members keeps
 * the numbers.
 */
namespace DradeNor;

public enum BankMessageType
{
    Info = 0,
    Deposit = 1,
    Withdrawal = 2,
    Transfer = 3,
    Interest = 4,
    Alert = 5,
    LowBalance = 6,
    Goal = 7,
    Crypto = 8,
    Loan = 9,
    Achievement = 10,
    Prediction = 11,
    CreditScore = 12
}

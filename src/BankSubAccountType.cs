/*
 * Three sub-account kinds, numbered explicitly from 0 to 2.
 */
namespace DradeNor;

public enum BankSubAccountType
{
    Checking = 0,
    Savings = 1,
    Investment = 2
}

/*
 * Two dealer upgrade kinds: slot count and stack size, numbered 0 and 1.
 */
namespace DradeNor;

public enum DealerUpgradeType
{
    Slots = 0,
    StackSize = 1
}

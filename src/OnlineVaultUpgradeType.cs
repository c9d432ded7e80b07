namespace DradeNor;

/// <summary>
/// Explicit values keep each vault upgrade's number fixed across additions.
/// </summary>
public enum OnlineVaultUpgradeType
{
    Slots = 0,
    StackSize = 1
}

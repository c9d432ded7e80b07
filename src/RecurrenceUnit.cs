namespace DradeNor;

/// <summary>
/// Units run from smallest to largest; explicit values keep them fixed.
/// </summary>
public enum RecurrenceUnit
{
    Minutes = 0,
    Hours = 1,
    Days = 2
}

/*
 * Plain data holders for a money-laundering game mechanic: one tracked laundering operation, the
 * description of an upgrade tier, and per-business upgrade progress saved to JSON.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DradeNor;

[Serializable]
public class TrackedLaunderOp
{
    public float Amount;
    /// <summary>
    /// The string fields start empty rather than null.
    /// </summary>
    public string BusinessCode = "";
    public string AccountNumber = "";
    public string BusinessName = "";
}

// ===================== LAUNDER UPGRADES =====================

public class LaunderUpgradeTier
{
    public int    Level       { get; set; }
    public string Name        { get; set; }
    public float  Value       { get; set; }
    public float  Cost        { get; set; }
    public string Description { get; set; }
}

[Serializable]
public class LaunderUpgradeState
{
    /// <summary>
    /// The JsonPropertyName attributes fix the JSON keys, so renaming these properties keeps old
    /// saves readable.
    /// </summary>
    [JsonPropertyName("businessCode")]  public string BusinessCode { get; set; } = "";
    [JsonPropertyName("capacityTier")]  public int    CapacityTier { get; set; }
    [JsonPropertyName("speedTier")]     public int    SpeedTier    { get; set; }
    [JsonPropertyName("baseCapacity")]  public float  BaseCapacity { get; set; }
}

[Serializable]
public class LaunderUpgradesSaveData
{
    /// <summary>
    /// Starts as an empty list, so a new save has no businesses rather than null.
    /// </summary>
    [JsonPropertyName("businesses")] public List<LaunderUpgradeState> Businesses { get; set; } = new();
}

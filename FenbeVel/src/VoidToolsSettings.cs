/*
 * Mutable settings for the void tool, with per-family weight and active flags. The numeric
 * defaults equal those of VoidToolsRequest. Family defaults of weight 50 and active true match a
 * new VoidToolsFamilyRow.
 */
using System.Collections.Generic;

namespace FenbeVel;

public sealed class VoidToolsFamilySetting
{
    public string FamilyName { get; set; } = string.Empty;
    /// <summary>
    /// Unlike VoidToolsFamilyRow.Weight, this is not clamped, so values outside 0–100 are kept as
    /// set.
    /// </summary>
    public int Weight { get; set; } = 50;
    public bool IsActive { get; set; } = true;
}

public sealed class VoidToolsSettings
{
    public const string Key = "VoidTools";

    public int Count { get; set; } = 20;
    public int Seed { get; set; } = 37;
    public double MinWidthMm { get; set; } = 150;
    public double MaxWidthMm { get; set; } = 600;
    public double MinHeightMm { get; set; } = 150;
    public double MaxHeightMm { get; set; } = 600;
    public double MinDiameterMm { get; set; } = 100;
    public double MaxDiameterMm { get; set; } = 400;
    public double MinDepthMm { get; set; } = 100;
    public double MaxDepthMm { get; set; } = 300;
    public double MinSpacingMm { get; set; } = 150;
    public double EdgeClearanceMm { get; set; } = 100;
    public double ZoneSizePercent { get; set; } = 50;
    public bool RandomRotationEnabled { get; set; } = true;
    public bool FlipDepthDirection { get; set; }
    /// <summary>
    /// Enum properties without an initializer start at their zero value.
    /// </summary>
    public VoidToolsZone Zone { get; set; }
    public VoidBatchMode BatchMode { get; set; }
    public VoidPlacementMode PlacementMode { get; set; }
    public SizeDistributionMode SizeDistribution { get; set; }
    public double FalloffPower { get; set; } = 1.5;
    public double FalloffVariance { get; set; } = 0.15;
    public string LastRunId { get; set; } = string.Empty;
    /// <summary>
    /// Starts empty, not null, so a settings object with no saved families still gives a list to
    /// enumerate.
    /// </summary>
    public List<VoidToolsFamilySetting> Families { get; set; } = new();
}

/*
 * Data carried through a void placement run: a request holding millimetre ranges and options,
 * weighted family rules, per-void targets and sizes, batch information, and a result tally.
 * VoidToolsSize keeps each dimension in both feet and millimetres. The result folds its counts
 * into a Success flag and a one-line Summary.
 */
using Autodesk.Revit.DB;

namespace FenbeVel;

public sealed class VoidToolsFamilyRule
{
    /// <summary>
    /// Defaults to InvalidElementId, so an unset rule refers to no element.
    /// </summary>
    public ElementId SymbolId { get; init; } = ElementId.InvalidElementId;
    public string FamilyName { get; init; } = string.Empty;
    public int Weight { get; init; }
    public string Shape { get; init; } = string.Empty;
}

public sealed class VoidToolsPlacementTarget
{
    public int Index { get; set; }
    /// <summary>
    /// UV is a reference type with no initializer here, so Point is null until it is set.
    /// </summary>
    public UV Point { get; set; }
    public XYZ? ModelPoint { get; set; }
    public double RadiusFeet { get; set; }
    public VoidToolsFamilyRule? Rule { get; set; }
    public FamilySymbol? Symbol { get; set; }
    public VoidToolsSize Size { get; set; }
}

public sealed class VoidToolsBatchInfo
{
    public string RunId { get; init; } = string.Empty;
    public int Count { get; init; }
    public ElementId FirstElementId { get; init; } = ElementId.InvalidElementId;
    /// <summary>
    /// Starts as an empty list, so callers can add ids without a null check.
    /// </summary>
    public List<ElementId> AllIds { get; init; } = new();
    public int MaxIndex { get; init; }
}

public sealed class VoidToolsRequest
{
    public ElementId HostId { get; init; } = ElementId.InvalidElementId;
    public string FaceStableReference { get; init; } = string.Empty;
    public List<ElementId> BoundaryCurveIds { get; init; } = new();
    public VoidBatchMode BatchMode { get; init; }
    public VoidPlacementMode PlacementMode { get; init; }
    public VoidToolsZone Zone { get; init; }
    public List<VoidToolsFamilyRule> Families { get; init; } = new();
    /// <summary>
    /// These defaults match VoidToolsSettings, so a request built without values matches a fresh
    /// settings object.
    /// </summary>
    public int Count { get; init; } = 20;
    public int Seed { get; init; } = 37;
    public double MinWidthMm { get; init; } = 150;
    public double MaxWidthMm { get; init; } = 600;
    public double MinHeightMm { get; init; } = 150;
    public double MaxHeightMm { get; init; } = 600;
    public double MinDiameterMm { get; init; } = 100;
    public double MaxDiameterMm { get; init; } = 400;
    public double MinDepthMm { get; init; } = 100;
    public double MaxDepthMm { get; init; } = 300;
    public double MinSpacingMm { get; init; } = 150;
    public double EdgeClearanceMm { get; init; } = 100;
    public double ZoneSizePercent { get; init; } = 50;
    public bool RandomRotationEnabled { get; init; } = true;
    public bool FlipDepthDirection { get; init; }
    public string RunId { get; init; } = string.Empty;
    public bool DeleteExtra { get; init; } = true;
    public SizeDistributionMode SizeDistribution { get; init; }
    public double FalloffPower { get; init; } = 1.5;
    public double FalloffVariance { get; init; } = 0.15;
    /// <summary>
    /// UV is a class, so default here is null, not the origin.
    /// </summary>
    public UV FocalPointUV { get; init; } = default;
}

public sealed class VoidToolsSize
{
    public double WidthFeet { get; init; }
    public double HeightFeet { get; init; }
    public double DiameterFeet { get; init; }
    public double DepthFeet { get; init; }
    public double WidthMm { get; init; }
    public double HeightMm { get; init; }
    public double DiameterMm { get; init; }
    public double DepthMm { get; init; }
}

public sealed class VoidToolsResult
{
    public int Created { get; set; }
    public int Updated { get; set; }
    public int Deleted { get; set; }
    public int Existing { get; set; }
    public int CutApplied { get; set; }
    public int Skipped { get; set; }
    public int Errors { get; set; }
    public TimeSpan Elapsed { get; set; }
    public string Message { get; set; } = string.Empty;
    public string ErrorDetail { get; set; } = string.Empty;
    public string CutDetail { get; set; } = string.Empty;
    public string RunId { get; set; } = string.Empty;
    /// <summary>
    /// Needs at least one created or updated element and no errors: Created 0, Updated 0, Existing
    /// 4, Errors 0 gives false, and Created 3 with Errors 1 also gives false.
    /// </summary>
    public bool Success => (Created + Updated) > 0 && Errors == 0;
    public string Summary
    {
        get
        {
            // A non-blank Message replaces the whole generated summary.
            if (!string.IsNullOrWhiteSpace(Message))
                return Message;

            var detail = string.IsNullOrWhiteSpace(ErrorDetail) ? string.Empty : " First error: " + ErrorDetail;
            // Cut detail is added only when no cut was applied; with CutApplied 2 it is left out
            // even if CutDetail is set.
            var cutDetail = CutApplied == 0 && !string.IsNullOrWhiteSpace(CutDetail) ? " Cut failed: " + CutDetail : string.Empty;
            // Elapsed is shown to one decimal: 2.34 seconds prints as "2.3s.".
            return $"Created {Created}; updated {Updated}; deleted {Deleted}; existing {Existing}; cuts {CutApplied}; skipped {Skipped}; errors {Errors}; {Elapsed.TotalSeconds:F1}s.{detail}{cutDetail}";
        }
    }
}

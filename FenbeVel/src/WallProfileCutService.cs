/*
 * Holds the plain data for a wall profile cut. WallCutOptions carries the scope, an optional link
 * instance and five category switches that all default to on. WallClashItem is one record per wall
 * clash, with ids, unique ids, a size in millimetres and a status. WallCutResult sums up a run
 * with counts, volumes and the ids of changed walls.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace FenbeVel;

public class WallCutOptions
{
    public WallCutScope Scope { get; set; }
    /// <summary>
    /// Defaults to InvalidElementId rather than null, so it can be compared against without a null
    /// check.
    /// </summary>
    public ElementId LinkInstanceId { get; set; } = ElementId.InvalidElementId;
    public bool IncludeBeams { get; set; } = true;
    public bool IncludeColumns { get; set; } = true;
    public bool IncludeFoundations { get; set; } = true;
    public bool IncludeStructFloors { get; set; } = true;
    public bool IncludeStructWalls { get; set; } = true;
}

public class WallClashItem
{
    public ElementId WallId { get; set; }

    public string WallLabel { get; set; }

    public ElementId LinkInstanceId { get; set; }
    public ElementId LinkElementId { get; set; }
    public string LinkUniqueId { get; set; }
    public string WallUniqueId { get; set; }
    public string LinkInstanceUniqueId { get; set; }

    public string DocumentCreationGuid { get; set; }
    public string LinkLabel { get; set; }
    public double WidthMm { get; set; }
    public double HeightMm { get; set; }
    public WallCutStatus Status { get; set; }
    public string StatusNote { get; set; }
}

public class WallCutResult
{
    public bool Success { get; set; }
    public int WallCount { get; set; }
    public int CutCount { get; set; }
    public int RecreatedCount { get; set; }
    public int SkippedCount { get; set; }
    public int FailedCount { get; set; }
    public int RestoredCount { get; set; }
    public double VolumeBeforeMm3 { get; set; }
    public double VolumeAfterMm3 { get; set; }
    /// <summary>
    /// Clamped at zero so a larger after-volume never gives a negative removal; for example, 650
    /// before and 500 after gives 150, while 500 before and 650 after gives 0.
    /// </summary>
    public double RemovedVolumeMm3 => Math.Max(0, VolumeBeforeMm3 - VolumeAfterMm3);
    public double RemainingClashVolumeMm3 { get; set; }
    public string Message { get; set; }
    /// <summary>
    /// Starts as an empty list, so ids can be added without creating it first.
    /// </summary>
    public List<long> ModifiedWallIdValues { get; set; } = [];
}

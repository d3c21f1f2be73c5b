/*
 * Plain data classes with settable properties and default values, and no logic of their own. A
 * request holds the document and element identifiers, the operation name and the layout
 * parameters. A result holds status, volumes, identifiers, loop coordinates, cuts and per-part
 * details. Settings repeat the request's layout fields without the identifiers.
 */
using System;

namespace FenbeVel;

/// <summary>
/// Every property is mutable, so values not assigned by a caller keep the initial values written
/// here.
/// </summary>
public sealed class WallPartToolsRequest
{
	public string ExpectedDocumentCreationGuid { get; set; }
	public string Operation { get; set; }
	public string HostUniqueId { get; set; }
	public string PartUniqueId { get; set; }
	public string FaceStableReference { get; set; }
	/// <summary>
	/// Preview is the default, so a caller that wants a non-preview run must set this to false.
	/// </summary>
	public bool PreviewOnly { get; set; } = true;
	public bool EnableU { get; set; } = true;
	public bool EnableV { get; set; }
	public string DistributionU { get; set; } = "FixedSpacing";
	public string DistributionV { get; set; } = "FixedSpacing";
	public string ReferenceDirection { get; set; } = "Face U";
	public double RotationDeg { get; set; }
	/// <summary>
	/// Length values use the mm suffix; spacings and tile length start at 600 and tile height at
	/// 300.
	/// </summary>
	public double SpacingUmm { get; set; } = 600;
	public double SpacingVmm { get; set; } = 600;
	public int Columns { get; set; } = 2;
	public int Rows { get; set; } = 2;
	public string Pattern { get; set; } = "Grid";
	public double TileLengthMm { get; set; } = 600;
	public double TileHeightMm { get; set; } = 300;
	public double BondOffsetMm { get; set; } = 300;
	public double OffsetUmm { get; set; }
	public double OffsetVmm { get; set; }
	public double AngleDeg { get; set; } = 45;
	/// <summary>
	/// The origin has its own flag because an unset origin and a point at 0,0,0 both leave the
	/// three coordinates at zero.
	/// </summary>
	public bool HasOriginPoint { get; set; }
	public double OriginX { get; set; }
	public double OriginY { get; set; }
	public double OriginZ { get; set; }
	public double GapMm { get; set; }
	public string ProfileUniqueId { get; set; }
	public bool DivideAllHostParts { get; set; }
}

/// <summary>
/// One cut given by start and end coordinates in U and V, with an axis label and a finite flag.
/// </summary>
public sealed class WallPartToolsCut
{
	public string Axis { get; set; }
	public bool Finite { get; set; }
	public double StartU { get; set; }
	public double StartV { get; set; }
	public double EndU { get; set; }
	public double EndV { get; set; }
}

public sealed class WallPartToolsPartInfo
{
	public string UniqueId { get; set; }
	public string Category { get; set; }
	public string Status { get; set; }
	public double VolumeMm3 { get; set; }
	public string Reason { get; set; }
	/// <summary>
	/// Starts at -1 rather than 0 until a value is assigned.
	/// </summary>
	public long ElementId { get; set; } = -1;
}

public sealed class WallPartToolsResult
{
	public bool Success { get; set; }
	public string Status { get; set; }
	public string Message { get; set; }
	public string Operation { get; set; }
	public string SourceLabel { get; set; }
	public string OriginalCategory { get; set; }
	public string Warning { get; set; }
	public int CutCount { get; set; }
	public int NewPartCount { get; set; }
	public double VolumeBeforeMm3 { get; set; }
	public double VolumeAfterMm3 { get; set; }
	public double VolumeErrorMm3 { get; set; }
	/// <summary>
	/// Starts as "None" until a value is assigned.
	/// </summary>
	public string TransactionStatus { get; set; } = "None";
	public long ElapsedMs { get; set; }
	public long PartMakerId { get; set; } = -1;
	/// <summary>
	/// Every array property starts empty rather than null, so it can be enumerated without a null
	/// check unless a caller assigns null.
	/// </summary>
	public long[] ResultPartIds { get; set; } = Array.Empty<long>();
	public string[] ResultPartUniqueIds { get; set; } = Array.Empty<string>();
	public double OriginU { get; set; }
	public double OriginV { get; set; }
	public double[] LoopU { get; set; } = Array.Empty<double>();
	public double[] LoopV { get; set; } = Array.Empty<double>();
	public int[] LoopEnds { get; set; } = Array.Empty<int>();
	public WallPartToolsCut[] Cuts { get; set; } = Array.Empty<WallPartToolsCut>();
	public WallPartToolsPartInfo[] Parts { get; set; } = Array.Empty<WallPartToolsPartInfo>();
}

public sealed class WallPartToolsProfileChoice
{
	public string Name { get; set; }
	public string UniqueId { get; set; }
}

/// <summary>
/// Holds the request's layout fields but has no identifiers and no preview flag. Columns and rows
/// start at 4 here rather than 2, and the distribution defaults are written with a space.
/// </summary>
public sealed class WallPartToolsSettings
{
	/// <summary>
	/// No field of this name exists on the request.
	/// </summary>
	public bool CreateMode { get; set; }
	public bool EnableU { get; set; } = true;
	public bool EnableV { get; set; }
	public string DistributionU { get; set; } = "Fixed Spacing";
	public string DistributionV { get; set; } = "Fixed Spacing";
	public string ReferenceDirection { get; set; } = "Face U";
	public double RotationDeg { get; set; }
	public double SpacingUmm { get; set; } = 600;
	public double SpacingVmm { get; set; } = 600;
	public int Columns { get; set; } = 4;
	public int Rows { get; set; } = 4;
	public string Pattern { get; set; } = "Grid";
	public double TileLengthMm { get; set; } = 600;
	public double TileHeightMm { get; set; } = 300;
	public double BondOffsetMm { get; set; } = 300;
	public double OffsetUmm { get; set; }
	public double OffsetVmm { get; set; }
	public double AngleDeg { get; set; } = 45;
	public double GapMm { get; set; }
	public bool DivideAllHostParts { get; set; }
}

/*
 * Options that are saved under Key between runs. The two mode values are kept as strings, and the
 * view model maps them to enums.
 */
namespace FenbeVel;

public class ToposolidProSettings
{
    public const string Key = "ToposolidPro";

    public bool AddCornerPoints { get; set; } = true;

    public bool AddIntermediatePoints { get; set; } = true;

    public double IntermediateSpacingMm { get; set; } = 1000;

    public string ElevationMode { get; set; } = "Bottom";

    public double ElevationOffsetMm { get; set; }

    public string BoundaryMode { get; set; } = "FullPerimeter";
}

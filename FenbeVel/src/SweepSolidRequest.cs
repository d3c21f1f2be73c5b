/*
 * Carries one sweep's inputs from the view model to the engine and back out of the stored regen
 * data. The defaults match the settings class. SweepSolidResult counts created solids and errors
 * and collects messages.
 */
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace FenbeVel;

public class SweepSolidRequest
{
    public List<string> EdgeStableRefs { get; set; } = new();
    public double WidthMm { get; set; } = 200;
    public double HeightMm { get; set; } = 300;
    public double OffsetXMm { get; set; }
    public double OffsetYMm { get; set; }
    /// <summary>
    /// InvalidElementId's value marks that no material was chosen.
    /// </summary>
    public long MaterialIdValue { get; set; } = ElementId.InvalidElementId.Value;
    public SweepPathMode Mode { get; set; }
    public double FlattenElevationFeet { get; set; }
    public string ProfileType { get; set; } = "Solid Rect";
    public double ThicknessMm { get; set; } = 4;
    public double FlangeThicknessMm { get; set; } = 8;
    public double WebThicknessMm { get; set; } = 5;
    public double FilletRadiusMm { get; set; } = 8;
}

public class SweepSolidResult
{
    public int Created { get; set; }
    public int Errors { get; set; }
    public List<string> Messages { get; } = new();
}

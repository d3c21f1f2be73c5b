/*
 * Holds the options and result for a beam elevation calculation: scope, level mode, a chosen level
 * and a rounding step in, and beam, written and error counts plus a message out.
 */
using System.Text.Json;
using System.Windows;
using System.Runtime;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FenbeVel.WPF;

namespace FenbeVel
{
    public class CalculateElevationOptions
    {
        public BeamElevationScope Scope { get; set; }
        public BeamLevelMode LevelMode { get; set; }
        public ElementId SelectedLevelId { get; set; } = ElementId.InvalidElementId;
        public int RoundStepMm { get; set; } = 10;
    }

    public class BeamElevationResult
    {
        public bool Success { get; set; }
        public int BeamCount { get; set; }
        public int WrittenCount { get; set; }
        public int ErrorCount { get; set; }
        public string Message { get; set; }
    }
}

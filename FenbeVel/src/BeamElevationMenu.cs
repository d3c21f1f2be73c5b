/*
 * Opens the beam elevation window from a Revit command and defines two RGB-colored rule carriers:
 * one per elevation value with level, offset, count and selection, and one per millimetre range.
 */
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FenbeVel.WPF;

namespace FenbeVel
{
    [Transaction(TransactionMode.Manual)]
    public class BeamElevationCommand : FenbeVel.Lib.AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            var uidoc = uiapp.ActiveUIDocument;

            // The window and its view model are built in the factory handed to ShowSingle, and the
            // view model receives both the document and its window.
            FenbeVel.WPF.RevitWindowBase.ShowSingle(() =>
            {
                var window = new BeamElevationWindow();
                window.DataContext = new BeamElevationViewModel(uidoc, window);
                return window;
            });

            return Result.Succeeded;
        }
    }

    public class ElevationFilterRuleDef
    {
        public string Value { get; set; }
        public string LevelName { get; set; }
        public double OffsetMm { get; set; }
        public int Count { get; set; }
        public bool IsSelected { get; set; } = true;
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
    }

    /// <summary>
    /// The gap filter table uses this class under the alias GapFilterRuleDef; a null MinMm or MaxMm
    /// leaves that side of the range open.
    /// </summary>
    public class ElevationRangeRuleDef
    {
        public string Name { get; set; }
        public double? MinMm { get; set; }
        public double? MaxMm { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
    }
}

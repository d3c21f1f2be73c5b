/*
 * Revit external command with manual transaction mode that opens the wave-tile window through a
 * single-window helper, binding a new view model built from the active document and that window,
 * then returns success.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FenbeVel.Lib;
using FenbeVel.WPF;

namespace FenbeVel;

[Transaction(TransactionMode.Manual)]
public class WaveTileCommand : AQCommandBase
{
    protected override Result ExecuteCommand(UIApplication uiapp)
    {
        var uidoc = uiapp.ActiveUIDocument;

        RevitWindowBase.ShowSingle(() =>
        {
            var window = new WaveTileWindow();
            var vm = new WaveTileViewModel(uidoc, window);
            window.DataContext = vm;
            return window;
        });

        return Result.Succeeded;
    }
}

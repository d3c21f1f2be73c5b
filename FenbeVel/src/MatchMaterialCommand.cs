/*
 * Opens the material-matching window for the active Revit document by handing
 * RevitWindowBase.ShowSingle a factory that builds the window and its view model, then reports
 * success right away, not when any matching finishes.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using FenbeVel.Lib;
using FenbeVel.WPF;
using Autodesk.Revit.DB;

namespace FenbeVel;

[Transaction(TransactionMode.Manual)]
public class MatchMaterialCommand : AQCommandBase
{
    protected override Result ExecuteCommand(UIApplication uiapp)
    {
        UIDocument uidoc = uiapp.ActiveUIDocument;
        RevitWindowBase.ShowSingle(() =>
        {
            MatchMaterialWindow window = new MatchMaterialWindow();
            MatchMaterialViewModel viewModel = new MatchMaterialViewModel(uidoc, window);
            window.DataContext = viewModel;
            return window;
        });
        return Result.Succeeded;
    }
}

/*
 * Revit external command with manual transactions that opens the pure-view window over a new
 * PureViewModel for the active document and returns Succeeded.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FenbeVel.Lib;
using FenbeVel.WPF;

namespace FenbeVel
{
    [Transaction(TransactionMode.Manual)]
    public class PureViewCmd : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            UIDocument uidoc = uiapp.ActiveUIDocument;

            RevitWindowBase.ShowSingle(() => new PureViewWindow(new PureViewModel(uidoc)));

            return Result.Succeeded;
        }
    }
}

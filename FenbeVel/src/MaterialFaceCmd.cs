/*
 * Revit command that opens the material-face window: with an active document it hands ShowSingle a
 * factory that builds the model and window, then reports success.
 */
using FenbeVel.Lib;
using FenbeVel.WPF;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace FenbeVel
{
    [Transaction(TransactionMode.Manual)]
    public class MaterialFaceCmd : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            var uidoc = uiapp.ActiveUIDocument;
            // With no active document the command returns Cancelled and opens nothing.
            if (uidoc == null) return Result.Cancelled;

            RevitWindowBase.ShowSingle<MaterialFaceWindow>(() =>
            {
                var model = new MaterialFaceModel(uidoc);
                return new MaterialFaceWindow(model);
            });

            return Result.Succeeded;
        }
    }
}

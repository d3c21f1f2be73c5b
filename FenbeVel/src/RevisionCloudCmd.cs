/*
 * Revit command that opens the revision-cloud window through ShowSingle, whose factory builds a
 * RevisionCloudModel for the active document and sets it as the window's DataContext.
 */
using FenbeVel.WPF;
using FenbeVel.Lib;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace FenbeVel
{
    [Transaction(TransactionMode.Manual)]
    public class RevisionCloudCmd : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            UIDocument uidoc = uiapp.ActiveUIDocument;

            RevitWindowBase.ShowSingle<RevisionCloudWindow>(() =>
            {
                var model = new RevisionCloudModel(uidoc);
                return new RevisionCloudWindow { DataContext = model };
            });

            return Result.Succeeded;
        }
    }
}

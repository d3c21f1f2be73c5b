/*
 * Opens the Super Smart Array window for the active project document, with a view model that is
 * given both the UI document and the window.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using FenbeVel.Lib;
using FenbeVel.WPF;

namespace FenbeVel
{
    [Transaction(TransactionMode.Manual)]
    public class SupperSmartArrayCmd : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            var uidoc = uiapp.ActiveUIDocument;
            // A missing active document or a family document ends the command as Cancelled without
            // opening anything.
            if (uidoc == null || uidoc.Document.IsFamilyDocument) return Result.Cancelled;
            RevitWindowBase.ShowSingle(() =>
            {
                var w = new SupperSmartArrayWindow();
                w.DataContext = new SupperSmartArrayViewModel(uidoc, w);
                return w;
            });
            return Result.Succeeded;
        }
    }
}

/*
 * Revit command that opens the void tools window with a view model bound to the active document,
 * or cancels when no document is open.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using FenbeVel.Lib;
using FenbeVel.WPF;

namespace FenbeVel
{
    [Transaction(TransactionMode.Manual)]
    public class VoidToolsCommand : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            var uidoc = uiapp.ActiveUIDocument;
            // Without an active document the view model has nothing to bind to, so no window is
            // built.
            if (uidoc == null || uidoc.Document == null)
            {
                return Result.Cancelled;
            }

            // Une seule instance à la fois - on met juste au premier plan si déjà ouverte
            RevitWindowBase.ShowSingle(() =>
            {
                var window = new VoidToolsWindow();
                // The view model gets both the document and its own window.
                window.DataContext = new VoidToolsViewModel(uidoc, window);
                return window;
            });

            return Result.Succeeded;
        }
    }
}

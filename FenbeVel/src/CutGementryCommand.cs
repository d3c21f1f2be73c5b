/*
 * Runs as a Revit external command that opens the CutGementry window, with a view model that is
 * given both the Revit application and the window.
 */
using FenbeVel.Lib;
using FenbeVel.WPF;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace FenbeVel
{
    [Transaction(TransactionMode.Manual)]
    public class CutGementryCommand : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            // Both a missing active document and a family document are refused with a warning, and
            // Cancelled is returned so that no window is created.
            if (uiapp.ActiveUIDocument == null || uiapp.ActiveUIDocument.Document.IsFamilyDocument)
            {
                AQMessageBox.ShowWarning("Mở project Revit để sử dụng CutGementry.");
                return Result.Cancelled;
            }

            RevitWindowBase.ShowSingle(() =>
            {
                var window = new CutGementryWindow();
                window.DataContext = new CutGementryViewModel(uiapp, window);
                return window;
            });
            return Result.Succeeded;
        }
    }
}

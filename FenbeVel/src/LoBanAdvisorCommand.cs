/*
 * Revit command that opens the LoBanAdvisor window for the active document through
 * RevitWindowBase.ShowSingle and reports success.
 */
using FenbeVel.Lib;
using FenbeVel.WPF;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows;

namespace FenbeVel
{
    [Transaction(TransactionMode.Manual)]
    public class LoBanAdvisorCommand : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            UIDocument uidoc = uiapp.ActiveUIDocument;
            // The factory builds the window first so its view model can receive both the
            // UIDocument and the owning window.
            RevitWindowBase.ShowSingle(() =>
            {
                var window = new LoBanAdvisorWindow();
                window.DataContext = new LoBanAdvisorViewModel(uidoc, window);
                return window;
            });
            return Result.Succeeded;
        }
    }
}

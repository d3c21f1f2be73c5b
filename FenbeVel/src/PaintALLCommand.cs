/*
 * Opens the PaintALL window for the active Revit document through RevitWindowBase.ShowSingle,
 * supplying a factory that builds the window and its view model together.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using FenbeVel.Lib;
using FenbeVel.WPF;

namespace FenbeVel
{
    
    [Transaction(TransactionMode.Manual)]
    public class PaintALLCommand : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            var uidoc = uiapp.ActiveUIDocument;

            RevitWindowBase.ShowSingle<PaintALLWindow>(() =>
            {
                var win = new PaintALLWindow();
                // 将 uidoc 传递给这里即可
                var vm = new PaintALLViewModel(uidoc, win);
                // The view model holds both the document and the window, and is also the window's
                // binding source.
                win.DataContext = vm;
                return win;
            });

            // Succeeded is returned as soon as the window call returns, whatever the user later
            // does in the window.
            return Result.Succeeded;
        }
    }
}

/*
 * Hands RevitWindowBase.ShowSingle a factory that builds a SmartJoinWindow with a view model
 * holding the active UI document and the window, then returns Succeeded.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using FenbeVel.Lib;
using FenbeVel.WPF;

namespace FenbeVel
{
    /// <summary>
    /// In manual mode Revit opens no transaction for this command, so any model change must start
    /// its own.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class SmartJoinCommand : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            var uidoc = uiapp.ActiveUIDocument;
            RevitWindowBase.ShowSingle(() =>
            {
                var win = new SmartJoinWindow();
                // Truyền đầy đủ 2 tham số vào ViewModel
                win.DataContext = new SmartJoinViewModel(uidoc, win);
                return win;
            });
            return Result.Succeeded;
        }
    }
}

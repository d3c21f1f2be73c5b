/*
 * Revit command with manual transactions that opens the guide ID manager window, bound to a
 * GuideIdManagerModel built from the active UI document, then returns Succeeded.
 */
using FenbeVel.Lib;
using FenbeVel.WPF;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace FenbeVel
{
    [Transaction(TransactionMode.Manual)]
    public class LegendAttachedHost : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            RevitWindowBase.ShowSingle<GuideIdManagerWindow>(() =>
            {
                var model = new GuideIdManagerModel(uiapp.ActiveUIDocument);
                return new GuideIdManagerWindow { DataContext = model };
            });
            return Result.Succeeded;
        }
    }
}

/*
 * Revit external command that hands RevitWindowBase.ShowSingle a factory building the
 * copy-view-filter window around a model of the active UI document, then reports Succeeded once
 * that call returns.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FenbeVel.Lib;
using FenbeVel.WPF;

namespace FenbeVel
{
    [Transaction(TransactionMode.Manual)]
    public class CopyViewFilterCmd : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            var uidoc = uiapp.ActiveUIDocument;
            RevitWindowBase.ShowSingle(() => new CopyViewFilterWindow(new CopyViewFilterModel(uidoc)));
            return Result.Succeeded;
        }
    }
}

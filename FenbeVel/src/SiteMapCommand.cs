/*
 * Opens the site map window through RevitWindowBase.ShowSingle and always returns Succeeded.
 */
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace FenbeVel
{
    [Transaction(TransactionMode.Manual)]
    public class SiteMapCommand : FenbeVel.Lib.AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            UIDocument uidoc = uiapp.ActiveUIDocument;
            FenbeVel.WPF.RevitWindowBase.ShowSingle(() =>
            {
                var window = new SiteMapWindow();
                // The view model gets both the active UI document and the window it is bound to.
                var vm = new SiteMapViewModel(uidoc, window);
                window.DataContext = vm;
                return window;
            });
            return Result.Succeeded;
        }
    }
}

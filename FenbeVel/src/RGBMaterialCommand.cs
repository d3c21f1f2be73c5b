/*
 * Revit command that shows the RGB material window, giving it a new view model bound to the active
 * document as its data context, and then reports success.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FenbeVel.Lib;
using FenbeVel.WPF;

namespace FenbeVel
{
    /// <summary>
    /// Manual mode means Revit opens no transaction for this command.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class RGBMaterialCommand : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            UIDocument uidoc = uiapp.ActiveUIDocument;
            RevitWindowBase.ShowSingle<RGBMaterialWindow>(() =>
            {
                RGBMaterialWindow window = new RGBMaterialWindow();
                RGBMaterialViewModel viewModel = new RGBMaterialViewModel(uidoc);
                window.DataContext = viewModel;
                return window;
            });
            return Result.Succeeded;
        }
    }
}

/*
 * Opens the wall profile cut window: the factory builds the window and binds it to a view model
 * holding the active UI document, and the command reports success once ShowSingle returns.
 */
using FenbeVel.WPF;

namespace FenbeVel;

/// <summary>
/// Manual mode means Revit opens no transaction for this command, so any model change must start
/// its own.
/// </summary>
[Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public class WallProfileCutCommand : Lib.AQCommandBase
{
    protected override Autodesk.Revit.UI.Result ExecuteCommand(Autodesk.Revit.UI.UIApplication uiapp)
    {
        var uidoc = uiapp.ActiveUIDocument;
        RevitWindowBase.ShowSingle(() =>
        {
            var wnd = new WallProfileCutWindow();
            var viewModel = new WallProfileCutViewModel(uidoc, wnd);
            wnd.DataContext = viewModel;
            return wnd;
        });
        return Autodesk.Revit.UI.Result.Succeeded;
    }
}

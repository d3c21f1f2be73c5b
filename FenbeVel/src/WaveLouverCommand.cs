/*
 * Revit external command that opens the wave louver dialog through RevitWindowBase.ShowSingle,
 * passing a factory that builds a WaveLouverWindow and binds it to a WaveLouverViewModel for the
 * active document.
 */
using FenbeVel.Lib;
using FenbeVel.WPF;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;

namespace FenbeVel
{
    [Transaction(TransactionMode.Manual)]
    public class WaveLouverCommand : AQCommandBase
    {
        protected override Autodesk.Revit.UI.Result ExecuteCommand(Autodesk.Revit.UI.UIApplication uiapp)
        {
            var uidoc = uiapp.ActiveUIDocument;
            RevitWindowBase.ShowSingle(
                () =>
                {
                    var dialog = new WaveLouverWindow();
                    // The view model receives both the UI document and the window it is bound to.
                    dialog.DataContext = new WaveLouverViewModel(uidoc, dialog);
                    return dialog;
                });
            return Autodesk.Revit.UI.Result.Succeeded;
        }
    }
}

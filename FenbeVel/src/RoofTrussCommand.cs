/*
 * Opens the roof truss window: the factory given to ShowSingle creates the window, builds a view
 * model holding the active UI document and that window, and sets it as the DataContext.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FenbeVel.Lib;
using FenbeVel.WPF;
using System.Windows;

namespace FenbeVel
{
    [Transaction(TransactionMode.Manual)]
    public class RoofTrussCommand : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            UIDocument uidoc = uiapp.ActiveUIDocument;
            
            RevitWindowBase.ShowSingle(() => {
                RoofTrussWindow window = new RoofTrussWindow();
                RoofTrussViewModel viewModel = new RoofTrussViewModel(uidoc, window);
                window.DataContext = viewModel;
                return window;
            });

            // Returns Succeeded as soon as ShowSingle returns, whatever later happens in the
            // window.
            return Result.Succeeded;
        }
    }
}

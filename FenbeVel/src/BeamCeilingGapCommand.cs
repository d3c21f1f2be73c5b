using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace FenbeVel
{
    [Transaction(TransactionMode.Manual)]
    public class BeamCeilingGapCommand : FenbeVel.Lib.AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            var uidoc = uiapp.ActiveUIDocument;
            if (uidoc == null) return Result.Cancelled;

            // The view model works through RaiseRevit; closing the window disposes it, which
            // saves the settings.
            FenbeVel.WPF.RevitWindowBase.ShowSingle(() =>
            {
                var window = new BeamCeilingGapWindow();
                window.DataContext = new BeamCeilingGapViewModel(uidoc, window);
                return window;
            });

            return Result.Succeeded;
        }
    }
}

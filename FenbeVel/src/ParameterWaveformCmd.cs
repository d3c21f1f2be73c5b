/*
 * Revit external command, declared with manual transaction mode, that takes the active UI document
 * and passes ShowSingle a factory for the parameter waveform window, then returns Succeeded.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using FenbeVel.Lib;
using FenbeVel.WPF;

namespace FenbeVel
{
    [Transaction(TransactionMode.Manual)]
    public class ParameterWaveformCmd : AQCommandBase
    {
        protected override Autodesk.Revit.UI.Result ExecuteCommand(UIApplication uiapp)
        {
            UIDocument uidoc = uiapp.ActiveUIDocument;
            
            RevitWindowBase.ShowSingle<ParameterWaveformWindow>(() => new ParameterWaveformWindow(uidoc));

            return Autodesk.Revit.UI.Result.Succeeded;
        }
    }
}

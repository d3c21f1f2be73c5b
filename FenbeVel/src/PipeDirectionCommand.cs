/*
 * Revit command that opens the pipe direction window around the shared session and returns at
 * once. Picking and placing are then driven from the window.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FenbeVel.Lib;
using FenbeVel.WPF;

namespace FenbeVel;

[Transaction(TransactionMode.Manual)]
public sealed class PipeDirectionCommand : AQCommandBase
{
    protected override Result ExecuteCommand(UIApplication app)
    {
        RevitWindowBase.ShowSingle(() => new PipeDirectionWindow(PipeDirectionSession.Create(app)));
        return Result.Succeeded;
    }
}

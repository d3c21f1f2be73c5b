/*
 * Revit command that constructs an AssemblyLoader, initialises RevitWindowBase with the UI
 * application, then opens the account window if AObveTix reports signed in, else prompts sign-in.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FenbeVel.WPF;

namespace FenbeVel
{
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class AQAccountCmd : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            new AssemblyLoader();
            FenbeVel.WPF.RevitWindowBase.Init(commandData.Application);

            if (AObveTix.IsSignedIn)
            {
                FenbeVel.WPF.RevitWindowBase.ShowSingle(() => new AQAccountWindow());
            }
            else
            {
                AQLoginWindow.PromptSignIn();
            }
            // Both branches return Succeeded.
            return Result.Succeeded;
        }
    }
}

/*
 * Base for Revit external commands that use manual transactions: Execute sets up assembly loading,
 * the window base and the license, asks whether the tool may run, then calls the subclass's
 * ExecuteCommand inside a logging scope named after the command class. A Revit cancellation
 * returns Cancelled; any other exception is logged, its message is handed back to Revit, and
 * Failed is returned.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;

namespace FenbeVel.Lib
{
    [Transaction(TransactionMode.Manual)]
    public abstract class AQCommandBase : IExternalCommand
    {
        protected abstract Result ExecuteCommand(UIApplication uiapp);

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            new AssemblyLoader();
            WPF.RevitWindowBase.Init(commandData.Application);
            EnsureLicenseInitialized(commandData.Application);
            // A refusal returns Cancelled before the command body or its logging scope runs.
            if (!AObveTix.Require(ToolId))
            {
                return Result.Cancelled;
            }
            try
            {
                using (AQLogger.BeginScope("Command:" + GetType().Name))
                {
                    return ExecuteCommand(commandData.Application);
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                AQLogger.Error("Command failed: " + GetType().Name, ex);
                return Result.Failed;
            }
        }

        private static void EnsureLicenseInitialized(UIApplication uiapp)
        {
            // Setup runs only while the license state is Unknown; callbacks that are already set
            // are kept.
            if (AObveTix.State != AObveTixState.Unknown)
            {
                return;
            }
            if (AObveTix.SignInPrompt == null)
            {
                AObveTix.SignInPrompt = AQLoginWindow.PromptSignIn;
            }
            if (AObveTix.ShowMessage == null)
            {
                AObveTix.ShowMessage = message => WPF.AQMessageBox.ShowWarning(message, "FenbeVel");
            }
            AObveTix.Initialize(uiapp.Application.VersionNumber);
        }

        protected virtual string ToolId => AQToolCatalog.ByCommandClass(GetType().FullName)?.Id;
    }
}

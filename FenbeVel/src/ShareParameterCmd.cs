/*
 * Opens the shared-parameter window for the active project document, with a new
 * ShareParameterModel as its DataContext. A family document gets a warning that points to other
 * tools instead, and the command returns Cancelled without opening anything.
 */
using System.Windows.Interop;
using FenbeVel.Lib;
using FenbeVel.WPF;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace FenbeVel
{
    [Transaction(TransactionMode.Manual)]
    public class ShareParameterCmd : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            var uidoc = uiapp.ActiveUIDocument;
            if (uidoc.Document.IsFamilyDocument)
            {
                AQMessageBox.ShowWarning(
                    "Tool 34 dùng cho Project document.\n" +
                    "Để quản lý shared parameters trong Family, dùng Tool 16 hoặc Tool 17.",
                    "FenbeVel - Tool 34");
                return Result.Cancelled;
            }

            // The window and its model are created inside the factory handed to ShowSingle.
            RevitWindowBase.ShowSingle(() =>
            {
                var model = new ShareParameterModel(uidoc);
                return new ShareParameterWindow { DataContext = model };
            });

            return Result.Succeeded;
        }
    }
}

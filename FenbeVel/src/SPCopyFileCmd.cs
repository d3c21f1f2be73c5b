using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using FenbeVel.Lib;
using FenbeVel.WPF;

namespace FenbeVel
{
    /// <summary>
    /// Opens the SP Copy File window. The tool edits shared parameter text files only and makes no
    /// Revit API call.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class SPCopyFileCmd : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            RevitWindowBase.ShowSingle(() => new SPCopyFileWindow { DataContext = new SPCopyFileViewModel() });
            return Result.Succeeded;
        }
    }
}

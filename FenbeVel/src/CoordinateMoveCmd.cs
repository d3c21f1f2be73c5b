/*
 * Command that opens CoordinateMoveWindow through RevitWindowBase.ShowSingle, with a
 * CoordinateMoveModel built from the active UI document, and reports success.
 */
using Autodesk.Revit.UI;
using FenbeVel.Lib;
using FenbeVel.WPF;

namespace FenbeVel
{
	[Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]

	public class CoordinateMoveCmd : AQCommandBase
	{
		protected override Result ExecuteCommand(UIApplication uiapp)
		{
			RevitWindowBase.ShowSingle<CoordinateMoveWindow>(() =>
				new CoordinateMoveWindow(new CoordinateMoveModel(uiapp.ActiveUIDocument)));

			return Result.Succeeded;
		}
	}
}

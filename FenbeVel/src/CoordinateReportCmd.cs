/*
 * Command that opens CoordinateReportWindow through RevitWindowBase.ShowSingle, giving it a
 * CoordinateReportModel built from the active UI document, and reports success.
 */
using Autodesk.Revit.UI;
using FenbeVel.Lib;
using FenbeVel.WPF;

namespace FenbeVel
{
	[Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]

	public class CoordinateReportCmd : AQCommandBase
	{
		protected override Result ExecuteCommand(UIApplication uiapp)
		{
			RevitWindowBase.ShowSingle<CoordinateReportWindow>(() =>
				new CoordinateReportWindow(new CoordinateReportModel(uiapp.ActiveUIDocument)));

			return Result.Succeeded;
		}
	}
}

/*
 * Command that opens ChangeBubbleGridWindow through RevitWindowBase.ShowSingle, passing a factory
 * that binds a ChangeBubbleGridViewModel built from the UI application, then reports success.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using FenbeVel.Lib;
using FenbeVel.WPF;

namespace FenbeVel
{
	[Transaction(TransactionMode.Manual)]
	public class ChangeBubbleGirdCmd : AQCommandBase
	{
		protected override Result ExecuteCommand(UIApplication uiapp)
		{
			// The window is built inside a factory lambda rather than up front, so ShowSingle
			// decides whether the factory runs at all.
			RevitWindowBase.ShowSingle<ChangeBubbleGridWindow>(() =>
				new ChangeBubbleGridWindow { DataContext = new ChangeBubbleGridViewModel(uiapp) });

			return Result.Succeeded;
		}
	}
}

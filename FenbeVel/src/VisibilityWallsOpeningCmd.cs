/*
 * Reverses the visibility of every rectangular wall opening in the active view: hidden ones are
 * unhidden and visible ones are hidden. Elements are first sorted into two lists by their current
 * state. Each list is then changed with one call, all in a single named transaction.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FenbeVel.Lib;
using FenbeVel.WPF;
using System.Linq;

namespace FenbeVel
{
    [Transaction(TransactionMode.Manual)]
    public class VisibilityWallsOpeningCmd : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            Document doc = uiapp.ActiveUIDocument.Document;
            View activeView = doc.ActiveView;

            var collectors = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_SWallRectOpening)
                .ToList();

            var hideElements = new System.Collections.Generic.List<Element>();
            var unhideElements = new System.Collections.Generic.List<Element>();

            using (Transaction t = new Transaction(doc))
            {
                t.Start("FenbeVel: Toggle Wall Opening Visibility");
                foreach (var element in collectors)
                {
                    // Each element's state is read before any change is made, so an element
                    // unhidden in this run is never checked again and hidden back.
                    if (element.IsHidden(activeView))
                    {
                        unhideElements.Add(element);
                    }
                    else
                    {
                        hideElements.Add(element);
                    }
                }

                var idsToUnhide = unhideElements.Select(x => x.Id).ToList();
                var idsToHide = hideElements.Select(x => x.Id).ToList();

                // The guards skip calls for empty lists. If every opening is visible, only
                // HideElements runs. With a mix of states both calls run, so each opening is
                // reversed individually.
                if (idsToUnhide.Any())
                {
                    activeView.UnhideElements(idsToUnhide);
                }
                if (idsToHide.Any())
                {
                    activeView.HideElements(idsToHide);
                }
                t.Commit();
            }

            return Result.Succeeded;
        }
    }
}

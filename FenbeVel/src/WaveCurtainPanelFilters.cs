/*
 * Selection filters for picking curtain walls and curtain panels. Walls pass only when they have a
 * curtain grid, family instances pass only in the curtain wall panel category, and both filters
 * reject every reference.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace FenbeVel
{
    internal sealed class CurtainWallFilter : ISelectionFilter
    {
        private readonly Document _doc;

        public CurtainWallFilter(Document doc)
        {
            _doc = doc;
        }

        public bool AllowElement(Element e)
        {
            return e is Wall wall && wall.CurtainGrid != null;
        }

        public bool AllowReference(Reference r, XYZ p) => false;
    }

    internal sealed class CurtainPanelFilter : ISelectionFilter
    {
        private readonly Document _doc;

        public CurtainPanelFilter(Document doc)
        {
            _doc = doc;
        }

        public bool AllowElement(Element e)
        {
            // Compares the numeric value of the category id with the built-in category enum cast
            // to long.
            return e is FamilyInstance && e.Category?.Id.Value == (long)BuiltInCategory.OST_CurtainWallPanels;
        }

        public bool AllowReference(Reference r, XYZ p) => false;
    }
}

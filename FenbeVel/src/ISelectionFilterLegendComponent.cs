/*
 * Selection filter that accepts only elements of one fixed category id. It rejects null elements
 * or categories and never filters references.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;


namespace FenbeVel
{


    internal class ISelectionFilterLegendComponent : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {

            if (elem?.Category?.Id?.Value == -2000575)
            {
                return true;
            }


            return false;
        }

        public bool AllowReference(Reference reference, XYZ position)
        {
            return true;
        }
    }

}

/*
 * Selection filter that accepts only elements whose category id is one of two fixed values. A null
 * element or category fails the null-conditional chain and is rejected. References are never
 * filtered.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace FenbeVel
{

    internal class ISelectionFilterDetailItem : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {

            if (elem?.Category?.Id?.Value == -2002000 || elem?.Category?.Id?.Value == -2000150)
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

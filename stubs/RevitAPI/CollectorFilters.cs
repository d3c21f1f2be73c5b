// Stand-in for the Revit API (Autodesk.Revit.DB collector filters), written for FenbeVel from its call sites; not Autodesk's code.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>Passes elements of any of the categories.</summary>
    public partial class ElementMulticategoryFilter : ElementFilter
    {
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds) { _categories = new HashSet<long>(categoryIds.Select(c => c.Value)); }
    }
}

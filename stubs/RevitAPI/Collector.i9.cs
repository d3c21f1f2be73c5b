// Stand-in for the Revit API (Autodesk.Revit.DB collector filters), written for FenbeVel from its call sites; not Autodesk's code.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class FilteredElementCollector
    {
        /// <summary>
        /// The elements a view shows: the model elements (no types, no views) and the elements
        /// owned by that view. The stand-in hides nothing.
        /// </summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            _elements = document.Elements
                .Where(e => !(e is ElementType) && !(e is View))
                .Where(e => e.OwnerViewId == ElementId.InvalidElementId || e.OwnerViewId == viewId)
                .ToList();
        }

        public FilteredElementCollector WherePasses(ElementFilter filter)
        {
            _elements = _elements.Where(filter.PassesElement).ToList();
            return this;
        }
    }

    public abstract partial class ElementFilter
    {
        internal abstract bool PassesElement(Element element);
    }

    /// <summary>Passes elements of any of the categories.</summary>
    public partial class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<ElementId> _categoryIds;
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds) { _categoryIds = new HashSet<ElementId>(categoryIds); }
        internal override bool PassesElement(Element element) => element.Category != null && _categoryIds.Contains(element.Category.Id);
    }
}

// Stand-in for the Revit API (Autodesk.Revit.DB element filters), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract partial class ElementFilter
    {
        public abstract bool PassesFilter(Element element);
        public bool PassesFilter(Document document, ElementId id) => document.GetElement(id) is Element e && PassesFilter(e);
    }

    public partial class ElementCategoryFilter : ElementFilter
    {
        private readonly long _category;
        public ElementCategoryFilter(BuiltInCategory category) { _category = (long)category; }
        public ElementCategoryFilter(ElementId categoryId) { _category = categoryId.Value; }
        public override bool PassesFilter(Element element) => element?.Category?.Id.Value == _category;
    }

    public partial class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<long> _categories;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { _categories = new HashSet<long>(categories.Select(c => (long)c)); }
        public override bool PassesFilter(Element element) => element?.Category != null && _categories.Contains(element.Category.Id.Value);
    }

    public partial class ElementClassFilter : ElementFilter
    {
        private readonly Type _type;
        public ElementClassFilter(Type type) { _type = type; }
        public override bool PassesFilter(Element element) => _type.IsInstanceOfType(element);
    }

    /// <summary>Elements whose bounding box meets the outline.</summary>
    public partial class BoundingBoxIntersectsFilter : ElementFilter
    {
        private readonly Outline _outline;
        public BoundingBoxIntersectsFilter(Outline outline) { _outline = outline; }
        public override bool PassesFilter(Element element)
        {
            BoundingBoxXYZ box = element?.get_BoundingBox(null);
            return box != null && _outline.Intersects(new Outline(box.Min, box.Max), 0);
        }
    }

    public partial class LogicalOrFilter : ElementFilter
    {
        private readonly List<ElementFilter> _filters;
        public LogicalOrFilter(IList<ElementFilter> filters) { _filters = filters.ToList(); }
        public LogicalOrFilter(ElementFilter filter1, ElementFilter filter2) { _filters = new List<ElementFilter> { filter1, filter2 }; }
        public override bool PassesFilter(Element element) => _filters.Any(f => f.PassesFilter(element));
    }

    public partial class LogicalAndFilter : ElementFilter
    {
        private readonly List<ElementFilter> _filters;
        public LogicalAndFilter(IList<ElementFilter> filters) { _filters = filters.ToList(); }
        public LogicalAndFilter(ElementFilter filter1, ElementFilter filter2) { _filters = new List<ElementFilter> { filter1, filter2 }; }
        public override bool PassesFilter(Element element) => _filters.All(f => f.PassesFilter(element));
    }

    public partial class FilteredElementCollector
    {
        /// <summary>
        /// The elements a view shows: those drawn only in that view, and model elements (owned by
        /// no view). The stand-in has no visibility settings or crop.
        /// </summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            _elements = document.Elements
                .Where(e => e.OwnerViewId == ElementId.InvalidElementId ? !(e is ElementType) && !(e is View) : e.OwnerViewId == viewId)
                .ToList();
        }

        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.PassesFilter);
    }
}

// Stand-in for the Revit API (Autodesk.Revit.DB element filters), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract partial class ElementFilter
    {
        public bool PassesFilter(Document document, ElementId id) => document.GetElement(id) is Element e && PassesFilter(e);
    }

    public partial class ElementCategoryFilter : ElementFilter
    {
        public ElementCategoryFilter(BuiltInCategory category) : this(new ElementId(category)) { }
    }

    public partial class ElementClassFilter : ElementFilter
    {
        private readonly Type _type;
        public ElementClassFilter(Type type) { _type = type; }
        /// <summary>
        /// Any type is accepted and matched with IsInstanceOfType, subclasses included; Revit
        /// throws at construction for some classes, such as Room or Mullion, that have no native
        /// element class.
        /// </summary>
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
        public LogicalOrFilter(ElementFilter filter1, ElementFilter filter2) { _filters = new List<ElementFilter> { filter1, filter2 }; }
    }

    public partial class LogicalAndFilter : ElementFilter
    {
        private readonly List<ElementFilter> _filters;
        public LogicalAndFilter(IList<ElementFilter> filters) { _filters = filters.ToList(); }
        public LogicalAndFilter(ElementFilter filter1, ElementFilter filter2) { _filters = new List<ElementFilter> { filter1, filter2 }; }
        public override bool PassesFilter(Element element) => _filters.All(f => f.PassesFilter(element));
    }
}

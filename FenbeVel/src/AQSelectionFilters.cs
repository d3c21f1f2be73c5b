/*
 * Selection filters for Revit picking: by built-in category, by an arbitrary predicate, or by
 * element class. Each one decides only at element level; AllowReference accepts every reference.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace FenbeVel
{
    /// <summary>
    /// Duplicate categories passed in collapse into the set.
    /// </summary>
    public class CategorySelectionFilter : ISelectionFilter
    {
        private readonly System.Collections.Generic.HashSet<Autodesk.Revit.DB.BuiltInCategory> _categories;

        public CategorySelectionFilter(params BuiltInCategory[] categories)
        {
            _categories = new System.Collections.Generic.HashSet<BuiltInCategory>(categories);
        }

        public bool AllowElement(Element elem)
        {
            // Elements without a category are rejected before the lookup.
            if (elem?.Category == null) return false;
            return _categories.Contains(elem.Category.BuiltInCategory);
        }

        public bool AllowReference(Reference reference, XYZ position) { return true; }
    }

    public class PredicateSelectionFilter : ISelectionFilter
    {
        private readonly Func<Element, bool> _predicate;

        public PredicateSelectionFilter(Func<Element, bool> predicate)
        {
            _predicate = predicate ?? throw new ArgumentNullException(nameof(predicate));
        }

        /// <summary>
        /// An exception thrown by the predicate counts as rejection, so one faulty element does not
        /// break the pick.
        /// </summary>
        public bool AllowElement(Element elem)
        {
            if (elem == null) return false;
            try { return _predicate(elem); }
            catch { return false; }
        }

        public bool AllowReference(Reference reference, XYZ position) { return true; }
    }

    /// <summary>
    /// An "is" test, so subclasses of T are accepted too.
    /// </summary>
    public class TypeSelectionFilter<T> : ISelectionFilter where T : Element
    {
        public bool AllowElement(Element elem) { return elem is T; }
        public bool AllowReference(Reference reference, XYZ position) { return true; }
    }
}

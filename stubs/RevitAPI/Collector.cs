// Stand-in for the Revit API (Autodesk.Revit.DB.FilteredElementCollector), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>Filters the elements of a document, or of the ids given.</summary>
    public partial class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        private IEnumerable<Element> _elements;

        /// <summary>
        /// With no filter applied this yields every element of the document, whereas Revit throws
        /// when an unfiltered collector is enumerated.
        /// </summary>
        public FilteredElementCollector(Document document)
        {
            _elements = document.Elements.ToList();
        }

        /// <summary>
        /// An empty id collection gives an empty collector here, while Revit throws
        /// ArgumentException for it.
        /// </summary>
        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds)
        {
            _elements = elementIds.Select(document.GetElement).Where(e => e != null).ToList();
        }

        public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
        public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(e => e.Category?.Id.Value == (long)category);
        public FilteredElementCollector OfCategoryId(ElementId categoryId) => Where(e => e.Category?.Id == categoryId);
        public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => !(e is ElementType));

        public IList<Element> ToElements() => _elements.ToList();
        public ICollection<ElementId> ToElementIds() => _elements.Select(e => e.Id).ToList();
        public Element FirstElement() => _elements.FirstOrDefault();
        public ElementId FirstElementId() => _elements.FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
        public int GetElementCount() => _elements.Count();

        public IEnumerator<Element> GetEnumerator() => _elements.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }

        private FilteredElementCollector Where(Func<Element, bool> predicate)
        {
            _elements = _elements.Where(predicate).ToList();
            return this;
        }
    }
}

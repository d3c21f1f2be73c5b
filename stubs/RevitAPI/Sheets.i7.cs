// Stand-in for the Revit API (Autodesk.Revit.DB views, sheets, revisions, locations, project information, bindings), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewType
    {
        Undefined = 0, FloorPlan = 1, CeilingPlan = 2, Elevation = 3, ThreeD = 4, DrawingSheet = 6,
        Legend = 11, EngineeringPlan = 115, AreaPlan = 116, Section = 117, Detail = 118,
    }

    public partial class View
    {
        public bool IsTemplate { get; set; }
        public ViewType ViewType { get; set; }
    }

    public partial class ViewSheet
    {
        private List<ElementId> _revisionIds = new List<ElementId>();

        public string SheetNumber { get; set; } = string.Empty;
        /// <summary>The sheet collection the sheet belongs to; InvalidElementId for none.</summary>
        public ElementId SheetCollectionId { get; set; } = ElementId.InvalidElementId;

        public void SetAdditionalRevisionIds(ICollection<ElementId> revisionIds)
        {
            Document?.RequireTransaction();
            _revisionIds = new List<ElementId>(revisionIds);
        }

        /// <summary>The revision on the sheet with the highest sequence number; InvalidElementId for none.</summary>
        public ElementId GetCurrentRevision() =>
            _revisionIds.Select(id => Document?.GetElement(id) as Revision).Where(r => r != null)
                .OrderByDescending(r => r.SequenceNumber).FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
    }

    public partial class Revision
    {
        public int SequenceNumber { get; set; }
    }

    public partial class Viewport
    {
        public ElementId SheetId { get; set; } = ElementId.InvalidElementId;
        public ElementId ViewId { get; set; } = ElementId.InvalidElementId;
    }

    public abstract partial class Location { }

    public partial class LocationPoint : Location
    {
        public LocationPoint(XYZ point) { Point = point; }
        public XYZ Point { get; set; }
    }

    public partial class Element
    {
        /// <summary>The view that owns a view-specific element; InvalidElementId for model elements.</summary>
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
        public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
        public Location Location { get; set; }

        /// <summary>The box around the element's geometry; null for an element that has none.</summary>
        public BoundingBoxXYZ get_BoundingBox(View view) => GeometryBox();
    }

    public partial class Document
    {
        public bool IsValidObject => true;
        public ProjectInfo ProjectInformation => Elements.OfType<ProjectInfo>().FirstOrDefault();
        public BindingMap ParameterBindings { get; } = new BindingMap();
    }

    public partial class CategorySet : IEnumerable<Category>
    {
        private readonly List<Category> _items = new List<Category>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Insert(Category category) { if (_items.Contains(category)) return false; _items.Add(category); return true; }
        public IEnumerator<Category> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract partial class Binding { }

    public abstract partial class ElementBinding : Binding
    {
        public CategorySet Categories { get; set; } = new CategorySet();
    }

    /// <summary>The project's parameter bindings, in the order they were made.</summary>
    public partial class BindingMap
    {
        private readonly List<KeyValuePair<Definition, Binding>> _items = new List<KeyValuePair<Definition, Binding>>();
        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(_items.ToList());
    }

    public partial class DefinitionBindingMapIterator
    {
        private readonly List<KeyValuePair<Definition, Binding>> _items;
        private int _index = -1;

        internal DefinitionBindingMapIterator(List<KeyValuePair<Definition, Binding>> items) { _items = items; }

        public bool MoveNext() => ++_index < _items.Count;
        public void Reset() => _index = -1;
        public Definition Key => _items[_index].Key;
        public Binding Current => _items[_index].Value;
    }
}

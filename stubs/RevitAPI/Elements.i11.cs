// Stand-in for the Revit API (Autodesk.Revit.DB element members: location, level, boxes, geometry, views), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        private Location _location;
        private List<GeometryObject> _geometry;
        private bool _pinned;

        /// <summary>Where the element stands: a point or a curve; null for elements placed otherwise.</summary>
        public Location Location
        {
            get => _location;
            set { _location = value; if (value != null) value.Owner = this; }
        }

        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;

        /// <summary>The view that owns a view-specific element; InvalidElementId for model elements.</summary>
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;

        public bool Pinned
        {
            get => _pinned;
            set { Document?.RequireTransaction(); _pinned = value; }
        }

        /// <summary>The stand-in's model box of the element, set by whoever builds it; null when unknown.</summary>
        public BoundingBoxXYZ BoundingBox { get; set; }

        public BoundingBoxXYZ get_BoundingBox(View view) => BoundingBox;

        /// <summary>Gives the element geometry (the stand-in's way of modelling it); faces get references to it.</summary>
        public void SetGeometry(params GeometryObject[] geometry)
        {
            _geometry = geometry.ToList();
            for (int i = 0; i < _geometry.Count; i++)
                if (_geometry[i] is Face face) face.Reference = new Reference(this, i);
        }

        /// <summary>The element's geometry; only Revit can build it for an element not given any.</summary>
        public GeometryElement get_Geometry(Options options) =>
            _geometry != null ? new GeometryElement(_geometry) : throw new NotSupportedException("Element.get_Geometry");

        public GeometryObject GetGeometryObjectFromReference(Reference reference) =>
            _geometry != null && reference != null && reference.GeometryIndex >= 0 && reference.GeometryIndex < _geometry.Count
                ? _geometry[reference.GeometryIndex]
                : null;

        /// <summary>Elements that exist only with this one; in the stand-in, the sketches it owns.</summary>
        public IList<ElementId> GetDependentElements(ElementFilter filter) =>
            Document.Elements.Where(e => e is Sketch s && s.OwnerId == Id && (filter == null || filter.PassesElement(e)))
                .Select(e => e.Id).ToList();
    }

    public partial class Location
    {
        internal Element Owner { get; set; }

        /// <summary>Turns the location about an axis; false when it cannot be turned.</summary>
        public virtual bool Rotate(Line axis, double angle) => false;
    }

    public partial class LocationPoint : Location
    {
        private XYZ _point;

        public LocationPoint(XYZ point, double rotation = 0) { _point = point; Rotation = rotation; }

        public XYZ Point
        {
            get => _point;
            set { Owner?.Document?.RequireTransaction(); _point = value; }
        }

        /// <summary>Angle about Z, in radians.</summary>
        public double Rotation { get; private set; }

        public override bool Rotate(Line axis, double angle)
        {
            Owner?.Document?.RequireTransaction();
            Transform turn = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin);
            _point = turn.OfPoint(_point);
            if (Math.Abs(Math.Abs(axis.Direction.Z) - 1) < 1e-9) Rotation += angle * Math.Sign(axis.Direction.Z);
            return true;
        }
    }

    public partial class LocationCurve : Location
    {
        private Curve _curve;

        public LocationCurve(Curve curve) { _curve = curve; }

        public Curve Curve
        {
            get => _curve;
            set { Owner?.Document?.RequireTransaction(); _curve = value; }
        }

        public override bool Rotate(Line axis, double angle)
        {
            Owner?.Document?.RequireTransaction();
            _curve = _curve.CreateTransformed(Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));
            return true;
        }
    }

    public partial class Instance
    {
        /// <summary>Placement of the instance: its location point, turned by its rotation; identity when it has none.</summary>
        public Transform GetTransform()
        {
            if (!(Location is LocationPoint lp)) return Transform.Identity;
            Transform t = Transform.CreateRotation(XYZ.BasisZ, lp.Rotation);
            t.Origin = lp.Point;
            return t;
        }
    }

    public partial class Level
    {
        public double Elevation { get; set; }

        /// <summary>Elevation above the Project Base Point, which the stand-in keeps at the internal origin.</summary>
        public double ProjectElevation => Elevation;
    }

    public enum ViewType { Undefined = 0, FloorPlan = 1, CeilingPlan = 2, Elevation = 3, ThreeD = 4 }

    public partial class View
    {
        public bool IsTemplate { get; set; }
        public ViewType ViewType { get; set; }
        /// <summary>The level a plan view is associated with; null for other views.</summary>
        public Level GenLevel { get; set; }
    }

    public partial class CurveElement
    {
        public Curve GeometryCurve { get; set; }
    }

    public partial class CurveArray : IEnumerable<Curve>
    {
        private readonly List<Curve> _curves = new List<Curve>();
        public int Size => _curves.Count;
        public void Append(Curve curve) => _curves.Add(curve);
        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class CurveArrArray : IEnumerable<CurveArray>
    {
        private readonly List<CurveArray> _loops = new List<CurveArray>();
        public int Size => _loops.Count;
        public void Append(CurveArray loop) => _loops.Add(loop);
        public IEnumerator<CurveArray> GetEnumerator() => _loops.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Sketch
    {
        /// <summary>The element whose boundary this sketch is.</summary>
        public ElementId OwnerId { get; set; } = ElementId.InvalidElementId;
        public CurveArrArray Profile { get; set; }
    }

    public partial class ImportInstance
    {
        public bool IsLinked { get; set; }
    }

    public partial class CurtainGrid
    {
        private readonly List<ElementId> _panelIds = new List<ElementId>();
        public ICollection<ElementId> GetPanelIds() => new List<ElementId>(_panelIds);
        /// <summary>Puts a panel in the grid (the stand-in's way of building one).</summary>
        public void AddPanel(ElementId panelId) => _panelIds.Add(panelId);
    }

    public partial class Wall
    {
        /// <summary>The grid of a curtain wall; null for basic and stacked walls.</summary>
        public CurtainGrid CurtainGrid { get; set; }
    }

    public partial class Panel : FamilyInstance { }

    public abstract partial class ElementFilter
    {
        public abstract bool PassesElement(Element element);
    }

    public partial class ElementClassFilter : ElementFilter
    {
        private readonly Type _type;
        public ElementClassFilter(Type type) { _type = type; }
        public override bool PassesElement(Element element) => _type.IsInstanceOfType(element);
    }

    /// <summary>Instances of one family type.</summary>
    public partial class FamilyInstanceFilter : ElementFilter
    {
        private readonly ElementId _symbolId;
        public FamilyInstanceFilter(Document document, ElementId familySymbolId) { _symbolId = familySymbolId; }
        public override bool PassesElement(Element element) => element is FamilyInstance && element.GetTypeId() == _symbolId;
    }

    public partial class FilteredElementCollector
    {
        /// <summary>The elements a view shows: model elements and the view's own, not types or views.</summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            _elements = document.Elements
                .Where(e => !(e is ElementType) && !(e is View) && (e.OwnerViewId == ElementId.InvalidElementId || e.OwnerViewId == viewId))
                .ToList();
        }

        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.PassesElement);
    }

    public partial class Document
    {
        public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);

        /// <summary>Revit rebuilds derived geometry here; the stand-in keeps none, so only the transaction rule applies.</summary>
        public void Regenerate() => RequireTransaction();
    }

    public static partial class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
    }

    public abstract partial class Definition
    {
        private ForgeTypeId _dataType;
        /// <summary>The spec of the values; empty when none was given.</summary>
        public ForgeTypeId GetDataType() => _dataType ?? new ForgeTypeId();
        /// <summary>Gives the definition its spec (the stand-in's way of creating one).</summary>
        public void SetDataType(ForgeTypeId dataType) => _dataType = dataType;
    }
}

// Stand-in for the Revit API (Autodesk.Revit.DB elements, locations, moves), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ElementId
    {
        public ElementId(BuiltInCategory builtInCategory) : this((long)builtInCategory) { }
        public ElementId(BuiltInParameter builtInParameter) : this((long)builtInParameter) { }
    }

    /// <summary>Where an element sits: a point or a curve.</summary>
    public abstract partial class Location
    {
        internal abstract void Move(XYZ translation);
    }

    public partial class LocationPoint : Location
    {
        public LocationPoint(XYZ point) { Point = point; }
        public XYZ Point { get; set; }
        internal override void Move(XYZ translation) => Point = Point + translation;
    }

    public partial class LocationCurve : Location
    {
        public LocationCurve(Curve curve) { Curve = curve; }
        public Curve Curve { get; set; }
        internal override void Move(XYZ translation) => Curve = Curve.CreateTransformed(Transform.CreateTranslation(translation));
    }

    public partial class Element
    {
        private BoundingBoxXYZ _boundingBox;

        /// <summary>The view that owns a view-specific element; InvalidElementId for model elements.</summary>
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;

        public Location Location { get; set; }

        /// <summary>Gives the element its extents (the stand-in has no geometry to measure).</summary>
        public void SetBoundingBox(BoundingBoxXYZ box) => _boundingBox = box;

        /// <summary>
        /// The element's extents: null when it has none, or when it belongs to another view than
        /// the one asked about.
        /// </summary>
        public BoundingBoxXYZ get_BoundingBox(View view)
        {
            if (_boundingBox == null) return ComputeBoundingBox();
            if (view != null && OwnerViewId != ElementId.InvalidElementId && OwnerViewId != view.Id) return null;
            return new BoundingBoxXYZ { Min = _boundingBox.Min, Max = _boundingBox.Max, Transform = _boundingBox.Transform, Enabled = _boundingBox.Enabled };
        }

        /// <summary>The geometry given with SetGeometry; null when it was given none.</summary>
        public GeometryElement get_Geometry(Options options) => _geometry;

        /// <summary>The face or edge a reference names, when the reference carries it.</summary>
        public GeometryObject GetGeometryObjectFromReference(Reference reference) =>
            reference != null && reference.ElementId == Id ? reference.GeometryObject : null;

        /// <summary>The elements deleted with this one (its instances, for a type), optionally filtered.</summary>
        public IList<ElementId> GetDependentElements(ElementFilter filter)
        {
            if (Document == null) return new List<ElementId>();
            return Document.Elements
                .Where(e => e.TypeId == Id && (filter == null || filter.PassesFilter(e)))
                .Select(e => e.Id)
                .ToList();
        }

        /// <summary>Moves the element's location and extents.</summary>
        internal virtual void MoveBy(XYZ translation)
        {
            Location?.Move(translation);
            if (_boundingBox != null)
                _boundingBox = new BoundingBoxXYZ { Min = _boundingBox.Min + translation, Max = _boundingBox.Max + translation, Transform = _boundingBox.Transform, Enabled = _boundingBox.Enabled };
        }
    }

    public partial class Document
    {
        private Autodesk.Revit.Creation.Document _create;

        public Element GetElement(Reference reference) => reference == null ? null : GetElement(reference.ElementId);

        /// <summary>The stand-in's documents never close.</summary>
        public bool IsValidObject => true;

        public Autodesk.Revit.Creation.Document Create => _create ??= new Autodesk.Revit.Creation.Document(this);
    }

    public static partial class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementId, XYZ translation)
        {
            document.RequireTransaction();
            Element element = document.GetElement(elementId)
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist in the document.");
            element.MoveBy(translation);
        }
    }

    public partial class Parameter
    {
        /// <summary>
        /// Sets a number from its text. A length, area or angle is read in the parameter's display
        /// unit (a trailing unit symbol is ignored); false when the text holds no number or the
        /// parameter holds no number.
        /// </summary>
        public bool SetValueString(string valueString)
        {
            if (valueString == null) return false;
            string text = valueString.Trim();
            int end = 0;
            while (end < text.Length && (char.IsDigit(text[end]) || "+-.eE".IndexOf(text[end]) >= 0)) end++;
            string number = text.Substring(0, end);
            switch (StorageType)
            {
                case StorageType.Integer:
                    if (end != text.Length || !int.TryParse(number, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) return false;
                    return Set(i);
                case StorageType.Double:
                    if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return false;
                    return Set(_unitTypeId == null ? d : UnitUtils.ConvertToInternalUnits(d, _unitTypeId));
                default:
                    return false;
            }
        }
    }
}

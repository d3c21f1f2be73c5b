// Stand-in for the Revit API (Autodesk.Revit.DB locations, base points, project location, moving), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>Where an element sits.</summary>
    public partial class Location { }

    public partial class LocationPoint : Location
    {
        public LocationPoint(XYZ point) { Point = point; }
        /// <summary>In internal coordinates (feet).</summary>
        public XYZ Point { get; set; }
    }

    public partial class Element
    {
        public Location Location { get; set; }
        /// <summary>The view owning a view-specific element; InvalidElementId for model elements.</summary>
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;

        public Parameter get_Parameter(Guid guid) =>
            guid == Guid.Empty ? null : Parameters.FirstOrDefault(p => p.IsShared && p.GUID == guid);
    }

    /// <summary>The project base point (IsShared false) or the survey point (IsShared true).</summary>
    public partial class BasePoint
    {
        public bool IsShared { get; set; }
        /// <summary>In internal coordinates (feet).</summary>
        public XYZ Position { get; set; } = XYZ.Zero;
    }

    public partial class ProjectLocation
    {
        /// <summary>Shared (survey) coordinates → internal coordinates.</summary>
        public Transform TotalTransform { get; set; } = Transform.Identity;
        public Transform GetTotalTransform() => new Transform(TotalTransform);
    }

    public partial class Document
    {
        private ProjectLocation _activeProjectLocation;
        public ProjectLocation ActiveProjectLocation
        {
            get => _activeProjectLocation ??= new ProjectLocation();
            set => _activeProjectLocation = value;
        }
    }

    public static partial class ElementTransformUtils
    {
        /// <summary>Moves a point-located element by a vector (feet).</summary>
        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation)
        {
            document.RequireTransaction();
            Element e = document.GetElement(elementToMove) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("No element has that id.");
            if (!(e.Location is LocationPoint lp))
                throw new NotSupportedException("ElementTransformUtils.MoveElement of an element without a point location");
            lp.Point = lp.Point + translation;
        }
    }

    public partial class FilteredElementCollector
    {
        /// <summary>The elements of a view: model elements and the elements the view owns (no types, no views).</summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            if (!(document.GetElement(viewId) is View))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a view of the document.");
            _elements = document.Elements
                .Where(e => !(e is ElementType) && !(e is View) && (e.OwnerViewId == viewId || e.OwnerViewId == ElementId.InvalidElementId))
                .ToList();
        }
    }
}

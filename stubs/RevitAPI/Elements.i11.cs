// Stand-in for the Revit API (Autodesk.Revit.DB element members: location, level, boxes, geometry, views), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Location
    {
        /// <summary>Turns the location about an axis; false when it cannot be turned.</summary>
        public virtual bool Rotate(Line axis, double angle) => false;
    }

    public partial class LocationPoint : Location
    {
        public override bool Rotate(Line axis, double angle)
        {
            Owner?.Document?.RequireTransaction();
            Transform turn = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin);
            Point = turn.OfPoint(Point);
            if (Math.Abs(Math.Abs(axis.Direction.Z) - 1) < 1e-9) Rotation += angle * Math.Sign(axis.Direction.Z);
            return true;
        }
    }

    public partial class LocationCurve : Location
    {
        private Curve _curve;

        public override bool Rotate(Line axis, double angle)
        {
            Owner?.Document?.RequireTransaction();
            _curve = _curve.CreateTransformed(Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));
            return true;
        }
    }

    public partial class Sketch
    {
        /// <summary>The element whose boundary this sketch is.</summary>
        public ElementId OwnerId { get; set; } = ElementId.InvalidElementId;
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

    /// <summary>Instances of one family type.</summary>
    public partial class FamilyInstanceFilter : ElementFilter
    {
        private readonly ElementId _symbolId;
        public FamilyInstanceFilter(Document document, ElementId familySymbolId) { _symbolId = familySymbolId; }
        public override bool PassesFilter(Element element) => element is FamilyInstance && element.GetTypeId() == _symbolId;
    }
}

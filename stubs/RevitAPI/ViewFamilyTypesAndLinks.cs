// Stand-in for the Revit API (Autodesk.Revit.DB views, view family types, links), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum ViewFamily { Invalid = 101, ThreeDimensional = 102, Walkthrough = 103, ImageView = 104, Schedule = 105, CostReport = 106, Sheet = 107, FloorPlan = 109, CeilingPlan = 110, Elevation = 111, Section = 112, Detail = 113, Drafting = 114, Legend = 115, StructuralPlan = 116, AreaPlan = 117 }

    public partial class View
    {
        public PartsVisibility PartsVisibility { get; set; } = PartsVisibility.ShowOriginalOnly;

        private SketchPlane _sketchPlane;
        /// <summary>The work plane of the view.</summary>
        public SketchPlane SketchPlane
        {
            get => _sketchPlane;
            set { Document?.RequireTransaction(); _sketchPlane = value; }
        }
    }

    public partial class View3D
    {
        private BoundingBoxXYZ _sectionBox = new BoundingBoxXYZ();

        public bool IsSectionBoxActive { get; set; }
        public BoundingBoxXYZ GetSectionBox() => new BoundingBoxXYZ { Min = _sectionBox.Min, Max = _sectionBox.Max };
        public void SetSectionBox(BoundingBoxXYZ boundingBox)
        {
            Document?.RequireTransaction();
            _sectionBox = new BoundingBoxXYZ { Min = boundingBox.Min, Max = boundingBox.Max };
        }

        /// <summary>An isometric 3D view of the view family type.</summary>
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType type) || type.ViewFamily != ViewFamily.ThreeDimensional)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Not a 3D view family type.");
            var direction = new XYZ(-1, 1, -1).Normalize();
            XYZ right = direction.CrossProduct(XYZ.BasisZ).Normalize();
            return document.Add(new View3D
            {
                Name = "{3D}",
                TypeId = viewFamilyTypeId,
                ViewType = ViewType.ThreeD,
                ViewDirection = -direction,
                RightDirection = right,
                UpDirection = right.CrossProduct(direction).Normalize()
            });
        }
    }

    public partial class ViewFamilyType
    {
        public ViewFamily ViewFamily { get; set; } = ViewFamily.Invalid;
    }

    public partial class RevitLinkInstance
    {
        /// <summary>The linked model; null when the link is not loaded (set by a test).</summary>
        public Document LinkDocument { get; set; }
        /// <summary>Link to host coordinates.</summary>
        public Transform TotalTransform { get; set; } = Transform.Identity;
        public Document GetLinkDocument() => LinkDocument;
        public Transform GetTotalTransform() => new Transform(TotalTransform);
    }

    public partial class Reference
    {
        /// <summary>This reference into a linked model, seen from the host.</summary>
        public Reference CreateLinkReference(RevitLinkInstance linkInstance) =>
            new Reference(linkInstance) { LinkedElementId = ElementId };
    }

    public partial class CurveElement
    {
        public SketchPlane SketchPlane { get; set; }
    }

    public partial class Instance
    {
        /// <summary>Instance to model coordinates.</summary>
        public virtual Transform GetTransform()
        {
            var t = Transform.CreateRotation(XYZ.BasisZ, (Location as LocationPoint)?.Rotation ?? 0);
            t.Origin = (Location as LocationPoint)?.Point ?? XYZ.Zero;
            return t;
        }
    }
}

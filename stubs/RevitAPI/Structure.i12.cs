// Stand-in for the Revit API (Autodesk.Revit.DB.Structure and element creation), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB.Structure
{
    /// <summary>The structural role a new family instance is placed with.</summary>
    public enum StructuralType { NonStructural = 0, Beam = 1, Brace = 2, Column = 3, Footing = 4, UnknownFraming = 5 }

    public static partial class StructuralFramingUtils
    {
        public static void DisallowJoinAtEnd(FamilyInstance familyInstance, int end)
        {
            if (end != 0 && end != 1) throw new Autodesk.Revit.Exceptions.ArgumentException("The end must be 0 or 1.");
            familyInstance.Document?.RequireTransaction();
            familyInstance.JoinDisallowed[end] = true;
        }
    }
}

namespace Autodesk.Revit.DB
{
    public enum FamilyPlacementType { Invalid = 0, OneLevelBased, CurveDrivenStructural }

    public enum ShellLayerType { Interior = 0, Exterior = 1 }

    public partial class ElementId
    {
        public ElementId(BuiltInCategory id) : this((long)id) { }
    }

    public partial class Element
    {
        /// <summary>The level the element is placed on; InvalidElementId for none.</summary>
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;

        /// <summary>Gives the element a built-in parameter (as Revit gives elements of its kind).</summary>
        internal Parameter AddBuiltIn(BuiltInParameter bip, StorageType storageType) =>
            AddParameter(new InternalDefinition { Name = bip.ToString(), BuiltInParameter = bip }, storageType);
    }

    public partial class Level
    {
        /// <summary>Height in feet above the project's elevation base.</summary>
        public double Elevation { get; set; }
        /// <summary>Height above the project base point, which the stand-in keeps at elevation 0.</summary>
        public double ProjectElevation => Elevation;
    }

    public partial class Grid
    {
        public Curve Curve { get; set; }
    }

    public partial class Family
    {
        public FamilyPlacementType FamilyPlacementType { get; set; } = FamilyPlacementType.OneLevelBased;
    }

    public partial class Instance
    {
        /// <summary>Where the instance sits: its local frame in model coordinates.</summary>
        public Transform PlacementTransform { get; set; } = Transform.Identity;
        public Transform GetTransform() => new Transform(PlacementTransform);
    }

    public partial class FamilyInstance
    {
        public StructuralType StructuralType { get; internal set; }
        internal bool[] JoinDisallowed { get; } = new bool[2];
    }

    public partial class LocationPoint
    {
        /// <summary>Rotation in radians about the Z axis.</summary>
        public double Rotation { get; set; }
    }

    public partial class LocationCurve : Location
    {
        public LocationCurve(Curve curve) { Curve = curve; }
        public Curve Curve { get; set; }
    }

    public partial class RevitLinkInstance
    {
        /// <summary>The loaded linked model; null when the link is not loaded.</summary>
        public Document LinkedDocument { get; set; }
        public Document GetLinkDocument() => LinkedDocument;
        public Transform GetTotalTransform() => GetTransform();
    }

    public partial class DirectShape
    {
        public string ApplicationId { get; set; } = string.Empty;
        public string ApplicationDataId { get; set; } = string.Empty;

        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            var shape = document.Add(new DirectShape { Category = Category.GetCategory(document, categoryId) });
            document.ApplyBindings(shape);
            return shape;
        }

        public void SetShape(IList<GeometryObject> shape)
        {
            Document?.RequireTransaction();
            SetGeometry(shape);
        }
    }

    public partial class Floor
    {
        private List<CurveLoop> _profile = new List<CurveLoop>();

        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
        {
            if (!(document.GetElement(floorTypeId) is FloorType))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a floor type.");
            if (!(document.GetElement(levelId) is Level))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a level.");
            if (profile == null || profile.Count == 0 || profile.Any(l => l.IsOpen()))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The profile must be closed loops.");
            var floor = document.Add(new Floor
            {
                TypeId = floorTypeId,
                LevelId = levelId,
                Category = Category.GetCategory(document, BuiltInCategory.OST_Floors),
                _profile = profile.ToList(),
            });
            document.ApplyBindings(floor);
            return floor;
        }
    }

    public static partial class ElementTransformUtils
    {
        /// <summary>Turns the element's location (and geometry) about the axis.</summary>
        public static void RotateElement(Document document, ElementId elementId, Line axis, double angle)
        {
            document.RequireTransaction();
            Element e = document.GetElement(elementId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not in the document.");
            Transform t = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin);
            if (e.Location is LocationPoint lp)
            {
                lp.Point = t.OfPoint(lp.Point);
                if (axis.Direction.CrossProduct(XYZ.BasisZ).IsZeroLength()) lp.Rotation += angle * Math.Sign(axis.Direction.Z);
            }
            else if (e.Location is LocationCurve lc) lc.Curve = lc.Curve.CreateTransformed(t);
            if (e is Instance inst) inst.PlacementTransform = t.Multiply(inst.PlacementTransform);
        }
    }

    public static partial class HostObjectUtils
    {
        public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType shellLayerType) =>
            throw new NotSupportedException("HostObjectUtils.GetSideFaces needs Revit's geometry kernel to find a wall's side faces.");
    }

    public partial class Document
    {
        private Autodesk.Revit.Creation.Document _create;
        public Autodesk.Revit.Creation.Document Create => _create ??= new Autodesk.Revit.Creation.Document(this);

        public bool LoadFamily(string filename) =>
            throw new NotSupportedException("Document.LoadFamily needs Revit to read the family file.");
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    /// <summary>Creates elements in a document.</summary>
    public partial class Document
    {
        private readonly Autodesk.Revit.DB.Document _doc;
        internal Document(Autodesk.Revit.DB.Document doc) { _doc = doc; }

        /// <summary>An instance at a point, on a level; a column gets its base and top level parameters.</summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            FamilyInstance fi = New(symbol, level, structuralType);
            fi.Location = new LocationPoint(location);
            fi.PlacementTransform = Transform.CreateTranslation(location);
            if (structuralType == StructuralType.Column)
            {
                fi.AddBuiltIn(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM, StorageType.ElementId).Set(level.Id);
                fi.AddBuiltIn(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, StorageType.ElementId).Set(level.Id);
                fi.AddBuiltIn(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM, StorageType.Double).Set(0.0);
                fi.AddBuiltIn(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM, StorageType.Double).Set(0.0);
            }
            return fi;
        }

        /// <summary>An instance driven by a curve (a beam), on a level; its frame runs along the curve.</summary>
        public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            FamilyInstance fi = New(symbol, level, structuralType);
            fi.Location = new LocationCurve(curve);
            XYZ start = curve.GetEndPoint(0);
            XYZ x = (curve.GetEndPoint(1) - start).Normalize();
            XYZ y = XYZ.BasisZ.CrossProduct(x);
            y = y.IsZeroLength() ? XYZ.BasisY : y.Normalize();
            fi.PlacementTransform = new Transform(Transform.Identity) { Origin = start, BasisX = x, BasisY = y, BasisZ = x.CrossProduct(y) };
            return fi;
        }

        private FamilyInstance New(FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            if (symbol == null || _doc.GetElement(symbol.Id) != symbol)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not in the document.");
            if (!symbol.IsActive)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.");
            var fi = _doc.Add(new FamilyInstance
            {
                TypeId = symbol.Id,
                Category = symbol.Category,
                LevelId = level?.Id ?? ElementId.InvalidElementId,
                StructuralType = structuralType,
            });
            _doc.ApplyBindings(fi);
            return fi;
        }
    }
}

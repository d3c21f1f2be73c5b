// Stand-in for the Revit API (Autodesk.Revit.DB element locations, levels, walls, geometry access), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>Where an element stands: a point or a curve.</summary>
    public abstract partial class Location
    {
        internal Element Owner { get; set; }
        internal void RequireTransaction() => Owner?.Document?.RequireTransaction();
    }

    public partial class LocationPoint : Location
    {
        private double _rotation;

        public LocationPoint(XYZ point, double rotation) : this(point) { _rotation = rotation; }

        /// <summary>Rotation about Z, radians.</summary>
        public double Rotation
        {
            get => _rotation;
            internal set => _rotation = value;
        }
    }

    public partial class Element
    {
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;

        /// <summary>Gives the element a bounding box (the stand-in's way of describing its extent).</summary>
        public void SetBoundingBox(XYZ min, XYZ max) => SetBoundingBox(new BoundingBoxXYZ { Min = min, Max = max });

        internal virtual BoundingBoxXYZ ComputeBoundingBox() => null;

        internal void RotateBy(Transform rotation, double angle)
        {
            if (Location is LocationPoint lp) { lp.Point = rotation.OfPoint(lp.Point); lp.Rotation += angle; }
            else if (Location is LocationCurve lc) lc.Curve = lc.Curve.CreateTransformed(rotation);
        }
    }

    public partial class Reference
    {
        /// <summary>A reference to a face or edge of the element (the stand-in's way of picking one).</summary>
        public Reference(Element element, GeometryObject geometryObject) : this(element) { GeometryObject = geometryObject; }

        internal GeometryObject GeometryObject { get; set; }

        /// <summary>"uniqueId:index"; the index says which of the element's references it is.</summary>
        public string ConvertToStableRepresentation(Document document) =>
            (document.GetElement(ElementId)?.UniqueId ?? ElementId.Value.ToString()) + ":" + document.StableIndex(this);

        public static Reference ParseFromStableRepresentation(Document document, string representation)
        {
            Reference r = document.FromStable(representation);
            if (r == null) throw new Autodesk.Revit.Exceptions.ArgumentException("Not a valid stable representation: " + representation);
            return r;
        }
    }

    public partial class Document
    {
        private readonly List<(string, Reference)> _stable = new List<(string, Reference)>();

        /// <summary>
        /// Indices count across the whole document, in the order references are first converted,
        /// and are held only by this Document object, so a string made here parses only in that
        /// same object; Revit's stable representations are meant to stay valid after the document
        /// is closed and reopened.
        /// </summary>
        internal int StableIndex(Reference reference)
        {
            string owner = GetElement(reference.ElementId)?.UniqueId ?? reference.ElementId.Value.ToString();
            int found = _stable.FindIndex(s => ReferenceEquals(s.Item2, reference)
                || (s.Item1 == owner && s.Item2.GeometryObject != null && ReferenceEquals(s.Item2.GeometryObject, reference.GeometryObject)));
            if (found >= 0) return found;
            _stable.Add((owner, reference));
            return _stable.Count - 1;
        }

        internal Reference FromStable(string representation)
        {
            int colon = representation?.LastIndexOf(':') ?? -1;
            if (colon < 0 || !int.TryParse(representation.Substring(colon + 1), out int index) || index < 0 || index >= _stable.Count) return null;
            return _stable[index].Item1 == representation.Substring(0, colon) ? _stable[index].Item2 : null;
        }
    }

    public partial class ProjectLocation
    {
        /// <summary>Shared position of the internal origin.</summary>
        public ProjectPosition Position { get => _origin; set => _origin = value; }
    }

    public partial class Level
    {
        /// <summary>Elevation above the project base point, feet.</summary>
        public double Elevation { get; set; }
        /// <summary>
        /// Returns Elevation unchanged in this stub; in Revit, Elevation is measured from the
        /// elevation base set by the level's type and ProjectElevation from the project origin, so
        /// the two can differ.
        /// </summary>
        public double ProjectElevation => Elevation;
    }

    public enum WallKind { Unknown = -1, Basic = 0, Curtain = 1, Stacked = 2 }

    public enum WallLocationLine { WallCenterline = 0, CoreCenterline = 1, FinishFaceExterior = 2, FinishFaceInterior = 3, CoreExterior = 4, CoreInterior = 5 }

    public partial class WallType
    {
        public WallKind Kind { get; set; } = WallKind.Basic;
    }

    public partial class Wall
    {
        /// <summary>
        /// A wall along the curve on the level, with its base offset and unconnected height, and
        /// the parameters Revit gives every wall.
        /// </summary>
        public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
        {
            document.RequireTransaction();
            if (!(document.GetElement(wallTypeId) is WallType)) throw new Autodesk.Revit.Exceptions.ArgumentException("Not a wall type.");
            if (!(document.GetElement(levelId) is Level)) throw new Autodesk.Revit.Exceptions.ArgumentException("Not a level.");
            if (height <= 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The height must be positive.");
            var wall = new Wall
            {
                TypeId = wallTypeId,
                LevelId = levelId,
                Category = Category.GetCategory(document, BuiltInCategory.OST_Walls),
                Location = new LocationCurve(curve),
                Flipped = flip
            };
            Parameter Add(BuiltInParameter bip, string name, StorageType type) =>
                wall.AddParameter(new InternalDefinition { Name = name, BuiltInParameter = bip }, type);
            Add(BuiltInParameter.WALL_BASE_CONSTRAINT, "Base Constraint", StorageType.ElementId).Set(levelId);
            Add(BuiltInParameter.WALL_BASE_OFFSET, "Base Offset", StorageType.Double).Set(offset);
            Add(BuiltInParameter.WALL_HEIGHT_TYPE, "Top Constraint", StorageType.ElementId).Set(ElementId.InvalidElementId);
            Add(BuiltInParameter.WALL_TOP_OFFSET, "Top Offset", StorageType.Double).Set(0.0);
            Add(BuiltInParameter.WALL_USER_HEIGHT_PARAM, "Unconnected Height", StorageType.Double).Set(height);
            Add(BuiltInParameter.WALL_KEY_REF_PARAM, "Location Line", StorageType.Integer).Set(0);
            Add(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT, "Structural", StorageType.Integer).Set(structural ? 1 : 0);
            return document.Add(wall);
        }

        public bool Flipped { get; private set; }
        public void Flip() { Document?.RequireTransaction(); Flipped = !Flipped; }

        /// <summary>The box of the location line widened by half the wall's width, from base to top.</summary>
        internal override BoundingBoxXYZ ComputeBoundingBox()
        {
            if (!(Location is LocationCurve lc) || lc.Curve == null || Document == null) return null;
            double levelZ = (Document.GetElement(get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT)?.AsElementId() ?? LevelId) as Level)?.Elevation ?? 0;
            double bottom = levelZ + (get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0);
            double top = Document.GetElement(get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.AsElementId() ?? ElementId.InvalidElementId) is Level topLevel
                ? topLevel.Elevation + (get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.AsDouble() ?? 0)
                : bottom + (get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 0);
            IList<XYZ> points = lc.Curve.Tessellate();
            // Widens the box by half the width on both X and Y, whatever the wall's direction,
            // unlike Revit, which takes the box from the wall's actual geometry; for a 1 ft wide
            // wall at 45 degrees, the box here reaches 0.5 ft past the curve where the faces reach
            // about 0.35 ft.
            double half = Width / 2;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X) - half, points.Min(p => p.Y) - half, Math.Min(bottom, top)),
                Max = new XYZ(points.Max(p => p.X) + half, points.Max(p => p.Y) + half, Math.Max(bottom, top))
            };
        }
    }

    /// <summary>Wall end joins: both ends allow joins until told otherwise.</summary>
    public static partial class WallUtils
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Wall, bool[]> _disallowed = new System.Runtime.CompilerServices.ConditionalWeakTable<Wall, bool[]>();

        private static bool[] Ends(Wall wall) => _disallowed.GetValue(wall, _ => new bool[2]);

        public static bool IsWallJoinAllowedAtEnd(Wall wall, int end) => !Ends(wall)[Check(end)];

        public static void AllowWallJoinAtEnd(Wall wall, int end) { wall.Document?.RequireTransaction(); Ends(wall)[Check(end)] = false; }

        public static void DisallowWallJoinAtEnd(Wall wall, int end) { wall.Document?.RequireTransaction(); Ends(wall)[Check(end)] = true; }

        private static int Check(int end) =>
            end == 0 || end == 1 ? end : throw new Autodesk.Revit.Exceptions.ArgumentException("The end index must be 0 or 1.");
    }
}

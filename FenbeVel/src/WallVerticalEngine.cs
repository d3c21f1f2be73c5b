using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    /// <summary>
    /// Panel values of Wall Tools Vertical, copied before a pick loop starts. Lengths are in mm;
    /// level ids are raw values (InvalidElementId when none was chosen).
    /// </summary>
    public class WallVerticalRequest
    {
        public WallPlacement Placement { get; set; }
        public long WallTypeIdValue { get; set; } = ElementId.InvalidElementId.Value;
        /// <summary>Index into the panel's location line list (wall centerline = 0 … core interior = 5).</summary>
        public int LocationLine { get; set; }
        public double LocationOffsetMm { get; set; }
        public bool FlipOrientation { get; set; }
        public WallBaseMode BaseMode { get; set; }
        public long ManualLevelIdValue { get; set; } = ElementId.InvalidElementId.Value;
        public double ManualBaseOffsetMm { get; set; }
        public WallTopMode TopMode { get; set; }
        public double UnconnectedHeightMm { get; set; } = 3300.0;
        public long TopLevelIdValue { get; set; } = ElementId.InvalidElementId.Value;
        public double TopOffsetMm { get; set; }
        public double StartTrimMm { get; set; }
        public double EndTrimMm { get; set; }
    }

    /// <summary>Saved panel state of Wall Tools Vertical; levels and the wall type are kept by name.</summary>
    public class WallVerticalSettings
    {
        public bool PlacementAbove { get; set; } = true;
        public bool PickLine { get; set; } = true;
        public int LocationLine { get; set; }
        public double LocationOffsetMm { get; set; }
        public bool FlipOrientation { get; set; }
        public double UnconnectedHeightMm { get; set; } = 3300.0;
        public double TopOffsetMm { get; set; }
        public double StartTrimMm { get; set; }
        public double EndTrimMm { get; set; }
        public bool UpToLevel { get; set; }
        public string WallTypeName { get; set; }
        public string TopLevelName { get; set; }
        public bool AutoBase { get; set; } = true;
        public string ManualLevelName { get; set; }
        public double ManualBaseOffsetMm { get; set; }
        public bool CutByPoint { get; set; } = true;
        public string CutLevelName { get; set; }
        public double CutOffsetMm { get; set; }
    }

    /// <summary>Where a new wall sits: its base level and offset, and either a height or a top level.</summary>
    internal sealed class WallVerticalPlacement
    {
        public long BaseLevelIdValue { get; set; }
        public double BaseOffsetFt { get; set; }
        public double HeightFt { get; set; }
        public long TopLevelIdValue { get; set; } = ElementId.InvalidElementId.Value;
        public double TopOffsetFt { get; set; }
    }

    /// <summary>
    /// Creates walls stacked above or below a picked edge or wall, and splits a wall in two at a
    /// height. The callers open the transaction.
    /// </summary>
    public static class WallVerticalEngine
    {
        private const double Tol = 1e-6;

        /// <summary>
        /// A wall along the curve in plan. Above: its base is at anchorAbs (ft); below: its top is.
        /// </summary>
        public static Wall CreateFromCurve(Document doc, Curve curve, double anchorAbs, WallVerticalRequest req)
        {
            if (!(doc.GetElement(new ElementId(req.WallTypeIdValue)) is WallType))
                throw new InvalidOperationException("Wall type no longer exists.");
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .Select(l => (l.Id.Value, l.Elevation)).ToList();
            WallVerticalPlacement place = Place(anchorAbs, req, levels);
            double baseElevation = levels.First(l => l.Value == place.BaseLevelIdValue).Elevation;

            Curve location = Shape(curve, baseElevation, DCQUnitUtils.MmToFeet(req.StartTrimMm),
                DCQUnitUtils.MmToFeet(req.EndTrimMm), DCQUnitUtils.MmToFeet(req.LocationOffsetMm));
            Wall wall = Wall.Create(doc, location, new ElementId(req.WallTypeIdValue), new ElementId(place.BaseLevelIdValue),
                place.HeightFt, place.BaseOffsetFt, req.FlipOrientation, false);
            wall.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM)?.Set(Math.Max(0, Math.Min(5, req.LocationLine)));
            if (place.TopLevelIdValue != ElementId.InvalidElementId.Value)
            {
                wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).Set(new ElementId(place.TopLevelIdValue));
                wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET).Set(place.TopOffsetFt);
            }
            return wall;
        }

        /// <summary>A wall on the source wall's line, standing on its top (above) or under its base (below).</summary>
        public static Wall CreateFromWall(Document doc, Wall wall, WallVerticalRequest req)
        {
            if (!(wall.Location is LocationCurve lc) || lc.Curve == null)
                throw new InvalidOperationException("The wall has no location line.");
            double anchor = req.Placement == WallPlacement.Above ? TopElevation(wall) : BaseElevation(wall);
            return CreateFromCurve(doc, lc.Curve, anchor, req);
        }

        /// <summary>
        /// Splits the wall at cutAbs (ft): the wall keeps the part below, a copy takes the part
        /// above with the wall's top constraint. A valid level id makes the copy's base that level
        /// plus offsetFt. Returns the copy.
        /// </summary>
        public static Wall SplitWall(Document doc, Wall wall, double cutAbs, long levelIdValue, double offsetFt)
        {
            double bottom = BaseElevation(wall), top = TopElevation(wall);
            double minimum = DCQUnitUtils.MmToFeet(1.0);
            if (cutAbs <= bottom + minimum || cutAbs >= top - minimum)
                throw new InvalidOperationException("Split elevation is outside the wall.");

            ElementId copyId = ElementTransformUtils.CopyElement(doc, wall.Id, XYZ.Zero).First();
            var upper = (Wall)doc.GetElement(copyId);
            if (doc.GetElement(new ElementId(levelIdValue)) is Level level)
            {
                upper.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT).Set(level.Id);
                upper.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).Set(offsetFt);
            }
            else
            {
                double baseLevel = LevelElevation(doc, wall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT).AsElementId());
                upper.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).Set(cutAbs - baseLevel);
            }
            // An unconnected top keeps its elevation through the new height; a level top is kept as it is.
            if (!IsTopConstrained(wall))
                upper.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).Set(top - cutAbs);

            wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).Set(ElementId.InvalidElementId);
            wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).Set(cutAbs - bottom);
            return upper;
        }

        /// <summary>
        /// Base level, base offset and height (or top level) of a new wall anchored at anchorAbs.
        /// Auto base: the highest level at or below the base, else the lowest level.
        /// </summary>
        internal static WallVerticalPlacement Place(double anchorAbs, WallVerticalRequest req, IReadOnlyList<(long Id, double Elevation)> levels)
        {
            if (levels == null || levels.Count == 0) throw new InvalidOperationException("The model has no level.");
            double height = DCQUnitUtils.MmToFeet(req.UnconnectedHeightMm);
            bool above = req.Placement == WallPlacement.Above;
            var place = new WallVerticalPlacement();

            (long Id, double Elevation) baseLevel;
            double baseAbs;
            if (req.BaseMode == WallBaseMode.Manual)
            {
                baseLevel = levels.FirstOrDefault(l => l.Id == req.ManualLevelIdValue);
                if (baseLevel.Id != req.ManualLevelIdValue || req.ManualLevelIdValue == ElementId.InvalidElementId.Value)
                    throw new InvalidOperationException("Base level no longer exists.");
                baseAbs = baseLevel.Elevation + DCQUnitUtils.MmToFeet(req.ManualBaseOffsetMm);
                // Below a picked line with a fixed base, the wall fills the gap up to the line.
                if (!above) height = anchorAbs - baseAbs;
            }
            else
            {
                baseAbs = above ? anchorAbs : anchorAbs - height;
                var under = levels.Where(l => l.Elevation <= baseAbs + Tol).OrderByDescending(l => l.Elevation).ToList();
                baseLevel = under.Count > 0 ? under[0] : levels.OrderBy(l => l.Elevation).First();
            }
            place.BaseLevelIdValue = baseLevel.Id;
            place.BaseOffsetFt = baseAbs - baseLevel.Elevation;

            if (above && req.TopMode == WallTopMode.UpToLevel)
            {
                var topLevel = levels.FirstOrDefault(l => l.Id == req.TopLevelIdValue);
                if (topLevel.Id != req.TopLevelIdValue || req.TopLevelIdValue == ElementId.InvalidElementId.Value)
                    throw new InvalidOperationException("Top level no longer exists.");
                place.TopLevelIdValue = topLevel.Id;
                place.TopOffsetFt = DCQUnitUtils.MmToFeet(req.TopOffsetMm);
                height = topLevel.Elevation + place.TopOffsetFt - baseAbs;
            }
            if (height <= DCQUnitUtils.MmToFeet(1.0)) throw new InvalidOperationException("The wall would have no height.");
            place.HeightFt = height;
            return place;
        }

        /// <summary>
        /// The curve laid flat at elevation z, trimmed at each end (negative trims extend a line)
        /// and moved sideways to the left of its direction by sideOffset. Lines and arcs only.
        /// </summary>
        internal static Curve Shape(Curve curve, double z, double startTrim, double endTrim, double sideOffset)
        {
            XYZ Flat(XYZ p) => new XYZ(p.X, p.Y, z);
            XYZ Side(XYZ tangent) => XYZ.BasisZ.CrossProduct(new XYZ(tangent.X, tangent.Y, 0)).Normalize() * sideOffset;
            if (curve is Line line)
            {
                XYZ p0 = Flat(line.GetEndPoint(0)), p1 = Flat(line.GetEndPoint(1));
                XYZ dir = (p1 - p0).Normalize();
                if (p0.DistanceTo(p1) - startTrim - endTrim <= Tol) throw new InvalidOperationException("The trims are longer than the line.");
                XYZ shift = Side(dir);
                return Line.CreateBound(p0 + dir * startTrim + shift, p1 - dir * endTrim + shift);
            }
            if (curve is Arc arc)
            {
                Curve flat = Arc.Create(Flat(arc.GetEndPoint(0)), Flat(arc.GetEndPoint(1)), Flat(arc.Evaluate(0.5, true)));
                double length = flat.Length;
                if (startTrim < 0 || endTrim < 0) throw new InvalidOperationException("An arc can only be trimmed, not extended.");
                if (length - startTrim - endTrim <= Tol) throw new InvalidOperationException("The trims are longer than the arc.");
                double t0 = startTrim / length, t1 = 1 - endTrim / length;
                XYZ At(double t) => flat.Evaluate(t, true) + Side(flat.ComputeDerivatives(t, true).BasisX);
                return Arc.Create(At(t0), At(t1), At((t0 + t1) / 2));
            }
            throw new InvalidOperationException("Only lines and arcs can carry a wall.");
        }

        internal static double BaseElevation(Wall wall) =>
            LevelElevation(wall.Document, wall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT).AsElementId())
            + wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).AsDouble();

        internal static double TopElevation(Wall wall)
        {
            if (IsTopConstrained(wall))
                return LevelElevation(wall.Document, wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).AsElementId())
                    + wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET).AsDouble();
            return BaseElevation(wall) + wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble();
        }

        private static bool IsTopConstrained(Wall wall) =>
            wall.Document.GetElement(wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.AsElementId() ?? ElementId.InvalidElementId) is Level;

        private static double LevelElevation(Document doc, ElementId id) =>
            doc.GetElement(id) is Level level ? level.Elevation : throw new InvalidOperationException("The wall's level no longer exists.");
    }
}

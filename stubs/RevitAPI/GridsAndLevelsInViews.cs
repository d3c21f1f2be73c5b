// Stand-in for the Revit API (Autodesk.Revit.DB grids and levels in views), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A grid or level as drawn in views: each view may give each end its own (2D) extent, and
    /// shows or hides the bubble at each end.
    /// </summary>
    public partial class DatumPlane
    {
        private readonly Dictionary<(long View, DatumEnds End), DatumExtentType> _extentTypes = new Dictionary<(long, DatumEnds), DatumExtentType>();
        private readonly Dictionary<long, Curve> _viewCurves = new Dictionary<long, Curve>();

        /// <summary>The 3D extent; null when the datum has none of its own.</summary>
        internal virtual Curve ModelCurve => null;

        /// <summary>Grids show in plans and in views that cut them; levels in sections, elevations and details.</summary>
        public virtual bool CanBeVisibleInView(View view) => false;

        public IList<Curve> GetCurvesInView(DatumExtentType extentMode, View view)
        {
            if (!CanBeVisibleInView(view)) throw new Autodesk.Revit.Exceptions.ArgumentException("The datum is not visible in the view.");
            if (extentMode == DatumExtentType.ViewSpecific && _viewCurves.TryGetValue(view.Id.Value, out Curve own))
                return new List<Curve> { own };
            Curve model = ModelCurve ?? throw new NotSupportedException("DatumPlane.GetCurvesInView: the extent of a level follows the model's geometry");
            return new List<Curve> { model };
        }

        /// <summary>Sets the view's 2D extent (or the 3D one); the curve must lie on the datum's line.</summary>
        public void SetCurveInView(DatumExtentType extentMode, View view, Curve curve)
        {
            Document?.RequireTransaction();
            if (!CanBeVisibleInView(view)) throw new Autodesk.Revit.Exceptions.ArgumentException("The datum is not visible in the view.");
            if (!(curve is Line line) || !line.IsBound) throw new Autodesk.Revit.Exceptions.ArgumentException("The curve must be a bound line.");
            if (ModelCurve is Line own && !OnLine(own, line)) throw new Autodesk.Revit.Exceptions.ArgumentException("The curve is not on the datum's line.");
            if (extentMode == DatumExtentType.ViewSpecific)
            {
                if (GetDatumExtentTypeInView(DatumEnds.End0, view) != DatumExtentType.ViewSpecific
                    && GetDatumExtentTypeInView(DatumEnds.End1, view) != DatumExtentType.ViewSpecific)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The datum's extents are not view specific in the view.");
                _viewCurves[view.Id.Value] = curve;
            }
            else SetModelCurve(curve);
        }

        internal virtual void SetModelCurve(Curve curve) =>
            throw new NotSupportedException("DatumPlane.SetCurveInView: the 3D extent of a level follows the model's geometry");

        /// <summary>The other views facing the same way in which the datum shows: where its 2D extents can be copied.</summary>
        public ISet<ElementId> GetPropagationViews(View view)
        {
            XYZ facing = ViewDirection(view);
            return new HashSet<ElementId>(Document.Elements.OfType<View>()
                .Where(v => v != view && !v.IsTemplate && CanBeVisibleInView(v) && ViewDirection(v).CrossProduct(facing).GetLength() < 1e-9)
                .Select(v => v.Id));
        }

        /// <summary>Copies the datum's 2D extents in the view to the given views.</summary>
        public void PropagateToViews(View view, ISet<ElementId> parallelViews)
        {
            Document?.RequireTransaction();
            ISet<ElementId> allowed = GetPropagationViews(view);
            if (parallelViews.Any(id => !allowed.Contains(id)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A view is not parallel to the source view.");
            foreach (ElementId id in parallelViews)
            {
                foreach (DatumEnds end in new[] { DatumEnds.End0, DatumEnds.End1 })
                    _extentTypes[(id.Value, end)] = GetDatumExtentTypeInView(end, view);
                if (_viewCurves.TryGetValue(view.Id.Value, out Curve c)) _viewCurves[id.Value] = c;
            }
        }

        internal static XYZ ViewDirection(View view) => view.CropBox.Transform.BasisZ.Normalize();

        internal static bool IsPlan(View view) =>
            view.ViewType == ViewType.FloorPlan || view.ViewType == ViewType.CeilingPlan
            || view.ViewType == ViewType.EngineeringPlan || view.ViewType == ViewType.AreaPlan;

        internal static bool IsSectionLike(View view) =>
            view.ViewType == ViewType.Section || view.ViewType == ViewType.Elevation || view.ViewType == ViewType.Detail;

        private static bool OnLine(Line datum, Line line)
        {
            XYZ d = datum.Direction;
            XYZ ToLine(XYZ p) => (p - datum.Origin) - d * (p - datum.Origin).DotProduct(d);
            bool flat = Math.Abs(d.Z) < 1e-9;
            // A grid is a vertical plane: only its plan position matters, not the elevation of the line.
            XYZ Flat(XYZ v) => flat ? new XYZ(v.X, v.Y, 0) : v;
            return Flat(ToLine(line.GetEndPoint(0))).GetLength() < 1e-6 && Flat(ToLine(line.GetEndPoint(1))).GetLength() < 1e-6;
        }
    }

    public partial class Grid
    {
        private Curve _curve;

        public Grid(Curve curve) { _curve = curve ?? throw new ArgumentNullException(nameof(curve)); }

        internal override Curve ModelCurve => _curve;
        internal override void SetModelCurve(Curve curve) => _curve = curve;

        /// <summary>In plans; in sections and elevations unless the grid runs parallel to the view.</summary>
        public override bool CanBeVisibleInView(View view)
        {
            if (view == null || view.IsTemplate) return false;
            if (IsPlan(view)) return true;
            return IsSectionLike(view) && _curve is Line l && Math.Abs(l.Direction.DotProduct(ViewDirection(view))) > 1e-9;
        }
    }

    public partial class Level
    {
        public override bool CanBeVisibleInView(View view) => view != null && !view.IsTemplate && IsSectionLike(view);
    }
}

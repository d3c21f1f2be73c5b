// Stand-in for the Revit API (Autodesk.Revit.DB dimensions, datums, filled regions, detail and model curves; Autodesk.Revit.Creation), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ReferenceArray : IEnumerable<Reference>
    {
        private readonly List<Reference> _items = new List<Reference>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public void Append(Reference reference) => _items.Add(reference);
        public Reference get_Item(int index) => _items[index];
        public IEnumerator<Reference> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum DimensionStyleType { Linear = 0, Angular = 1 }

    public partial class DimensionType
    {
        /// <summary>
        /// StyleType can be set here; in Revit it is read-only.
        /// </summary>
        public DimensionStyleType StyleType { get; set; }
    }

    /// <summary>A dimension drawn in a view along its dimension line, measuring between references.</summary>
    public partial class Dimension
    {
        private readonly List<Reference> _references = new List<Reference>();

        /// <summary>The dimension line.</summary>
        public Curve Curve { get; internal set; }
        public View View => Document?.GetElement(OwnerViewId) as View;
        public DimensionType DimensionType => Document?.GetElement(GetTypeId()) as DimensionType;

        public ReferenceArray References
        {
            get
            {
                var array = new ReferenceArray();
                foreach (Reference r in _references) array.Append(r);
                return array;
            }
        }

        internal void SetReferences(ReferenceArray references) { _references.Clear(); _references.AddRange(references); }

        internal override void MoveBy(XYZ translation)
        {
            base.MoveBy(translation);
            Curve = Curve?.CreateTransformed(Transform.CreateTranslation(translation));
        }
    }

    public partial class SpotDimension : Dimension { }

    public enum DatumEnds { End0 = 0, End1 = 1 }

    public enum DatumExtentType { Model = 0, ViewSpecific = 1 }

    /// <summary>
    /// Grids and levels keep, per view, which end shows its bubble and whether each end is 2D or
    /// 3D. Both ends have a bubble; a datum starts with no bubble shown and both ends 3D.
    /// </summary>
    public partial class DatumPlane
    {
        private readonly Dictionary<ElementId, bool[]> _bubbles = new Dictionary<ElementId, bool[]>();
        private readonly Dictionary<ElementId, DatumExtentType[]> _extents = new Dictionary<ElementId, DatumExtentType[]>();

        /// <summary>
        /// The end is ignored, so any non-null view gives true and a null view gives false; Revit
        /// answers for the given end and throws ArgumentNullException for a null view.
        /// </summary>
        public bool HasBubbleInView(DatumEnds datumEnd, View view) => view != null;

        public bool IsBubbleVisibleInView(DatumEnds datumEnd, View view) =>
            _bubbles.TryGetValue(view.Id, out bool[] shown) && shown[(int)datumEnd];

        public void ShowBubbleInView(DatumEnds datumEnd, View view) => SetBubble(datumEnd, view, true);
        public void HideBubbleInView(DatumEnds datumEnd, View view) => SetBubble(datumEnd, view, false);

        public DatumExtentType GetDatumExtentTypeInView(DatumEnds datumEnd, View view) =>
            _extents.TryGetValue(view.Id, out DatumExtentType[] ends) ? ends[(int)datumEnd] : DatumExtentType.Model;

        public void SetDatumExtentType(DatumEnds datumEnd, View view, DatumExtentType extentType)
        {
            Document?.RequireTransaction();
            if (!_extents.TryGetValue(view.Id, out DatumExtentType[] ends))
                _extents[view.Id] = ends = new[] { DatumExtentType.Model, DatumExtentType.Model };
            ends[(int)datumEnd] = extentType;
        }

        private void SetBubble(DatumEnds datumEnd, View view, bool shown)
        {
            Document?.RequireTransaction();
            if (!_bubbles.TryGetValue(view.Id, out bool[] ends))
                _bubbles[view.Id] = ends = new bool[2];
            ends[(int)datumEnd] = shown;
        }
    }

    public partial class Grid
    {
        /// <summary>
        /// Grids can be made with new here and their curve set directly; in Revit the constructor
        /// is not public, grids come from Grid.Create and Curve is read-only.
        /// </summary>
        public Grid() { }
        public Curve Curve { get => _curve; set => _curve = value; }
    }

    public partial class FilledRegion
    {
        private List<CurveLoop> _boundaries = new List<CurveLoop>();

        public IList<CurveLoop> GetBoundaries() => _boundaries.Select(CurveLoop.CreateViaCopy).ToList();

        /// <summary>A filled region of the given type, owned by the view (a Detail Item).</summary>
        public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
        {
            if (!(document.GetElement(typeId) is FilledRegionType))
                throw new Autodesk.Revit.Exceptions.ArgumentException("typeId is not a filled region type.");
            if (!(document.GetElement(viewId) is View))
                throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
            if (boundaries == null || boundaries.Count == 0 || boundaries.Any(loop => loop.IsOpen()))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The boundaries must be closed curve loops.");
            // No open transaction is checked here, whereas Revit throws when a document is changed
            // outside one.
            var region = document.Add(new FilledRegion
            {
                TypeId = typeId,
                OwnerViewId = viewId,
                Category = Category.GetCategory(document, BuiltInCategory.OST_DetailComponents),
                _boundaries = boundaries.Select(CurveLoop.CreateViaCopy).ToList(),
            });
            document.ApplyBindings(region);
            return region;
        }
    }

    public partial class FilledRegionType
    {
        private ElementId _foregroundPatternId = ElementId.InvalidElementId;
        private ElementId _backgroundPatternId = ElementId.InvalidElementId;
        private Color _foregroundPatternColor = new Color(0, 0, 0);
        private Color _backgroundPatternColor = new Color(0, 0, 0);

        public ElementId ForegroundPatternId { get => _foregroundPatternId; set { Document?.RequireTransaction(); _foregroundPatternId = value; } }
        public ElementId BackgroundPatternId { get => _backgroundPatternId; set { Document?.RequireTransaction(); _backgroundPatternId = value; } }
        public Color ForegroundPatternColor { get => _foregroundPatternColor; set { Document?.RequireTransaction(); _foregroundPatternColor = value; } }
        public Color BackgroundPatternColor { get => _backgroundPatternColor; set { Document?.RequireTransaction(); _backgroundPatternColor = value; } }
    }

    /// <summary>One family of parallel hatch lines.</summary>
    public partial class FillGrid
    {
        /// <summary>Radians.</summary>
        public double Angle { get; set; }
    }

    /// <summary>A fill pattern; with no hatch grids it is a solid fill.</summary>
    public partial class FillPattern
    {
        private List<FillGrid> _grids = new List<FillGrid>();

        public bool IsSolidFill => _grids.Count == 0;
        public IList<FillGrid> GetFillGrids() => _grids.ToList();
        public void SetFillGrids(IList<FillGrid> fillGrids) => _grids = fillGrids.ToList();
    }

    public partial class FillPatternElement
    {
        private FillPattern _pattern;

        /// <summary>
        /// The constructor is public here, while Revit makes these elements through
        /// FillPatternElement.Create.
        /// </summary>
        public FillPatternElement(FillPattern pattern) { _pattern = pattern; }

        public FillPattern GetFillPattern() => _pattern;
    }

    /// <summary>A model or detail line; its curve carries references to its two ends.</summary>
    public partial class CurveElement
    {
        private Curve _curve;

        public Curve GeometryCurve
        {
            get => _curve;
            set { Document?.RequireTransaction(); _curve = OwnedCopy(value); }
        }

        /// <summary>The line style: a GraphicsStyle of the Lines category.</summary>
        public Element LineStyle { get; set; }

        internal void InitCurve(Curve curve) => _curve = OwnedCopy(curve);

        private Curve OwnedCopy(Curve curve)
        {
            Curve copy = curve.CreateTransformed(Transform.Identity);
            copy.OwnerElement = this;
            return copy;
        }

        internal override void MoveBy(XYZ translation)
        {
            base.MoveBy(translation);
            if (_curve != null) InitCurve(_curve.CreateTransformed(Transform.CreateTranslation(translation)));
        }
    }

    public partial class SketchPlane
    {
        private Plane _plane;

        public Plane GetPlane() => _plane;

        /// <summary>
        /// This needs no open transaction here, unlike Revit.
        /// </summary>
        public static SketchPlane Create(Document document, Plane plane) =>
            document.Add(new SketchPlane { _plane = plane });
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    /// <summary>Creates the elements of one document.</summary>
    public partial class Document
    {
        private readonly Autodesk.Revit.DB.Document _document;

        internal Document(Autodesk.Revit.DB.Document document) { _document = document; }

        public Dimension NewDimension(View view, Line line, ReferenceArray references) =>
            NewDimension(view, line, references, null);

        /// <summary>A linear dimension in the view, along the line, measuring between the references.</summary>
        public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType dimensionType)
        {
            if (view == null) throw new ArgumentNullException(nameof(view));
            if (line == null) throw new ArgumentNullException(nameof(line));
            if (references == null || references.Size < 2)
                throw new Autodesk.Revit.Exceptions.ArgumentException("A dimension needs at least two references.");
            var dimension = new Dimension
            {
                OwnerViewId = view.Id,
                TypeId = dimensionType?.Id ?? ElementId.InvalidElementId,
                Curve = line,
            };
            dimension.SetReferences(references);
            // Unlike the family-instance creators, this method and the two curve creators below
            // never call RequireTransaction, so they work with no transaction open where Revit
            // would throw.
            return _document.Add(dimension);
        }

        public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
        {
            if (view == null) throw new ArgumentNullException(nameof(view));
            var curve = new DetailCurve { OwnerViewId = view.Id };
            curve.InitCurve(geometryCurve ?? throw new ArgumentNullException(nameof(geometryCurve)));
            return _document.Add(curve);
        }

        /// <summary>A model curve on the sketch plane; the curve must lie in the plane.</summary>
        public ModelCurve NewModelCurve(Curve geometryCurve, SketchPlane sketchPlane)
        {
            if (geometryCurve == null) throw new ArgumentNullException(nameof(geometryCurve));
            Plane plane = sketchPlane?.GetPlane() ?? throw new ArgumentNullException(nameof(sketchPlane));
            foreach (XYZ p in new[] { geometryCurve.GetEndPoint(0), geometryCurve.Evaluate(0.5, true), geometryCurve.GetEndPoint(1) })
            {
                plane.Project(p, out UV _, out double distance);
                if (Math.Abs(distance) > 1e-6)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The curve does not lie in the sketch plane.");
            }
            var curve = new ModelCurve { SketchPlane = sketchPlane };
            curve.InitCurve(geometryCurve);
            return _document.Add(curve);
        }
    }
}

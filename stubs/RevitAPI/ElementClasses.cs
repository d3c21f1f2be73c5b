// Stand-in for the Revit API (Autodesk.Revit.DB element classes), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum FamilyPlacementType { Invalid = -1, OneLevelBased = 0, CurveDrivenStructural = 7, Adaptive = 8 }
    public enum PointOnCurveMeasurementType { NormalizedCurveParameter = 1 }
    public enum PointOnCurveMeasureFrom { Beginning = 0, End = 1 }

    public partial class Element
    {
        /// <summary>Gives the element its geometry (the stand-in's way of what regeneration computes); its faces and edges become this element's.</summary>
        public void SetGeometry(GeometryElement geometry)
        {
            _geometry = geometry;
            foreach (Face face in FacesOf(geometry)) face.Owner = this;
            foreach (Solid s in geometry?.OfType<Solid>() ?? Enumerable.Empty<Solid>()) s.SetOwner(this);
        }

        /// <summary>Adds the built-in parameters an element of a kind carries.</summary>
        internal void GiveBuiltIn(BuiltInParameter parameter, StorageType storageType)
        {
            if (get_Parameter(parameter) == null)
                AddParameter(new InternalDefinition { Name = parameter.ToString(), BuiltInParameter = parameter }, storageType);
        }
    }

    public partial class View
    {
        /// <summary>
        /// GenLevel can be set here, whereas in Revit it is read-only and comes from the view
        /// itself.
        /// </summary>
        public Level GenLevel { get; set; }
    }

    public partial class SketchPlane
    {
        public Reference GetPlaneReference() => new Reference(this);

        /// <summary>A horizontal plane at the level's elevation.</summary>
        public static SketchPlane Create(Document document, ElementId levelId)
        {
            if (!(document.GetElement(levelId) is Level level))
                throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            return document.Add(new SketchPlane { Name = level.Name, _plane = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, level.Elevation)) });
        }
    }

    public partial class Family
    {
        /// <summary>
        /// The placement type can be set here and starts as Invalid, whereas in Revit it is
        /// read-only and comes from the family's template.
        /// </summary>
        public FamilyPlacementType FamilyPlacementType { get; set; } = FamilyPlacementType.Invalid;
    }

    public partial class Instance
    {
        public Transform Transform { get; set; } = Transform.Identity;
    }

    public partial class FamilyInstance
    {
        /// <summary>
        /// Both orientations can be set here and default to the X and Y axes, whereas in Revit they
        /// are read-only and follow from how the instance is placed.
        /// </summary>
        public XYZ HandOrientation { get; set; } = XYZ.BasisX;
        public XYZ FacingOrientation { get; set; } = XYZ.BasisY;
    }

    public partial class Floor
    {
        private SlabShapeEditor _editor;
        public SlabShapeEditor GetSlabShapeEditor() => _editor ??= new SlabShapeEditor(this);
    }

    public partial class Toposolid : HostObject
    {
        private SlabShapeEditor _editor;
        public SlabShapeEditor GetSlabShapeEditor() => _editor ??= new SlabShapeEditor(this);
    }

    /// <summary>
    /// The shape points of a floor or toposolid. Enabling it takes the corners of the host's
    /// upward faces; an offset given to a vertex is measured from the host's unmodified top.
    /// </summary>
    public partial class SlabShapeEditor
    {
        private readonly Element _host;
        private readonly List<SlabShapeVertex> _vertices = new List<SlabShapeVertex>();

        internal SlabShapeEditor(Element host) { _host = host; }

        public bool IsEnabled { get; private set; }
        public SlabShapeVertexArray SlabShapeVertices => new SlabShapeVertexArray(_vertices);

        public void Enable()
        {
            _host.Document?.RequireTransaction();
            if (IsEnabled) return;
            IsEnabled = true;
            foreach (PlanarFace face in _host.get_Geometry(null)?.OfType<Solid>().SelectMany(s => s.Faces.OfType<PlanarFace>()) ?? Enumerable.Empty<PlanarFace>())
            {
                if (face.FaceNormal.Z <= 1e-9) continue;
                foreach (CurveLoop loop in face.GetEdgesAsCurveLoops())
                    foreach (Curve c in loop)
                        Add(c.GetEndPoint(0));
            }
            // A toposolid given no geometry: the corners of its profile, at its top.
            if (_vertices.Count == 0 && _host is Toposolid topo)
                foreach (CurveLoop loop in topo.GetProfiles())
                    foreach (Curve c in loop)
                        Add(new XYZ(c.GetEndPoint(0).X, c.GetEndPoint(0).Y, TopElevation()));
        }

        public SlabShapeVertex AddPoint(XYZ location)
        {
            _host.Document?.RequireTransaction();
            if (!IsEnabled) Enable();
            var vertex = new SlabShapeVertex(location);
            _vertices.Add(vertex);
            return vertex;
        }

        public void AddPoints(IList<XYZ> locations)
        {
            foreach (XYZ p in locations) AddPoint(p);
        }

        public void ModifySubElement(SlabShapeVertex vertex, double offset)
        {
            _host.Document?.RequireTransaction();
            if (!_vertices.Contains(vertex))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The vertex does not belong to this slab.");
            vertex.Position = new XYZ(vertex.Position.X, vertex.Position.Y, TopElevation() + offset);
        }

        private SlabShapeVertex Add(XYZ p)
        {
            SlabShapeVertex v = _vertices.FirstOrDefault(x => x.Position.IsAlmostEqualTo(p, 1e-9));
            if (v == null) _vertices.Add(v = new SlabShapeVertex(p));
            return v;
        }
    }

    public partial class SlabShapeVertex
    {
        public XYZ Position { get; internal set; }
    }

    /// <summary>A point element; adaptive instances place theirs on edges and planes.</summary>
    public partial class ReferencePoint : Element
    {
        private PointElementReference _hostReference;
        public XYZ Position { get; set; } = XYZ.Zero;
        public PointElementReference GetPointElementReference() => _hostReference;
        public void SetPointElementReference(PointElementReference pointElementReference)
        {
            Document?.RequireTransaction();
            // Only the reference is stored here and Position stays as it was, whereas Revit hosts
            // the point on the referenced edge or plane and moves it there.
            _hostReference = pointElementReference;
        }
    }

    public abstract partial class PointElementReference { }

    public partial class PointOnEdge : PointElementReference
    {
        private readonly Reference _edge;
        internal PointOnEdge(Reference edge, PointLocationOnCurve location) { _edge = edge; LocationOnCurve = location; }
        public PointLocationOnCurve LocationOnCurve { get; }
        public Reference GetEdgeReference() => _edge;
    }

    public partial class PointOnPlane : PointElementReference
    {
        private readonly Reference _plane;
        internal PointOnPlane(Reference plane, UV position, UV xvec, double offset) { _plane = plane; Position = position; XVec = xvec; Offset = offset; }
        public UV Position { get; }
        public UV XVec { get; }
        public double Offset { get; }
        public Reference GetPlaneReference() => _plane;
    }

    public partial class PointLocationOnCurve
    {
        public PointLocationOnCurve(PointOnCurveMeasurementType measurementType, double measurementValue, PointOnCurveMeasureFrom measureFrom)
        {
            MeasurementType = measurementType; MeasurementValue = measurementValue; MeasureFrom = measureFrom;
        }
        public PointOnCurveMeasurementType MeasurementType { get; }
        public double MeasurementValue { get; }
        public PointOnCurveMeasureFrom MeasureFrom { get; }
    }

    public static partial class AdaptiveComponentInstanceUtils
    {
        public static bool IsAdaptiveComponentInstance(FamilyInstance famInst) =>
            famInst?.Symbol?.Family?.FamilyPlacementType == FamilyPlacementType.Adaptive;

        /// <summary>The placement points of an adaptive instance; none for other instances.</summary>
        public static IList<ElementId> GetInstancePlacementPointElementRefIds(FamilyInstance famInst) =>
            famInst.Document?.Elements.OfType<ReferencePoint>().Where(p => p.Owner == famInst).Select(p => p.Id).ToList() ?? new List<ElementId>();

        /// <summary>
        /// This always throws in the stub, whereas Revit creates the adaptive instance together
        /// with its placement points.
        /// </summary>
        public static FamilyInstance CreateAdaptiveComponentInstance(Document doc, FamilySymbol famSymb) =>
            throw new NotSupportedException("AdaptiveComponentInstanceUtils.CreateAdaptiveComponentInstance places the points the family's own document defines, which only Revit holds.");
    }

    public partial class ReferencePoint
    {
        internal FamilyInstance Owner { get; set; }
    }

    public static partial class AdaptiveComponentFamilyUtils
    {
        /// <summary>
        /// This always throws in the stub, whereas Revit returns the number of adaptive points the
        /// family defines.
        /// </summary>
        public static int GetNumberOfAdaptivePoints(Family family) =>
            throw new NotSupportedException("AdaptiveComponentFamilyUtils.GetNumberOfAdaptivePoints reads the family's own document, which only Revit holds.");
    }

    /// <summary>A roof drawn from a footprint; each sketch line may define a slope.</summary>
    public partial class FootPrintRoof
    {
        internal readonly ModelCurveArrArray Profiles = new ModelCurveArrArray();
        private readonly Dictionary<ElementId, bool> _definesSlope = new Dictionary<ElementId, bool>();
        private readonly Dictionary<ElementId, double> _slopeAngle = new Dictionary<ElementId, double>();

        public ModelCurveArrArray GetProfiles() => Profiles;
        public bool get_DefinesSlope(ModelCurve profileCurve) => _definesSlope.TryGetValue(profileCurve.Id, out bool d) && d;
        public void set_DefinesSlope(ModelCurve profileCurve, bool value) { Document?.RequireTransaction(); _definesSlope[profileCurve.Id] = value; }
        /// <summary>The slope of a sketch line as rise over run.</summary>
        public double get_SlopeAngle(ModelCurve profileCurve) => _slopeAngle.TryGetValue(profileCurve.Id, out double s) ? s : 0;
        public void set_SlopeAngle(ModelCurve profileCurve, double value) { Document?.RequireTransaction(); _slopeAngle[profileCurve.Id] = value; }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    using Autodesk.Revit.DB;

    /// <summary>A railing along a path on a level.</summary>
    public partial class Railing : Element
    {
        public static Railing Create(Document document, CurveLoop curveLoop, ElementId railingTypeId, ElementId baseLevelId)
        {
            if (!(document.GetElement(railingTypeId) is RailingType))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a railing type.");
            var railing = new Railing { Path = CurveLoop.CreateViaCopy(curveLoop), TypeId = railingTypeId, LevelId = baseLevelId };
            railing.GiveBuiltIn(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String);
            railing.GiveBuiltIn(BuiltInParameter.ALL_MODEL_MARK, StorageType.String);
            railing.GiveBuiltIn(BuiltInParameter.STAIRS_RAILING_BASE_LEVEL_PARAM, StorageType.ElementId);
            railing.GiveBuiltIn(BuiltInParameter.STAIRS_RAILING_HEIGHT_OFFSET, StorageType.Double);
            document.Add(railing);
            railing.get_Parameter(BuiltInParameter.STAIRS_RAILING_BASE_LEVEL_PARAM).Set(baseLevelId);
            return railing;
        }
    }

    /// <summary>A fascia or gutter: a profile swept along roof edges.</summary>
    public partial class HostedSweep : Element
    {
        internal readonly List<Reference> Segments = new List<Reference>();
        public IList<Reference> GetSegments() => Segments.ToList();

        public void AddSegment(Reference targetRef)
        {
            Document?.RequireTransaction();
            if (targetRef == null || Segments.Any(r => r.ElementId == targetRef.ElementId && ReferenceEquals(r.GeometryObject, targetRef.GeometryObject)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The edge is already part of the sweep.");
            Segments.Add(targetRef);
        }
    }

    public partial class Fascia : HostedSweep { }
    public partial class Gutter : HostedSweep { }
    public partial class HostedSweepType : ElementType { }
    public partial class FasciaType : HostedSweepType { }
    public partial class GutterType : HostedSweepType { }
}

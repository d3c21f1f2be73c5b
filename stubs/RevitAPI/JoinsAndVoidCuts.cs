// Stand-in for the Revit API (Autodesk.Revit.DB joins, void cuts, element moves, wall sketches), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.Exceptions
{
    public partial class RegenerationFailedException : ApplicationException
    {
        public RegenerationFailedException(string message) : base(message) { }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>Loading a family reads Revit's .rfa format, which only Revit can.</summary>
        public bool LoadFamily(string filename) => throw new NotSupportedException("Document.LoadFamily (Revit's family files)");

        // Geometry joins: (first, second) with the element that cuts; void cuts: (host, cutter).
        internal readonly List<(long A, long B, long Cutter)> Joins = new List<(long, long, long)>();
        internal readonly HashSet<(long Host, long Cutter)> VoidCuts = new HashSet<(long, long)>();
    }

    public static partial class UnitTypeId
    {
        public static ForgeTypeId CubicMillimeters { get; } = new ForgeTypeId("autodesk.unit.unit:cubicMillimeters-1.0.1");
        public static ForgeTypeId CubicFeet { get; } = new ForgeTypeId("autodesk.unit.unit:cubicFeet-1.0.1");

        static UnitTypeId()
        {
            PerInternal[CubicMillimeters] = 304.8 * 304.8 * 304.8;
            PerInternal[CubicFeet] = 1;
        }
    }

    public partial class HostObject
    {
        /// <summary>The family instances and openings hosted by this element.</summary>
        public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts) =>
            Document.Elements
                .Where(e => (e is FamilyInstance fi && fi.Host?.Id == Id) || (addRectOpenings && e is Opening o && o.Host?.Id == Id))
                .Select(e => e.Id).ToList();
    }

    public partial class Family
    {
        /// <summary>The family has unattached voids that cut their host when loaded (set by a test).</summary>
        public bool HasUnattachedVoids { get; set; }
    }

    /// <summary>A sweep or reveal on a wall.</summary>
    public partial class WallSweep : HostObject { }

    /// <summary>Which element cuts which in a geometry join; the first element cuts at first.</summary>
    public static partial class JoinGeometryUtils
    {
        private static int Find(Document doc, Element a, Element b) =>
            doc.Joins.FindIndex(j => (j.A == a.Id.Value && j.B == b.Id.Value) || (j.A == b.Id.Value && j.B == a.Id.Value));

        public static bool AreElementsJoined(Document document, Element firstElement, Element secondElement) => Find(document, firstElement, secondElement) >= 0;

        public static void JoinGeometry(Document document, Element firstElement, Element secondElement)
        {
            document.RequireTransaction();
            if (firstElement.Id == secondElement.Id || AreElementsJoined(document, firstElement, secondElement))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are already joined.");
            document.Joins.Add((firstElement.Id.Value, secondElement.Id.Value, firstElement.Id.Value));
        }

        public static void UnjoinGeometry(Document document, Element firstElement, Element secondElement)
        {
            document.RequireTransaction();
            int i = Find(document, firstElement, secondElement);
            if (i < 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are not joined.");
            document.Joins.RemoveAt(i);
        }

        public static bool IsCuttingElementInJoin(Document document, Element firstElement, Element secondElement)
        {
            int i = Find(document, firstElement, secondElement);
            if (i < 0) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The elements are not joined.");
            return document.Joins[i].Cutter == firstElement.Id.Value;
        }

        public static void SwitchJoinOrder(Document document, Element firstElement, Element secondElement)
        {
            document.RequireTransaction();
            int i = Find(document, firstElement, secondElement);
            if (i < 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are not joined.");
            var j = document.Joins[i];
            document.Joins[i] = (j.A, j.B, j.Cutter == j.A ? j.B : j.A);
        }

        public static ICollection<ElementId> GetJoinedElements(Document document, Element element) =>
            document.Joins.Where(j => j.A == element.Id.Value || j.B == element.Id.Value)
                .Select(j => new ElementId(j.A == element.Id.Value ? j.B : j.A)).ToList();
    }

    /// <summary>
    /// Which void instances cut which hosts. The cut itself is a solid boolean done at
    /// regeneration by Revit's geometry kernel; the stand-in keeps the relation only.
    /// </summary>
    public static partial class InstanceVoidCutUtils
    {
        public static bool CanBeCutWithVoid(Element element) => element is HostObject && !(element is MEPCurve) && !(element is WallSweep);

        public static bool IsVoidInstanceCuttingElement(Element element) =>
            element is FamilyInstance fi && fi.Symbol?.Family?.HasUnattachedVoids == true;

        public static bool InstanceVoidCutExists(Element element, Element cuttingInstance) =>
            element?.Document != null && element.Document.VoidCuts.Contains((element.Id.Value, cuttingInstance.Id.Value));

        public static void AddInstanceVoidCut(Document document, Element element, Element cuttingInstance)
        {
            document.RequireTransaction();
            if (!CanBeCutWithVoid(element)) throw new Autodesk.Revit.Exceptions.ArgumentException("The element cannot be cut with a void.");
            if (!IsVoidInstanceCuttingElement(cuttingInstance)) throw new Autodesk.Revit.Exceptions.ArgumentException("The instance has no unattached voids.");
            if (!document.VoidCuts.Add((element.Id.Value, cuttingInstance.Id.Value)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The instance already cuts the element.");
        }

        public static void RemoveInstanceVoidCut(Document document, Element element, Element cuttingInstance)
        {
            document.RequireTransaction();
            if (!document.VoidCuts.Remove((element.Id.Value, cuttingInstance.Id.Value)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The instance does not cut the element.");
        }

        public static ICollection<ElementId> GetElementsBeingCut(Element cuttingInstance) =>
            cuttingInstance.Document.VoidCuts.Where(c => c.Cutter == cuttingInstance.Id.Value).Select(c => new ElementId(c.Host)).ToList();

        public static ICollection<ElementId> GetCuttingVoidInstances(Element element) =>
            element.Document.VoidCuts.Where(c => c.Host == element.Id.Value).Select(c => new ElementId(c.Cutter)).ToList();
    }

    /// <summary>Moves, copies and rotates elements by their location.</summary>
    public static partial class ElementTransformUtils
    {
        /// <summary>A copy of the element, with its parameters, moved by the translation.</summary>
        public static ICollection<ElementId> CopyElement(Document document, ElementId elementToCopy, XYZ translation)
        {
            document.RequireTransaction();
            Element e = document.GetElement(elementToCopy) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("No such element.");
            Element copy = e.CloneElement();
            if (e.Location is LocationPoint lp) copy.Location = new LocationPoint(lp.Point, lp.Rotation);
            else if (e.Location is LocationCurve lc) copy.Location = new LocationCurve(lc.Curve);
            document.Add(copy);
            copy.MoveBy(translation);
            return new List<ElementId> { copy.Id };
        }

        /// <summary>Rotation by angle (radians) about the axis line.</summary>
        public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle)
        {
            document.RequireTransaction();
            Element e = document.GetElement(elementToRotate) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("No such element.");
            XYZ origin = axis.IsBound ? axis.GetEndPoint(0) : axis.Origin;
            e.RotateBy(Transform.CreateRotationAtPoint(axis.Direction, angle, origin), angle);
        }
    }

    public partial class ExtrusionAnalyzer
    {
        /// <summary>
        /// Both members throw in this stub, whereas Revit fits the solid as an extrusion along the
        /// direction and returns the face at its base.
        /// </summary>
        public static ExtrusionAnalyzer Create(Solid solid, Plane plane, XYZ direction) =>
            throw new NotSupportedException("ExtrusionAnalyzer.Create (Revit's geometry kernel)");
        public Face GetExtrusionBase() => throw new NotSupportedException("ExtrusionAnalyzer.GetExtrusionBase");
    }

    public partial class CurveArrArray : IEnumerable
    {
        private readonly List<CurveArray> _items = new List<CurveArray>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public void Append(CurveArray curveArray) => _items.Add(curveArray);
        public CurveArray get_Item(int index) => _items[index];
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>A sketch: its model curves on its sketch plane.</summary>
    public partial class Sketch
    {
        public SketchPlane SketchPlane { get; internal set; }

        public IList<ElementId> GetAllElements() =>
            Document.Elements.OfType<CurveElement>().Where(c => c.SketchId == Id).Select(c => c.Id).ToList();

        /// <summary>The curves of the sketch, all in one array.</summary>
        public CurveArrArray Profile
        {
            // All the sketch's curves go into a single CurveArray, in document order, whatever
            // loops they form; Revit's Sketch.Profile gives one CurveArray for each closed loop.
            get
            {
                var array = new CurveArray();
                foreach (ElementId id in GetAllElements()) array.Append(((CurveElement)Document.GetElement(id)).GeometryCurve);
                var profile = new CurveArrArray();
                profile.Append(array);
                return profile;
            }
        }
    }

    public partial class CurveElement
    {
        public ElementId SketchId { get; internal set; } = ElementId.InvalidElementId;
    }

    /// <summary>Edits a sketch; the curves added inside belong to it.</summary>
    public partial class SketchEditScope
    {
        private readonly Document _document;
        public SketchEditScope(Document document, string transactionName) { _document = document; }
        public bool IsActive { get; private set; }
        internal static SketchEditScope Active { get; private set; }
        internal ElementId SketchId { get; private set; } = ElementId.InvalidElementId;

        public void Start(ElementId sketchId)
        {
            if (!(_document.GetElement(sketchId) is Sketch)) throw new Autodesk.Revit.Exceptions.ArgumentException("Not a sketch.");
            SketchId = sketchId; IsActive = true; Active = this;
        }

        /// <summary>
        /// The failures preprocessor is ignored in this stub, whereas Revit passes the failures
        /// raised by the sketch edit to it during the commit.
        /// </summary>
        public void Commit(IFailuresPreprocessor failuresPreprocessor) { IsActive = false; Active = null; }
        /// <summary>
        /// Only the active flags are cleared, so curves added during the scope stay in the
        /// document; Revit's Cancel discards the changes made in the scope.
        /// </summary>
        public void Cancel() { IsActive = false; Active = null; }
    }

    public partial class Wall
    {
        public ElementId SketchId { get; private set; } = ElementId.InvalidElementId;
        public bool IsStackedWallMember { get; set; }

        /// <summary>Horizontal normal of the wall's exterior side.</summary>
        public XYZ Orientation
        {
            get
            {
                XYZ d = (Location as LocationCurve)?.Curve is Line l ? l.Direction : XYZ.BasisX;
                XYZ n = d.CrossProduct(XYZ.BasisZ).Normalize();
                return Flipped ? -n : n;
            }
        }

        /// <summary>The elevation profile of a straight wall, as a sketch of four lines in its vertical plane.</summary>
        public Sketch CreateProfileSketch()
        {
            Document.RequireTransaction();
            if (SketchId != ElementId.InvalidElementId) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The wall already has a profile sketch.");
            if (!(Location is LocationCurve lc) || !(lc.Curve is Line line)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Only straight walls have a profile sketch.");
            BoundingBoxXYZ box = ComputeBoundingBox();
            XYZ p0 = line.GetEndPoint(0), p1 = line.GetEndPoint(1);
            XYZ a = new XYZ(p0.X, p0.Y, box.Min.Z), b = new XYZ(p1.X, p1.Y, box.Min.Z), c = new XYZ(p1.X, p1.Y, box.Max.Z), d = new XYZ(p0.X, p0.Y, box.Max.Z);
            SketchPlane plane = SketchPlane.Create(Document, Plane.CreateByThreePoints(a, b, d));
            Sketch sketch = Document.Add(new Sketch { SketchPlane = plane });
            foreach (var (s, e) in new[] { (a, b), (b, c), (c, d), (d, a) })
                Document.Add(new ModelCurve { GeometryCurve = Line.CreateBound(s, e), SketchPlane = plane, SketchId = sketch.Id });
            SketchId = sketch.Id;
            return sketch;
        }
    }
}

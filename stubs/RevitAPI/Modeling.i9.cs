// Stand-in for the Revit API (Autodesk.Revit.DB solids, direct shapes and railings), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ElementId
    {
        public ElementId(BuiltInCategory category) : this((long)category) { }
    }

    public abstract partial class Curve
    {
        public Curve Clone() => CreateTransformed(Transform.Identity);
    }

    public partial class Solid
    {
        /// <summary>Measuring a solid is the geometry kernel's work.</summary>
        public double Volume => throw new NotSupportedException("Solid.Volume");
    }

    public partial class Edge
    {
        public Curve AsCurve() => throw new NotSupportedException("Edge.AsCurve");
    }

    public partial class EdgeArray : IEnumerable<Edge>
    {
        private readonly List<Edge> _edges = new List<Edge>();
        public int Size => _edges.Count;
        public IEnumerator<Edge> GetEnumerator() => _edges.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class EdgeArrayArray : IEnumerable<EdgeArray>
    {
        private readonly List<EdgeArray> _loops = new List<EdgeArray>();
        public int Size => _loops.Count;
        public IEnumerator<EdgeArray> GetEnumerator() => _loops.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class PlanarFace
    {
        public XYZ FaceNormal { get; set; } = XYZ.BasisZ;
        /// <summary>A face's boundary comes from the geometry kernel.</summary>
        public EdgeArrayArray EdgeLoops => throw new NotSupportedException("PlanarFace.EdgeLoops");
    }

    public partial class SolidOptions
    {
        public SolidOptions(ElementId materialId, ElementId graphicsStyleId) { MaterialId = materialId; GraphicsStyleId = graphicsStyleId; }
        public ElementId MaterialId { get; }
        public ElementId GraphicsStyleId { get; }
    }

    /// <summary>Making solids is the geometry kernel's work.</summary>
    public static partial class GeometryCreationUtilities
    {
        public static Solid CreateSweptGeometry(CurveLoop sweepPath, int pathAttachmentCrvIdx, double pathAttachmentParam, IList<CurveLoop> profileLoops, SolidOptions solidOptions) =>
            throw new NotSupportedException("GeometryCreationUtilities.CreateSweptGeometry");

        public static Solid CreateLoftGeometry(IList<CurveLoop> profileLoops, SolidOptions solidOptions) =>
            throw new NotSupportedException("GeometryCreationUtilities.CreateLoftGeometry");
    }

    public enum BooleanOperationsType { Union = 0, Difference = 1, Intersect = 2 }

    public static partial class BooleanOperationsUtils
    {
        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType) =>
            throw new NotSupportedException("BooleanOperationsUtils.ExecuteBooleanOperation");
    }

    public partial class DirectShape
    {
        public string ApplicationId { get; set; } = string.Empty;
        public string ApplicationDataId { get; set; } = string.Empty;

        public static DirectShape CreateElement(Document document, ElementId categoryId) =>
            document.Add(new DirectShape { Category = Category.GetCategory(document, categoryId) });

        public void SetShape(IList<GeometryObject> shape)
        {
            Document?.RequireTransaction();
            SetGeometry(shape.ToArray());
        }
    }

    public partial class Document
    {
        /// <summary>Opening a family for editing needs Revit.</summary>
        public Document EditFamily(Family loadedFamily) => throw new NotSupportedException("Document.EditFamily");

        public bool Close(bool saveModified) => true;
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class RailingType : Autodesk.Revit.DB.ElementType { }

    /// <summary>A railing along a path, of a type, on a level.</summary>
    public partial class Railing : Autodesk.Revit.DB.Element
    {
        public Autodesk.Revit.DB.CurveLoop Path { get; private set; }

        public static Railing Create(Autodesk.Revit.DB.Document document, Autodesk.Revit.DB.CurveLoop curveLoop, Autodesk.Revit.DB.ElementId railingTypeId, Autodesk.Revit.DB.ElementId baseLevelId)
        {
            if (!(document.GetElement(railingTypeId) is RailingType))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a railing type.");
            return document.Add(new Railing { Path = curveLoop, TypeId = railingTypeId, LevelId = baseLevelId });
        }
    }
}

// Stand-in for the Revit API (Autodesk.Revit.DB element geometry), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewDetailLevel { Undefined = 0, Coarse = 1, Medium = 2, Fine = 3 }

    /// <summary>What an element's geometry is read with.</summary>
    public partial class Options : IDisposable
    {
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Undefined;
        public View View { get; set; }
        public void Dispose() { }
    }

    /// <summary>The geometry objects of an element or of an instance.</summary>
    public partial class GeometryElement : IEnumerable<GeometryObject>, IDisposable
    {
        private readonly List<GeometryObject> _objects;

        public GeometryElement(IEnumerable<GeometryObject> objects) { _objects = objects.ToList(); }

        public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public partial class GeometryInstance
    {
        private readonly GeometryElement _geometry;

        /// <summary>An instance whose geometry is already placed in model coordinates.</summary>
        public GeometryInstance(GeometryElement geometry) { _geometry = geometry; }

        public GeometryElement GetInstanceGeometry() => _geometry;
    }

    public partial class Solid
    {
        public Solid(IEnumerable<Face> faces) { Faces = new FaceArray(faces); }
        public FaceArray Faces { get; }
    }

    public partial class FaceArray : IEnumerable<Face>
    {
        private readonly List<Face> _faces;
        internal FaceArray(IEnumerable<Face> faces) { _faces = faces.ToList(); }
        public int Size => _faces.Count;
        public bool IsEmpty => _faces.Count == 0;
        public IEnumerator<Face> GetEnumerator() => _faces.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract partial class Face
    {
        /// <summary>The element whose geometry holds this face (set when the element is given its geometry).</summary>
        internal Element Owner { get; set; }

        /// <summary>The material of the face itself (not paint).</summary>
        public ElementId MaterialElementId { get; set; } = ElementId.InvalidElementId;

        /// <summary>A reference to this face of its element; null while the face belongs to no element.</summary>
        public Reference Reference => Owner == null ? null : new Reference(Owner) { GeometryObject = this };

        /// <summary>Split Face regions are a model edit the stand-in does not make: a face has none.</summary>
        public bool HasRegions => false;
        public IList<Face> GetRegions() => new List<Face>();

        /// <summary>Projecting on a face's surface is the geometry kernel's work.</summary>
        public IntersectionResult Project(XYZ point) => throw new NotSupportedException("Face.Project");
    }

    public partial class Reference
    {
        /// <summary>The face (or other geometry) this reference points at; null for a whole element.</summary>
        internal GeometryObject GeometryObject { get; set; }
    }

    public partial class Element
    {
        private GeometryElement _geometry;

        /// <summary>
        /// Gives the element its geometry (the stand-in's way of modelling it); the faces become
        /// faces of this element.
        /// </summary>
        public void SetGeometry(params GeometryObject[] objects)
        {
            _geometry = new GeometryElement(objects);
            foreach (Face face in FacesOf(_geometry)) face.Owner = this;
        }

        /// <summary>The geometry given to the element; null when it has none.</summary>
        public GeometryElement get_Geometry(Options options) => _geometry;

        public GeometryObject GetGeometryObjectFromReference(Reference reference) =>
            reference != null && reference.ElementId == Id ? reference.GeometryObject : null;

        /// <summary>
        /// The materials of the element: painted ones, or else those of its type's layers and of
        /// its faces.
        /// </summary>
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials)
        {
            if (returnPaintMaterials)
                return Document?.PaintedMaterialsOf(Id) ?? new List<ElementId>();

            var ids = new List<ElementId>();
            if (Document?.GetElement(GetTypeId()) is HostObjAttributes type && type.GetCompoundStructure() is CompoundStructure cs)
                ids.AddRange(cs.GetLayers().Select(l => l.MaterialId));
            ids.AddRange(FacesOf(_geometry).Select(f => f.MaterialElementId));
            return ids.Where(id => id != ElementId.InvalidElementId).Distinct().ToList();
        }

        internal static IEnumerable<Face> FacesOf(GeometryElement geometry)
        {
            if (geometry == null) yield break;
            foreach (GeometryObject obj in geometry)
            {
                if (obj is Solid solid)
                    foreach (Face face in solid.Faces) yield return face;
                else if (obj is GeometryInstance instance)
                    foreach (Face face in FacesOf(instance.GetInstanceGeometry())) yield return face;
            }
        }
    }

    public partial class Document
    {
        private readonly Dictionary<(long, Face), ElementId> _paint = new Dictionary<(long, Face), ElementId>();

        public void Paint(ElementId elementId, Face face, ElementId materialId)
        {
            RequireTransaction();
            RequireFaceOf(elementId, face);
            if (!(GetElement(materialId) is Material))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a material.");
            _paint[(elementId.Value, face)] = materialId;
        }

        public void RemovePaint(ElementId elementId, Face face)
        {
            RequireTransaction();
            RequireFaceOf(elementId, face);
            _paint.Remove((elementId.Value, face));
        }

        public bool IsPainted(ElementId elementId, Face face)
        {
            RequireFaceOf(elementId, face);
            return _paint.ContainsKey((elementId.Value, face));
        }

        public ElementId GetPaintedMaterial(ElementId elementId, Face face)
        {
            RequireFaceOf(elementId, face);
            return _paint.TryGetValue((elementId.Value, face), out ElementId id) ? id : ElementId.InvalidElementId;
        }

        internal List<ElementId> PaintedMaterialsOf(ElementId elementId) =>
            _paint.Where(p => p.Key.Item1 == elementId.Value).Select(p => p.Value).Distinct().ToList();

        private void RequireFaceOf(ElementId elementId, Face face)
        {
            if (face == null || face.Owner == null || face.Owner.Id != elementId || GetElement(elementId) != face.Owner)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The face does not belong to the element.");
        }
    }
}

// Stand-in for the Revit API (Autodesk.Revit.DB element geometry), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>The geometry objects of an element or of an instance.</summary>
    public partial class GeometryElement : IEnumerable<GeometryObject>, IDisposable
    {
        public GeometryElement(IEnumerable<GeometryObject> objects) { _items.AddRange(objects); }
    }

    public partial class GeometryInstance
    {
        private readonly GeometryElement _geometry;

        /// <summary>An instance whose geometry is already placed in model coordinates.</summary>
        public GeometryInstance(GeometryElement geometry) { _geometry = geometry; }
    }

    public partial class Solid
    {
        public Solid(IEnumerable<Face> faces) { Faces = new FaceArray(faces); }

        /// <summary>The faces given to the solid (a test's model); computing them is Revit's kernel work.</summary>
        public FaceArray Faces { get; } = new FaceArray(Array.Empty<Face>());
    }

    public partial class FaceArray
    {
        internal FaceArray(IEnumerable<Face> faces) { _items.AddRange(faces); }
        public bool IsEmpty => _items.Count == 0;
    }

    public abstract partial class Face
    {
        /// <summary>The element whose geometry holds this face (set when the element is given its geometry).</summary>
        internal Element Owner { get; set; }

        /// <summary>The material of the face itself (not paint).</summary>
        public ElementId MaterialElementId { get; set; } = ElementId.InvalidElementId;

        /// <summary>Split Face regions are a model edit the stand-in does not make: a face has none.</summary>
        public bool HasRegions => false;
        public IList<Face> GetRegions() => new List<Face>();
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
            foreach (Face face in FacesOf(_geometry))
            {
                face.Owner = this;
                face.Reference ??= new Reference(this, face);
            }
        }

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

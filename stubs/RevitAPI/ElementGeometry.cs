// Stand-in for the Revit API (Autodesk.Revit.DB element geometry), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class GeometryInstance
    {
        private readonly GeometryElement _geometry;

        /// <summary>An instance whose geometry is already placed in model coordinates.</summary>
        public GeometryInstance(GeometryElement geometry) { _geometry = geometry; }
    }

    public partial class FaceArray
    {
        public FaceArray() { }
        internal FaceArray(IEnumerable<Face> faces) { _items.AddRange(faces); }
    }

    public abstract partial class Face
    {
        /// <summary>The material of the face itself (not paint).</summary>
        public ElementId MaterialElementId { get; set; } = ElementId.InvalidElementId;
    }

    public partial class Element
    {
        private GeometryElement _geometry;

        /// <summary>Gives the element its geometry, as SetGeometry(GeometryElement) does.</summary>
        public void SetGeometry(params GeometryObject[] objects) => SetGeometry(new GeometryElement(objects));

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
                if (obj is Face bare)
                    yield return bare;
                else if (obj is Solid solid)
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

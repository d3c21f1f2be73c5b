// Stand-in for the Revit API (Autodesk.Revit.DB.ReferenceIntersector), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum FindReferenceTarget { Element = 0, Mesh = 1, Edge = 2, Curve = 3, Face = 4, All = 5 }

    /// <summary>
    /// Casts rays through the faces of the elements' shapes (Element.SetGeometry) as a 3D view
    /// shows them (hidden categories are left out). Each face a ray crosses gives one hit, naming
    /// that face, so a ray through a slab hits it twice: where it enters and where it leaves.
    /// </summary>
    public partial class ReferenceIntersector
    {
        private readonly ElementFilter _filter;
        private readonly View3D _view;

        public ReferenceIntersector(ElementFilter filter, FindReferenceTarget targetType, View3D view3d)
        {
            _filter = filter;
            _view = view3d ?? throw new ArgumentNullException(nameof(view3d));
        }

        public bool FindReferencesInRevitLinks { get; set; }

        public IList<ReferenceWithContext> Find(XYZ origin, XYZ direction)
        {
            XYZ dir = direction.Normalize();
            var hits = new List<ReferenceWithContext>();
            foreach (Element e in _view.Document.Elements.Where(Candidate))
            {
                if (e is RevitLinkInstance link)
                {
                    Document linked = link.GetLinkDocument();
                    if (!FindReferencesInRevitLinks || linked == null) continue;
                    Transform t = link.GetTotalTransform();
                    foreach (Element le in linked.Elements.Where(x => !(x is ElementType) && _filter.PassesFilter(x)))
                        foreach ((double d, Face f) in Crossings(le, t, origin, dir))
                            hits.Add(new ReferenceWithContext(new Reference(link, f) { LinkedElementId = le.Id, GlobalPoint = origin + dir * d }, d));
                    continue;
                }
                foreach ((double d, Face f) in Crossings(e, null, origin, dir))
                    hits.Add(new ReferenceWithContext(new Reference(e, f) { GlobalPoint = origin + dir * d }, d));
            }
            return hits.OrderBy(h => h.Proximity).ToList();
        }

        private bool Candidate(Element e) =>
            !(e is ElementType) && !(e is View) && _filter.PassesFilter(e)
            && (e.Category == null || !_view.GetCategoryHidden(e.Category.Id));

        /// <summary>Crossings in the element's own coordinates (a link's transform is rigid, so distances hold).</summary>
        private static IEnumerable<(double, Face)> Crossings(Element e, Transform t, XYZ origin, XYZ dir)
        {
            if (e.Shape == null) yield break;
            if (t != null) { origin = t.Inverse.OfPoint(origin); dir = t.Inverse.OfVector(dir); }
            foreach (Solid solid in e.Shape.OfType<Solid>())
                foreach (PlanarFace face in solid.Faces.OfType<PlanarFace>())
                {
                    double along = dir.DotProduct(face.FaceNormal);
                    if (Math.Abs(along) < 1e-12) continue;
                    double d = (face.Origin - origin).DotProduct(face.FaceNormal) / along;
                    if (d >= 0 && face.IsInside(face.ToUV(origin + dir * d))) yield return (d, face);
                }
        }
    }

    public partial class ReferenceWithContext
    {
        private readonly Reference _reference;
        internal ReferenceWithContext(Reference reference, double proximity) { _reference = reference; Proximity = proximity; }
        /// <summary>Distance from the ray's origin to the hit.</summary>
        public double Proximity { get; }
        public Reference GetReference() => _reference;
    }
}

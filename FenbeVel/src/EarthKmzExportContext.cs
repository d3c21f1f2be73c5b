using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    /// <summary>
    /// Revit exporter context -&gt; <see cref="AQMesh"/>.
    ///
    /// Coordinate path for a vertex:
    /// <code>
    /// mesh-local XYZ (feet)
    ///   -&gt; accumulated instance/link Transform
    ///   -&gt; AQGeoContext.ModelToSurvey (Z: x 0.3048)
    ///   -&gt; AQMesh
    /// </code>
    ///
    /// Unused channels: lights, RPC, face callbacks.
    /// </summary>
    public sealed class EarthKmzExportContext : IExportContext
    {
        /// <summary>
        /// Model lengths are in feet; only Z is scaled here, because X and Y go through the
        /// survey-grid conversion, which yields metres itself.
        /// </summary>
        private const double FeetToM = 0.3048;

        private readonly AQGeoContext _geo;
        private readonly AQMesh _mesh;
        private readonly int _levelOfDetail;
        private readonly Document _doc;

        /// <summary>
        /// Colour used until a material is reported for the element.
        /// </summary>
        private const byte DefaultGrey = 200;

        private double _transparency;

        public EarthKmzExportContext(AQGeoContext geo, AQMesh mesh,
                                     int levelOfDetail, Document doc)
        {
            if (geo == null) throw new ArgumentNullException("geo");
            if (mesh == null) throw new ArgumentNullException("mesh");
            if (doc == null) throw new ArgumentNullException("doc");
            _geo = geo;
            _mesh = mesh;
            _levelOfDetail = levelOfDetail;
            _doc = doc;
        }

        // --- transform stack ------------------------------------------------

        private readonly Stack<Transform> _transforms = new Stack<Transform>();
        /// <summary>Document of the current frame: the host, or the linked document inside a link.</summary>
        private readonly Stack<Document> _documents = new Stack<Document>();

        /// <summary>
        /// Start pushes Identity before any callback, so Peek never runs on an empty stack during a
        /// normal walk.
        /// </summary>
        private Transform Current
        {
            get { return _transforms.Peek(); }
        }

        // --- current material -----------------------------------------------

        private byte _r = DefaultGrey;
        private byte _g = DefaultGrey;
        private byte _b = DefaultGrey;

        // --- IExportContext -------------------------------------------------

        public bool Start()
        {
            // Base of the transform stack; every Begin/End pair above it pushes and pops one
            // entry, so this stays at the bottom.
            _transforms.Push(Transform.Identity);
            _documents.Push(_doc);
            return true;
        }

        public void Finish()
        {
        }

        public bool IsCanceled()
        {
            return false;
        }

        public RenderNodeAction OnViewBegin(ViewNode node)
        {
            // Applied once per view, before any geometry is tessellated.
            node.LevelOfDetail = _levelOfDetail;
            return RenderNodeAction.Proceed;
        }

        public void OnViewEnd(ElementId elementId)
        {
        }

        public RenderNodeAction OnElementBegin(ElementId elementId)
        {
            // Colour and transparency are reset per element so one element's material never leaks
            // into the next element's triangles.
            _r = DefaultGrey;
            _g = DefaultGrey;
            _b = DefaultGrey;
            _transparency = 0.0;
            // Ids are resolved in the current frame's document. GetElement can return null for
            // some ids; IsSkippedDatum returns false on null, so such elements are exported.
            if (IsSkippedDatum(_documents.Peek().GetElement(elementId)))
            {
                SkippedDatumCount++;
                return RenderNodeAction.Skip;
            }
            return RenderNodeAction.Proceed;
        }

        /// <summary>
        /// Number of Levels and Grids skipped during the walk.
        /// </summary>
        public int SkippedDatumCount { get; private set; }

        /// <summary>
        /// Levels and Grids are matched by type, not by category.
        /// </summary>
        internal static bool IsSkippedDatum(Element element)
        {
            // Matching by type means subclasses of Level or Grid are skipped too, whatever their
            // category.
            return element is Level || element is Grid;
        }

        public void OnElementEnd(ElementId elementId)
        {
        }

        public RenderNodeAction OnInstanceBegin(InstanceNode node)
        {
            // Multiply composes parent then child, so nested family instances inside links end up
            // in host model coordinates.
            _transforms.Push(Current.Multiply(node.GetTransform()));
            return RenderNodeAction.Proceed;
        }

        public void OnInstanceEnd(InstanceNode node)
        {
            _transforms.Pop();
        }

        public RenderNodeAction OnLinkBegin(LinkNode node)
        {
            // Linked models carry their own placement transform; without pushing it, link geometry
            // would land at the link's internal origin.
            _transforms.Push(Current.Multiply(node.GetTransform()));
            _documents.Push(node.GetDocument());
            return RenderNodeAction.Proceed;
        }

        public void OnLinkEnd(LinkNode node)
        {
            _transforms.Pop();
            _documents.Pop();
        }

        public RenderNodeAction OnFaceBegin(FaceNode node)
        {
            return RenderNodeAction.Proceed;
        }

        public void OnFaceEnd(FaceNode node)
        {
        }

        public void OnRPC(RPCNode node)
        {
        }

        public void OnLight(LightNode node)
        {
        }

        public void OnMaterial(MaterialNode node)
        {
            Color c = node.Color;
            // An invalid or null colour keeps the previous colour, which is the grey default until
            // a valid material arrives.
            if (c != null && c.IsValid)
            {
                _r = c.Red;
                _g = c.Green;
                _b = c.Blue;
            }
            double t = node.Transparency;
            // Clamped to 0..1, so an out-of-range value such as 1.4 is written as 1.0.
            _transparency = t < 0.0 ? 0.0 : (t > 1.0 ? 1.0 : t);
        }

        public void OnPolymesh(PolymeshTopology node)
        {
            IList<XYZ> pts = node.GetPoints();
            int n = pts.Count;
            // An empty mesh adds no triangles.
            if (n == 0) return;

            // Each point is converted once and shared by all facets that reference it, rather than
            // once per facet corner.
            double[] e = new double[n];
            double[] no = new double[n];
            double[] z = new double[n];

            Transform tr = Current;
            for (int i = 0; i < n; i++)
            {
                XYZ p = tr.OfPoint(pts[i]);
                AQGeoVN2000.Grid g = _geo.ModelToSurvey(p.X, p.Y);
                e[i] = g.Easting;
                no[i] = g.Northing;
                // Z stays in model elevation scaled to metres, for example 32.8084 ft becomes 10.0
                // m; no vertical datum shift is applied here.
                z[i] = p.Z * FeetToM;
            }

            foreach (PolymeshFacet f in node.GetFacets())
            {
                // Facet indices V1..V3 index the same points list, so they are always within
                // 0..n-1 of these arrays.
                _mesh.AddTriangle(_r, _g, _b, _transparency,
                    e[f.V1], no[f.V1], z[f.V1],
                    e[f.V2], no[f.V2], z[f.V2],
                    e[f.V3], no[f.V3], z[f.V3]);
            }
        }

    }
}

// Stand-in for the Revit API (Autodesk.Revit.DB custom export), written for FenbeVel from its call sites; not Autodesk's code.
// Walking a view needs Revit's tessellation and rendering, so CustomExporter.Export throws; the
// nodes hold what they are built with, so a test can feed an export context by hand.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum RenderNodeAction { Proceed = 0, Skip = 1 }

    /// <summary>The callbacks an exporter makes while it walks a view.</summary>
    public interface IExportContext
    {
        bool Start();
        void Finish();
        bool IsCanceled();
        RenderNodeAction OnViewBegin(ViewNode node);
        void OnViewEnd(ElementId elementId);
        RenderNodeAction OnElementBegin(ElementId elementId);
        void OnElementEnd(ElementId elementId);
        RenderNodeAction OnInstanceBegin(InstanceNode node);
        void OnInstanceEnd(InstanceNode node);
        RenderNodeAction OnLinkBegin(LinkNode node);
        void OnLinkEnd(LinkNode node);
        RenderNodeAction OnFaceBegin(FaceNode node);
        void OnFaceEnd(FaceNode node);
        void OnRPC(RPCNode node);
        void OnLight(LightNode node);
        void OnMaterial(MaterialNode node);
        void OnPolymesh(PolymeshTopology node);
    }

    public partial class ViewNode
    {
        public int LevelOfDetail { get; set; }
    }

    public partial class InstanceNode
    {
        private readonly Transform _transform;
        public InstanceNode(Transform transform) { _transform = transform; }
        public Transform GetTransform() => new Transform(_transform);
    }

    /// <summary>A linked model met during the walk: its document and its placement.</summary>
    public partial class LinkNode
    {
        private readonly Document _document;
        private readonly Transform _transform;
        public LinkNode(Document document, Transform transform) { _document = document; _transform = transform; }
        public Document GetDocument() => _document;
        public Transform GetTransform() => new Transform(_transform);
    }

    public partial class FaceNode { }
    public partial class RPCNode { }
    public partial class LightNode { }

    public partial class MaterialNode
    {
        public MaterialNode(Color color, double transparency) { Color = color; Transparency = transparency; }
        public Color Color { get; }
        public double Transparency { get; }
    }

    public partial class PolymeshFacet
    {
        public PolymeshFacet(int v1, int v2, int v3) { V1 = v1; V2 = v2; V3 = v3; }
        public int V1 { get; }
        public int V2 { get; }
        public int V3 { get; }
    }

    /// <summary>A tessellated face: points and triangles indexing them.</summary>
    public partial class PolymeshTopology
    {
        private readonly List<XYZ> _points;
        private readonly List<PolymeshFacet> _facets;

        public PolymeshTopology(IList<XYZ> points, IList<PolymeshFacet> facets)
        {
            _points = new List<XYZ>(points);
            _facets = new List<PolymeshFacet>(facets);
        }

        public int NumberOfPoints => _points.Count;
        public int NumberOfFacets => _facets.Count;
        public IList<XYZ> GetPoints() => _points.AsReadOnly();
        public IList<PolymeshFacet> GetFacets() => _facets.AsReadOnly();
    }

    public partial class CustomExporter : IDisposable
    {
        public CustomExporter(Document document, IExportContext context)
        {
            Document = document ?? throw new ArgumentNullException(nameof(document));
            Context = context ?? throw new ArgumentNullException(nameof(context));
        }

        public Document Document { get; }
        public IExportContext Context { get; }
        public bool IncludeGeometricObjects { get; set; } = true;
        public bool ShouldStopOnError { get; set; } = true;

        /// <summary>Tessellating and walking a view is Revit's rendering pipeline.</summary>
        public void Export(View view) => throw new NotSupportedException("CustomExporter.Export");

        public void Dispose() { }
    }
}

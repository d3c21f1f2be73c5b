/*
 * Acts as the Revit export context that gathers a 3D view's geometry into a scene builder while
 * CustomExporter walks the view. A stack of frames tracks the current document, the link path and
 * the accumulated transform. Instance and link callbacks push a frame that combines the parent
 * transform with the node's local one, and their end callbacks pop and dispose it. The root frame
 * stays for the whole export, and Finish requires it to be the only one left. Element callbacks
 * record the source element on the top frame, material callbacks replace a shared material state,
 * and each polymesh is moved into world coordinates and added to the builder with the latest
 * material.
 */
using System.Globalization;
using System.Diagnostics;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    internal sealed class SketchUpCaptureContext : IExportContext, IDisposable
    {
        /// <summary>
        /// One nesting level. Instance frames copy Element from their parent, so polymeshes inside
        /// a family instance still know which element they came from.
        /// </summary>
        private sealed class Frame
        {
            public required Document Document;
            public required string DocumentKey;
            public required string LinkPath;
            public required Transform Transform;
            public Element? Element;
        }
        /// <summary>
        /// The defaults are opaque grey (200, 200, 200) with Fallback set, and they apply until the
        /// first OnMaterial call.
        /// </summary>
        private sealed class MaterialState
        {
            public double Transparency;
            public string Key = "unresolved";
            public string Name = "Default";
            public byte R = 200, G = 200, B = 200;
            public bool Fallback = true;
        }
        private readonly Stack<Frame> _frames = new();
        private readonly SketchUpCaptureRequest _options;
        private readonly CancellationToken _cancellation;
        private readonly Action<int>? _progress;
        /// <summary>
        /// Gives each distinct document a key. The host is doc0, and a linked document met again
        /// reuses its first key.
        /// </summary>
        private readonly Dictionary<Document, string> _documentKeys = new();
        private readonly Stopwatch _progressClock = Stopwatch.StartNew();
        /// <summary>
        /// Grows by one for every link node, so two visits of the same link instance still get
        /// different link paths.
        /// </summary>
        private int _linkOrdinal;
        private MaterialState _material = new();
        internal AQSketchUpSceneBuilder Builder { get; } = new();
        private Frame Current => _frames.Peek();
        internal int VisitedElementCount { get; private set; }
        internal int SkippedDatumCount { get; private set; }
        internal int ExcludedLinkCount { get; private set; }
        internal int UnsupportedRpcCount { get; private set; }
        internal int FallbackMeshCount { get; private set; }

        internal SketchUpCaptureContext(Document doc, SketchUpCaptureRequest options,
            CancellationToken cancellation, Action<int>? progress)
        {
            _options = options;
            _cancellation = cancellation;
            _progress = progress;
            _documentKeys.Add(doc, "doc0");
            _frames.Push(new Frame {
                Document = doc, DocumentKey = "doc0", LinkPath = "", Transform = Transform.Identity
            });
        }
        /// <summary>
        /// Cancellation that is already requested aborts the export before any node is visited.
        /// </summary>
        public bool Start() { _cancellation.ThrowIfCancellationRequested(); return true; }
        public bool IsCanceled() => _cancellation.IsCancellationRequested;
        public void Finish()
        {
            _cancellation.ThrowIfCancellationRequested();
            // A surplus frame means instance or link pushes and pops did not match, so later
            // geometry used wrong transforms; throwing keeps that scene from being returned.
            if (_frames.Count != 1) throw new InvalidOperationException("Stack biến đổi không cân bằng; không trả scene.");
        }
        public RenderNodeAction OnViewBegin(ViewNode node)
        {
            node.LevelOfDetail = _options.LevelOfDetail;
            return RenderNodeAction.Proceed;
        }
        public void OnViewEnd(ElementId id) { }
        public RenderNodeAction OnElementBegin(ElementId id)
        {
            _cancellation.ThrowIfCancellationRequested();
            // The id is resolved in the top frame's document, so inside a link it is looked up in
            // the linked document rather than the host.
            Current.Element = Current.Document.GetElement(id)
                ?? throw new InvalidOperationException("Không phân giải được phần tử trong document hiện hành của exporter.");
            if (!_options.IncludeLinks && Current.LinkPath.Length > 0) return RenderNodeAction.Skip;
            VisitedElementCount++;
            // Progress is throttled to at most one report per 150 ms, and each report carries the
            // running count rather than the number visited since the last report.
            if (_progressClock.ElapsedMilliseconds >= 150) {
                _progress?.Invoke(VisitedElementCount); _progressClock.Restart();
            }
            // Levels and grids are counted and skipped, so datum geometry never reaches the scene.
            if (Current.Element is Level || Current.Element is Grid) {
                SkippedDatumCount++; return RenderNodeAction.Skip;
            }
            return RenderNodeAction.Proceed;
        }
        public void OnElementEnd(ElementId id) { Current.Element = null; }
        public RenderNodeAction OnInstanceBegin(InstanceNode node)
        {
            // The local transform is disposed when the method returns. Multiply yields a new
            // transform owned by the pushed frame, and PopFrame or Dispose releases it.
            using var local = node.GetTransform();
            _frames.Push(new Frame {
                Document = Current.Document, DocumentKey = Current.DocumentKey,
                LinkPath = Current.LinkPath, Element = Current.Element,
                Transform = Current.Transform.Multiply(local)
            });
            return RenderNodeAction.Proceed;
        }
        public void OnInstanceEnd(InstanceNode node) => PopFrame();
        public RenderNodeAction OnLinkBegin(LinkNode node)
        {
            _cancellation.ThrowIfCancellationRequested();
            var linkedDocument = node.GetDocument()
                ?? throw new InvalidOperationException("Không đọc được linked document.");
            // The count is read before the add, so with only the host registered the first linked
            // document becomes doc1.
            if (!_documentKeys.TryGetValue(linkedDocument, out var key)) {
                key = "doc" + _documentKeys.Count.ToString(CultureInfo.InvariantCulture);
                _documentKeys.Add(linkedDocument, key);
            }
            // The owner is the link instance's UniqueId when the current element is a
            // RevitLinkInstance, otherwise "node". For example, a nested link gives a path like
            // "/A@1/B@2".
            string owner = Current.Element is RevitLinkInstance ? Current.Element.UniqueId : "node";
            var ordinal = ++_linkOrdinal;
            var linkKey = owner + "@" + ordinal.ToString(CultureInfo.InvariantCulture);
            var path = Current.LinkPath + "/" + linkKey;
            using var local = node.GetTransform();
            var accumulated = Current.Transform.Multiply(local);
            // With links off, the link is still counted and pushed so that OnLinkEnd's pop stays
            // balanced; its elements and meshes are then dropped because the frame's LinkPath is
            // non-empty.
            if (!_options.IncludeLinks) ExcludedLinkCount++;
            _frames.Push(new Frame {
                Document = linkedDocument, DocumentKey = key, LinkPath = path,
                Transform = accumulated
            });
            return RenderNodeAction.Proceed;
        }
        public void OnLinkEnd(LinkNode node) => PopFrame();
        private void PopFrame()
        {
            // The root frame is never popped here; only Dispose removes it.
            if (_frames.Count <= 1) throw new InvalidOperationException("Stack biến đổi bị rút quá mức.");
            _frames.Pop().Transform.Dispose();
        }
        public RenderNodeAction OnFaceBegin(FaceNode node) => RenderNodeAction.Proceed;
        public void OnFaceEnd(FaceNode node) { }
        public void OnLight(LightNode node) { }
        public void OnRPC(RPCNode node)
        {
            // RPC content is counted only where its geometry would otherwise have been kept, that
            // is in the host or when links are included.
            if (_options.IncludeLinks || Current.LinkPath.Length == 0) UnsupportedRpcCount++;
        }
        public void OnMaterial(MaterialNode node)
        {
            // A missing or invalid colour falls back to grey 200, and a non-finite transparency
            // falls back to 0; either case marks the state as Fallback. A finite value is clamped,
            // so 1.3 becomes 1.
            var color = node.Color;
            var valid = color != null && color.IsValid;
            var material = Current.Document.GetElement(node.MaterialId) as Material;
            _material = new MaterialState {
                Name = material?.Name ?? "Default",
                R = valid ? color.Red : (byte)200,
                G = valid ? color.Green : (byte)200,
                B = valid ? color.Blue : (byte)200,
                Transparency = double.IsFinite(node.Transparency)
                    ? Math.Clamp(node.Transparency, 0, 1) : 0,
                Fallback = !valid || !double.IsFinite(node.Transparency)
            };
            // The key joins the document key, material id, RGB and round-trip transparency. The
            // same material id in two documents therefore gets two keys, for example
            // "doc0/material/57/200/200/200/0" and "doc1/material/57/...".
            _material.Key = Current.DocumentKey + "/material/" +
                node.MaterialId.Value.ToString(CultureInfo.InvariantCulture) + "/" +
                _material.R + "/" + _material.G + "/" + _material.B + "/" +
                _material.Transparency.ToString("R", CultureInfo.InvariantCulture);
        }
        public void OnPolymesh(PolymeshTopology node)
        {
            _cancellation.ThrowIfCancellationRequested();
            // Geometry inside links is dropped when links are excluded.
            if (!_options.IncludeLinks && Current.LinkPath.Length > 0) return;
            var source = Current.Element
                ?? throw new InvalidOperationException("Polymesh không có phần tử nguồn; không xuất geometry vô danh.");
            var facets = node.GetFacets();
            // The sum is taken as long so that it cannot overflow int. For example, with a cap of
            // 2,000,000, 1,999,000 triangles already added and 1,500 new facets, the method throws
            // instead of returning a truncated model.
            if ((long)Builder.SourceTriangleCount + facets.Count > _options.MaxTriangles)
                throw new InvalidOperationException($"Vượt giới hạn {_options.MaxTriangles} tam giác. Giảm LOD hoặc lọc view; không trả model cắt cụt.");
            var source3d = node.GetPoints();
            // The checked size makes an overflowing point count throw. Each point is moved to
            // world coordinates with the accumulated transform and stored flat as x, y, z.
            var vertices = new double[checked(source3d.Count * 3)];
            for (int i = 0; i < source3d.Count; i++) {
                // Cancellation is polled once every 4096 points, which keeps very large meshes
                // responsive.
                if (i % 4096 == 0) _cancellation.ThrowIfCancellationRequested();
                var p = Current.Transform.OfPoint(source3d[i]);
                vertices[i * 3] = p.X;
                vertices[i * 3 + 1] = p.Y;
                vertices[i * 3 + 2] = p.Z;
            }
            // Facet indices are copied unchanged and are not range-checked in this method.
            var triangles = new int[checked(facets.Count * 3)];
            for (int i = 0; i < facets.Count; i++) {
                triangles[i * 3] = facets[i].V1;
                triangles[i * 3 + 1] = facets[i].V2;
                triangles[i * 3 + 2] = facets[i].V3;
            }
            // Counts polymeshes, not elements, that use a fallback colour or transparency.
            if (_material.Fallback) FallbackMeshCount++;
            // The mesh name joins the document key, link path and element UniqueId, so the same
            // element reached through different link paths gets different names.
            var meshName = Current.DocumentKey + Current.LinkPath + "/" + source.UniqueId;
            Builder.AddMesh(meshName, source.Name, source.Category?.Name ?? "Uncategorized",
                Current.LinkPath, _material.Key, _material.Name,
                _material.R, _material.G, _material.B, _material.Transparency,
                vertices, triangles, Current.Transform.Determinant < 0);
        }
        /// <summary>
        /// Pops and disposes every frame, the root included, even if the export stopped part way.
        /// </summary>
        public void Dispose()
        {
            while (_frames.Count > 0) _frames.Pop().Transform.Dispose();
        }
    }
}

/*
 * Runs one capture of a 3D view into a scene and reports every outcome through the returned result
 * rather than by throwing. It checks the document and request, copies the request, then exports
 * the view through CustomExporter with SketchUpCaptureContext and builds the scene. Counters are
 * copied from the context even when the export fails. The document's modified flag is compared
 * before and after, and any change rejects the scene.
 */
using Autodesk.Revit.DB;
using System.Diagnostics;

namespace FenbeVel
{
    public static class SketchUpCaptureEngine
    {
        public static SketchUpCaptureResult Capture(Document doc, SketchUpCaptureRequest request,
            CancellationToken cancellation = default, Action<int>? elementProgress = null)
        {
            var result = new SketchUpCaptureResult();
            var clock = Stopwatch.StartNew();
            try {
                cancellation.ThrowIfCancellationRequested();
                if (doc == null || !doc.IsValidObject)
                    throw new ArgumentException("Document nguồn không còn hợp lệ.");
                if (doc.IsFamilyDocument)
                    throw new ArgumentException("Bản đầu chỉ thu hình học Project, không thu Family document.");
                // A modifiable document means a transaction is open, and capture refuses to run
                // inside one.
                if (doc.IsModifiable)
                    throw new InvalidOperationException("Không bọc Capture trong Transaction đang mở.");
                if (request == null) throw new ArgumentNullException(nameof(request));
                request.Validate();
                // The copy is taken after validation, so later changes to the caller's request
                // cannot alter this run.
                var options = new SketchUpCaptureRequest {
                    ViewId = request.ViewId, IncludeLinks = request.IncludeLinks,
                    LevelOfDetail = request.LevelOfDetail, MaxTriangles = request.MaxTriangles
                };
                // The view must be a non-template View3D that belongs to this exact document.
                if (doc.GetElement(new ElementId(options.ViewId)) is not View3D view
                    || view.IsTemplate || !view.Document.Equals(doc))
                    throw new ArgumentException("Cần 3D View không phải template thuộc document nguồn.");
                result.SourceDocumentTitle = doc.Title;
                result.SourceViewName = view.Name;
                result.DocumentModifiedBefore = doc.IsModified;
                using var context = new SketchUpCaptureContext(doc, options, cancellation, elementProgress);
                // ShouldStopOnError makes export errors end the run, so they reach the catch
                // blocks below as failures.
                using var exporter = new CustomExporter(doc, context) {
                    IncludeGeometricObjects = false, ShouldStopOnError = true
                };
                try {
                    exporter.Export(view);
                    cancellation.ThrowIfCancellationRequested();
                    result.Scene = context.Builder.Build();
                    if (result.Scene.TriangleCount == 0) throw new InvalidOperationException("Không thu được tam giác hợp lệ từ view.");
                    result.Status = CaptureStatus.Captured;
                }
                finally {
                    // Because this runs in finally, a failed or cancelled result still reports how
                    // far the export got.
                    result.SourceTriangleCount = context.Builder.SourceTriangleCount;
                    result.SkippedTriangleCount = context.Builder.SkippedTriangleCount;
                    result.VisitedElementCount = context.VisitedElementCount;
                    result.SkippedDatumCount = context.SkippedDatumCount;
                    result.ExcludedLinkCount = context.ExcludedLinkCount;
                    result.UnsupportedRpcCount = context.UnsupportedRpcCount;
                    result.FallbackMeshCount = context.FallbackMeshCount;
                    result.DocumentModifiedAfter = doc.IsModified;
                }
                if (result.SkippedTriangleCount > 0)
                    result.Messages.Add($"Đã bỏ {result.SkippedTriangleCount} tam giác suy biến, không hữu hạn hoặc sai chỉ số.");
                if (result.UnsupportedRpcCount > 0)
                    result.Messages.Add($"Có {result.UnsupportedRpcCount} RPC chưa hỗ trợ; scene không đại diện đầy đủ nội dung này.");
                if (result.FallbackMeshCount > 0)
                    result.Messages.Add($"Có {result.FallbackMeshCount} polymesh phải dùng màu mặc định.");
                // A throw here is caught below and ends as Failed with Scene cleared, even though
                // the build succeeded.
                if (result.DocumentModifiedBefore != result.DocumentModifiedAfter)
                    throw new InvalidOperationException("Trạng thái sửa document đã đổi trong lúc thu; không công nhận scene.");
                // Warnings status is decided before the closing note is added, so that note alone
                // never marks the capture as having warnings.
                if (result.Messages.Count > 0) result.Status = CaptureStatus.CapturedWithWarnings;
                result.Messages.Add("Chỉ đã thu scene; chưa ghi SKP. Native writer đang bị chặn do thiếu SDK chính thức.");
            }
            catch (OperationCanceledException) {
                result.Scene = null;
                result.Status = CaptureStatus.Cancelled;
                result.Messages.Add("Đã hủy thu hình học; không trả scene dở dang.");
            }
            catch (Exception ex) {
                result.Scene = null;
                // Any other exception thrown once the token is cancelled is still reported as
                // Cancelled rather than Failed.
                result.Status = cancellation.IsCancellationRequested
                    ? CaptureStatus.Cancelled : CaptureStatus.Failed;
                result.Messages.Add(result.Status == CaptureStatus.Cancelled
                    ? "Đã hủy thu hình học; không trả scene dở dang." : ex.Message);
            }
            finally {
                clock.Stop();
                result.Elapsed = clock.Elapsed;
            }
            return result;
        }
    }
}

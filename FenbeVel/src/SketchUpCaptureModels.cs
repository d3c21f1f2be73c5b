/*
 * Define the request a capture runs with and the result it returns. Validate enforces the
 * request's ranges, and the result carries the status, an optional scene, counts and messages.
 */
namespace FenbeVel
{
    public sealed class SketchUpCaptureRequest
    {
        /// <summary>
        /// The default of -1 fails Validate, so callers must set a real view id.
        /// </summary>
        public long ViewId { get; set; } = -1;
        public bool IncludeLinks { get; set; } = true;
        public int LevelOfDetail { get; set; } = 8;
        public int MaxTriangles { get; set; } = 2_000_000;
        public void Validate()
        {
            if (ViewId <= 0) throw new ArgumentException("Cần Id của một 3D View trong document nguồn.");
            // Accepts tessellation levels 1 through 15 inclusive; the default is 8.
            if (LevelOfDetail < 1 || LevelOfDetail > 15) throw new ArgumentException("Mức tessellation phải từ 1 đến 15.");
            if (MaxTriangles <= 0) throw new ArgumentException("Giới hạn tam giác phải lớn hơn 0; không thu một phần model.");
        }
    }
    public sealed class SketchUpCaptureResult
    {
        public CaptureStatus Status { get; set; }
        public AQSketchUpScene? Scene { get; set; }
        public int SourceTriangleCount { get; set; }
        public int SkippedTriangleCount { get; set; }
        /// <summary>
        /// Derived from Scene, so it is 0 after a failure or cancellation, while
        /// SourceTriangleCount still shows how much was read.
        /// </summary>
        public int TriangleCount => Scene?.TriangleCount ?? 0;
        public int GroupCount => Scene?.Groups.Count ?? 0;
        public int VisitedElementCount { get; set; }
        public int SkippedDatumCount { get; set; }
        public int ExcludedLinkCount { get; set; }
        public int UnsupportedRpcCount { get; set; }
        public int FallbackMeshCount { get; set; }
        public bool DocumentModifiedBefore { get; set; }
        public bool DocumentModifiedAfter { get; set; }
        public string? SourceDocumentTitle { get; set; }
        public string? SourceViewName { get; set; }
        public TimeSpan Elapsed { get; set; }
        public List<string> Messages { get; } = new();
    }
}

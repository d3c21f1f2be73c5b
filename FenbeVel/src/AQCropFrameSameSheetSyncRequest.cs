/*
 * Request and result payloads for syncing viewports on the same sheet. A request names one
 * reference viewport, a list of target viewports and flags for each aspect to sync: X/Y alignment,
 * crop box, annotation crop, grid and level extents, scale, and preview-only mode. Per-target
 * results hold centers and offsets in millimetres and grid/level counts, and the overall result
 * adds up the counts, warnings, errors and modified ids.
 */
using System.Collections.Generic;

namespace FenbeVel
{
    // Value-only request/result payloads for the same-sheet viewport sync.
    public sealed class ViewportSyncSameSheetRequest
    {
        public long ReferenceViewportIdValue { get; set; }
        /// <summary>
        /// Created empty rather than null, so callers can add target ids without a null check.
        /// </summary>
        public List<long> TargetViewportIdValues { get; set; } = new List<long>();
        public bool AlignX { get; set; }
        public bool AlignY { get; set; }
        public bool SyncCropBox { get; set; }
        public bool SyncAnnotationCrop { get; set; }
        public bool SyncGridExtents { get; set; }
        public bool SyncLevelExtents { get; set; }
        public bool SyncScale { get; set; }
        public bool PreviewOnly { get; set; }
    }

    public sealed class ViewportSyncSameSheetTargetResult
    {
        public long ViewportIdValue { get; set; }
        /// <summary>
        /// A target that is never processed still reports "Skipped" with Success false.
        /// </summary>
        public string Status { get; set; } = "Skipped";
        public string Message { get; set; } = string.Empty;
        public bool Success { get; set; }
        public double BeforeCenterXmm { get; set; }
        public double BeforeCenterYmm { get; set; }
        public double AfterCenterXmm { get; set; }
        public double AfterCenterYmm { get; set; }
        /// <summary>
        /// Shows the center movement, presumably the After minus the Before center on each axis.
        /// </summary>
        public double DeltaXmm { get; set; }
        public double DeltaYmm { get; set; }
        public double CropWidthMm { get; set; }
        public double CropHeightMm { get; set; }
        public double AnnotationLeftMm { get; set; }
        public double AnnotationRightMm { get; set; }
        public double AnnotationTopMm { get; set; }
        public double AnnotationBottomMm { get; set; }
        public int GridSyncedCount { get; set; }
        public int LevelSyncedCount { get; set; }
        public int LevelSkippedCount { get; set; }
    }

    public sealed class ViewportSyncSameSheetResult
    {
        public bool Success { get; set; }
        public int ProcessedCount { get; set; }
        public int SucceededCount { get; set; }
        public int FailedCount { get; set; }
        public int SkippedCount { get; set; }
        public List<ViewportSyncSameSheetTargetResult> Targets { get; set; } = new List<ViewportSyncSameSheetTargetResult>();
        /// <summary>
        /// Ids of the viewports actually changed, which may be fewer than the targets.
        /// </summary>
        public List<long> ModifiedViewportIds { get; set; } = new List<long>();
        public List<string> Warnings { get; set; } = new List<string>();
        public List<string> Errors { get; set; } = new List<string>();
        /// <summary>
        /// Stays "None" unless the caller records what happened to the transaction.
        /// </summary>
        public string TransactionOutcome { get; set; } = "None";
        public string Summary { get; set; } = string.Empty;
    }
}

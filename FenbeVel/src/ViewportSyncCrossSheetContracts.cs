/*
 * Data shapes for copying settings from one reference viewport to target viewports across sheets.
 * The request gives ids as numeric element-id values, one flag per aspect to copy, and a preview
 * flag. The per-target result holds centre positions and deltas in millimetres, and the overall
 * result holds counts, status strings, and id, warning and error lists.
 */
using System.Collections.Generic;

namespace FenbeVel
{
    public sealed class ViewportSyncCrossSheetRequest
    {
        /// <summary>
        /// Given as the numeric value of the reference viewport's ElementId, the same form as the
        /// target ids.
        /// </summary>
        public long ReferenceViewportIdValue { get; set; }

        /// <summary>
        /// Starts as an empty list, so it is null only if a caller assigns null.
        /// </summary>
        public List<long> TargetViewportIdValues { get; set; } = new List<long>();

        public bool SyncRotation { get; set; }

        public bool SyncCropBox { get; set; }

        public bool SyncAnnotationCrop { get; set; }

        public bool SyncScopeBox { get; set; }

        public bool SyncGridExtents { get; set; }

        public bool SyncLevelExtents { get; set; }

        public bool SyncScale { get; set; }

        public bool SyncViewportTitle { get; set; }

        public bool SyncTemplate { get; set; }

        public bool SyncSectionMarkers { get; set; }

        /// <summary>
        /// Each flag defaults to false, so a new request asks for nothing to be copied.
        /// </summary>
        public bool PreviewOnly { get; set; }
    }

    public sealed class ViewportSyncCrossSheetTargetResult
    {
        public long ViewportIdValue { get; set; }

        public bool Success { get; set; }

        public string Status { get; set; } = "Skipped";

        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// Position fields are plain doubles defaulting to 0, so a target that is never measured
        /// reports 0 for each.
        /// </summary>
        public double BeforeCenterXmm { get; set; }

        public double BeforeCenterYmm { get; set; }

        public double AfterCenterXmm { get; set; }

        public double AfterCenterYmm { get; set; }

        public double DeltaXmm { get; set; }

        public double DeltaYmm { get; set; }
    }

    public sealed class ViewportSyncCrossSheetResult
    {
        public bool Success { get; set; }

        public int ProcessedCount { get; set; }

        public int SucceededCount { get; set; }

        public int FailedCount { get; set; }

        public int SkippedCount { get; set; }

        public int RestoreFailures { get; set; }

        public bool CropSkipped { get; set; }

        /// <summary>
        /// Starts as "NotRequested" and stays that way unless another value is assigned.
        /// </summary>
        public string SectionHeadStatus { get; set; } = "NotRequested";

        public List<ViewportSyncCrossSheetTargetResult> Targets { get; set; } = new List<ViewportSyncCrossSheetTargetResult>();

        public List<long> ModifiedViewportIds { get; set; } = new List<long>();

        public List<string> Warnings { get; set; } = new List<string>();

        public List<string> Errors { get; set; } = new List<string>();

        /// <summary>
        /// Starts as "None", matching the default used by the crop-offsets result.
        /// </summary>
        public string TransactionOutcome { get; set; } = "None";

        public string Summary { get; set; } = string.Empty;
    }
}

/*
 * Data passed into and out of ViewportSyncCropOffsetsEngine.Execute. The request names target
 * viewports by the numeric value of their element ids and gives four grid-frame sides and four
 * annotation-crop sides in paper millimetres, plus a preview flag. The per-viewport result holds
 * the values read back after writing, and the overall result holds counts, id and message lists,
 * and the transaction outcome.
 */
using System.Collections.Generic;

namespace FenbeVel
{
    /// <summary>
    /// Apply Mini-Cal GridBubble + AnnotationCrop (mm paper) to target viewports only.
    /// No reference viewport, no crop-box contract, no section-head crop sync.
    /// </summary>
    public sealed class ViewportSyncCropOffsetsRequest
    {
        /// <summary>
        /// The engine turns each value back into an ElementId; an empty list makes Execute return
        /// an error before any transaction starts.
        /// </summary>
        public List<long> TargetViewportIdValues { get; set; } = new List<long>();

        /// <summary>
        /// The four grid sides are packed once into a SideFrameMm and applied unchanged to every
        /// target.
        /// </summary>
        public double GridLeftMm { get; set; }

        public double GridRightMm { get; set; }

        public double GridTopMm { get; set; }

        public double GridBottomMm { get; set; }

        /// <summary>
        /// When written, annotation sides are converted to view feet and raised to at least 1/96
        /// ft.
        /// </summary>
        public double AnnLeftMm { get; set; }

        public double AnnRightMm { get; set; }

        public double AnnTopMm { get; set; }

        public double AnnBottomMm { get; set; }

        /// <summary>
        /// When true, the engine rolls back after processing every target, so the reported values
        /// were read inside a transaction that is then undone.
        /// </summary>
        public bool PreviewOnly { get; set; }
    }

    public sealed class ViewportSyncCropOffsetsTargetResult
    {
        public long ViewportIdValue { get; set; }

        public bool Success { get; set; }

        /// <summary>
        /// True when the frame captured after writing has no horizontal and no vertical count.
        /// </summary>
        public bool GridSkipped { get; set; }

        /// <summary>
        /// Set by the engine to "Succeeded" or "Failed" for each target it reaches.
        /// </summary>
        public string Status { get; set; } = "Skipped";

        public string Message { get; set; } = string.Empty;

        public double GridLeftMm { get; set; }

        public double GridRightMm { get; set; }

        public double GridTopMm { get; set; }

        public double GridBottomMm { get; set; }

        public double AnnLeftMm { get; set; }

        public double AnnRightMm { get; set; }

        public double AnnTopMm { get; set; }

        public double AnnBottomMm { get; set; }
    }

    public sealed class ViewportSyncCropOffsetsResult
    {
        public bool Success { get; set; }

        public int ProcessedCount { get; set; }

        public int SucceededCount { get; set; }

        public int FailedCount { get; set; }

        public int SkippedCount { get; set; }

        public List<ViewportSyncCropOffsetsTargetResult> Targets { get; set; } = new List<ViewportSyncCropOffsetsTargetResult>();

        public List<long> ModifiedViewportIds { get; set; } = new List<long>();

        public List<string> Warnings { get; set; } = new List<string>();

        public List<string> Errors { get; set; } = new List<string>();

        /// <summary>
        /// The engine sets "Committed" or "RolledBack"; "None" remains when Execute returns before
        /// starting a transaction.
        /// </summary>
        public string TransactionOutcome { get; set; } = "None";

        public string Summary { get; set; } = string.Empty;
    }
}

/*
 * Applies one set of grid-frame and annotation-crop values to the view of each requested viewport
 * inside a single Revit transaction, then reads both back so the result reports what each view
 * actually holds. Each target runs in its own try block, so a failing view is recorded and the
 * loop moves on. Warnings from the helpers are kept unique per target and across the run. After
 * the loop the transaction is rolled back for a preview or committed otherwise, and success and
 * the summary are derived from the collected counts.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    /// <summary>
    /// Apply Mini-Cal crop offsets to selected target viewports only.
    /// Single Transaction on doc — paired with FloorTruss CropUnion GridBubble pattern.
    /// </summary>
    public static class ViewportSyncCropOffsetsEngine
    {
        public static ViewportSyncCropOffsetsResult Execute(Document doc, ViewportSyncCropOffsetsRequest request)
        {
            var result = new ViewportSyncCropOffsetsResult();
            // These early exits happen before any transaction, so nothing is changed, Success
            // stays false and TransactionOutcome stays "None".
            if (doc == null)
            {
                result.Errors.Add("Document is null.");
                result.Summary = "Missing document.";
                return result;
            }

            if (request == null)
            {
                result.Errors.Add("Request is null.");
                result.Summary = "Missing request.";
                return result;
            }

            List<long> targetIds = request.TargetViewportIdValues ?? new List<long>();
            if (targetIds.Count == 0)
            {
                result.Errors.Add("No target viewports.");
                result.Summary = "No targets.";
                return result;
            }

            // One frame object is built and shared by every target.
            var tuning = new ViewportSyncGridExtents.SideFrameMm
            {
                Left = request.GridLeftMm,
                Right = request.GridRightMm,
                Top = request.GridTopMm,
                Bottom = request.GridBottomMm
            };

            using (var tx = new Transaction(doc, "FenbeVel: Crop offsets"))
            {
                tx.Start();
                try
                {
                    // Duplicate ids are processed and counted once per occurrence.
                    foreach (long idValue in targetIds)
                    {
                        result.ProcessedCount++;
                        var targetResult = new ViewportSyncCropOffsetsTargetResult { ViewportIdValue = idValue };
                        result.Targets.Add(targetResult);

                        try
                        {
                            var viewport = doc.GetElement(new ElementId(idValue)) as Viewport;
                            var view = viewport != null ? doc.GetElement(viewport.ViewId) as View : null;
                            // An id that no longer resolves to a viewport, or a viewport whose
                            // view is missing, is marked Failed without touching the model.
                            if (view == null)
                            {
                                targetResult.Status = "Failed";
                                targetResult.Message = "Viewport no longer exists.";
                                result.FailedCount++;
                                continue;
                            }

                            var localWarns = new List<string>();
                            // Blank labels are dropped. The per-target list becomes this target's
                            // Message, and the run-wide list feeds the Summary. Both keep each
                            // label once.
                            Action<string> warn = w =>
                            {
                                if (string.IsNullOrWhiteSpace(w)) return;
                                if (!localWarns.Contains(w)) localWarns.Add(w);
                                if (!result.Warnings.Contains(w)) result.Warnings.Add(w);
                            };

                            ViewportSyncGridExtents.ApplyFrame(view, tuning, warn);
                            // The false return of TryWrite is not checked; its failures show only
                            // through warn, and the target is still marked Succeeded.
                            ViewportSyncAnnotationCrop.TryWrite(
                                view,
                                request.AnnLeftMm,
                                request.AnnRightMm,
                                request.AnnTopMm,
                                request.AnnBottomMm,
                                warn);

                            // The frame is read back after both writes, so the results show
                            // clamped values. Example: an annotation side of 0 mm is stored as
                            // 1/96 ft and reported as that converted value rounded to 0.1 mm.
                            var afterFrame = ViewportSyncGridExtents.CaptureFrame(view);
                            targetResult.GridLeftMm = afterFrame.Left;
                            targetResult.GridRightMm = afterFrame.Right;
                            targetResult.GridTopMm = afterFrame.Top;
                            targetResult.GridBottomMm = afterFrame.Bottom;
                            targetResult.GridSkipped = afterFrame.HorizontalCount == 0 && afterFrame.VerticalCount == 0;

                            // If the read fails, all four annotation results are 0.
                            ViewportSyncAnnotationCrop.TryRead(
                                view,
                                out double annLeft,
                                out double annRight,
                                out double annTop,
                                out double annBottom);
                            targetResult.AnnLeftMm = annLeft;
                            targetResult.AnnRightMm = annRight;
                            targetResult.AnnTopMm = annTop;
                            targetResult.AnnBottomMm = annBottom;

                            targetResult.Success = true;
                            targetResult.Status = "Succeeded";
                            targetResult.Message = string.Join(", ", localWarns);
                            result.SucceededCount++;
                            result.ModifiedViewportIds.Add(idValue);
                        }
                        catch (Exception ex)
                        {
                            targetResult.Status = "Failed";
                            targetResult.Message = ex.Message;
                            result.FailedCount++;
                            AQLogger.ErrorSilent("ViewportSync.CropOffsets.Item", ex);
                        }
                    }

                    // In a preview the Succeeded count and ModifiedViewportIds still list each
                    // processed target, even though the changes are undone.
                    if (request.PreviewOnly)
                    {
                        tx.RollBack();
                        result.TransactionOutcome = "RolledBack";
                    }
                    else
                    {
                        tx.Commit();
                        result.TransactionOutcome = "Committed";
                    }
                }
                catch (Exception ex)
                {
                    // Also covers a failing Commit or RollBack; a second rollback is attempted
                    // only while the transaction is still started.
                    if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
                    result.TransactionOutcome = "RolledBack";
                    result.Errors.Add(ex.Message);
                    AQLogger.ErrorSilent("ViewportSync.CropOffsets.Execute", ex);
                }
            }

            // Example: three targets with one failure give false. Three successes with no errors
            // give true, even when warnings were collected.
            result.Success = result.FailedCount == 0 && result.Errors.Count == 0 && result.SucceededCount > 0;
            // The second wording is chosen whenever any warning was collected, even if every
            // target succeeded.
            result.Summary = result.Warnings.Count == 0
                ? $"Đã gán crop offsets lên {result.SucceededCount} view."
                : $"Gán {result.SucceededCount} view, không được: {string.Join(", ", result.Warnings)}.";

            return result;
        }
    }
}

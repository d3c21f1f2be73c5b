/*
 * Applies a reference viewport's view settings and sheet position to other viewports on the same
 * sheet, inside one Revit transaction. Execute checks its inputs, then reads the reference's
 * annotation crop and level snapshots once. For each target it records a before-measurement and
 * pushes the enabled settings through the ViewportSyncCropCopy, ViewportSyncAnnotationCrop,
 * ViewportSyncGridExtents and ViewportSyncLevelExtents helpers. It can then move the viewport and
 * records an after-measurement. Alignment temporarily strips templates and hides annotation
 * categories in both views, measures box centers in that state, and undoes every change in a
 * finally block. When the request asks for a preview, the transaction is rolled back instead of
 * committed.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace FenbeVel;

    /// <summary>
    /// Cùng-sheet viewport sync.
    /// </summary>
    public static class ViewportSyncSameSheetEngine
    {
        /// <summary>
        /// Categories hidden while viewport box centers are measured for alignment, on top of
        /// AreAnnotationCategoriesHidden; only those the view allows to be hidden are touched.
        /// </summary>
        private static readonly BuiltInCategory[] CenterMeasureCategories =
        {
            BuiltInCategory.OST_Dimensions,
            BuiltInCategory.OST_TextNotes,
            BuiltInCategory.OST_Tags,
            BuiltInCategory.OST_WallTags,
            BuiltInCategory.OST_SpotElevations,
            BuiltInCategory.OST_SpotElevSymbols,
            BuiltInCategory.OST_SpotCoordinates
        };

        /// <summary>
        /// Returns a result object in every case rather than throwing. Input problems go to Errors
        /// with an early return, and per-target problems go to that target's row. Anything escaping
        /// the loop rolls back the transaction and is added to Errors.
        /// </summary>
        public static ViewportSyncSameSheetResult Execute(Document doc, ViewportSyncSameSheetRequest request)
        {
            var result = new ViewportSyncSameSheetResult();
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

            // A null target list is treated as empty, so the check below reports "No targets"
            // instead of throwing.
            List<long> targetIds = request.TargetViewportIdValues ?? new List<long>();
            var refVpElem = doc.GetElement(new ElementId(request.ReferenceViewportIdValue));
            var refViewport = refVpElem as Viewport;
            var refView = refViewport != null ? doc.GetElement(refViewport.ViewId) as View : null;

            if (refViewport == null || refView == null)
            {
                result.Errors.Add("Reference viewport no longer exists.");
                result.Summary = "Missing reference viewport.";
                return result;
            }

            if (targetIds.Count == 0)
            {
                result.Errors.Add("No target viewports.");
                result.Summary = "No targets.";
                return result;
            }

            void Warn(string msg)
            {
                if (string.IsNullOrWhiteSpace(msg)) return;
                if (!result.Warnings.Contains(msg)) result.Warnings.Add(msg);
            }

            using (var trans = new Transaction(doc, "FenbeVel: Same-sheet viewport sync"))
            {
                trans.Start();
                try
                {
                    double refCropLeft = 0;
                    double refCropRight = 0;
                    double refCropTop = 0;
                    double refCropBottom = 0;
                    // Read once from the reference view and reused for every target; when the read
                    // fails, no target gets an annotation-crop write.
                    bool haveAnnotationCrop = request.SyncAnnotationCrop
                        && ViewportSyncAnnotationCrop.TryRead(refView, out refCropLeft, out refCropRight, out refCropTop, out refCropBottom);

                    // Level snapshots are captured once before the loop, while grid snapshots
                    // below are captured again for each target.
                    List<ViewportSyncLevelExtents.Snapshot> refLevelSnapshots = request.SyncLevelExtents
                        ? ViewportSyncLevelExtents.Capture(refView)
                        : new List<ViewportSyncLevelExtents.Snapshot>();

                    foreach (long idValue in targetIds)
                    {
                        result.ProcessedCount++;
                        // The row is measured and added before any check, so missing, skipped and
                        // failed targets still appear in Targets; for a missing viewport the row
                        // carries only its id.
                        var row = MeasureTarget(doc, idValue);
                        result.Targets.Add(row);

                        try
                        {
                            var tgtVpElem = doc.GetElement(new ElementId(idValue));
                            var tgtVp = tgtVpElem as Viewport;
                            if (tgtVp == null)
                            {
                                row.Status = "Failed";
                                row.Message = "Viewport no longer exists.";
                                result.FailedCount++;
                                continue;
                            }

                            // Skipped targets change nothing and are counted in SkippedCount, not
                            // FailedCount.
                            if (tgtVp.SheetId != refViewport.SheetId)
                            {
                                row.Status = "Skipped";
                                row.Message = "Target is not on the reference sheet.";
                                result.SkippedCount++;
                                continue;
                            }

                            var tgtView = doc.GetElement(tgtVp.ViewId) as View;
                            // A pinned viewport is unpinned while the edits and the move are made,
                            // and pinned again after alignment.
                            bool wasPinned = tgtVp.Pinned;

                            if (wasPinned) tgtVp.Pinned = false;
                            // A failed scale change is logged and swallowed, so the remaining
                            // settings are still applied to this target.
                            if (request.SyncScale && tgtView != null)
                            {
                                try
                                {
                                    tgtView.Scale = refView.Scale;
                                }
                                catch (System.Exception ex)
                                {
                                    AQLogger.ErrorSilent("ViewportSync.SameSheet.Scale", ex);
                                }
                            }

                            if (request.SyncCropBox && tgtView != null)
                            {
                                ViewportSyncCropCopy.CopyRectangular(refView, tgtView, Warn);
                            }

                            if (haveAnnotationCrop && tgtView != null)
                            {
                                ViewportSyncAnnotationCrop.TryWrite(
                                    tgtView,
                                    refCropLeft, refCropRight, refCropTop, refCropBottom, Warn);
                            }

                            if (request.SyncGridExtents && tgtView != null)
                            {
                                var gridSnapshots = ViewportSyncGridExtents.Capture(refView);
                                ViewportSyncGridExtents.Apply(gridSnapshots, tgtView, Warn);
                                row.GridSyncedCount = gridSnapshots.Count;
                            }

                            if (request.SyncLevelExtents && tgtView != null)
                            {
                                // Counts how many reference levels propagate to this target so the
                                // row can show synced versus skipped levels; Apply itself is not
                                // gated by this count.
                                CountLevelCompatibility(refLevelSnapshots, tgtView, row);
                                ViewportSyncLevelExtents.Apply(refLevelSnapshots, tgtView, Warn);
                            }

                            // Alignment runs after the scale, crop and extent edits, so the
                            // centers it compares are taken after those changes.
                            if (request.AlignX || request.AlignY)
                            {
                                AlignSameSheetLikeTab1(
                                    doc,
                                    refViewport,
                                    refView,
                                    tgtVp,
                                    tgtView,
                                    request.AlignX,
                                    request.AlignY);
                            }

                            if (wasPinned) tgtVp.Pinned = true;

                            // Re-measures after the re-pin; DeltaXmm and DeltaYmm are computed
                            // against the center captured in MeasureTarget before any change.
                            FillAfter(tgtVp, tgtView, row);
                            row.Success = true;
                            row.Status = "Succeeded";
                            result.SucceededCount++;
                            result.ModifiedViewportIds.Add(idValue);
                        }
                        catch (System.Exception ex)
                        {
                            row.Status = "Failed";
                            row.Message = ex.Message;
                            result.FailedCount++;
                            AQLogger.ErrorSilent("ViewportSync.SameSheet.Item", ex);
                        }
                    }

                    // Preview mode makes every change so the rows hold real after-values, then
                    // discards them; SucceededCount and ModifiedViewportIds still list the targets
                    // even though nothing is kept.
                    if (request.PreviewOnly)
                    {
                        trans.RollBack();
                        result.TransactionOutcome = "RolledBack";
                    }
                    else
                    {
                        trans.Commit();
                        result.TransactionOutcome = "Committed";
                    }
                }
                catch (System.Exception ex)
                {
                    // RollBack is attempted only while the transaction is still open, since a
                    // failure after Commit or RollBack leaves it in another state.
                    if (trans.GetStatus() == TransactionStatus.Started) trans.RollBack();
                    result.TransactionOutcome = "RolledBack";
                    result.Errors.Add(ex.Message);
                    AQLogger.ErrorSilent("ViewportSync.SameSheet.Execute", ex);
                }
            }

            // Success needs at least one succeeded target and no failures or errors; skips alone
            // do not fail it. Example: three targets, one on another sheet and two synced, gives
            // Success true and "Same sheet: synced 2 viewport(s)."; skipped targets appear in
            // neither summary text.
            result.Success = result.FailedCount == 0 && result.Errors.Count == 0 && result.SucceededCount > 0;
            result.Summary = result.FailedCount == 0
                ? $"Same sheet: synced {result.SucceededCount} viewport(s)."
                : $"Same sheet: synced {result.SucceededCount}, failed {result.FailedCount}.";
            return result;
        }

        /// <summary>
        /// Captures one target's state before syncing: its box center converted from feet to
        /// millimetres, plus its crop and annotation-crop values. After is seeded with Before, so a
        /// target that never reaches FillAfter reports the same center twice.
        /// </summary>
        private static ViewportSyncSameSheetTargetResult MeasureTarget(Document doc, long idValue)
        {
            var row = new ViewportSyncSameSheetTargetResult { ViewportIdValue = idValue };

            var vp = doc.GetElement(new ElementId(idValue)) as Viewport;
            if (vp == null) return row;

            XYZ c = vp.GetBoxCenter();
            row.BeforeCenterXmm = DCQUnitUtils.FeetToMm(c.X);
            row.BeforeCenterYmm = DCQUnitUtils.FeetToMm(c.Y);
            row.AfterCenterXmm = row.BeforeCenterXmm;
            row.AfterCenterYmm = row.BeforeCenterYmm;

            var view = doc.GetElement(vp.ViewId) as View;
            FillCropAndAnnotation(view, row);
            return row;
        }

        private static void FillAfter(Viewport tgtVp, View tgtView, ViewportSyncSameSheetTargetResult row)
        {
            XYZ cAfter = tgtVp.GetBoxCenter();
            row.AfterCenterXmm = DCQUnitUtils.FeetToMm(cAfter.X);
            row.AfterCenterYmm = DCQUnitUtils.FeetToMm(cAfter.Y);
            row.DeltaXmm = row.AfterCenterXmm - row.BeforeCenterXmm;
            row.DeltaYmm = row.AfterCenterYmm - row.BeforeCenterYmm;
            FillCropAndAnnotation(tgtView, row);
        }

        /// <summary>
        /// Fields are written only when data is available; otherwise the row keeps what it already
        /// holds, so after-values fall back to before-values when a read fails. Annotation offsets
        /// are stored exactly as TryRead returns them.
        /// </summary>
        private static void FillCropAndAnnotation(View? view, ViewportSyncSameSheetTargetResult row)
        {
            if (view?.CropBox != null)
            {
                var bb = view.CropBox;
                // Width and height are the crop box's X and Y spans; for example, Min.X -1 and
                // Max.X 2 give a 3 ft width before conversion to millimetres.
                row.CropWidthMm = DCQUnitUtils.FeetToMm(bb.Max.X - bb.Min.X);
                row.CropHeightMm = DCQUnitUtils.FeetToMm(bb.Max.Y - bb.Min.Y);
            }

            if (view != null
                && ViewportSyncAnnotationCrop.TryRead(
                    view,
                    out double left,
                    out double right,
                    out double top,
                    out double bottom))
            {
                row.AnnotationLeftMm = left;
                row.AnnotationRightMm = right;
                row.AnnotationTopMm = top;
                row.AnnotationBottomMm = bottom;
            }
        }

        /// <summary>
        /// Classifies each reference level snapshot by whether the level's extents propagate from
        /// the snapshot's source view to the target view. A target found in GetPropagationViews
        /// counts as synced, and one that is absent counts as skipped. Snapshots whose level or
        /// source view no longer resolves, or whose check throws, count as neither, so the two
        /// counts can add up to less than the snapshot count.
        /// </summary>
        private static void CountLevelCompatibility(
            IList<ViewportSyncLevelExtents.Snapshot> snapshots,
            View targetView,
            ViewportSyncSameSheetTargetResult row)
        {
            if (snapshots == null || targetView == null) return;

            foreach (var snapshot in snapshots)
            {
                try
                {
                    var level = targetView.Document.GetElement(snapshot.LevelId) as Level;
                    if (level == null) continue;

                    var sourceView = targetView.Document.GetElement(snapshot.SourceViewId) as View;
                    if (sourceView == null) continue;

                    ISet<ElementId>? propagationViews = level.GetPropagationViews(sourceView);
                    if (propagationViews == null || !propagationViews.Contains(targetView.Id))
                    {
                        row.LevelSkippedCount++;
                    }
                    else
                    {
                        row.LevelSyncedCount++;
                    }
                }
                catch (System.Exception ex)
                {
                    AQLogger.ErrorSilent("ViewportSync.SameSheet.LevelCount", ex);
                }
            }
        }

        /// <summary>
        /// Moves the target viewport so its box center matches the reference's on the chosen axes.
        /// Example: reference center X 1.50 ft and target X 1.20 ft with alignX only give dX 0.30,
        /// and the target moves to X 1.50 with Y and Z unchanged.
        /// </summary>
        private static void AlignSameSheetLikeTab1(
            Document doc,
            Viewport refViewport,
            View refView,
            Viewport targetViewport,
            View targetView,
            bool alignX,
            bool alignY)
        {
            if (doc == null || refViewport == null || refView == null || targetViewport == null || targetView == null)
                return;

            var refState = PrepareViewForCenter(refView);
            // When both viewports show the same view it is prepared only once, because preparing
            // it twice would record the already-altered state as the original.
            // default(ViewRestoreState) has HasView false, so its restore does nothing.
            var targetState = targetView.Id.Equals(refView.Id) ? default(ViewRestoreState) : PrepareViewForCenter(targetView);

            try
            {
                // Regenerates so the box centers read below are taken with annotations hidden,
                // templates removed, and the earlier scale and crop edits in place.
                doc.Regenerate();

                XYZ refCenter = refViewport.GetBoxCenter();
                XYZ targetLabelStart = targetViewport.GetBoxCenter();
                XYZ targetLabelEnd = targetViewport.GetBoxCenter();

                double dX = alignX ? refCenter.X - targetLabelStart.X : 0.0;
                double dY = alignY ? refCenter.Y - targetLabelStart.Y : 0.0;
                targetViewport.SetBoxCenter(new XYZ(targetLabelEnd.X + dX, targetLabelEnd.Y + dY, targetLabelEnd.Z));
            }
            finally
            {
                // Restores run even if the move throws, and the final Regenerate means FillAfter
                // measures the view with its original visibility.
                RestoreCenterView(refState);
                RestoreCenterView(targetState);
                doc.Regenerate();
            }
        }

        /// <summary>
        /// Puts a view into the measuring state and returns what is needed to undo it. The template
        /// is removed first. Annotation crop is then turned off where writable, all annotation
        /// categories are hidden, and each listed category the view can hide is hidden after its
        /// prior flag is recorded.
        /// </summary>
        private static ViewRestoreState PrepareViewForCenter(View view)
        {
            var state = new ViewRestoreState
            {
                TargetView = view,
                OriginalTemplateId = view.ViewTemplateId,
                OriginalCatStates = new Dictionary<ElementId, bool>(),
                HasView = true
            };

            if (view.ViewTemplateId != ElementId.InvalidElementId)
            {
                view.ViewTemplateId = ElementId.InvalidElementId;
                state.TemplateRemoved = true;
            }

            var paramAnnCrop = view.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE);
            if (paramAnnCrop != null)
            {
                state.OriginalAnnCropActive = paramAnnCrop.AsInteger();
                // The original value is saved even when the parameter is read-only;
                // RestoreCenterView likewise writes it back only when it is writable.
                if (!paramAnnCrop.IsReadOnly) paramAnnCrop.Set(0);
            }

            state.OriginalAnnHidden = view.AreAnnotationCategoriesHidden;
            view.AreAnnotationCategoriesHidden = true;

            foreach (BuiltInCategory bic in CenterMeasureCategories)
            {
                var catId = new ElementId(bic);
                if (view.CanCategoryBeHidden(catId))
                {
                    state.OriginalCatStates[catId] = view.GetCategoryHidden(catId);
                    view.SetCategoryHidden(catId, true);
                }
            }

            return state;
        }

        /// <summary>
        /// Undoes PrepareViewForCenter in reverse order. The parameter and category flags are
        /// restored first, and the template is reattached last, only if one was removed.
        /// </summary>
        private static void RestoreCenterView(ViewRestoreState state)
        {
            if (!state.HasView || state.TargetView == null) return;

            var view = state.TargetView;
            var paramAnnCrop = view.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE);
            if (paramAnnCrop != null && !paramAnnCrop.IsReadOnly)
            {
                paramAnnCrop.Set(state.OriginalAnnCropActive);
            }

            view.AreAnnotationCategoriesHidden = state.OriginalAnnHidden;

            foreach (var kvp in state.OriginalCatStates)
            {
                view.SetCategoryHidden(kvp.Key, kvp.Value);
            }

            if (state.TemplateRemoved)
            {
                view.ViewTemplateId = state.OriginalTemplateId;
            }
        }

        /// <summary>
        /// Holds the view settings changed for measuring. OriginalCatStates holds only the
        /// categories that PrepareViewForCenter actually hid.
        /// </summary>
        private struct ViewRestoreState
        {
            public View? TargetView;
            public ElementId OriginalTemplateId;
            public bool TemplateRemoved;
            public int OriginalAnnCropActive;
            public bool OriginalAnnHidden;
            public Dictionary<ElementId, bool> OriginalCatStates;
            public bool HasView;
        }
    }

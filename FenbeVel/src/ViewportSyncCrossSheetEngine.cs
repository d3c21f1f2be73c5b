/*
 * Moves each target viewport so that its box center matches the reference viewport's center,
 * optionally copying rotation, template, scale, scope box or crop, grid and level extents,
 * annotation crop and title placement first. Execute resolves the reference, snapshots its values,
 * then works inside one transaction. Each view is prepared before centering: its template is
 * detached and annotations, levels, grids and crop boundary are hidden. All viewports are then
 * centered after one regeneration, and the prepared views are restored in reverse order. Title
 * offsets and annotation crop are applied afterwards. The transaction is then committed, or rolled
 * back for a preview.
 */
using Autodesk.Revit.DB;

namespace FenbeVel
{
    /// <summary>Đồng bộ vị trí viewport (và nhãn) giữa viewport reference và các viewport target (cùng hoặc khác sheet).</summary>
    public static class ViewportSyncCrossSheetEngine
    {
        /// <summary>Categories (Levels, Grids, Crop Region) that would otherwise widen a view's
        /// render bounds during centering; hidden while centering, then restored.</summary>
        private static readonly BuiltInCategory[] CatsToHide =
        {
            BuiltInCategory.OST_Levels,
            BuiltInCategory.OST_Grids,
            BuiltInCategory.OST_CropBoundary
        };

        /// <summary>
        /// Returns a result in every case; failures are reported through Errors, per-target rows
        /// and counters instead of exceptions. Early returns happen before any transaction starts,
        /// so the document is untouched when the document, the request, the reference viewport or
        /// the targets are missing.
        /// </summary>
        public static ViewportSyncCrossSheetResult Execute(
            Document doc,
            ViewportSyncCrossSheetRequest request)
        {
            var result = new ViewportSyncCrossSheetResult();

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

            // A null target list becomes empty, so it reaches the "No targets" error below rather
            // than throwing.
            var targetIds = request.TargetViewportIdValues ?? new System.Collections.Generic.List<long>();

            var referenceViewport = doc.GetElement(new ElementId(request.ReferenceViewportIdValue)) as Viewport;
            if (referenceViewport == null)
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

            // sync-cross-sheet-section-head-false-success: honest Unsupported. The reference head
            // (OST_Viewers viewer) is a 2D hand-drawn symbol with no CropBox. Do NOT copy
            // any 3D crop, and do NOT report success.
            if (request.SyncSectionMarkers)
            {
                result.SectionHeadStatus = "Unsupported";
                result.Warnings.Add(
                    "Sync Section Head không hỗ trợ: đầu cắt 2D (OST_Viewers) không phải DatumPlane — không copy CropBox 3D.");
                ViewportSyncSectionHead.TryApply(null, null);
            }

            // Snapshots are taken before the transaction and before any view is prepared, so the
            // outline minimum and label values describe the reference viewport as it is shown,
            // with levels, grids and annotations visible.
            XYZ refTargetOutlineMin = referenceViewport.GetBoxOutline().MinimumPoint;
            XYZ refLabelOffset = referenceViewport.LabelOffset;
            double refLabelLength = referenceViewport.LabelLineLength;
            ViewportRotation sharedRotation = referenceViewport.Rotation;
            View refView = doc.GetElement(referenceViewport.ViewId) as View;

            // Fallbacks used when the reference viewport's view cannot be resolved: no template,
            // no crop, scale 100 and no scope box.
            ElementId templateId = ElementId.InvalidElementId;
            BoundingBoxXYZ refCropBox = null;
            bool refCropActive = false;
            bool refCropVisible = false;
            int refScale = 100;
            ElementId refScopeBoxId = ElementId.InvalidElementId;
            System.Collections.Generic.IList<CurveLoop> refCropLoops = null;

            if (refView != null)
            {
                refCropBox = refView.CropBox;
                refCropActive = refView.CropBoxActive;
                refCropVisible = refView.CropBoxVisible;
                refScale = refView.Scale;
                templateId = refView.ViewTemplateId;
                // The scope box id comes from the crop-volume parameter; a view without that
                // parameter yields InvalidElementId, which CopyScopeBox would then write to
                // targets.
                refScopeBoxId =
                    refView.get_Parameter(BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP)?.AsElementId() ??
                    ElementId.InvalidElementId;

                if (refCropActive)
                {
                    try
                    {
                        // The custom crop shape is read only when the crop is active, because
                        // CopyCrop only uses it in that case.
                        refCropLoops = refView.GetCropRegionShapeManager().GetCropShape();
                    }
                    catch (System.Exception ex)
                    {
                        // Shape read failed, so Sync Crop cannot preserve a custom polygon —
                        // log and leave refCropLoops null (Sync Crop degrades to the flat min/max).
                        AQLogger.ErrorSilent("ViewportSync.ReadRefCropShape", ex);
                    }
                }
            }

            // Crop sync was asked for, but nothing could be copied: scope-box sync takes priority,
            // and an inactive reference crop leaves no crop to copy. The flag only adds a note to
            // the summary.
            result.CropSkipped = request.SyncCropBox && !request.SyncScopeBox && !refCropActive;

            double annCropOffsetX = 0;
            double annCropOffsetY = 0;
            double annCropWidth = 0;
            double annCropHeight = 0;
            // The annotation-crop values are read up front; TryWrite runs later only when this
            // read succeeded, and always after the views have been restored.
            bool refAnnCropOk = request.SyncAnnotationCrop
                && refView != null
                && ViewportSyncAnnotationCrop.TryRead(refView, out annCropOffsetX, out annCropOffsetY, out annCropWidth, out annCropHeight);

            // Level extents are captured from the reference before the transaction hides levels in
            // it, so the snapshots reflect its visible state.
            var refLevelSnapshots = request.SyncLevelExtents && refView != null
                ? ViewportSyncLevelExtents.Capture(refView)
                : new System.Collections.Generic.List<ViewportSyncLevelExtents.Snapshot>();

            // Per-target lists of settings that could not be synced, keyed by the viewport id
            // value; they become the message of rows that still center successfully.
            var syncWarnings = new System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<string>>();

            // Logs the exception when one is given, then adds the label once to the target's list
            // and once to the overall warnings. For example, a scale failure on two targets gives
            // each row "tỉ lệ" but only one entry in result.Warnings.
            void RecordSyncWarning(long id, string what, System.Exception ex)
            {
                if (ex != null) AQLogger.ErrorSilent("ViewportSync." + what, ex);
                if (!syncWarnings.TryGetValue(id, out var list))
                    syncWarnings[id] = list = new System.Collections.Generic.List<string>();
                if (!list.Contains(what)) list.Add(what);
                if (!result.Warnings.Contains(what)) result.Warnings.Add(what);
            }

            // The one transaction covers all edits, including the temporary hiding, so a preview
            // rollback also discards everything.
            using var tx = new Transaction(doc, "FenbeVel: Viewport Position Sync");
            var failOpts = tx.GetFailureHandlingOptions();
            failOpts.SetFailuresPreprocessor(new DCQDeleteWarningSuppressor());
            // Failures recorded during the transaction are cleared when it rolls back, so a
            // preview or failed run leaves none behind.
            failOpts.SetClearAfterRollback(true);
            tx.SetFailureHandlingOptions(failOpts);
            tx.Start();

            try
            {
                // The reference view is prepared first, so its restore state sits at index 0 and,
                // because restore runs backwards, it is restored last.
                var viewStates = new System.Collections.Generic.List<ViewRestoreState>();
                if (refView != null)
                    viewStates.Add(PrepareViewForCenter(refView));

                var workItems = new System.Collections.Generic.List<TargetWork>();

                // First pass: measure every target, unpin it and sync its view settings. Moving is
                // left to a second pass that follows one regeneration, so that every view is in
                // its prepared state before any box center is read.
                foreach (var idValue in targetIds)
                {
                    result.ProcessedCount++;

                    // The row is measured before the existence check, so a deleted target still
                    // gets a row, with zero coordinates, in the results.
                    var row = MeasureTarget(doc, idValue);
                    result.Targets.Add(row);

                    if (doc.GetElement(new ElementId(idValue)) is not Viewport vp)
                    {
                        row.Status = "Failed";
                        row.Message = "Target viewport was deleted.";
                        result.FailedCount++;
                        continue;
                    }

                    // Pinned targets are unpinned for the edits; the original state is kept in
                    // TargetWork, and they are re-pinned after the views are restored.
                    bool wasPinned = vp.Pinned;
                    if (wasPinned) vp.Pinned = false;

                    _ = vp.GetBoxOutline().MinimumPoint;

                    var targetView = doc.GetElement(vp.ViewId) as View;

                    // A viewport whose view cannot be resolved is still queued, so it is centered
                    // and its title is moved, but view-level syncing and preparation are skipped
                    // for it.
                    workItems.Add(new TargetWork
                    {
                        Id = idValue,
                        Vp = vp,
                        TargetView = targetView,
                        WasPinned = wasPinned,
                        Row = row
                    });

                    if (targetView == null)
                    {
                        continue;
                    }

                    // Rotation is applied before centering so that the box center read in the
                    // second pass already reflects the final orientation.
                    if (request.SyncRotation && vp.Rotation != sharedRotation) vp.Rotation = sharedRotation;
                    if (request.SyncTemplate && targetView.ViewTemplateId != templateId) targetView.ViewTemplateId = templateId;
                    // A scale that cannot be set becomes a warning for this target only; the other
                    // settings and the move still go ahead.
                    if (request.SyncScale && targetView.Scale != refScale)
                    {
                        try { targetView.Scale = refScale; }
                        catch (System.Exception ex) { RecordSyncWarning(idValue, "tỉ lệ", ex); }
                    }

                    // Scope box and crop are alternatives: when both are requested, the scope box
                    // wins and the explicit crop is not copied.
                    if (request.SyncScopeBox)
                        CopyScopeBox(targetView, refScopeBoxId, what => RecordSyncWarning(idValue, what, null));
                    else if (request.SyncCropBox && refCropActive)
                        CopyCrop(refView, targetView, refCropBox, refCropVisible, refCropLoops, what => RecordSyncWarning(idValue, what, null));

                    // Independent follow-ons: each branch Applies on its own;
                    // one helper's failure does not cancel Sync Grid / Sync Level for later/other views.
                    if (request.SyncGridExtents && refView != null)
                    {
                        try { ViewportSyncGridExtents.Apply(refView, targetView, what => RecordSyncWarning(idValue, what, null)); }
                        catch (System.Exception ex) { RecordSyncWarning(idValue, "đường grid", ex); }
                    }

                    if (request.SyncLevelExtents && refView != null)
                    {
                        try { ViewportSyncLevelExtents.Apply(refLevelSnapshots, targetView, what => RecordSyncWarning(idValue, what, null)); }
                        catch (System.Exception ex) { RecordSyncWarning(idValue, "đường level", ex); }
                    }

                    // Only views we actually processed get prepared for centering.
                    viewStates.Add(PrepareViewForCenter(targetView));
                }

                // Regeneration brings the new scales, crops and hidden categories into effect, so
                // GetBoxCenter reports the prepared extents. A regeneration failure is logged but
                // does not stop the sync.
                try { doc.Regenerate(); }
                catch (System.Exception ex) { AQLogger.ErrorSilent("ViewportSync.Regenerate", ex); }

                // The reference center is read after the reference view was prepared, so both
                // sides are compared with the same categories hidden.
                XYZ refBoxCenter = referenceViewport.GetBoxCenter();
                XYZ labelOffset = refLabelOffset;

                // The reference label offset is rotated into sheet space the way the reference
                // viewport is turned. For example, offset (1, 2) becomes (2, −1) for Clockwise and
                // (−2, 1) for Counterclockwise.
                if (sharedRotation == ViewportRotation.Clockwise)
                    labelOffset = new XYZ(refLabelOffset.Y, -refLabelOffset.X, 0);
                else if (sharedRotation == ViewportRotation.Counterclockwise)
                    labelOffset = new XYZ(-refLabelOffset.Y, refLabelOffset.X, 0);

                // The sheet point where the title should sit, measured from the reference outline
                // minimum taken before the view was prepared.
                XYZ desiredLabelMin = refTargetOutlineMin + labelOffset;

                foreach (var item in workItems)
                {
                    try
                    {
                        XYZ tBoxCenter = item.Vp.GetBoxCenter();
                        // Shifting by (reference − target) puts the target center on the reference
                        // center. For example, target (10, 4) and reference (12, 5) give a
                        // translation of (2, 1), and the new center is (12, 5).
                        XYZ translationVector = refBoxCenter - tBoxCenter;
                        item.Vp.SetBoxCenter(item.Vp.GetBoxCenter() + translationVector);

                        XYZ after = item.Vp.GetBoxCenter();
                        // Coordinates are converted from feet to millimetres; the delta is zero if
                        // the target was already aligned.
                        item.Row.AfterCenterXmm = DCQUnitUtils.FeetToMm(after.X);
                        item.Row.AfterCenterYmm = DCQUnitUtils.FeetToMm(after.Y);
                        item.Row.DeltaXmm = item.Row.AfterCenterXmm - item.Row.BeforeCenterXmm;
                        item.Row.DeltaYmm = item.Row.AfterCenterYmm - item.Row.BeforeCenterYmm;
                        item.Row.Success = true;
                        item.Row.Status = "Succeeded";

                        // A target counts as succeeded once it has moved, even when some optional
                        // settings failed; those settings are listed in the row message.
                        if (syncWarnings.TryGetValue(item.Id, out var viewWarnings) && viewWarnings.Count > 0)
                            item.Row.Message = "Đã đồng bộ vị trí. KHÔNG đồng bộ được: "
                                               + string.Join(", ", viewWarnings) + ".";
                        result.SucceededCount++;
                        result.ModifiedViewportIds.Add(item.Id);
                    }
                    catch (System.Exception ex)
                    {
                        item.Row.Status = "Failed";
                        item.Row.Message = ex.Message;
                        result.FailedCount++;
                    }
                }

                // Restore runs in reverse order of preparation. If a view was prepared more than
                // once, its earliest snapshot, taken before any hiding, is written last and wins.
                for (int i = viewStates.Count - 1; i >= 0; i--)
                {
                    var state = viewStates[i];
                    if (!RestoreCenterView(state))
                    {
                        result.RestoreFailures++;
                    }
                }

                // Only viewports that were pinned before the sync are re-pinned; a failure counts
                // as a restore failure and does not abort the sync.
                foreach (var item in workItems)
                {
                    if (!item.WasPinned)
                        continue;

                    try { item.Vp.Pinned = true; }
                    catch (System.Exception ex)
                    {
                        result.RestoreFailures++;
                        AQLogger.ErrorSilent("ViewportSync.Restore.Pin", ex);
                    }
                }

                // Regenerating again makes the restored visibility and templates count before the
                // annotation crop is written and the title outlines are measured.
                try { doc.Regenerate(); }
                catch (System.Exception ex) { AQLogger.ErrorSilent("ViewportSync.Regenerate", ex); }

                // Runs after the restore so that RestoreCenterView, which rewrites the
                // annotation-crop flag, has already happened and does not follow this write.
                if (refAnnCropOk)
                {
                    foreach (var item in workItems)
                    {
                        if (item.TargetView == null)
                            continue;
                        try
                        {
                            ViewportSyncAnnotationCrop.TryWrite(item.TargetView,
                                annCropOffsetX, annCropOffsetY, annCropWidth, annCropHeight,
                                what => RecordSyncWarning(item.Id, what, null));
                        }
                        catch (System.Exception ex) { RecordSyncWarning(item.Id, "annotation crop", ex); }
                    }
                }

                // Title placement uses outlines taken after the restore, which matches the
                // reference outline captured before preparation.
                if (request.SyncViewportTitle)
                {
                    foreach (var item in workItems)
                    {
                        try
                        {
                            XYZ tOutline = item.Vp.GetBoxOutline().MinimumPoint;
                            // Translation from the target outline minimum to the desired sheet
                            // point; this is the label offset in sheet space.
                            XYZ translation = desiredLabelMin - tOutline;

                            XYZ targetLabelOffset = translation;
                            // The sheet-space offset is turned back into the viewport's own frame,
                            // the inverse of the rotation applied to the reference. For example,
                            // sheet (2, −1) on a Clockwise target becomes (1, 2).
                            if (item.Vp.Rotation == ViewportRotation.Clockwise)
                                targetLabelOffset = new XYZ(-translation.Y, translation.X, 0);
                            else if (item.Vp.Rotation == ViewportRotation.Counterclockwise)
                                targetLabelOffset = new XYZ(translation.Y, -translation.X, 0);

                            // A title failure is only logged; it does not mark the row as failed
                            // or add a warning.
                            item.Vp.LabelLineLength = refLabelLength;
                            item.Vp.LabelOffset = targetLabelOffset;
                        }
                        catch (System.Exception ex)
                        {
                            AQLogger.ErrorSilent($"SyncTitle.Item[{item.Id}]", ex);
                        }
                    }
                }

                // In a preview, all counts and rows are filled as if the sync had been applied,
                // and then every change is rolled back.
                if (request.PreviewOnly)
                {
                    tx.RollBack();
                    result.TransactionOutcome = "RolledBack";
                }
                else
                {
                    // Commit can return a status other than Committed; that is reported as
                    // RolledBack.
                    var commitStatus = tx.Commit();
                    result.TransactionOutcome = commitStatus == TransactionStatus.Committed
                        ? "Committed"
                        : "RolledBack";
                }
            }
            catch (System.Exception ex)
            {
                // Rolls back only if the transaction is still open, for example when it throws
                // before the commit or the rollback.
                if (tx.GetStatus() == TransactionStatus.Started)
                    tx.RollBack();

                result.TransactionOutcome = "RolledBack";
                result.Errors.Add(ex.Message);
                AQLogger.ErrorSilent("ViewportSync.CrossSheet.Execute", ex);
            }

            // Success needs no failed targets, no errors and at least one moved target; outside a
            // preview it also needs a committed transaction.
            if (request.PreviewOnly)
            {
                result.Success = result.FailedCount == 0
                    && result.Errors.Count == 0
                    && result.SucceededCount > 0;
            }
            else
            {
                result.Success = result.FailedCount == 0
                    && result.Errors.Count == 0
                    && result.SucceededCount > 0
                    && result.TransactionOutcome == "Committed";
            }

            // Do NOT claim success when the transaction rolled back: the result banner and history would otherwise lie.
            result.Summary = result.TransactionOutcome == "Committed" || request.PreviewOnly
                ? $"Done! Success: {result.SucceededCount}, Failed: {result.FailedCount}."
                  + (result.CropSkipped
                      ? " Note: Crop Box skipped — reference view has no active crop."
                      : "")
                  + (result.RestoreFailures > 0
                      ? $" CẢNH BÁO: {result.RestoreFailures} thiết lập view không khôi phục được"
                        + " (view template / ẩn chú thích) — kiểm tra lại các view liên quan."
                      : "")
                  // sync-cross-sheet-section-head-false-success: never claim success when the head sync
                  // was not done — the 2D OST_Viewers reference head has no 3D crop to copy.
                  + (result.SectionHeadStatus == "Unsupported"
                      ? " Sync Section Head không hỗ trợ: đầu cắt 2D (OST_Viewers) không phải DatumPlane"
                        + " — không copy CropBox 3D."
                      : "")
                : "Sync was rolled back — no changes were applied.";

            return result;
        }

        /// <summary>
        /// Per-target state carried from the settings pass to the centering, re-pinning,
        /// annotation-crop and title passes.
        /// </summary>
        private sealed class TargetWork
        {
            public long Id;
            public Viewport Vp;
            public View TargetView;
            public bool WasPinned;
            public ViewportSyncCrossSheetTargetResult Row;
        }

        /// <summary>
        /// Builds a result row holding the pre-move center in millimetres, with the after values
        /// equal to the before values, so an unmoved row shows zero delta. A missing viewport gives
        /// a row with only its id set.
        /// </summary>
        private static ViewportSyncCrossSheetTargetResult MeasureTarget(Document doc, long idValue)
        {
            var row = new ViewportSyncCrossSheetTargetResult
            {
                ViewportIdValue = idValue
            };

            if (doc.GetElement(new ElementId(idValue)) is not Viewport vp)
                return row;

            XYZ center = vp.GetBoxCenter();
            row.BeforeCenterXmm = DCQUnitUtils.FeetToMm(center.X);
            row.BeforeCenterYmm = DCQUnitUtils.FeetToMm(center.Y);
            row.AfterCenterXmm = row.BeforeCenterXmm;
            row.AfterCenterYmm = row.BeforeCenterYmm;

            return row;
        }

        /// <summary>
        /// Sets the target's scope-box parameter to the reference's. If a view template locks the
        /// parameter, the template is detached for the write and reattached, and the value is then
        /// re-read to find out whether the template overrode it. Every problem becomes a warning
        /// through warn, and nothing is thrown.
        /// </summary>
        private static void CopyScopeBox(View targetView, ElementId refScopeBoxId, System.Action<string> warn)
        {
            try
            {
                // The split and any custom crop shape are cleared first, as the Crop tool on the
                // ribbon does; the scope-box parameter is written only after this reset.
                ResetCropLikeRibbon(targetView);

                Parameter p = targetView.get_Parameter(BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP);
                ElementId origTemplate = ElementId.InvalidElementId;

                // A read-only parameter on a templated view is taken to be locked by the template,
                // so the template is detached and the parameter fetched again.
                if (p != null && p.IsReadOnly && targetView.ViewTemplateId != ElementId.InvalidElementId)
                {
                    origTemplate = targetView.ViewTemplateId;
                    targetView.ViewTemplateId = ElementId.InvalidElementId;
                    ResetCropLikeRibbon(targetView);
                    p = targetView.get_Parameter(BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP);
                }

                if (p == null)
                {
                    warn("scope box");
                }
                else if (p.IsReadOnly)
                {
                    warn("scope box (bị khóa — View Template hoặc Reset Crop không được)");
                }
                else
                {
                    p.Set(refScopeBoxId);
                }

                // Reattaching the template can put its own scope box back, so the value is checked
                // again and a mismatch is reported as a warning.
                if (origTemplate != ElementId.InvalidElementId)
                {
                    targetView.ViewTemplateId = origTemplate;

                    Parameter pCheck = targetView.get_Parameter(BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP);
                    if (pCheck != null && pCheck.AsElementId() != refScopeBoxId)
                    {
                        warn("scope box (View Template ghi đè lại)");
                    }
                }
            }
            catch (System.Exception ex)
            {
                AQLogger.ErrorSilent("ViewportSync.ScopeBox", ex);
                warn("scope box");
            }
        }

        /// <summary>Copy the reference view's crop to the target: flatten any custom shape to Rectangular,
        /// clear the scope box, set the crop box min/max, turn the crop on, then copy the crop visibility,
        /// the annotation crop flag and the custom crop shape.</summary>
        private static void CopyCrop(View refView, View targetView, BoundingBoxXYZ refCropBox, bool refCropVisible,
            System.Collections.Generic.IList<CurveLoop> refCropLoops, System.Action<string> warn)
        {
            try { FlattenCropToRectangle(targetView); }
            catch (System.Exception ex) { AQLogger.ErrorSilent("ViewportSync.Flatten", ex); warn("hình dạng crop"); }

            // The crop is turned off during the edits and turned back on after the new box is set.
            try { targetView.CropBoxActive = false; }
            catch (System.Exception ex) { AQLogger.ErrorSilent("ViewportSync.CropBoxActive(off)", ex); }

            try
            {
                // An assigned scope box drives the crop, so it is cleared before the explicit box
                // is written; a read-only parameter is left as it is.
                Parameter scopeParam = targetView.get_Parameter(BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP);
                if (scopeParam != null && !scopeParam.IsReadOnly && scopeParam.AsElementId() != ElementId.InvalidElementId)
                    scopeParam.Set(ElementId.InvalidElementId);
            }
            catch (System.Exception ex)
            {
                AQLogger.ErrorSilent("ViewportSync.ClearScope", ex);
                warn("gỡ scope box");
            }

            try
            {
                // The target keeps its own crop transform while taking the reference's Min and
                // Max, so the extents are copied in each view's own crop frame.
                BoundingBoxXYZ newCrop = new BoundingBoxXYZ
                {
                    Transform = targetView.CropBox.Transform,
                    Min = refCropBox.Min,
                    Max = refCropBox.Max
                };
                targetView.CropBox = newCrop;
            }
            catch (System.Exception ex) { AQLogger.ErrorSilent("ViewportSync.CropBox", ex); warn("khung crop"); }

            try { targetView.CropBoxActive = true; }
            catch (System.Exception ex) { AQLogger.ErrorSilent("ViewportSync.CropOn", ex); warn("bật crop"); }

            try { targetView.CropBoxVisible = refCropVisible; }
            catch (System.Exception ex) { AQLogger.ErrorSilent("ViewportSync.CropVisible", ex); warn("hiện khung crop"); }

            try
            {
                Parameter refAnn = refView.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE);
                Parameter tgtAnn = targetView.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE);
                if (refAnn != null && tgtAnn != null && !tgtAnn.IsReadOnly)
                    tgtAnn.Set(refAnn.AsInteger());
            }
            catch (System.Exception ex) { AQLogger.ErrorSilent("ViewportSync.AnnCropFlag", ex); warn("crop chú thích"); }

            // Copy custom crop shape LAST so it wins. On an invalid target shape we do NOT force a
            // hand-flattened rectangle; the Crop Box bounding box already carries the copied extents.
            if (refCropLoops == null || refCropLoops.Count == 0)
                return;

            try
            {
                ViewCropRegionShapeManager mgrTgt = targetView.GetCropRegionShapeManager();
                CurveLoop shapeCopy = refCropLoops[0];
                // Only the first loop of the reference shape is copied. It is applied only if the
                // target accepts it; otherwise the rectangular box set above remains.
                if (mgrTgt.IsCropRegionShapeValid(shapeCopy))
                {
                    mgrTgt.SetCropShape(shapeCopy);
                }
                else
                {
                    warn("hình đa giác crop (khác mặt phẳng, phải vẽ lại tay)");
                }
            }
            catch (System.Exception ex) { AQLogger.ErrorSilent("ViewportSync.CropShape", ex); warn("hình đa giác crop"); }
        }

        /// <summary>Reset the crop the way Revit's Crop ribbon tool does: RemoveSplit() when the view is split,
        /// then RemoveCropRegionShape() when a shape is set.</summary>
        private static void ResetCropLikeRibbon(View view)
        {
            if (view == null) return;
            ViewCropRegionShapeManager mgr = view.GetCropRegionShapeManager();
            if (mgr.Split) mgr.RemoveSplit();
            if (mgr.ShapeSet) mgr.RemoveCropRegionShape();
        }

        /// <summary>Replace a target view's arbitrary crop shape with a
        /// simple Rectangular one built from its current Crop Box.</summary>
        private static void FlattenCropToRectangle(View view)
        {
            if (view == null) return;
            ViewCropRegionShapeManager mgr = view.GetCropRegionShapeManager();
            if (!mgr.CanHaveShape) return;

            BoundingBoxXYZ cb = view.CropBox;
            Transform t = cb.Transform;
            // The four corners of the crop box at local Z = 0 are transformed into model space and
            // joined counterclockwise into a closed loop.
            XYZ c0 = t.OfPoint(new XYZ(cb.Min.X, cb.Min.Y, 0));
            XYZ c1 = t.OfPoint(new XYZ(cb.Max.X, cb.Min.Y, 0));
            XYZ c2 = t.OfPoint(new XYZ(cb.Max.X, cb.Max.Y, 0));
            XYZ c3 = t.OfPoint(new XYZ(cb.Min.X, cb.Max.Y, 0));

            var loop = new CurveLoop();
            loop.Append(Line.CreateBound(c0, c1));
            loop.Append(Line.CreateBound(c1, c2));
            loop.Append(Line.CreateBound(c2, c3));
            loop.Append(Line.CreateBound(c3, c0));

            // An invalid loop leaves the shape as it is rather than throwing.
            if (mgr.IsCropRegionShapeValid(loop))
                mgr.SetCropShape(loop);
        }

        // ─────────────────────────────────────────────────────────────────────────
        // Render centering
        // ─────────────────────────────────────────────────────────────────────────

        private static ViewRestoreState PrepareViewForCenter(View view)
        {
            // Records each setting before it is changed, so RestoreCenterView can put the view
            // back. HasView marks a real snapshot, because a default struct has it false.
            var state = new ViewRestoreState
            {
                TargetView = view,
                OriginalTemplateId = view.ViewTemplateId,
                OriginalCatStates = new System.Collections.Generic.Dictionary<ElementId, bool>(),
                HasView = true,
            };

            // The template is detached so that the view's own visibility and crop settings can be
            // changed; TemplateRemoved is set only if this succeeds, which is when restore
            // reapplies it.
            if (view.ViewTemplateId != ElementId.InvalidElementId)
            {
                try
                {
                    view.ViewTemplateId = ElementId.InvalidElementId;
                    state.TemplateRemoved = true;
                }
                catch (System.Exception ex)
                {
                    AQLogger.ErrorSilent("ViewportSync.Prep.Template", ex);
                }
            }

            try
            {
                // The original annotation-crop flag is kept (0 when the parameter is missing),
                // then turned off while centering.
                Parameter cropParam = view.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE);
                if (cropParam != null)
                    state.OriginalAnnCropActive = cropParam.AsInteger();
                if (cropParam != null && !cropParam.IsReadOnly)
                    cropParam.Set(0);
            }
            catch (System.Exception ex)
            {
                AQLogger.ErrorSilent("ViewportSync.Prep.AnnCrop", ex);
            }

            try
            {
                state.OriginalAnnHidden = view.AreAnnotationCategoriesHidden;
                view.AreAnnotationCategoriesHidden = true;
            }
            catch (System.Exception ex)
            {
                AQLogger.ErrorSilent("ViewportSync.Prep.AnnHidden", ex);
            }

            // A category's prior state is recorded whenever it can be hidden, even if hiding it
            // then throws, so restore writes that state back anyway.
            foreach (BuiltInCategory bic in CatsToHide)
            {
                ElementId catId = new ElementId(bic);
                if (view.CanCategoryBeHidden(catId))
                {
                    state.OriginalCatStates[catId] = view.GetCategoryHidden(catId);
                    try
                    {
                        view.SetCategoryHidden(catId, true);
                    }
                    catch (System.Exception ex)
                    {
                        AQLogger.ErrorSilent("ViewportSync.Prep.HideCat", ex);
                    }
                }
            }

            return state;
        }

        /// <summary>
        /// Undoes PrepareViewForCenter and returns false if any step throws. The template is
        /// reapplied last, after the view's own settings have been restored.
        /// </summary>
        private static bool RestoreCenterView(ViewRestoreState state)
        {
            // A default snapshot or one without a view has nothing to undo and counts as restored.
            if (!state.HasView || state.TargetView == null)
            {
                return true;
            }

            bool allRestored = true;

            try
            {
                Parameter cropParam = state.TargetView.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE);
                if (cropParam != null && !cropParam.IsReadOnly)
                    cropParam.Set(state.OriginalAnnCropActive);
            }
            catch (System.Exception ex)
            {
                allRestored = false;
                AQLogger.ErrorSilent("ViewportSync.Restore.AnnCrop", ex);
            }

            try
            {
                state.TargetView.AreAnnotationCategoriesHidden = state.OriginalAnnHidden;
            }
            catch (System.Exception ex)
            {
                allRestored = false;
                AQLogger.ErrorSilent("ViewportSync.Restore.AnnHidden", ex);
            }

            foreach (var kvp in state.OriginalCatStates)
            {
                try
                {
                    state.TargetView.SetCategoryHidden(kvp.Key, kvp.Value);
                }
                catch (System.Exception ex)
                {
                    allRestored = false;
                    AQLogger.ErrorSilent("ViewportSync.Restore.Category", ex);
                }
            }

            if (state.TemplateRemoved)
            {
                try
                {
                    state.TargetView.ViewTemplateId = state.OriginalTemplateId;
                }
                catch (System.Exception ex)
                {
                    allRestored = false;
                    AQLogger.ErrorSilent("ViewportSync.Restore.Template", ex);
                }
            }

            return allRestored;
        }

        /// <summary>
        /// Snapshot of one view's settings, taken by PrepareViewForCenter and replayed by
        /// RestoreCenterView.
        /// </summary>
        private struct ViewRestoreState
        {
            public View TargetView;
            public ElementId OriginalTemplateId;
            public bool TemplateRemoved;
            public int OriginalAnnCropActive;
            public bool OriginalAnnHidden;
            public System.Collections.Generic.Dictionary<ElementId, bool> OriginalCatStates;
            public bool HasView;
        }
    }
}

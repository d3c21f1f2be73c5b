/*
 * Detects where host Revit walls overlap chosen structural elements in loaded link instances, and
 * cuts those overlaps out of each wall's profile sketch while keeping the wall element itself.
 * DetectClashes builds WallClashItem records. ApplyCuts filters them and passes them to
 * ApplyPreservingWalls, which re-validates them, edits the sketch through CutWallSketch,
 * ProjectCutLoop, SubtractLoops and RewriteSketch, and checks the wall's volume before committing.
 * UpdateCuts and SynchronizeCore first put a wall back to its tracked baseline profile. They then
 * re-run detection on that single wall by temporarily replacing the UI selection, and reapply the
 * cuts. Each wall is handled in its own TransactionGroup, which is assimilated on success and
 * rolled back on failure, and WallCutTracking state is saved alongside the cut profile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace FenbeVel
{
    /// <summary>
    /// Cắt biên dạng tường (Sketch profile hoặc tạo lại structure) theo giao cắt
    /// Structure Frame / Column / Foundation / Floor / Wall từ Revit link instances.
    /// </summary>
    public static class WallProfileCutEngine
    {
        /// <summary>
        /// Name of the hidden, instance-level text parameter that EnsureSourcesParameter binds to
        /// Walls.
        /// </summary>
        public const string SpSourcesParamName = "AQ_Wall_Cut_Sources";
        /// <summary>
        /// Shared-parameter group under which the definition is created.
        /// </summary>
        private const string SpGroupName = "00.AQ_TOOLS_PARA";
        /// <summary>Ngưỡng thể tích clash tối thiểu (ft³) để bỏ qua giao cắt touching-only.</summary>
        private const double MinClashVolumeFt3 = 0.0001;
        /// <summary>
        /// Distance in feet within which a planar face counts as lying on the sketch plane in
        /// SubtractLoops.
        /// </summary>
        private const double PlaneTol = 1e-5;

        /// <summary>
        /// Đảm bảo shared parameter lưu nguồn cắt đã được tạo và gán cho category Walls.
        /// </summary>
        public static AQSharedParameterProvisionResult EnsureSourcesParameter(Document doc)
        {
            // Delegates to AQSharedParameterProvisioner with an instance binding on Walls, a text
            // spec, the Data group and visible: false, so a value is stored per wall but is not
            // shown in the properties UI.
            return AQSharedParameterProvisioner.EnsureDefinitionAndBinding(
                doc,
                SpGroupName,
                SpSourcesParamName,
                new[] { BuiltInCategory.OST_Walls },
                SpecTypeId.String.Text,
                isInstance: true,
                GroupTypeId.Data,
                description: "FenbeVel: UniqueId cac element link da duc/cat vao profile tuong nay (tranh cat trung).",
                visible: false);
        }


        #region Clash detection

        /// <summary>
        /// Returns one item for each wall, link instance and link element triple that overlaps by
        /// at least MinClashVolumeFt3; the document is not modified. An empty list comes back when
        /// the scope holds no walls, or when no loaded link matches options.LinkInstanceId
        /// (InvalidElementId means every loaded link).
        /// </summary>
        public static List<WallClashItem> DetectClashes(UIDocument uidoc, WallCutOptions options)
        {
            Document hostDoc = uidoc.Document;
            var items = new List<WallClashItem>();

            // Thu thập host walls theo phạm vi.
            List<Wall> walls = CollectWalls(uidoc, options.Scope);
            if (walls.Count == 0) return items;

            // Link instances có hiệu lực (đã load) — hoặc chỉ 1 link nếu người dùng chọn.
            List<RevitLinkInstance> linkInstances = new FilteredElementCollector(hostDoc)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>()
                .Where(li => li.GetLinkDocument() != null)
                .Where(li => options.LinkInstanceId == ElementId.InvalidElementId || li.Id == options.LinkInstanceId)
                .ToList();
            if (linkInstances.Count == 0) return items;

            // Work grows as walls × links × candidates × host solids × link solids, since every
            // pair is intersected.
            foreach (Wall wall in walls)
            {
                // Fine-detail geometry without references is enough for Boolean work; walls that
                // yield no solid or no bounding box are skipped silently.
                List<Solid> hostSolids = EnumerateSolids(wall.get_Geometry(new Options
                {
                    DetailLevel = ViewDetailLevel.Fine,
                    ComputeReferences = false
                })).ToList();
                BoundingBoxXYZ wallBb = wall.get_BoundingBox(null);
                if (hostSolids.Count == 0 || wallBb == null) continue;

                // Support status is computed once per wall and copied onto each of its items, so a
                // NotSupported wall still appears in the list with its reason.
                var (status, statusNote) = ClassifyWall(wall);
                string wallLabel = $"{wall.Name} [{wall.Id.Value}]";

                foreach (RevitLinkInstance linkInstance in linkInstances)
                {
                    Document linkDoc = linkInstance.GetLinkDocument();
                    // linkToHost moves link solids into host space; its inverse is used only to
                    // bring the wall box into link space for the candidate filter.
                    Transform linkToHost = linkInstance.GetTotalTransform();
                    Transform hostToLink = linkToHost.Inverse;

                    foreach (Element candidate in CollectLinkCandidates(linkDoc, options, wallBb, hostToLink))
                    {
                        var intersections = new List<Solid>();
                        foreach (Solid hostSolid in hostSolids)
                        {
                            // Link geometry is read again for each host solid, and every host/link
                            // solid pair is intersected in host coordinates.
                            foreach (Solid linkSolid in EnumerateSolids(candidate.get_Geometry(new Options
                            {
                                DetailLevel = ViewDetailLevel.Fine,
                                ComputeReferences = false
                            })))
                            {
                                // SafeIntersect throws instead of returning a value on a Boolean
                                // failure, so one bad pair aborts the whole detection rather than
                                // hiding a clash.
                                Solid solid = SafeIntersect(hostSolid, SolidUtils.CreateTransformed(linkSolid, linkToHost));
                                // Pieces under 0.0001 ft³ (about 2,832 mm³) are treated as
                                // touching, not overlapping.
                                if (solid == null || solid.Volume < MinClashVolumeFt3) continue;
                                intersections.Add(solid);
                            }
                        }
                        if (intersections.Count == 0) continue;
                        // When several pieces overlap, only the largest by volume sets the
                        // reported size; the item still stands for the whole element.
                        Solid clashSolid = intersections.OrderByDescending(s => s.Volume).First();
                        // Width and height are rounded to whole millimetres.
                        var (widthMm, heightMm) = ClashSizeInWallPlane(wall, clashSolid);
                        // The UniqueIds and the document creation GUID stored here let
                        // ApplyPreservingWalls and SynchronizeCore check later that the item still
                        // refers to the same document, wall, link instance and element.
                        items.Add(new WallClashItem
                        {
                            WallId = wall.Id,
                            WallLabel = wallLabel,
                            LinkInstanceId = linkInstance.Id,
                            LinkElementId = candidate.Id,
                            LinkUniqueId = candidate.UniqueId,
                            WallUniqueId = wall.UniqueId,
                            LinkInstanceUniqueId = linkInstance.UniqueId,
                            DocumentCreationGuid = hostDoc.CreationGUID.ToString(),
                            LinkLabel = $"{candidate.Category?.Name}: {candidate.Name} [{candidate.Id.Value}]",
                            WidthMm = Math.Round(widthMm),
                            HeightMm = Math.Round(heightMm),
                            Status = status,
                            StatusNote = statusNote
                        });
                    }
                }
            }

            // Sorted by wall label, then by link label, ignoring case; the Id inside each label
            // keeps same-named walls apart.
            return items.OrderBy(i => i.WallLabel, StringComparer.OrdinalIgnoreCase)
                .ThenBy(i => i.LinkLabel, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Checks run in order, and the first one that fails supplies the note. Only a
        /// straight-line Basic wall that is unpinned, not in a group, not a stacked-wall member and
        /// not attached at top or bottom gets ReadySketch. ReadyRecreate is never returned, and the
        /// two ReadySketch notes differ only by whether a profile sketch already exists.
        /// </summary>
        private static (WallCutStatus status, string note) ClassifyWall(Wall wall)
        {
            if (wall.Pinned || wall.GroupId != ElementId.InvalidElementId)
                return (WallCutStatus.NotSupported, "Tường đang pinned hoặc thuộc group; không tự mở khoá/phá group.");
            if (wall.WallType?.Kind != WallKind.Basic) return (WallCutStatus.NotSupported, "Không phải Basic Wall");
            if (wall.IsStackedWallMember) return (WallCutStatus.NotSupported, "Thành phần Stacked Wall");
            // A missing attach parameter counts as 0, meaning not attached.
            if ((wall.get_Parameter(BuiltInParameter.WALL_TOP_IS_ATTACHED)?.AsInteger() ?? 0) == 1
                || (wall.get_Parameter(BuiltInParameter.WALL_BOTTOM_IS_ATTACHED)?.AsInteger() ?? 0) == 1)
                return (WallCutStatus.NotSupported, "Tường đang Attach đỉnh/chân");
            // This also rejects walls whose location is not a LocationCurve.
            if (!((wall.Location as LocationCurve)?.Curve is Line)) return (WallCutStatus.NotSupported, "Tường cong (chưa hỗ trợ)");
            return (WallCutStatus.ReadySketch, wall.SketchId != ElementId.InvalidElementId
                ? "Sửa sketch trực tiếp; giữ nguyên tường."
                : "Tạo profile sketch trên tường gốc; giữ nguyên Id và đối tượng hosted.");
        }

        /// <summary>
        /// Selection keeps only the selected elements that are walls. ActiveView falls back to
        /// doc.ActiveView when there is no active graphical view. Any other scope value collects
        /// every wall in the document.
        /// </summary>
        private static List<Wall> CollectWalls(UIDocument uidoc, WallCutScope scope)
        {
            Document doc = uidoc.Document;
            switch (scope)
            {
                case WallCutScope.Selection:
                    return uidoc.Selection.GetElementIds()
                        .Select(doc.GetElement).OfType<Wall>().ToList();
                case WallCutScope.ActiveView:
                    View view = uidoc.ActiveGraphicalView ?? doc.ActiveView;
                    return new FilteredElementCollector(doc, view.Id)
                        .OfClass(typeof(Wall)).Cast<Wall>().ToList();
                default:
                    return new FilteredElementCollector(doc)
                        .OfClass(typeof(Wall)).Cast<Wall>().ToList();
            }
        }

        /// <summary>
        /// Lazily yields link-document elements of the categories switched on in options whose
        /// bounding box meets the wall's box mapped into link space. Floors and walls are kept only
        /// when their structural flag equals 1; framing, columns and foundations are not filtered
        /// further. Nothing is yielded when no category is switched on.
        /// </summary>
        private static IEnumerable<Element> CollectLinkCandidates(
            Document linkDoc,
            WallCutOptions options,
            BoundingBoxXYZ wallBb,
            Transform hostToLink)
        {
            var cats = new List<BuiltInCategory>();
            if (options.IncludeBeams) cats.Add(BuiltInCategory.OST_StructuralFraming);
            if (options.IncludeColumns) cats.Add(BuiltInCategory.OST_StructuralColumns);
            if (options.IncludeFoundations) cats.Add(BuiltInCategory.OST_StructuralFoundation);
            if (options.IncludeStructFloors) cats.Add(BuiltInCategory.OST_Floors);
            if (options.IncludeStructWalls) cats.Add(BuiltInCategory.OST_Walls);
            if (cats.Count == 0) yield break;

            // Chuyển 8 đỉnh AABB của tường sang link space, tạo AABB filter.
            XYZ pmin = null, pmax = null;
            // All eight corners are transformed because a rotated link turns the host box into a
            // tilted box. The min and max of the transformed corners give an axis-aligned
            // link-space box that contains it.
            foreach (double x in new[] { wallBb.Min.X, wallBb.Max.X })
            foreach (double y in new[] { wallBb.Min.Y, wallBb.Max.Y })
            foreach (double z in new[] { wallBb.Min.Z, wallBb.Max.Z })
            {
                XYZ p = hostToLink.OfPoint(new XYZ(x, y, z));
                pmin = pmin == null ? p : new XYZ(Math.Min(pmin.X, p.X), Math.Min(pmin.Y, p.Y), Math.Min(pmin.Z, p.Z));
                pmax = pmax == null ? p : new XYZ(Math.Max(pmax.X, p.X), Math.Max(pmax.Y, p.Y), Math.Max(pmax.Z, p.Z));
            }
            // Pads the box by 0.1 ft (30.48 mm) on every side, so elements just touching the
            // wall's box are still collected.
            var outline = new Outline(pmin - new XYZ(0.1, 0.1, 0.1), pmax + new XYZ(0.1, 0.1, 0.1));
            var collector = new FilteredElementCollector(linkDoc)
                .WherePasses(new ElementMulticategoryFilter(cats))
                .WhereElementIsNotElementType()
                .WherePasses(new BoundingBoxIntersectsFilter(outline));

            foreach (Element e in collector)
            {
                // Category Id values of built-in categories equal their BuiltInCategory enum
                // value, so this cast identifies the category.
                BuiltInCategory cat = (BuiltInCategory)(e.Category?.Id.Value ?? 0);
                if (cat == BuiltInCategory.OST_Floors)
                {
                    // Chỉ lấy sàn có tham số Structural bật.
                    if ((e.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)?.AsInteger() ?? 0) != 1)
                        continue;
                }
                else if (cat == BuiltInCategory.OST_Walls)
                {
                    // Chỉ lấy tường có tham số Structural bật.
                    if ((e.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT)?.AsInteger() ?? 0) != 1)
                        continue;
                }
                yield return e;
            }
        }

        #endregion

        #region Apply cuts

        /// <summary>
        /// This public entry cuts a list of detected items. It needs the AObveTix.IsAllowed check
        /// for "WallProfileCut" to pass, a project document that is not read-only, and no open
        /// transaction (IsModifiable false), because each wall runs in its own TransactionGroup.
        /// Bad preconditions or input return a result with only Message set instead of throwing.
        /// reportProgress receives (wallsStarted, wallCount).
        /// </summary>
        public static WallCutResult ApplyCuts(UIDocument uidoc, IList<WallClashItem> items, double gapMm, Action<int, int> reportProgress = null)
        {
            Document doc = uidoc.Document;
            var result = new WallCutResult();

            if (!AObveTix.IsAllowed("WallProfileCut") || doc.IsReadOnly || doc.IsModifiable || doc.IsFamilyDocument)
            {
                result.Message = "Không có quyền hoặc document không cho phép sửa profile.";
                return result;
            }

            // The gap must be a finite, non-negative millimetre value; NaN, infinity and negative
            // values are rejected.
            if (items == null || !double.IsFinite(gapMm) || gapMm < 0)
            {
                result.Message = "Danh sách hoặc Gap không hợp lệ.";
                return result;
            }

            // Only the stored status filters here; ApplyPreservingWalls still rechecks each live
            // wall with ClassifyWall.
            var itemsByWall = items
                .Where(i => i.Status == WallCutStatus.ReadySketch || i.Status == WallCutStatus.ReadyRecreate)
                .GroupBy(i => i.WallId.Value).ToList();

            result.WallCount = itemsByWall.Count;

            if (itemsByWall.Count == 0)
            {
                result.Message = "Không có va chạm nào ở trạng thái xử lý được (Sketch/Recreate).";
                return result;
            }

            // The groups are flattened again, and ApplyPreservingWalls regroups them by wall Id;
            // the result built above is only returned on the early exits.
            return ApplyPreservingWalls(doc, itemsByWall.SelectMany(g => g).ToList(), gapMm, reportProgress);
        }

        /// <summary>
        /// For each wall this dedupes and re-validates the items, ensures a profile sketch, refuses
        /// a tracked wall whose sketch has moved off its baseline, and cuts. It then checks that
        /// volume fell and no overlap remains, saves tracking, and assimilates everything into one
        /// undo step. Any exception except RegenerationFailedException rolls back only that wall,
        /// counts it in FailedCount and appends its message, and the loop continues.
        /// </summary>
        private static WallCutResult ApplyPreservingWalls(Document doc, List<WallClashItem> items, double gapMm, Action<int, int> reportProgress)
        {
            var result = new WallCutResult();
            var itemsByWall = items.GroupBy(i => i.WallId.Value).ToList();
            result.WallCount = itemsByWall.Count;
            int processed = 0;

            foreach (var group in itemsByWall)
            {
                // Progress is reported before the wall is processed, so the first call is (1, n).
                reportProgress?.Invoke(++processed, itemsByWall.Count);
                // A wall Id that no longer resolves to a wall counts as skipped, and a skip alone
                // makes Success false.
                if (!(doc.GetElement(new ElementId(group.Key)) is Wall wall)) { result.SkippedCount++; continue; }
                double beforeVolumeMm3 = HostVolumeMm3(wall);

                using (var tg = new TransactionGroup(doc, "AQ Wall Profile Cut"))
                {
                    if (tg.Start() != TransactionStatus.Started) throw new InvalidOperationException("Không mở được nhóm giao dịch.");
                    try
                    {
                        // Duplicate items for the same link instance and element collapse to the
                        // first one, keyed as "linkInstanceUniqueId:elementUniqueId".
                        List<WallClashItem> validClashes = group.GroupBy(i => i.LinkInstanceUniqueId + ":" + i.LinkUniqueId).Select(g => g.First()).ToList();
                        // Each item must still match this document's creation GUID and the
                        // UniqueIds of the wall, the link instance and the link element. A single
                        // mismatch aborts the wall and asks the user to run Detect again.
                        List<WallClashItem> revalidated = validClashes.Where(i =>
                            i.DocumentCreationGuid == doc.CreationGUID.ToString()
                            && i.WallUniqueId == wall.UniqueId
                            && doc.GetElement(i.LinkInstanceId) is RevitLinkInstance rli
                            && rli.UniqueId == i.LinkInstanceUniqueId
                            && rli.GetLinkDocument()?.GetElement(i.LinkElementId)?.UniqueId == i.LinkUniqueId).ToList();
                        // The live wall must still classify as ReadySketch; a wall pinned, grouped
                        // or attached since detection fails here.
                        if (revalidated.Count != validClashes.Count || ClassifyWall(wall).status != WallCutStatus.ReadySketch)
                            throw new InvalidOperationException("Dữ liệu đã thay đổi hoặc tường không hỗ trợ; Detect lại.");

                        // This is recorded before the prepare transaction, because
                        // CreateProfileSketch changes SketchId and the tracking check below only
                        // applies to walls that already had a sketch.
                        bool hadSketch = wall.SketchId != ElementId.InvalidElementId;
                        Sketch sketch;
                        using (var tPrepare = new Transaction(doc, "AQ Wall Profile Cut - Prepare sketch"))
                        {
                            tPrepare.Start();
                            // Only walls without a profile sketch get one; the wall element itself
                            // stays the same.
                            if (wall.SketchId == ElementId.InvalidElementId) wall.CreateProfileSketch();
                            // Regenerates so the new sketch and its profile can be read once the
                            // transaction commits.
                            doc.Regenerate();
                            if (tPrepare.Commit() != TransactionStatus.Committed)
                                throw new InvalidOperationException("Không commit được sketch.");
                        }

                        sketch = (Sketch)doc.GetElement(wall.SketchId);
                        WallCutTracking.State existing = WallCutTracking.Read(wall);
                        // A tracked wall whose current loops no longer match its baseline is
                        // refused here and left to the sync commands, rather than having a new cut
                        // stacked on it.
                        if (existing != null && hadSketch && !WallCutTracking.IsBaseline(wall, existing, GetSketchLoops(sketch)))
                            throw new InvalidOperationException("Tường đã được theo dõi; dùng Sync Tracked Cuts để cập nhật thay vì chồng cut mới.");
                        // The state is captured from the loops before cutting, so it holds the
                        // pre-cut baseline. Sources lists the revalidated items in
                        // "linkInstanceUniqueId:elementUniqueId" form.
                        WallCutTracking.State state = WallCutTracking.Capture(wall, GetSketchLoops(sketch));
                        state.Sources = revalidated.Select(i => i.LinkInstanceUniqueId + ":" + i.LinkUniqueId).ToList();
                        // cutCount is the number of items that produced at least one cut loop; the
                        // out list of their element UniqueIds is discarded.
                        int cutCount = CutWallSketch(doc, wall, revalidated, gapMm, out _);
                        double afterVolumeMm3 = HostVolumeMm3(wall);
                        // Both checks work in mm³: zero cuts fails, and so does a wall that loses
                        // 1 mm³ or less. Throwing here rolls back the sketch edit.
                        if (cutCount == 0 || beforeVolumeMm3 - afterVolumeMm3 <= 1)
                            throw new InvalidOperationException("Không đo được thể tích tường giảm; đã rollback.");

                        double remainingMm3 = 0;
                        // Re-intersects the cut wall with every source element. More than 1 mm³
                        // left in total means part of an overlap was not removed, and the wall is
                        // rolled back.
                        foreach (WallClashItem clash in revalidated)
                            remainingMm3 += RemainingClashMm3(doc, wall, clash);
                        if (remainingMm3 > 1) throw new InvalidOperationException($"Còn giao cắt {remainingMm3:0.###} mm³; đã rollback.");

                        using (var tTrack = new Transaction(doc, "AQ Wall Cut - Track baseline"))
                        {
                            tTrack.Start();
                            // Saves the pre-cut state together with the sketch loops after cutting
                            // and the UniqueIds of the link instances used, so later syncs have
                            // something to compare against.
                            WallCutTracking.Save(wall, state, GetSketchLoops((Sketch)doc.GetElement(wall.SketchId)),
                                revalidated.Select(i => i.LinkInstanceUniqueId));
                            if (tTrack.Commit() != TransactionStatus.Committed)
                                throw new InvalidOperationException("Không lưu được baseline.");
                        }
                        // Assimilate merges the prepare, sketch-edit and tracking transactions
                        // into one undo entry named after the group.
                        if (tg.Assimilate() != TransactionStatus.Committed)
                            throw new InvalidOperationException("Nhóm giao dịch không commit.");

                        // Totals grow only after the wall's group has committed, so rolled-back
                        // walls add nothing.
                        result.VolumeBeforeMm3 += beforeVolumeMm3;
                        result.VolumeAfterMm3 += afterVolumeMm3;
                        result.RemainingClashVolumeMm3 += remainingMm3;
                        result.CutCount += cutCount;
                        result.ModifiedWallIdValues.Add(wall.Id.Value);
                    }
                    catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { if (tg.GetStatus() == TransactionStatus.Started) tg.RollBack(); throw; }
                    catch (Exception ex)
                    {
                        // The rollback undoes every transaction of this wall. The
                        // RegenerationFailedException handler above also rolls back but rethrows,
                        // ending the whole run without a summary.
                        if (tg.GetStatus() == TransactionStatus.Started) tg.RollBack();
                        result.FailedCount++;
                        result.Message += $"\nWall {group.Key}: {ex.Message}";
                        AQLogger.ErrorSilent("WallProfileCut rollback", ex);
                    }
                }
            }

            // Success needs at least one cut and no failed or skipped wall; for example, 3 walls
            // cut and 1 skipped reports false even though 3 walls changed.
            result.Success = result.CutCount > 0 && result.FailedCount == 0 && result.SkippedCount == 0;
            // The summary is placed in front of the per-wall error lines gathered in Message.
            result.Message = $"Đã cắt {result.CutCount} vị trí trên {result.ModifiedWallIdValues.Count}/{result.WallCount} tường; " +
                             $"lỗi {result.FailedCount}; thể tích giảm {result.RemovedVolumeMm3:0.###} mm³. Giữ nguyên Id tường." + result.Message;
            return result;
        }

        /// <summary>
        /// Rebuilds the cuts of every wall in scope from fresh detection. A tracked wall with a
        /// sketch is first returned to its baseline, then tracking is cleared, the current profile
        /// becomes the new baseline, and clashes are detected for that wall alone, applied and
        /// saved. Unlike ApplyCuts, invalid options, document state or gap throw here. So do links
        /// that are missing or not loaded.
        /// </summary>
        public static WallCutResult UpdateCuts(UIDocument uidoc, WallCutOptions options, double gapMm)
        {
            Document doc = uidoc.Document;
            if (options == null || !AObveTix.IsAllowed("WallProfileCut") || doc.IsModifiable || doc.IsReadOnly || doc.IsFamilyDocument || !double.IsFinite(gapMm) || gapMm < 0)
                throw new InvalidOperationException("Document/quyền/Gap không hợp lệ.");
            var currentLinks = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>()
                .Where(l => options.LinkInstanceId == ElementId.InvalidElementId || l.Id == options.LinkInstanceId).ToList();
            // With LinkInstanceId unset, a single unloaded link anywhere in the project stops the
            // whole update before any wall is touched.
            if (currentLinks.Count == 0 || currentLinks.Any(l => l.GetLinkDocument() == null))
                throw new InvalidOperationException("Link thiếu hoặc chưa load; không thay đổi profile.");
            List<Wall> walls = CollectWalls(uidoc, options.Scope);
            // The user's selection is copied first because detection for each wall works through
            // the selection; the finally block puts it back.
            ICollection<ElementId> oldSelection = uidoc.Selection.GetElementIds().ToList();
            var result = new WallCutResult { WallCount = walls.Count };
            try
            {
                foreach (Wall wall in walls)
                {
                    using (TransactionGroup group = new TransactionGroup(doc, "AQ Wall Cut - Update"))
                    {
                        group.Start();
                        try
                        {
                            var support = ClassifyWall(wall);
                            if (support.status != WallCutStatus.ReadySketch) throw new InvalidOperationException("Tường không hỗ trợ cập nhật profile.");
                            double beforeVolume = HostVolumeMm3(wall);
                            WallCutTracking.State oldState = WallCutTracking.Read(wall);
                            // Walls without tracking or without a sketch skip the restore and
                            // start from their current profile.
                            if (oldState != null && wall.SketchId != ElementId.InvalidElementId)
                            {
                                Sketch currentSketch = (Sketch)doc.GetElement(wall.SketchId);
                                List<CurveLoop> currentLoops = GetSketchLoops(currentSketch);
                                // Validate is called only when the loops differ from the recorded
                                // baseline; RewriteSketch then writes the loops returned by
                                // Restore.
                                if (!WallCutTracking.IsBaseline(wall, oldState, currentLoops))
                                    WallCutTracking.Validate(wall, oldState, currentLoops);
                                RewriteSketch(doc, currentSketch, WallCutTracking.Restore(wall, oldState));
                            }

                            using (var t = new Transaction(doc, "AQ Wall Cut - Baseline"))
                            {
                                t.Start();
                                // Clearing tracking here means ApplyPreservingWalls later finds no
                                // state and does not refuse the restored wall.
                                WallCutTracking.Clear(wall);
                                if (wall.SketchId == ElementId.InvalidElementId) wall.CreateProfileSketch();
                                doc.Regenerate();
                                if (t.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Không tạo được baseline.");
                            }

                            // The restored, uncut profile is captured here as the baseline that is
                            // saved after cutting.
                            WallCutTracking.State captured = WallCutTracking.Capture(wall, GetSketchLoops((Sketch)doc.GetElement(wall.SketchId)));
                            // Selecting only this wall makes DetectClashes with Selection scope
                            // look at it alone.
                            uidoc.Selection.SetElementIds(new List<ElementId> { wall.Id });
                            List<WallClashItem> clashes = DetectClashes(uidoc, new WallCutOptions
                            {
                                Scope = WallCutScope.Selection,
                                LinkInstanceId = options.LinkInstanceId,
                                IncludeBeams = options.IncludeBeams,
                                IncludeColumns = options.IncludeColumns,
                                IncludeFoundations = options.IncludeFoundations,
                                IncludeStructFloors = options.IncludeStructFloors,
                                IncludeStructWalls = options.IncludeStructWalls
                            });
                            captured.Sources = clashes.Select(i => i.LinkInstanceUniqueId + ":" + i.LinkUniqueId).Distinct().ToList();
                            if (clashes.Count > 0)
                            {
                                // ApplyCuts runs its own TransactionGroup, nested inside this
                                // update group, and any failure there throws so this wall's whole
                                // update rolls back. When there are no clashes, the restored
                                // profile stays as it is.
                                WallCutResult clashResult = ApplyCuts(uidoc, clashes, gapMm);
                                if (!clashResult.Success) throw new InvalidOperationException(clashResult.Message);
                            }
                            using (var t = new Transaction(doc, "AQ Wall Cut - Remember profile"))
                            {
                                t.Start();
                                // This Save overwrites the tracking written by
                                // ApplyPreservingWalls with the baseline captured above. It
                                // records every link instance in scope, not only those that
                                // produced cuts.
                                WallCutTracking.Save(wall, captured, GetSketchLoops((Sketch)doc.GetElement(wall.SketchId)),
                                    currentLinks.Select(l => l.UniqueId));
                                if (t.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Không lưu được profile gốc.");
                            }
                            double afterVolume = HostVolumeMm3(wall);
                            if (group.Assimilate() != TransactionStatus.Committed) throw new InvalidOperationException("Không commit được cập nhật.");
                            // CutCount adds the number of detected clashes, which can differ from
                            // the count ApplyCuts reports for items that actually produced loops.
                            result.RestoredCount++;
                            result.CutCount += clashes.Count;
                            result.VolumeBeforeMm3 += beforeVolume;
                            result.VolumeAfterMm3 += afterVolume;
                            result.ModifiedWallIdValues.Add(wall.Id.Value);
                        }
                        catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { group.RollBack(); throw; }
                        catch (Exception ex)
                        {
                            // Failures are collected per wall and the loop moves on. A
                            // RegenerationFailedException instead rolls back and escapes, while
                            // the finally block still restores the selection.
                            if (group.GetStatus() == TransactionStatus.Started) group.RollBack();
                            result.FailedCount++;
                            result.Message += $"\nWall {wall.Id.Value}: {ex.Message}";
                        }
                    }
                }
            }
            finally { uidoc.Selection.SetElementIds(oldSelection); }
            // Success needs at least one updated wall and no failures, so a scope with no walls
            // gives false.
            result.Success = result.RestoredCount > 0 && result.FailedCount == 0;
            result.Message = $"Đã cập nhật {result.RestoredCount}/{result.WallCount} tường, {result.CutCount} giao cắt; lỗi {result.FailedCount}." + result.Message;
            return result;
        }


        /// <summary>
        /// Syncs every tracked wall in scope against the sources already stored in its tracking
        /// state.
        /// </summary>
        public static WallCutResult SynchronizeCuts(UIDocument uidoc, WallCutOptions options, double gapMm)
        {
            return SynchronizeCore(uidoc, options, gapMm, null);
        }

        /// <summary>
        /// Syncs only walls that have items in replacementSources, and replaces their tracked
        /// sources with those items; a null or empty list throws before any work.
        /// </summary>
        public static WallCutResult SynchronizeSelectedCuts(UIDocument uidoc, WallCutOptions options, double gapMm, IList<WallClashItem> replacementSources)
        {
            if (replacementSources == null || replacementSources.Count == 0)
                throw new InvalidOperationException("Chưa tick nguồn cập nhật; Detect lại.");
            return SynchronizeCore(uidoc, options, gapMm, replacementSources);
        }

        /// <summary>
        /// Undo phần đã cắt bằng baseline, xoá tracking rồi thực hiện đúng một lần cắt theo
        /// nguồn hiện chọn. Baseline và source luôn lưu song song để các lần sync sau đối chiếu được.
        /// </summary>
        private static WallCutResult SynchronizeCore(UIDocument uidoc, WallCutOptions options, double gapMm, IList<WallClashItem> replacementSources)
        {
            Document doc = uidoc.Document;
            var result = new WallCutResult();
            if (!AObveTix.IsAllowed("WallProfileCut") || doc.IsReadOnly || doc.IsModifiable ||
                doc.IsFamilyDocument || options == null || !double.IsFinite(gapMm) || gapMm < 0)
                throw new InvalidOperationException("Document/quyền/Gap không hợp lệ.");

            ICollection<ElementId> savedSelection = uidoc.Selection.GetElementIds().ToList();
            // Walls are taken from the scope using the selection as it is before this method
            // changes it.
            foreach (Wall wall in CollectWalls(uidoc, options.Scope))
            {
                List<WallClashItem> selected = null;
                if (replacementSources != null)
                {
                    // Items are matched to the wall by ElementId.
                    selected = replacementSources.Where(i => i.WallId == wall.Id).ToList();
                    if (selected.Count == 0) continue; // No ticked source for this wall; do not touch it.
                }
                WallCutTracking.State state = WallCutTracking.Read(wall);
                // Untracked walls are skipped and are not counted in WallCount.
                if (state == null) continue;
                // Without replacement sources but with a chosen link, only walls whose tracked
                // Links list contains that instance's UniqueId are synced.
                if (replacementSources == null && options.LinkInstanceId != ElementId.InvalidElementId &&
                    !state.Links.Contains(doc.GetElement(options.LinkInstanceId)?.UniqueId)) continue;
                result.WallCount++;
                using (var group = new TransactionGroup(doc, "AQ Wall Cut - Synchronize"))
                {
                    group.Start();
                    try
                    {
                        if (ClassifyWall(wall).status != WallCutStatus.ReadySketch)
                            throw new InvalidOperationException("Tường không hỗ trợ cập nhật.");
                        // A wall whose sketch no longer exists fails here instead of being given a
                        // new sketch.
                        Sketch sketch = doc.GetElement(wall.SketchId) as Sketch ?? throw new InvalidOperationException("Sketch đã bị xoá.");
                        // Validate always runs here against the current loops, unlike in
                        // UpdateCuts, where it runs only when the loops differ from the baseline.
                        WallCutTracking.Validate(wall, state, GetSketchLoops(sketch));
                        if (selected != null)
                        {
                            // Every chosen item is checked against the live document, the wall and
                            // the optional link filter. One stale item fails the wall before
                            // anything is changed.
                            foreach (WallClashItem clash in selected)
                            {
                                var currentLink = doc.GetElement(clash.LinkInstanceId) as RevitLinkInstance;
                                if (clash.DocumentCreationGuid != doc.CreationGUID.ToString() ||
                                    clash.WallUniqueId != wall.UniqueId ||
                                    currentLink?.UniqueId != clash.LinkInstanceUniqueId ||
                                    currentLink.GetLinkDocument()?.GetElement(clash.LinkElementId)?.UniqueId != clash.LinkUniqueId ||
                                    (options.LinkInstanceId != ElementId.InvalidElementId && clash.LinkInstanceId != options.LinkInstanceId))
                                    throw new InvalidOperationException("Nguồn cập nhật đã thay đổi; Detect lại.");
                            }
                            // The chosen items replace both the tracked link list and the source
                            // list, and these replaced values are what gets saved after cutting.
                            state.Links = selected.Select(i => i.LinkInstanceUniqueId).Distinct().ToList();
                            state.Sources = selected.Select(i => i.LinkInstanceUniqueId + ":" + i.LinkUniqueId).Distinct().ToList();
                        }
                        // Tracked links are looked up by UniqueId, and any link that is gone or
                        // unloaded fails the wall rather than letting it cut from partial data.
                        var links = state.Links.Select(id => doc.GetElement(id) as RevitLinkInstance).ToList();
                        if (links.Any(l => l == null || l.GetLinkDocument() == null))
                            throw new InvalidOperationException("Link bị xoá/unload; không tự phục hồi khi thiếu dữ liệu link.");
                        double oldVolumeMm3 = HostVolumeMm3(wall);
                        // Restore supplies the baseline loops, so the previous cuts are undone
                        // before new detection runs.
                        RewriteSketch(doc, sketch, WallCutTracking.Restore(wall, state));
                        using (var t = new Transaction(doc, "AQ Wall Cut - Reset tracking"))
                        {
                            t.Start(); WallCutTracking.Clear(wall);
                            if (t.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Không reset được tracking.");
                        }
                        uidoc.Selection.SetElementIds(new List<ElementId> { wall.Id });
                        var newItems = new List<WallClashItem>();
                        // Detection runs once per tracked link, with only Scope and LinkInstanceId
                        // set on the options. The category switches therefore keep WallCutOptions'
                        // defaults. Results are then limited to the tracked
                        // "linkInstanceUniqueId:elementUniqueId" sources.
                        foreach (RevitLinkInstance link in links)
                            newItems.AddRange(DetectClashes(uidoc, new WallCutOptions
                            {
                                Scope = WallCutScope.Selection,
                                LinkInstanceId = link.Id
                            }).Where(i => state.Sources.Contains(i.LinkInstanceUniqueId + ":" + i.LinkUniqueId)));
                        if (newItems.Count > 0)
                        {
                            // ApplyCuts finds no tracking, because it was cleared above, so it
                            // does not refuse the restored wall.
                            WallCutResult cut = ApplyCuts(uidoc, newItems, gapMm);
                            if (!cut.Success) throw new InvalidOperationException(cut.Message);
                        }
                        // With chosen sources, every one must still overlap the restored wall; for
                        // example, 3 sources but 2 detected items throws and rolls back to the old
                        // cut. Without chosen sources, ones that no longer overlap are just not
                        // cut and stay listed in Sources.
                        if (selected != null && newItems.Count != state.Sources.Count)
                            throw new InvalidOperationException("Nguồn đã tick không còn giao với baseline; Detect lại. Giữ nguyên cut cũ.");
                        using (var t = new Transaction(doc, "AQ Wall Cut - Keep tracking"))
                        {
                            // Saves the same state object together with the loops after cutting
                            // and the tracked link list.
                            t.Start(); WallCutTracking.Save(wall, state, GetSketchLoops((Sketch)doc.GetElement(wall.SketchId)), state.Links);
                            if (t.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Không lưu được tracking.");
                        }
                        double afterVolumeMm3 = HostVolumeMm3(wall);
                        if (group.Assimilate() != TransactionStatus.Committed) throw new InvalidOperationException("Không commit được sync.");
                        result.RestoredCount++;
                        result.CutCount += newItems.Count;
                        result.VolumeBeforeMm3 += oldVolumeMm3;
                        result.VolumeAfterMm3 += afterVolumeMm3;
                        result.ModifiedWallIdValues.Add(wall.Id.Value);
                    }
                    catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { group.RollBack(); throw; }
                    catch (Exception ex)
                    {
                        if (group.GetStatus() == TransactionStatus.Started) group.RollBack();
                        result.FailedCount++; result.Message += $"\nWall {wall.Id.Value}: {ex.Message}";
                    }
                }
            }
            // The selection is put back once all walls are done.
            uidoc.Selection.SetElementIds(savedSelection);
            // Success needs at least one synced wall and no failures.
            result.Success = result.RestoredCount > 0 && result.FailedCount == 0;
            result.Message = $"Đã cập nhật {result.RestoredCount}/{result.WallCount} tường được theo dõi; lỗi {result.FailedCount}." + result.Message;
            return result;
        }

        /// <summary>
        /// Sums the volumes of all the wall's fine-detail solids in ft³ and converts them; 1 ft³ ×
        /// 304.8³ gives 28,316,846.592 mm³.
        /// </summary>
        private static double HostVolumeMm3(Wall wall)
        {
            // Revit internal volume là ft³ — đổi sang mm³ bằng (mm/ft)³.
            double ft3 = EnumerateSolids(wall.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }))
                .Sum(s => s.Volume);
            return ft3 * 304.8 * 304.8 * 304.8;
        }

        /// <summary>
        /// Returns the total overlap still left between the current wall and one source element, in
        /// mm³. It casts and dereferences the link instance and element directly, relying on the
        /// caller's earlier revalidation. Any exception from the Boolean call reaches the caller's
        /// catch and rolls back the wall.
        /// </summary>
        private static double RemainingClashMm3(Document doc, Wall wall, WallClashItem clash)
        {
            var li = (RevitLinkInstance)doc.GetElement(clash.LinkInstanceId);
            Element linkElem = li.GetLinkDocument().GetElement(clash.LinkElementId);
            double volumeFt3 = 0;
            foreach (Solid a in EnumerateSolids(wall.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine })))
                foreach (Solid l in EnumerateSolids(linkElem.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine })))
                    volumeFt3 += BooleanOperationsUtils.ExecuteBooleanOperation(
                        a, SolidUtils.CreateTransformed(l, li.GetTotalTransform()), BooleanOperationsType.Intersect).Volume;
            return volumeFt3 * 304.8 * 304.8 * 304.8;
        }


        /// <summary>
        /// Sửa sketch của tường:
        /// - Giao solid tường với từng cấu kiện link, bỏ giao cắt chỉ chạm nhau.
        /// - Chiếu từng vùng giao lên plane sketch thành loop cắt (có gap).
        /// - Trừ các loop cắt khỏi profile hiện có rồi ghi lại sketch.
        /// </summary>
        private static int CutWallSketch(Document doc, Wall wall, List<WallClashItem> clashes, double gapMm, out List<string> sources)
        {
            sources = new List<string>();
            var sketch = doc.GetElement(wall.SketchId) as Sketch;
            if (sketch == null) throw new InvalidOperationException("Không đọc được sketch của tường.");

            // All cut loops are projected onto this plane, and SubtractLoops extrudes the profile
            // from it.
            Plane plane = sketch.SketchPlane.GetPlane();
            // Giữ loop đang tồn tại trong sketch.
            List<CurveLoop> sketchLoops = GetSketchLoops(sketch);
            if (sketchLoops.Count == 0) throw new InvalidOperationException("Sketch không có loop hợp lệ.");

            var hostSolids = EnumerateSolids(wall.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine })).ToList();
            if (hostSolids.Count == 0) throw new InvalidOperationException("Không lấy được solid tường.");
            // Negative gaps are clamped to 0 before conversion; for example, 20 mm becomes about
            // 0.0656 ft.
            double gapFeet = DCQUnitUtils.MmToFeet(Math.Max(0, gapMm));
            var cutLoops = new List<CurveLoop>();

            foreach (WallClashItem it in clashes)
            {
                var li = doc.GetElement(it.LinkInstanceId) as RevitLinkInstance;
                Element linkElem = li?.GetLinkDocument()?.GetElement(it.LinkElementId);
                if (linkElem == null) throw new InvalidOperationException("Link hoặc cấu kiện không còn tồn tại.");

                // before records the loop count, so the item counts as a source only if it added
                // at least one loop.
                int before = cutLoops.Count;
                // Wall geometry is read again for each item and still shows the uncut wall,
                // because the sketch is only rewritten after all items.
                foreach (Solid h in EnumerateSolids(wall.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine })))
                    foreach (Solid l in EnumerateSolids(linkElem.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine })))
                    {
                        Solid inter = BooleanOperationsUtils.ExecuteBooleanOperation(
                            h, SolidUtils.CreateTransformed(l, li.GetTotalTransform()), BooleanOperationsType.Intersect);
                        // Unlike SafeIntersect, a failure of this Boolean call is not wrapped and
                        // goes straight to the caller.
                        if (inter.Volume < MinClashVolumeFt3) continue;

                        // Each overlapping solid piece becomes its own cut loop, so one element
                        // can add several loops.
                        CurveLoop cut = ProjectCutLoop(inter, plane, gapFeet);
                        cutLoops.Add(cut ?? throw new InvalidOperationException("Không chiếu được vùng giao cắt lên profile."));
                    }
                if (cutLoops.Count > before) sources.Add(it.LinkUniqueId);
            }

            // With nothing to cut, the sketch is left untouched and 0 is returned, which
            // ApplyPreservingWalls turns into a rollback.
            if (cutLoops.Count == 0) return 0;
            // Giữ lại phần profile còn nằm trên tường; sketch cũ được thay nguyên bằng profile mới.
            List<CurveLoop> newLoops = SubtractLoops(plane, sketchLoops, cutLoops);
            if (newLoops.Count == 0) throw new InvalidOperationException("Vùng cắt phủ toàn bộ tường — không còn biên dạng.");
            RewriteSketch(doc, sketch, newLoops);
            // Returns the number of items that produced loops, not the number of loops.
            return sources.Count;
        }

        /// <summary>
        /// Chiếu solid giao cắt lên mặt phẳng sketch, lấy loop biên lớn nhất rồi offset theo gap.
        /// Kết quả là biên chính xác của vùng giao, không bounding rect bao ngoài.
        /// </summary>
        private static CurveLoop ProjectCutLoop(Solid inter, Plane plane, double gapFeet)
        {
            CurveLoop chosen = null;
            try
            {
                // ExtrusionAnalyzer examines the solid along the plane normal, and its extrusion
                // base gives the solid's outline in the plane. Any exception here is rethrown with
                // the original as the inner exception.
                Face bottom = ExtrusionAnalyzer.Create(inter, plane, plane.Normal).GetExtrusionBase();
                IList<CurveLoop> loops = bottom?.GetEdgesAsCurveLoops();
                // The base face can have several loops, such as an outer boundary and holes; only
                // the one with the largest absolute area is used.
                chosen = loops?.OrderByDescending(l => Math.Abs(LoopArea(l, plane))).FirstOrDefault();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Không chiếu chính xác được vùng cắt; không dùng bounding box để tránh khoét thừa.", ex);
            }
            if (chosen == null) throw new InvalidOperationException("Không tìm thấy biên cắt chính xác.");
            // A gap below 1e-9 ft returns the exact outline.
            if (gapFeet < 1e-9) return chosen;
            try
            {
                // Which offset sign grows the loop depends on the loop's direction, so both signs
                // are tried and the larger area is kept. For example, a 1 × 1 ft square with a 0.1
                // ft gap gives 1.2 × 1.2 (1.44 ft²) one way and 0.8 × 0.8 (0.64 ft²) the other,
                // and the 1.44 ft² loop wins.
                CurveLoop outer = CurveLoop.CreateViaOffset(chosen, gapFeet, plane.Normal);
                CurveLoop inner = CurveLoop.CreateViaOffset(chosen, -gapFeet, plane.Normal);
                return Math.Abs(LoopArea(outer, plane)) >= Math.Abs(LoopArea(inner, plane)) ? outer : inner;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Không offset chính xác được biên cắt; đã huỷ thay vì khoét hình chữ nhật bao ngoài.", ex);
            }
        }

        /// <summary>
        /// Trừ các loop cắt khỏi profile cũ bằng phép trừ solid; trả danh sách rỗng
        /// nếu không còn phần profile nào.
        /// </summary>
        private static List<CurveLoop> SubtractLoops(
            Plane plane,
            List<CurveLoop> baseLoops,
            List<CurveLoop> cutLoops)
        {
            // The profile loops become a 1 ft thick slab starting at the sketch plane, so the
            // profile's own holes carry through.
            Solid current = GeometryCreationUtilities.CreateExtrusionGeometry(
                baseLoops, plane.Normal, 1.0);

            foreach (CurveLoop cutLoop in cutLoops)
            {
                // Each cutter spans from 0.5 ft below to 1.5 ft above the plane, covering the
                // whole 0–1 ft slab so the difference cuts clean through.
                Solid cutter = ExtrudeLoop(cutLoop, plane, -0.5, 2.0);
                Solid next = BooleanOperationsUtils.ExecuteBooleanOperation(
                    current, cutter, BooleanOperationsType.Difference);
                // A slab with practically no volume left means the cuts removed the whole profile;
                // an empty list is returned and CutWallSketch throws.
                if (next.Volume < 1e-9) return new List<CurveLoop>();
                current = next;
            }

            // Planar side faces lying on sketch plane are residual region boundaries.
            var result = new List<CurveLoop>();
            foreach (Face face in current.Faces)
            {
                // Keeps only faces whose normal points against the plane normal, with a dot
                // product of −0.999 or less (about 2.6° of tilt), which is the slab's bottom cap.
                if (!(face is PlanarFace pf) || pf.FaceNormal.DotProduct(plane.Normal) > -0.999) continue;
                // The cap must also lie on the plane within PlaneTol, and its edge loops are the
                // remaining outline and holes.
                if (Math.Abs((pf.Origin - plane.Origin).DotProduct(plane.Normal)) > PlaneTol) continue;
                result.AddRange(pf.GetEdgesAsCurveLoops());
            }
            return result;
        }

        /// <summary>
        /// Đùn loop theo pháp tuyến của plane, bắt đầu lệch startOffset, cao height.
        /// </summary>
        private static Solid ExtrudeLoop(CurveLoop loop, Plane plane, double startOffset, double height)
        {
            // Shifts the loop along the normal by startOffset, skipping the transform when the
            // offset is practically zero, then extrudes it height feet along the normal.
            CurveLoop source = Math.Abs(startOffset) > 1e-12
                ? CurveLoop.CreateViaTransform(loop, Transform.CreateTranslation(plane.Normal * startOffset))
                : loop;
            return GeometryCreationUtilities.CreateExtrusionGeometry(
                new List<CurveLoop> { source }, plane.Normal, height);
        }

        /// <summary>Ghi lại sketch bằng model curve; curve khác Line/Arc được chia thành đoạn thẳng.</summary>
        private static void RewriteSketch(Document doc, Sketch sketch, List<CurveLoop> newLoops)
        {
            // Sketch edits have to happen inside a SketchEditScope started on this sketch; the
            // inner transaction swaps the curves.
            SketchEditScope editScope = new SketchEditScope(doc, "AQ Wall Profile Cut");
            editScope.Start(sketch.Id);
            try
            {
                using (var tx = new Transaction(doc, "AQ Wall Profile Cut - Sketch"))
                {
                    tx.Start();
                    // All existing model curves of the sketch are deleted, so the new loops
                    // replace the whole profile rather than being added to it.
                    List<ElementId> existing = sketch.GetAllElements().Where(id => doc.GetElement(id) is ModelCurve).ToList();
                    if (existing.Count > 0) doc.Delete(existing);
                    SketchPlane sp = sketch.SketchPlane;
                    foreach (CurveLoop loop in newLoops)
                        foreach (Curve c in NormalizeLoopForSketch(loop)) doc.Create.NewModelCurve(c, sp);
                    if (tx.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException("Giao dịch sửa sketch đã rollback.");
                }
                // The commit runs WallCutFailuresPreprocessor on any failures it raises.
                editScope.Commit(new WallCutFailuresPreprocessor());
            }
            catch
            {
                // On any error the edit scope is cancelled if it is still active, discarding the
                // partial sketch change, and the exception goes on to the caller.
                if (editScope.IsActive) editScope.Cancel();
                throw;
            }
        }

        /// <summary>
        /// Returns Continue when there are no failure messages and WaitForUserInput when any
        /// message is present; it resolves nothing itself.
        /// </summary>
        private class WallCutFailuresPreprocessor : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
            {
                return accessor.GetFailureMessages().Count == 0
                    ? FailureProcessingResult.Continue
                    : FailureProcessingResult.WaitForUserInput;
            }
        }

        /// <summary>Tessellate để normalize sang Line/Arc + loại đoạn rất nhỏ (&lt;1e-6 ft).</summary>
        private static IEnumerable<Curve> NormalizeLoopForSketch(CurveLoop loop)
        {
            // Lines and arcs pass through unchanged. Any other curve is replaced by straight
            // segments between its tessellation points, and segments of 1e-6 ft or less are
            // dropped.
            foreach (Curve c in loop)
            {
                if (c is Line || c is Arc) { yield return c; continue; }
                IList<XYZ> pts = c.Tessellate();
                for (int i = 0; i < pts.Count - 1; i++)
                    if (pts[i].DistanceTo(pts[i + 1]) > 1e-6)
                        yield return Line.CreateBound(pts[i], pts[i + 1]);
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Each CurveArray of the sketch profile becomes one CurveLoop. Null and unbound curves are
        /// dropped, and arrays that cannot be chained into a closed loop are left out without
        /// error.
        /// </summary>
        private static List<CurveLoop> GetSketchLoops(Sketch sketch)
        {
            var loops = new List<CurveLoop>();
            foreach (CurveArray ca in sketch.Profile)
            {
                List<Curve> curves = ca.Cast<Curve>().Where(c => c != null && c.IsBound).ToList();
                CurveLoop loop = ChainToLoop(curves);
                if (loop != null) loops.Add(loop);
            }
            return loops;
        }

        /// <summary>Nối curve array thành CurveLoop khép kín; trả null nếu không nối được hoặc loop còn hở.</summary>
        private static CurveLoop ChainToLoop(List<Curve> curves)
        {
            if (curves.Count == 0) return null;
            var remaining = new List<Curve>(curves);
            var ordered = new List<Curve> { remaining[0] };
            remaining.RemoveAt(0);
            // Chains greedily: from the current end it appends a remaining curve whose start lies
            // within 1e-6 ft, or else one whose end does, reversed. If neither exists, the curves
            // do not form one chain and null is returned.
            while (remaining.Count > 0)
            {
                XYZ end = ordered[ordered.Count - 1].GetEndPoint(1);
                int idx = remaining.FindIndex(c => c.GetEndPoint(0).DistanceTo(end) < 1e-6);
                if (idx >= 0) { ordered.Add(remaining[idx]); remaining.RemoveAt(idx); continue; }
                idx = remaining.FindIndex(c => c.GetEndPoint(1).DistanceTo(end) < 1e-6);
                if (idx >= 0) { ordered.Add(remaining[idx].CreateReversed()); remaining.RemoveAt(idx); continue; }
                return null;
            }
            try
            {
                var loop = new CurveLoop();
                foreach (Curve c in ordered) loop.Append(c);
                // CurveLoop.Append throws on discontinuous input; both that case and a loop left
                // open yield null.
                return loop.IsOpen() ? null : loop;
            }
            catch { return null; }
        }

        /// <summary>
        /// Wraps the Boolean intersection so that a failure surfaces as an
        /// InvalidOperationException carrying the original exception.
        /// </summary>
        private static Solid SafeIntersect(Solid a, Solid b)
        {
            try { return BooleanOperationsUtils.ExecuteBooleanOperation(a, b, BooleanOperationsType.Intersect); }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Không tính được giao cắt solid; không coi đây là không va chạm.", ex);
            }
        }
        private static Solid SafeDifference(Solid a, Solid b)
        {
            try { return BooleanOperationsUtils.ExecuteBooleanOperation(a, b, BooleanOperationsType.Difference); }
            catch { return null; }
        }

        /// <summary>
        /// Recursively yields solids from the geometry and from nested instances, taking instance
        /// geometry in the parent's coordinates. Solids of 1e-9 ft³ or less, including empty ones,
        /// are skipped, and null geometry yields nothing.
        /// </summary>
        private static IEnumerable<Solid> EnumerateSolids(GeometryElement geo)
        {
            if (geo == null) yield break;
            foreach (GeometryObject obj in geo)
            {
                if (obj is Solid s && s.Volume > 1e-9) { yield return s; continue; }
                if (obj is GeometryInstance gi)
                    foreach (Solid inner in EnumerateSolids(gi.GetInstanceGeometry()))
                        yield return inner;
            }
        }

        /// <summary>
        /// Width is the spread of the overlap's edge points along the wall's location line, and
        /// height is their spread in Z. For example, points at 10 and 11 ft along the wall with Z
        /// from 0 to 2 ft give 304.8 × 609.6 mm. Without a line location, the direction comes from
        /// Orientation × Z.
        /// </summary>
        private static (double widthMm, double heightMm) ClashSizeInWallPlane(Wall wall, Solid inter)
        {
            XYZ tangent;
            if (wall.Location is LocationCurve lc && lc.Curve is Line l)
                tangent = (l.GetEndPoint(1) - l.GetEndPoint(0)).Normalize();
            else
                tangent = wall.Orientation.CrossProduct(XYZ.BasisZ).Normalize();
            double minA = double.MaxValue, maxA = double.MinValue, minZ = double.MaxValue, maxZ = double.MinValue;
            foreach (XYZ p in TessellatePoints(inter))
            {
                double a = p.DotProduct(tangent);
                double z = p.Z;
                if (a < minA) minA = a;
                if (a > maxA) maxA = a;
                if (z < minZ) minZ = z;
                if (z > maxZ) maxZ = z;
            }
            // With no edge points, min stays above max, and a 0 × 0 size is returned.
            if (minA > maxA) return (0, 0);
            return (DCQUnitUtils.FeetToMm(maxA - minA), DCQUnitUtils.FeetToMm(maxZ - minZ));
        }

        /// <summary>
        /// Yields the points of every edge's tessellation; shared vertices appear more than once,
        /// which does not affect the min/max scan.
        /// </summary>
        private static IEnumerable<XYZ> TessellatePoints(Solid solid)
        {
            foreach (Edge e in solid.Edges)
                foreach (XYZ p in e.Tessellate()) yield return p;
        }

        /// <summary>
        /// Yields tessellated points in loop order, with the end of one curve repeated as the start
        /// of the next.
        /// </summary>
        private static IEnumerable<XYZ> LoopPoints(CurveLoop loop)
        {
            foreach (Curve c in loop)
                foreach (XYZ p in c.Tessellate()) yield return p;
        }

        /// <summary>
        /// Dựng bounding rectangle từ points theo 2 vector local của plane, thêm gap ở mọi cạnh.
        /// Plane sketch: có thể không vuông góc globally, nên ta phải project điểm vào 2 vector.
        /// </summary>
        private static CurveLoop BoundingRectLoop(IEnumerable<XYZ> points, Plane plane, double gapFeet)
        {
            // Project mỗi điểm lên 2 basis vector (XVec, YVec) của plane, tính AABB trong plane.
            XYZ P(double u, double v) => plane.Origin + plane.XVec * u + plane.YVec * v;

            double minX = double.MaxValue, maxX = double.MinValue;
            double minY = double.MaxValue, maxY = double.MinValue;
            foreach (XYZ p in points)
            {
                XYZ rel = p - plane.Origin;
                double u = rel.DotProduct(plane.XVec);
                double v = rel.DotProduct(plane.YVec);
                if (u < minX) minX = u;
                if (u > maxX) maxX = u;
                if (v < minY) minY = v;
                if (v > maxY) maxY = v;
            }
            if (minX > maxX) return null;

            minX -= gapFeet; maxX += gapFeet;
            minY -= gapFeet; maxY += gapFeet;

            if (maxX - minX < 1e-6 || maxY - minY < 1e-6) return null;

            var loop = new CurveLoop();
            loop.Append(Line.CreateBound(P(minX, minY), P(maxX, minY)));
            loop.Append(Line.CreateBound(P(maxX, minY), P(maxX, maxY)));
            loop.Append(Line.CreateBound(P(maxX, maxY), P(minX, maxY)));
            loop.Append(Line.CreateBound(P(minX, maxY), P(minX, minY)));
            return loop;
        }

        /// <summary>
        /// Computes signed area with the shoelace formula over the tessellated points in XVec/YVec
        /// plane coordinates, wrapping from the last point to the first; repeated consecutive
        /// points add zero. For example, the square (0,0),(1,0),(1,1),(0,1) gives terms 0, 1, 1, 0,
        /// for a sum of 2 and an area of 1. Clockwise order gives −1, so callers take the absolute
        /// value.
        /// </summary>
        private static double LoopArea(CurveLoop loop, Plane plane)
        {
            var pts = new List<(double u, double v)>();
            foreach (XYZ p in LoopPoints(loop))
            {
                XYZ rel = p - plane.Origin;
                pts.Add((rel.DotProduct(plane.XVec), rel.DotProduct(plane.YVec)));
            }
            double area = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                (double x1, double y1) = pts[i];
                (double x2, double y2) = pts[(i + 1) % pts.Count];
                area += x1 * y2 - x2 * y1;
            }
            return area / 2.0;
        }

        #endregion
    }
}

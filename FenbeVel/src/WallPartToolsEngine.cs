/*
 * Turns a request into either a read-only preview or a change to the Revit model: Create Parts on
 * a wall, floor or ceiling host, or Divide Parts along a grid or tile plan laid over a picked Part
 * face. Execute validates the document and request and then routes to Create or PlanOrDivide.
 * Those two build the result and call Mutate, which wraps every model change in one transaction
 * inside a transaction group so it lands as a single undo step. Every failure surfaces as an
 * exception that Execute turns into a failed or rolled-back result. The face geometry is flattened
 * into millimetre U/V loops for AQPartDivisionPlanner. The returned cuts are then mapped back
 * either to model lines (planar faces) or to reference planes (vertical cylindrical faces).
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace FenbeVel
{
    /// <summary>
    /// Internal mutation engine for Wall Part Tools. No UI lives here.
    /// </summary>
    public static class WallPartToolsEngine
    {
        /// <summary>
        /// Permission key passed to AObveTix.IsAllowed, both in Execute before any work and again
        /// in Mutate just before the transaction group opens.
        /// </summary>
        public const string ToolId = "WallPartTools";

        /// <summary>
        /// Forces a preview on a copy so the caller's request keeps its own PreviewOnly and
        /// Operation values; the path through Execute is otherwise identical, so validation and
        /// planning match a real run.
        /// </summary>
        public static WallPartToolsResult Analyze(Document doc, WallPartToolsRequest request)
        {
            // Copy gives back a blank request for null; Execute then rejects it on the document
            // GUID check.
            var copy = Copy(request); copy.PreviewOnly = true; copy.Operation = "Analyze";
            return Execute(doc, copy);
        }

        /// <summary>
        /// Never throws to the caller: every failure becomes Success false with a type-prefixed
        /// Message, and ElapsedMs is filled on both paths.
        /// </summary>
        public static WallPartToolsResult Execute(Document doc, WallPartToolsRequest request)
        {
            var timer = Stopwatch.StartNew();
            // Status starts as "Invalid" and only leaves that value when a branch sets it, so an
            // early validation exception ends as "Failed".
            var result = new WallPartToolsResult { Operation = request?.Operation ?? string.Empty, Status = "Invalid" };
            try
            {
                if (doc == null || !doc.IsValidObject || request == null) throw new InvalidOperationException("Document hoặc request không hợp lệ.");
                // Works on a private copy because BuildPlan writes OffsetUmm and OffsetVmm back
                // into the request when an origin point is given; the caller's object stays
                // unchanged.
                request = Copy(request);
                if (doc.IsFamilyDocument) throw new InvalidOperationException("Wall Part Tools chỉ chạy trong project.");
                // The request must name the same document it was built for, compared
                // case-insensitively against the CreationGUID string.
                if (!string.Equals(request.ExpectedDocumentCreationGuid, doc.CreationGUID.ToString(), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Document không khớp request.");
                // Only a non-preview, non-Analyze request changes the model; the read-only,
                // open-transaction and permission checks apply only then.
                bool mutates = !request.PreviewOnly && request.Operation != "Analyze";
                if (mutates && doc.IsReadOnly) throw new InvalidOperationException("Document chỉ đọc; chưa thay đổi model.");
                // IsModifiable means a transaction is already open, and Mutate must start its own
                // group and transaction, so the call is refused before anything is touched.
                if (mutates && doc.IsModifiable) throw new InvalidOperationException("Engine tự quản Transaction; không mở Transaction bên ngoài.");
                if (mutates && !AObveTix.IsAllowed(ToolId)) throw new InvalidOperationException("Không có quyền Wall Part Tools; chưa thay đổi model.");
                // Any operation other than "CreateParts" goes to the divide path, including
                // "Analyze".
                if (request.Operation == "CreateParts") Create(doc, request, result);
                else PlanOrDivide(doc, request, result);
            }
            catch (Exception exception)
            {
                result.Success = false;
                // Mutate sets "RolledBack" before rethrowing; that status is kept so the caller
                // can tell a rolled-back change from a failure before any model change.
                result.Status = result.Status == "RolledBack" ? result.Status : "Failed";
                // An empty exception message falls back to the exception type name alone;
                // otherwise the message reads "TypeName: message".
                result.Message = string.IsNullOrWhiteSpace(exception.Message) ? exception.GetType().Name : $"{exception.GetType().Name}: {exception.Message}";
                AQLogger.ErrorSilent("WallPartTools failed", exception);
            }
            result.ElapsedMs = timer.ElapsedMilliseconds;
            return result;
        }

        /// <summary>
        /// Reports existing parts without change, previews, or creates parts for one host resolved
        /// by UniqueId.
        /// </summary>
        private static void Create(Document doc, WallPartToolsRequest request, WallPartToolsResult result)
        {
            var host = Resolve(doc, request.HostUniqueId);
            if (!SupportedHost(host)) throw new InvalidOperationException("Host phải là Wall, Floor hoặc Ceiling trong project hiện tại.");
            result.SourceLabel = Label(host); result.OriginalCategory = host.Category.BuiltInCategory.ToString();
            // A host that already has parts is a successful no-op that lists those parts, so
            // repeated clicks never add a second set.
            if (PartUtils.HasAssociatedParts(doc, host.Id))
            {
                result.Status = "AlreadyHasParts"; result.Success = true;
                result.Message = "Host đã có Parts. Chọn mặt của Part/lớp cần chia; không tạo thêm.";
                result.Parts = DescribeParts(doc, PartUtils.GetAssociatedParts(doc, host.Id, false, true));
                return;
            }
            // The preview exits before the Revit validity check, so a preview can succeed for a
            // host that Create Parts would later refuse.
            if (request.PreviewOnly)
            {
                result.Status = "Preview"; result.Success = true; result.TransactionStatus = "Preview";
                result.Message = "Host chưa có Parts. Create Parts sẽ tạo Part theo cấu tạo host, có thể gồm nhiều lớp. Chưa thay đổi model."; return;
            }
            if (!PartUtils.AreElementsValidForCreateParts(doc, new[] { host.Id })) throw new InvalidOperationException("Revit không cho tạo Parts từ host này.");
            Mutate(doc, result, () =>
            {
                PartUtils.CreateParts(doc, new[] { host.Id });
                // Regenerate is needed before querying, or the freshly created parts may not be
                // returned yet.
                doc.Regenerate();
                var ids = PartUtils.GetAssociatedParts(doc, host.Id, false, true);
                // An empty result throws inside the transaction, so Mutate rolls the creation
                // back.
                if (ids == null || ids.Count == 0) throw new InvalidOperationException("Revit không trả về Part sau Create Parts.");
                result.NewPartCount = ids.Count; result.ResultPartIds = ids.Select(id => id.Value).ToArray();
                result.Parts = DescribeParts(doc, ids); result.Status = "Created";
            });
            // Success is set only after Mutate returns normally, because "Created" is assigned
            // inside the committed action.
            if (result.Status == "Created") { result.Success = true; result.Message = $"Đã tạo {result.NewPartCount} Part. Chọn đúng mặt Part/lớp cần chia trước khi Divide."; }
        }

        /// <summary>
        /// Resolves the picked face back to a Part, plans cuts in face U/V millimetres, and either
        /// previews them or divides one Part or all Parts of its host.
        /// </summary>
        private static void PlanOrDivide(Document doc, WallPartToolsRequest request, WallPartToolsResult result)
        {
            if (string.IsNullOrWhiteSpace(request.FaceStableReference)) throw new InvalidOperationException("Chưa có mặt Part. Hãy Pick Part Face.");
            // The face arrives as a stable reference string; parsing against this document fails
            // or yields an element elsewhere if the model changed since picking.
            var reference = Reference.ParseFromStableRepresentation(doc, request.FaceStableReference);
            // Faces inside linked files carry a valid LinkedElementId and are rejected, because
            // only local parts can be divided.
            if (reference == null || reference.LinkedElementId != ElementId.InvalidElementId) throw new InvalidOperationException("Mặt không còn tồn tại hoặc thuộc link.");
            var element = doc.GetElement(reference.ElementId);
            if (!(element is Part part)) throw new InvalidOperationException("Mặt đã chọn không thuộc Part. Dùng Create Parts trước nếu host chưa được tách lớp.");
            // PartUniqueId is optional; when given it must match the part that owns the face.
            if (!string.IsNullOrWhiteSpace(request.PartUniqueId) && request.PartUniqueId != part.UniqueId) throw new InvalidOperationException("Part không khớp mặt đã chọn.");
            string unsupported = UnsupportedPartReason(part); if (unsupported != null) throw new InvalidOperationException(unsupported);
            var face = element.GetGeometryObjectFromReference(reference) as Face;
            // Planar and cylindrical faces take different paths below, for planning, sketch plane
            // and cut geometry.
            PlanarFace planar = face as PlanarFace; CylindricalFace cylinder = face as CylindricalFace;
            if (planar == null && cylinder == null) throw new InvalidOperationException("Chỉ hỗ trợ mặt phẳng hoặc mặt trụ đứng của tường cung tròn.");
            result.SourceLabel = Label(part);
            // Uses only the first original category id, cast to BuiltInCategory for its enum name;
            // UnsupportedPartReason has already ensured the list is non-empty.
            result.OriginalCategory = ((BuiltInCategory)part.GetSourceElementOriginalCategoryIds().First().Value).ToString();
            var targets = DivisionTargets(doc, part, request.DivideAllHostParts, result);
            var plan = cylinder != null ? BuildCylinderPlan(cylinder, request, result) : BuildPlan(planar, request, result);
            // Any plan status other than "Ready" is treated as bad parameters, even in preview.
            if (plan.Status != "Ready") throw new InvalidOperationException("Thông số chia không hợp lệ.");
            // Cuts are copied into the result type; on the planar path Curves reads this copy
            // rather than the plan's own cuts.
            result.Cuts = plan.Cuts.Select(cut => new WallPartToolsCut { Axis = cut.Axis, Finite = cut.Finite, StartU = cut.StartU, StartV = cut.StartV, EndU = cut.EndU, EndV = cut.EndV }).ToArray();
            result.CutCount = result.Cuts.Length;
            if (request.PreviewOnly || request.Operation == "Analyze")
            {
                result.Status = "Preview"; result.Success = true; result.TransactionStatus = "Preview";
                // The preview reports line count, not part count, because the number of native
                // parts is only known after Revit divides.
                result.Message = result.CutCount == 0 ? "Không có đường chia bên trong biên. Đổi spacing, số hàng/cột hoặc offset." :
                    request.DivideAllHostParts ? $"Xem trước {result.CutCount} đường cho {targets.Count} Part của host. Đây chưa phải số Part native." : $"Xem trước {result.CutCount} đường. Đây chưa phải số Part native. Mặt chỉ dùng làm hướng; cả Part đã chọn sẽ bị chia.";
                if (!string.IsNullOrEmpty(result.Warning)) result.Message += " " + result.Warning; return;
            }
            // Zero cuts is a successful no-change outcome, not an error.
            if (result.CutCount == 0) { result.Status = "NoChanges"; result.Success = true; result.Message = "Không có đường chia; model không đổi."; return; }
            // Caps the work at 4000 cuts before any transaction opens.
            if (result.CutCount > 4000) throw new InvalidOperationException($"Quá {4000} đường chia. Tăng spacing, tăng kích thước viên hoặc giảm số hàng/cột.");
            // Checks the whole target set at once; in all-parts mode DivisionTargets has already
            // dropped parts that fail this check one by one.
            if (!PartUtils.ArePartsValidForDivide(doc, targets.Select(item => item.Id).ToList())) throw new InvalidOperationException(targets.Count == 1 ? "Part này không chia được. Nó có thể đã được chia, bị loại hoặc đã đạt giới hạn lịch sử Part của Revit." : "Không chia được toàn bộ Part của host. Có Part đã được chia hoặc đã đạt giới hạn Part của Revit.");
            if (!AQWallPartPolicy.IsValidGapMm(request.GapMm)) throw new InvalidOperationException("Gap phải từ 0 mm trở lên.");
            if (!string.IsNullOrWhiteSpace(request.ProfileUniqueId) && !ValidProfile(doc, request.ProfileUniqueId)) throw new InvalidOperationException("Division Profile không dùng được. Hãy chọn None hoặc một profile Revit chấp nhận.");
            // Everything inside this action runs in one transaction; any throw rolls back the new
            // reference planes, sketch plane and division together.
            Mutate(doc, result, () =>
            {
                // The volume before the cut is measured inside the transaction but before
                // DivideParts, giving the baseline for the check below.
                double originalVolume = targets.Sum(VolumeMm3);
                // A cylinder is cut by reference planes, so its sketch plane is a horizontal plane
                // through the cylinder origin; a planar face uses its own plane.
                var sketchPlane = SketchPlane.Create(doc, cylinder != null ? Plane.CreateByNormalAndOrigin(XYZ.BasisZ, cylinder.Origin) : Plane.CreateByNormalAndOrigin(planar.FaceNormal.Normalize(), planar.Origin));
                // Exactly one of curves or helpers is filled: planar faces give sketch lines and
                // cylinders give reference plane ids.
                var curves = cylinder != null ? new List<Curve>() : Curves(doc, planar, request, result.Cuts, plan.Boundary);
                var helpers = cylinder != null ? CylinderReferences(doc, cylinder, result.Cuts) : new List<ElementId>();
                // Reached only when every planar cut was shorter than the short-curve tolerance,
                // since CylinderReferences throws or returns a plane for each distinct cut.
                if (curves.Count == 0 && helpers.Count == 0) throw new InvalidOperationException("Đường chia ngắn hơn tolerance của Revit; model không đổi.");
                // Records every part id present before the division so NewParts can tell the
                // children apart from earlier ones.
                var beforeIds = new HashSet<long>(targets.SelectMany(item => PartUtils.GetAssociatedParts(doc, item.Id, true, true)).Select(id => id.Value));
                var maker = PartUtils.DivideParts(doc, targets.Select(item => item.Id).ToList(), helpers, curves, sketchPlane.Id);
                if (maker == null) throw new InvalidOperationException("Revit không tạo PartMaker; đã huỷ thao tác.");
                doc.Regenerate();
                // Different targets of one host can return overlapping children through the
                // NewParts fallback, so parts are deduplicated by id.
                var parts = targets.SelectMany(item => NewParts(doc, item.Id, beforeIds)).GroupBy(item => item.Id.Value).Select(group => group.First()).ToList();
                if (parts.Count == 0) throw new InvalidOperationException("Không đọc được Part con sau khi chia; đã huỷ thao tác.");
                // Gap and profile are set on the PartMaker after the first regeneration, and a
                // second regeneration applies them before volumes are read.
                ApplyJoint(doc, maker, request);
                doc.Regenerate();
                // Parts made invalid by the joint change are skipped, so the after-volume sums
                // only living parts.
                double after = parts.Where(item => item.IsValidObject).Sum(VolumeMm3);
                result.VolumeBeforeMm3 = originalVolume; result.VolumeAfterMm3 = after;
                result.VolumeErrorMm3 = Math.Abs(after - originalVolume);
                // A gap or a profile removes material on purpose, so the policy is told the volume
                // is expected to change.
                bool changedVolume = request.GapMm > 0 || !string.IsNullOrWhiteSpace(request.ProfileUniqueId);
                // A volume outside the policy's tolerance throws here, rolling back the whole
                // division.
                if (!AQWallPartPolicy.VolumeAcceptable(originalVolume, after, changedVolume, 1, .001))
                    throw new InvalidOperationException($"Thể tích sau chia lệch {result.VolumeErrorMm3:0.###} mm³; đã huỷ thao tác.");
                result.PartMakerId = maker.Id.Value; result.NewPartCount = parts.Count;
                result.ResultPartIds = parts.Select(item => item.Id.Value).ToArray();
                result.ResultPartUniqueIds = parts.Select(item => item.UniqueId).ToArray();
                // Every new part takes the source's original category name from the result instead
                // of reading its own category.
                result.Parts = parts.Select(item => new WallPartToolsPartInfo { ElementId = item.Id.Value, UniqueId = item.UniqueId, Category = result.OriginalCategory, Status = "Divided", VolumeMm3 = VolumeMm3(item), Reason = "Part lá sau Divide." }).ToArray();
                result.Status = "Divided";
            });
            if (result.Status == "Divided")
            {
                result.Success = true;
                // With a gap the volume difference is reported as a reduction; without one it is
                // reported as an error.
                result.Message = request.GapMm > 0 ? $"Đã chia {targets.Count} Part nguồn thành {result.NewPartCount} Part, khe {request.GapMm:0.###} mm. Thể tích giảm {result.VolumeErrorMm3:0.###} mm³." : $"Đã chia {targets.Count} Part nguồn thành {result.NewPartCount} Part. Sai lệch thể tích {result.VolumeErrorMm3:0.###} mm³.";
                if (!string.IsNullOrEmpty(result.Warning)) result.Message += " " + result.Warning;
            }
        }


        /// <summary>
        /// Returns just the picked part, or every dividable part of its single local host, always
        /// including the picked one.
        /// </summary>
        private static List<Part> DivisionTargets(Document doc, Part picked, bool all, WallPartToolsResult result)
        {
            if (!all) return new List<Part> { picked };
            var hostIds = new List<ElementId>();
            foreach (var source in picked.GetSourceElementIds())
            {
                // Collects distinct host ids from local sources only; a part merged from several
                // hosts yields more than one id and is rejected below.
                if (source.LinkInstanceId == ElementId.InvalidElementId && source.HostElementId != ElementId.InvalidElementId && !hostIds.Contains(source.HostElementId))
                    hostIds.Add(source.HostElementId);
            }
            if (hostIds.Count != 1) throw new InvalidOperationException("Part không thuộc một Wall, Floor hoặc Ceiling duy nhất.");
            // These are the host's associated parts; AQWallPartPolicy.DivisionTargetIds then
            // chooses from them, with the picked id, the ids to try.
            long[] allParts = PartUtils.GetAssociatedParts(doc, hostIds[0], false, true).Select(id => id.Value).ToArray();
            var targets = new List<Part>();
            var skipped = 0;
            foreach (var id in AQWallPartPolicy.DivisionTargetIds(picked.Id.Value, allParts, true))
            {
                // Each candidate must still be a Part, come from a supported category and pass
                // Revit's divide check alone; a failure is counted, not thrown.
                if (!(doc.GetElement(new ElementId(id)) is Part item) || UnsupportedPartReason(item) != null ||
                    !PartUtils.ArePartsValidForDivide(doc, new[] { item.Id })) { skipped++; continue; }
                targets.Add(item);
            }
            // If the picked part itself was skipped, the whole request fails rather than dividing
            // only its neighbours.
            if (!targets.Any(item => item.Id == picked.Id)) throw new InvalidOperationException("Part đã pick không chia được cùng các Part khác của host.");
            // Skipped parts do not stop the division; the count becomes a warning that the divide
            // message appends.
            if (skipped > 0) result.Warning = $"Bỏ {skipped} Part đã chia hoặc không hợp lệ.";
            return targets;
        }

        /// <summary>
        /// Sets the division gap and profile on the PartMaker; it does nothing when neither is
        /// asked for.
        /// </summary>
        private static void ApplyJoint(Document doc, PartMaker maker, WallPartToolsRequest request)
        {
            if (request.GapMm <= 0 && string.IsNullOrWhiteSpace(request.ProfileUniqueId)) return;
            var method = PartUtils.GetPartMakerMethodToDivideVolumeFW(maker);
            if (method == null) throw new InvalidOperationException("Revit không mở được Gap hoặc Division Profile.");
            // The gap is entered in millimetres and converted to Revit internal units; a zero or
            // negative gap leaves the Revit default.
            if (request.GapMm > 0) method.DivisionGap = UnitUtils.ConvertToInternalUnits(request.GapMm, UnitTypeId.Millimeters);
            // ValidProfile has already confirmed this UniqueId is a Family, so GetElement is
            // expected to resolve here.
            if (!string.IsNullOrWhiteSpace(request.ProfileUniqueId)) method.ProfileType = doc.GetElement(request.ProfileUniqueId).Id;
        }

        private static bool ValidProfile(Document doc, string uniqueId)
        {
            // True only for a Family element that Revit accepts as a division profile; any other
            // element type fails.
            return doc.GetElement(uniqueId) is Family family && PartMakerMethodToDivideVolumes.CanBeDivisionProfile(family.Id, doc);
        }


        /// <summary>
        /// Failure handler for the engine's transaction: warnings are removed so commit goes on
        /// quietly, and any error rolls it back.
        /// </summary>
        private sealed class WarningOnlyFailures : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
            {
                foreach (FailureMessageAccessor failure in accessor.GetFailureMessages())
                {
                    // Warnings are deleted one by one; the first non-warning ends the loop and
                    // asks Revit to roll back, so later messages are not visited.
                    if (failure.GetSeverity() == FailureSeverity.Warning) accessor.DeleteWarning(failure);
                    else return FailureProcessingResult.ProceedWithRollBack;
                }
                return FailureProcessingResult.Continue;
            }
        }

        /// <summary>
        /// Runs the action inside one Transaction inside one TransactionGroup, then assimilates the
        /// group into a single undo entry.
        /// </summary>
        private static void Mutate(Document doc, WallPartToolsResult result, Action action)
        {
            // Permission is checked again at the last moment, just before the group opens.
            if (!AObveTix.IsAllowed(ToolId)) throw new InvalidOperationException("Quyền Wall Part Tools đã bị thu hồi; chưa thay đổi model.");
            using (var group = new TransactionGroup(doc, "FenbeVel - Wall Part Tools"))
            {
                if (group.Start() != TransactionStatus.Started) throw new InvalidOperationException("Không mở được TransactionGroup.");
                try
                {
                    using (var transaction = new Transaction(doc, "FenbeVel - Wall Part Tools"))
                    {
                        if (transaction.Start() != TransactionStatus.Started) throw new InvalidOperationException("Không mở được Transaction.");
                        // Installs the warning filter and clears failures after rollback, so a
                        // failing action leaves no pending failure messages.
                        var options = transaction.GetFailureHandlingOptions(); options.SetFailuresPreprocessor(new WarningOnlyFailures()); options.SetClearAfterRollback(true); transaction.SetFailureHandlingOptions(options);
                        action();
                        // A commit that the preprocessor turned into a rollback returns a
                        // non-Committed status and throws into the group rollback below.
                        if (transaction.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Transaction không commit.");
                        result.TransactionStatus = transaction.GetStatus().ToString();
                    }
                    // Assimilate merges the inner transaction into one undo step named after the
                    // group.
                    if (group.Assimilate() != TransactionStatus.Committed) throw new InvalidOperationException("Không gộp được Undo.");
                }
                catch { if (group.HasStarted() && !group.HasEnded()) group.RollBack(); result.Status = "RolledBack"; result.TransactionStatus = "RolledBack"; throw; }
            }
        }

        /// <summary>
        /// Flattens a planar face into millimetre loops on an orthonormal frame and asks the
        /// planner for cuts.
        /// </summary>
        private static AQPartDivisionPlan BuildPlan(PlanarFace face, WallPartToolsRequest request, WallPartToolsResult result)
        {
            var normal = face.FaceNormal.Normalize(); var axisU = ReferenceAxis(face, normal, request.ReferenceDirection, result);
            // axisV is built from axisU and the normal, then axisU is rebuilt from them, so the
            // frame is orthonormal even when the chosen reference axis was not.
            var axisV = axisU.CrossProduct(normal).Normalize(); axisU = normal.CrossProduct(axisV).Normalize();
            var origin = face.Origin; double extraU = request.OffsetUmm, extraV = request.OffsetVmm;
            if (request.HasOriginPoint)
            {
                // The clicked origin is moved into face coordinates and added to the user offsets;
                // for example 1 ft along axisV with OffsetUmm 50 gives 354.8 mm.
                var clicked = new XYZ(request.OriginX, request.OriginY, request.OriginZ) - origin;
                // Planner U is measured along axisV and planner V along axisU; Curves and OnPlane
                // use the same swap to map cuts back.
                request.OffsetUmm = clicked.DotProduct(axisV) * 304.8 + extraU; request.OffsetVmm = clicked.DotProduct(axisU) * 304.8 + extraV;
            }
            result.OriginU = request.OffsetUmm; result.OriginV = request.OffsetVmm;
            var loops = new List<List<AQPartPoint2>>();
            bool curved = false;
            // Each edge loop is tessellated into points in millimetres (feet × 304.8), dropping a
            // point that lies within 0.05 mm of the previous one in both U and V.
            foreach (var loop in face.GetEdgesAsCurveLoops())
            {
                var points = new List<AQPartPoint2>();
                foreach (Curve curve in loop)
                {
                    // Any edge that is not a line marks the boundary as approximate, which only
                    // adds a warning.
                    if (!(curve is Line)) curved = true;
                    foreach (var source in curve.Tessellate())
                    {
                        var p = source - origin; var next = new AQPartPoint2(p.DotProduct(axisV) * 304.8, p.DotProduct(axisU) * 304.8);
                        if (points.Count == 0 || Math.Abs(points[points.Count - 1].U - next.U) > .05 || Math.Abs(points[points.Count - 1].V - next.V) > .05) points.Add(next);
                    }
                }
                // Loops with fewer than three points after thinning cannot bound an area and are
                // dropped.
                if (points.Count >= 3) loops.Add(points);
            }
            if (loops.Count == 0) throw new InvalidOperationException("Không đọc được biên mặt.");
            if (curved) result.Warning = "Biên có cạnh cong; đường chia là đường thẳng trong mặt phẳng và được cắt theo biên xấp xỉ.";
            // The loop with the largest absolute area is taken as the outer boundary and the rest
            // become holes.
            int outer = 0; double bestArea = Math.Abs(Area(loops[0]));
            for (int i = 1; i < loops.Count; i++) { double value = Math.Abs(Area(loops[i])); if (value > bestArea) { bestArea = value; outer = i; } }
            var u = new List<double>(); var v = new List<double>(); var ends = new List<int>();
            // LoopEnds holds cumulative end indices into the flat U/V arrays; loops of 4 and 3
            // points give [4, 7].
            foreach (var loop in loops) { foreach (var p in loop) { u.Add(p.U); v.Add(p.V); } ends.Add(u.Count); }
            result.LoopU = u.ToArray(); result.LoopV = v.ToArray(); result.LoopEnds = ends.ToArray();
            return AQPartDivisionPlanner.Plan(new AQPartDivisionPlanRequest { Outer = loops[outer].ToArray(), Holes = loops.Where((_, index) => index != outer).Select(loop => loop.ToArray()).ToArray(),
                EnableU = request.EnableU, EnableV = request.EnableV, DistributionU = request.DistributionU, DistributionV = request.DistributionV, SpacingUmm = request.SpacingUmm, SpacingVmm = request.SpacingVmm,
                Columns = request.Columns, Rows = request.Rows, OffsetUmm = request.OffsetUmm, OffsetVmm = request.OffsetVmm, RotationDeg = request.RotationDeg,
                Pattern = request.Pattern, TileLengthMm = request.TileLengthMm, TileHeightMm = request.TileHeightMm, BondOffsetMm = request.BondOffsetMm, AngleDeg = request.AngleDeg });
        }

        /// <summary>
        /// Turns planned cuts back into model lines on the face plane, rebuilding the same frame as
        /// BuildPlan so coordinates match.
        /// </summary>
        private static List<Curve> Curves(Document doc, PlanarFace face, WallPartToolsRequest request, WallPartToolsCut[] cuts, AQPartPoint2[] boundary)
        {
            // Passing null as the result keeps the degenerate-axis warning from being written a
            // second time.
            var normal = face.FaceNormal.Normalize(); var axisU = ReferenceAxis(face, normal, request.ReferenceDirection, null);
            var axisV = axisU.CrossProduct(normal).Normalize(); axisU = normal.CrossProduct(axisV).Normalize();
            var curves = new List<Curve>(); double shortTolerance = doc.Application.ShortCurveTolerance;
            foreach (var cut in cuts)
            {
                var planned = new AQPartDivisionCut { Axis = cut.Axis, Finite = cut.Finite, StartU = cut.StartU, StartV = cut.StartV, EndU = cut.EndU, EndV = cut.EndV };
                // Finite cuts are extended to the boundary end and infinite ones lengthened for
                // division, both through the planner, before conversion to feet.
                var extended = cut.Finite ? AQPartDivisionPlanner.ExtendBoundaryEnd(planned, boundary, 304.8) : AQPartDivisionPlanner.ExtendForDivision(planned, 304.8);
                var start = OnPlane(face, extended.StartU, extended.StartV, axisV, axisU);
                var end = OnPlane(face, extended.EndU, extended.EndV, axisV, axisU);
                // Segments no longer than the application's short-curve tolerance are dropped,
                // because Revit cannot build them.
                if (start.DistanceTo(end) > shortTolerance) curves.Add(Line.CreateBound(start, end));
            }
            return curves;
        }

        /// <summary>
        /// Maps millimetre coordinates to a model point by adding the two axes scaled from mm to
        /// feet to the face origin.
        /// </summary>
        private static XYZ OnPlane(PlanarFace face, double uMm, double vMm, XYZ axisU, XYZ axisV)
        {
            XYZ raw = face.Origin + axisU * (uMm / 304.8) + axisV * (vMm / 304.8);
            var delta = raw - face.Origin;
            // Removes any part of the offset along the face normal, so the point lies on the face
            // plane even if the axes are slightly off-plane.
            return face.Origin + delta - face.FaceNormal.Normalize() * delta.DotProduct(face.FaceNormal.Normalize());
        }

        /// <summary>
        /// Picks the in-face axis for the frame from the face's own U or V vectors or the world
        /// axes, with Face U as the default for any other string.
        /// </summary>
        private static XYZ ReferenceAxis(PlanarFace face, XYZ normal, string direction, WallPartToolsResult result)
        {
            XYZ axis = face.XVector.Normalize();
            if (direction == "Face V") axis = face.YVector.Normalize();
            else if (direction == "World Horizontal") axis = normal.CrossProduct(XYZ.BasisZ);
            else if (direction == "World Vertical") axis = XYZ.BasisZ - normal.DotProduct(XYZ.BasisZ) * normal;
            // A near-zero axis falls back to the face X vector, with a warning only when a result
            // is passed in.
            if (axis.GetLength() < 1e-6) { if (result != null) result.Warning = "Hướng tham chiếu bị suy biến trên mặt này; đã dùng Face U."; axis = face.XVector; }
            return axis.Normalize();
        }

        /// <summary>
        /// Unrolls a vertical cylindrical face into arc length (U) and height (V) in millimetres so
        /// the same grid planner applies.
        /// </summary>
        private static AQPartDivisionPlan BuildCylinderPlan(CylindricalFace face, WallPartToolsRequest request, WallPartToolsResult result)
        {
            // The cylinder axis must be within a tiny tolerance of world Z, either direction.
            if (Math.Abs(face.Axis.Normalize().DotProduct(XYZ.BasisZ)) < 0.999999) throw new InvalidOperationException("Chỉ hỗ trợ mặt trụ có trục đứng; chưa hỗ trợ tường nghiêng hoặc cong hai phương.");
            // Only an unrotated Grid is accepted, because the cylindrical cuts are vertical and
            // horizontal planes.
            if (request.Pattern != "Grid" || Math.Abs(request.RotationDeg) > .001) throw new InvalidOperationException("Mặt trụ đứng hiện hỗ trợ Grid không xoay. Mẫu mạch chéo cần mặt cắt không phẳng, không được thay bằng dây cung.");
            // refU, the middle of the face's angular parameter range, is the centre for unwrapping
            // angles into one continuous span.
            double radius = face.get_Radius(0).GetLength(); var boxUv = face.GetBoundingBox(); double refU = (boxUv.Min.U + boxUv.Max.U) * .5;
            var loops = new List<List<AQPartPoint2>>();
            foreach (var loop in face.GetEdgesAsCurveLoops())
            {
                var points = new List<AQPartPoint2>();
                foreach (Curve curve in loop) foreach (var source in curve.Tessellate())
                {
                    var projection = face.Project(source); if (projection == null) throw new InvalidOperationException("Không chiếu được biên mặt trụ.");
                    // Each angle is shifted by 2π until it lies within π of refU; with refU 0.1, a
                    // raw 6.2 becomes about -0.083, so points stay together across the seam.
                    double u = projection.UVPoint.U; while (u - refU > Math.PI) u -= Math.PI * 2; while (u - refU < -Math.PI) u += Math.PI * 2;
                    // Arc length is angle × radius in mm; a radius of 10 ft at 0.5 rad gives 1524
                    // mm, and V is the height above the cylinder origin.
                    var p = new AQPartPoint2(u * radius * 304.8, (source.Z - face.Origin.Z) * 304.8);
                    // Points whose summed U and V distance to the previous one is 0.001 mm or less
                    // are skipped as duplicates.
                    if (points.Count == 0 || Math.Abs(points.Last().U - p.U) + Math.Abs(points.Last().V - p.V) > .001) points.Add(p);
                }
                // A closing point equal to the first is removed, so the loop is not stored closed.
                if (points.Count > 1 && Math.Abs(points[0].U - points.Last().U) + Math.Abs(points[0].V - points.Last().V) <= .001) points.RemoveAt(points.Count - 1);
                if (points.Count >= 3) loops.Add(points);
            }
            if (loops.Count == 0) throw new InvalidOperationException("Không đọc được biên mặt trụ.");
            int outer = Enumerable.Range(0, loops.Count).OrderByDescending(i => Math.Abs(Area(loops[i]))).First();
            double offsetU = request.OffsetUmm, offsetV = request.OffsetVmm;
            if (request.HasOriginPoint)
            {
                // The origin click is projected onto the cylinder and unwrapped with the same rule
                // as the boundary before being added to the offsets.
                var projection = face.Project(new XYZ(request.OriginX, request.OriginY, request.OriginZ)); if (projection == null) throw new InvalidOperationException("Điểm gốc không chiếu được lên mặt trụ.");
                double refClick = projection.UVPoint.U;
                while (refClick - refU > Math.PI) refClick -= Math.PI * 2;
                while (refClick - refU < -Math.PI) refClick += Math.PI * 2;
                offsetU += refClick * radius * 304.8; offsetV += (projection.XYZPoint.Z - face.Origin.Z) * 304.8;
            }
            result.OriginU = offsetU; result.OriginV = offsetV;
            // This fixed note replaces any earlier warning in the result.
            result.Warning = "Mặt trụ: U đo chiều dài cung, V theo cao độ. Các lớp dùng chung góc cắt; Reference Direction không đổi hệ cung/cao độ.";
            result.LoopU = loops.SelectMany(l => l.Select(p => p.U)).ToArray(); result.LoopV = loops.SelectMany(l => l.Select(p => p.V)).ToArray();
            // count runs through the lambda, so LoopEnds becomes the cumulative ends, the same
            // layout BuildPlan produces.
            int count = 0; result.LoopEnds = loops.Select(l => count += l.Count).ToArray();
            return AQPartDivisionPlanner.Plan(new AQPartDivisionPlanRequest { Outer = loops[outer].ToArray(), Holes = loops.Where((_, i) => i != outer).Select(l => l.ToArray()).ToArray(),
                EnableU = request.EnableU, EnableV = request.EnableV, DistributionU = request.DistributionU, DistributionV = request.DistributionV, SpacingUmm = request.SpacingUmm, SpacingVmm = request.SpacingVmm,
                Columns = request.Columns, Rows = request.Rows, OffsetUmm = offsetU, OffsetVmm = offsetV });
        }

        /// <summary>
        /// Creates one reference plane per distinct cut: vertical planes through the cylinder axis
        /// for U cuts and horizontal planes for V cuts.
        /// </summary>
        private static List<ElementId> CylinderReferences(Document doc, CylindricalFace face, WallPartToolsCut[] cuts)
        {
            // NewReferencePlane2 takes a view, so the first non-template floor plan found is used;
            // with none, nothing is created.
            var plan = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().FirstOrDefault(v => !v.IsTemplate && v.ViewType == ViewType.FloorPlan);
            if (plan == null) throw new InvalidOperationException("Cần một Floor Plan để dựng mặt phẳng chia tường cong.");
            double radius = face.get_Radius(0).GetLength(); var boxUv = face.GetBoundingBox();
            var ids = new List<ElementId>(); var seen = new HashSet<string>();
            foreach (var cut in cuts)
            {
                // Cuts are keyed by axis and position rounded to 0.001 mm, so repeated segments of
                // one grid line make only one plane.
                double value = cut.Axis == "U" ? cut.StartU : cut.StartV; string key = cut.Axis + ":" + Math.Round(value, 3);
                if (!seen.Add(key)) continue;
                XYZ origin, heightVector, radialVector;
                if (cut.Axis == "U")
                {
                    // The arc length goes back to an angle by dividing by radius × 304.8; the
                    // point is taken at mid-height of the face's parameter box.
                    var projected = face.Evaluate(new UV(value / (radius * 304.8), (boxUv.Min.V + boxUv.Max.V) * .5));
                    var radial = new XYZ(projected.X - face.Origin.X, projected.Y - face.Origin.Y, 0).Normalize();
                    // The plane is spanned by world Z and the horizontal radial direction through
                    // the axis, so it cuts the wall along a radius.
                    origin = new XYZ(face.Origin.X, face.Origin.Y, projected.Z); heightVector = origin + XYZ.BasisZ * 10; radialVector = origin + radial * 10;
                }
                else
                {
                    // For V cuts the plane is horizontal at the cut height above the cylinder
                    // origin.
                    origin = new XYZ(face.Origin.X, face.Origin.Y, face.Origin.Z + value / 304.8); heightVector = origin + XYZ.BasisX * 10; radialVector = origin + XYZ.BasisY * 10;
                }
                // Each plane gets a name with a new GUID suffix, so names never collide with
                // earlier runs.
                var plane = doc.Create.NewReferencePlane2(origin, heightVector, radialVector, plan); plane.Name = "FenbeVel Wall Part " + Guid.NewGuid().ToString("N");
                ids.Add(plane.Id);
            }
            return ids;
        }

        /// <summary>
        /// Finds the parts created from one source by excluding every id recorded before the
        /// division.
        /// </summary>
        private static List<Part> NewParts(Document doc, ElementId sourceId, HashSet<long> before)
        {
            var parts = PartUtils.GetAssociatedParts(doc, sourceId, true, true).Where(id => !before.Contains(id.Value)).Select(id => doc.GetElement(id) as Part).Where(item => item != null).ToList();
            if (parts.Count > 0) return parts;
            // If the associated-parts query returns no new ids, falls back to scanning every Part
            // whose source host is this id.
            return new FilteredElementCollector(doc).OfClass(typeof(Part)).WhereElementIsNotElementType().Cast<Part>()
                .Where(item => !before.Contains(item.Id.Value) && item.GetSourceElementIds().Any(source => source.HostElementId == sourceId)).ToList();
        }

        /// <summary>
        /// Lists existing parts with the category name and volume each one has now; ids that no
        /// longer resolve are skipped.
        /// </summary>
        private static WallPartToolsPartInfo[] DescribeParts(Document doc, IEnumerable<ElementId> ids)
        {
            return ids.Select(id => doc.GetElement(id)).Where(element => element != null).Select(element => new WallPartToolsPartInfo
            { ElementId = element.Id.Value, UniqueId = element.UniqueId, Category = element.Category?.Name ?? string.Empty, Status = "Existing", VolumeMm3 = VolumeMm3(element), Reason = "Part hiện có của host." }).ToArray();
        }

        /// <summary>
        /// Reads only the largest solid of the element, in cubic millimetres, and gives 0 when
        /// there is none.
        /// </summary>
        private static double VolumeMm3(Element element)
        { var solid = AQGeometryUtils.GetLargestSolid(element); return solid == null ? 0 : UnitUtils.ConvertFromInternalUnits(solid.Volume, UnitTypeId.CubicMillimeters); }

        /// <summary>
        /// Returns a message saying why a part cannot be divided, or null when every original
        /// category is supported and no source comes from a link.
        /// </summary>
        private static string UnsupportedPartReason(Part part)
        {
            var categories = part.GetSourceElementOriginalCategoryIds();
            if (categories == null || categories.Count == 0) return "Không xác định được category gốc của Part.";
            foreach (var id in categories)
            {
                var category = (BuiltInCategory)id.Value;
                // All original categories must pass; one unsupported category rejects the part.
                if (!AQWallPartPolicy.IsSupportedOriginalCategory(category.ToString())) return "Part không có nguồn Wall, Floor hoặc Ceiling.";
            }
            foreach (var source in part.GetSourceElementIds()) if (source.LinkInstanceId != ElementId.InvalidElementId) return "Part từ file link không được chia trong bản này.";
            return null;
        }

        /// <summary>
        /// Accepts a placed element, never a type, whose category name passes the
        /// supported-category policy.
        /// </summary>
        private static bool SupportedHost(Element element) => element != null && !(element is ElementType) && element.Category != null && AQWallPartPolicy.IsSupportedOriginalCategory(element.Category.BuiltInCategory.ToString());
        /// <summary>
        /// A blank UniqueId or an element that no longer exists both give the same not-found
        /// exception.
        /// </summary>
        private static Element Resolve(Document doc, string uniqueId) { var element = string.IsNullOrWhiteSpace(uniqueId) ? null : doc.GetElement(uniqueId); if (element == null) throw new InvalidOperationException("Đối tượng không còn tồn tại."); return element; }
        /// <summary>
        /// Builds "Category | Name | Id n", for example "Walls | W1 | Id 123"; a missing category
        /// leaves its slot empty.
        /// </summary>
        private static string Label(Element element) => $"{element.Category?.Name} | {element.Name} | Id {element.Id.Value}";
        /// <summary>
        /// Shoelace formula, positive for counter-clockwise loops: the unit square
        /// (0,0),(1,0),(1,1),(0,1) sums to 2 and gives area 1; callers take the absolute value.
        /// </summary>
        private static double Area(List<AQPartPoint2> loop) { double total = 0; for (int i = 0; i < loop.Count; i++) { var a = loop[i]; var b = loop[(i + 1) % loop.Count]; total += a.U * b.V - b.U * a.V; } return total * .5; }

        /// <summary>
        /// Field-by-field copy, so a change to the copy cannot reach the caller's request; a new
        /// field must be added here or it is lost.
        /// </summary>
        private static WallPartToolsRequest Copy(WallPartToolsRequest request)
        {
            if (request == null) return new WallPartToolsRequest();
            return new WallPartToolsRequest
            {
                ExpectedDocumentCreationGuid = request.ExpectedDocumentCreationGuid,
                Operation = request.Operation, PreviewOnly = request.PreviewOnly, HostUniqueId = request.HostUniqueId,
                PartUniqueId = request.PartUniqueId, FaceStableReference = request.FaceStableReference,
                EnableU = request.EnableU, EnableV = request.EnableV, DistributionU = request.DistributionU, DistributionV = request.DistributionV,
                ReferenceDirection = request.ReferenceDirection, SpacingUmm = request.SpacingUmm, SpacingVmm = request.SpacingVmm,
                Columns = request.Columns, Rows = request.Rows, RotationDeg = request.RotationDeg, OffsetUmm = request.OffsetUmm, OffsetVmm = request.OffsetVmm,
                Pattern = request.Pattern, TileLengthMm = request.TileLengthMm, TileHeightMm = request.TileHeightMm, BondOffsetMm = request.BondOffsetMm, AngleDeg = request.AngleDeg,
                HasOriginPoint = request.HasOriginPoint, OriginX = request.OriginX, OriginY = request.OriginY, OriginZ = request.OriginZ, GapMm = request.GapMm,
                ProfileUniqueId = request.ProfileUniqueId, DivideAllHostParts = request.DivideAllHostParts
            };
        }
    }
}

/*
 * Analyzes and applies void cuts from family instances to one host element through Revit's
 * InstanceVoidCutUtils. Analyze gathers every element that GetHostRelation ties to the host. It
 * finds them by scanning family instances and, for HostObject hosts, through FindInserts, then
 * classifies each one with Inspect. Execute re-inspects the requested cutters, then either marks
 * Ready rows as Previewed or opens one Transaction in which CutPair tries each pair in its own
 * SubTransaction, checking that host volume drops and that Revit records the cut. FinalizeRows
 * then rereads each cut after commit or rollback, and the result counters are derived from item
 * statuses.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace FenbeVel;

/// <summary>Cắt family gắn trên host bằng cơ chế Revit InstanceVoidCutUtils.</summary>
public static class CutGementryEngine
{
    public const string ToolId = "CutGementry";

    /// <summary>
    /// Never throws: any failure, including an invalid document or host from ResolveHost, leaves
    /// Success false and puts the exception message in Message.
    /// </summary>
    public static CutGementryAnalysis Analyze(Document doc, CutGementryAnalyzeRequest request)
    {
        var analysis = new CutGementryAnalysis();
        try
        {
            var host = ResolveHost(doc, request);
            analysis.HostUniqueId = host.UniqueId;
            analysis.HostLabel = $"{host.Category?.Name} | {host.Name} | Id {host.Id.Value}";
            // This flag only changes the summary message below; the candidate list is still built
            // for inspection when the host cannot be cut.
            analysis.HostCanBeCut = InstanceVoidCutUtils.CanBeCutWithVoid(host);
            // Keyed by UniqueId with ordinal comparison, so an element found by both the instance
            // scan and FindInserts appears only once.
            var candidates = new Dictionary<string, Element>(StringComparer.Ordinal);
            using (var collector = new FilteredElementCollector(doc)
                       .OfClass(typeof(FamilyInstance))
                       .WhereElementIsNotElementType())
            {
                foreach (FamilyInstance candidate in collector)
                {
                    // Every family instance in the document is scanned because a face-based
                    // instance may reference the host only through HostFace rather than Host.
                    if (GetHostRelation(candidate, host) != null)
                    {
                        candidates[candidate.UniqueId] = candidate;
                    }
                }
            }
            if (host is HostObject hostObject)
            {
                // The FindInserts arguments ask for rectangular openings, no shadows, embedded
                // walls and shared embedded inserts; each result must still pass GetHostRelation
                // to be kept.
                foreach (ElementId id in hostObject.FindInserts(true, false, true, true))
                {
                    var hostedElement = doc.GetElement(id);
                    if (hostedElement != null && GetHostRelation(hostedElement, host) != null)
                    {
                        candidates[hostedElement.UniqueId] = hostedElement;
                    }
                }
            }
            // Rows are sorted by category, then family name, then element id, so the list order is
            // stable between runs on the same model.
            analysis.Items = candidates.Values
                .Select(x => Inspect(host, x))
                .OrderBy(x => x.Category)
                .ThenBy(x => x.Family)
                .ThenBy(x => x.ElementId)
                .ToList();
            analysis.Success = true;
            analysis.Message = analysis.HostCanBeCut
                ? $"Tìm thấy {analysis.Items.Count} đối tượng gắn trên host. Chọn family void để cắt."
                : "Host không hỗ trợ cắt bằng family void; danh sách chỉ để kiểm tra.";
        }
        catch (Exception ex)
        {
            analysis.Message = ex.Message;
            AQLogger.ErrorSilent("CutGementry analyze failed", ex);
        }
        return analysis;
    }

    /// <summary>
    /// Returns a result even on failure; ElapsedMs is always set, and the counters read from Items
    /// show how far the run got before an exception stopped it.
    /// </summary>
    public static CutGementryResult Execute(Document doc, CutGementryRequest request)
    {
        var sw = Stopwatch.StartNew();
        // The null-conditional lets a null request still yield a result object; ResolveHost then
        // throws, and its message ends up in the result.
        var result = new CutGementryResult { HostUniqueId = request?.HostUniqueId ?? string.Empty };
        try
        {
            var host = ResolveHost(doc, request);
            if (doc.IsReadOnly)
                throw new InvalidOperationException("Document chỉ đọc; không thể thực hiện Cut.");
            // A modifiable document means a transaction is already open elsewhere; the engine
            // starts its own Transaction below, so it refuses to run inside one.
            if (doc.IsModifiable)
                throw new InvalidOperationException("Engine tự quản Transaction; không mở Transaction bên ngoài.");
            // Duplicate ids are dropped with ordinal comparison, so ["a","a","b"] yields two rows;
            // null or blank ids survive Distinct and become Error rows below.
            var cutterIds = (request.CutterUniqueIds ?? Array.Empty<string>()).Distinct(StringComparer.Ordinal).ToArray();
            if (cutterIds.Length == 0)
                throw new InvalidOperationException("Chưa chọn family void nào.");
            foreach (var uniqueId in cutterIds)
            {
                var cutter = string.IsNullOrWhiteSpace(uniqueId) ? null : doc.GetElement(uniqueId);
                result.Items.Add(cutter != null ? Inspect(host, cutter) : new CutGementryItem
                {
                    UniqueId = uniqueId ?? string.Empty,
                    Status = CutGementryStatus.Error,
                    Reason = "Đối tượng không còn tồn tại."
                });
            }

            // Preview changes no model data: only rows that Inspect rated Ready are relabelled
            // Previewed, and TransactionStatus becomes "Preview".
            if (request.PreviewOnly)
            {
                foreach (var item in result.Items.Where(x => x.Status == CutGementryStatus.Ready))
                {
                    item.Status = CutGementryStatus.Previewed;
                    item.Reason = "Đủ điều kiện thử Cut; chưa thay đổi model hoặc xác nhận hình học giao nhau.";
                }
                result.TransactionStatus = "Preview";
            }
            else
            {
                // The permission check runs before any transaction opens and again before each
                // pair inside the loop, so losing access midway throws and rolls back every pair
                // already cut.
                if (!AObveTix.IsAllowed(ToolId))
                    throw new InvalidOperationException("Không có quyền sử dụng CutGementry; chưa thay đổi model.");
                var executable = result.Items.Where(x => x.Status == CutGementryStatus.Ready).ToList();
                if (executable.Count == 0)
                {
                    result.TransactionStatus = "NoChanges";
                }
                else
                {
                    // Collects Revit failure messages raised during commit; its Message, when
                    // non-empty, replaces the per-row reason in FinalizeRows.
                    var failures = new CutFailures();
                    bool committed;
                    using (var transaction = new Transaction(doc, "FenbeVel - CutGementry"))
                    {
                        if (transaction.Start() != TransactionStatus.Started)
                            throw new InvalidOperationException("Không mở được Transaction CutGementry.");
                        var options = transaction.GetFailureHandlingOptions();
                        options.SetFailuresPreprocessor(failures);
                        options.SetClearAfterRollback(true);
                        transaction.SetFailureHandlingOptions(options);
                        try
                        {
                            foreach (var item in executable)
                            {
                                if (!AObveTix.IsAllowed(ToolId))
                                    throw new InvalidOperationException("Quyền CutGementry đã bị thu hồi.");
                                CutPair(doc, host, item);
                            }
                            // When the preprocessor sees failures it requests rollback, so Commit
                            // returns a status other than Committed and committed stays false
                            // without any exception.
                            committed = transaction.Commit() == TransactionStatus.Committed;
                            result.TransactionStatus = transaction.GetStatus().ToString();
                        }
                        catch
                        {
                            // Reached on any exception from CutPair or from the permission
                            // recheck, including a rethrown RegenerationFailedException; the
                            // transaction is rolled back only if it is still open.
                            if (transaction.GetStatus() == TransactionStatus.Started)
                                transaction.RollBack();
                            // Rows that CutPair already moved to another status keep it; only rows
                            // still Ready are marked rolled back before the exception is rethrown
                            // to the outer catch.
                            foreach (var item in executable.Where(x => x.Status == CutGementryStatus.Ready))
                            {
                                item.Status = CutGementryStatus.TransactionRolledBack;
                                item.Reason = "Transaction không hoàn thành; không tạo quan hệ Cut mới.";
                            }
                            result.TransactionStatus = transaction.GetStatus().ToString();
                            throw;
                        }
                    }
                    // Runs after the transaction is disposed, so the reread reflects the committed
                    // or rolled-back model state.
                    FinalizeRows(doc, host.UniqueId, executable, committed, failures.Message);
                }
            }
            // The five counts in this message partition Items, so together they add up to
            // RequestedCount.
            result.Message =
                $"Cut mới: {result.CutCreatedCount}; đã Cut: {result.AlreadyCutCount}; bỏ qua: {result.SkippedCount}; lỗi: {result.FailedCount}; xem trước: {result.PreviewCount}; thể tích cắt: {result.RemovedVolumeMm3:0.###} mm³.";
        }
        catch (Exception ex)
        {
            result.Message = ex.Message;
            AQLogger.ErrorSilent("CutGementry execute failed", ex);
        }
        result.ElapsedMs = sw.ElapsedMilliseconds;
        return result;
    }

    /// <summary>
    /// Shared by Analyze and Execute, since CutGementryRequest derives from the analyze request.
    /// Every failed check throws rather than returning null. It checks document validity, that the
    /// document is a project, a creation GUID match through AQCutGementryPolicy.MatchesDocument,
    /// and that the host exists and is neither an element type nor a link instance.
    /// </summary>
    private static Element ResolveHost(Document doc, CutGementryAnalyzeRequest request)
    {
        if (doc == null || !doc.IsValidObject || request == null)
            throw new InvalidOperationException("Document hoặc request không hợp lệ.");
        if (doc.IsFamilyDocument)
            throw new InvalidOperationException("CutGementry chỉ hỗ trợ project, không hỗ trợ Family Editor.");
        if (!AQCutGementryPolicy.MatchesDocument(request.ExpectedDocumentCreationGuid, doc.CreationGUID.ToString()))
            throw new InvalidOperationException("Document không khớp request. Phải truyền ExpectedDocumentCreationGuid của project đích.");
        var host = string.IsNullOrWhiteSpace(request.HostUniqueId) ? null : doc.GetElement(request.HostUniqueId);
        if (host == null || host is ElementType || host is RevitLinkInstance)
            throw new InvalidOperationException("Host không còn tồn tại hoặc thuộc loại không hỗ trợ. Chọn host trong project hiện tại.");
        return host;
    }

    /// <summary>
    /// Returns a relation label, or null when the element is not tied to the host; callers treat
    /// any non-null value as hosted.
    /// </summary>
    private static string GetHostRelation(Element element, Element host)
    {
        // Rejects elements from another document and the host itself, so a host is never listed as
        // its own cutter.
        if (element == null || !element.Document.Equals(host.Document) || element.Id == host.Id)
            return null;
        if (element is FamilyInstance fi)
        {
            var reference = fi.HostFace;
            // A HostFace pointing into a linked model means the instance sits on linked geometry
            // rather than on this host, even if the element ids coincide.
            if (reference != null && reference.LinkedElementId != ElementId.InvalidElementId)
                return null;
            // Host is checked before HostFace, so an instance that matches both is labelled
            // "Hosted".
            if (fi.Host?.Id == host.Id) return "Hosted";
            if (reference != null && reference.ElementId == host.Id) return "Face-based";
        }
        if (element is Opening opening)
        {
            if (opening.Host?.Id == host.Id) return "Opening";
        }
        return null;
    }

    /// <summary>
    /// Builds a row without throwing: identity fields are filled first, and any Revit exception
    /// during the checks turns the row Unsupported, with the exception text as its reason.
    /// </summary>
    private static CutGementryItem Inspect(Element host, Element cutter)
    {
        var item = new CutGementryItem
        {
            ElementId = cutter.Id.Value,
            UniqueId = cutter.UniqueId,
            Category = cutter.Category?.Name ?? string.Empty,
            Family = (cutter as FamilyInstance)?.Symbol?.FamilyName ?? string.Empty,
            Type = (cutter as FamilyInstance)?.Symbol?.Name ?? cutter.Name
        };
        try
        {
            item.HostRelation = GetHostRelation(cutter, host) ?? string.Empty;
            var relation = item.HostRelation.Length > 0;
            var hostCapable = InstanceVoidCutUtils.CanBeCutWithVoid(host);
            var cutterCapable = cutter is FamilyInstance &&
                                InstanceVoidCutUtils.IsVoidInstanceCuttingElement(cutter);
            // Short-circuits so InstanceVoidCutExists is called only for a related, cuttable host
            // and a void-cutting family instance; otherwise the flag is false.
            item.CutExistsBefore = relation && hostCapable && cutterCapable &&
                                   InstanceVoidCutUtils.InstanceVoidCutExists(host, cutter);
            // Starts equal to the before state; it changes only when CutPair or FinalizeRows
            // updates it after a cut attempt.
            item.CutExistsAfter = item.CutExistsBefore;
            item.Status = AQCutGementryPolicy.Classify(relation, hostCapable, cutterCapable,
                item.CutExistsBefore);
            // A cutter nested inside another family (non-null SuperComponent) is forced to
            // Unsupported whatever Classify returned, as long as it is related to the host.
            if (relation && cutter is FamilyInstance cutterInstance &&
                cutterInstance.SuperComponent != null)
                item.Status = CutGementryStatus.Unsupported;
            item.Reason = Describe(item.Status);
        }
        catch (Exception ex)
        {
            item.Status = CutGementryStatus.Unsupported;
            item.Reason = ex.Message;
        }
        return item;
    }

    /// <summary>
    /// Tries one host–cutter pair inside its own SubTransaction, so a failed pair rolls back alone
    /// while earlier pairs in the same Transaction stay.
    /// </summary>
    private static void CutPair(Document doc, Element host, CutGementryItem item)
    {
        using var sub = new SubTransaction(doc);
        try
        {
            var cutter = doc.GetElement(item.UniqueId);
            if (cutter == null) throw new InvalidOperationException("Cutter đã bị xoá.");
            // Inspects again inside the open Transaction because cuts made for earlier rows may
            // have changed the host; a row no longer Ready takes the new status, and no cut is
            // attempted.
            var inspected = Inspect(host, cutter);
            if (inspected.Status != CutGementryStatus.Ready)
            {
                item.Status = inspected.Status;
                item.Reason = inspected.Reason;
                item.CutExistsBefore = inspected.CutExistsBefore;
                item.CutExistsAfter = inspected.CutExistsBefore;
                return;
            }
            // Started only after the re-check, so the early return leaves an unstarted
            // SubTransaction to be disposed.
            if (sub.Start() != TransactionStatus.Started)
                throw new InvalidOperationException("Không mở được SubTransaction.");
            var beforeVolume = GetHostVolumeFeet(host);
            InstanceVoidCutUtils.AddInstanceVoidCut(doc, host, cutter);
            // Regenerates so that the host geometry read next includes the new void.
            doc.Regenerate();
            var afterVolume = GetHostVolumeFeet(host);
            // Volumes are stored in cubic millimetres for display, while the comparison below runs
            // in internal cubic feet against a 1 mm³ threshold converted to the same units.
            item.VolumeBeforeMm3 = UnitUtils.ConvertFromInternalUnits(
                beforeVolume, UnitTypeId.CubicMillimeters);
            item.VolumeAfterMm3 = UnitUtils.ConvertFromInternalUnits(
                afterVolume, UnitTypeId.CubicMillimeters);
            if (!AQCutGementryPolicy.HasVolumeReduction(beforeVolume, afterVolume,
                    UnitUtils.ConvertToInternalUnits(1.0, UnitTypeId.CubicMillimeters)))
                throw new InvalidOperationException(
                    "Void không làm giảm thể tích host (ngưỡng 1 mm³); đã huỷ quan hệ Cut của cặp này.");
            // Checked after the volume test; either failure throws into the catch below, which
            // rolls back this pair only and marks it SkippedGeometry.
            if (!InstanceVoidCutUtils.InstanceVoidCutExists(host, cutter))
                throw new InvalidOperationException("Revit chưa tạo quan hệ Cut; kiểm tra void có giao host hay không.");
            if (sub.Commit() != TransactionStatus.Committed)
                throw new InvalidOperationException("SubTransaction không commit.");
        }
        catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
        {
            // Regeneration failures are rethrown here so that Execute rolls back the whole
            // Transaction instead of skipping one pair.
            throw;
        }
        catch (Exception ex)
        {
            if (sub.GetStatus() == TransactionStatus.Started) sub.RollBack();
            item.Status = CutGementryStatus.SkippedGeometry;
            item.Reason = ex.Message;
        }
    }

    /// <summary>
    /// Only rows still Ready after CutPair are reread; rows that CutPair skipped or reclassified
    /// keep their status.
    /// </summary>
    private static void FinalizeRows(Document doc, string hostUniqueId, List<CutGementryItem> items,
        bool committed, string failure)
    {
        foreach (var item in items.Where(x => x.Status == CutGementryStatus.Ready))
        {
            try
            {
                // Elements are fetched again by UniqueId because after a rollback the host or
                // cutter may no longer exist; any null gives CutExistsAfter false.
                var host = doc.GetElement(hostUniqueId);
                var cutter = doc.GetElement(item.UniqueId);
                item.CutExistsAfter = committed && host != null && cutter != null &&
                                      InstanceVoidCutUtils.InstanceVoidCutExists(host, cutter);
                item.Status = AQCutGementryPolicy.FinalizeCreation(committed, item.CutExistsAfter);
                // When transaction-wide failure text is present, it overrides the status
                // description for every reread row.
                item.Reason = string.IsNullOrEmpty(failure) ? Describe(item.Status) : failure;
            }
            catch (Exception ex)
            {
                item.Status = CutGementryStatus.SkippedGeometry;
                item.Reason = "Không đọc lại được quan hệ Cut sau Transaction: " + ex.Message;
            }
        }
    }

    /// <summary>
    /// Reads host geometry at fine detail and returns the total solid volume in Revit internal
    /// units (cubic feet).
    /// </summary>
    private static double GetHostVolumeFeet(Element host)
    {
        using var options = new Options { DetailLevel = ViewDetailLevel.Fine, ComputeReferences = false };
        using var geometry = host.get_Geometry(options);
        return SumSolidVolumes(geometry);
    }

    /// <summary>
    /// Recursive sum: a geometry with a 2.0 solid plus an instance holding 0.5 and 0.25 gives 2.75;
    /// curves, meshes and other objects add nothing.
    /// </summary>
    private static double SumSolidVolumes(GeometryElement geometry)
    {
        if (geometry == null) return 0;
        double total = 0;
        foreach (var obj in geometry)
        {
            if (obj is Solid solid)
            {
                // Negative solid volumes are clamped to zero, so they cannot lower the total.
                total += Math.Max(0, solid.Volume);
                continue;
            }
            if (obj is GeometryInstance instance)
            {
                using var nested = instance.GetInstanceGeometry();
                total += SumSolidVolumes(nested);
            }
        }
        return total;
    }

    /// <summary>
    /// Failure preprocessor attached to the CutGementry transaction: any failure message, warning
    /// or error, makes it record all descriptions and request rollback.
    /// </summary>
    private sealed class CutFailures : IFailuresPreprocessor
    {
        public string Message { get; private set; } = string.Empty;
        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            var failures = accessor.GetFailureMessages();
            if (failures.Count == 0) return FailureProcessingResult.Continue;
            Message = "Revit từ chối Transaction: " +
                      string.Join("; ", failures.Select(x => x.GetDescriptionText()));
            return FailureProcessingResult.ProceedWithRollBack;
        }
    }

    /// <summary>
    /// Any status without its own case, such as SkippedGeometry or Previewed, falls through to the
    /// default message.
    /// </summary>
    private static string Describe(CutGementryStatus status)
    {
        switch (status)
        {
            case CutGementryStatus.Ready: return "Family void hợp lệ; chưa xác nhận void giao host cho tới khi Cut.";
            case CutGementryStatus.Cut: return "Quan hệ Cut đã tồn tại; không tạo lại.";
            case CutGementryStatus.NotHosted: return "Đối tượng không còn gắn trên host đã chọn.";
            case CutGementryStatus.HostNotCuttable: return "Host không hỗ trợ cắt bằng family void.";
            case CutGementryStatus.NotVoidCutter: return "Không phải family có unattached void và Cut with Voids When Loaded hợp lệ.";
            case CutGementryStatus.Unsupported: return "Chưa hỗ trợ nested family dùng làm cutter.";
            case CutGementryStatus.Applied: return "Đã đo thể tích host giảm, commit và đọc lại quan hệ Cut; kích thước lỗ cần kiểm tra riêng.";
            case CutGementryStatus.TransactionRolledBack: return "Transaction đã rollback; không tạo quan hệ Cut mới.";
            default: return "Không xác nhận được quan hệ Cut sau commit.";
        }
    }
}

/// <summary>Yêu cầu phân tích host Cut.</summary>
public class CutGementryAnalyzeRequest
{
    public string ExpectedDocumentCreationGuid { get; set; } = string.Empty;
    public string HostUniqueId { get; set; } = string.Empty;
}

/// <summary>Yêu cầu thực thi hoặc preview Cut.</summary>
public class CutGementryRequest : CutGementryAnalyzeRequest
{
    /// <summary>
    /// Null is tolerated: Execute treats a null array as empty and then rejects it as no selection.
    /// </summary>
    public string[] CutterUniqueIds { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Defaults to true, so a request must set it to false explicitly before Execute changes the
    /// model.
    /// </summary>
    public bool PreviewOnly { get; set; } = true;
}

/// <summary>Kết quả phân tích từng đối tượng gắn trên host.</summary>
public class CutGementryItem
{
    public long ElementId { get; set; }
    public string UniqueId { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Family { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string HostRelation { get; set; } = string.Empty;
    public CutGementryStatus Status { get; set; }
    public bool CutExistsBefore { get; set; }
    public bool CutExistsAfter { get; set; }
    public double VolumeBeforeMm3 { get; set; }
    public double VolumeAfterMm3 { get; set; }
    /// <summary>
    /// Counts removed volume only for Applied rows and clamps it at zero; before 1,000,000 and
    /// after 940,000 mm³ gives 60,000.
    /// </summary>
    public double RemovedVolumeMm3
        => Status == CutGementryStatus.Applied
            ? Math.Max(0, VolumeBeforeMm3 - VolumeAfterMm3)
            : 0;
    public string Reason { get; set; } = string.Empty;
}

public class CutGementryAnalysis
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string HostUniqueId { get; set; } = string.Empty;
    public string HostLabel { get; set; } = string.Empty;
    public bool HostCanBeCut { get; set; }
    public List<CutGementryItem> Items { get; set; } = new();
}

public class CutGementryResult
{
    public string HostUniqueId { get; set; } = string.Empty;
    public int RequestedCount => Items.Count;
    public int CutCreatedCount => Items.Count(x => x.Status == CutGementryStatus.Applied);
    public int AlreadyCutCount => Items.Count(x => x.Status == CutGementryStatus.Cut);
    public int FailedCount => Items.Count(x => x.Status == CutGementryStatus.SkippedGeometry || x.Status == CutGementryStatus.TransactionRolledBack);
    /// <summary>
    /// Everything not counted as created, already cut, failed or previewed lands here. That
    /// includes NotHosted, HostNotCuttable, NotVoidCutter, Unsupported, Error and rows left Ready
    /// when an exception stops the run early.
    /// </summary>
    public int SkippedCount => Items.Count(x => x.Status != CutGementryStatus.Applied &&
                                                 x.Status != CutGementryStatus.Cut &&
                                                 x.Status != CutGementryStatus.SkippedGeometry &&
                                                 x.Status != CutGementryStatus.TransactionRolledBack &&
                                                 x.Status != CutGementryStatus.Previewed);
    public int PreviewCount => Items.Count(x => x.Status == CutGementryStatus.Previewed);
    public double RemovedVolumeMm3 => Items.Sum(x => x.RemovedVolumeMm3);
    /// <summary>
    /// Stays "NotStarted" if Execute fails before previewing or opening a transaction; otherwise it
    /// holds "Preview", "NoChanges" or the Revit transaction status text.
    /// </summary>
    public string TransactionStatus { get; set; } = "NotStarted";
    public long ElapsedMs { get; set; }
    public string Message { get; set; } = string.Empty;
    public List<CutGementryItem> Items { get; set; } = new();
}

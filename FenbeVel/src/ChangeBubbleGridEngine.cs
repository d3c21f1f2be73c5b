/*
 * Applies one grid or level end change, chosen by the request's operation, to a set of datum
 * elements in one view inside a single Revit transaction. Execute validates the request and the
 * view, drops duplicate ids and keeps only Grid and Level elements, then runs the chosen branch
 * for each datum. SetEnd and ToggleEnd handle the 2D/3D extent branches one end at a time. Every
 * change is read back, and a mismatch throws before Commit is reached. Counts of changed elements,
 * changed ends and skipped elements build up in one result object that is passed down to the
 * helpers.
 */
using Autodesk.Revit.DB;

namespace FenbeVel;

public static class ChangeBubbleGridEngine
{
    public static ChangeBubbleGridResult Execute(Document doc, ChangeBubbleGridRequest request)
    {
        // A null ElementIds list is reported under the request's parameter name, because only doc
        // is named separately.
        if (doc == null || request == null || request.ElementIds == null) throw new ArgumentNullException(doc == null ? nameof(doc) : nameof(request));
        // Only the four operations handled by the loop below are accepted. The end-choice and
        // toggle checks that follow apply only to the operation that reads them.
        if (request.Operation != ChangeBubbleGridOperation.SwapBubbles
            && request.Operation != ChangeBubbleGridOperation.ToggleGridExtents
            && request.Operation != ChangeBubbleGridOperation.SetBubbles
            && request.Operation != ChangeBubbleGridOperation.SetExtents)
            throw new ArgumentOutOfRangeException(nameof(request.Operation));
        if (request.Operation == ChangeBubbleGridOperation.SetBubbles
            && !Enum.IsDefined(typeof(DatumEndChoice), request.BubbleTarget))
            throw new ArgumentOutOfRangeException(nameof(request.BubbleTarget));
        if (request.Operation == ChangeBubbleGridOperation.SetExtents
            && !Enum.IsDefined(typeof(DatumEndChoice), request.ExtentEnds))
            throw new ArgumentOutOfRangeException(nameof(request.ExtentEnds));
        if (request.Operation == ChangeBubbleGridOperation.ToggleGridExtents
            && !request.ToggleEnd0 && !request.ToggleEnd1)
            throw new ArgumentException("Chọn ít nhất một đầu Grid/Level để đổi 2D/3D.", nameof(request));
        // The request's ViewId must resolve to a view that is neither a template nor a sheet.
        // Every bubble and extent call below acts on that view only.
        if (doc.GetElement(new ElementId(request.ViewId)) is not View view || view.IsTemplate || view is ViewSheet)
            throw new InvalidOperationException("Hãy mở view Plan/Section/Elevation có Grid hoặc Level; không đổi đầu datum trên Sheet.");

        var result = new ChangeBubbleGridResult();
        var datums = new List<DatumPlane>();
        // Duplicate ids are dropped silently and are not counted as skipped. A missing element, or
        // one that is not a Grid or Level, adds one to SkippedElements.
        var ids = new HashSet<long>();
        foreach (var id in request.ElementIds)
            if (ids.Add(id))
                { if (doc.GetElement(new ElementId(id)) is not DatumPlane datum || datum is not (Grid or Level)) result.SkippedElements++; else datums.Add(datum); }
        // With no usable datums the method returns only the skip count and never opens a
        // transaction.
        if (datums.Count == 0) return result;

        // If any branch throws, control leaves the using block before Commit. The started
        // transaction is then disposed uncommitted, and Revit rolls back the changes already made
        // to earlier datums.
        using var tx = new Transaction(doc, "FenbeVel: Change Grid Ends");
        tx.Start();
        foreach (var datum in datums)
        {
            if (request.Operation == ChangeBubbleGridOperation.SwapBubbles)
            {
                // Swapping needs both ends to be able to carry a bubble in this view; otherwise
                // the datum is skipped.
                if (!datum.HasBubbleInView(DatumEnds.End0, view) || !datum.HasBubbleInView(DatumEnds.End1, view)) { result.SkippedElements++; continue; }
                var wasEnd0 = datum.IsBubbleVisibleInView(DatumEnds.End0, view);
                var wasEnd1 = datum.IsBubbleVisibleInView(DatumEnds.End1, view);
                // End0 counts as the visible end whenever it shows. With both bubbles shown, End0
                // is hidden and End1 shown; with neither shown, End1 is hidden, which changes
                // nothing, and End0 is shown.
                var visibleEnd = wasEnd0 ? DatumEnds.End0 : DatumEnds.End1;
                var hiddenEnd = visibleEnd == DatumEnds.End0 ? DatumEnds.End1 : DatumEnds.End0;
                datum.HideBubbleInView(visibleEnd, view);
                datum.ShowBubbleInView(hiddenEnd, view);
                var isEnd0 = datum.IsBubbleVisibleInView(DatumEnds.End0, view);
                var isEnd1 = datum.IsBubbleVisibleInView(DatumEnds.End1, view);
                if (!datum.IsBubbleVisibleInView(hiddenEnd, view) || datum.IsBubbleVisibleInView(visibleEnd, view)) throw new InvalidOperationException("Không xác nhận được đầu bubble sau khi đổi.");
                // Each end whose visibility differs from before adds one, so a normal swap of a
                // single visible bubble adds 2.
                var localChanged = (wasEnd0 != isEnd0 ? 1 : 0) + (wasEnd1 != isEnd1 ? 1 : 0);
                if (localChanged > 0) result.ChangedElements++;
                result.ChangedEnds += localChanged;
            }
            else if (request.Operation == ChangeBubbleGridOperation.SetBubbles)
            {
                var canEnd0 = datum.HasBubbleInView(DatumEnds.End0, view);
                var canEnd1 = datum.HasBubbleInView(DatumEnds.End1, view);
                // Start wants only End0 shown, End wants only End1 shown, and any other choice,
                // such as Both, wants both shown.
                var desiredEnd0 = request.BubbleTarget != DatumEndChoice.End;
                var desiredEnd1 = request.BubbleTarget != DatumEndChoice.Start;
                // A datum is skipped only when an end that should show a bubble cannot carry one.
                // An end that cannot carry a bubble but should be hidden is simply left alone.
                if ((desiredEnd0 && !canEnd0) || (desiredEnd1 && !canEnd1)) { result.SkippedElements++; continue; }
                var wasEnd0 = canEnd0 && datum.IsBubbleVisibleInView(DatumEnds.End0, view);
                var wasEnd1 = canEnd1 && datum.IsBubbleVisibleInView(DatumEnds.End1, view);
                // Show or hide is called only when the current state differs, so an end already in
                // the wanted state adds nothing to ChangedEnds.
                if (canEnd0 && wasEnd0 != desiredEnd0) { if (desiredEnd0) datum.ShowBubbleInView(DatumEnds.End0, view); else datum.HideBubbleInView(DatumEnds.End0, view); }
                if (canEnd1 && wasEnd1 != desiredEnd1) { if (desiredEnd1) datum.ShowBubbleInView(DatumEnds.End1, view); else datum.HideBubbleInView(DatumEnds.End1, view); }
                var isEnd0 = canEnd0 && datum.IsBubbleVisibleInView(DatumEnds.End0, view);
                var isEnd1 = canEnd1 && datum.IsBubbleVisibleInView(DatumEnds.End1, view);
                if ((canEnd0 && isEnd0 != desiredEnd0) || (canEnd1 && isEnd1 != desiredEnd1)) throw new InvalidOperationException("Không xác nhận được trạng thái bubble đã chọn.");
                var localChanged = (wasEnd0 != isEnd0 ? 1 : 0) + (wasEnd1 != isEnd1 ? 1 : 0);
                if (localChanged > 0) result.ChangedElements++;
                result.ChangedEnds += localChanged;
            }
            else if (request.Operation == ChangeBubbleGridOperation.SetExtents)
            {
                // Target2D maps to the view-specific extent; otherwise the model (3D) extent is
                // used.
                var desired = request.Target2D ? DatumExtentType.ViewSpecific : DatumExtentType.Model;
                // Comparing ChangedEnds before and after the calls lets the element count rise by
                // at most one, even when both ends change.
                var before = result.ChangedEnds;
                if (request.ExtentEnds != DatumEndChoice.End) SetEnd(datum, DatumEnds.End0, view, desired, result);
                if (request.ExtentEnds != DatumEndChoice.Start) SetEnd(datum, DatumEnds.End1, view, desired, result);
                if (result.ChangedEnds > before) result.ChangedElements++;
            }
            else
            {
                // Each chosen end is flipped whatever its current state, and every datum that
                // reaches this branch is counted as changed.
                if (request.ToggleEnd0) ToggleEnd(datum, DatumEnds.End0, view, result);
                if (request.ToggleEnd1) ToggleEnd(datum, DatumEnds.End1, view, result);
                result.ChangedElements++;
            }
        }
        if (tx.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit không commit thay đổi Grid/Level.");
        return result;
    }

    private static void SetEnd(DatumPlane datum, DatumEnds end, View view, DatumExtentType desired, ChangeBubbleGridResult result)
    {
        // Returning early when the end already matches keeps unchanged ends out of ChangedEnds.
        if (datum.GetDatumExtentTypeInView(end, view) == desired) return;
        datum.SetDatumExtentType(end, view, desired);
        if (datum.GetDatumExtentTypeInView(end, view) != desired) throw new InvalidOperationException("Không xác nhận được chế độ 2D/3D của đầu Grid/Level.");
        result.ChangedEnds++;
    }

    private static void ToggleEnd(DatumPlane datum, DatumEnds end, View view, ChangeBubbleGridResult result)
    {
        // A view-specific end becomes Model, and any other extent type becomes ViewSpecific.
        var desired = datum.GetDatumExtentTypeInView(end, view) == DatumExtentType.ViewSpecific ? DatumExtentType.Model : DatumExtentType.ViewSpecific;
        datum.SetDatumExtentType(end, view, desired);
        if (datum.GetDatumExtentTypeInView(end, view) != desired) throw new InvalidOperationException("Không xác nhận được chế độ 2D/3D của đầu Grid/Level.");
        result.ChangedEnds++;
    }
}

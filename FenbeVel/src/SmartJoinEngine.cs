/*
 * Joins, unjoins or reorders Revit geometry joins between elements of chosen categories as one
 * undoable operation. Execute checks its input, collects the elements for the scope and then
 * builds pairs. In Join mode pairs come from a sort-and-sweep bounding-box overlap scan, run in
 * parallel over plain numbers and then sequentially over Revit objects; in the other modes they
 * come from joins that already exist. All pairs are processed in one Transaction inside a
 * TransactionGroup, and if Revit rolls back a Join commit, the pairs that had joined are retried
 * one per transaction. Cut direction follows the index of each element's category in
 * priorityOrder, with selection breaking ties, and counts plus up to 50 error messages come back
 * in a JoinResult.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;

namespace FenbeVel
{
    public static class SmartJoinEngine
    {
        /// <summary>
        /// Ready-made category list. If it is passed as priorityOrder, its order becomes cut
        /// priority, because BuildPriorityMap ranks categories by index and an earlier category
        /// cuts a later one. Two entries are given as raw category ids rather than named members.
        /// </summary>
        public static readonly IList<BuiltInCategory> DefaultJoinableCategories = new List<BuiltInCategory>
        {
            BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_StructuralFoundation,
            BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_Roofs,
            BuiltInCategory.OST_Ceilings,
            BuiltInCategory.OST_GenericModel,
            BuiltInCategory.OST_Ramps,
            BuiltInCategory.OST_Stairs,
            (BuiltInCategory)(-2000181),
            (BuiltInCategory)(-2001079),
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_CableTray,
            BuiltInCategory.OST_Conduit
        };

        /// <summary>
        /// Copy of an element's bounding-box bounds, taken on the main thread, so the parallel
        /// overlap scan reads only plain numbers and never calls the Revit API.
        /// </summary>
        private class SortableBBox
        {
            public Element Element;
            /// <summary>
            /// ElementId.Value, used as the key both in the scan results and in elementsById.
            /// </summary>
            public long Id;
            public double MinY, MinZ, MaxY, MaxZ;
            public double MinX, MaxX;
            /// <summary>
            /// True when the element came from the source list; only such entries start a scan.
            /// </summary>
            public bool IsSource;
        }

        /// <summary>
        /// At 64 or more selected boxes, the candidate search uses one union box instead of an OR
        /// of one filter per box.
        /// </summary>
        private const int SelectionUnionCollectorThreshold = 64;

        // ==================== Entry Point — Engine tự quản lý Transaction ====================

        public static JoinResult Execute(
            Document doc,
            JoinScope scope,
            JoinMode mode,
            IList<ElementId> scopeElementIds,
            IList<BuiltInCategory> priorityOrder,
            Action<double, string> progress = null)
        {
            // Must be called with no transaction open, because it opens and closes its own. It
            // returns a JoinResult in every case, filling Errors instead of throwing for bad
            // input, an empty scope or no pairs.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var result = new JoinResult();

            // A null, invalid or family document ends here with a message, but ErrorCount is left
            // at zero.
            if (doc == null || !doc.IsValidObject || doc.IsFamilyDocument)
            {
                result.Errors.Add("JoinGeometry chỉ hoạt động trong Project Document.");
                return result;
            }

            // IsModifiable is true while a transaction is open, which would clash with the group
            // opened below, so that case is rejected. Selection scope also needs at least one id,
            // and an empty priorityOrder would leave no category filter.
            if (doc.IsReadOnly || doc.IsModifiable
                || !Enum.IsDefined(typeof(JoinScope), scope)
                || !Enum.IsDefined(typeof(JoinMode), mode)
                || priorityOrder == null || priorityOrder.Count == 0
                || (scope == JoinScope.Selection && (scopeElementIds == null || scopeElementIds.Count == 0)))
            {
                result.ErrorCount = 1;
                result.Errors.Add("Phạm vi không hợp lệ, chưa chọn đối tượng/category hoặc document không sẵn sàng. Engine tự quản lý Transaction.");
                result.Elapsed = sw.Elapsed;
                return result;
            }
            // Permission check through AObveTix under the key SmartJoin; a refusal returns before
            // anything is collected.
            if (!FenbeVel.AObveTix.IsAllowed("SmartJoin"))
            {
                result.ErrorCount = 1;
                result.Errors.Add("Quyền SmartJoin không còn hợp lệ.");
                result.Elapsed = sw.Elapsed;
                return result;
            }

            // Progress reports 2 at collection, 10 after collection, 10–48 while building pairs,
            // 50–98 while processing pairs and 100 when done.
            progress?.Invoke(2, "Collecting elements...");

            // Step 1: Collect elements
            var elements = CollectElementsByScope(doc, scope, scopeElementIds, priorityOrder);
            // Selection needs only one element because its partners come from the nearby
            // candidates found next. CurrentView and whole-model scopes need two elements to form
            // any pair.
            int minimumElements = scope == JoinScope.Selection ? 1 : 2;
            if (elements.Count < minimumElements)
            {
                result.Errors.Add($"Chỉ tìm thấy {elements.Count} element(s) trong phạm vi. Cần ít nhất {minimumElements}.");
                return result;
            }

            // Category set used to filter joined partners in UnJoin and SwitchJoinOrder modes.
            var allowedCats = new HashSet<BuiltInCategory>(priorityOrder);

            // Step 1.5: If scope is Selection, gather ALL nearby elements for join, 
            // not just the selected ones.
            var sourceElements = elements;
            IList<Element> candidateElements = elements;
            // For Selection, candidates are every element of an allowed category whose box touches
            // a selected box, so selected elements can join to unselected neighbours. For other
            // scopes, sources and candidates are the same list.
            if (scope == JoinScope.Selection)
            {
                candidateElements = CollectSelectionCandidateElements(doc, elements, priorityOrder);
            }

            progress?.Invoke(10, $"{(scope == JoinScope.Selection ? $"Found {elements.Count} selected elements and {candidateElements.Count} nearby candidates. " : $"Found {elements.Count} elements. ")}Building pairs...");

            // Step 2: Build pairs or existing joined pairs based on Mode
            IList<(Element a, Element b)> pairs;
            // Join mode finds new pairs by bounding-box overlap; the other modes act only on joins
            // that already exist.
            if (mode == JoinMode.Join)
            {
                pairs = BuildJoinCandidatePairs(doc, sourceElements, candidateElements, scope == JoinScope.Selection, progress);
            }
            else
            {
                // Outside Selection, joined partners must lie in the collected scope. For
                // Selection the set is null, so a selected element's joins to any element of an
                // allowed category are included.
                var scopeIdSet = scope == JoinScope.Selection ? null : new HashSet<ElementId>(elements.Select(e => e.Id));
                pairs = BuildAlreadyJoinedPairs(doc, elements, scopeIdSet, allowedCats, progress, mode);
            }
            
            // With no pairs the method returns before any transaction is opened, so the document
            // stays unchanged.
            if (pairs.Count == 0)
            {
                result.Errors.Add(mode == JoinMode.Join 
                    ? "Không tìm thấy cặp elements nào giao nhau để Join." 
                    : "Không tìm thấy cặp nào đang được Join trong phạm vi đã chọn.");
                return result;
            }

            progress?.Invoke(50, $"Found {pairs.Count} pairs. Executing {mode}...");

            // Step 3: Build priority map for O(1) lookup
            var priorityMap = BuildPriorityMap(priorityOrder);
            // Selected ids break ties between equal-priority categories in AdjustJoinOrder. The
            // set is null outside Selection, where ties keep the existing order.
            var selectedIds = (scope == JoinScope.Selection && scopeElementIds != null)
                ? new HashSet<ElementId>(scopeElementIds) : null;

            // === Engine tự mở Transaction ===
            string txName = mode == JoinMode.Join ? "AQ Smart Join" : mode == JoinMode.UnJoin ? "AQ Smart UnJoin & UnCut" : "AQ Switch Join Order";
            // The group lets the main transaction and any retry transactions be assimilated into
            // one undo entry.
            using (var tg = new TransactionGroup(doc, txName))
            {
                tg.Start();
                bool retryAfterCommitRollback = false;
                // Pairs whose join succeeded in the main transaction; they are used only if that
                // transaction is rolled back at commit.
                var committedJoinPairs = new List<(Element a, Element b)>();
                using (var trans = new Transaction(doc, txName))
                {
                    if (trans.Start() != TransactionStatus.Started)
                    {
                        result.ErrorCount++;
                        result.Errors.Add("Không thể bắt đầu Transaction.");
                        result.Elapsed = sw.Elapsed;
                        return result;
                    }

                    // The failure preprocessor is told whether this is a join run. Clearing after
                    // rollback discards pending failure messages if Revit rolls the transaction
                    // back.
                    var fho = trans.GetFailureHandlingOptions();
                    fho.SetFailuresPreprocessor(new AQJoinFailurePreprocessor(mode == JoinMode.Join));
                    fho.SetClearAfterRollback(true);
                    trans.SetFailureHandlingOptions(fho);

                    int total = pairs.Count;
                    int processed = 0;

                    // A pair that throws is counted and logged, with the log capped at 50 entries,
                    // and the loop goes on, so one bad pair does not stop the rest.
                    foreach (var (e1, e2) in pairs)
                    {
                        try
                        {
                            switch (mode)
                            {
                                case JoinMode.Join:
                                    // A join is recorded as committed only when ExecuteJoin raised
                                    // JoinedCount, so skipped or rejected pairs are left out of
                                    // any retry.
                                    int joinedBefore = result.JoinedCount;
                                    ExecuteJoin(doc, e1, e2, priorityMap, selectedIds, result);
                                    if (result.JoinedCount > joinedBefore)
                                        committedJoinPairs.Add((e1, e2));
                                    break;
                                case JoinMode.UnJoin:
                                    ExecuteUnjoin(doc, e1, e2, result);
                                    break;
                                case JoinMode.SwitchJoinOrder:
                                    ExecuteSwitch(doc, e1, e2, priorityMap, selectedIds, result);
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            if (result.Errors.Count < 50)
                                result.Errors.Add($"Pair ({e1.Id.Value},{e2.Id.Value}): {ex.Message}");
                            result.ErrorCount++;
                        }

                        processed++;
                        // Progress maps the pair index onto 50–98. With 200 pairs, pair 100
                        // reports 50 + 48 × 100 / 200 = 74.
                        if (processed % 50 == 0)
                            progress?.Invoke(50 + (48.0 * processed / total), $"Processing {processed}/{total} pairs...");
                    }

                    // Failures raised by the joins are processed at commit. A status other than
                    // Committed means none of the changes stay, so all counts are reset.
                    var joinStatus = trans.Commit();
                    if (joinStatus != TransactionStatus.Committed)
                    {
                        result.JoinedCount = 0;
                        result.UnjoinedCount = 0;
                        result.SwitchedCount = 0;
                        result.Errors.Add("Tiến trình chính kết thúc với trạng thái không hoàn chỉnh (Revit chặn lại do xung đột quá lớn).");
                        result.ErrorCount++;
                        // Only a Join run that Revit rolled back is retried; other modes and other
                        // statuses keep the reset counts and the error.
                        retryAfterCommitRollback = mode == JoinMode.Join
                            && joinStatus == TransactionStatus.RolledBack;
                    }
                }

                // The retry removes the rollback message and resets ErrorCount, then reruns each
                // previously joined pair in its own transaction, so one failing pair loses only
                // its own join.
                if (retryAfterCommitRollback)
                {
                    result.ErrorCount = 0;
                    result.Errors.RemoveAt(result.Errors.Count - 1);
                    RetryJoinPairsAfterRollback(
                        doc,
                        committedJoinPairs,
                        priorityMap,
                        selectedIds,
                        result);
                }
                // Assimilate merges the committed transactions into one undo step named txName. If
                // that fails, the counts are zeroed and an error is added.
                if (tg.Assimilate() != TransactionStatus.Committed)
                {
                    result.JoinedCount = result.UnjoinedCount = result.SwitchedCount = 0;
                    result.ErrorCount++;
                    result.Errors.Add("Không thể hoàn tất nhóm Transaction SmartJoin.");
                }
            }

            sw.Stop();
            result.Elapsed = sw.Elapsed;
            progress?.Invoke(100, $"Done in {result.Elapsed.TotalSeconds:F1}s. {result.Summary}");

            return result;
        }

        // ==================== Collect Elements ====================

        private static IList<Element> CollectElementsByScope(
            Document doc, JoinScope scope, IList<ElementId> scopeElementIds,
            IList<BuiltInCategory> priorityOrder)
        {
            // Returns the given ids for Selection, elements in the active view for CurrentView, or
            // the whole model otherwise. Results are always limited to priorityOrder's categories
            // and, on the collector paths, to instances rather than types.
            var filter = BuildMultiCategoryFilter(priorityOrder);
            if (filter == null) return Array.Empty<Element>();
            var allowedCats = new HashSet<BuiltInCategory>(priorityOrder);

            if (scope == JoinScope.Selection)
            {
                // Null and repeated ids are dropped, and ids that no longer resolve or whose
                // category is not in priorityOrder are filtered out here, since this path does not
                // use the collector filter.
                return (scopeElementIds ?? Array.Empty<ElementId>())
                    .Where(id => id != null)
                    .Distinct()
                    .Select(id => doc.GetElement(id))
                    .Where(e => e != null && IsJoinableElement(e, allowedCats))
                    .ToList();
            }
            if (scope == JoinScope.CurrentView)
            {
                // No active view yields an empty list, which Execute reports as too few elements.
                var viewId = doc.ActiveView?.Id;
                if (viewId == null || viewId == ElementId.InvalidElementId) return Array.Empty<Element>();
                return new FilteredElementCollector(doc, viewId)
                    .WherePasses(filter).WhereElementIsNotElementType().ToList();
            }
            return new FilteredElementCollector(doc)
                .WherePasses(filter).WhereElementIsNotElementType().ToList();
        }

        /// <summary>
        /// Finds elements of the allowed categories whose bounding box touches any source box
        /// expanded by 0.001. The source elements themselves match too; BuildJoinCandidatePairs
        /// merges them by id.
        /// </summary>
        private static IList<Element> CollectSelectionCandidateElements(
            Document doc,
            IList<Element> sourceElements,
            IList<BuiltInCategory> priorityOrder)
        {
            var filter = BuildMultiCategoryFilter(priorityOrder);
            if (filter == null || sourceElements == null || sourceElements.Count == 0)
                return Array.Empty<Element>();

            var boxes = new List<BoundingBoxXYZ>(sourceElements.Count);
            foreach (var source in sourceElements)
            {
                // A null view gives the model bounding box; elements without one are skipped.
                var box = source.get_BoundingBox(null);
                if (box != null) boxes.Add(box);
            }
            if (boxes.Count == 0)
                return Array.Empty<Element>();

            // Keyed by id so that an element matched by several boxes appears only once.
            var result = new Dictionary<ElementId, Element>();

            if (boxes.Count >= SelectionUnionCollectorThreshold)
            {
                // One union box is cheaper to test but coarser. With selections far apart, it can
                // also collect elements lying between them; the exact per-pair overlap test in
                // BuildJoinCandidatePairs drops those later.
                Outline combined = ToExpandedOutline(boxes, 0.001);

                var fastFilter = new BoundingBoxIntersectsFilter(combined);
                foreach (var element in new FilteredElementCollector(doc)
                             .WherePasses(filter).WherePasses(fastFilter).WhereElementIsNotElementType())
                {
                    result[element.Id] = element;
                }
            }
            else
            {
                var outlines = new List<ElementFilter>();
                foreach (var box in boxes)
                {
                    Outline outline = ToExpandedOutline(box, 0.001);
                    outlines.Add(new BoundingBoxIntersectsFilter(outline));
                }

                // A single box needs no LogicalOrFilter wrapper.
                var fastFilter = outlines.Count == 1
                    ? outlines[0]
                    : new LogicalOrFilter(outlines);

                foreach (var element in new FilteredElementCollector(doc)
                             .WherePasses(filter).WherePasses(fastFilter).WhereElementIsNotElementType())
                {
                    result[element.Id] = element;
                }
            }

            return result.Values.ToList();
        }

        /// <summary>
        /// Grows a box by tol on every side, so faces that only touch still count as intersecting.
        /// For example, min (0,0,0) and max (1,1,1) with tol 0.001 become (-0.001,-0.001,-0.001)
        /// and (1.001,1.001,1.001).
        /// </summary>
        private static Outline ToExpandedOutline(BoundingBoxXYZ bb, double tol)
        {
            var expand = new XYZ(tol, tol, tol);
            return new Outline(bb.Min - expand, bb.Max + expand);
        }

        /// <summary>
        /// Union of all boxes plus tol. It needs at least one box, which the caller guarantees by
        /// calling it only with 64 or more.
        /// </summary>
        private static Outline ToExpandedOutline(IList<BoundingBoxXYZ> boxes, double tol)
        {
            XYZ min = boxes[0].Min;
            XYZ max = boxes[0].Max;
            for (int i = 1; i < boxes.Count; i++)
            {
                var box = boxes[i];
                min = new XYZ(Math.Min(min.X, box.Min.X), Math.Min(min.Y, box.Min.Y), Math.Min(min.Z, box.Min.Z));
                max = new XYZ(Math.Max(max.X, box.Max.X), Math.Max(max.Y, box.Max.Y), Math.Max(max.Z, box.Max.Z));
            }

            var expand = new XYZ(tol, tol, tol);
            return new Outline(min - expand, max + expand);
        }

        // ==================== Build Pairs ====================

        private static IList<(Element a, Element b)> BuildJoinCandidatePairs(
            Document doc, IList<Element> sourceElements, IList<Element> candidateElements,
            bool bidirection, Action<double, string> progress)
        {
            // Sweep-and-prune on X: entries sorted by MinX are scanned from each source, and any
            // pair whose boxes overlap within 0.001 on all three axes becomes a candidate.
            // bidirection is true for Selection, where non-source candidates never scan, so a
            // source must also look at entries before it in sort order.
            var pairs = new List<(Element a, Element b)>();
            var sourceIdSet = new HashSet<ElementId>(sourceElements.Select(e => e.Id));
            // Sources come first, then candidates, keeping one Element per id.
            var mergedList = sourceElements
                .Concat(candidateElements)
                .GroupBy(e => e.Id)
                .Select(g => g.First())
                .ToList();

            var sortableList = new List<SortableBBox>(mergedList.Count);
            foreach (var e in mergedList)
            {
                var bb = e.get_BoundingBox(null);
                // An element with no bounding box cannot be tested, so it is left out of all
                // pairs.
                if (bb == null) continue;
                sortableList.Add(new SortableBBox
                {
                    Element = e,
                    Id = e.Id.Value,
                    MinY = bb.Min.Y,
                    MinZ = bb.Min.Z,
                    MaxY = bb.Max.Y,
                    MaxZ = bb.Max.Z,
                    MinX = bb.Min.X,
                    MaxX = bb.Max.X,
                    IsSource = sourceIdSet.Contains(e.Id)
                });
            }
            // Sorting by MinX is what lets the forward scan stop early.
            sortableList.Sort((a, b) => a.MinX.CompareTo(b.MinX));

            // THREAD-SAFE SCAN: Run candidate detection in parallel to cache list of
            // accurate physical BBox matches (overlap volume > 0), avoiding main thread blocking.
            var candidateMap = new ConcurrentDictionary<long, List<long>>();
            // Keys are unique because mergedList was already grouped by id.
            var elementsById = mergedList.ToDictionary(e => e.Id.Value, e => e);

            int N = sortableList.Count;
            // prefixMaxX[i] is the largest MaxX among entries 0..i; for example, MaxX values 5, 3,
            // 8 give 5, 5, 8. It lets the backward scan stop once no earlier entry can reach back
            // to s1.
            double[] prefixMaxX = new double[N];
            for (int i = 0; i < N; i++)
            {
                prefixMaxX[i] = (i == 0) ? sortableList[0].MaxX : Math.Max(prefixMaxX[i - 1], sortableList[i].MaxX);
            }

            // Each iteration writes only its own key into the concurrent dictionary and reads the
            // shared lists without changing them.
            System.Threading.Tasks.Parallel.For(0, N, i =>
            {
                var s1 = sortableList[i];
                // Outside Selection every entry is a source, and the forward scan alone finds each
                // overlapping pair once, from whichever member comes first in sort order.
                if (!s1.IsSource) return; // Only scan from the source elements for maximum speed!

                var candidates = new List<long>();

                // Look FORWARD
                for (int j = i + 1; j < N; j++)
                {
                    var s2 = sortableList[j];
                    // Every later entry has a MinX at least as large as s2.MinX, so none of them
                    // can overlap on X either.
                    if (s2.MinX > s1.MaxX + 0.001) break;

                    if (s1.Id != s2.Id && BBoxesOverlap(s1, s2))
                    {
                        candidates.Add(s2.Id);
                    }
                }

                // Look BACKWARD
                if (bidirection)
                {
                    for (int j = i - 1; j >= 0; j--)
                    {
                        // prefixMaxX never decreases as j grows, so if the largest MaxX up to j
                        // lies left of s1.MinX, every entry at or before j does too.
                        if (prefixMaxX[j] < s1.MinX - 0.001) break;
                        var s2 = sortableList[j];

                        if (s1.Id != s2.Id && BBoxesOverlap(s1, s2))
                        {
                            candidates.Add(s2.Id);
                        }
                    }
                }

                // Sources with no overlaps add no entry, so candidateMap.Count is the number of
                // sources that found something.
                if (candidates.Count > 0)
                {
                    candidateMap[s1.Id] = candidates;
                }
            });

            // SEQUENTIAL ADD: Build final pairs sequentially on the main thread
            // to ensure Revit API safety and drop duplicate pairs.
            int processed = 0;
            // Pair keys are ordered as (smaller id, larger id), so A→B and B→A found by two
            // sources count as one pair.
            var pairKeys = new HashSet<(ElementId, ElementId)>();
            foreach (var kvp in candidateMap)
            {
                // The enumeration order of the concurrent dictionary decides pair order, so
                // processing order may differ between runs.
                var e1 = elementsById[kvp.Key];
                if (e1 != null)
                {
                    // Candidate long ids are mapped back to ElementIds through elementsById;
                    // progress spans 10–48 by the number of sources handled.
                    AddCandidatePairs(doc, e1, kvp.Value.Select(id => elementsById[id].Id), pairs, pairKeys);
                    processed++;
                    if (processed % 50 == 0 && progress != null)
                        progress(10.0 + (38.0 * processed / candidateMap.Count), $"Preparing pairs: {processed}/{candidateMap.Count}...");
                }
            }
            return pairs;
        }

        /// <summary>
        /// Appends (e1, e2) for each candidate that still resolves in the document, keeping e1, the
        /// scanning element, first. Duplicates by normalised key are ignored.
        /// </summary>
        private static void AddCandidatePairs(
            Document doc, Element e1, IEnumerable<ElementId> candidateIds,
            IList<(Element a, Element b)> pairs, HashSet<(ElementId, ElementId)> pairKeys)
        {
            foreach (var id in candidateIds)
            {
                var e2 = doc.GetElement(id);
                if (e2 == null) continue;

                var (k1, k2) = e1.Id.Value < e2.Id.Value ? (e1.Id, e2.Id) : (e2.Id, e1.Id);
                if (pairKeys.Add((k1, k2)))
                    pairs.Add((e1, e2));
            }
        }

        /// <summary>
        /// Axis-aligned overlap with slack tol, so boxes that only touch, or are apart by less than
        /// tol, still pass. For example, a.MaxX 10 against b.MinX 10.0005 tests 10 &gt; 9.9995,
        /// which is true.
        /// </summary>
        private static bool BBoxesOverlap(SortableBBox a, SortableBBox b, double tol = 0.001)
        {
            return (a.MinX < b.MaxX + tol) && (a.MaxX > b.MinX - tol) &&
                   (a.MinY < b.MaxY + tol) && (a.MaxY > b.MinY - tol) &&
                   (a.MinZ < b.MaxZ + tol) && (a.MaxZ > b.MinZ - tol);
        }

        /// <summary>
        /// Lists existing join pairs for UnJoin and SwitchJoinOrder by reading each element's
        /// joined ids from Revit. Partners must be of an allowed category and, when scopeIdSet is
        /// given, inside the scope; each unordered pair is kept once.
        /// </summary>
        private static IList<(Element a, Element b)> BuildAlreadyJoinedPairs(
            Document doc, IList<Element> elements, HashSet<ElementId> scopeIdSet,
            HashSet<BuiltInCategory> allowedCats, Action<double, string> progress, JoinMode mode)
        {
            var existingPairs = new HashSet<(ElementId, ElementId)>();
            var joinedPairs = new List<(Element a, Element b)>();
            int total = elements.Count;

            for (int i = 0; i < total; i++)
            {
                var e = elements[i];
                try
                {
                    // Revit exceptions for an element are swallowed below, so such an element
                    // simply contributes no pairs.
                    ICollection<ElementId> joinedIds = JoinGeometryUtils.GetJoinedElements(doc, e);

                    if (joinedIds != null)
                    {
                        foreach (var jId in joinedIds)
                        {
                            // Only pair with elements in scope
                            if (scopeIdSet != null && !scopeIdSet.Contains(jId)) continue;

                            var jElem = doc.GetElement(jId);
                            // This also rejects ids that no longer resolve, since
                            // IsJoinableElement returns false for a null element.
                            if (!IsJoinableElement(jElem, allowedCats)) continue;

                            // An ordered key, so the same join seen from both of its elements is
                            // listed once.
                            var (k1, k2) = e.Id.Value < jId.Value ? (e.Id, jId) : (jId, e.Id);
                            if (existingPairs.Add((k1, k2)))
                            {
                                joinedPairs.Add((e, jElem));
                            }
                        }
                    }
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException) { }
                catch (System.InvalidOperationException) { }

                // Progress is reported every 25 elements, mapped onto 10–48.
                if (i % 25 == 0 && progress != null)
                    progress(10 + (38.0 * i / total), $"Scanning existing joins & cuts: {i}/{total}...");
            }
            return joinedPairs;
        }

        // ==================== Execute Operations ====================

        private static void ExecuteJoin(Document doc, Element e1, Element e2,
            Dictionary<BuiltInCategory, int> priorityMap, HashSet<ElementId> selectedIds, JoinResult result)
        {
            // An existing join counts as skipped. An ArgumentException or
            // InvalidOperationException from Revit counts as skipped with a message, while other
            // exceptions reach the caller's catch and are counted as errors.
            if (JoinGeometryUtils.AreElementsJoined(doc, e1, e2))
            {
                result.SkippedCount++;
                return;
            }
            try
            {
                JoinGeometryUtils.JoinGeometry(doc, e1, e2);
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException ex)
            {
                RecordRejectedJoin(e1, e2, ex, result);
                return;
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException ex)
            {
                RecordRejectedJoin(e1, e2, ex, result);
                return;
            }
            // Counted before AdjustJoinOrder, whose own failures are swallowed, so a join counts
            // even if its order stays as Revit set it.
            result.JoinedCount++;
            AdjustJoinOrder(doc, e1, e2, priorityMap, selectedIds, result);
        }

        /// <summary>
        /// Retries each pair that had joined in the rolled-back main transaction, one pair per
        /// transaction through RetryJoinRange with count 1, so a pair that causes another rollback
        /// loses only its own join.
        /// </summary>
        private static void RetryJoinPairsAfterRollback(
            Document doc,
            IList<(Element a, Element b)> committedPairs,
            Dictionary<BuiltInCategory, int> priorityMap,
            HashSet<ElementId> selectedIds,
            JoinResult result)
        {
            for (int i = 0; i < committedPairs.Count; i++)
            {
                RetryJoinRange(doc, committedPairs, i, 1, priorityMap, selectedIds, result);
            }
        }

        /// <summary>
        /// Runs pairs[start..start+count) in one transaction with a fresh JoinResult and merges its
        /// counts into result only if the commit succeeds. A rollback adds one error that names
        /// pairs[start] and joins the recorder's messages; any other status, or a transaction that
        /// cannot start, throws.
        /// </summary>
        private static void RetryJoinRange(
            Document doc,
            IList<(Element a, Element b)> pairs,
            int start,
            int count,
            Dictionary<BuiltInCategory, int> priorityMap,
            HashSet<ElementId> selectedIds,
            JoinResult result)
        {
            // Zero pairs opens no transaction.
            if (count == 0) return;

            // A separate result, so counts from a rolled-back attempt never reach the caller's
            // totals.
            var retryResult = new JoinResult();
            // A fresh preprocessor per attempt, so its Messages describe only this transaction's
            // failures.
            var recorder = new AQJoinFailurePreprocessor(true);
            TransactionStatus status;
            using (var trans = new Transaction(doc, "AQ Smart Join range"))
            {
                if (trans.Start() != TransactionStatus.Started)
                    throw new System.InvalidOperationException("Không thể bắt đầu Transaction SmartJoin.");

                var fho = trans.GetFailureHandlingOptions();
                fho.SetFailuresPreprocessor(recorder);
                fho.SetClearAfterRollback(true);
                trans.SetFailureHandlingOptions(fho);

                for (int i = start; i < start + count; i++)
                {
                    var (e1, e2) = pairs[i];
                    ExecuteJoin(doc, e1, e2, priorityMap, selectedIds, retryResult);
                }
                status = trans.Commit();
            }

            if (status == TransactionStatus.Committed)
            {
                result.JoinedCount += retryResult.JoinedCount;
                result.SwitchedCount += retryResult.SwitchedCount;
                result.SkippedCount += retryResult.SkippedCount;
                result.ErrorCount += retryResult.ErrorCount;
                foreach (var error in retryResult.Errors)
                {
                    // Keeps the shared 50-message cap.
                    if (result.Errors.Count >= 50) break;
                    result.Errors.Add(error);
                }
                return;
            }

            if (status != TransactionStatus.RolledBack)
                throw new System.InvalidOperationException("SmartJoin commit chưa hoàn tất; không được thử lại.");

            // Rolled back: nothing from this range stayed, so only the error is recorded.
            result.ErrorCount++;
            var pair = pairs[start];
            if (result.Errors.Count < 50)
                result.Errors.Add($"Pair ({pair.a.Id.Value},{pair.b.Id.Value}) rollback: {string.Join("; ", recorder.Messages)}");
        }

        /// <summary>
        /// A join Revit refused is counted as skipped, not as an error, and its exception type and
        /// message are kept under the cap.
        /// </summary>
        private static void RecordRejectedJoin(Element e1, Element e2, Exception ex, JoinResult result)
        {
            result.SkippedCount++;
            if (result.Errors.Count < 50)
                result.Errors.Add($"Pair ({e1.Id.Value},{e2.Id.Value}) bị Revit từ chối: {ex.GetType().FullName}: {ex.Message}");
        }

        /// <summary>
        /// UnjoinGeometry exceptions are not caught here; Execute's loop counts them as errors, and
        /// UnjoinedCount is not raised.
        /// </summary>
        private static void ExecuteUnjoin(Document doc, Element e1, Element e2, JoinResult result)
        {
            JoinGeometryUtils.UnjoinGeometry(doc, e1, e2);
            result.UnjoinedCount++;
        }

        /// <summary>
        /// Switch mode does not flip every join. It applies the same priority rule as Join, so
        /// joins already in the right direction are left alone.
        /// </summary>
        private static void ExecuteSwitch(Document doc, Element e1, Element e2,
            Dictionary<BuiltInCategory, int> priorityMap, HashSet<ElementId> selectedIds, JoinResult result)
        {
            AdjustJoinOrder(doc, e1, e2, priorityMap, selectedIds, result);
        }

        // ==================== Helpers ====================

        private static Dictionary<BuiltInCategory, int> BuildPriorityMap(IList<BuiltInCategory> priorityOrder)
        {
            // The index in priorityOrder becomes the rank, lower meaning stronger, and a repeated
            // category keeps its last index. For example, [Columns, Walls, Floors] gives 0, 1, 2.
            var map = new Dictionary<BuiltInCategory, int>(priorityOrder.Count);
            for (int i = 0; i < priorityOrder.Count; i++)
                map[priorityOrder[i]] = i;
            return map;
        }

        /// <summary>
        /// Makes the higher-priority element of a joined pair the cutting one, switching only when
        /// the current direction differs.
        /// </summary>
        private static void AdjustJoinOrder(Document doc, Element e1, Element e2,
            Dictionary<BuiltInCategory, int> priorityMap, HashSet<ElementId> selectedIds, JoinResult result)
        {
            // InvalidOperationException from Revit, such as for a pair that is not joined, is
            // swallowed, leaving the order and counts untouched.
            try
            {
                // Category id values are cast straight to BuiltInCategory. A category not in the
                // map ranks int.MaxValue, below every listed one.
                var cat1 = (BuiltInCategory)e1.Category.Id.Value;
                var cat2 = (BuiltInCategory)e2.Category.Id.Value;

                int rank1 = priorityMap.TryGetValue(cat1, out int r1) ? r1 : int.MaxValue;
                int rank2 = priorityMap.TryGetValue(cat2, out int r2) ? r2 : int.MaxValue;

                bool e1ShouldCut;
                // On equal ranks, in Selection the selected element cuts an unselected one. If
                // both or neither are selected, or outside Selection, the order is left as it is.
                if (rank1 == rank2)
                {
                    if (selectedIds != null)
                    {
                        bool isSelected1 = selectedIds.Contains(e1.Id);
                        bool isSelected2 = selectedIds.Contains(e2.Id);
                        if (isSelected1 && !isSelected2) e1ShouldCut = true;
                        else if (!isSelected1 && isSelected2) e1ShouldCut = false;
                        else return;
                    }
                    else return;
                }
                else
                {
                    // For example, a column at rank 0 against a floor at rank 2 gives 0 < 2, so
                    // the column should cut.
                    e1ShouldCut = rank1 < rank2;
                }

                // Check current cut direction: InvalidOperationException if no join exists
                bool currentE1IsCut = JoinGeometryUtils.IsCuttingElementInJoin(doc, e1, e2);

                // One switch flips the direction, and SwitchedCount counts only real changes.
                if (e1ShouldCut != currentE1IsCut)
                {
                    JoinGeometryUtils.SwitchJoinOrder(doc, e1, e2);
                    result.SwitchedCount++;
                }
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException) { }
            catch (System.InvalidOperationException) { }
        }

        /// <summary>
        /// Returns null for no categories, which callers treat as an empty result; a single
        /// category uses the simpler ElementCategoryFilter.
        /// </summary>
        private static ElementFilter BuildMultiCategoryFilter(IList<BuiltInCategory> categories)
        {
            if (categories == null || categories.Count == 0) return null;
            if (categories.Count == 1) return new ElementCategoryFilter(categories[0]);
            return new ElementMulticategoryFilter(categories);
        }

        /// <summary>
        /// False for a null element or one without a category, so unresolved ids are dropped.
        /// </summary>
        private static bool IsJoinableElement(Element e, HashSet<BuiltInCategory> allowedCats)
        {
            if (e?.Category == null) return false;
            return allowedCats.Contains((BuiltInCategory)e.Category.Id.Value);
        }

        public static int GetJoinCount(Document doc, Element element)
        {
            try
            {
                var joined = JoinGeometryUtils.GetJoinedElements(doc, element);
                // Any exception, or a null collection, gives 0.
                return joined?.Count ?? 0;
            }
            catch { return 0; }
        }
    }
}

/*
 * Links legend components to annotation elements by writing each legend's UniqueId into the
 * annotation's AQVNT_GuideId text parameter. GuideIdAutoAttachService does the matching in view
 * coordinates and GuideIdRepository does the lookups and writes. AttachByNearest walks the legends
 * from top to bottom and left to right, gives each one the lowest-scoring annotation it may still
 * use, and then drops that annotation from the pool. The writes go through Parameter.Set, which
 * Revit only accepts inside an open transaction, so callers must start one first. The small
 * classes at the end carry counters and issue records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace FenbeVel
{
    public static class GuideIdAutoAttachService
    {
        /// <summary>
        /// Calls the full overload with null candidates, so annotations are collected from the view
        /// itself.
        /// </summary>
        public static GuideIdAttachResult AttachByNearest(
            Document doc,
            View view,
            IReadOnlyList<Element> legendComponents,
            bool overwriteExisting)
        {
            return AttachByNearest(doc, view, legendComponents, null, overwriteExisting);
        }

        public static GuideIdAttachResult AttachByNearest(
            Document doc,
            View view,
            IReadOnlyList<Element> legendComponents,
            IReadOnlyList<Element> annotationCandidates,
            bool overwriteExisting)
        {
            var result = new GuideIdAttachResult();
            // A null argument or an empty legend list returns an all-zero result without touching
            // the document.
            if (doc == null || view == null || legendComponents == null || legendComponents.Count == 0)
            {
                return result;
            }

            // Caller-supplied candidates take precedence, which lets a family filter be applied
            // beforehand.
            var annotations = annotationCandidates != null
                ? annotationCandidates.ToList()
                : GuideIdRepository.GetAnnotationCandidates(doc, view.Id);
            // A working copy that shrinks as annotations are claimed, so one run links each
            // annotation at most once.
            var remaining = new List<Element>(annotations);
            // Sorting top-down then left-right sets which legend picks first when two compete for
            // the same annotation.
            var sortedLegends = legendComponents
                .Where(l => l != null)
                .OrderByDescending(l => GetCenter(l, view).Y)
                .ThenBy(l => GetCenter(l, view).X)
                .ToList();

            // Null legends are counted here because the sorted list has already dropped them.
            result.SkippedLockedOrInvalid += legendComponents.Count(l => l == null);

            foreach (var legend in sortedLegends)
            {
                var legendCenter = GetCenter(legend, view);
                Element best = null;
                var bestScore = double.MaxValue;

                // Ties keep the earlier annotation in list order because the comparison below is
                // strict.
                foreach (var anno in remaining)
                {
                    var existing = GuideIdRepository.GetGuideId(anno);
                    // When overwriting is off, an annotation that already holds a non-blank id
                    // stays as it is.
                    if (!overwriteExisting && !string.IsNullOrWhiteSpace(existing))
                    {
                        continue;
                    }

                    var param = anno.LookupParameter("AQVNT_GuideId");
                    if (param == null || param.IsReadOnly)
                    {
                        continue;
                    }

                    var annoCenter = GetCenter(anno, view);
                    var score = LinkScore(legendCenter, annoCenter);
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = anno;
                    }
                }

                if (best == null)
                {
                    result.SkippedNoCandidate++;
                    continue;
                }

                // If the write fails, the annotation stays in the pool and a later legend can
                // still try it.
                if (GuideIdRepository.TrySetGuideId(best, legend.UniqueId))
                {
                    result.Updated++;
                    remaining.Remove(best);
                }
                else
                {
                    result.SkippedLockedOrInvalid++;
                }
            }

            return result;
        }

        public static bool AttachManual(Element annotation, Element legend)
        {
            if (annotation == null || legend == null)
            {
                return false;
            }

            return GuideIdRepository.TrySetGuideId(annotation, legend.UniqueId);
        }

        /// <summary>
        /// Vertical distance weighs three times the horizontal one, so a match in the same row
        /// wins. For a legend at (0,0), an annotation at (5,0) scores 5 and one at (0,2) scores 6,
        /// even though the second is closer.
        /// </summary>
        public static double LinkScore(XYZ legendCenter, XYZ annoCenter)
        {
            var dxOrder = Math.Abs(annoCenter.X - legendCenter.X);
            var dyRow = Math.Abs(annoCenter.Y - legendCenter.Y);
            return dyRow * 3.0 + dxOrder;
        }

        /// <summary>
        /// Falls back from the view bounding box to the location point. Elements with neither get
        /// the origin, so they all score against (0,0,0).
        /// </summary>
        public static XYZ GetCenter(Element elem, View view)
        {
            var bb = elem.get_BoundingBox(view);
            if (bb != null)
            {
                return (bb.Min + bb.Max) / 2.0;
            }

            if (elem.Location is LocationPoint lp)
            {
                return lp.Point;
            }

            return XYZ.Zero;
        }
    }

    public sealed class GuideIdIssue
    {
        public GuideIdIssueKind Kind { get; set; }

        public string GuideId { get; set; } = string.Empty;

        public ElementId AnnotationId { get; set; } = ElementId.InvalidElementId;

        public ElementId LegendId { get; set; } = ElementId.InvalidElementId;

        public string Message { get; set; } = string.Empty;
    }

    public sealed class GuideIdAuditReport
    {
        public int MissingCount { get; set; }

        public int DuplicateCount { get; set; }

        public int OrphanCount { get; set; }

        public int UnlinkedCount { get; set; }

        /// <summary>
        /// Counts the Issues list, so it can differ from the four counters above, which are set on
        /// their own.
        /// </summary>
        public int TotalIssues => Issues.Count;

        public List<GuideIdIssue> Issues { get; } = new List<GuideIdIssue>();
    }

    /// <summary>
    /// Null legends and failed writes both land in SkippedLockedOrInvalid.
    /// </summary>
    public sealed class GuideIdAttachResult
    {
        public int Updated { get; set; }

        public int SkippedNoCandidate { get; set; }

        public int SkippedLockedOrInvalid { get; set; }
    }

    public sealed class LegendSyncRunResult
    {
        public int UpdatedGroups { get; set; }

        public string Message { get; set; } = string.Empty;
    }

    public static class GuideIdRepository
    {
        /// <summary>
        /// A null viewId scans the whole document. Otherwise only elements visible in that view are
        /// collected.
        /// </summary>
        public static List<Element> GetLegendComponents(Document doc, ElementId viewId = null)
        {
            var collector = viewId == null
                ? new FilteredElementCollector(doc)
                : new FilteredElementCollector(doc, viewId);

            return collector
                .OfCategory(BuiltInCategory.OST_LegendComponents)
                .WhereElementIsNotElementType()
                .ToList();
        }

        /// <summary>
        /// Only generic annotations and detail components that carry the AQVNT_GuideId parameter
        /// (matched by name) qualify.
        /// </summary>
        public static List<Element> GetAnnotationCandidates(Document doc, ElementId viewId = null)
        {
            var collector = viewId == null
                ? new FilteredElementCollector(doc)
                : new FilteredElementCollector(doc, viewId);

            return collector
                .WhereElementIsNotElementType()
                .WherePasses(new ElementMulticategoryFilter(new[]
                {
                    BuiltInCategory.OST_GenericAnnotation,
                    BuiltInCategory.OST_DetailComponents
                }))
                .Where(e => e.LookupParameter("AQVNT_GuideId") != null)
                .ToList();
        }

        public static string GetGuideId(Element annotation)
        {
            // A null element, a missing parameter and an unset value all give an empty string, so
            // callers cannot tell them apart.
            return annotation?.LookupParameter("AQVNT_GuideId")?.AsString() ?? string.Empty;
        }

        /// <summary>
        /// Returns false without writing for a null element, an empty id, or a missing or read-only
        /// parameter.
        /// </summary>
        public static bool TrySetGuideId(Element annotation, string guideId)
        {
            if (annotation == null || string.IsNullOrEmpty(guideId))
            {
                return false;
            }

            var param = annotation.LookupParameter("AQVNT_GuideId");
            if (param == null || param.IsReadOnly)
            {
                return false;
            }

            param.Set(guideId);
            return true;
        }

        /// <summary>
        /// Groups annotations by id with the default ordinal string comparer and skips blank ids.
        /// Annotations holding "A", "A" and "" give {"A": [first, second]}, so a list longer than
        /// one means a shared id.
        /// </summary>
        public static Dictionary<string, List<Element>> BuildGuideIdMap(IEnumerable<Element> annotations)
        {
            var map = new Dictionary<string, List<Element>>();
            foreach (var anno in annotations)
            {
                var guideId = GetGuideId(anno);
                if (string.IsNullOrWhiteSpace(guideId))
                {
                    continue;
                }

                if (!map.ContainsKey(guideId))
                {
                    map[guideId] = new List<Element>();
                }

                map[guideId].Add(anno);
            }

            return map;
        }
    }
}

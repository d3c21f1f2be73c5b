/*
 * Checks the links between annotations and legend components, where an annotation's GuideId is
 * meant to equal a legend component's UniqueId. The document overload gathers both element sets
 * through GuideIdRepository, optionally limited to one view, and passes them to the list overload.
 * That overload builds a GuideId-to-annotations map and records missing, duplicate, orphan and
 * unlinked cases as issues, with a matching counter for each, in one report.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FenbeVel;

public static class GuideIdAuditService
{
    /// <summary>
    /// A null viewId is passed to the repository unchanged, and the repository decides what scope
    /// it means.
    /// </summary>
    public static GuideIdAuditReport Audit(Document doc, ElementId? viewId = null)
    {
        var legends = GuideIdRepository.GetLegendComponents(doc, viewId);
        var annotations = GuideIdRepository.GetAnnotationCandidates(doc, viewId);
        return Audit(legends, annotations);
    }

    public static GuideIdAuditReport Audit(
        IReadOnlyList<Element> legends,
        IReadOnlyList<Element> annos)
    {
        var report = new GuideIdAuditReport();
        // ToDictionary throws if two legends share a UniqueId, so the legends passed in must have
        // distinct UniqueIds.
        var legendByUniqueId = legends.ToDictionary(x => x.UniqueId, x => x);
        var map = GuideIdRepository.BuildGuideIdMap(annos);

        foreach (var anno in annos)
        {
            var guideId = GuideIdRepository.GetGuideId(anno);
            if (string.IsNullOrWhiteSpace(guideId))
            {
                report.MissingCount++;
                report.Issues.Add(new GuideIdIssue
                {
                    Kind = GuideIdIssueKind.MissingGuideId,
                    AnnotationId = anno.Id,
                    Message = "Annotation missing AQVNT_GuideId."
                });
            }
        }

        // Counts annotations, not GuideIds: three annotations sharing one GuideId add three to
        // DuplicateCount. LegendId is filled only when a legend with that UniqueId exists.
        foreach (var pair in map.Where(x => x.Value.Count > 1))
        {
            foreach (var anno in pair.Value)
            {
                report.DuplicateCount++;
                report.Issues.Add(new GuideIdIssue
                {
                    Kind = GuideIdIssueKind.DuplicateGuideId,
                    GuideId = pair.Key,
                    AnnotationId = anno.Id,
                    LegendId = legendByUniqueId.TryGetValue(pair.Key, out var legend) ? legend.Id : ElementId.InvalidElementId,
                    Message = "Multiple annotations share the same GuideId."
                });
            }
        }

        // The duplicate and orphan checks are independent, so two annotations with GuideId "X" and
        // no legend "X" add 2 to DuplicateCount and 2 to OrphanCount.
        foreach (var pair in map.Where(x => !legendByUniqueId.ContainsKey(x.Key)))
        {
            foreach (var anno in pair.Value)
            {
                report.OrphanCount++;
                report.Issues.Add(new GuideIdIssue
                {
                    Kind = GuideIdIssueKind.OrphanGuideId,
                    GuideId = pair.Key,
                    AnnotationId = anno.Id,
                    Message = "GuideId points to a legend component that does not exist."
                });
            }
        }

        var linkedGuideIds = map.Keys.ToHashSet();
        // A legend is unlinked when no map key equals its UniqueId, and the issue stores that
        // UniqueId as its GuideId.
        foreach (var legend in legends.Where(x => !linkedGuideIds.Contains(x.UniqueId)))
        {
            report.UnlinkedCount++;
            report.Issues.Add(new GuideIdIssue
            {
                Kind = GuideIdIssueKind.UnlinkedLegendComponent,
                GuideId = legend.UniqueId,
                LegendId = legend.Id,
                Message = "Legend component is not linked by any annotation."
            });
        }

        return report;
    }
}

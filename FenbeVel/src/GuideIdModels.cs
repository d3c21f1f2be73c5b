/*
 * Shared guide ID types: the kind of exported item, the parameter name, the kinds of issue found,
 * and the scope to check.
 */
namespace FenbeVel
{
    public enum ExportItemType
    {
        Sheet,
        View
    }

    public static class GuideIdConstants
    {
        public const string ParameterName = "AQVNT_GuideId";
    }

    public enum GuideIdIssueKind
    {
        MissingGuideId,
        DuplicateGuideId,
        OrphanGuideId,
        UnlinkedLegendComponent
    }

    public enum GuideIdScopeMode
    {
        AllProject,
        ActiveView,
        SelectedLegend
    }
}

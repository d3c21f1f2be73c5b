/*
 * Builds small legend-view documents and checks the GuideId workflow on them: automatic attaching
 * of annotation tags to legend components, the audit of links, the status buckets of pair rows and
 * the pair rows of the manager model. LegendModel adds each element in its own committed
 * transaction, so tests can add legends and tags between attach runs. AutoAttach gathers legend
 * components and tag candidates for one view and runs the attach service inside a transaction. A
 * tag stores its legend's UniqueId as a string parameter, and an empty string leaves it unlinked.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace FenbeVel.Tests;

/// <summary>A legend view with door legend components and GuideId annotation symbols.</summary>
internal sealed class LegendModel
{
    public static readonly Category Doors = Category.GetCategory(null, BuiltInCategory.OST_Doors);
    public static readonly Category Legends = Category.GetCategory(null, BuiltInCategory.OST_LegendComponents);
    public static readonly Category Annotations = Category.GetCategory(null, BuiltInCategory.OST_GenericAnnotation);

    /// <summary>
    /// Each model owns a fresh document, so tests share no elements; only the three categories
    /// above are static and shared.
    /// </summary>
    public readonly Document Doc = new Document();
    public readonly View LegendView;
    public readonly FamilySymbol DoorType;
    public readonly FamilySymbol TagType;

    public LegendModel()
    {
        using var t = new Transaction(Doc, "Model");
        t.Start();
        LegendView = Doc.Add(new View { Name = "Door Legend", ViewType = ViewType.Legend });
        DoorType = Doc.Add(new FamilySymbol { Name = "900x2100", FamilyName = "Single Door", Category = Doors });
        // The door type gets a Type Mark of D1 through a string parameter bound to the built-in
        // type mark.
        DoorType.AddParameter(new InternalDefinition { Name = "Type Mark", BuiltInParameter = BuiltInParameter.ALL_MODEL_TYPE_MARK }, StorageType.String).Set("D1");
        Family tagFamily = Doc.Add(new Family { Name = "VNT_Door Tag", FamilyCategory = Annotations });
        // The tag type belongs to the tag family, whose Id is passed as the allowed tag family in
        // AutoAttach and in the pair-row test.
        TagType = Doc.Add(new FamilySymbol { Name = "Standard", FamilyName = tagFamily.Name, Family = tagFamily, Category = Annotations });
        t.Commit();
    }

    public Element Legend(double x, double y, ElementType shows = null, View view = null)
    {
        using var t = new Transaction(Doc, "Legend");
        t.Start();
        var legend = Doc.Add(new Element { Category = Legends, OwnerViewId = (view ?? LegendView).Id });
        legend.AddParameter(new InternalDefinition { Name = "Component Type", BuiltInParameter = BuiltInParameter.LEGEND_COMPONENT }, StorageType.ElementId)
            .Set((shows ?? DoorType).Id);
        // The box is two units square around the point, e.g. Legend(10, 0) spans x 9 to 11 and y
        // -1 to 1, at z 0.
        legend.SetBoundingBox(new BoundingBoxXYZ { Min = new XYZ(x - 1, y - 1, 0), Max = new XYZ(x + 1, y + 1, 0) });
        t.Commit();
        return legend;
    }

    public FamilyInstance Tag(double x, double y, string guideId = "", View view = null, FamilySymbol type = null)
    {
        using var t = new Transaction(Doc, "Tag");
        t.Start();
        var tag = Doc.Add(new FamilyInstance { Category = Annotations, TypeId = (type ?? TagType).Id, OwnerViewId = (view ?? LegendView).Id, Location = new LocationPoint(new XYZ(x, y, 0)) });
        tag.AddParameter(new InternalDefinition { Name = GuideIdConstants.ParameterName }, StorageType.String).Set(guideId);
        t.Commit();
        return tag;
    }

    public static string GuideIdOf(Element tag) => GuideIdRepository.GetGuideId(tag);
}

public class AttachedHostTests
{
    private static GuideIdAttachResult AutoAttach(LegendModel m, View view, bool overwrite = true)
    {
        // What Auto Attach collects for the legend view it works in.
        var categories = LegendFilterService.BuildSelectedCategories(true, false, false, false);
        List<Element> legends = LegendFilterService.GetScopedLegendComponents(m.Doc, new UIDocument(m.Doc), false, categories, view.Id);
        List<Element> tags = LegendFilterService.GetAnnotationCandidates(m.Doc, view.Id, new HashSet<ElementId> { m.TagType.Family.Id });
        GuideIdAttachResult result = null;
        // result is captured from the lambda, so it is only set once Run invokes the callback.
        AQTransactionUtils.Run(m.Doc, "Attach", () => result = GuideIdAutoAttachService.AttachByNearest(m.Doc, view, legends, tags, overwrite));
        return result;
    }

    [Fact]
    public void AutoAttachLinksEachTagToItsNearestLegendAndTheAuditFindsThemLinked()
    {
        var m = new LegendModel();
        Element left = m.Legend(0, 0), right = m.Legend(10, 0);
        FamilyInstance nearRight = m.Tag(10.5, -2), nearLeft = m.Tag(0.5, -2);

        // Each tag lies 0.5 across and 2 below one legend but 9.5 across from the other, so each
        // should go to the legend it sits under.
        GuideIdAttachResult result = AutoAttach(m, m.LegendView);

        Assert.Equal(2, result.Updated);
        Assert.Equal(left.UniqueId, LegendModel.GuideIdOf(nearLeft));
        Assert.Equal(right.UniqueId, LegendModel.GuideIdOf(nearRight));
        GuideIdAuditReport report = GuideIdAuditService.Audit(m.Doc, m.LegendView.Id);
        Assert.Equal(0, report.TotalIssues);
    }

    [Fact]
    public void ATagInTheSameRowWinsOverACloserOneBelowAndLinkedTagsStayUnlessOverwriting()
    {
        var m = new LegendModel();
        Element legend = m.Legend(0, 0);
        FamilyInstance below = m.Tag(1, -2), sameRow = m.Tag(5, 0);

        AutoAttach(m, m.LegendView);

        // Pins the score of a tag one across and two below at 7; though that tag is nearer in a
        // straight line than the one 5 across in the same row, the same-row tag is the one linked
        // and the tag below keeps an empty GuideId.
        Assert.Equal(7, GuideIdAutoAttachService.LinkScore(XYZ.Zero, new XYZ(1, -2, 0)));
        Assert.Equal(legend.UniqueId, LegendModel.GuideIdOf(sameRow));
        Assert.Equal("", LegendModel.GuideIdOf(below));

        // The new legend at (5,1) sits beside the linked tag, yet with overwrite false that tag
        // keeps its link, only the unlinked tag below goes to the new legend, and one item is
        // counted as skipped for lack of a candidate.
        Element other = m.Legend(5, 1);
        GuideIdAttachResult kept = AutoAttach(m, m.LegendView, overwrite: false);
        Assert.Equal(legend.UniqueId, LegendModel.GuideIdOf(sameRow));
        Assert.Equal(other.UniqueId, LegendModel.GuideIdOf(below));
        Assert.Equal(1, kept.SkippedNoCandidate);
    }

    [Fact]
    public void AutoAttachInOneLegendViewLeavesTheTagsOfAnotherLegendView()
    {
        // Auto Attach now works on the legend view it measures in, whatever the scope.
        var m = new LegendModel();
        View otherView;
        using (var t = new Transaction(m.Doc, "View"))
        {
            t.Start();
            otherView = m.Doc.Add(new View { Name = "Window Legend", ViewType = ViewType.Legend });
            t.Commit();
        }
        Element legend = m.Legend(0, 0);
        FamilyInstance elsewhere = m.Tag(0, 0, view: otherView), here = m.Tag(3, -3);

        AutoAttach(m, m.LegendView);

        Assert.Equal(legend.UniqueId, LegendModel.GuideIdOf(here));
        Assert.Equal("", LegendModel.GuideIdOf(elsewhere));
        // The null box shows the other view's tag has no extent in the legend view.
        Assert.Null(elsewhere.get_BoundingBox(m.LegendView));
    }

    [Fact]
    public void AuditCountsMissingDuplicateOrphanAndUnlinkedAndNamesTheParameter()
    {
        var m = new LegendModel();
        Element unlinked = m.Legend(0, 0);
        var tags = new List<Element> { m.Tag(0, 0, "G"), m.Tag(1, 0, "G"), m.Tag(2, 0, "G"), m.Tag(3, 0, " ") };

        // Here the audit takes explicit lists: the whitespace-only GuideId counts as missing, the
        // three tags sharing G are duplicates and, since no legend has UniqueId G, also orphans,
        // and the legend no tag points to is unlinked.
        GuideIdAuditReport report = GuideIdAuditService.Audit(new[] { unlinked }, tags);

        Assert.Equal(1, report.MissingCount);
        Assert.Equal(3, report.DuplicateCount);
        Assert.Equal(3, report.OrphanCount);
        Assert.Equal(1, report.UnlinkedCount);
        GuideIdIssue missing = report.Issues.Single(i => i.Kind == GuideIdIssueKind.MissingGuideId);
        Assert.Contains(GuideIdConstants.ParameterName, missing.Message);
        Assert.Equal(unlinked.Id, report.Issues.Single(i => i.Kind == GuideIdIssueKind.UnlinkedLegendComponent).LegendId);
    }

    [Fact]
    public void PairRowsMapTheirStatusToAStatusBucket()
    {
        // Any status other than Linked or Unlinked falls to Warning.
        Assert.Equal("Ready", new GuideIdPairItem { Status = "Linked" }.StatusBucket);
        Assert.Equal("Error", new GuideIdPairItem { Status = "Unlinked" }.StatusBucket);
        Assert.Equal("Warning", new GuideIdPairItem { Status = "xyz" }.StatusBucket);
    }

    [Fact]
    public void ALegendWithNoTagStaysUnlinkedWhenTheNearestTagIsLinkedToAnotherLegend()
    {
        var m = new LegendModel();
        m.Doc.ActiveView = m.LegendView;
        Element unlinked = m.Legend(0, 0), other = m.Legend(10, 0);
        var legends = new List<Element> { unlinked, other };
        var tags = new List<Element> { m.Tag(10.5, -2, other.UniqueId) };

        // BuildPairRows is private and static, so it is reached by reflection, with the legend and
        // tag lists passed twice and the same tag family and categories AutoAttach uses.
        var rows = (List<GuideIdPairItem>)BareViewModel.CallStatic(typeof(GuideIdManagerModel), "BuildPairRows", m.Doc, legends, tags, legends, tags,
            new HashSet<ElementId> { m.TagType.Family.Id }, LegendFilterService.BuildSelectedCategories(true, false, false, false));

        // The only tag lies nearest the legend at 10 and already carries its UniqueId, so the
        // legend at 0 gets no pair and stays Unlinked.
        Assert.Equal("Unlinked", rows.Single(r => r.LegendElementId == unlinked.Id).Status);
        Assert.Equal("Linked", rows.Single(r => r.LegendElementId == other.Id).Status);
    }
}

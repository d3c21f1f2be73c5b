/*
 * Checks DimensionGridModel.CreateGridDimensions on three parallel grids in a 1:50 plan. It should
 * add a chain through all the grids and an overall dimension between the outer two, both owned by
 * the active view and using the given type.
 */
using Autodesk.Revit.DB;

namespace FenbeVel.Tests;

public class AutoDimGridTests
{
    [Fact]
    public void GridsGetAChainInSpacingOrderAndAnOverallDimension10MmOnPaperAlong()
    {
        var doc = new Document();
        Grid GridAt(double x) => doc.Add(new Grid { Curve = Line.CreateBound(new XYZ(x, 0, 0), new XYZ(x, 30, 0)) });
        using var t = new Transaction(doc, "Model");
        t.Start();
        doc.ActiveView = doc.Add(new ViewPlan { Name = "Level 1", Scale = 50 });
        // The grids are added out of position order, x = 0, 20, 10, so the chain has to sort them.
        Grid g1 = GridAt(0), g2 = GridAt(20), g3 = GridAt(10);
        DimensionType linear = doc.Add(new DimensionType { Name = "Linear - 2.5mm", StyleType = DimensionStyleType.Linear });
        t.Commit();
        var pt = new XYZ(5, -5, 0);

        DimensionGridModel.CreateGridDimensions(doc, (Line)g1.Curve, new List<Grid> { g1, g2, g3 }, pt, linear);

        List<Dimension> dims = new FilteredElementCollector(doc).OfClass(typeof(Dimension)).Cast<Dimension>().ToList();
        Assert.Equal(2, dims.Count);
        Dimension chain = dims.Single(d => d.References.Size == 3), overall = dims.Single(d => d.References.Size == 2);
        // The chain is sorted by x from 20 down to 0, matching its -X direction; the overall
        // dimension keeps only the two ends.
        Assert.Equal(new[] { g2.Id, g3.Id, g1.Id }, chain.References.Select(r => r.ElementId));
        Assert.Equal(new[] { g2.Id, g1.Id }, overall.References.Select(r => r.ElementId));
        Assert.True(((Line)chain.Curve).Origin.IsAlmostEqualTo(pt));
        // 10 mm on paper at 1:50 is 10 / 304.8 × 50 ≈ 1.64 ft in the model, added to the pick
        // point's Y.
        Assert.True(((Line)overall.Curve).Origin.IsAlmostEqualTo(new XYZ(5, -5 + 10 / 304.8 * 50, 0)));
        Assert.True(((Line)chain.Curve).Direction.IsAlmostEqualTo(-XYZ.BasisX));
        Assert.All(dims, d => Assert.Same(linear, d.DimensionType));
        Assert.All(dims, d => Assert.Equal(doc.ActiveView.Id, d.OwnerViewId));
    }
}

/*
 * Tests the part-division planner, which lays cut lines in UV millimetres over a face outline for
 * several tile patterns and splits spans around holes. The tests also cover the Wall Part Tools
 * engine's preview and licence check on a picked part face, the view model's translation of
 * distribution labels into request values, and policy helpers for volumes, gaps, categories and
 * division target ids.
 */
using Autodesk.Revit.DB;
using static FenbeVel.Tests.ModelingTestModel;

namespace FenbeVel.Tests;

public class WallPartToolsTests
{
    /// <summary>
    /// Gives a square with its corner at the origin and side size, in millimetres, listed
    /// counter-clockwise.
    /// </summary>
    private static AQPartPoint2[] Square(double size) =>
        new[] { new AQPartPoint2(0, 0), new AQPartPoint2(size, 0), new AQPartPoint2(size, size), new AQPartPoint2(0, size) };

    [Theory]
    [InlineData("Grid")]
    [InlineData("RunningBond")]
    [InlineData("Herringbone")]
    [InlineData("Chevron")]
    [InlineData("Hexagon")]
    public void PartDivisionPlansEachPatternInsideTheFace(string pattern)
    {
        // Every pattern gets the same 1000 mm square with 300 mm spacing, 300 x 150 tiles, a 150
        // mm offset and a 45 degree angle.
        AQPartDivisionPlan plan = AQPartDivisionPlanner.Plan(new AQPartDivisionPlanRequest
        {
            Outer = Square(1000), Pattern = pattern, EnableU = true, EnableV = true, SpacingUmm = 300, SpacingVmm = 300,
            TileLengthMm = 300, TileHeightMm = 150, BondOffsetMm = 150, AngleDeg = 45
        });

        Assert.Equal("Ready", plan.Status);
        Assert.NotEmpty(plan.Cuts);
        // Every cut end must lie within the square, allowing 0.01 mm for rounding.
        Assert.All(plan.Cuts, c => Assert.True(new[] { c.StartU, c.StartV, c.EndU, c.EndV }.All(x => x >= -0.01 && x <= 1000.01)));
    }

    [Fact]
    public void WallPartToolsPreviewsTheCutsOnAPickedPartFace()
    {
        Document doc = NewDocument(out Level ground, out _, out WallType type);
        var (part, face) = InTransaction(doc, () =>
        {
            Wall wall = Wall.Create(doc, Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)), type.Id, ground.Id, 10, 0, false, false);
            Part p = doc.Add(new Part { Category = Category.GetCategory(doc, BuiltInCategory.OST_Parts) });
            p.SourceElementIds.Add(new LinkElementId(wall.Id));
            p.OriginalCategoryIds.Add(new ElementId(BuiltInCategory.OST_Walls));
            // The part face is 1000 mm square, converted to feet for the bounds, and the part
            // records the wall as its source and Walls as its original category.
            return (p, new PlanarFace(p, XYZ.Zero, XYZ.BasisX, XYZ.BasisZ, new BoundingBoxUV(0, 0, 1000 / 304.8, 1000 / 304.8)));
        });
        // The request carries the document's CreationGUID, and names the part by unique id and the
        // face by stable reference.
        var request = new WallPartToolsRequest
        {
            ExpectedDocumentCreationGuid = doc.CreationGUID.ToString(), Operation = "DivideParts", PartUniqueId = part.UniqueId,
            FaceStableReference = face.Reference.ConvertToStableRepresentation(doc), SpacingUmm = 300
        };

        // Analyze only previews: 300 mm spacing along U on a 1000 mm face gives cuts at 300, 600
        // and 900, three in all.
        WallPartToolsResult result = WallPartToolsEngine.Analyze(doc, request);
        WallPartToolsResult divide = WallPartToolsEngine.Execute(doc, new WallPartToolsRequest
        {
            ExpectedDocumentCreationGuid = request.ExpectedDocumentCreationGuid, Operation = "DivideParts", PartUniqueId = part.UniqueId,
            FaceStableReference = request.FaceStableReference, SpacingUmm = 300, PreviewOnly = false
        });

        Assert.True(result.Success, result.Message);
        Assert.Equal(("Preview", 3), (result.Status, result.CutCount));
        Assert.All(result.Cuts, c => Assert.Equal("U", c.Axis));
        // Execute with PreviewOnly false is expected to fail and carry the Wall Part Tools
        // permission message.
        Assert.False(divide.Success);
        Assert.Contains("Không có quyền Wall Part Tools", divide.Message);
    }

    [Fact]
    public void WallPartToolsSendsTheVDistributionChosenForV()
    {
        // The view model holds display labels with spaces. BuildRequest must send V its own
        // choice, not U's, with the spaces removed.
        var vm = Bare<WallPartToolsViewModel>(("_distributionU", "Fixed Spacing"), ("<DistributionV>k__BackingField", "Equal Divisions"));

        var request = (WallPartToolsRequest)Call(vm, "BuildRequest", true);

        Assert.Equal(("FixedSpacing", "EqualDivisions"), (request.DistributionU, request.DistributionV));
    }

    [Fact]
    public void GridPlansCutsBySpacingOrEqualDivisionsAndSplitsSpansAroundHoles()
    {
        // Fixed spacing of 300 cuts at 300, 600 and 900, while four equal columns cut at 250, 500
        // and 750.
        var spaced = AQPartDivisionPlanner.Plan(new AQPartDivisionPlanRequest { Outer = Square(1000), EnableU = true, SpacingUmm = 300 });
        var equal = AQPartDivisionPlanner.Plan(new AQPartDivisionPlanRequest { Outer = Square(1000), EnableU = true, DistributionU = "EqualDivisions", Columns = 4 });
        var hole = new[] { new AQPartPoint2(400, 400), new AQPartPoint2(600, 400), new AQPartPoint2(600, 600), new AQPartPoint2(400, 600) };
        // Two equal columns put one cut at U 500, which the 400 to 600 hole splits into spans from
        // 0 to 400 and from 600 to 1000.
        var holed = AQPartDivisionPlanner.Plan(new AQPartDivisionPlanRequest { Outer = Square(1000), Holes = new[] { hole }, EnableU = true, DistributionU = "EqualDivisions", Columns = 2 });

        Assert.Equal(new[] { 300.0, 600, 900 }, spaced.Cuts.Select(c => c.StartU));
        Assert.All(spaced.Cuts, c => Assert.Equal((0.0, 1000.0), (c.StartV, c.EndV)));
        Assert.Equal(new[] { 250.0, 500, 750 }, equal.Cuts.Select(c => c.StartU));
        Assert.Equal(new[] { (0.0, 400.0), (600.0, 1000.0) }, holed.Cuts.Select(c => (c.StartV, c.EndV)));
        // An unknown pattern name gives an Invalid plan.
        Assert.Equal("Invalid", AQPartDivisionPlanner.Plan(new AQPartDivisionPlanRequest { Outer = Square(1000), Pattern = "Basket" }).Status);
        // A chevron with 100 mm tiles at 89 degrees is expected to be refused as Invalid.
        Assert.Equal("Invalid", AQPartDivisionPlanner.Plan(new AQPartDivisionPlanRequest { Outer = Square(1000), Pattern = "Chevron", TileLengthMm = 100, TileHeightMm = 100, AngleDeg = 89 }).Status);
    }

    [Fact]
    public void DivisionCutsExtendPastTheBoundaryAtTheirBoundaryEndsOnly()
    {
        // A horizontal cut at V 500 running from U 0 to 100; only its U 0 end lies on the square's
        // boundary.
        var cut = new AQPartDivisionCut { Axis = "V", Finite = true, StartU = 0, StartV = 500, EndU = 100, EndV = 500 };
        // ExtendForDivision pushes both ends out by 10. ExtendBoundaryEnd moves only the end at U
        // 0, on the square's edge, and keeps the cut finite.
        AQPartDivisionCut both = AQPartDivisionPlanner.ExtendForDivision(cut, 10);
        AQPartDivisionCut boundary = AQPartDivisionPlanner.ExtendBoundaryEnd(cut, Square(1000), 10);

        Assert.Equal((-10.0, 110.0), (both.StartU, both.EndU));
        Assert.Equal((-10.0, 100.0), (boundary.StartU, boundary.EndU));
        Assert.True(boundary.Finite);
    }

    [Fact]
    public void PartPolicyChecksVolumesGapsCategoriesAndTargets()
    {
        // With a 2e6 base and 0.001 of it being 2000, a difference of 1500 passes and one of 2500
        // fails.
        Assert.True(AQWallPartPolicy.VolumeConserved(2e6, 2e6 + 1500, 1, .001));
        Assert.False(AQWallPartPolicy.VolumeConserved(2e6, 2e6 + 2500, 1, .001));
        // A smaller result volume is acceptable with the flag set, but one just 2 over the
        // original is not.
        Assert.True(AQWallPartPolicy.VolumeAcceptable(2e6, 1e6, true, 1, .001));
        Assert.False(AQWallPartPolicy.VolumeAcceptable(2e6, 2e6 + 2, true, 1, .001));
        // The source id comes first, followed by the other ids with duplicates removed; with the
        // flag false only the source is kept.
        Assert.Equal(new long[] { 5, 1, 2 }, AQWallPartPolicy.DivisionTargetIds(5, new long[] { 1, 5, 2, 2 }, true));
        Assert.Equal(new long[] { 5 }, AQWallPartPolicy.DivisionTargetIds(5, new long[] { 1, 2 }, false));
        // A negative gap is invalid; ceilings are a supported original category and roofs are not.
        Assert.False(AQWallPartPolicy.IsValidGapMm(-1));
        Assert.True(AQWallPartPolicy.IsSupportedOriginalCategory("OST_Ceilings"));
        Assert.False(AQWallPartPolicy.IsSupportedOriginalCategory("OST_Roofs"));
    }
}

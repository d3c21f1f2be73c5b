/*
 * Checks the terrain engine, which raises hills over a grid. It either creates a new toposolid or
 * edits a floor's slab shape, and measures heights from the surface top or from a datum. It blends
 * overlapping hills by sum or max, can keep only fill or only cut, and chains boundary curves into
 * a plan loop within a small gap tolerance.
 */
using Autodesk.Revit.DB;

namespace FenbeVel.Tests;

public class TerrainFormTests
{
    /// <summary>
    /// A point crest is flat within 2 ft of (x, 0) and falls along a cosine slope over the next 8
    /// ft, so the hill ends 10 ft from its centre.
    /// </summary>
    private static TerrainPeak Hill(double x, double heightFeet, TerrainHeightReference reference, double datumFeet) => new TerrainPeak
    {
        CrestKind = TerrainCrestKind.Point, X = x, Y = 0, TopRadiusFeet = 2, FootKind = TerrainFootKind.Width,
        SlopeWidthFeet = 8, HeightFeet = heightFeet, Profile = PeakFalloffProfile.Cosine,
        HeightReference = reference, DatumElevationFeet = datumFeet,
    };

    [Fact]
    public void CreateRaisesATopPlaneHillAboveTheLevelAndAFromLevelHillAboveItsRefLevel()
    {
        var doc = new Document();
        Level level, refLevel;
        ToposolidType type;
        using (var t = new Transaction(doc, "Model"))
        {
            t.Start();
            // The working level is at 10 ft and the reference level at 20 ft; the two differ so
            // the tests can tell which base each hill uses.
            level = doc.Add(new Level { Name = "L1", Elevation = 10 });
            refLevel = doc.Add(new Level { Name = "Ref", Elevation = 20 });
            type = doc.Add(new ToposolidType { Name = "Site" });
            t.Commit();
        }
        // As the view model builds it: every row carries its Ref Level as datum.
        var request = new TerrainFormRequest
        {
            Peaks = new List<TerrainPeak>
            {
                Hill(0, 5, TerrainHeightReference.TopPlane, refLevel.Elevation),
                Hill(40, 2, TerrainHeightReference.FromLevel, refLevel.Elevation),
            },
            GridSpacingFeet = 1, OutputMode = TerrainOutputMode.CreateNew, BlendMode = TerrainBlendMode.Max,
            LevelId = level.Id, ToposolidTypeId = type.Id, TargetId = ElementId.InvalidElementId,
        };

        // CreateNew places a new toposolid of the given type on L1, sampled on a 1 ft grid, and
        // the hills 40 ft apart do not overlap.
        TerrainFormResult result = TerrainFormEngine.Execute(doc, request);

        Assert.True(result.Success, string.Join("\n", result.Messages));
        var topo = (Toposolid)doc.GetElement(new ElementId(result.CreatedElementIdValue));
        List<XYZ> vertices = topo.GetSlabShapeEditor().SlabShapeVertices.Select(v => v.Position).ToList();
        // All but four vertices are counted as added points.
        Assert.Equal(result.AddedPointCount, vertices.Count - 4);
        // A 1.9 ft radius stays inside the 2 ft flat crest, so every vertex found carries the full
        // height.
        List<XYZ> onTopPlaneCrest = vertices.Where(p => Math.Sqrt(p.X * p.X + p.Y * p.Y) < 1.9).ToList();
        List<XYZ> onFromLevelCrest = vertices.Where(p => Math.Sqrt((p.X - 40) * (p.X - 40) + p.Y * p.Y) < 1.9).ToList();
        Assert.NotEmpty(onTopPlaneCrest);
        Assert.NotEmpty(onFromLevelCrest);
        // TopPlane measures from the new surface at the level's 10 ft, so 10 + 5 = 15.
        Assert.All(onTopPlaneCrest, p => Assert.Equal(15, p.Z, 9));
        // FromLevel measures from the 20 ft datum rather than the 10 ft level, so 20 + 2 = 22.
        Assert.All(onFromLevelCrest, p => Assert.Equal(22, p.Z, 9));
        Assert.True(result.FillVolumeCubicFeet > 0);
        // Both hills only raise the ground, so there is fill and no cut.
        Assert.Equal(0, result.CutVolumeCubicFeet);
    }

    [Fact]
    public void EditRaisesAHillOnAFloorFromTheFloorsTop()
    {
        var doc = new Document();
        Floor floor = null;
        SurfaceShapes.InTransaction(doc, () =>
        {
            Level level = doc.Add(new Level { Name = "L1", Elevation = 0 });
            // A 20 × 20 ft floor centred on the origin, with its top at Z = 0 and 1 ft thick.
            floor = SurfaceShapes.Give(doc.Add(new Floor { LevelId = level.Id }), SurfaceShapes.Slab(SurfaceShapes.Rect(-10, -10, 10, 10, 0), 1));
            // The bounding box matches the slab: top at 0, bottom at −1.
            floor.SetBoundingBox(new BoundingBoxXYZ { Min = new XYZ(-10, -10, -1), Max = new XYZ(10, 10, 0) });
        });
        var request = new TerrainFormRequest
        {
            Peaks = new List<TerrainPeak> { Hill(0, 3, TerrainHeightReference.TopPlane, 0) },
            GridSpacingFeet = 1, OutputMode = TerrainOutputMode.EditExisting, BlendMode = TerrainBlendMode.Max, TargetId = floor.Id,
        };

        TerrainFormResult result = TerrainFormEngine.Execute(doc, request);

        Assert.True(result.Success, string.Join("\n", result.Messages));
        List<XYZ> crest = floor.GetSlabShapeEditor().SlabShapeVertices.Select(v => v.Position).Where(p => Math.Sqrt(p.X * p.X + p.Y * p.Y) < 1.9).ToList();
        Assert.NotEmpty(crest);
        // Measured from the floor's top at 0, the crest of the 3 ft hill is at 3.
        Assert.All(crest, p => Assert.Equal(3, p.Z, 9));
    }

    [Fact]
    public void SumAddsOverlappingTopPlaneHillsWhileMaxKeepsTheBiggestChangeAndFillOnlyDropsCuts()
    {
        TerrainPeak a = Hill(0, 3, TerrainHeightReference.TopPlane, 0), b = Hill(0, 4, TerrainHeightReference.TopPlane, 0);
        // Each peak gets bounds of ±10 ft, the reach of its slope.
        foreach (TerrainPeak p in new[] { a, b }) { p.BoundMinX = p.BoundMinY = -10; p.BoundMaxX = p.BoundMaxY = 10; }
        var request = new TerrainFormRequest { Peaks = new List<TerrainPeak> { a, b }, BlendMode = TerrainBlendMode.Sum };

        // Sum stacks the two crests at the centre: 3 + 4 = 7.
        Assert.Equal(7, TerrainFormEngine.EvaluateDelta(0, 0, 0, request, null), 9);
        // Half way down the slope (t = 0.5) the cosine profile gives half the height.
        Assert.Equal(3.5, TerrainFormEngine.EvaluateDelta(6, 0, 0, request, null), 9);
        // 10.5 ft is past the 10 ft foot, so there is no change.
        Assert.Equal(0, TerrainFormEngine.EvaluateDelta(10.5, 0, 0, request, null));

        request.BlendMode = TerrainBlendMode.Max;
        // Max keeps the larger crest, 4.
        Assert.Equal(4, TerrainFormEngine.EvaluateDelta(0, 0, 0, request, null), 9);

        b.HeightFeet = -6;
        request.AdjustMode = TerrainAdjustMode.FillOnly;
        // With b at −6, FillOnly returns 0 here, not a's +3.
        Assert.Equal(0, TerrainFormEngine.EvaluateDelta(0, 0, 0, request, null));
        request.AdjustMode = TerrainAdjustMode.CutOnly;
        // CutOnly keeps the −6 cut.
        Assert.Equal(-6, TerrainFormEngine.EvaluateDelta(0, 0, 0, request, null), 9);
    }

    [Fact]
    public void CurvesChainIntoALoopInAnyOrderAndDirectionButAGapIsRefused()
    {
        XYZ a = new XYZ(0, 0, 0), b = new XYZ(4, 0, 0), c = new XYZ(4, 4, 0), d = new XYZ(0, 4, 0);
        // Two of the four sides run against the loop's direction, and the order is shuffled.
        var shuffled = new List<Curve> { Line.CreateBound(a, b), Line.CreateBound(d, c), Line.CreateBound(b, c), Line.CreateBound(a, d) };

        Assert.True(TerrainFormEngine.TryChainCurvesToLoopXY(shuffled, out List<UV> loop, out _));
        // The closed square comes back as four plan points.
        Assert.Equal(4, loop.Count);

        // 3 mm is past the 2 mm chaining tolerance.
        shuffled[3] = Line.CreateBound(new XYZ(0, 3 / 304.8, 0), d);
        Assert.False(TerrainFormEngine.TryChainCurvesToLoopXY(shuffled, out _, out string error));
        Assert.NotNull(error);
    }
}

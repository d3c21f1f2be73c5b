/*
 * Checks the slab-edge engine on a 10 × 6 floor with a 2 × 2 hole. In railing mode it lays one
 * railing per boundary loop and tags each railing with its floor, and a second run leaves the
 * railing count unchanged. The tests also check failure counts, closing loose curves into loops,
 * and the centre profile anchor.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using static FenbeVel.Tests.SurfaceShapes;

namespace FenbeVel.Tests;

public class SlabEdgeTests
{
    /// <summary>
    /// Builds the shared fixture inside one transaction. The outer loop is 32 ft around and the
    /// hole 8 ft around, so the railings total 40 ft.
    /// </summary>
    private static (Document doc, Floor floor, RailingType type, Level level) FloorWithHole()
    {
        var doc = new Document();
        // The locals start as null because the compiler cannot tell that the lambda runs, and they
        // are read after it.
        Floor floor = null; RailingType type = null; Level level = null;
        InTransaction(doc, () =>
        {
            level = doc.Add(new Level { Name = "L1", Elevation = 0 });
            type = doc.Add(new RailingType { Name = "900mm" });
            // Rect yields its corners counter-clockwise; reversing them makes the hole clockwise,
            // as Slab expects for holes.
            var hole = Rect(4, 2, 6, 4, 0).Reverse().ToList();
            floor = Give(doc.Add(new Floor { Name = "Slab", LevelId = level.Id }), Slab(Rect(0, 0, 10, 6, 0), 1, hole));
        });
        return (doc, floor, type, level);
    }

    [Fact]
    public void RailingModeRunsOneRailingAlongEachLoopOfTheFloorAndReplacesItOnARerun()
    {
        var (doc, floor, type, level) = FloorWithHole();
        var request = new SlabEdgeRequest { Mode = SlabEdgeCreationMode.UseRailing, RailingTypeId = type.Id };

        SlabEdgeResult first = SlabEdgeEngine.ExecuteBatch(doc, new[] { floor.Id }, request);
        // The second run on the same floor checks replacement: afterwards there are still only two
        // railings, and the run reports creating two.
        SlabEdgeResult again = SlabEdgeEngine.ExecuteBatch(doc, new[] { floor.Id }, request);

        Assert.True(first.Success, string.Join("\n", first.Messages));
        Assert.Equal(2, first.PerimeterLoopCount);
        Assert.Equal(40, first.TotalPerimeterFeet, 6);
        Assert.Equal(2, again.CreatedRailingCount);
        List<Railing> railings = new FilteredElementCollector(doc).OfClass(typeof(Railing)).Cast<Railing>().ToList();
        Assert.Equal(2, railings.Count);
        Assert.Equal(new[] { 8.0, 32.0 }, railings.Select(r => Math.Round(r.Path.GetExactLength(), 6)).OrderBy(x => x));
        // No level chosen: the railings stand on the floor's own level.
        Assert.All(railings, r => Assert.Equal(level.Id, r.LevelId));
        // The Comments value is a fixed prefix plus the floor id, which ties each railing to the
        // floor it edges.
        Assert.All(railings, r => Assert.Equal("FenbeVel.31.SlabEdge.Railing.Floor-" + floor.Id.Value, Comments(r).AsString()));
    }

    [Fact]
    public void RailingModeWithoutARailingTypeFailsTheFloorAndCreatesNothing()
    {
        var (doc, floor, _, _) = FloorWithHole();

        // No RailingTypeId is set, so railing mode has no type to place.
        SlabEdgeResult result = SlabEdgeEngine.ExecuteBatch(doc, new[] { floor.Id }, new SlabEdgeRequest { Mode = SlabEdgeCreationMode.UseRailing });

        Assert.False(result.Success);
        Assert.Equal(1, result.FailedFloorCount);
        Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(Railing)));
    }

    [Fact]
    public void AnElementThatIsNotAFloorCountsAsAFailedFloor()
    {
        var doc = new Document();
        Level level = null;
        InTransaction(doc, () => level = doc.Add(new Level { Name = "L1" }));

        // The same id is passed twice but FloorCount is 1, so a duplicate is counted once; a level
        // is not a floor, so it counts as failed.
        SlabEdgeResult result = SlabEdgeEngine.ExecuteBatch(doc, new[] { level.Id, level.Id }, new SlabEdgeRequest { Mode = SlabEdgeCreationMode.UseRailing });

        Assert.Equal(1, result.FloorCount);
        Assert.Equal(1, result.FailedFloorCount);
    }

    [Fact]
    public void ShuffledAndReversedLinesCloseIntoOneLoop()
    {
        var square = Loop(Rect(0, 0, 2, 2, 0)).ToList();
        // The edges come in the order 2, reversed 0, 3, reversed 1, so the loop builder must both
        // reorder and flip curves; the closed loop still measures 4 × 2 = 8.
        var shuffled = new List<Curve> { square[2], square[0].CreateReversed(), square[3], square[1].CreateReversed() };

        Assert.True(SlabEdgeEngine.TryBuildClosedCurveLoops(shuffled, out List<CurveLoop> loops, out _));

        Assert.Single(loops);
        Assert.False(loops[0].IsOpen());
        Assert.Equal(8, loops[0].GetExactLength(), 9);
    }

    [Fact]
    public void AnOpenChainDoesNotCloseIntoALoop()
    {
        var square = Loop(Rect(0, 0, 2, 2, 0)).ToList();

        // Three of the four sides leave a gap, so the call fails and must give a non-empty reason.
        Assert.False(SlabEdgeEngine.TryBuildClosedCurveLoops(square.Take(3).ToList(), out _, out string reason));
        Assert.False(string.IsNullOrEmpty(reason));
    }

    [Fact]
    public void TheCentreAnchorIsTheMiddleOfTheProfileBox()
    {
        // The bounds run u from 0 to 2 and v from 0 to 4, so the centre is (1, 2).
        UV point = SlabEdgeEngine.ResolveAnchorPoint(0, 2, 0, 4, SlabEdgeProfileAnchor.Center);

        Assert.Equal(1, point.U, 9);
        Assert.Equal(2, point.V, 9);
    }
}

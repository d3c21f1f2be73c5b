/*
 * Checks ToposolidProEngine's plan-geometry helpers on slab solids whose rectangular footprints
 * are turned about the origin. Trench passes Slab a 10 by 2 ft rectangle at elevation 1, rotated
 * by the given angle, so each expected point can be built with the same Turn call. The tests cover
 * three things: collecting trench-end points under the request's corner and spacing options,
 * fitting the tightest rectangle to a turned outline, and merging near-duplicate plan points.
 */
using Autodesk.Revit.DB;
using static FenbeVel.Tests.SurfaceShapes;

namespace FenbeVel.Tests;

public class ToposolidProTests
{
    /// <summary>
    /// Rotates (x, y) counterclockwise about the origin and sets Z separately; for example,
    /// Turn(10, 0, 30, z) gives about (8.660, 5.000, z).
    /// </summary>
    private static XYZ Turn(double x, double y, double degrees, double z)
    {
        double a = degrees * Math.PI / 180;
        return new XYZ(x * Math.Cos(a) - y * Math.Sin(a), x * Math.Sin(a) + y * Math.Cos(a), z);
    }

    private static Solid Trench(double degrees) =>
        Slab(new[] { Turn(0, 0, degrees, 1), Turn(10, 0, degrees, 1), Turn(10, 2, degrees, 1), Turn(0, 2, degrees, 1) }, 1);

    [Fact]
    public void TrenchEndsGiveTheCornersOfTheTargetFootprintAndPointsAlongItsLongSides()
    {
        var request = new ToposolidProRequest
        {
            BoundaryMode = BoundaryMode.TrenchEnds, AddCornerPoints = true, AddIntermediatePoints = true, IntermediateSpacingFeet = 4,
        };

        // Expects the four footprint corners plus points every 4 ft along the two 10 ft sides, at
        // 4 and 8. The 2 ft ends are shorter than the spacing, so they get none.
        List<XYZ> points = ToposolidProEngine.CollectTrenchEndPoints(new[] { Trench(30) }, request);

        var expected = new[] { Turn(0, 0, 30, 0), Turn(10, 0, 30, 0), Turn(10, 2, 30, 0), Turn(0, 2, 30, 0),
                               Turn(4, 0, 30, 0), Turn(8, 0, 30, 0), Turn(4, 2, 30, 0), Turn(8, 2, 30, 0) };
        Assert.Equal(expected.Length, points.Count);
        // Only plan X and Y are compared, so the elevation the engine assigns to the points does
        // not matter here.
        Assert.All(expected, e => Assert.Contains(points, p => Math.Abs(p.X - e.X) < 1e-6 && Math.Abs(p.Y - e.Y) < 1e-6));
    }

    [Fact]
    public void TrenchEndsReadATopFaceWhoseEdgesRunTheOtherWay()
    {
        // The model lists one long side before the top, so the top edge it shares is stored the
        // side face's way round, against the top face's loop.
        Face[] faces = Trench(30).Faces.ToArray(); // top, bottom, then the four sides
        // Produces the face order third, first, second, fourth, fifth, sixth. All six faces are
        // kept and only their order changes.
        var sideFirst = new Solid(faces.Skip(2).Take(1).Concat(faces.Take(2)).Concat(faces.Skip(3)));
        var request = new ToposolidProRequest { BoundaryMode = BoundaryMode.TrenchEnds, AddCornerPoints = true };

        List<XYZ> points = ToposolidProEngine.CollectTrenchEndPoints(new[] { sideFirst }, request);

        var expected = new[] { Turn(0, 0, 30, 0), Turn(10, 0, 30, 0), Turn(10, 2, 30, 0), Turn(0, 2, 30, 0) };
        Assert.Equal(expected.Length, points.Count);
        Assert.All(expected, e => Assert.Contains(points, p => Math.Abs(p.X - e.X) < 1e-6 && Math.Abs(p.Y - e.Y) < 1e-6));
    }

    [Fact]
    public void TrenchEndsWithoutCornersOrSpacingGiveNoPoints()
    {
        // With corners off, a spacing of 0.001 ft must still give an empty list, not a dense run
        // of points.
        var request = new ToposolidProRequest { BoundaryMode = BoundaryMode.TrenchEnds, AddIntermediatePoints = true, IntermediateSpacingFeet = 0.001 };

        Assert.Empty(ToposolidProEngine.CollectTrenchEndPoints(new[] { Trench(0) }, request));
    }

    [Fact]
    public void TheMinimumRectangleOfATurnedFootprintFollowsItsSides()
    {
        var outline = new[] { Turn(0, 0, 30, 0), Turn(10, 0, 30, 0), Turn(10, 2, 30, 0), Turn(0, 2, 30, 0) };

        ToposolidProEngine.ComputeOBB2D(outline, out XYZ centroid, out XYZ u, out XYZ v, out double uMin, out double uMax, out double vMin, out double vMax);

        // The tightest box has the footprint's sides; which one is U is left to the caller.
        Assert.Equal(new[] { 2.0, 10.0 }, new[] { uMax - uMin, vMax - vMin }.Select(x => Math.Round(x, 9)).OrderBy(x => x));
        // A unit vector along one footprint side gives dot products of absolute value 1 and 0 with
        // the two turned axes, summing to 1. A diagonal unit vector would give about 1.41 instead.
        Assert.Equal(1, Math.Abs(u.DotProduct(Turn(1, 0, 30, 0))) + Math.Abs(u.DotProduct(Turn(0, 1, 30, 0))), 9);
        Assert.Equal(0, u.DotProduct(v), 9);
        // The centre of the 10 by 2 rectangle is local (5, 1), turned by 30 degrees like the
        // corners.
        Assert.True(centroid.IsAlmostEqualTo(Turn(5, 1, 30, 0), 1e-9));
    }

    [Fact]
    public void PlanPointsWithinTheToleranceMergeAndTheFirstOneIsKept()
    {
        // One millimetre in feet, the model's length unit.
        double mm = 1 / 304.8;
        // In plan, the second point is about 1.41 mm from the first, under the 2 mm tolerance,
        // even though its Z differs by 5. The third point is 3 mm from the first and about 2.24 mm
        // from the second, so it stays.
        var points = new[] { new XYZ(0, 0, 5), new XYZ(mm, mm, 0), new XYZ(3 * mm, 0, 0) };

        List<XYZ> kept = ToposolidProEngine.DistinctPlanPoints(points, 2 * mm);

        Assert.Equal(2, kept.Count);
        // A Z of 5 shows that the first point of the merged pair is the one kept, and that Z plays
        // no part in the distance.
        Assert.Equal(5, kept[0].Z);
    }
}

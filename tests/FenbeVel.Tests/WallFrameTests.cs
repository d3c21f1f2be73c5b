/*
 * Checks the wall-frame layout planner and the engine's request checks. Faces are lists of 2D
 * rectangles in millimetres: the first is the outer boundary and any others are openings. The Plan
 * tests assert exact member coordinates for plain, contained, clearance and minimum-length
 * planning. The theory spoils one field of an otherwise valid request per case and expects Execute
 * to throw with that error code as its message.
 */
using Autodesk.Revit.DB;
using static FenbeVel.Tests.StructureModel;

namespace FenbeVel.Tests;

/// <summary>
/// WallFrameEngine trims each member with the geometry kernel's boolean, which cannot run here;
/// the layout it trims comes from AQWallFrameMath, so the tests drive that planner and the
/// engine's checks that run before any geometry is built.
/// </summary>
public class WallFrameTests
{
    /// <summary>
    /// Gives the four corners of a rectangle counter-clockwise, starting from (x0, y0).
    /// </summary>
    private static List<WallFramePoint2> Rect(double x0, double y0, double x1, double y1) =>
        new() { new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1) };

    /// <summary>
    /// Rounds each coordinate to 6 decimals so that floating-point noise does not break exact tuple
    /// comparisons.
    /// </summary>
    private static (double, double, double, double) Mm(WallFrameSegment2 s) =>
        (Math.Round(s.Start.X, 6), Math.Round(s.Start.Y, 6), Math.Round(s.End.X, 6), Math.Round(s.End.Y, 6));

    [Fact]
    public void TwoSystemsAtTheirOwnAnglesAvoidTheWindowOpening()
    {
        // A 3000 x 2400 mm wall face with a 1000 x 1200 mm window; system 1 is vertical studs
        // (World Vertical, 0°), system 2 horizontal rails (World Horizontal, folded to -90°).
        var face = new List<List<WallFramePoint2>> { Rect(0, 0, 3000, 2400), Rect(1000, 800, 2000, 2000) };

        // With 600 mm spacing from x = 0, studs stand at 0, 600, 1200, 1800, 2400 and 3000. The
        // ones at 1200 and 1800 fall within the window's 1000 to 2000 span, so each splits into a
        // 0 to 800 piece and a 2000 to 2400 piece.
        var studs = AQWallFrameMath.Plan(face, 600, 0, 0, 0, 50);
        var rails = AQWallFrameMath.Plan(face, 600, -90, 0, 0, 50);

        Assert.Equal(new[]
        {
            (0.0, 0.0, 0.0, 2400.0), (600.0, 0.0, 600.0, 2400.0),
            (1200.0, 0.0, 1200.0, 800.0), (1200.0, 2000.0, 1200.0, 2400.0),
            (1800.0, 0.0, 1800.0, 800.0), (1800.0, 2000.0, 1800.0, 2400.0),
            (2400.0, 0.0, 2400.0, 2400.0), (3000.0, 0.0, 3000.0, 2400.0),
        }, studs.Select(Mm));
        // Rails run along X, one every 600 mm of height; those at 1200 and 1800 mm stop at the window.
        Assert.Equal(new[] { 0.0, 600.0, 1200.0, 1200.0, 1800.0, 1800.0, 2400.0 }, rails.Select(r => Math.Round(r.Start.Y, 6)).OrderBy(y => y));
        // Every rail is horizontal, so its start and end share the same Y.
        Assert.All(rails, r => Assert.Equal(r.Start.Y, r.End.Y, 6));
        Assert.DoesNotContain(rails.Concat(studs), CrossesWindow);
    }

    /// <summary>
    /// Samples 101 points along the member, t from 0 to 1 in steps of 0.01, and reports whether any
    /// lies strictly inside the window. Points on the window's edges, where members stop, don't
    /// count.
    /// </summary>
    private static bool CrossesWindow(WallFrameSegment2 m) =>
        Enumerable.Range(0, 101).Select(i => i / 100.0).Any(t =>
        {
            double x = m.Start.X + (m.End.X - m.Start.X) * t, y = m.Start.Y + (m.End.Y - m.Start.Y) * t;
            return x > 1000 && x < 2000 && y > 800 && y < 2000;
        });

    [Fact]
    public void ContainedPlanningKeepsOnlyMembersWhoseFullWidthFitsInside()
    {
        var square = new List<List<WallFramePoint2>> { Rect(0, 0, 1000, 1000) };

        // Plain planning keeps members on both edges. Contained planning with a 50 mm width drops
        // the ones at 0 and 1000, where half the width (25 mm) would stick out of the face.
        Assert.Equal(new[] { 0.0, 250.0, 500.0, 750.0, 1000.0 }, AQWallFrameMath.Plan(square, 250, 0, 0, 0, 0).Select(s => s.Start.X));
        Assert.Equal(new[] { 250.0, 500.0, 750.0 }, AQWallFrameMath.PlanContained(square, 250, 0, 0, 0, 0, 50).Select(s => s.Start.X));
    }

    [Fact]
    public void ClearancePlanningStopsMembersHalfAWidthPlusClearanceFromEdgesAndOpenings()
    {
        var face = new List<List<WallFramePoint2>> { Rect(0, 0, 1000, 1000), Rect(400, 400, 600, 600) };

        // Members end 25 mm (half the width) from the outer edges and 125 mm (half the width plus
        // 100) from the opening. The member at x = 500 therefore splits into 25 to 275 and 725 to
        // 975, and those at 0 and 1000 are dropped.
        var members = AQWallFrameMath.PlanWithClearance(face, 250, 0, 0, 0, 0, 50, 0, 100);

        Assert.Equal(new[]
        {
            (250.0, 25.0, 250.0, 975.0),
            (500.0, 25.0, 500.0, 275.0), (500.0, 725.0, 500.0, 975.0),
            (750.0, 25.0, 750.0, 975.0),
        }, members.Select(Mm));
    }

    [Fact]
    public void TheMinimumLengthDropsShortPiecesAndBadInputIsRefused()
    {
        var face = new List<List<WallFramePoint2>> { Rect(0, 0, 1000, 1000), Rect(400, 300, 600, 950) };

        // The 400 to 600 by 300 to 950 opening leaves the x = 500 stud a 300 mm piece below it and
        // a 50 mm piece above (950 to 1000). A minimum length of 100 keeps only the lower piece.
        var members = AQWallFrameMath.Plan(face, 250, 0, 0, 0, 100);

        Assert.Equal(new[] { (500.0, 0.0, 500.0, 300.0) }, members.Where(m => m.Start.X == 500).Select(Mm));
        // An angle of 91 degrees and a spacing of 0 are both out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => AQWallFrameMath.Plan(face, 250, 91, 0, 0, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => AQWallFrameMath.Plan(face, 0, 0, 0, 0, 0));
        // Contained planning with a zero member width is refused as an argument error.
        Assert.Throws<ArgumentException>(() => AQWallFrameMath.PlanContained(face, 250, 0, 0, 0, 0, 0));
    }

    /// <summary>
    /// Each entry breaks one thing in a valid request, and its key is the message Execute must
    /// throw. MATERIAL_LOST uses an id that no element in the fresh document has. The face case
    /// picks the wall face whose normal points up.
    /// </summary>
    private static readonly Dictionary<string, Action<Document, WallFrameRequest>> Spoilers = new()
    {
        ["INVALID_CLEARANCE"] = (d, r) => r.OpeningClearanceMm = -1,
        ["WALL_LOST"] = (d, r) => r.HostUniqueId = "gone",
        ["VERTICAL_PLANAR_FACE_REQUIRED"] = (d, r) => r.FaceStableReference = FaceReference(d, f => f.FaceNormal.Z > 0.9),
        ["INVALID_PROFILE"] = (d, r) => r.System1.DepthMm = 0,
        ["INVALID_THICKNESS"] = (d, r) => { r.System1.Profile = "Hollow Rect"; r.System1.ThicknessMm = 25; },
        ["INVALID_ROTATION"] = (d, r) => r.System1.RotationAngleDeg = 120,
        ["REFERENCE_DIRECTION_UNSUPPORTED"] = (d, r) => r.System1.ReferenceDirection = "Diagonal",
        ["MATERIAL_LOST"] = (d, r) => r.System1.MaterialId = 42,
    };

    [Theory]
    [InlineData("INVALID_CLEARANCE")]
    [InlineData("WALL_LOST")]
    [InlineData("VERTICAL_PLANAR_FACE_REQUIRED")]
    [InlineData("INVALID_PROFILE")]
    [InlineData("INVALID_THICKNESS")]
    [InlineData("INVALID_ROTATION")]
    [InlineData("REFERENCE_DIRECTION_UNSUPPORTED")]
    [InlineData("MATERIAL_LOST")]
    public void RequestsThatCannotBeBuiltAreRefusedBeforeAnyGeometry(string error)
    {
        Document doc = NewDocument();
        Wall wall;
        using (var t = new Transaction(doc, "Wall"))
        {
            t.Start();
            wall = Add(doc, new Wall(), BuiltInCategory.OST_Walls, Box(0, 0, 0, 3000, 200, 2400));
            t.Commit();
        }
        // In the unspoiled request the picked face is the one whose normal points along -Y, a
        // vertical planar side of the box wall.
        var request = new WallFrameRequest
        {
            HostUniqueId = wall.UniqueId,
            FaceStableReference = FaceReference(doc, f => f.FaceNormal.Y < -0.9),
        };
        Spoilers[error](doc, request);

        // Record.Exception returns null when nothing is thrown, so a request that runs through
        // makes the comparison fail on a null message.
        Exception refused = Record.Exception(() => WallFrameEngine.Execute(doc, request));

        Assert.Equal(error, refused?.Message);
    }

    private static string FaceReference(Document doc, Func<PlanarFace, bool> which)
    {
        // Single assumes the document holds exactly one wall, as the theory builds.
        Wall wall = new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>().Single();
        PlanarFace face = wall.get_Geometry(new Options()).OfType<Solid>().SelectMany(s => s.Faces.Cast<PlanarFace>()).First(which);
        return face.Reference.ConvertToStableRepresentation(doc);
    }
}

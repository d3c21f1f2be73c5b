/*
 * Checks the roof truss member layout on a synthetic L-shaped slab top. LShapedTop builds the face
 * and hands back a fresh document through its out parameter. Generate runs GenerateTrusses in a
 * committed transaction and then collects every DirectShape in that document. Span reduces each
 * member to its X centre and Y extent in millimetres, so a whole layout compares as a list of
 * tuples. The later tests call the grid-line generator and the tag builders directly, without
 * geometry.
 */
using Autodesk.Revit.DB;
using static FenbeVel.Tests.StructureModel;

namespace FenbeVel.Tests;

/// <summary>
/// RoofTrussEngine.Execute checks the licence first, so the tests call the member layout behind
/// it (GenerateTrusses) in their own transaction, on the top face of an L-shaped slab:
/// 6000 x 6000 mm with the 3000 x 3000 mm corner at +X+Y cut away, top at 3200 mm.
/// </summary>
public class RoofTrussTests
{
    private static PlanarFace LShapedTop(out Document doc)
    {
        doc = NewDocument();
        // Corners run anticlockwise in plan; the cut-away corner is the square between (3000,
        // 3000) and (6000, 6000).
        double[][] mm = { new double[] { 0, 0 }, new double[] { 6000, 0 }, new double[] { 6000, 3000 }, new double[] { 3000, 3000 }, new double[] { 3000, 6000 }, new double[] { 0, 6000 } };
        var corners = mm.Select(p => new XYZ(Ft(p[0]), Ft(p[1]), Ft(3000))).ToList();
        // The index (i + 1) % Count joins the sixth corner back to the first, so the six lines
        // form a closed loop.
        var loop = CurveLoop.Create(corners.Select((p, i) => (Curve)Line.CreateBound(p, corners[(i + 1) % corners.Count])).ToList());
        Solid slab = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, Ft(200));
        // The top face is the one whose normal points up (Z near 1); the bottom face points down
        // and the side faces are vertical.
        return slab.Faces.Cast<PlanarFace>().First(f => f.FaceNormal.Z > 0.9);
    }

    private static (List<DirectShape> members, RoofTrussResult result) Generate(Document doc, RoofTrussExecuteOptions options)
    {
        var result = new RoofTrussResult();
        // The transaction is committed before the collector runs, so the members it made are in
        // the document when they are counted.
        using var t = new Transaction(doc, "Trusses");
        t.Start();
        RoofTrussEngine.GenerateTrusses(doc, options, result, null);
        t.Commit();
        // The collector picks up every DirectShape in the document, so each test needs its own
        // document from LShapedTop.
        return (new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>().ToList(), result);
    }

    /// <summary>Member centre along X and its extent along Y, in mm.</summary>
    private static (double x, double y0, double y1) Span(Element member)
    {
        BoundingBoxXYZ box = member.get_BoundingBox(null);
        // 304.8 mm to the foot; rounding to 3 decimals removes floating-point noise so that exact
        // tuple equality holds.
        return (Math.Round((box.Min.X + box.Max.X) / 2 * 304.8, 3), Math.Round(box.Min.Y * 304.8, 3), Math.Round(box.Max.Y * 304.8, 3));
    }

    [Fact]
    public void MembersAreLaidOnTheFaceGridAndClippedToItsOutline()
    {
        PlanarFace face = LShapedTop(out Document doc);

        var (members, result) = Generate(doc, new RoofTrussExecuteOptions
        {
            Face = face, StableReference = "roof-1:face:7", ReferenceDirection = "Face V", GridAlignment = "Left",
            SpacingMm = 1000, WidthMm = 50, HeightMm = 100, IsCutEnds = false,
        });

        // With Left alignment, lines fall at X = 0, 1000 … 6000, which gives 7 members; only X = 0
        // to 2000 cross the full 6000 mm depth, and from 3000 on a member stops where the cut-away
        // corner starts.
        Assert.Equal((7, 0), (result.SuccessCount, result.ErrorCount));
        Assert.Equal(new[]
        {
            (0.0, 0.0, 6000.0), (1000.0, 0.0, 6000.0), (2000.0, 0.0, 6000.0),
            (3000.0, 0.0, 3000.0), (4000.0, 0.0, 3000.0), (5000.0, 0.0, 3000.0), (6000.0, 0.0, 3000.0),
        }, members.Select(Span).OrderBy(s => s.x));
        // The data id is FaceTag of the stable reference: "roof-1:face:7" keeps only its letters
        // and digits, which gives roof1face7.
        Assert.All(members, m => Assert.Equal(("FenbeVel.RoofTruss", "AQB_RT_roof1face7"), (m.ApplicationId, m.ApplicationDataId)));
        // Member tops sit one member height (100 mm) above the 3200 mm face.
        Assert.All(members, m => Assert.Equal(Ft(3200 + 100), m.get_BoundingBox(null).Max.Z, 9));
        Assert.Equal(7, RoofTrussEngine.CountExistingTrusses(doc, "roof-1:face:7"));
    }

    [Fact]
    public void MembersShorterThanTheMinimumAreLeftOutAndOffsetsLengthenTheRest()
    {
        PlanarFace face = LShapedTop(out Document doc);

        // The start offset extends each member past Y = 0 and the end offset past Y = 6000, so in
        // Face V the start is the low-Y end.
        var (members, _) = Generate(doc, new RoofTrussExecuteOptions
        {
            Face = face, StableReference = "r", ReferenceDirection = "Face V", SpacingMm = 1000, IsCutEnds = false,
            StartOffsetMm = 100, EndOffsetMm = 200, MinMemberLengthMm = 3400,
        });

        // 3000 mm chords + 300 mm of offsets stay under 3400 mm; the 6000 mm chords grow to 6300 mm.
        Assert.Equal(new[] { (0.0, -100.0, 6200.0), (1000.0, -100.0, 6200.0), (2000.0, -100.0, 6200.0) }, members.Select(Span).OrderBy(s => s.x));
    }

    [Fact]
    public void APickedOriginInModelCoordinatesSetsTheGridOfAPlacedFace()
    {
        // The face belongs to a family instance placed 10 m along X; the user picks a model point
        // at local U = 2500 mm.
        Transform placement = Transform.CreateTranslation(new XYZ(Ft(10000), 0, 0));
        PlanarFace face = LShapedTop(out Document doc);

        // The picked point lies 2500 mm along the face's local U (12500 − 10000), so local lines
        // fall at 500, 1500 … 5500, which gives six lines inside 0–6000 before the 10 m placement
        // is added back.
        var (members, _) = Generate(doc, new RoofTrussExecuteOptions
        {
            Face = face, FaceTransform = placement, StableReference = "r", ReferenceDirection = "Face V", SpacingMm = 1000, IsCutEnds = false,
            HasCustomOrigin = true, CustomOriginPoint = new XYZ(Ft(12500), Ft(1000), Ft(3200)),
        });

        Assert.Equal(new[] { 10500.0, 11500.0, 12500.0, 13500.0, 14500.0, 15500.0 }, members.Select(m => Span(m).x).OrderBy(x => x));
    }

    /// <summary>
    /// Each case runs over 0..10. Right anchors at 10 (10, 7, 4, 1), and Center puts a line at 5
    /// and steps 3 each way. A custom origin of 7 gives 7 ± 3. EndPinned with 5 lines makes 4 gaps
    /// of 2.5, and a single line goes to the middle. SpacingCount 4 × 5 would reach 16, but the
    /// range keeps 0, 4 and 8.
    /// </summary>
    public static TheoryData<string, string, double, int, bool, double, double[]> GridCases => new()
    {
        { "Left", "Spacing", 3, 0, false, 0, new double[] { 0, 3, 6, 9 } },
        { "Right", "Spacing", 3, 0, false, 0, new double[] { 1, 4, 7, 10 } },
        { "Center", "Spacing", 3, 0, false, 0, new double[] { 2, 5, 8 } },
        { "Left", "Spacing", 3, 0, true, 7, new double[] { 1, 4, 7, 10 } },
        { "Left", "EndPinned", 0, 5, false, 0, new double[] { 0, 2.5, 5, 7.5, 10 } },
        { "Left", "EndPinned", 0, 1, false, 0, new double[] { 5 } },
        { "Center", "SpacingCount", 2, 3, false, 0, new double[] { 3, 5, 7 } },
        { "Left", "SpacingCount", 4, 5, false, 0, new double[] { 0, 4, 8 } },
    };

    [Theory]
    [MemberData(nameof(GridCases))]
    public void GridLinesFollowAlignmentDistributionAndOrigin(string alignment, string mode, double spacing, int count, bool custom, double origin, double[] expected)
    {
        List<double> lines = RoofTrussEngine.GenerateGridLines(0, 10, alignment, mode, spacing, count, custom, origin);

        // Rounding to 9 decimals lets 2.5 and 7.5 compare exactly.
        Assert.Equal(expected, lines.Select(v => Math.Round(v, 9)));
    }

    [Fact]
    public void FaceTagsKeepTheLastTwentyLettersAndDigitsAndValleyTagsIgnorePickOrder()
    {
        // Only letters and digits are kept: "ab-12:cd" gives ab12cd.
        Assert.Equal("AQB_RT_ab12cd", RoofTrussEngine.FaceTag("ab-12:cd"));
        // The kept characters come to 30, and the last 20 are what remains.
        Assert.Equal("AQB_RT_" + "klmnopqrstuvwxyz1234", RoofTrussEngine.FaceTag("abcdefghij-klmnopqrstuvwxyz:1234"));
        Assert.Equal(RoofTrussEngine.ValleyFaceTag("b-2", "a-1"), RoofTrussEngine.ValleyFaceTag("a-1", "b-2"));
        // The two references are ordered (a1 before b2), so pick order does not change the tag.
        Assert.Equal("AQB_VALLEY_a1_b2", RoofTrussEngine.ValleyFaceTag("b-2", "a-1"));
        // An empty reference gives an empty tag.
        Assert.Equal(string.Empty, RoofTrussEngine.ValleyFaceTag("a-1", ""));
    }
}

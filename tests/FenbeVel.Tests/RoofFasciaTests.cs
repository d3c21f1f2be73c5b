/*
 * Tests fascia and gutter creation on roofs, and door canopies. NewModel supplies a level, a roof
 * type, a fascia type and a gutter type, and Request asks for basic mode with an upper fascia and
 * a lower gutter. Roofs get their geometry from the SurfaceShapes helpers, and ExecuteBatch is run
 * on them, sometimes twice. The tests then check how many Fascia and Gutter sweeps exist, which
 * edges they follow and what the summary says. The canopy test runs DoorCanopyEngine and checks
 * the roof outline, the level offset and the comment tag that marks a roof as a canopy for the
 * fascia rules.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using static FenbeVel.Tests.SurfaceShapes;

namespace FenbeVel.Tests;

public class RoofFasciaTests
{
    /// <summary>
    /// Holds the document and the element types shared by one test.
    /// </summary>
    private sealed class Model
    {
        public Document Doc = new Document();
        public Level Level;
        public RoofType RoofType;
        public FasciaType Fascia;
        public GutterType Gutter;
    }

    /// <summary>
    /// Creates all the types in one transaction so each test starts from the same model.
    /// </summary>
    private static Model NewModel()
    {
        var m = new Model();
        InTransaction(m.Doc, () =>
        {
            m.Level = m.Doc.Add(new Level { Name = "L1" });
            m.RoofType = m.Doc.Add(new RoofType { Name = "Roof" });
            m.Fascia = m.Doc.Add(new FasciaType { Name = "Fascia" });
            m.Gutter = m.Doc.Add(new GutterType { Name = "Gutter" });
        });
        return m;
    }

    private static RoofFasciaRequest Request(Model m) => new RoofFasciaRequest
    {
        Mode = RoofFasciaCreationMode.Basic,
        FasciaTypeId = m.Fascia.Id,
        GutterTypeId = m.Gutter.Id,
        CreateUpperFascia = true,
        CreateLowerGutter = true,
    };

    /// <summary>
    /// Collects every element of class T, typed as HostedSweep so fascia and gutter share one path.
    /// </summary>
    private static List<HostedSweep> Sweeps<T>(Document doc) where T : HostedSweep =>
        new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<HostedSweep>().ToList();

    /// <summary>
    /// Resolves each sweep segment's reference back to its edge and returns that edge's curve.
    /// </summary>
    private static IEnumerable<Curve> SegmentCurves(HostedSweep sweep) =>
        sweep.GetSegments().Select(r => ((Edge)sweep.Document.GetElement(r).GetGeometryObjectFromReference(r)).AsCurve());

    [Fact]
    public void AShedRoofGetsFasciaOnItsRidgeAndRakesAndAGutterOnItsEave()
    {
        Model m = NewModel();
        FootPrintRoof roof = null;
        // Rises from the eave at y = 0 (z = 0) to the ridge at y = 2 (z = 1).
        var top = new[] { new XYZ(0, 0, 0), new XYZ(4, 0, 0), new XYZ(4, 2, 1), new XYZ(0, 2, 1) };
        InTransaction(m.Doc, () => roof = Give(m.Doc.Add(new FootPrintRoof { Name = "Shed" }), Slab(top, 0.2)));

        RoofFasciaResult result = RoofFasciaEngine.ExecuteBatch(m.Doc, new[] { roof.Id }, Request(m));
        // A second run on the same roof must not add sweeps, since exactly one fascia and one
        // gutter are expected afterwards.
        RoofFasciaEngine.ExecuteBatch(m.Doc, new[] { roof.Id }, Request(m));

        Assert.True(result.Success, string.Join("\n", result.Messages));
        HostedSweep fascia = Assert.Single(Sweeps<Fascia>(m.Doc));
        HostedSweep gutter = Assert.Single(Sweeps<Gutter>(m.Doc));
        // The fascia follows three edges: the ridge and the two rakes.
        Assert.Equal(3, fascia.GetSegments().Count);
        Curve eave = Assert.Single(SegmentCurves(gutter));
        // The gutter's single edge has its midpoint at y = 0 and z = 0, which is the low eave.
        Assert.Equal(0, eave.Evaluate(0.5, true).Y, 9);
        Assert.Equal(0, eave.Evaluate(0.5, true).Z, 9);
        Assert.Equal("Created 1 fascia element(s) and 1 gutter element(s) on 1 roof(s).", result.Summary);
    }

    [Fact]
    public void ACanopyTaggedInCommentsTakesItsGutterFromItsSlopeLine()
    {
        Model m = NewModel();
        FootPrintRoof roof = null;
        InTransaction(m.Doc, () =>
        {
            // The door exists only so its id can go into the canopy tag.
            var door = m.Doc.Add(new FamilyInstance { Name = "Door" });
            var footprint = new CurveArray();
            foreach (Curve c in Loop(Rect(0, 0, 4, 2, 0))) footprint.Append(c);
            roof = m.Doc.Create.NewFootPrintRoof(footprint, m.Level, m.RoofType, out ModelCurveArray lines);
            // The outer edge (y = 2) defines the slope, as DoorCanopyEngine sets it.
            foreach (ModelCurve line in lines)
                roof.set_DefinesSlope(line, line.GeometryCurve.Evaluate(0.5, true).Y > 1);
            // The comment tag with the door id marks the roof as a canopy for that opening.
            Comments(roof).Set("FenbeVel.32.RoofFascia.Canopy.Opening-" + door.Id.Value);
            // The slab is flat, at z = 3 and 0.2 thick, so slope alone cannot tell which edge is
            // the eave.
            Give(roof, Slab(Rect(0, 0, 4, 2, 3), 0.2));
        });

        RoofFasciaResult result = RoofFasciaEngine.ExecuteBatch(m.Doc, new[] { roof.Id }, Request(m));

        Assert.True(result.Success, string.Join("\n", result.Messages));
        // A flat roof without the canopy rule would put all four edges in the gutter.
        Curve eave = Assert.Single(SegmentCurves(Assert.Single(Sweeps<Gutter>(m.Doc))));
        // The gutter sits on the slope-defining edge at y = 2.
        Assert.Equal(2, eave.Evaluate(0.5, true).Y, 9);
        // The remaining three edges carry the fascia.
        Assert.Equal(3, Assert.Single(Sweeps<Fascia>(m.Doc)).GetSegments().Count);
    }

    [Fact]
    public void ARoofWithoutGeometryFailsAndTheSummarySaysSo()
    {
        Model m = NewModel();
        FootPrintRoof roof = null;
        // The roof is added with no geometry, so there are no edges to follow.
        InTransaction(m.Doc, () => roof = m.Doc.Add(new FootPrintRoof { Name = "Empty" }));

        RoofFasciaResult result = RoofFasciaEngine.ExecuteBatch(m.Doc, new[] { roof.Id }, Request(m));

        Assert.False(result.Success);
        Assert.Equal(1, result.FailedRoofCount);
        Assert.Equal("Completed with errors for 1 roof(s). Please check the logs.", result.Summary);
        Assert.Empty(Sweeps<Fascia>(m.Doc));
    }

    [Fact]
    public void ACanopyIsAsWideAsItsDoorPlusTheExtensionsAndProjectsFromTheWall()
    {
        Model m = NewModel();
        FamilyInstance door = null;
        InTransaction(m.Doc, () =>
        {
            var wall = m.Doc.Add(new Wall { LevelId = m.Level.Id });
            var symbol = m.Doc.Add(new FamilySymbol { Name = "900" });
            // The door type is 3 ft wide.
            symbol.AddParameter(new InternalDefinition { Name = "Width", BuiltInParameter = BuiltInParameter.DOOR_WIDTH }, StorageType.Double).Set(3.0);
            // The door stands at x = 10, with its hand along +X and its facing along −Y.
            door = m.Doc.Add(new FamilyInstance
            {
                TypeId = symbol.Id, Host = wall, LevelId = m.Level.Id, Location = new LocationPoint(new XYZ(10, 0, 0)),
                HandOrientation = XYZ.BasisX, FacingOrientation = -XYZ.BasisY,
            });
        });
        // Invalid fascia, gutter and level ids are passed, and only the canopy outline, offset and
        // tag are checked.
        var request = new DoorCanopyRequest
        {
            RoofTypeId = m.RoofType.Id, FasciaTypeId = ElementId.InvalidElementId, GutterTypeId = ElementId.InvalidElementId,
            LevelId = ElementId.InvalidElementId, WidthExtensionFeet = 0.5, ProjectionFeet = 2, SlopeDegrees = 10, HeightAboveOpeningFeet = 7,
        };

        DoorCanopyResult result = DoorCanopyEngine.Execute(m.Doc, new List<ElementId> { door.Id }, request);
        // A second run must still leave a single canopy roof.
        DoorCanopyEngine.Execute(m.Doc, new List<ElementId> { door.Id }, request);

        FootPrintRoof roof = Assert.Single(new FilteredElementCollector(m.Doc).OfClass(typeof(FootPrintRoof)).Cast<FootPrintRoof>());
        List<XYZ> corners = roof.GetProfiles().Single().Select(c => c.GeometryCurve.GetEndPoint(0)).ToList();
        // Width 3 + 2 × 0.5 = 4 ft centred on x = 10 gives 8..12.
        Assert.Equal(8.0, corners.Min(p => p.X), 9);
        Assert.Equal(12.0, corners.Max(p => p.X), 9);
        // The 2 ft projection runs toward the facing side (−Y), so the outline spans y = −2..0.
        Assert.Equal(-2.0, corners.Min(p => p.Y), 9);
        Assert.Equal(0.0, corners.Max(p => p.Y), 9);
        // The roof's level offset equals the requested 7 ft above the opening.
        Assert.Equal(7.0, roof.get_Parameter(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM).AsDouble(), 9);
        Assert.Equal("FenbeVel.32.RoofFascia.Canopy.Opening-" + door.Id.Value, Comments(roof).AsString());
        // The sloped edge is the outer one, away from the wall.
        ModelCurve slope = Assert.Single(roof.GetProfiles().Single(), roof.get_DefinesSlope);
        Assert.Equal(-2.0, slope.GeometryCurve.Evaluate(0.5, true).Y, 9);
        // The count comes from the first run, which handled the one door.
        Assert.Equal(1, result.OpeningCount);
    }
}

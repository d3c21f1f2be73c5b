/*
 * Exports a geo-referenced model to a temporary KMZ archive, then checks the result counts, the
 * anchor coordinates and the text of the archive's KML and model entries against values traced by
 * hand. Other tests feed the export context its render callbacks directly, including a link with
 * its own transform, and round-trip the per-project grid choice through the settings store.
 */
using System.Globalization;
using System.IO.Compression;
using Autodesk.Revit.DB;

namespace FenbeVel.Tests;

public class EarthKmzTests
{
    /// <summary>
    /// Both entries are read inside the return expression, while the archive is still open; a
    /// missing entry gives null from GetEntry, so the read throws.
    /// </summary>
    private static (string Kml, string Dae) ReadKmz(string path)
    {
        using ZipArchive zip = ZipFile.OpenRead(path);
        string Read(string name) { using var r = new StreamReader(zip.GetEntry(name).Open()); return r.ReadToEnd(); }
        return (Read("doc.kml"), Read(AQKmzWriter.ModelHref));
    }

    [Fact]
    public void AMassingExportWritesTheBoxAsTwelveTrianglesAnchoredAtItsCentre()
    {
        Document doc = GeoModel.Build();
        View3D view;
        using (var t = new Transaction(doc, "Model"))
        {
            t.Start();
            view = doc.Add(new View3D { Name = "{3D}" });
            doc.Add(new Wall { Category = Category.GetCategory(doc, BuiltInCategory.OST_Walls), BoundingBox = new BoundingBoxXYZ { Min = new XYZ(0, 0, 0), Max = new XYZ(100, 50, 30) } });
            t.Commit();
        }
        string path = Path.Combine(Path.GetTempPath(), "earthkmz-" + Guid.NewGuid().ToString("N") + ".kmz");

        EarthKmzResult result = new EarthKmzEngine().Execute(doc, view, new EarthKmzRequest { OutputPath = path, MassingOnly = true });

        Assert.True(result.Success, string.Join("\n", result.Messages));
        // A box has six faces of two triangles each, giving 12, all in one material group.
        Assert.Equal((12, 1), (result.TriangleCount, result.MaterialGroupCount));
        // The 30 ft wall top becomes 30 × 0.3048 = 9.144 m.
        Assert.Equal(30 * 0.3048, result.MaxZM, 9);
        Assert.Contains("105°45'", result.GridSource);
        AQGeoContext ctx = AQGeoContext.Read(doc);
        // The anchor is the plan centre of the 100 × 50 ft box, (50, 25) in model feet, taken
        // through survey coordinates to WGS84.
        AQGeoVN2000.LatLon centre = ctx.SurveyToWgs84(ctx.ModelToSurvey(50, 25));
        Assert.Equal(centre.LatDeg, result.AnchorLatDeg, 9);
        Assert.Equal(centre.LonDeg, result.AnchorLonDeg, 9);

        (string kml, string dae) = ReadKmz(path);
        // The KML prints degrees with seven decimals in the invariant culture, so the expected
        // text is formatted the same way.
        Assert.Contains("<longitude>" + centre.LonDeg.ToString("F7", CultureInfo.InvariantCulture) + "</longitude>", kml);
        Assert.Contains("<latitude>" + centre.LatDeg.ToString("F7", CultureInfo.InvariantCulture) + "</latitude>", kml);
        Assert.Contains("<altitudeMode>relativeToGround</altitudeMode>", kml);
        Assert.Contains("<triangles count=\"12\"", dae);
        // The box is centred on the anchor (100 × 50 × 30 ft) with its base at 0.
        Assert.Contains("-15.2400 -7.6200 0.0000", dae);
        // Half-extents of 50 and 25 ft give ±15.24 m and ±7.62 m, and the 30 ft height gives 9.144
        // m, printed to four decimals.
        Assert.Contains("15.2400 7.6200 9.1440", dae);
        // No .tmp file may remain beside the archive once the export succeeds.
        Assert.False(File.Exists(path + ".tmp"));
        File.Delete(path);
    }

    [Fact]
    public void AWalkWithoutGeometryOrWithoutAGridWritesNothing()
    {
        Document doc = GeoModel.Build();
        var view = new View3D();
        using (var t = new Transaction(doc, "View")) { t.Start(); doc.Add(view); t.Commit(); }
        string path = Path.Combine(Path.GetTempPath(), "earthkmz-" + Guid.NewGuid().ToString("N") + ".kmz");

        // The view holds no geometry, so the export fails with a message and leaves no file.
        EarthKmzResult empty = new EarthKmzEngine().Execute(doc, view, new EarthKmzRequest { OutputPath = path, MassingOnly = true });
        Assert.False(empty.Success);
        Assert.NotEmpty(empty.Messages);
        Assert.False(File.Exists(path));

        // A bare document has no grid to place the model on, so this export is refused as well.
        EarthKmzResult noGrid = new EarthKmzEngine().Execute(new Document(), view, new EarthKmzRequest { OutputPath = path, MassingOnly = true });
        Assert.False(noGrid.Success);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void TheExportContextLooksLinkedElementsUpInTheLinkAndPlacesTheirMeshes()
    {
        var host = new Document();
        var linked = new Document();
        Level hostLevel;
        Wall linkedWall;
        using (var t = new Transaction(host, "Host")) { t.Start(); hostLevel = host.Add(new Level()); t.Commit(); }
        using (var t = new Transaction(linked, "Link")) { t.Start(); linkedWall = linked.Add(new Wall()); t.Commit(); }
        // Both documents give their first element the same id, so only a lookup in the link's own
        // document can tell the wall from the level.
        Assert.Equal(hostLevel.Id, linkedWall.Id);
        var geo = new AQGeoContext();
        geo.ApplyManualPlacement(600000, 1200000, 0);
        var mesh = new AQMesh();
        var context = new EarthKmzExportContext(geo, mesh, 6, host);

        context.Start();
        Assert.Equal(RenderNodeAction.Skip, context.OnElementBegin(hostLevel.Id));
        context.OnLinkBegin(new LinkNode(linked, Transform.CreateTranslation(new XYZ(10, 0, 0))));
        Assert.Equal(RenderNodeAction.Proceed, context.OnElementBegin(linkedWall.Id));
        context.OnMaterial(new MaterialNode(new Color(255, 0, 0), 0));
        context.OnPolymesh(new PolymeshTopology(new[] { XYZ.Zero, new XYZ(1, 0, 0), new XYZ(0, 1, 1) }, new[] { new PolymeshFacet(0, 1, 2) }));
        context.OnLinkEnd(null);

        Assert.Equal(1, context.SkippedDatumCount);
        AQMeshGroup red = Assert.Single(mesh.Groups);
        Assert.Equal((255, 0, 0), (red.R, red.G, red.B));
        // The vertex at x = 0 is moved 10 ft by the link transform, 10 × 0.3048 = 3.048 m past the
        // manual easting 600000; the highest vertex, z = 1 ft, gives 0.3048 m.
        Assert.Equal(600000 + 3.048, mesh.MinX, 9);
        Assert.Equal(0.3048, mesh.MaxZ, 9);
    }

    [Fact]
    public void ASettingsFileWithNaNIsSavedAndReadBack()
    {
        // A unique tool name keeps this run's settings apart from any other; Reset removes them at
        // the end.
        string tool = "EarthKmz" + Guid.NewGuid().ToString("N");
        var settings = new EarthKmzSettings();
        settings.Remember("C:\\a.rvt", new EarthKmzGridChoice { Mode = EarthKmzGridMode.ByHand, Lon0Deg = 105.75 });

        AQSettingsManager.Save(tool, settings);

        EarthKmzGridChoice loaded = AQSettingsManager.Load<EarthKmzSettings>(tool).For("C:\\a.rvt");
        Assert.NotNull(loaded);
        Assert.Equal(105.75, loaded.Lon0Deg);
        // PickedXFeet is never set here, and it must come back from the saved file as NaN.
        Assert.True(double.IsNaN(loaded.PickedXFeet));
        AQSettingsManager.Reset(tool);
    }
}

/*
 * Builds a Ho Chi Minh City test project and checks the site-map and VN-2000 code against it.
 * GeoModel sets Location and the survey point from one WGS84 point. The site-map tests go from a
 * model box to a lat/lon box, then to tile plans per zoom, a local tile server with a disk cache,
 * and a placed image. The projection tests round-trip a point through the datum shift and the
 * Transverse Mercator grid, parse lat/lon text, and map between model and survey coordinates.
 */
using System.Net;
using System.Net.Sockets;
using Autodesk.Revit.DB;
using FenbeVel.TileServer;

namespace FenbeVel.Tests;

/// <summary>A project in Ho Chi Minh City whose Location and shared coordinates agree (VN-2000, 105°45').</summary>
internal static class GeoModel
{
    /// <summary>
    /// Latitude and longitude in decimal degrees.
    /// </summary>
    public static readonly AQGeoVN2000.LatLon Site = new AQGeoVN2000.LatLon(10.7758, 106.7009);

    public static Document Build(double trueNorthDeg = 0)
    {
        var doc = new Document { Title = "Site" };
        // The site is moved to the VN-2000 datum and then projected on the 105.75° meridian with
        // scale 0.9999, which gives the survey easting and northing in metres.
        AQGeoVN2000.Grid origin = AQGeoVN2000.Project(AQGeoVN2000.Wgs84ToVn2000(Site, AQGeoVN2000.DatumDirection.Forward), 105.75, 0.9999, AQGeoVN2000.Wgs84);
        using var t = new Transaction(doc, "Geo");
        t.Start();
        doc.SiteLocation.Latitude = Site.LatDeg * Math.PI / 180;
        doc.SiteLocation.Longitude = Site.LonDeg * Math.PI / 180;
        // ProjectPosition takes feet and radians, so the metres are divided by 0.3048 and the
        // angle is converted; model origin then sits at the survey point.
        doc.ActiveProjectLocation.SetProjectPosition(XYZ.Zero,
            new ProjectPosition(origin.Easting / 0.3048, origin.Northing / 0.3048, 0, trueNorthDeg * Math.PI / 180));
        t.Commit();
        return doc;
    }
}

public class SiteMapTests
{
    [Fact]
    public async Task TheSiteBoxGivesZoomOptionsAndTheTilesComeFromTheTileStandInIntoTheCache()
    {
        AQGeoContext ctx = AQGeoContext.Read(GeoModel.Build());
        Assert.True(SiteMapViewModel.TryGetSiteBox(ctx, -100, -100, 100, 100, 50, out var nw, out var se));
        // 200 ft of site plus 50 m each side is about 161 m across.
        Assert.InRange((se.LonDeg - nw.LonDeg) * 111320 * Math.Cos(GeoModel.Site.LatDeg * Math.PI / 180), 160, 162);
        // The north-west corner has the larger latitude and the south-east the larger longitude,
        // so the site lies between them.
        Assert.InRange(GeoModel.Site.LatDeg, se.LatDeg, nw.LatDeg);
        Assert.InRange(GeoModel.Site.LonDeg, nw.LonDeg, se.LonDeg);

        int port;
        // Port 0 lets the OS choose a free port; the probe is disposed first so the server can
        // bind that port.
        using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; }
        using var server = new GeneratedTileServer(port);
        server.Start();
        // A GUID in the name gives a cache key no earlier run has used, so every zoom starts with
        // 0 cached tiles.
        var source = new SiteMapTileSource("Test " + Guid.NewGuid().ToString("N"), server.UrlTemplate, 19, "test");

        List<SiteMapZoomOption> options = SiteMapViewModel.BuildZoomOptions(source, nw, se);
        // Six zooms are offered, 14 up to 19, the highest zoom the source is given.
        Assert.Equal(Enumerable.Range(14, 6), options.Select(o => o.Zoom));
        Assert.All(options, o => Assert.Equal(0, o.CachedTiles));
        SiteMapPlan plan = options.Single(o => o.Zoom == 17).Plan;

        string png = Path.Combine(Path.GetTempPath(), "sitemap-" + Guid.NewGuid().ToString("N") + ".png");
        // Stitching needs System.Drawing, which only Windows has; the tiles are cached before it.
        await Record.ExceptionAsync(() => SiteMapDownloader.RunAsync(source, plan, png, null, CancellationToken.None));

        // Each tile of the plan is fetched from the server once.
        Assert.Equal(plan.TileCount, server.RequestCount);
        Assert.Equal(plan.TileCount, SiteMapViewModel.BuildZoomOptions(source, nw, se).Single(o => o.Zoom == 17).CachedTiles);
        string tile = Directory.EnumerateFiles(Path.Combine(SiteMapDownloader.CacheRoot, source.CacheKey), "*.img", SearchOption.AllDirectories).First();
        Assert.Equal(GeneratedTileServer.Tile(17, int.Parse(Path.GetFileName(Path.GetDirectoryName(tile))), int.Parse(Path.GetFileNameWithoutExtension(tile))),
            File.ReadAllBytes(tile));
    }

    [Fact]
    public void TheImageIsPlacedOnTheBoxCentreTurnedToTrueNorthWithItsProvenance()
    {
        Document doc = GeoModel.Build(trueNorthDeg: 30);
        ViewPlan plan;
        // FindPlanView is passed a 3D view, yet the image goes onto this floor plan (checked at
        // 616).
        using (var t = new Transaction(doc, "Model")) { t.Start(); plan = doc.Add(new ViewPlan { ViewType = ViewType.FloorPlan }); t.Commit(); }
        AQGeoContext ctx = AQGeoContext.Read(doc);
        SiteMapViewModel.TryGetSiteBox(ctx, -100, -100, 100, 100, 50, out var nw, out var se);
        SiteMapPlan tiles = SiteMapPlan.Build(nw, se, 17);
        string png = Path.Combine(Path.GetTempPath(), "sitemap-" + Guid.NewGuid().ToString("N") + ".png");
        // One generated tile is written as the image to place.
        File.WriteAllBytes(png, GeneratedTileServer.Tile(17, tiles.TileX0, tiles.TileY0));

        SiteMapPlacer.PlacementResult placed;
        using (var t = new Transaction(doc, "FenbeVel - Site Map"))
        {
            t.Start();
            placed = SiteMapPlacer.Place(doc, SiteMapPlacer.FindPlanView(doc, new View3D()), ctx, tiles, png, 0, "test tiles");
            t.Commit();
        }

        var image = (ImageInstance)doc.GetElement(placed.ImageInstanceId);
        Assert.Equal(plan.Id, image.OwnerViewId);
        // The image type name starts with the zoom.
        Assert.StartsWith("AQ SiteMap z17 ", doc.GetElement(image.GetTypeId()).Name);
        Assert.Equal("test tiles", image.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString());
        // Model +Y bears 30° east of north, so north lies 30° anticlockwise of +Y (plus a little meridian convergence).
        Assert.InRange(placed.RotationDeg, 29.5, 30.5);
        // The location rotation is in radians and matches RotationDeg.
        Assert.Equal(placed.RotationDeg * Math.PI / 180, ((LocationPoint)image.Location).Rotation, 9);
        // Ground width is pixels × metres per pixel, allowed 1% off.
        Assert.Equal(tiles.PixelWidth * tiles.MetresPerPixel, placed.GroundWidthM, tiles.PixelWidth * tiles.MetresPerPixel * 0.01);
        File.Delete(png);
    }

    [Fact]
    public void ATilePlanCoversTheBoxInWholeTilesAndRefusesAnImagePastTheCeiling()
    {
        SiteMapPlan plan = SiteMapPlan.Build(new AQGeoVN2000.LatLon(10.78, 106.69), new AQGeoVN2000.LatLon(10.77, 106.70), 17);

        // At zoom 17 there are 131072 tiles across: (106.69 + 180) / 360 × 131072 ≈ 104380.6, so
        // X0 = 104380, and 106.70 falls in 104384, which makes 5 columns.
        Assert.Equal((104380, 61587, 5, 5), (plan.TileX0, plan.TileY0, plan.TileCountX, plan.TileCountY));
        // 5 tiles × 256 px.
        Assert.Equal(1280, plan.PixelWidth);
        // 156543.03 m/px at zoom 0 on the equator, ÷ 2^17, × cos(10.775°) ≈ 1.1733.
        Assert.Equal(1.1733, plan.MetresPerPixel, 4);
        Assert.True(plan.NorthWest.LatDeg >= 10.78 && plan.SouthEast.LatDeg <= 10.77);
        Assert.False(plan.ExceedsCeiling);
        // Half a degree each way at zoom 22 is past the ceiling.
        Assert.True(SiteMapPlan.Build(new AQGeoVN2000.LatLon(11, 106.5), new AQGeoVN2000.LatLon(10.5, 107), 22).ExceedsCeiling);
        // The URL puts the row (61587) before the column (104380).
        Assert.EndsWith("/tile/17/61587/104380", SiteMapTileSource.EsriWorldImagery.BuildUrl(17, 104380, 61587));
    }

    [Fact]
    public void VN2000ProjectsAKnownPointAndBringsItBack()
    {
        AQGeoVN2000.Grid g = AQGeoVN2000.Project(GeoModel.Site, 105.75, 0.9999, AQGeoVN2000.Wgs84);
        Assert.Equal(603993.35, g.Easting, 2);
        Assert.Equal(1191708.57, g.Northing, 2);
        AQGeoVN2000.LatLon back = AQGeoVN2000.Unproject(g, 105.75, 0.9999, AQGeoVN2000.Wgs84);
        Assert.Equal(GeoModel.Site.LatDeg, back.LatDeg, 8);
        Assert.Equal(GeoModel.Site.LonDeg, back.LonDeg, 8);

        // The datum shift moves the point by hundreds of metres, and the inverse undoes it.
        AQGeoVN2000.LatLon vn = AQGeoVN2000.Wgs84ToVn2000(GeoModel.Site, AQGeoVN2000.DatumDirection.Forward);
        // 111320 m per degree, without the latitude factor, only bounds the shift roughly.
        Assert.InRange((vn.LonDeg - GeoModel.Site.LonDeg) * 111320, 100, 1000);
        AQGeoVN2000.LatLon wgs = AQGeoVN2000.Vn2000ToWgs84(vn, AQGeoVN2000.DatumDirection.Forward);
        Assert.Equal(GeoModel.Site.LatDeg, wgs.LatDeg, 6);
        Assert.Equal(GeoModel.Site.LonDeg, wgs.LonDeg, 6);

        // SolveGrid finds the meridian, scale and datum direction from a grid point and its WGS84
        // position, with under 1 cm left over.
        AQGeoVN2000.GridSolution sol = AQGeoVN2000.SolveGrid(AQGeoVN2000.Project(vn, 105.75, 0.9999, AQGeoVN2000.Wgs84), GeoModel.Site);
        Assert.Equal((105.75, 0.9999, AQGeoVN2000.DatumDirection.Forward), (sol.Lon0Deg, sol.K0, sol.Direction));
        Assert.True(sol.ResidualM < 0.01);
        Assert.Contains("TP. Hồ Chí Minh", sol.Provinces);
        // 104.9999° rounds up to 105°00'.
        Assert.Equal("105°00'", AQGeoVN2000.FormatMeridian(104.9999));
    }

    [Fact]
    public void LatLonTextIsReadInEitherOrderOnlyWhenLettersSaySo()
    {
        Assert.True(AQGeoVN2000.TryParseLatLon("10°43'32.9\"N, 106°42'42.2\"E", out var dms));
        // 10 + 43/60 + 32.9/3600 = 10.725806; in the same way 106°42'42.2" = 106.711722.
        Assert.Equal(10.725806, dms.LatDeg, 6);
        Assert.Equal(106.711722, dms.LonDeg, 6);
        Assert.True(AQGeoVN2000.TryParseLatLon("106.7E, 10.7N", out var swapped));
        Assert.Equal((10.7, 106.7), (swapped.LatDeg, swapped.LonDeg));
        // Without N/E letters the order cannot be told, so the text is refused.
        Assert.False(AQGeoVN2000.TryParseLatLon("106.7, 10.7", out _));
    }

    [Fact]
    public void TheGeoContextSolvesTheMeridianFromTheFileAndMapsModelToGridAndBack()
    {
        AQGeoContext ctx = AQGeoContext.Read(GeoModel.Build(trueNorthDeg: 30));
        // The state Earth KMZ tests to offer "from Revit".
        Assert.Equal(AQGeoSource.SiteLocation, ctx.GridSource);
        Assert.Equal((105.75, 0.9999), (ctx.Lon0Deg, ctx.K0));
        Assert.True(ctx.MeridianIsStandard);
        Assert.Equal(30, ctx.TrueNorthDeg, 6);

        // Model +Y bears 30° east of grid north.
        AQGeoVN2000.Grid origin = ctx.ModelToSurvey(0, 0), up = ctx.ModelToSurvey(0, 100 / 0.3048);
        Assert.Equal(50, up.Easting - origin.Easting, 6);
        Assert.Equal(86.602540, up.Northing - origin.Northing, 5);
        ctx.SurveyToModel(up.Easting, up.Northing, out double x, out double y);
        Assert.Equal((0.0, Math.Round(100 / 0.3048, 9)), (Math.Round(x, 9), Math.Round(y, 9)));

        AQGeoVN2000.LatLon site = ctx.SurveyToWgs84(origin);
        Assert.Equal(GeoModel.Site.LatDeg, site.LatDeg, 6);
        Assert.Equal(GeoModel.Site.LonDeg, site.LonDeg, 6);

        ctx.ApplyManualPlacement(600000, 1200000, 0);
        // A manual placement with rotation 0 replaces the 30°: 100 ft along model X adds 30.48 m
        // of easting only.
        Assert.Equal((600000 + 30.48, 1200000.0), (Math.Round(ctx.ModelToSurvey(100, 0).Easting, 6), Math.Round(ctx.ModelToSurvey(100, 0).Northing, 6)));
    }
}

/*
 * Tests the sweep engine. Picked edges are grouped into connected paths, and the request is stored
 * as a versioned text string that can still be read in its oldest format.
 */
using Autodesk.Revit.DB;
using static FenbeVel.Tests.ModelingTestModel;

namespace FenbeVel.Tests;

public class GeneralModelToolsTests
{
    [Fact]
    public void SweepRequestChainsThePickedEdgesIntoOnePathPerConnectedRun()
    {
        var doc = new Document();
        // The first and third lines meet at (10, 0, 0), with the third running backwards from (20,
        // 0, 0); the second stands apart, so two runs are expected.
        List<string> refs = InTransaction(doc, () =>
        {
            var owner = doc.Add(new DirectShape());
            return new[]
            {
                Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)),
                Line.CreateBound(new XYZ(50, 50, 0), new XYZ(60, 50, 0)),
                Line.CreateBound(new XYZ(20, 0, 0), new XYZ(10, 0, 0)),
            }.Select(l => new Edge(owner, l).Reference.ConvertToStableRepresentation(doc)).ToList();
        });

        SweepSolidResult result = InTransaction(doc, () => SweepAlongPathEngine.CreateSweeps(doc, new SweepSolidRequest { EdgeStableRefs = refs }));

        // Two runs reach the solid sweep (which only Revit's kernel makes): the touching edges
        // were chained head to tail, or the path loop would have been refused first.
        Assert.Equal((0, 2), (result.Created, result.Errors));
        Assert.All(result.Messages, m => Assert.Contains("GeometryCreationUtilities.CreateSweptGeometry", m));
    }

    [Fact]
    public void SweepRebuildDataKeepsTheProfileShapeAndStillReadsOldData()
    {
        var request = new SweepSolidRequest
        {
            Mode = SweepPathMode.SketchOnLevel, WidthMm = 200, HeightMm = 300, FlattenElevationFeet = 12.5, MaterialIdValue = 77,
            ProfileType = "H-Shape", ThicknessMm = 6, FlangeThicknessMm = 12, WebThicknessMm = 7.5, FilletRadiusMm = 10
        };

        string data = SweepAlongPathEngine.Serialize(request, new List<string> { "a", "b" });

        Assert.True(SweepAlongPathEngine.TryDeserialize(data, out SweepSolidRequest back));
        // Every profile field, the flatten elevation and the material id survive the round trip.
        Assert.Equal((SweepPathMode.SketchOnLevel, "H-Shape", 6.0, 12.0, 7.5, 10.0, 12.5, 77L),
            (back.Mode, back.ProfileType, back.ThicknessMm, back.FlangeThicknessMm, back.WebThicknessMm, back.FilletRadiusMm, back.FlattenElevationFeet, back.MaterialIdValue));
        Assert.Equal(new[] { "a", "b" }, back.EdgeStableRefs);

        // The v1 form is pipe-separated key=value pairs with references joined by ~. It has no
        // profile keys, so the profile type falls back to Solid Rect, and Pick reads as PickPath.
        Assert.True(SweepAlongPathEngine.TryDeserialize("v1|MODE=Pick|W=200|H=300|OX=0|OY=0|Z=0|MAT=-1|REFS=a~b", out SweepSolidRequest old));
        Assert.Equal((SweepPathMode.PickPath, "Solid Rect", 200.0), (old.Mode, old.ProfileType, old.WidthMm));
        // A v2 string with an empty reference list and a string with an unknown version are both
        // rejected.
        Assert.False(SweepAlongPathEngine.TryDeserialize("v2|MODE=Pick|W=200|REFS=", out _));
        Assert.False(SweepAlongPathEngine.TryDeserialize("v3|REFS=a", out _));
    }
}

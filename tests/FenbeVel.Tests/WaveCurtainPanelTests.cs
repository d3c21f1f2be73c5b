using Autodesk.Revit.DB;

namespace FenbeVel.Tests;

public class WaveCurtainPanelTests
{
    private static (Document Doc, List<FamilyInstance> Panels) Panels(StorageType storage, params XYZ[] centres)
    {
        var doc = new Document();
        var panels = new List<FamilyInstance>();
        using var t = new Transaction(doc, "Model");
        t.Start();
        foreach (XYZ c in centres)
        {
            FamilyInstance fi = doc.Add(new FamilyInstance { Location = new LocationPoint(c) });
            fi.AddParameter(new InternalDefinition { Name = "Angle" }, storage);
            panels.Add(fi);
        }
        t.Commit();
        return (doc, panels);
    }

    private static double Angle(FamilyInstance fi) => fi.LookupParameter("Angle").AsDouble();

    [Fact]
    public void AStandardSineTurnsPanelsBetweenMinusAndPlusTheMaximumAlongTheWall()
    {
        (Document doc, List<FamilyInstance> panels) = Panels(StorageType.Double, new XYZ(0, 0, 0), new XYZ(1, 0, 0), new XYZ(2, 0, 0), new XYZ(3, 0, 0));
        double max = Math.PI / 12;

        WaveCurtainPanelResult result = WaveCurtainPanelEngine.Execute(doc, new WaveCurtainPanelExecuteOptions
        {
            Targets = panels, ParameterName = "Angle", FrameKind = WCPFrameKind.WorldAxis, UAxisIsX = true,
            RotationEnable = true, RotationMaxRadians = max,
            Wave = new AQWaveOptions { Mode = "Standard Sine", FrequencyFeet = 4 },
        });

        Assert.Equal(4, result.SuccessCount);
        Assert.Empty(result.Errors);
        // One wave per 4 ft: level, crest, level, trough.
        Assert.Equal(new[] { 0, max, 0, -max }, panels.Select(Angle), new Tolerance(1e-9));
    }

    [Fact]
    public void ASpiralWritesOneTurnPerPitchAndDegreesIntoAnIntegerParameter()
    {
        (Document doc, List<FamilyInstance> panels) = Panels(StorageType.Integer, new XYZ(0, 0, 0), new XYZ(3, 0, 0), new XYZ(6, 0, 0));

        WaveCurtainPanelResult result = WaveCurtainPanelEngine.Execute(doc, new WaveCurtainPanelExecuteOptions
        {
            Targets = panels, ParameterName = "Angle", FrameKind = WCPFrameKind.WorldAxis, UAxisIsX = true,
            RotationEnable = true, IsSpiral = true, SpiralAlongU = true, SpiralPitchFeet = 6, Wave = new AQWaveOptions(),
        });

        Assert.Equal(3, result.SuccessCount);
        Assert.Equal(new[] { 0, 180, 360 }, panels.Select(p => p.LookupParameter("Angle").AsInteger()));
    }

    [Fact]
    public void AWallCurveFrameMeasuresTheWaveAlongTheWall()
    {
        // Panels 1 ft apart along a 45° wall: 0.707 ft apart in X.
        double s = Math.Sqrt(0.5);
        (Document doc, List<FamilyInstance> panels) = Panels(StorageType.Double, new XYZ(0, 0, 0), new XYZ(s, s, 0), new XYZ(2 * s, 2 * s, 0));
        double max = Math.PI / 12;

        WaveCurtainPanelEngine.Execute(doc, new WaveCurtainPanelExecuteOptions
        {
            Targets = panels, ParameterName = "Angle", FrameKind = WCPFrameKind.WallCurve,
            WallCurve = Line.CreateBound(XYZ.Zero, new XYZ(10, 10, 0)),
            RotationEnable = true, RotationMaxRadians = max,
            Wave = new AQWaveOptions { Mode = "Standard Sine", FrequencyFeet = 4 },
        });

        Assert.Equal(new[] { 0, max, 0 }, panels.Select(Angle), new Tolerance(1e-9));
    }

    private sealed class Tolerance : IEqualityComparer<double>
    {
        private readonly double _eps;
        public Tolerance(double eps) { _eps = eps; }
        public bool Equals(double a, double b) => Math.Abs(a - b) <= _eps;
        public int GetHashCode(double d) => 0;
    }
}

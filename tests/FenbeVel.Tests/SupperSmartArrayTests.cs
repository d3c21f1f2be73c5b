/*
 * Checks the smart array. CompositePath chains curves end to end with a 0–1 parameter over the
 * total length. The view model's private helpers place items along that path by count or by
 * spacing and shift them sideways by a waveform, and the waveform calculator shapes those offsets.
 */
using Autodesk.Revit.DB;
using static FenbeVel.Tests.ModelingTestModel;

namespace FenbeVel.Tests;

public class SupperSmartArrayTests
{
    /// <summary>
    /// An L of two 10 ft lines, 20 ft in all, turning from +X to +Y at (10, 0, 0).
    /// </summary>
    private static List<Curve> LPath() => new List<Curve>
    {
        // The second line is drawn backwards: the chain must turn it.
        Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)),
        Line.CreateBound(new XYZ(10, 10, 0), new XYZ(10, 0, 0)),
    };

    [Fact]
    public void ArrayPlacesInstancesAlongTheChainedPathOffsetByTheWaveform()
    {
        CompositePath path = CompositePath.TryChain(LPath());
        var edit = new WaveformTabVM { SelectedWaveform = AQWaveformCalculator.SineWave, FactorValue = 1, MinOffset = 0, MaxOffset = 304.8 };
        // Bare builds the view model with only these fields set. BuildArcLengthTable then fills
        // the same list held in _arcLengthTable, which GetTable hands back.
        var vm = Bare<SupperSmartArrayViewModel>(("_path", path), ("_arcLengthTable", new List<double>()));
        Call(vm, "BuildArcLengthTable", path, GetTable(vm));

        var points = Enumerable.Range(0, 5).Select(i =>
        {
            // True selects spread-by-count mode; a MaxOffset of 304.8 mm is 1 ft.
            var (u, ratio) = ((double, double))Call(vm, "CalcUParam", i, 5, true, 1000.0, path.Length);
            return (XYZ)Call(vm, "GetWavePoint", u, ratio, edit);
        }).ToList();

        Assert.Equal(20, path.Length, 9);
        // Five items over 20 ft land every 5 ft; the sine offset (0 … 1 ft) is 0, ½, 1, ½, 0, to the left of the path.
        Assert.True(points[0].IsAlmostEqualTo(XYZ.Zero, 1e-6));
        Assert.True(points[1].IsAlmostEqualTo(new XYZ(5, 0.5, 0), 1e-6));
        // The fourth item is 15 ft along, at (10, 5, 0) and heading +Y. Left of +Y is −X, so the ½
        // ft offset gives x = 9.5.
        Assert.True(points[3].IsAlmostEqualTo(new XYZ(9.5, 5, 0), 1e-6));
        Assert.True(points[4].IsAlmostEqualTo(new XYZ(10, 10, 0), 1e-6));
    }

    /// <summary>
    /// Reads the private table field by reflection so the test can pass it to BuildArcLengthTable.
    /// </summary>
    private static List<double> GetTable(SupperSmartArrayViewModel vm) =>
        (List<double>)typeof(SupperSmartArrayViewModel).GetField("_arcLengthTable", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(vm);

    [Fact]
    public void CompositePathChainsEndToEndAndProjectsOntoTheSameParameter()
    {
        CompositePath path = CompositePath.TryChain(LPath());

        Assert.True(path.Evaluate(0).IsAlmostEqualTo(XYZ.Zero));
        Assert.True(path.Evaluate(1).IsAlmostEqualTo(new XYZ(10, 10, 0)));
        // u = 0.75 is 15 ft along, on the second leg, whose chained direction is +Y.
        Assert.True(path.TangentAt(0.75).IsAlmostEqualTo(XYZ.BasisY));
        // (12, 5, 0) lies 2 ft to the right of the second leg and projects to (10, 5, 0), again at
        // u = 0.75.
        Assert.True(path.TryProject(new XYZ(12, 5, 0), out double u));
        Assert.Equal(0.75, u, 9);
        Assert.True(path.Evaluate(u).IsAlmostEqualTo(new XYZ(10, 5, 0), 1e-9));
        // A 4 ft gap between the lines, or no curves at all, gives null instead of a path.
        Assert.Null(CompositePath.TryChain(new List<Curve> { Line.CreateBound(XYZ.Zero, XYZ.BasisX), Line.CreateBound(new XYZ(5, 0, 0), new XYZ(6, 0, 0)) }));
        Assert.Null(CompositePath.TryChain(new List<Curve>()));
    }

    [Fact]
    public void SpacingModeStepsBySpacingAndPastTheEndStaysAtTheEnd()
    {
        CompositePath path = CompositePath.TryChain(new List<Curve> { Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)) });
        var vm = Bare<SupperSmartArrayViewModel>(("_path", path), ("_arcLengthTable", new List<double>()));
        Call(vm, "BuildArcLengthTable", path, GetTable(vm));

        // In spacing mode, 1524 mm is 5 ft, so item 1 sits 5 ft along the 10 ft line, at u = 0.5.
        var second = ((double u, double dist))Call(vm, "CalcUParam", 1, 5, false, 1524.0, 10.0);
        // Item 3 would be 15 ft along. u is held at 1, and the second value reports 1.5, which is
        // 15 over 10.
        var beyond = ((double u, double dist))Call(vm, "CalcUParam", 3, 5, false, 1524.0, 10.0);
        // A single item in spread mode goes to the middle, u = 0.5.
        var single = ((double u, double dist))Call(vm, "CalcUParam", 0, 1, true, 0.0, 10.0);

        Assert.Equal(0.5, second.u, 6);
        Assert.Equal(1.0, beyond.u);
        Assert.Equal(1.5, beyond.dist, 9);
        Assert.Equal(0.5, single.u, 6);
        // 3π/2 wraps by one turn to −π/2.
        Assert.Equal(-Math.PI / 2, (double)CallStatic(typeof(SupperSmartArrayViewModel), "NormalizeAngle", 3 * Math.PI / 2), 12);
    }

    [Fact]
    public void WaveformsShapeTheOffsets()
    {
        // The sine wave peaks at mid-parameter, so 0.5 gives the maximum, 100.
        Assert.Equal(100, AQWaveformCalculator.Evaluate(AQWaveformCalculator.SineWave, 0.5, 1, 0, 100), 9);
        // With four steps over the range 0 to 3, the staircase gives 2 at 0.5.
        Assert.Equal(2, AQWaveformCalculator.Evaluate(AQWaveformCalculator.Staircase, 0.5, 4, 0, 3), 9);
        Assert.Equal(0.25, AQWaveformCalculator.Evaluate(AQWaveformCalculator.LinearRamp, 0.25, 7, 0, 1), 9);
        // Random gives the same value for the same inputs, so layouts repeat from run to run.
        Assert.Equal(AQWaveformCalculator.Evaluate(AQWaveformCalculator.Random, 0.3, 5, 0, 1), AQWaveformCalculator.Evaluate(AQWaveformCalculator.Random, 0.3, 5, 0, 1));
        Assert.False(AQWaveformCalculator.HasFactor(AQWaveformCalculator.LinearRamp));
        Assert.Equal("Steps", AQWaveformCalculator.GetFactorLabel(AQWaveformCalculator.Staircase));
    }
}

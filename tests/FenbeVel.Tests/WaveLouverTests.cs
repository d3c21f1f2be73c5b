using Autodesk.Revit.DB;

namespace FenbeVel.Tests;

public class WaveLouverTests
{
    private static double Factor(WaveLouverExecuteOptions o, XYZ p, double u, double v, params XYZ[] attractors) =>
        WaveLouverEngine.ComputeWaveFactor(p, u, v, attractors.ToList(), new List<Curve>(), new List<(Curve, Line, double)>(),
            o, 1.0 / o.FrequencyFeet, 0, 0, v / 10, true, 0, 10, 10, 0);

    [Fact]
    public void StripDepthsFollowTheWaveModeAlongTheFace()
    {
        var sine = new WaveLouverExecuteOptions { Mode = "Standard Sine", FrequencyFeet = 4 };
        var arch = new WaveLouverExecuteOptions { Mode = "Attractor (Parabol)", FrequencyFeet = 4 };
        var attractor = new XYZ(0, 0, 0);

        // A sine of wavelength 4 along V: mid at 0, crest at 1, mid at 2, trough at 3.
        double[] sineFactors = new[] { 0.0, 1, 2, 3 }.Select(v => Factor(sine, new XYZ(0, v, 0), 0, v)).ToArray();
        // A dome of width 4 around the attractor: 1 on it, 0.75 at a quarter wavelength, 0 at half.
        double[] archFactors = new[] { 0.0, 1, 2 }.Select(v => Factor(arch, new XYZ(0, v, 0), 0, v, attractor)).ToArray();

        Assert.Equal(new[] { 0.5, 1, 0.5, 0 }, sineFactors.Select(f => Math.Round(f, 9)));
        Assert.Equal(new[] { 1, 0.75, 0 }, archFactors.Select(f => Math.Round(f, 9)));
    }

    [Fact]
    public void AttractorWavesAreAveragedAndFadeOutPastTheFalloff()
    {
        var o = new WaveLouverExecuteOptions { Mode = "Attractor (Sin)", FrequencyFeet = 1, UseFalloff = true, FalloffWaves = 3 };
        var near = new XYZ(0, 0, 0);
        var far = new XYZ(100, 0, 0);

        Assert.Equal(0.5, Factor(o, XYZ.Zero, 0, 0, near, far), 9);
        Assert.Equal(0, Factor(o, new XYZ(50, 0, 0), 0, 0, near, far), 9);
    }

    [Fact]
    public void TheFalloffIsOneAtTheAttractorAndZeroFromHalfAWaveShortOfTheLastWave()
    {
        Assert.Equal(1, WaveLouverEngine.ComputeCleanFalloff(0, 2, 3), 9);
        Assert.Equal(0.5, WaveLouverEngine.ComputeCleanFalloff(2.5, 2, 3), 9);
        Assert.Equal(0, WaveLouverEngine.ComputeCleanFalloff(5, 2, 3), 9);
    }

    [Fact]
    public void CloseBoundaryCrossingsMergeIntoTheirAverage()
    {
        Assert.Equal(new[] { 0.00025, 1 }, WaveLouverEngine.MergeCloseValues(new[] { 1, 0.0005, 0 }, 0.001));
    }

    [Fact]
    public void TheLouverNoiseIsTheSharedNoise()
    {
        Assert.Equal(AQNoise.Hash2D(3, -7, 11), WaveLouverEngine.Hash2D(3, -7, 11));
        Assert.Equal(AQNoise.GetValueNoise(1.3, 2.7, 5, 0.8), WaveLouverEngine.GetValueNoise(1.3, 2.7, 5, 0.8));
    }
}

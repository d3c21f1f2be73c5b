using Autodesk.Revit.DB;

namespace FenbeVel.Tests;

public class WavePatternTests
{
    private static double Factor(AQWaveOptions wave, XYZ p, double u, double v) =>
        AQWavePatternUtils.ComputeWaveFactor(p, u, v, 1.0 / wave.FrequencyFeet, 0, 0, 0.5, true, 0, 10, 10, 0, wave);

    [Fact]
    public void TheStandardSineRunsAlongVAndTurnsWithTheWaveAngle()
    {
        var alongV = new AQWaveOptions { FrequencyFeet = 4 };
        var turned = new AQWaveOptions { FrequencyFeet = 4, WaveAngleDeg = 90 };

        Assert.Equal(1, Factor(alongV, XYZ.Zero, 0, 1), 9);
        Assert.Equal(0.5, Factor(alongV, XYZ.Zero, 1, 0), 9);
        Assert.Equal(1, Factor(turned, XYZ.Zero, 1, 0), 9);
        Assert.Equal(0.5, Factor(turned, XYZ.Zero, 0, 1), 9);
    }

    [Fact]
    public void ParabolaAttractorsTakeTheHighestDome()
    {
        var wave = new AQWaveOptions { Mode = "Attractor (Parabol)", FrequencyFeet = 4, Attractors = { XYZ.Zero, new XYZ(1, 0, 0) } };

        Assert.Equal(1, Factor(wave, new XYZ(1, 0, 0), 0, 0), 9);
        Assert.Equal(0.75, Factor(wave, new XYZ(2, 0, 0), 0, 0), 9);
    }

    [Fact]
    public void NoiseModeIsTheSharedValueNoise()
    {
        var wave = new AQWaveOptions { Mode = "Random (Noise)", FrequencyFeet = 2, RandomSeed = 9 };

        Assert.Equal(AQNoise.GetValueNoise(1.25, 3.5, 9, 0.5), Factor(wave, XYZ.Zero, 1.25, 3.5), 12);
    }

    [Fact]
    public void SplineFadeGoesToZeroAtTheSplineEndsOverTheFadeLength()
    {
        var spline = Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0));
        var wave = new AQWaveOptions
        {
            Mode = "Spline Attractor (Parabol)", FrequencyFeet = 4, UseSplineFade = true, SplineFadeLengthFeet = 2, Splines = { spline },
        };

        Assert.Equal(0, Factor(wave, new XYZ(0, 0, 0), 0, 0), 9);
        Assert.Equal(0.5, Factor(wave, new XYZ(1, 0, 0), 0, 0), 9);
        Assert.Equal(1, Factor(wave, new XYZ(5, 0, 0), 0, 0), 9);
    }

    [Fact]
    public void TheFalloffEasesFromOneToZeroOverItsWaves()
    {
        // Wave Louver's falloff: the radius is 2.5 wavelengths for 3 waves.
        Assert.Equal(1, AQWavePatternUtils.ComputeFalloffFactor(0, 10, 3), 9);
        Assert.Equal(0.5, AQWavePatternUtils.ComputeFalloffFactor(12.5, 10, 3), 9);
        Assert.Equal(0.648, AQWavePatternUtils.ComputeFalloffFactor(2, 2, 3), 9);
        Assert.Equal(0, AQWavePatternUtils.ComputeFalloffFactor(25, 10, 3), 9);
    }

    [Fact]
    public void TheRangeEnvelopeIsTheNearestAttractorsFalloffOnlyWhenFalloffIsOn()
    {
        var on = new AQWaveOptions { Mode = "Attractor (Sin)", FrequencyFeet = 10, FalloffWaves = 3, UseFalloff = true, Attractors = { XYZ.Zero } };
        var off = new AQWaveOptions { Mode = "Attractor (Sin)", FrequencyFeet = 10, FalloffWaves = 3, Attractors = { XYZ.Zero } };

        Assert.Equal(0.5, AQWavePatternUtils.ComputeRangeEnvelope(new XYZ(12.5, 0, 0), on), 9);
        Assert.Equal(1, AQWavePatternUtils.ComputeRangeEnvelope(new XYZ(12.5, 0, 0), off), 9);
    }

    [Fact]
    public void DepthIsTheBasePlusTheFactorsShareOfThePeak()
    {
        Assert.Equal(0.25, AQWavePatternUtils.ComputeDepth(0.5, 0.1, 0.3), 12);
    }
}

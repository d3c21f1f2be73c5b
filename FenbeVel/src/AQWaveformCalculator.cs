/*
 * Maps a position t along a sequence to a value from one of eight named wave shapes.
 * EvaluateNormalized clamps t into 0..1 and returns the shape's value, which for a positive factor
 * lies in 0..1. Evaluate then stretches that value onto a min..max range. The wave names double as
 * display strings, and HasFactor and GetFactorLabel tell a UI whether the extra factor applies and
 * what to call it. Unknown names yield 0.
 */
using System;
using System.Collections.Generic;

namespace FenbeVel;

public static class AQWaveformCalculator
{
    public const string SineWave = "Sine Wave";
    public const string LinearRamp = "Linear (Ramp)";
    public const string Triangle = "Triangle (Răng cưa)";
    public const string Square = "Square (Nhị phân)";
    public const string Staircase = "Staircase (Bậc Thang)";
    public const string BellCurve = "Bell Curve (Gaussian)";
    public const string Parabolic = "Parabolic (Curve)";
    public const string Random = "Random";

    public static readonly IReadOnlyList<string> WaveformTypes = new List<string>
    {
        SineWave, Triangle, Square, LinearRamp, Staircase, BellCurve, Parabolic, Random
    };

    /// <summary>
    /// Ramp and parabola ignore the factor in EvaluateNormalized, so no input is needed for them.
    /// </summary>
    public static bool HasFactor(string waveType) => waveType != LinearRamp && waveType != Parabolic;

    public static string GetFactorLabel(string waveType) => waveType switch
    {
        BellCurve => "Spread",
        Staircase => "Steps",
        Random => "Seed",
        _ => "Cycles"
    };

    public static double EvaluateNormalized(string waveType, double t, double factor)
    {
        t = Math.Max(0, Math.Min(1, t));
        // A NaN or infinite factor falls back to 1.
        if (double.IsNaN(factor) || double.IsInfinity(factor)) factor = 1;
        switch (waveType)
        {
            case SineWave:
                // The -π/2 phase starts the wave at 0. With factor 1, t=0 gives 0, t=0.5 gives 1,
                // and t=1 returns to 0.
                return (Math.Sin((t * 2 * Math.PI * factor) - Math.PI / 2) + 1) / 2;
            case LinearRamp:
                return t;
            case Triangle:
                // With factor 1, t=0.25 gives 0.5, t=0.5 gives 1 and t=0.75 gives 2-1.5=0.5, so
                // each cycle rises and falls once.
                double triangle = (factor * 2 * t) % 2;
                return triangle <= 1 ? triangle : 2 - triangle;
            case Square:
                // The first half of each cycle is 0 and the second half is 1. With factor 2, t=0.3
                // gives 0.6, so the result is 1.
                return ((t * factor) % 1) < 0.5 ? 0 : 1;
            case Staircase:
                // The factor rounds to a step count of at least 1. With 4 steps, t=0.6 gives
                // floor(2.4)/3 ≈ 0.667, and t=1 gives 4/3, which is capped to 1.
                int steps = Math.Max(1, (int)Math.Round(factor));
                return Math.Min(1, Math.Floor(t * steps) / Math.Max(1, steps - 1));
            case BellCurve:
                // Peaks at 1 when t=0.5. The factor, kept at 0.1 or more, narrows the bell as it
                // grows.
                double centered = (t * 2) - 1; return Math.Exp(-(centered * centered) * Math.Max(0.1, factor));
            case Parabolic:
                // Zero at both ends and 1 at t=0.5.
                return Math.Max(0, 1 - (4 * Math.Pow(t - 0.5, 2)));
            case Random:
                return DeterministicRandom01(t, factor);
            default: return 0;
        }
    }

    /// <summary>
    /// The same t and seed always give the same value. t is rounded to buckets of 0.00001 and the
    /// seed to 0.001, then mixed by integer multiplies and unsigned shifts. Dividing the unsigned
    /// result by uint.MaxValue lands it in 0..1.
    /// </summary>
    private static double DeterministicRandom01(double t, double seed)
    {
        int timeBucket = (int)Math.Round(t * 100000);
        int seedInt = double.IsNaN(seed) || double.IsInfinity(seed) ? 0 : (int)Math.Round(seed * 1000);
        int n = (timeBucket * 374761393) + (seedInt * 668265263);
        n = (n ^ (n >>> 13)) * 1274126177;
        n = n ^ (n >>> 16);
        return (uint)n / (double)uint.MaxValue;
    }

    /// <summary>
    /// Example: min 10, max 20 and a normalized 0.5 give 15.
    /// </summary>
    public static double Evaluate(string waveType, double t, double factor, double min, double max) =>
        min + (EvaluateNormalized(waveType, t, factor) * (max - min));
}

using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    /// <summary>
    /// The wave rules shared by the tile and panel tools: a factor in 0..1 for a point, the
    /// attractor falloff, the range envelope and the depth. Same rules as WaveLouverEngine's own.
    /// </summary>
    public static class AQWavePatternUtils
    {
        /// <summary>
        /// Wave factor (0..1) at a point. waveFreq is crests per foot (1 / wavelength); u, v are
        /// the point's layout coordinates; normalizedV its 0..1 position for the spline profile;
        /// index seeds the random phase.
        /// </summary>
        public static double ComputeWaveFactor(XYZ p, double u, double v, double waveFreq, double noiseFactor, double phaseOffset,
            double normalizedV, bool isPlanar, double uMin, double uMax, double approxLength, int index, AQWaveOptions wave)
        {
            List<XYZ> attractors = wave.Attractors ?? new List<XYZ>();

            if (wave.Mode == "Attractor (Sin)")
            {
                // Average of one travelling wave per attractor, capped at 1.
                double combined = 0.0;
                foreach (XYZ attractor in attractors)
                {
                    double dist = p.DistanceTo(attractor);
                    double w = (Math.Cos(dist * waveFreq * Math.PI * 2.0) + 1.0) / 2.0;
                    if (wave.UseFalloff) w *= ComputeFalloffFactor(dist, wave.FrequencyFeet, wave.FalloffWaves);
                    combined += w;
                }
                return Math.Min(1.0, combined / Math.Max(1, attractors.Count));
            }

            if (wave.Mode == "Attractor (Parabol)")
            {
                // The highest dome wins where domes overlap.
                double best = 0.0;
                foreach (XYZ attractor in attractors)
                {
                    double dist = p.DistanceTo(attractor);
                    double arch = ComputeParabolaArch(dist, wave.FrequencyFeet);
                    if (wave.UseFalloff) arch *= ComputeFalloffFactor(dist, wave.FrequencyFeet, wave.FalloffWaves);
                    best = Math.Max(best, arch);
                }
                return Math.Max(0.0, Math.Min(1.0, best));
            }

            if (wave.Mode == "Random (Noise)")
            {
                // Arc length along U on curved faces, so the noise scale reads in feet.
                double arcLength = isPlanar ? u : (u - uMin) * (approxLength / Math.Max(0.001, uMax - uMin));
                double noiseV = v + arcLength * (wave.Phase * 2.0);
                double n = AQNoise.GetValueNoise(arcLength, noiseV, wave.RandomSeed, waveFreq);
                if (wave.NoiseAmount > 0.1)
                {
                    double high = AQNoise.GetValueNoise(arcLength * 7.1, noiseV * 7.1, wave.RandomSeed + 1, waveFreq * 5.0);
                    n = n * (1.0 - noiseFactor * 0.4) + high * (noiseFactor * 0.4);
                }
                return Math.Min(1.0, Math.Max(0.0, n));
            }

            if (wave.Mode == "Custom Profile (Spline)")
            {
                // Deviation of the spline from its chord at normalizedV, 1 at its largest bulge.
                double best = 0.0;
                foreach (var sp in wave.SplineProfiles ?? new List<(Curve, Line, double)>())
                {
                    XYZ onSpline = sp.Spine.Evaluate(normalizedV, true);
                    double w = Math.Min(1.0, sp.Tangent.Distance(onSpline) / Math.Max(0.0001, sp.Length));
                    best = Math.Max(best, w);
                }
                return best;
            }

            if (wave.Mode == "Spline Attractor (Sin)" || wave.Mode == "Spline Attractor (Parabol)")
            {
                bool parabola = wave.Mode == "Spline Attractor (Parabol)";
                double combined = 0.0;
                foreach (Curve spline in wave.Splines ?? new List<Curve>())
                {
                    IntersectionResult res = spline.Project(p);
                    if (res == null) continue;
                    double dist = res.XYZPoint.DistanceTo(p);
                    double w = parabola
                        ? ComputeParabolaArch(dist, wave.FrequencyFeet)
                        : (Math.Cos(dist * waveFreq * Math.PI * 2.0) + 1.0) / 2.0;
                    if (wave.UseFalloff) w *= ComputeFalloffFactor(dist, wave.FrequencyFeet, wave.FalloffWaves);
                    if (wave.UseSplineFade) w *= SplineFade(spline, res.Parameter, wave.SplineFadeLengthFeet);
                    combined = Math.Max(combined, Math.Max(0.0, Math.Min(1.0, w)));
                }
                return combined;
            }

            // Standard sine: crests run across the wave direction, turned by WaveAngleDeg from V.
            double angle = wave.WaveAngleDeg * Math.PI / 180.0;
            double along = v * Math.Cos(angle) + u * Math.Sin(angle);
            double across = u * Math.Cos(angle) - v * Math.Sin(angle);
            double phase = wave.IsPhaseRandom
                ? AQNoise.Hash2D(index, 0, wave.RandomSeed) * 2.0 * Math.PI
                : across * waveFreq * phaseOffset;
            double x = along * waveFreq * 2.0 * Math.PI + phase;
            if (wave.IsPhaseRandom || wave.NoiseAmount > 0.001)
                x += wave.RandomSeed % 100;
            return (Math.Sin(x) + 1.0) / 2.0;
        }

        /// <summary>
        /// WaveLouverEngine's falloff: 1 at the attractor, easing to 0 at
        /// (max(1, falloffWaves) - 0.5) wavelengths.
        /// </summary>
        public static double ComputeFalloffFactor(double distance, double wavelengthFeet, double falloffWaves)
            => WaveLouverEngine.ComputeCleanFalloff(distance, wavelengthFeet, falloffWaves);

        /// <summary>
        /// How much of the wave's reach a point is in (0..1): with falloff on, the strongest
        /// falloff from the attractors or splines the mode uses; 1 otherwise.
        /// </summary>
        public static double ComputeRangeEnvelope(XYZ p, AQWaveOptions wave)
        {
            if (!wave.UseFalloff) return 1.0;
            double best = -1.0;
            if (wave.Mode == "Attractor (Sin)" || wave.Mode == "Attractor (Parabol)")
            {
                foreach (XYZ a in wave.Attractors ?? new List<XYZ>())
                    best = Math.Max(best, ComputeFalloffFactor(p.DistanceTo(a), wave.FrequencyFeet, wave.FalloffWaves));
            }
            else if (wave.Mode == "Spline Attractor (Sin)" || wave.Mode == "Spline Attractor (Parabol)")
            {
                foreach (Curve s in wave.Splines ?? new List<Curve>())
                {
                    IntersectionResult res = s.Project(p);
                    if (res != null)
                        best = Math.Max(best, ComputeFalloffFactor(res.XYZPoint.DistanceTo(p), wave.FrequencyFeet, wave.FalloffWaves));
                }
            }
            return best < 0 ? 1.0 : best;
        }

        /// <summary>Base depth plus the factor's share of the peak amplitude.</summary>
        public static double ComputeDepth(double factor, double baseDepth, double peakAmp) => baseDepth + factor * peakAmp;

        /// <summary>1 at the apex, 0 half a wavelength away, repeating every wavelength.</summary>
        internal static double ComputeParabolaArch(double distance, double wavelengthFeet)
        {
            double cycles = distance / Math.Max(0.0001, wavelengthFeet);
            double d = cycles - Math.Round(cycles);
            return Math.Max(0.0, 1.0 - 4.0 * d * d);
        }

        /// <summary>
        /// Fades a spline's wave to 0 at its ends: over fadeLength feet from each end, or along the
        /// whole spline (a half sine) when fadeLength is 0.
        /// </summary>
        private static double SplineFade(Curve spline, double parameter, double fadeLength)
        {
            double start = spline.GetEndParameter(0), end = spline.GetEndParameter(1);
            double t = Clamp01((parameter - start) / Math.Max(0.0001, end - start));
            if (fadeLength <= 1e-9) return Math.Sin(t * Math.PI);
            double length = spline.Length;
            double edge = Math.Min(t, 1.0 - t) * length;
            double x = Clamp01(edge / fadeLength);
            return x * x * (3.0 - 2.0 * x);
        }

        private static double Clamp01(double v) => Math.Max(0.0, Math.Min(1.0, v));
    }
}

/*
 * Gives each element centroid a palette index so materials can be painted in a pattern.
 * AssignMaterials returns early for empty input or a one-entry palette, and ranks centroids along
 * an axis for Sequential mode. Every other mode has its factor function produce one value in [0,
 * 1] per centroid, and MapToIndices turns those values into indices through caller thresholds or
 * equal-width bands. Results are index-aligned with the input list and contain no time-based
 * randomness, so equal inputs and options repeat the same assignment.
 */
namespace FenbeVel
{
    using Autodesk.Revit.DB;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Settings read by the engine, each relevant only to some modes: Axis drives Sequential,
    /// Gradient and Wavelength and picks the Noise plane, and WavelengthFeet sets the wave period
    /// or the noise cell size. Attractors and Splines are read only by their own modes.
    /// </summary>
    public sealed class PaintPatternOptions
    {
        public PaintPatternMode Mode { get; set; }
        public PaintPatternAxis Axis { get; set; } = PaintPatternAxis.Z;
        public double WavelengthFeet { get; set; } = 9.84252;
        public double Phase { get; set; }
        public int RandomSeed { get; set; } = 42;
        /// <summary>
        /// Blend weight toward a secondary pattern; Wavelength mode uses it above 0.001, Noise mode
        /// only above 0.1.
        /// </summary>
        public double NoiseAmount { get; set; }
        public bool UseFalloff { get; set; } = true;
        /// <summary>
        /// Zero or below turns falloff off; otherwise the effect fades to zero at WavelengthFeet ×
        /// max(1, FalloffWaves).
        /// </summary>
        public double FalloffWaves { get; set; } = 3.0;
        public bool SortAscending { get; set; } = true;
        public int StripeWidth { get; set; } = 1;
        public List<XYZ> Attractors { get; set; } = new List<XYZ>();
        public List<Curve> Splines { get; set; } = new List<Curve>();
    }

    public static class AQPaintPatternEngine
    {
        /// <summary>
        /// Caller thresholds are used only when there are exactly paletteCount − 1 of them;
        /// otherwise equal bands apply. options is dereferenced, so it must not be null.
        /// </summary>
        public static int[] AssignMaterials(IReadOnlyList<XYZ> centroids, PaintPatternOptions options, int paletteCount, IReadOnlyList<double> thresholds = null)
        {
            if (centroids == null || centroids.Count == 0 || paletteCount <= 0)
                return System.Array.Empty<int>();

            if (paletteCount == 1)
                return Enumerable.Repeat(0, centroids.Count).ToArray();

            if (options.Mode == PaintPatternMode.Sequential)
                return AssignSequential(centroids, options, paletteCount);

            double[] factors = ComputeFactors(centroids, options);
            return MapToIndices(factors, paletteCount, thresholds);
        }

        /// <summary>
        /// Midpoint of the Min and Max corners; a null box yields the origin, so every element
        /// without a box lands on the same point.
        /// </summary>
        public static XYZ GetCentroid(BoundingBoxXYZ bbox)
        {
            if (bbox == null) return XYZ.Zero;
            return new XYZ(
                (bbox.Min.X + bbox.Max.X) * 0.5,
                (bbox.Min.Y + bbox.Max.Y) * 0.5,
                (bbox.Min.Z + bbox.Max.Z) * 0.5);
        }

        /// <summary>
        /// Forwards to AQNoise so the per-mode functions can call it directly.
        /// </summary>
        public static double Hash2D(int x, int y, int seed)
        {
            return AQNoise.Hash2D(x, y, seed);
        }

        public static double GetValueNoise(double u, double v, int seed, double spatialFreq)
        {
            return AQNoise.GetValueNoise(u, v, seed, spatialFreq);
        }

        /// <summary>
        /// With wavelength 10 and FalloffWaves 3 the radius is 30: distance 0 gives 1, distance 15
        /// gives r = 0.5 and factor 0.5, and 30 or more gives 0. Values between 0 and 1 are raised
        /// to 1 by Max.
        /// </summary>
        public static double ComputeFalloffFactor(double distance, double wavelengthFeet, double falloffWaves)
        {
            if (falloffWaves <= 0.0) return 1.0;
            double normalized = Clamp01(distance / (wavelengthFeet * System.Math.Max(1.0, falloffWaves)));
            double r = 1.0 - normalized;
            return r * r * (3.0 - 2.0 * r);
        }

        private static double Lerp(double a, double b, double t) => a + (b - a) * t;
        private static double Clamp01(double v) => System.Math.Max(0.0, System.Math.Min(1.0, v));

        private static double GetAxisValue(XYZ pt, PaintPatternAxis axis) => axis switch
        {
            PaintPatternAxis.X => pt.X,
            PaintPatternAxis.Y => pt.Y,
            _ => pt.Z
        };

        /// <summary>
        /// Sequential never reaches here, and any mode not listed falls back to random factors.
        /// </summary>
        private static double[] ComputeFactors(IReadOnlyList<XYZ> centroids, PaintPatternOptions o) => o.Mode switch
        {
            PaintPatternMode.Wavelength    => ComputeSine(centroids, o),
            PaintPatternMode.Noise         => ComputeNoise(centroids, o),
            PaintPatternMode.Attractor     => ComputeAttractor(centroids, o),
            PaintPatternMode.SplineAttractor => ComputeSplineAttractor(centroids, o),
            PaintPatternMode.Gradient       => ComputeGradient(centroids, o),
            _                               => ComputeRandomFactors(centroids, o),
        };

        /// <summary>
        /// Each factor takes the index of the first threshold above it, or the last index if none
        /// is. With thresholds [0.3, 0.7], 0.5 maps to 1 and 0.8 maps to 2.
        /// </summary>
        private static int[] MapToIndices(double[] factors, int n, IReadOnlyList<double> thresholds)
        {
            int[] result = new int[factors.Length];
            if (thresholds != null && thresholds.Count == n - 1)
            {
                for (int i = 0; i < factors.Length; i++)
                {
                    int idx = n - 1;
                    for (int t = 0; t < thresholds.Count; t++)
                    {
                        if (factors[i] < thresholds[t]) { idx = t; break; }
                    }
                    result[i] = idx;
                }
            }
            else
            {
                // Equal bands: with n = 4, bw is 0.25, so 0.6 maps to 2; a factor of exactly 1.0
                // would give 4 and is clamped to 3.
                double bw = 1.0 / n;
                for (int i = 0; i < factors.Length; i++)
                    result[i] = System.Math.Min(n - 1, (int)(factors[i] / bw));
            }
            return result;
        }

        /// <summary>
        /// Ranks centroids by axis value and gives consecutive runs of StripeWidth ranks the same
        /// index, cycling through the palette. With n = 3 and width 2, ranks 0–1 get 0, 2–3 get 1,
        /// 4–5 get 2, and 6 gets 0 again. List.Sort is not stable, so tied axis values may rank in
        /// any order.
        /// </summary>
        private static int[] AssignSequential(IReadOnlyList<XYZ> centroids, PaintPatternOptions o, int n)
        {
            List<int> idx = Enumerable.Range(0, centroids.Count).ToList();
            if (o.SortAscending)
                idx.Sort((a, b) => GetAxisValue(centroids[a], o.Axis).CompareTo(GetAxisValue(centroids[b], o.Axis)));
            else
                idx.Sort((a, b) => GetAxisValue(centroids[b], o.Axis).CompareTo(GetAxisValue(centroids[a], o.Axis)));

            int[] result = new int[centroids.Count];
            int sw = System.Math.Max(1, o.StripeWidth);
            for (int rank = 0; rank < idx.Count; rank++)
                result[idx[rank]] = (rank / sw) % n;
            return result;
        }

        /// <summary>
        /// Factor is (sin(2π·axis/WavelengthFeet + 2π·Phase) + 1) / 2, so Phase counts in whole
        /// cycles. With wavelength 10, axis 2.5 and phase 0, this gives sin(π/2), so the factor is
        /// 1. A non-positive wavelength falls back to one cycle per foot.
        /// </summary>
        private static double[] ComputeSine(IReadOnlyList<XYZ> centroids, PaintPatternOptions o)
        {
            double wf = o.WavelengthFeet > 0 ? 1.0 / o.WavelengthFeet : 1;
            double phase = o.Phase * 2 * System.Math.PI;
            double[] factors = new double[centroids.Count];
            for (int i = 0; i < centroids.Count; i++)
            {
                double v = (System.Math.Sin(GetAxisValue(centroids[i], o.Axis) * wf * 2 * System.Math.PI + phase) + 1) * 0.5;
                // The blend target is a fast sine of X, Y and the seed, not AQNoise.
                if (o.NoiseAmount > 0.001)
                    v = Lerp(v, (System.Math.Sin(centroids[i].X * 150 + centroids[i].Y * 250 + o.RandomSeed) + 1) * 0.5, o.NoiseAmount);
                factors[i] = Clamp01(v);
            }
            return factors;
        }

        /// <summary>
        /// Samples noise on the plane perpendicular to Axis, with one lattice cell per
        /// WavelengthFeet.
        /// </summary>
        private static double[] ComputeNoise(IReadOnlyList<XYZ> centroids, PaintPatternOptions o)
        {
            double freq = o.WavelengthFeet > 0 ? 1.0 / o.WavelengthFeet : 1.0;
            double[] factors = new double[centroids.Count];
            for (int i = 0; i < centroids.Count; i++)
            {
                double u, v;
                switch (o.Axis)
                {
                    case PaintPatternAxis.X: u = centroids[i].Y; v = centroids[i].Z; break;
                    case PaintPatternAxis.Y: u = centroids[i].X; v = centroids[i].Z; break;
                    default:                 u = centroids[i].X; v = centroids[i].Y; break;
                }
                double val = GetValueNoise(u, v, o.RandomSeed, freq);
                // Second layer: coordinates × 7.1 and frequency × 5 give 35.5 times the base
                // frequency, with seed + 1 so it does not repeat the first layer.
                if (o.NoiseAmount > 0.1)
                    val = Lerp(val, GetValueNoise(u * 7.1, v * 7.1, o.RandomSeed + 1, freq * 5), o.NoiseAmount);
                factors[i] = Clamp01(val);
            }
            return factors;
        }

        /// <summary>
        /// Each attractor yields a cosine of distance that is 1 at whole wavelengths and 0 at half
        /// wavelengths, optionally faded by falloff. An empty or null list falls back to random
        /// factors.
        /// </summary>
        private static double[] ComputeAttractor(IReadOnlyList<XYZ> centroids, PaintPatternOptions o)
        {
            if (o.Attractors == null || o.Attractors.Count == 0) return ComputeRandomFactors(centroids, o);
            double wf = o.WavelengthFeet > 0 ? 1.0 / o.WavelengthFeet : 1;
            double[] factors = new double[centroids.Count];
            for (int i = 0; i < centroids.Count; i++)
            {
                double maxV = 0;
                foreach (var pt in o.Attractors)
                {
                    double d = centroids[i].DistanceTo(pt);
                    double v = (System.Math.Cos(d * wf * 2 * System.Math.PI) + 1) * 0.5;
                    if (o.UseFalloff) v *= ComputeFalloffFactor(d, o.WavelengthFeet, o.FalloffWaves);
                    // The strongest contribution over attractors is kept, as in the spline
                    // version.
                    if (v > maxV) maxV = v;
                }
                factors[i] = Clamp01(maxV);
            }
            return factors;
        }

        /// <summary>
        /// Uses the distance from each centroid to its projection on every curve. A curve whose
        /// Project call throws is skipped for that centroid, and if all of them throw the factor
        /// stays 0.
        /// </summary>
        private static double[] ComputeSplineAttractor(IReadOnlyList<XYZ> centroids, PaintPatternOptions o)
        {
            if (o.Splines == null || o.Splines.Count == 0) return ComputeRandomFactors(centroids, o);
            double wf = o.WavelengthFeet > 0 ? 1.0 / o.WavelengthFeet : 1;
            double[] factors = new double[centroids.Count];
            for (int i = 0; i < centroids.Count; i++)
            {
                double maxWave = 0;
                foreach (var curve in o.Splines)
                {
                    try
                    {
                        double d = curve.Project(centroids[i]).XYZPoint.DistanceTo(centroids[i]);
                        double v = (System.Math.Cos(d * wf * 2 * System.Math.PI) + 1) * 0.5;
                        if (o.UseFalloff) v *= ComputeFalloffFactor(d, o.WavelengthFeet, o.FalloffWaves);
                        if (v > maxWave) maxWave = v;
                    }
                    catch { }
                }
                factors[i] = Clamp01(maxWave);
            }
            return factors;
        }

        /// <summary>
        /// Normalises the axis value between the smallest and largest across all centroids. With
        /// min 0 and max 20, a value of 5 gives 0.25, or 0.75 when descending. A span under 1e-6
        /// sets every factor to 0.5.
        /// </summary>
        private static double[] ComputeGradient(IReadOnlyList<XYZ> centroids, PaintPatternOptions o)
        {
            double min = double.MaxValue, max = double.MinValue;
            foreach (var pt in centroids) { double v = GetAxisValue(pt, o.Axis); if (v < min) min = v; if (v > max) max = v; }
            double range = max - min;
            double[] factors = new double[centroids.Count];
            if (range < 1e-6) { for (int i = 0; i < factors.Length; i++) factors[i] = 0.5; return factors; }
            for (int i = 0; i < centroids.Count; i++)
            {
                double t = (GetAxisValue(centroids[i], o.Axis) - min) / range;
                factors[i] = o.SortAscending ? t : 1.0 - t;
            }
            return factors;
        }

        /// <summary>
        /// Hashes the list position rather than the coordinates, so reordering the centroids
        /// changes which element gets which value.
        /// </summary>
        private static double[] ComputeRandomFactors(IReadOnlyList<XYZ> centroids, PaintPatternOptions o)
        {
            double[] factors = new double[centroids.Count];
            for (int i = 0; i < centroids.Count; i++)
                factors[i] = Hash2D(i, 0, o.RandomSeed);
            return factors;
        }
    }
}

using System;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    /// <summary>
    /// Quy luật sóng dùng chung (Wave Tile, Wave Curtain Panel): hệ số sóng 0..1 theo chế độ
    /// của <see cref="AQWaveOptions"/>, falloff quanh attractor, bao biên độ và độ sâu.
    /// The modes are those of WaveLouverEngine.ComputeWaveFactor, read from AQWaveOptions.
    /// </summary>
    public static class AQWavePatternUtils
    {
        /// <summary>
        /// Hệ số sóng 0..1 tại một điểm. currentV runs along the wave, currentU across it
        /// (phase); WaveAngleDeg turns the Standard Sine direction from V towards U.
        /// </summary>
        public static double ComputeWaveFactor(
            XYZ origin, double currentU, double currentV, double waveFreq, double noiseFactor, double phaseOffset,
            double normalizedV, bool isPlanar, double rotatedUMin, double rotatedUMax, double approxLength,
            int resultSeed, AQWaveOptions wave)
        {
            if (wave.Mode == "Attractor (Sin)")
            {
                // Trung bình các attractor, chặn ở 1; không attractor thì 0.
                double combined = 0.0;
                foreach (XYZ attractor in wave.Attractors)
                {
                    double d = origin.DistanceTo(attractor);
                    double w = (Math.Cos(d * waveFreq * Math.PI * 2.0) + 1.0) / 2.0;
                    if (wave.UseFalloff) w *= ComputeFalloffFactor(d, wave.FrequencyFeet, wave.FalloffWaves);
                    combined += w;
                }
                return Math.Min(1.0, combined / Math.Max(1, wave.Attractors.Count));
            }
            if (wave.Mode == "Attractor (Parabol)")
            {
                // Hợp (max) các vòm parabol.
                double best = 0.0;
                foreach (XYZ attractor in wave.Attractors)
                {
                    double d = origin.DistanceTo(attractor);
                    double arch = ComputeParabolaArch(d, wave.FrequencyFeet);
                    if (wave.UseFalloff) arch *= ComputeFalloffFactor(d, wave.FrequencyFeet, wave.FalloffWaves);
                    if (arch > best) best = arch;
                }
                return Math.Max(0.0, Math.Min(1.0, best));
            }
            if (wave.Mode == "Random (Noise)")
            {
                // Toạ độ cung trên mặt cong để thang nhiễu tính theo feet.
                double arcLength = isPlanar
                    ? currentU
                    : (currentU - rotatedUMin) * (approxLength / Math.Max(0.001, rotatedUMax - rotatedUMin));
                double noiseV = currentV + arcLength * (wave.Phase * 2.0);
                double noiseVal = AQNoise.GetValueNoise(arcLength, noiseV, wave.RandomSeed, waveFreq);
                if (wave.NoiseAmount > 0.1)
                {
                    double noiseHigh = AQNoise.GetValueNoise(arcLength * 7.1, noiseV * 7.1, wave.RandomSeed + 1, waveFreq * 5.0);
                    noiseVal = noiseVal * (1.0 - noiseFactor * 0.4) + noiseHigh * (noiseFactor * 0.4);
                }
                return Math.Min(1.0, Math.Max(0.0, noiseVal));
            }
            if (wave.Mode == "Custom Profile (Spline)")
            {
                double best = 0.0;
                foreach (var sp in wave.SplineProfiles)
                {
                    // Độ lệch của spline so với dây cung tại vị trí V, chuẩn hoá theo độ lệch lớn nhất.
                    XYZ onSpine = sp.Spine.Evaluate(normalizedV, true);
                    double w = Math.Min(1.0, sp.Tangent.Distance(onSpine) / Math.Max(0.0001, sp.Length));
                    if (w > best) best = w;
                }
                return best;
            }
            if (wave.Mode == "Spline Attractor (Sin)" || wave.Mode == "Spline Attractor (Parabol)")
            {
                bool isParabol = wave.Mode == "Spline Attractor (Parabol)";
                double combined = 0.0;
                foreach (Curve spline in wave.Splines)
                {
                    IntersectionResult res = spline.Project(origin);
                    if (res == null) continue;
                    double d = res.XYZPoint.DistanceTo(origin);
                    double w = isParabol
                        ? ComputeParabolaArch(d, wave.FrequencyFeet)
                        : (Math.Cos(d * waveFreq * Math.PI * 2.0) + 1.0) / 2.0;
                    if (wave.UseFalloff) w *= ComputeFalloffFactor(d, wave.FrequencyFeet, wave.FalloffWaves);
                    if (wave.UseSplineFade)
                    {
                        // Tắt dần về hai đầu spline, đỉnh ở giữa tham số.
                        double t0 = spline.GetEndParameter(0), t1 = spline.GetEndParameter(1);
                        double p = Math.Max(0.0, Math.Min(1.0, (res.Parameter - t0) / Math.Max(0.0001, t1 - t0)));
                        w *= Math.Sin(p * Math.PI);
                    }
                    w = Math.Max(0.0, Math.Min(1.0, w));
                    if (w > combined) combined = w;
                }
                return combined;
            }

            // Standard Sine: sóng chạy dọc V, lệch pha theo U; WaveAngleDeg xoay hướng sóng.
            double phase = wave.IsPhaseRandom
                ? AQNoise.Hash2D(resultSeed, 0, wave.RandomSeed) * 2.0 * Math.PI
                : currentU * waveFreq * phaseOffset;
            double angle = wave.WaveAngleDeg * Math.PI / 180.0;
            double along = currentV * Math.Cos(angle) + currentU * Math.Sin(angle);
            double waveResult = along * waveFreq * 2.0 * Math.PI + phase;
            if (wave.IsPhaseRandom || wave.NoiseAmount > 0.001)
                waveResult += wave.RandomSeed % 100;
            return (Math.Sin(waveResult) + 1.0) / 2.0;
        }

        /// <summary>
        /// Falloff quanh attractor: 1 tại tâm, 0 từ bán kính wavelength × max(1, falloffWaves)
        /// trở ra, smoothstep ở giữa. falloffWaves ≤ 0 tắt falloff. Same rule as
        /// AQPaintPatternEngine.ComputeFalloffFactor.
        /// </summary>
        public static double ComputeFalloffFactor(double distance, double wavelengthFeet, double falloffWaves)
        {
            if (falloffWaves <= 0.0) return 1.0;
            double normalized = Math.Max(0.0, Math.Min(1.0, distance / (wavelengthFeet * Math.Max(1.0, falloffWaves))));
            double r = 1.0 - normalized;
            return r * r * (3.0 - 2.0 * r);
        }

        /// <summary>
        /// Bao biên độ 0..1: với spline fade, điểm gần đầu spline gần nhất tắt dần trong
        /// SplineFadeLengthFeet; còn lại là 1.
        /// </summary>
        public static double ComputeRangeEnvelope(XYZ p, AQWaveOptions wave)
        {
            if (wave == null || !wave.UseSplineFade || wave.SplineFadeLengthFeet <= 1e-9 || wave.Splines.Count == 0)
                return 1.0;
            IntersectionResult nearest = null;
            Curve nearestSpline = null;
            foreach (Curve spline in wave.Splines)
            {
                IntersectionResult res = spline.Project(p);
                if (res != null && (nearest == null || res.Distance < nearest.Distance)) { nearest = res; nearestSpline = spline; }
            }
            if (nearest == null) return 1.0;
            double t0 = nearestSpline.GetEndParameter(0), t1 = nearestSpline.GetEndParameter(1);
            double frac = Math.Max(0.0, Math.Min(1.0, (nearest.Parameter - t0) / Math.Max(1e-12, t1 - t0)));
            double toEnd = Math.Min(frac, 1.0 - frac) * nearestSpline.Length;
            double s = Math.Min(1.0, toEnd / wave.SplineFadeLengthFeet);
            return s * s * (3.0 - 2.0 * s);
        }

        /// <summary>Độ sâu = nền + hệ số × biên độ đỉnh.</summary>
        public static double ComputeDepth(double factor, double baseDepth, double peakAmp) => baseDepth + factor * peakAmp;

        /// <summary>Parabol một chu kỳ: 1 tại đỉnh, 0 ở ±nửa bước sóng.</summary>
        private static double ComputeParabolaArch(double distance, double wavelengthFeet)
        {
            double cycles = distance / Math.Max(0.0001, wavelengthFeet);
            double d = cycles - Math.Round(cycles);
            double raw = 1.0 - 4.0 * d * d;
            return raw <= 0.0 ? 0.0 : raw;
        }
    }
}

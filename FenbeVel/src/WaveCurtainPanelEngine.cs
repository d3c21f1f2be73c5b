/*
 * Rotates, and can also change the type of, a set of family instances by a wave or spiral pattern.
 * Execute maps each instance centre into a develop (U, V) frame. On a wall curve that frame is
 * position along the curve plus height above its lower endpoint; otherwise it is a world X or Y
 * axis plus world Z. All coordinates are then shifted so the smallest U and V become zero. Inside
 * one transaction each instance is unpinned, its type is swapped where the wave factor reaches the
 * threshold, and the computed angle is written into the named parameter. Counts and messages go
 * into a WaveCurtainPanelResult, which is returned even when validation fails early.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    /// <summary>
    /// Execution options snapshot handed to the engine, so the engine never
    /// touches UI controls.
    /// </summary>
    internal sealed class WaveCurtainPanelExecuteOptions
    {
        /// <summary>
        /// Only these instances are processed. A null or empty list makes Execute return with an
        /// error before any transaction opens.
        /// </summary>
        public List<FamilyInstance> Targets { get; init; } = new();
        /// <summary>
        /// Blank or whitespace also counts as absent. In that case the swap still runs but nothing
        /// is written, and if PanelSwap is also off, Execute stops with an error.
        /// </summary>
        public string ParameterName { get; init; }            // null → no rotation write
        public bool UnpinPinned { get; init; }
        public bool PanelSwap { get; init; }
        /// <summary>
        /// Left as InvalidElementId, swapping stays disabled even when PanelSwap is true. Instances
        /// already of this type are not changed again.
        /// </summary>
        public ElementId SwapTypeId { get; init; } = ElementId.InvalidElementId;
        /// <summary>
        /// An instance is swapped when its wave factor is at least this value.
        /// </summary>
        public double SwapThreshold { get; init; } = 0.7;

        // Frame (develop-to-plane)
        public WCPFrameKind FrameKind { get; init; }
        /// <summary>
        /// Used only when FrameKind is WallCurve. The Z of its lower endpoint is the zero of V.
        /// </summary>
        public Curve WallCurve { get; init; }                 // null → straight axis
        /// <summary>
        /// Chooses world X or world Y as the U axis of the straight frame. It is ignored on a wall
        /// curve.
        /// </summary>
        public bool UAxisIsX { get; init; }

        // Rotation
        public bool RotationEnable { get; init; }
        public bool IsSpiral { get; init; }
        /// <summary>
        /// In wave mode, a value at or below 1e-9 gives zero rotation. The spiral branch does not
        /// read it.
        /// </summary>
        public double RotationMaxRadians { get; init; }
        public bool RotationFromCenter { get; init; }
        public bool AmpFromCenter { get; init; }
        public bool SpiralAlongU { get; init; }
        /// <summary>
        /// Clamped to at least 0.001 before use. One pitch of offset along the twist axis gives a
        /// full 2π turn.
        /// </summary>
        public double SpiralPitchFeet { get; init; }
        /// <summary>
        /// Negative values become zero. Zero means only dots with exactly the same cross coordinate
        /// count.
        /// </summary>
        public double SpiralRadiusFeet { get; init; }
        /// <summary>
        /// Developed into the same shifted frame as the instances. A dot that fails to project onto
        /// the wall curve is dropped.
        /// </summary>
        public List<XYZ> SpiralPoints { get; init; } = new();    // world-space sketch dots
        public AQWaveOptions Wave { get; init; }                 // attractors / falloff / noise / phase
    }

    /// <summary>
    /// Per-element parametric rotation. Develop each instance's centre onto the
    /// frame (wall curve or straight axis), compute the wave factor in
    /// develop coordinates, and write the resulting angle straight into the
    /// instance parameter.
    /// </summary>
    internal static class WaveCurtainPanelEngine
    {
        /// <summary>
        /// Validation failures return early with one message and all counts at zero. Exceptions
        /// inside the transaction are caught, so the elapsed time is still recorded.
        /// </summary>
        public static WaveCurtainPanelResult Execute(Document doc, WaveCurtainPanelExecuteOptions o)
        {
            var sw = Stopwatch.StartNew();
            var res = new WaveCurtainPanelResult();

            if (doc == null || o == null || o.Targets == null || o.Targets.Count == 0)
            {
                res.Errors.Add("No target instances.");
                return res;
            }

            bool paramOk = !string.IsNullOrWhiteSpace(o.ParameterName);
            if (!paramOk && !o.PanelSwap)
            {
                res.Errors.Add("No target parameter chosen.");
                return res;
            }

            // Plane-local U basis — irrelevant on a wall curve (the wall direction
            // already is the source of truth):
            XYZ uLocalBasis = o.UAxisIsX ? XYZ.BasisX : XYZ.BasisY;
            // The wall frame needs both the WallCurve kind and a non-null curve. Otherwise the
            // straight axis is used.
            bool onWall = o.FrameKind == WCPFrameKind.WallCurve
                          && o.WallCurve is not null;
            // V is measured from the lower wall endpoint: for a curve running from Z=3 to Z=5, a
            // centre at Z=4 gets V=1.
            double wallZMin = onWall ? CurveMinZ(o.WallCurve) : 0;

            // ---- Precompute per-instance develop (U, V) ----
            var info = new List<(FamilyInstance fi, XYZ center, double cU, double cV, XYZ uDir)>();
            foreach (var fi in o.Targets)
            {
                XYZ center = GetCenter(fi);
                // Instances without a usable centre, or that cannot be projected onto the curve,
                // are counted as skipped. They get no unpin, swap or rotation.
                if (center is null) { res.SkippedCount++; continue; }

                double cU, cV;
                XYZ uDir;
                if (onWall)
                {
                    if (!DevelopOnCurve(o.WallCurve, center, out cU, out uDir))
                    { res.SkippedCount++; continue; }
                    cV = center.Z - wallZMin;             // height above wall base
                }
                else
                {
                    cU = center.DotProduct(uLocalBasis);
                    cV = center.Z;                        // V is world height
                    uDir = uLocalBasis;
                }
                info.Add((fi, center, cU, cV, uDir));
            }

            if (info.Count == 0)
            {
                res.Errors.Add("No instance could be mapped to the frame.");
                return res;
            }

            // These minima also shift the spiral dots, so dots and instances share one origin.
            double uMin = info.Min(t => t.cU), uMax = info.Max(t => t.cU);
            double vMin = info.Min(t => t.cV), vMax = info.Max(t => t.cV);

            // Shift develop coords so the array's corner is (0,0):
            var dev = info.Select(t => (t.fi, t.center, cU: t.cU - uMin, cV: t.cV - vMin, t.uDir)).ToList();

            // ---- Wave parameters (shared UI) ----
            var wave = o.Wave ?? new AQWaveOptions();
            // Frequency is floored at 0.1 ft. A frequency of 10 ft gives f=0.1, while 0.05 ft is
            // raised to 0.1 and gives f=10.
            double f = 1.0 / Math.Max(0.1, wave.FrequencyFeet);
            // NoiseAmount is read as a percentage, so 20 becomes 0.2.
            double noiseFactor = wave.NoiseAmount / 100.0;
            // Phase is a fraction of a cycle, so 0.25 becomes π/2.
            double phaseOffset = wave.Phase * 2.0 * Math.PI;
            var attractors = new List<XYZ>(wave.Attractors);
            // Floored so that a single column of instances (uMax equal to uMin) does not divide by
            // zero when U is normalised.
            double devUMax = Math.Max(0.0001, uMax - uMin);

            // ---- Spiral points → develop space ----
            var spiralDev = new List<UV>();
            if (o.IsSpiral)
            {
                foreach (var p in o.SpiralPoints)
                {
                    double pU, pV;
                    if (onWall)
                    {
                        if (!DevelopOnCurve(o.WallCurve, p, out pU, out _)) continue;
                        pV = p.Z - wallZMin;
                    }
                    else
                    {
                        pU = p.DotProduct(uLocalBasis);
                        pV = p.Z;
                    }
                    spiralDev.Add(new UV(pU - uMin, pV - vMin));
                }
            }
            double spiralPitch = Math.Max(0.001, o.SpiralPitchFeet);
            double spiralR = Math.Max(0.0, o.SpiralRadiusFeet);

            // ---- Apply ----
            try
            {
                // The unpin, swap and parameter write for every instance share this single
                // transaction.
                using (var tg = new Transaction(doc, "FenbeVel: Wave Curtain Panel"))
                {
                    tg.Start();
                    int attractorIndex = 0;
                    foreach (var (fi, center, cU, cV, uDir) in dev)
                    {
                        // Incremented before use, so the first instance passes index 1. The same
                        // index reaches both the swap test and the rotation.
                        attractorIndex++;

                        // An unpin failure is ignored and leaves UnpinnedCount unchanged.
                        if (o.UnpinPinned && fi.Pinned)
                        {
                            try { fi.Pinned = false; res.UnpinnedCount++; } catch { }
                        }

                        // --- Panel swap ---
                        if (o.PanelSwap && o.SwapTypeId != ElementId.InvalidElementId
                            && ComputeFactor(attractorIndex, center, cU, cV) >= o.SwapThreshold
                            && fi.GetTypeId() != o.SwapTypeId)
                        {
                            // The swap happens before the rotation write, so the parameter is
                            // looked up on the instance after its type has changed.
                            try { fi.ChangeTypeId(o.SwapTypeId); res.SwappedCount++; }
                            catch (Exception ex) { AQLogger.ErrorSilent("WaveCurtainPanel: swap type failed", ex); }
                        }

                        // --- Rotation ---
                        if (!paramOk) continue;
                        Parameter param = fi.LookupParameter(o.ParameterName);
                        // A missing or read-only parameter, or one not stored as Double or
                        // Integer, counts the instance as skipped even if it was already swapped.
                        if (param is null || param.IsReadOnly || (param.StorageType != StorageType.Double && param.StorageType != StorageType.Integer))
                        {
                            res.SkippedCount++;
                            continue;
                        }

                        double val = ComputeRotation(attractorIndex, center, cU, cV, uDir);
                        try
                        {
                            // Double storage receives radians unchanged. Integer storage gets
                            // rounded degrees, so 0.2618 rad is written as 15.
                            if (param.StorageType == StorageType.Double)
                                param.Set(val);
                            else
                                param.Set((int)Math.Round(val * 180.0 / Math.PI));
                            // A failed write counts as an error. Only the first error message is
                            // kept in Errors, and that is the message the summary shows.
                            res.SuccessCount++;
                        }
                        catch (Exception ex) { res.ErrorCount++; if (res.Errors.Count == 0) res.Errors.Add(ex.Message); AQLogger.ErrorSilent("WaveCurtainPanel: set param failed", ex); }
                    }
                    // Regenerate runs before Commit, while the transaction is open; if anything
                    // throws, the transaction is disposed uncommitted and the outer catch records
                    // the message.
                    doc.Regenerate();
                    tg.Commit();
                }
            }
            catch (Exception ex)
            {
                // Counts gathered before the throw stay in the result even though the transaction
                // was not committed.
                res.Errors.Add(ex.Message);
                AQLogger.ErrorSilent("WaveCurtainPanel: execute failed", ex);
            }

            sw.Stop();
            res.Elapsed = sw.Elapsed;
            return res;

            // ---------------- local helpers ----------------

            double ComputeFactor(int index, XYZ center, double u, double v)
            {
                // U is normalised to 0–1 across the array and clamped. It is passed to the shared
                // wave utility together with u, v, the frequency, noise, phase, the index and the
                // wave options.
                double nU = Math.Max(0.0, Math.Min(1.0, u / devUMax));
                double factor = AQWavePatternUtils.ComputeWaveFactor(
                    center, v, u, f, noiseFactor, phaseOffset, nU, true,
                    0.0, devUMax, devUMax,
                    index, wave);
                // Outside Random (Noise) mode, a sine hash of the develop position is blended in.
                // For example, factor 0.8, noise 0.5 and NoiseAmount 20 give 0.8·0.8 + 0.5·0.2 =
                // 0.74.
                if (wave.NoiseAmount > 0.001 && wave.Mode != "Random (Noise)")
                {
                    double noiseVal = (Math.Sin(u * 150.0 + v * 250.0 + wave.RandomSeed) + 1.0) / 2.0;
                    factor = factor * (1.0 - noiseFactor) + noiseVal * noiseFactor;
                }
                return factor;
            }

            double ComputeRotation(int index, XYZ center, double u, double v, XYZ uDir)
            {
                // The spiral branch runs before RotationEnable and RotationMaxRadians are checked,
                // and does not depend on them.
                if (o.IsSpiral)
                {
                    // cx runs along the twist axis (U when SpiralAlongU) and fv runs across it.
                    // With no dots, the shifted coordinate itself drives a full-strength twist.
                    double cx = o.SpiralAlongU ? u : v;
                    double S;
                    if (spiralDev.Count == 0)
                    {
                        S = 1.0;
                    }
                    else
                    {
                        S = 0.0;
                        double bestSX = 0.0;
                        double fv = o.SpiralAlongU ? v : u;

                        // The dot with the strongest mask wins and supplies the twist origin
                        // bestSX. On a tie, the earlier dot is kept.
                        foreach (var sp in spiralDev)
                        {
                            double spv = o.SpiralAlongU ? sp.V : sp.U;
                            double sx = o.SpiralAlongU ? sp.U : sp.V;

                            double perpDist = Math.Abs(fv - spv);
                            double sMask;
                            if (spiralR <= 1e-9)
                                sMask = perpDist <= 1e-9 ? 1.0 : 0.0;
                            else if (perpDist < spiralR)
                            {
                                // Smoothstep falloff: radius 2 and distance 0.5 give fall 0.75 and
                                // a mask of 0.5625·1.5 ≈ 0.84.
                                double fall = 1.0 - perpDist / spiralR;
                                sMask = fall * fall * (3.0 - 2.0 * fall);
                            }
                            else
                                sMask = 0.0;

                            if (sMask > S)
                            {
                                S = sMask;
                                bestSX = sx;
                            }
                        }

                        // No dot within reach: no twist.
                        if (S <= 0.0)
                            return 0.0;

                        cx = cx - bestSX;
                    }

                    // One pitch of offset makes one turn, so S=1, offset 10 and pitch 20 give π.
                    return S * (cx / spiralPitch) * 2 * Math.PI;
                }

                if (!o.RotationEnable || o.RotationMaxRadians <= 1e-9)
                    return 0.0;

                double factor = ComputeFactor(index, center, u, v);

                double attFalloff = 1.0;
                // Amplitude falloff from the nearest attractor applies only in Standard Sine mode
                // with at least one attractor. FalloffWaves below 1 is raised to 1.
                if (o.AmpFromCenter && wave.Mode == "Standard Sine" && attractors.Count > 0)
                {
                    double minDist = attractors[0].DistanceTo(center);
                    for (int ai = 1; ai < attractors.Count; ai++)
                    {
                        double d = attractors[ai].DistanceTo(center);
                        if (d < minDist) minDist = d;
                    }
                    attFalloff = AQWavePatternUtils.ComputeFalloffFactor(minDist, wave.FrequencyFeet, Math.Max(1.0, wave.FalloffWaves));
                }

                // The range envelope from the wave options also scales the maximum angle. A result
                // at or below 1e-9 means no rotation.
                double amplitude = o.RotationMaxRadians * attFalloff * AQWavePatternUtils.ComputeRangeEnvelope(center, wave);
                if (amplitude <= 1e-9)
                    return 0.0;

                if (o.RotationFromCenter && attractors.Count > 0)
                {
                    XYZ closestAtt = attractors[0];
                    double minDist = closestAtt.DistanceTo(center);
                    for (int ai = 1; ai < attractors.Count; ai++)
                    {
                        double d = attractors[ai].DistanceTo(center);
                        if (d < minDist) { minDist = d; closestAtt = attractors[ai]; }
                    }
                    // Which side of the nearest attractor the centre lies on, measured along the
                    // local U direction, picks the sign. A factor of 1 gives zero rotation and a
                    // factor of 0 gives the full amplitude.
                    double sign = (center - closestAtt).DotProduct(uDir) >= 0 ? 1.0 : -1.0;
                    return sign * (1.0 - factor) * amplitude;
                }

                // Otherwise the factor maps linearly onto ±amplitude: 0.75 gives half the maximum,
                // 0.5 gives zero and 0 gives the negative maximum.
                return (2.0 * factor - 1.0) * amplitude;
            }
        }

        // --------------------- geometry helpers ---------------------

        private static XYZ GetCenter(FamilyInstance fi)
        {
            // Tries the transform origin first, then the location point, then the bounding-box
            // midpoint. A null result means all three failed.
            try
            {
                Transform tr = fi.GetTransform();
                if (tr != null && tr.Origin != null) return tr.Origin;
            }
            catch { }
            try
            {
                if (fi.Location is LocationPoint lp) return lp.Point;
            }
            catch { }
            try
            {
                BoundingBoxXYZ bb = fi.get_BoundingBox(null);
                if (bb != null) return (bb.Min + bb.Max) * 0.5;
            }
            catch { }
            return null;
        }

        /// <summary>Project a point onto a wall curve: cU = arc length from start, the
        /// local U direction = curve derivative there. Returns false on failure.</summary>
        private static bool DevelopOnCurve(Curve curve, XYZ p, out double cU, out XYZ uDir)
        {
            cU = 0.0;
            uDir = XYZ.BasisX;
            try
            {
                // A null projection or any exception returns false, and the caller then skips that
                // instance or dot.
                IntersectionResult res = curve.Project(p);
                if (res is null) return false;
                double t0 = curve.GetEndParameter(0), t1 = curve.GetEndParameter(1);
                // The parameter fraction is clamped to 0–1 and scaled by the curve length. For
                // example, end parameters 0 and 2, a projected parameter of 0.5 and a length of 40
                // give cU = 10.
                double frac = Math.Abs(t1 - t0) < 1e-12
                    ? 0.0 : (res.Parameter - t0) / (t1 - t0);
                frac = Math.Max(0.0, Math.Min(1.0, frac));
                cU = frac * curve.Length;

                var der = curve.ComputeDerivatives(res.Parameter, false);
                // A missing or zero-length tangent falls back to world X.
                uDir = der?.BasisX is not null && !der.BasisX.IsZeroLength()
                    ? der.BasisX.Normalize() : XYZ.BasisX;
                return true;
            }
            catch { return false; }
        }

        private static double CurveMinZ(Curve c)
        {
            // If the endpoints cannot be read, this returns 0, so V becomes absolute height.
            try { return Math.Min(c.GetEndPoint(0).Z, c.GetEndPoint(1).Z); }
            catch { return 0.0; }
        }
    }

    /// <summary>Result of a wave curtain apply pass — feeds the panel's stats log.</summary>
    public sealed class WaveCurtainPanelResult
    {
        public int SuccessCount { get; set; }
        public int SkippedCount { get; set; }
        public int ErrorCount { get; set; }
        public int UnpinnedCount { get; set; }
        public int SwappedCount { get; set; }
        public TimeSpan Elapsed { get; set; }
        public List<string> Errors { get; } = new();

        /// <summary>
        /// Only the first error message appears. The swapped and unpinned parts are added only when
        /// their counts are above zero.
        /// </summary>
        public string Summary =>
            $"✓ {SuccessCount}  |  ⊘ {SkippedCount} skipped  |  ✕ {ErrorCount} error"
            + (SwappedCount > 0 ? $"  |  🔁 {SwappedCount} swapped" : "")
            + (UnpinnedCount > 0 ? $"  |  📌 {UnpinnedCount} unpinned" : "")
            + (Errors.Count > 0 ? "  —  " + Errors[0] : "");
    }
}

/*
 * Builds tile and brick solids on one selected face and places each as a Generic Model DirectShape
 * stamped with this tool's application id and a per-face tag. Execute checks its inputs, moves
 * attractors, splines and spiral points into the face's local coordinates, opens one transaction,
 * optionally deletes the earlier tiles of the same face, and then hands off to the brick
 * generator, the planar tile generator or the curved tile generator. Planar work reads its axes,
 * bounds and clipping volume from BuildPlanarContext. Curved work lays cells out on the developed
 * (arc-length) plane that SurfaceFrameMapper builds. Every placed solid goes through CommitTile,
 * which maps it back by FaceTransform, and all counts and errors gather in one WaveTileResult, so
 * an estimate above MaxTiles rolls the whole transaction back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace FenbeVel;

public static class WaveTileEngine
{
    /// <summary>
    /// Stamped as ApplicationId on every DirectShape created here; GetExistingIds and GetAllIds
    /// find this tool's output by matching it.
    /// </summary>
    private const string AppId          = "FenbeVel.WaveTile";
    /// <summary>
    /// Cap on cells, used twice: as a limit on the up-front estimate, which aborts before anything
    /// is placed, and as a hard stop inside the brick row and column loops.
    /// </summary>
    private const int    MaxTiles       = 30000;
    /// <summary>
    /// Distance in feet within which a point that projects onto the face counts as on it (see
    /// IsPointInsideFace).
    /// </summary>
    private const double BoundaryTolerance = 0.00001;
    /// <summary>
    /// Group and name of the shared text parameter that EnsureWaveTileParameter binds and
    /// CommitTile fills with the face tag.
    /// </summary>
    private const string SpGroupName    = "00.AQ_TOOLS_PARA";
    private const string SpParamName    = "AQB_WaveTile";

    // ============================================================
    // WAVE BRICK
    // ============================================================
    /// <summary>
    /// Lays bricks row by row on the developed (unrolled) plane of a planar or curved face.
    /// Each brick can get a wave-driven spacing and a rotation (wave, attractor or spiral based)
    /// and is extruded as its own solid. With a room rotation the brick outline is clipped to the
    /// developed face rectangle; on a planar face boundary bricks are intersected with the face's
    /// clipping solid, and on a curved face hole loops are cut out of the bricks.
    /// </summary>
    private static void GenerateWaveBricks(
        Document doc,
        Face face,
        WaveTileExecuteOptions options,
        AQWaveOptions wave,
        WaveTileResult result,
        Action<double, string, int>? reportProgress)
    {
        // The face kind picks the mapper and the boundary handling: planar faces clip against a
        // solid, curved faces subtract developed hole loops.
        bool planarFace = face is PlanarFace;

        IBrickFrameMapper mapper;
        Solid? clipping = null;

        if (planarFace)
        {
            // Supplies the in-plane axes, the U/V extents measured from the face origin, and the
            // clipping solid used later for boundary bricks.
            BuildPlanarContext(
                (PlanarFace)face, options,
                out var origin, out var axisU, out var axisV, out var normal,
                out var uMin, out var uMax, out var vMin, out var vMax,
                out clipping);
            // Developed coordinates start at the (uMin, vMin) corner, so 0..DevWidth and
            // 0..DevHeight span the face's bounding rectangle.
            mapper = new PlanarFrameMapper(origin, axisU, axisV, normal, uMin, uMax, vMin, vMax);
        }
        else
        {
            // Returns null when the face has no usable UV box or cannot be sampled, which the
            // check below reports as an error.
            mapper = SurfaceFrameMapper.Build(face);
        }

        if (mapper == null)
        {
            result.Errors.Add("WaveBrick: could not map the selected surface (unsupported face).");
            return;
        }

        double devW = mapper.DevWidth;
        double devH = mapper.DevHeight;
        if (devW < 0.0001 || devH < 0.0001)
        {
            result.Errors.Add("WaveBrick: surface is too small to tile.");
            return;
        }

        // Hole loops are only developed for curved faces; planar faces handle holes through the
        // clipping solid instead.
        var holes = mapper is SurfaceFrameMapper sm ? DevelopHoleLoops(face, sm) : new List<HoleDev>();

        // Sizes are floored so a zero or negative option cannot give a zero step and an endless
        // loop.
        double tileW    = Math.Max(0.001, options.WaveBrickWidthFeet);
        double tileH    = Math.Max(0.001, options.WaveBrickHeightFeet);
        double joint    = Math.Max(0.0000,  options.WaveBrickJointFeet);
        double vJoint   = Math.Max(0.0000,  options.WaveBrickVerticalJointFeet);
        double depth    = Math.Max(0.001, options.WaveBrickDepthFeet);
        // When the spacing wave is off, spaceMax is 0, so the later test spaceMax > joint fails
        // and every gap is just the joint.
        double spaceMax = options.WaveBrickEnableSpacingWave ? Math.Max(0.0, options.WaveBrickSpacingMaxFeet) : 0.0;
        double rotAmp   = options.WaveBrickEnableRotationWave ? options.WaveBrickRotationAmpRadians : 0.0;
        bool fromCenter = options.WaveBrickRotationFromCenter;
        var centers     = new List<XYZ>(wave.Attractors);
        
        bool ampModOn   = options.WaveBrickAmpModEnable;
        // Angular frequency of the amplitude modulation: a 2 ft wavelength gives π radians per
        // foot along the developed U.
        double ampModFreq = 2.0 * Math.PI / Math.Max(0.001, options.WaveBrickAmpModWavelengthFeet);
        // Depth is clamped to 0..1, so the modulation factor computed later stays between 1 −
        // depth and 1.
        double ampModDepth = Math.Max(0, Math.Min(1, options.WaveBrickAmpModDepth));
        
        //joint horizontal
        double stepU    = tileW + joint;
        //joint Vertical
        double stepV    = tileH + vJoint;
         
        // Odd rows shift right by this share of a step: with stepU = 1.05 ft and 50 %, the shift
        // is 0.525 ft.
        double offsetU  = stepU * Math.Max(0, Math.Min(100, options.WaveBrickOffsetPercent)) / 100.0;

        // Estimate the cell count before committing; refuse an unreasonable mesh.
        double est;
        // The true face area is preferred; if reading it throws, the developed rectangle stands in
        // as the estimate.
        try { est = face.Area; } catch { est = devW * devH; }
        // Adds 30 % plus 8 cells of slack: a 100 sq ft face with 1 × 0.5 ft steps gives 100 / 0.5
        // × 1.3 + 8 = 268 cells.
        long estCells = (long)(est / Math.Max(0.000001, stepU * stepV) * 1.30) + 8;
        if (estCells > MaxTiles)
        {
            result.Errors.Add($"TOO_MANY_TILES: estimated ~{estCells} > {MaxTiles}. Increase brick size or joint.");
            return;
        }

        reportProgress?.Invoke(0, "Preparing bricks...", 0);

        int count = 0;
        int colIndex = 0;
        int rowIndex = 0;

        // Wave period in feet from the frequency; frequencies below 0.1 are treated as 0.1, which
        // caps the period at 10 ft.
        double crestPeak = 1.0 / Math.Max(0.1, wave.FrequencyFeet);
        double noise     = wave.NoiseAmount / 100.0;
        double phaseBase = wave.Phase * 2 * Math.PI;

        // Brick spin axis: world Z expressed in the face's local coordinates.
        var spinAxis = options.FaceTransform == null || options.FaceTransform.IsIdentity
            ? XYZ.BasisZ
            : options.FaceTransform.Inverse.OfVector(XYZ.BasisZ);
        // Falls back to world Z if the transformed vector degenerates, so CreateRotation never
        // receives a zero axis.
        spinAxis = spinAxis.IsZeroLength() ? XYZ.BasisZ : spinAxis.Normalize();

        bool keepWhole = options.WaveBrickKeepWhole;
        // A room rotation is applied here only on curved faces; on planar faces BuildPlanarContext
        // has already turned the axes by the same angle.
        double roomRot = planarFace ? 0.0 : options.RotationRadians;
        bool rotated = Math.Abs(roomRot) > 1e-9;
        double cosT = Math.Cos(roomRot), sinT = Math.Sin(roomRot);
        // Rotation pivot is the centre of the developed rectangle, so a rotated layout stays
        // centred on the face.
        double pivU = devW * 0.5, pivV = devH * 0.5;

        bool spiralEnable = options.WaveBrickSpiralEnable;
        bool alongU = options.WaveBrickSpiralAlongU;
        double spiralPitch = Math.Max(0.001, options.WaveBrickSpiralPitchFeet);
        double spiralR     = Math.Max(0.0, options.WaveBrickSpiralRadiusFeet);

        var spiralDev = new List<UV>();
        // Sine mode uses only the first two endpoints that develop onto the face; with fewer than
        // two, spiralDev stays empty.
        if (spiralEnable && options.WaveBrickSpiralAutoSine)
        {
            // Sine mode: generate points on a sine curve between the two picked endpoints.
            var ends = new List<UV>(2);
            foreach (var sp in options.WaveBrickSpiralSineEndpoints)
                if (mapper.TryDevelopPoint(sp, out double su, out double sv))
                    ends.Add(new UV(su, sv));
            if (ends.Count >= 2)
            {
                UV start = ends[0], end = ends[1];
                double dU = end.U - start.U, dVv = end.V - start.V;
                double segLen = Math.Sqrt(dU * dU + dVv * dVv);
                if (segLen > 1e-6)
                {
                    // Perpendicular to the chord in the developed plane, so the sine offset pushes
                    // points sideways from the line between the endpoints.
                    double nx = -dVv / segLen, ny = dU / segLen;   // unit normal of the segment
                    double amp = options.WaveBrickSpiralSineAmpFeet;
                    double cyc = options.WaveBrickSpiralSineCycles;
                    int n = Math.Max(2, options.WaveBrickSpiralSineCount);
                    for (int k = 0; k < n; k++)
                    {
                        // frac runs from 0 at the start to 1 at the end, so with the minimum n = 2
                        // only the two endpoints are produced.
                        double frac = (double)k / (n - 1);
                        // Offset along the normal: with amp 1 ft and 2 cycles, the point at frac
                        // 0.125 sits sin(π/2) = 1 ft off the chord.
                        double shift = amp * Math.Sin(2.0 * Math.PI * cyc * frac);
                        spiralDev.Add(new UV(start.U + dU * frac + nx * shift, start.V + dVv * frac + ny * shift));
                    }
                }
            }
        }
        else if (spiralEnable)
        {
            foreach (var sp in options.WaveBrickSpiralPoints)
                if (mapper.TryDevelopPoint(sp, out double su, out double sv))
                    spiralDev.Add(new UV(su, sv));
        }

        // Spiral rotation angle at a developed point: the nearest spiral point (within the radius)
        // weights the angle with a smoothstep falloff; the phase advances along the chosen axis.
        double SpiralAngle(double pu, double pv) {
            double along = alongU ? pu : pv;
            double weight;
            if (spiralDev.Count == 0)
            {
                // No spiral points: every brick gets the full weight.
                weight = 1.0;
            }
            else
            {
                weight = 0.0;
                double anchor = 0.0;
                foreach (var pt in spiralDev)
                {
                    // Distance is measured across the spiral axis only: with alongU true, only the
                    // V gap to each point counts.
                    double dist = alongU ? Math.Abs(pv - pt.V) : Math.Abs(pu - pt.U);
                    double w;
                    if (spiralR <= 1e-9)
                    {
                        // With a zero radius, only bricks lying exactly on a spiral point's row or
                        // column get any turn.
                        w = dist <= 1e-9 ? 1.0 : 0.0;
                    }
                    else if (dist < spiralR)
                    {
                        double ramp = 1.0 - dist / spiralR;
                        // Smoothstep falloff: a distance of 0.3 with radius 1 gives ramp 0.7 and
                        // weight 0.49 × 1.6 = 0.784.
                        w = ramp * ramp * (3.0 - 2.0 * ramp);
                    }
                    else
                    {
                        w = 0.0;
                    }
                    if (w > weight)
                    {
                        weight = w;
                        // The strongest spiral point becomes the phase origin, so the angle is
                        // zero where that point sits along the axis.
                        anchor = alongU ? pt.U : pt.V;
                    }
                }
                if (weight <= 0.0) return 0.0;  // far from every spiral point
                along -= anchor;
            }

            // Example: weight 0.784, along 5 − 3 = 2, pitch 4 gives 0.784 × 0.5 × 2π ≈ 2.46 rad.
            return weight * (along / spiralPitch) * 2.0 * Math.PI;
        }

        // ToDev turns layout coordinates by +roomRot about the pivot into the developed plane;
        // ToLayout below is its exact inverse.
        UV ToDev(double x, double y)
        {
            double rU = x - pivU, rV = y - pivV;
            return new UV(pivU + rU * cosT - rV * sinT, pivV + rU * sinT + rV * cosT);
        }
        UV ToLayout(double x, double y)
        {
            double rU = x - pivU, rV = y - pivV;
            return new UV(pivU + rU * cosT + rV * sinT, pivV - rU * sinT + rV * cosT);
        }

        double minU0 = 0, maxU0 = devW, minV0 = 0, maxV0 = devH;
        // With a rotation, the layout grid must cover the developed rectangle's rotated bounding
        // box, or the corners of the face would stay bare.
        if (rotated)
        {
            minU0 = minV0 = double.MaxValue;
            maxU0 = maxV0 = double.MinValue;
            double[,] cs = { { 0, 0 }, { devW, 0 }, { devW, devH }, { 0, devH } };
            for (int k = 0; k < 4; k++)
            {
                var L = ToLayout(cs[k, 0], cs[k, 1]);
                minU0 = Math.Min(minU0, L.U); maxU0 = Math.Max(maxU0, L.U);
                minV0 = Math.Min(minV0, L.V); maxV0 = Math.Max(maxV0, L.V);
            }
        }

        // v is the row centre; rows continue while a row's bottom edge is still below the top
        // bound, and stop at the tile cap.
        for (double v = minV0 + tileH * 0.5; v - tileH * 0.5 < maxV0 + 1e-9 && count < MaxTiles; v += stepV, rowIndex++)
        {
            // Running bond: every odd row starts shifted by offsetU.
            double off = (rowIndex % 2 == 1) ? offsetU : 0.0;
            // Starting one step left of the bound lets the shifted rows still cover the left edge.
            double u   = minU0 + off - stepU;
            // Guard derived from the nominal column count plus slack, so a row cannot loop forever
            // when the spacing wave shrinks the advance.
            int maxCols = (int)Math.Ceiling((maxU0 - minU0) / Math.Max(0.001, tileW)) + 8;
            int colGuard = 0;
            while (u < maxU0 && count < MaxTiles && colGuard++ < maxCols + 8)
            {
                if (rotated)
                {
                    // Layout-space U of the brick centre; the corners below are placed relative to
                    // it and to the row centre v.
                    double cuLay = u + tileW * 0.5;
                    // Brick corners in layout space, carried into the developed plane for clipping.
                    var devCorners = new List<UV>(4)
                    {
                        ToDev(u,          v - tileH * 0.5), ToDev(u + tileW,  v - tileH * 0.5),
                        ToDev(u + tileW,  v + tileH * 0.5), ToDev(u,          v + tileH * 0.5) };
                    var cd = ToDev(cuLay, v);

                    List<UV> clip;
                    if (keepWhole)
                    {
                        // Stamp whole brick: only skip a brick whose centre falls off the face.
                        if (cd.U < 0 || cd.U > devW || cd.V < 0 || cd.V > devH) { u += stepU; continue; }
                        // Whole-brick mode keeps the full rotated outline even where it hangs past
                        // the developed edge.
                        clip = devCorners;
                    }
                    else
                    {
                        // Otherwise the outline is cut to the developed rectangle; fewer than 3
                        // remaining points means no overlap.
                        clip = ClipToDevRect(devCorners, 0, devW, 0, devH);
                        if (clip.Count < 3) { u += stepU; continue; }  // this brick lies outside the face
                    }

                    // A tiny inset (at most 0.001 ft) keeps the sample point strictly inside the
                    // developed rectangle so the mapper can still find the surface.
                    double inU = Math.Min(0.001, devW * 0.4);
                    double inV = Math.Min(0.001, devH * 0.4);
                    double sxA = Math.Max(inU, Math.Min(devW - inU, cd.U));
                    double syA = Math.Max(inV, Math.Min(devH - inV, cd.V));
                    // The frame comes from the clamped centre; a point that falls in a hole or off
                    // the trimmed face skips this brick.
                    if (!mapper.TryGetFrame(sxA, syA, out var sftC, out var sftU, out var sftV, out var sftN))
                    { u += stepU; continue; }

                    colIndex++;
                    // Relative position across the width, clamped to 0..1, passed to the wave as
                    // its ramp input.
                    double rsU = Math.Max(0, Math.Min(1, sxA / devW));
                    // The factor rsrF is used below both as a spacing fraction and, through 2·rsrF
                    // − 1, as a signed rotation weight.
                    double rsrF = AQWavePatternUtils.ComputeWaveFactor(sftC, syA, sxA, crestPeak, noise, phaseBase, rsU, true, 0, devW, devW, colIndex, wave);

                    if (wave.NoiseAmount > 0.001 && wave.Mode != "Random (Noise)" && wave.Mode != "Custom Profile (Spline)")
                    {
                        // Main sine plus a pseudo-random layer.
                        double ranSurf = (Math.Sin(sxA * 150.0 + syA * 250.0 + wave.RandomSeed) + 1.0) / 2.0;
                        // Linear blend toward a pseudo-random value: NoiseAmount 30, rsrF 0.8 and
                        // ranSurf 0.5 give 0.56 + 0.15 = 0.71.
                        rsrF = (rsrF * (1.0 - wave.NoiseAmount / 100.0)) + (ranSurf * (wave.NoiseAmount / 100.0));
                    }

                    double ampEnv = 1.0;
                    if (options.WaveBrickAmpFromCenter && wave.Mode == "Standard Sine" && centers.Count > 0)
                    {
                        // Nearest attractor distance; its falloff scales both rotation and extra
                        // spacing.
                        double d = centers[0].DistanceTo(sftC);
                        for (int k2 = 1; k2 < centers.Count; k2++)
                        {
                            double dd = centers[k2].DistanceTo(sftC);
                            if (dd < d) d = dd;
                        }
                        ampEnv = AQWavePatternUtils.ComputeFalloffFactor(d, wave.FrequencyFeet, Math.Max(1, wave.FalloffWaves));
                    }
                    if (ampModOn && wave.Mode == "Standard Sine")
                        ampEnv *= 1.0 - ampModDepth + ampModDepth * (Math.Sin(sxA * ampModFreq) + 1.0) * 0.5;

                    // Turns the surface frame by the room angle so it matches the ToDev mapping
                    // used for the brick outline.
                    var aSftU = sftU * cosT + sftV * sinT;
                    var aSftV = sftV * cosT - sftU * sinT;
                    var aSftN = sftN;

                    // Rotation strength is amplitude × envelope × range envelope, and zero when
                    // the rotation wave is off.
                    double rotEff = rotAmp > 1e-9
                        ? rotAmp * ampEnv * AQWavePatternUtils.ComputeRangeEnvelope(sftC, wave) : 0.0;
                    double dTheta = 0.0;
                    // Spiral mode takes precedence and ignores rotAmp and the wave factor
                    // entirely.
                    if (spiralEnable)
                    {
                        dTheta = SpiralAngle(sxA, syA);
                    }
                    else if (rotEff > 1e-9)
                    {
                       if (fromCenter && centers.Count > 0)
                       {
                        // Turn direction follows which side of the nearest attractor the brick sits on.
                        var nearest = centers[0];
                        double dn = nearest.DistanceTo(sftC);
                        for (int k2 = 1; k2 < centers.Count; k2++)
                        {
                            double d = centers[k2].DistanceTo(sftC);
                            if (d < dn) { dn = d; nearest = centers[k2]; }
                        }
                        // Sign comes from which side of the nearest attractor the brick lies on
                        // along aSftU; bricks at the wave's peak (rsrF 1) do not turn.
                        dTheta = ((sftC - nearest).DotProduct(aSftU) >= 0 ? 1.0 : -1.0)
                                 * (1.0 - rsrF) * rotEff;
                       }
                        else
                        {
                        // Full sine cycle: rotation swings both ways.
                        dTheta = (2.0 * rsrF - 1.0) * rotEff;
                        }
                    }
                    // Angles below 1e-9 skip the transform, leaving the frame exactly as computed.
                    if (Math.Abs(dTheta) > 1e-9)
                    {
                        // The spin axis is world Z in face coordinates, not the surface normal, so
                        // on sloped faces the brick also tilts.
                        var spin = Transform.CreateRotation(spinAxis, dTheta);
                        aSftU = spin.OfVector(aSftU);
                        aSftV = spin.OfVector(aSftV);
                        aSftN = spin.OfVector(aSftN);
                    }

                    try
                    {
                        var ldL = new List<XYZ>(clip.Count);
                        foreach (var Lp in clip)
                        {
                            // Each clipped developed point goes back to layout space, then is
                            // placed relative to the cell centre along the rotated, spun frame.
                            var lay = ToLayout(Lp.U, Lp.V);
                            ldL.Add(sftC + aSftU * (lay.U - cuLay) + aSftV * (lay.V - v));
                        }

                        var brickLoop = new CurveLoop();
                        for (int k2 = 0; k2 < ldL.Count; k2++)
                        {
                            var p1 = ldL[k2]; var p2 = ldL[(k2 + 1) % ldL.Count];
                            // Near-coincident points left by clipping would make Line.CreateBound
                            // throw, so such edges are dropped.
                            if (p1.DistanceTo(p2) <= 1e-7) continue;
                            brickLoop.Append(Line.CreateBound(p1, p2));
                        }

                        // Extrusion runs along the (possibly spun) normal, or against it when
                        // FlipNormal is set.
                        var sDir = options.FlipNormal ? -aSftN : aSftN;
                        var solid = GeometryCreationUtilities.CreateExtrusionGeometry(
                            new List<CurveLoop> { brickLoop }, sDir, depth,
                            new SolidOptions(options.MaterialId, ElementId.InvalidElementId));
                        // Hole subtraction runs for every rotated brick; it returns the brick
                        // unchanged when there are no holes in reach.
                        solid = SubtractCurvedHoles(solid, sftC, aSftU, aSftV, aSftN,
                            depth, cuLay, v, cosT, sinT, pivU, pivV, Math.Max(tileW, tileH), holes, result);
                        if (solid != null)  { CommitTile(doc, solid, options, result); count++; }
                    }
                    catch (Exception ex)
                    {
                        AQLogger.ErrorSilent("WaveBrick: rotated extrusion failed", ex);
                        // A failure loses only this brick; generation continues with the next one.
                        result.ErrorCount++;
                    }

                    // Variable gap: joint 0.02, spaceMax 0.1, rsrF 0.5 and envelope 1 give 0.02 +
                    // 0.04 = 0.06 ft.
                    double rVar = spaceMax > joint ? joint + rsrF * (spaceMax - joint) * ampEnv : joint;
                    u += tileW + rVar;
                    // Skips the axis-aligned code below, which handles only the unrotated case.
                    continue;
                }

                // --- axis-aligned (un-rotated) path ---
                double cX, cY, hX, hY;
                // On planar faces the brick is always full size; boundary handling happens later
                // against the clipping solid.
                if (planarFace)
                {
                    cX = u + tileW * 0.5; cY = v;
                    hX = tileW * 0.5; hY = tileH * 0.5;
                }
                else if (keepWhole)
                {
                    cX = u + tileW * 0.5; cY = v;
                    hX = tileW * 0.5; hY = tileH * 0.5;
                    // Keep-whole on curved faces drops a brick only when its centre lies off the
                    // developed rectangle.
                    if (cX < 0.0 || cX > devW || cY < 0.0 || cY > devH) { u += stepU; continue; }
                }
                else
                {
                    // Otherwise the brick rectangle is cut to the developed rectangle and
                    // re-centred on the overlap, so edge bricks shrink rather than overhang.
                    double cx0 = Math.Max(u, 0.0), cx1 = Math.Min(u + tileW, devW);
                    double cy0 = Math.Max(v - tileH * 0.5, 0.0), cy1 = Math.Min(v + tileH * 0.5, devH);
                    if (cx1 - cx0 <= 0.001 || cy1 - cy0 <= 0.001) { u += stepU; continue; }
                    cX = (cx0 + cx1) * 0.5; cY = (cy0 + cy1) * 0.5;
                    hX = (cx1 - cx0) * 0.5; hY = (cy1 - cy0) * 0.5;
                }

                // The planar mapper always succeeds; the surface mapper fails for points in holes
                // or off the trimmed face.
                if (!mapper.TryGetFrame(cX, cY, out var sC, out var sU, out var sV, out var sN))
                { u += stepU; continue; } // Developed point not on the surface 

                colIndex++;
                // Unlike the rotated path, this uses the unclamped centre; clipping already keeps
                // cX within 0..devW except in keep-whole and planar cases.
                double rSu = Math.Max(0, Math.Min(1, cX / devW));
                double rSf = AQWavePatternUtils.ComputeWaveFactor(sC, cY, cX, crestPeak, noise, phaseBase, rSu, true, 0, devW, devW, colIndex, wave);

                if (wave.NoiseAmount > 0.001 && wave.Mode != "Random (Noise)" && wave.Mode != "Custom Profile (Spline)")
                {
                    double ranS = (Math.Sin(cX * 150.0 + cY * 250.0 + wave.RandomSeed) + 1.0) / 2.0;
                    // Same blend as in the rotated path, written with the precomputed noise
                    // fraction.
                    rSf = (rSf * (1.0 - noise)) + (ranS * noise);
                }

                double env = 1.0;
                if (options.WaveBrickAmpFromCenter && wave.Mode == "Standard Sine" && centers.Count > 0)
                {
                    double dMin = centers[0].DistanceTo(sC);
                    for (int k3 = 1; k3 < centers.Count; k3++)
                    {
                        double dd = centers[k3].DistanceTo(sC);
                        if (dd < dMin) dMin = dd;
                    }
                    env = AQWavePatternUtils.ComputeFalloffFactor(dMin, wave.FrequencyFeet, Math.Max(1, wave.FalloffWaves));
                }
                if (ampModOn && wave.Mode == "Standard Sine")
                    env *= 1.0 - ampModDepth + ampModDepth * (Math.Sin(cX * ampModFreq) + 1.0) * 0.5;

                var bU = sU;
                var bV = sV;
                var bN = sN;
                double rotE = rotAmp > 1e-9
                    ? rotAmp * env * AQWavePatternUtils.ComputeRangeEnvelope(sC, wave) : 0.0;
                double theta = 0.0;
                if (spiralEnable)
                {
                    theta = SpiralAngle(cX, cY);
                }
                else if (rotE > 1e-9)
                {
                    if (fromCenter && centers.Count > 0)
                    {
                        var near = centers[0];
                        double dNear = near.DistanceTo(sC);
                        for (int k3 = 1; k3 < centers.Count; k3++)
                        {
                            double d = centers[k3].DistanceTo(sC);
                            if (d < dNear) { dNear = d; near = centers[k3]; }
                        }
                        // Signs and magnitudes follow the rotated path; only the frame is not
                        // turned by a room angle here.
                        theta = ((sC - near).DotProduct(sU) >= 0 ? 1.0 : -1.0) * (1.0 - rSf) * rotE;
                    }
                    else
                    {
                        theta = (2.0 * rSf - 1.0) * rotE;
                    }
                }
                if (Math.Abs(theta) > 1e-9)
                {
                    var turn = Transform.CreateRotation(spinAxis, theta);
                    bU = turn.OfVector(sU);
                    bV = turn.OfVector(sV);
                    bN = turn.OfVector(sN);
                }

                // Corners are laid out on the tangent plane at the centre, so on curved surfaces
                // they lie off the surface by the local curvature.
                var c1 = sC - bU * hX - bV * hY;
                var c2 = sC + bU * hX - bV * hY;
                var c3 = sC + bU * hX + bV * hY;
                var c4 = sC - bU * hX + bV * hY;

                // On a planar face: skip bricks fully off the face, clip the ones that straddle its edge.
                bool skip = false;
                bool needClip = false;
                if (planarFace)
                {
                    if (keepWhole)
                    {
                        // Whole bricks on a planar face survive only if their centre is on the
                        // face.
                        skip = !IsPointInsideFace(face, sC);
                    }
                    else if (clipping != null)
                    {
                        // Counts corners on the face: 4 means fully inside, 1–3 means straddling
                        // the edge.
                        int inside = (IsPointInsideFace(face, c1) ? 1 : 0) + (IsPointInsideFace(face, c2) ? 1 : 0)
                                   + (IsPointInsideFace(face, c3) ? 1 : 0) + (IsPointInsideFace(face, c4) ? 1 : 0);
                        // With no corner inside, the centre decides; a brick whose centre is on
                        // the face but corners are not (e.g. over a narrow strip) is still
                        // clipped.
                        if (inside == 0 && !IsPointInsideFace(face, sC)) skip = true;
                        else needClip = inside < 4;
                    }
                }

                if (!skip)
                {
                    try
                    {
                        var brickLoop = new CurveLoop();
                        brickLoop.Append(Line.CreateBound(c1, c2));
                        brickLoop.Append(Line.CreateBound(c2, c3));
                        brickLoop.Append(Line.CreateBound(c3, c4));
                        brickLoop.Append(Line.CreateBound(c4, c1));

                        var dir = options.FlipNormal ? -bN : bN;
                        Solid? brick = GeometryCreationUtilities.CreateExtrusionGeometry(
                            new List<CurveLoop> { brickLoop }, dir, depth, new SolidOptions(options.MaterialId, ElementId.InvalidElementId));

                        // If the boolean throws, the brick is kept unclipped and the failure is
                        // counted in ClipFailedCount.
                        if (needClip)
                        {
                            try
                            {
                                var clipped = BooleanOperationsUtils.ExecuteBooleanOperation(
                                    brick, clipping, BooleanOperationsType.Intersect);
                                // A null or near-empty intersection removes the brick.
                                brick = clipped != null && clipped.Volume > 1e-7 ? clipped : null;
                            }
                            catch { result.ClipFailedCount++; }
                        }
                        else if (!planarFace && holes.Count > 0)
                        {
                            // Hole cutting here is only for curved faces; planar holes are already
                            // handled by the clipping solid.
                            brick = SubtractCurvedHoles(brick, sC, bU, bV, bN, depth, cX, cY,
                                cosT, sinT, pivU, pivV, Math.Max(tileW, tileH), holes, result);
                        }

                        if (brick != null) { CommitTile(doc, brick, options, result); count++; }
                    }
                    catch (Exception ex)
                    {
                        AQLogger.ErrorSilent("WaveBrick: extrusion failed", ex);
                        result.ErrorCount++;
                    }
                }

                // Same variable-gap rule as the rotated path, using this brick's wave factor and
                // envelope.
                double sVar = spaceMax > joint ? joint + rSf * (spaceMax - joint) * env : joint;
                u += tileW + sVar;
            } // end while on u

            // Progress tracks the row centre against the layout V range and is capped at 99 until
            // the final report.
            reportProgress?.Invoke(Math.Min(99, (v - minV0) / Math.Max(0.000001, maxV0 - minV0) * 100), $"Generating bricks... ({count})", count);
        }

        // Reaching the cap during placement adds an error but, unlike the estimate error, the
        // transaction is still committed.
        if (count >= MaxTiles)
            result.Errors.Add($"TOO_MANY_TILES: reached cap {MaxTiles}. Increase brick size or joint.");
        reportProgress?.Invoke(100, $"Generated {count} brick(s).", count);
    }

    /// <summary>
    /// Sutherland–Hodgman clip of a 2D polygon in developed (U, V) coordinates against the
    /// axis-aligned rectangle uMin..uMax, vMin..vMax. The result has fewer than 3 points
    /// when the polygon lies entirely outside.
    /// </summary>
    private static List<UV> ClipToDevRect(
        List<UV> subject, double uMin, double uMax, double vMin, double vMax)
    {
        // keep U >= uMin, U <= uMax, V >= vMin, V <= vMax
        return ClipHalf(ClipHalf(ClipHalf(ClipHalf(subject,  1,  0, -uMin), -1, 0, uMax),
                                 0,  1, -vMin),  0, -1, vMax);
    }

    /// <summary>
    /// Keeps the side where a·U + b·V + c ≥ 0; for (1, 0, −uMin) that is U ≥ uMin.
    /// </summary>
    private static List<UV> ClipHalf(List<UV> poly, double a, double b, double c)
    {
        var res = new List<UV>();
        int n = poly.Count;
        if (n == 0) return res;
        for (int i = 0; i < n; i++)
        {
            var cur  = poly[i];
            var prev = poly[(i + n - 1) % n];
            double dCur  = a * cur.U  + b * cur.V  + c;
            double dPrev = a * prev.U + b * prev.V + c;
            // Points exactly on the line count as inside, so shared edges are kept.
            bool curIn  = dCur  >= 0;
            bool prevIn = dPrev >= 0;
            if (curIn)
            {
                // Entering edge: adds the crossing, then the current point. With prev at U = −1
                // and cur at U = 1 against uMin 0, t = 0.5 and the crossing is at U = 0.
                if (!prevIn) res.Add(LerpUV(prev, cur, dPrev / (dPrev - dCur)));
                res.Add(cur);
            }
            else if (prevIn)
            {
                // Leaving edge: only the crossing is kept.
                res.Add(LerpUV(prev, cur, dPrev / (dPrev - dCur)));
            }
        }
        return res;
    }

    private static UV LerpUV(UV a, UV b, double t)
        => new UV(a.U + (b.U - a.U) * t, a.V + (b.V - a.V) * t);
        
        /// <summary>
        /// A developed hole polygon with its U/V bounding box, which lets SubtractCurvedHoles skip
        /// holes far from a tile.
        /// </summary>
        private sealed class HoleDev
    {
        public List<UV> Poly = null!;
        public double UMin, UMax, VMin, VMax;
    }

    /// <summary>
    /// Develops every edge loop of the face and returns all but the largest as holes; a face with
    /// one loop has none.
    /// </summary>
    private static List<HoleDev> DevelopHoleLoops(Face face, SurfaceFrameMapper mapper)
    {
        var holes = new List<HoleDev>();
        if (face == null || mapper == null) return holes;

        List<CurveLoop> loops;
        try { loops = new List<CurveLoop>(face.GetEdgesAsCurveLoops()); }
        catch { return holes; }
        // GetEdgesAsCurveLoops throwing or returning a single loop both mean no holes.
        if (loops.Count <= 1) return holes;

        var devLoops = new List<List<UV>?>(loops.Count);
        foreach (var l in loops) devLoops.Add(DevelopLoop(l, face, mapper));

        // The largest loop is the outer boundary — whatever its winding, the biggest
        // 2-D developed loop is the region extent, everything else is a hole.
        int outer = -1; double outerArea = -1;
        for (int i = 0; i < devLoops.Count; i++)
        {
            // Loops that failed to develop or collapsed to fewer than 3 points are ignored as both
            // outer and hole candidates.
            if (devLoops[i] == null || devLoops[i]!.Count < 3) continue;
            double a = Math.Abs(PolyArea(devLoops[i]!));
            if (a > outerArea) { outerArea = a; outer = i; }
        }
        for (int i = 0; i < devLoops.Count; i++)
        {
            if (i == outer || devLoops[i] == null || devLoops[i]!.Count < 3) continue;
            var p = devLoops[i]!;
            // Bounds start inverted so the first point sets them.
            var hd = new HoleDev { Poly = p, UMin = double.MaxValue, UMax = double.MinValue,
                                   VMin = double.MaxValue, VMax = double.MinValue };
            foreach (var pt in p)
            {
                if (pt.U < hd.UMin) hd.UMin = pt.U;
                if (pt.U > hd.UMax) hd.UMax = pt.U;
                if (pt.V < hd.VMin) hd.VMin = pt.V;
                if (pt.V > hd.VMax) hd.VMax = pt.V;
            }
            holes.Add(hd);
        }
        return holes;
    }

    /// <summary>
    /// Samples each edge by tessellation and takes every point through face UV into developed
    /// coordinates; returns null if anything throws.
    /// </summary>
    private static List<UV>? DevelopLoop(CurveLoop loop, Face face, SurfaceFrameMapper mapper)
    {
        var pts = new List<UV>();
        try
        {
            foreach (var c in loop)
            {
                foreach (var tp in c.Tessellate())
                {
                    var ir = face.Project(tp);
                    // Points that do not project onto the face are dropped rather than failing the
                    // loop.
                    if (ir == null) continue;          
                    pts.Add(mapper.ToDeveloped(ir.UVPoint));
                }
            }
        }
        catch
        {
            return null;
        }
        return pts;
    }

    /// <summary>
    /// Shoelace area, positive for counter-clockwise order: the unit square (0,0), (1,0), (1,1),
    /// (0,1) gives 1.
    /// </summary>
    private static double PolyArea(List<UV> poly)
    {
        double a = 0.0;
        int n = poly.Count;
        for (int i = 0; i < n; i++)
        {
            var p = poly[i];
            var q = poly[(i + 1) % n];
            a += p.U * q.V - q.U * p.V;
        }
        return a * 0.5;
    }

    /// <summary>
    /// Cuts every nearby developed hole out of a tile by rebuilding the hole flat on the tile's
    /// tangent plane and subtracting a through-extrusion; returns null if nothing is left.
    /// </summary>
    private static Solid SubtractCurvedHoles(Solid brick, XYZ center, XYZ aU, XYZ aV, XYZ normal,
        double depth, double cellU, double cellV, double cosT, double sinT, double pivU, double pivV,
        double reach, List<HoleDev> holes, WaveTileResult result)
    {
        // Returns the input unchanged when there is nothing to cut.
        if (brick == null || holes == null || holes.Count == 0) return brick;
        // The cell centre comes in layout coordinates; this applies the ToDev rotation so it can
        // be compared with developed hole bounds.
        double rdU = cellU - pivU, rdV = cellV - pivV;
        double cdU = pivU + rdU * cosT - rdV * sinT, cdV = pivV + rdU * sinT + rdV * cosT;

        foreach (var hd in holes)
        {
            // Holes whose box lies more than reach (the tile's larger side) from the centre are
            // skipped.
            if (hd.UMax < cdU - reach || hd.UMin > cdU + reach ||
                hd.VMax < cdV - reach || hd.VMin > cdV + reach)
                continue;

            var ring = new List<XYZ>(hd.Poly.Count);
            foreach (var u in hd.Poly)
            {
                // Each hole point goes from developed to layout space (the ToLayout formula) so it
                // lines up with the tile's layout-relative frame.
                double rU = u.U - pivU, rV = u.V - pivV;
                double dU = pivU + rU * cosT + rV * sinT;
                double dV = pivV - rU * sinT + rV * cosT;
                // Placed relative to the cell centre along the tile axes, matching how tile
                // outlines are built.
                ring.Add(center + aU * (dU - cellU) + aV * (dV - cellV));
            }

            var cl = new CurveLoop();
            // A hole with fewer than 3 points, or any edge that fails to build, is skipped rather
            // than cut.
            bool ok = ring.Count >= 3;
            for (int i = 0; ok && i < ring.Count; i++)
            {
                var p1 = ring[i]; var p2 = ring[(i + 1) % ring.Count];
                if (p1.DistanceTo(p2) <= 1e-7) continue;
                try { cl.Append(Line.CreateBound(p1, p2)); }
                catch { ok = false; }
            }
            if (!ok) continue;

            try
            {
                // Adding 1 ft beyond the tile depth makes the cutter pass through the whole tile.
                double cutH = depth + 1.0; 
                // The loop is shifted back by cutH and extruded 2·cutH, so the cutter spans ±cutH
                // about the tile's base plane.
                CurveLoop dCl = CurveLoop.CreateViaTransform(cl, Transform.CreateTranslation(-normal * cutH));
                
                Solid dCut = GeometryCreationUtilities.CreateExtrusionGeometry(
                    new List<CurveLoop> { dCl }, normal, cutH * 2.0); 
                    
                // A null result keeps the brick as it was; the volume check below then decides.
                var sub = BooleanOperationsUtils.ExecuteBooleanOperation(brick, dCut, BooleanOperationsType.Difference);
                if (sub != null) brick = sub;
                // A tile fully inside a hole is removed outright, so remaining holes are not
                // tried.
                if (brick == null || brick.Volume < 1e-9) return null;
            }
            catch
            {
                // A failed boolean keeps the current brick and counts the failure.
                result.ClipFailedCount++;
            }
        }
        return brick;
    }

    /// <summary>
    /// Counts the tiles already tagged for this face reference.
    /// </summary>
    public static int CountExistingTiles(Document doc, string stableRef)
    {
        return GetExistingIds(doc, stableRef).Count;
    }

    public static List<ElementId> GetExistingIds(Document doc, string stableRef)
    {
        if (doc == null || string.IsNullOrEmpty(stableRef)) return new List<ElementId>();
        // Matches on both the tool's application id and the per-face tag, so tiles of other faces
        // are not included.
        string tag = FaceTag(stableRef);
        return new FilteredElementCollector(doc)
            .OfClass(typeof(DirectShape))
            .Cast<DirectShape>()
            .Where(ds => ds.ApplicationId == AppId && ds.ApplicationDataId == tag)
            .Select(ds => ds.Id)
            .ToList();
    }

    /// <summary>
    /// All shapes from this tool, regardless of face.
    /// </summary>
    public static List<ElementId> GetAllIds(Document doc)
    {
        if (doc == null) return new List<ElementId>();
        return new FilteredElementCollector(doc)
            .OfClass(typeof(DirectShape))
            .Cast<DirectShape>()
            .Where(ds => ds.ApplicationId == AppId)
            .Select(ds => ds.Id)
            .ToList();
    }

    /// <summary>
    /// Binds the text instance parameter to Generic Models; Execute calls this inside its
    /// transaction so CommitTile can then fill it.
    /// </summary>
    public static AQSharedParameterProvisionResult EnsureWaveTileParameter(Document doc)
    {
        var bics = new[] { BuiltInCategory.OST_GenericModel };
        return AQSharedParameterProvisioner.EnsureDefinitionAndBinding(
            doc,
            SpGroupName,
            SpParamName,
            bics,
            SpecTypeId.String.Text,
            isInstance: true,
            GroupTypeId.Data,
            description: "FenbeVel: Wave tile source face reference. Used for project filtering and management.");
    }

    /// <summary>
    /// Runs one whole generation inside a single transaction and returns the counts, errors and
    /// elapsed time.
    /// </summary>
    public static WaveTileResult Execute(Document doc, WaveTileExecuteOptions options, Action<double, string, int>? reportProgress = null)
    {
        if (doc == null) throw new ArgumentNullException(nameof(doc));
        // The permission check throws before any transaction opens, so a denied call changes
        // nothing.
        if (!AObveTix.IsAllowed("WaveTile")) throw new InvalidOperationException("Không có quyền Wave Tile; chưa thay đổi model.");
        if (options == null) throw new ArgumentNullException(nameof(options));

        // A null face, or one whose Area read throws below, is reported as FACE_LOST.
        if (options.Face == null) throw new InvalidOperationException("FACE_LOST");

        try { var _ = options.Face.Area; }
        catch { throw new InvalidOperationException("FACE_LOST"); }

        var sw = Stopwatch.StartNew();
        var result = new WaveTileResult();

        Face face = options.Face;
        List<Curve>    splines = new();
        // Only ids that resolve to curve elements with geometry are used; others are ignored.
        foreach (var id in options.SplineElementIds)
            if (doc.GetElement(id) is CurveElement ce && ce.GeometryCurve != null)
                splines.Add(ce.GeometryCurve);

        // Bring world-space attractors, splines and spiral points into the face's local coordinates.
        var wave = options.WaveOptions;

        var attrW = new List<XYZ>(wave.Attractors);
        var tr = options.FaceTransform ?? Transform.Identity;
        // Generators and solids work in face-local coordinates; CommitTile applies FaceTransform
        // at the end, so world inputs are brought in with its inverse here.
        if (!tr.IsIdentity)
        {
            var trInv = tr.Inverse;
            for (int i = 0; i < attrW.Count; i++)
                attrW[i] = trInv.OfPoint(attrW[i]);
            if (splines.Count > 0)
                splines = splines.Select(c => c.CreateTransformed(trInv)).ToList();

            var spW = options.WaveBrickSpiralPoints;
            // These two lists are rewritten in place in options, so after this call they hold
            // face-local points.
            for (int i = 0; i < spW.Count; i++) spW[i] = trInv.OfPoint(spW[i]);

            var spE = options.WaveBrickSpiralSineEndpoints;
            for (int i = 0; i < spE.Count; i++) spE[i] = trInv.OfPoint(spE[i]);
        }

        // Copy of the wave settings with the face-local attractors and splines; other wave fields
        // are copied as they are.
        var worldWave = new AQWaveOptions
        {
            Mode                 = wave.Mode,
            FrequencyFeet        = wave.FrequencyFeet,
            AmplitudeFeet        = wave.AmplitudeFeet,
            BaseDepthFeet        = wave.BaseDepthFeet,
            NoiseAmount          = wave.NoiseAmount,
            Phase                = wave.Phase,
            IsPhaseRandom        = wave.IsPhaseRandom,
            RandomSeed           = wave.RandomSeed,
            UseFalloff           = wave.UseFalloff,
            FalloffWaves         = wave.FalloffWaves,
            UseSplineFade        = wave.UseSplineFade,
            SplineFadeLengthFeet = wave.SplineFadeLengthFeet,
            WaveAxis             = wave.WaveAxis,
            WaveAngleDeg         = wave.WaveAngleDeg,
            Attractors           = attrW,
            Splines              = splines,
            SplineProfiles       = BuildSplineProfiles(splines, wave.Mode)
        };

        // Deleting old tiles and creating new ones share this transaction, so a rollback restores
        // the old tiles.
        var t = new Transaction(doc, "FenbeVel: Wave Tile Sync");
        try
        {
            var dopt = t.GetFailureHandlingOptions();
            // Installs the failure preprocessor before Start, as the handling options apply when
            // the transaction ends.
            dopt.SetFailuresPreprocessor(new DCQDeleteWarningSuppressor());
            t.SetFailureHandlingOptions(dopt);

            t.Start();
            EnsureWaveTileParameter(doc);

            // Regenerates after the parameter binding, before tiles are created and the parameter
            // is looked up on them.
            doc.Regenerate();

            if (options.IsSmartSync && !string.IsNullOrEmpty(options.StableReference))
            {
                var existingIds = GetExistingIds(doc, options.StableReference);
                // Smart Sync replaces only this face's earlier tiles, matched by the same tag
                // CommitTile writes.
                result.ExistingRemovedCount = existingIds.Count;
                if (existingIds.Count > 0)
                    doc.Delete(existingIds);
            }

            if (options.IsWaveBrickMode)
                GenerateWaveBricks(doc, face, options, worldWave, result, reportProgress);
            else
                GenerateTiles(doc, face, options, worldWave, result, reportProgress);

            // An estimate over the limit places no tile, so the Smart Sync delete is rolled back.
            if (result.Errors.Any(e => e.StartsWith("TOO_MANY_TILES: estimated", StringComparison.Ordinal)))
            {
                t.RollBack();
                // After the rollback no old tiles were actually removed, so the reported count is
                // reset.
                result.ExistingRemovedCount = 0;
            }
            else
            {
                t.Commit();
            }

            sw.Stop();
            result.Elapsed = sw.Elapsed;
            return result;
        }
        finally
        {
            // An exception in the body skips Commit and leaves the transaction to Dispose here.
            t?.Dispose();
        }
    }

    /// <summary>
    /// Tiles a planar face from a grid of cells, each extruded along the face normal with a depth
    /// driven by the wave; curved faces are passed to GenerateTilesCurved.
    /// </summary>
    private static void GenerateTiles(Document doc,
        Face face,
        WaveTileExecuteOptions options,
        AQWaveOptions wave,
        WaveTileResult result,
        Action<double, string, int>? reportProgress)
    {
        if (face is not PlanarFace planarFace)
        {
            GenerateTilesCurved(doc, face, options, wave, result, reportProgress);
            return;
        }

        BuildPlanarContext(planarFace, options,
            out var origin, out var axisU, out var axisV, out var normal,
            out double uMin, out double uMax, out double vMin, out double vMax,
            out Solid? clippingSolid);

        // Shifts uMin/vMin so a grid line passes through the projected custom origin: rawU 2.3,
        // uMin 0, step 1 gives remU 0.3 and uMin −0.7, so lines fall at 0.3, 1.3, 2.3.
        if (options.HasCustomOrigin && options.CustomOriginPoint != null)
        {
            var projRes = face.Project(options.CustomOriginPoint);
            if (projRes != null)
            {
                XYZ surfP = face.Evaluate(projRes.UVPoint);
                double rawU = (surfP - origin).DotProduct(axisU);
                double rawV = (surfP - origin).DotProduct(axisV);

                double gridStepU = GetCellStepU(options);
                double gridStepV = GetCellStepV(options);

                double remU = (rawU - uMin) % gridStepU;
                // C# % keeps the sign of the dividend, so negative remainders are moved into
                // 0..step.
                if (remU < 0) remU += gridStepU;
                double remV = (rawV - vMin) % gridStepV;
                if (remV < 0) remV += gridStepV;

                // The outer % makes a zero remainder shift by 0 rather than a full step.
                uMin -= (gridStepU - remU) % gridStepU;
                vMin -= (gridStepV - remV) % gridStepV;
            }
        }

        // Builds every cell centre and size for the chosen layout over the bounds; all random
        // choices come from the wave's random seed.
        var cells = AQTileGridLayout.Generate(
            options.LayoutMode,
            options.TileShape,
            options.TileWidthFeet,
            options.TileHeightFeet,
            options.JointHorizontalFeet,
            options.JointVerticalFeet,
            options.BrickOffsetPercent,
            options.AlternateBrickDirection,
            options.BrickStartRowMode,
            options.EnableRandomBrickWidth,
            options.RandomBrickWidthMinFeet,
            options.RandomBrickWidthMaxFeet,
            options.MinGeneratedBrickWidthFeet,
            options.EnableRandomBrickHeight,
            options.RandomBrickHeightMinFeet,
            options.RandomBrickHeightMaxFeet,
            options.MinGeneratedBrickHeightFeet,
            options.RandomMasonryWidthMinFeet,
            options.RandomMasonryWidthMaxFeet,
            options.RandomMasonryHeightMinFeet,
            options.RandomMasonryHeightMaxFeet,
            options.RandomMasonryDepthMinFeet,
            options.RandomMasonryDepthMaxFeet,
            options.MinGeneratedMasonryWidthFeet,
            options.MinGeneratedMasonryHeightFeet,
            options.RandomMasonryRowJitterPercent,
            options.RandomStoneWidthMinFeet,
            options.RandomStoneWidthMaxFeet,
            options.RandomStoneHeightMinFeet,
            options.RandomStoneHeightMaxFeet,
            options.RandomStoneDepthMinFeet,
            options.RandomStoneDepthMaxFeet,
            options.MinGeneratedStoneWidthFeet,
            options.MinGeneratedStoneHeightFeet,
            options.RandomStoneFillPercent,
            options.RandomStoneMaxPlacementAttempts,
            wave.RandomSeed,
            uMin,
            uMax,
            vMin,
            vMax,
            options.HerringboneAngle);
        // Unlike the brick estimate, this is the exact cell count.
        int totalTiles = cells.Count;
        if (totalTiles > MaxTiles)
        {
            result.Errors.Add($"TOO_MANY_TILES: estimated {totalTiles} > {MaxTiles}. Increase tile size or gap.");
            return;
        }

        reportProgress?.Invoke(0, $"Preparing {totalTiles} tile(s)...", 0);

        int count = 0;
        double waveCrestAt = 1.0 / Math.Max(0.1, wave.FrequencyFeet);
        double noiseRat = wave.NoiseAmount / 100.0;
        double phaseBase = wave.Phase * 2.0 * Math.PI;
        // Width of the planar bounds, floored to keep the wave's width input positive.
        double widthFt = Math.Max(0.001, uMax - uMin);

        bool fromCenter = options.TileAmpFromCenter;
        var centers = wave.Attractors;
        bool ampModOn = options.TileAmpModEnable;
        double ampModFreq = 2.0 * Math.PI / Math.Max(0.001, options.TileAmpModWavelengthFeet);
        double ampModDepth = Math.Max(0, Math.Min(1, options.TileAmpModDepth));

        // count advances for every cell, placed or skipped, so progress reaches totalTiles.
        foreach (var cell in cells)
        {
            double cellU = cell.CellU;
            double cellV = cell.CellV;
            string shapeKey = cell.ShapeKey;

            // Cells with no size of their own fall back to the option sizes.
            double currentTileWidth = cell.TileWidth > 0.000001 ? cell.TileWidth : options.TileWidthFeet;
            double currentTileHeight = cell.TileHeight > 0.000001 ? cell.TileHeight : options.TileHeightFeet;
            double currentTileDepth = cell.TileDepth > 0.000001 ? cell.TileDepth : options.BaseDepthFeet;
            double halfW;
            double halfH;
            // Half-extents are a bounding box of the shape, used only for the quick overlap test
            // below.
            GetCellHalfExtents(shapeKey, currentTileWidth, currentTileHeight, out halfW, out halfH);

            XYZ p2 = origin + axisU * cellU + axisV * cellV;
            // Quick rejection of cells whose box lies entirely outside the planar bounds.
            bool overlapsAabb = cellU + halfW > uMin && cellU - halfW < uMax && cellV + halfH > vMin && cellV - halfH < vMax;
            if (!overlapsAabb)
            {
                result.SkippedCount++;
                count++;
                continue;
            }

            // Sampling against the real face decides whether the tile is kept and whether it needs
            // boundary treatment.
            var footprint = ClassifyTileFootprint(face, origin, axisU, axisV, cellU, cellV, shapeKey, currentTileWidth, currentTileHeight);
            if (!footprint.IntersectsFace)
            {
                result.SkippedCount++;
                count++;
                continue;
            }
            bool isBoundary = footprint.IsBoundary;

            // Relative V position in 0..1, passed to the wave as its ramp input.
            double rel01 = Math.Max(0.0, Math.Min(1.0, (cellV - vMin) / Math.Max(0.001, vMax - vMin)));
            double wFactor = AQWavePatternUtils.ComputeWaveFactor(p2, cellU, cellV, waveCrestAt, noiseRat, phaseBase, rel01, true, uMin, uMax, widthFt, count, wave);

            double noiseMix = noiseRat;
            if (wave.NoiseAmount > 0.001 && wave.Mode != "Random (Noise)" && wave.Mode != "Custom Profile (Spline)")
            {
                double rand1 = (Math.Sin(cellU * 150.0 + cellV * 250.0 + wave.RandomSeed) + 1.0) / 2.0;
                wFactor = (wFactor * (1.0 - noiseMix)) + (rand1 * noiseMix);
            }

            // Peak amplitude scaled by attractor falloff and modulation; AmplitudeEnvelope returns
            // 1 outside Standard Sine mode.
            double peakAmp = options.AmplitudeFeet * AmplitudeEnvelope(p2, cellU, wave, fromCenter, centers, ampModOn, ampModFreq, ampModDepth);

            double depth;
            // Boundary tiles can take a fixed end depth instead of the wave depth.
            if (options.UseEndBaseDepth && isBoundary)
            {
                depth = Math.Max(0.0001, options.EndBaseDepthFeet);
            }
            else
            {
                depth = AQWavePatternUtils.ComputeDepth(wFactor, currentTileDepth, peakAmp);
            }

            Solid? solidResult = null;

            // Curved rectangles are lofted from cross-sections along V, so the depth follows the
            // wave inside a single tile.
            if (options.TileShape == "Rectangle" && options.TileSurfaceMode == "Curved")
            {
                try
                {
                    // Between 5 and 20 sections depending on tile height and amplitude.
                    int adaptiveSteps = GetAdaptiveProfileSampleCount(currentTileHeight, options.AmplitudeFeet);

                    var loops = new List<CurveLoop>(adaptiveSteps + 1);
                    XYZ extrusionDir = options.FlipNormal ? -normal : normal;

                    double currentVStart = cellV - halfH;
                    double currentVEnd = cellV + halfH;
                    double vSpanLength = currentVEnd - currentVStart;
                    // Step floored at 0.01 ft; the last section is always placed at the tile's top
                    // edge.
                    double dynamicStep = Math.Max(0.01, vSpanLength / adaptiveSteps);

                    for (int i = 0; i <= adaptiveSteps; i++)
                    {
                        // Each section re-evaluates the wave at its own V, giving a depth profile
                        // along the tile.
                        double currentV = (i == adaptiveSteps) ? currentVEnd : (currentVStart + (dynamicStep * i));
                        var currentP2 = origin + axisU * cellU + axisV * currentV;

                        double relVcur = Math.Max(0.0, Math.Min(1.0, (currentV - vMin) / Math.Max(0.001, vMax - vMin)));
                        double wFactorV = AQWavePatternUtils.ComputeWaveFactor(
                            currentP2, cellU, currentV, waveCrestAt, noiseRat, phaseBase, relVcur, true, uMin, uMax, widthFt, count, wave);

                        double depthCur;
                        if (options.UseEndBaseDepth && isBoundary)
                        {
                            depthCur = Math.Max(0.0001, options.EndBaseDepthFeet);
                        }
                        else
                        {
                            depthCur = AQWavePatternUtils.ComputeDepth(wFactorV, currentTileDepth, peakAmp);
                        }

                        // Each section is a rectangle in the U/normal plane: the tile width along
                        // U by the local depth along the extrusion direction.
                        var pCorner1 = currentP2 - (axisU * halfW);
                        var pCorner2 = currentP2 + (axisU * halfW);
                        var pCorner3 = pCorner2 + (extrusionDir * depthCur);
                        var pCorner4 = pCorner1 + (extrusionDir * depthCur);

                        var loop = new CurveLoop();
                        loop.Append(Line.CreateBound(pCorner1, pCorner2));
                        loop.Append(Line.CreateBound(pCorner2, pCorner3));
                        loop.Append(Line.CreateBound(pCorner3, pCorner4));
                        loop.Append(Line.CreateBound(pCorner4, pCorner1));

                        loops.Add(loop);
                    }
                    // Any loft failure is only logged; the flat extrusion below is then used
                    // instead.
                    solidResult = AQTileLouverBuilder.BuildRectLoftedLouver(loops, options.MaterialId);
                }
                catch (Exception ex)
                {
                    AQLogger.ErrorSilent("WaveTile: multi-loft build failed", ex);
                }
            }

            // Flat tiles, and curved tiles whose loft failed, use a single extrusion of the shape
            // profile at the cell centre.
            if (solidResult == null)
            {
                CurveLoop profileLoop;
                try
                {
                    profileLoop = AQTileProfileBuilder.Build(shapeKey, p2, axisU, axisV, currentTileWidth, currentTileHeight, 0.0);
                }
                catch (Exception ex)
                {
                    AQLogger.ErrorSilent("WaveTile: profile build failed for " + shapeKey, ex);
                    result.ErrorCount++;
                    count++;
                    continue;
                }

                XYZ ext = options.FlipNormal ? -normal : normal;
                try
                {
                    solidResult = GeometryCreationUtilities.CreateExtrusionGeometry(
                        new List<CurveLoop> { profileLoop },
                        ext,
                        depth,
                        new SolidOptions(options.MaterialId, ElementId.InvalidElementId));
                }
                catch (Exception ex)
                {
                    AQLogger.ErrorSilent("WaveTile: extrusion failed", ex);
                    result.ErrorCount++;
                    count++;
                    continue;
                }
            }

            // Clip results below 5 % of the tile's nominal box volume count as slivers and are
            // skipped.
            double smallVol = Math.Max(0.000001, currentTileWidth * currentTileHeight * Math.Max(depth, currentTileDepth) * 0.05);
            if (solidResult != null && options.TileKeepWhole && isBoundary)
            {
                // Keep-whole boundary tiles survive only when their centre lies on the face.
                if (!IsPointInsideFace(face, p2))
                {
                    result.SkippedCount++;
                    count++;
                    continue;
                }
            }
            else if (solidResult != null && clippingSolid != null && isBoundary)
            {
                try
                {
                    // Boundary tiles are intersected with the face's extruded outline to trim them
                    // to the edge.
                    var clipped = BooleanOperationsUtils.ExecuteBooleanOperation(solidResult, clippingSolid, BooleanOperationsType.Intersect);
                    if (clipped != null && clipped.Volume >= smallVol)
                        solidResult = clipped;
                    else
                    {
                        result.SkippedCount++;
                        count++;
                        continue;
                    }
                }
                catch
                {
                    // A failed boolean keeps the unclipped tile and counts the failure.
                    result.ClipFailedCount++;
                }
            }

            CommitTile(doc, solidResult, options, result);
            count++;
            // Reports about every 1 % of cells, plus once at the end.
            int updateStride = Math.Max(1, totalTiles / 100);
            if (count % updateStride == 0 || count >= totalTiles)
                reportProgress?.Invoke(Math.Min(100, (count * 100.0 / totalTiles)), $"Generating tile {count}/{totalTiles}...", count);
        }
    }

    /// <summary>
    /// Scales the peak amplitude by the nearest-attractor falloff and the sinusoidal modulation
    /// along U, only in Standard Sine mode.
    /// </summary>
    private static double AmplitudeEnvelope(XYZ center, double coordU, AQWaveOptions wave,
        bool fromCenter, IReadOnlyList<XYZ>? centers, bool modOn, double modFreq, double modDepth)
    {
        // Envelope applies ONLY to the standard sine drivers; spline and noise profiles
        // are returned unscaled.
        if (wave.Mode != "Standard Sine") return 1.0;

        double env = 1.0;
        if (fromCenter && centers is { Count: > 0 })
        {
            double d = centers[0].DistanceTo(center);
            for (int i = 1; i < centers.Count; i++)
            {
                double dd = centers[i].DistanceTo(center);
                if (dd < d) d = dd;
            }
            // Uses the smallest distance over all attractors.
            env *= AQWavePatternUtils.ComputeFalloffFactor(d, wave.FrequencyFeet, Math.Max(1, wave.FalloffWaves));
        }
        // The factor runs from 1 − depth to 1; depth 0 leaves the envelope unchanged.
        if (modOn) env *= 1.0 - modDepth + modDepth * (Math.Sin(coordU * modFreq) + 1.0) * 0.5;
        return env;
    }


    /// <summary>
    /// Tiles a curved face in its developed plane: the grid is laid out in rotated layout space,
    /// and each cell is rebuilt on the tangent plane at its centre and extruded along the surface
    /// normal.
    /// </summary>
    private static void GenerateTilesCurved(Document doc,
        Face face,
        WaveTileExecuteOptions options,
        AQWaveOptions wave,
        WaveTileResult result,
        Action<double, string, int>? reportProgress)
    {
        var mapper = SurfaceFrameMapper.Build(face);
        if (mapper == null)
        {
            result.Errors.Add("WaveTile: unsupported curved face.");
            return;
        }
        double devW = mapper.DevWidth, devH = mapper.DevHeight;
        if (devW < 0.0001 || devH < 0.0001)
        {
            result.Errors.Add("WaveTile: surface too small to tile.");
            return;
        }

        // Holes are developed once and subtracted from each tile later.
        var holes = DevelopHoleLoops(face, mapper);

        // On curved faces the room rotation turns the layout about the centre of the developed
        // rectangle.
        double roomRot = options.RotationRadians;
        double cosT = Math.Cos(roomRot), sinT = Math.Sin(roomRot);
        double pivU = devW * 0.5, pivV = devH * 0.5;

        UV ToDev(double x, double y)
        {
            double rU = x - pivU, rV = y - pivV;
            return new UV(pivU + rU * cosT - rV * sinT, pivV + rU * sinT + rV * cosT);
        }
        UV ToLayout(double dU, double dV)
        {
            double rU = dU - pivU, rV = dV - pivV;
            return new UV(pivU + rU * cosT + rV * sinT, pivV - rU * sinT + rV * cosT);
        }
        // Layout bounds cover the rotated developed rectangle, so the grid reaches every corner.
        double layMinU = 0, layMaxU = devW, layMinV = 0, layMaxV = devH;
        if (Math.Abs(roomRot) > 1e-9)
        {
            layMinU = layMinV = double.MaxValue;
            layMaxU = layMaxV = double.MinValue;
            double[,] cs = { { 0, 0 }, { devW, 0 }, { devW, devH }, { 0, devH } };
            for (int k = 0; k < 4; k++)
            {
                var L = ToLayout(cs[k, 0], cs[k, 1]);
                layMinU = Math.Min(layMinU, L.U); layMaxU = Math.Max(layMaxU, L.U);
                layMinV = Math.Min(layMinV, L.V); layMaxV = Math.Max(layMaxV, L.V);
            }
        }

        var layout = AQTileGridLayout.Generate(
            options.LayoutMode, options.TileShape, options.TileWidthFeet, options.TileHeightFeet,
            options.JointHorizontalFeet, options.JointVerticalFeet,
            options.BrickOffsetPercent, options.AlternateBrickDirection, options.BrickStartRowMode,
            options.EnableRandomBrickWidth, options.RandomBrickWidthMinFeet, options.RandomBrickWidthMaxFeet, options.MinGeneratedBrickWidthFeet,
            options.EnableRandomBrickHeight, options.RandomBrickHeightMinFeet, options.RandomBrickHeightMaxFeet, options.MinGeneratedBrickHeightFeet,
            options.RandomMasonryWidthMinFeet, options.RandomMasonryWidthMaxFeet,
            options.RandomMasonryHeightMinFeet, options.RandomMasonryHeightMaxFeet,
            options.RandomMasonryDepthMinFeet, options.RandomMasonryDepthMaxFeet,
            options.MinGeneratedMasonryWidthFeet, options.MinGeneratedMasonryHeightFeet,
            options.RandomMasonryRowJitterPercent,
            options.RandomStoneWidthMinFeet, options.RandomStoneWidthMaxFeet,
            options.RandomStoneHeightMinFeet, options.RandomStoneHeightMaxFeet,
            options.RandomStoneDepthMinFeet, options.RandomStoneDepthMaxFeet,
            options.MinGeneratedStoneWidthFeet, options.MinGeneratedStoneHeightFeet,
            options.RandomStoneFillPercent, options.RandomStoneMaxPlacementAttempts,
            wave.RandomSeed,
            layMinU, layMaxU, layMinV, layMaxV,
            options.HerringboneAngle);
        int totalTiles = layout.Count;
        if (totalTiles > MaxTiles)
        {
            result.Errors.Add($"TOO_MANY_TILES: estimated {totalTiles} > {MaxTiles}. Increase tile size or gap.");
            return;
        }

        reportProgress?.Invoke(0, $"Preparing {totalTiles} tile(s)...", 0);
        int count = 0;
        double waveCrest = 1.0 / Math.Max(0.1, wave.FrequencyFeet);
        double noise = wave.NoiseAmount / 100.0;
        double phase = wave.Phase * 2 * Math.PI;
        double widthFt = Math.Max(0.001, devW);

        bool fromCenter = options.TileAmpFromCenter;
        var centers = wave.Attractors;
        bool ampModOn = options.TileAmpModEnable;
        double ampModFreq = 2.0 * Math.PI / Math.Max(0.001, options.TileAmpModWavelengthFeet);
        double ampModDepth = Math.Max(0, Math.Min(1, options.TileAmpModDepth));

        foreach (var cell in layout)
        {
            double cU = cell.CellU, cV = cell.CellV;
            string shapeKeyCurved = cell.ShapeKey;
            double cW = cell.TileWidth > 0.000001 ? cell.TileWidth : options.TileWidthFeet;
            double cH = cell.TileHeight > 0.000001 ? cell.TileHeight : options.TileHeightFeet;
            double cDep = cell.TileDepth > 0.000001 ? cell.TileDepth : options.BaseDepthFeet;

            // Tile outline in layout coordinates
            var worldOutlinePoints = AQTileProfileBuilder.GetWorldOutlinePoints(
                shapeKeyCurved, new XYZ(cU, cV, 0.0), XYZ.BasisX, XYZ.BasisY, cW, cH);

            // Shapes that produce no outline are skipped.
            if (worldOutlinePoints.Count == 0)
            {
                result.SkippedCount++;
                count++;
                continue;
            }

            var layLoop = new List<UV>(worldOutlinePoints.Count);
            int insideCnt = 0;
            foreach (var wp in worldOutlinePoints)
            {
                var dd = ToDev(wp.X, wp.Y);
                layLoop.Add(dd);
                // A tile is fully inside when every outline point falls within the developed
                // rectangle, with a 1e-9 tolerance.
                if (dd.U >= -1e-9 && dd.U <= devW + 1e-9 && dd.V >= -1e-9 && dd.V <= devH + 1e-9) insideCnt++;
            }
            bool fullyInside = insideCnt == worldOutlinePoints.Count;
            var cd = ToDev(cU, cV);
            double inU = Math.Min(0.001, devW * 0.4);
            double inV = Math.Min(0.001, devH * 0.4);
            // The frame is sampled at the centre clamped by a small inset, so edge tiles still get
            // a frame on the surface.
            double sx = Math.Max(inU, Math.Min(devW - inU, cd.U));
            double sy = Math.Max(inV, Math.Min(devH - inV, cd.V));

            if (!mapper.TryGetFrame(sx, sy, out var sC, out var sU, out var sV, out var sN))
            {
                result.SkippedCount++;
                count++;
                continue;
            }

            // Relative V in 0..1, used as the wave's ramp input, like the planar generator.
            double rs = Math.Max(0.0, Math.Min(1.0, sy / Math.Max(0.001, devH)));
            double wf = AQWavePatternUtils.ComputeWaveFactor(sC,
                sx, sy, waveCrest, noise, phase, rs, true, 0, devW, widthFt, count, wave);

            if (wave.NoiseAmount > 0.001 && wave.Mode != "Random (Noise)" && wave.Mode != "Custom Profile (Spline)")
            {
                double rn = (Math.Sin(sx * 150.0 + sy * 250.0 + wave.RandomSeed) + 1.0) / 2.0;
                wf = (wf * (1.0 - noise)) + (rn * noise);
            }

            double peak = options.AmplitudeFeet
                        * AmplitudeEnvelope(sC, sx, wave, fromCenter, centers, ampModOn, ampModFreq, ampModDepth);
            // Tiles not fully inside count as boundary tiles for the end-depth option.
            double dep = (options.UseEndBaseDepth && !fullyInside)
                ? Math.Max(0.0001, options.EndBaseDepthFeet)
                : AQWavePatternUtils.ComputeDepth(wf, cDep, peak);

            // Surface frame turned by the room angle, matching ToDev.
            var ax = sU * cosT + sV * sinT;
            var aV = sV * cosT - sU * sinT;

            CurveLoop loop;
            if (fullyInside)
            {
                // Fully inside tiles use the shape builder directly on the tangent plane at the
                // frame centre.
                try { loop = AQTileProfileBuilder.Build(shapeKeyCurved, sC, ax, aV, cW, cH, 0.0); }
                catch (Exception ex) { AQLogger.ErrorSilent("WaveTile(curved): profile build failed for " + shapeKeyCurved, ex); result.ErrorCount++; count++; continue; }
            }
            else
            {
                // Edge tiles are clipped to the developed rectangle and rebuilt point by point;
                // fewer than 3 points means no overlap.
                var clip = ClipToDevRect(layLoop, 0, devW, 0, devH);
                if (clip.Count < 3) { result.SkippedCount++; count++; continue; }
                try
                {
                    loop = new CurveLoop();
                    var pts3 = new List<XYZ>(clip.Count);
                    foreach (var LP in clip)
                    {
                        var dd = ToLayout(LP.U, LP.V);
                        // Each clipped point goes back to layout space and is placed relative to
                        // the cell centre along the rotated frame.
                        pts3.Add(sC + ax * (dd.U - cU) + aV * (dd.V - cV));
                    }
                    for (int i = 0; i < pts3.Count; i++)
                    {
                        var p1 = pts3[i]; var p2 = pts3[(i + 1) % pts3.Count];
                        if (p1.DistanceTo(p2) <= 1e-7) continue;
                        loop.Append(Line.CreateBound(p1, p2));
                    }
                }
                catch (Exception ex) { AQLogger.ErrorSilent("WaveTile(curved): clip build failed", ex); result.ErrorCount++; count++; continue; }
            }
            if (loop == null) { result.SkippedCount++; count++; continue; }

            var dir = options.FlipNormal ? -sN : sN;
            Solid solid;
            try
            {
                solid = GeometryCreationUtilities.CreateExtrusionGeometry(
                    new List<CurveLoop> { loop }, dir, dep, new SolidOptions(options.MaterialId, ElementId.InvalidElementId));
            }
            catch (Exception ex) { AQLogger.ErrorSilent("WaveTile(curved): extrusion failed", ex); result.ErrorCount++; count++; continue; }

            // A tile that lies entirely inside a hole comes back null and counts as skipped.
            solid = SubtractCurvedHoles(solid, sC, ax, aV, sN,
                dep, cU, cV, cosT, sinT, pivU, pivV, Math.Max(cW, cH), holes, result);
            if (solid == null) { result.SkippedCount++; count++; continue; }
            CommitTile(doc, solid, options, result);
            count++;
            int stride = Math.Max(1, totalTiles / 100);
            if (count % stride == 0 || count >= totalTiles)
                reportProgress?.Invoke(Math.Min(100, count * 100.0 / totalTiles), $"Generating tile {count}/{totalTiles}...", count);
        }
    }

    /// <summary>
    /// Grid pitch along U for snapping a custom origin; W = 1 and no joint gives 0.75 ft for
    /// hexagons and √3/2 ≈ 0.866 ft for triangles.
    /// </summary>
    private static double GetCellStepU(WaveTileExecuteOptions o)
    {
        const double sqrt3 = 1.7320508075688772;
        if (o.LayoutMode == "Brick (Sole)" && o.TileShape == "Rectangle") { return o.TileWidthFeet + o.JointHorizontalFeet; }
        switch (o.TileShape)
        {
            case "Hexagon":   return 0.75 * o.TileWidthFeet + sqrt3 * o.JointHorizontalFeet / 2.0;
            case "Triangle":  return sqrt3 * (o.TileWidthFeet / 2.0 + o.JointHorizontalFeet);
            default:          return o.TileWidthFeet + o.JointHorizontalFeet;
        }
    }

    /// <summary>
    /// Grid pitch along V; W = 1 and no joint gives √3/2 ≈ 0.866 ft for hexagons and 0.75 ft for
    /// triangles.
    /// </summary>
    private static double GetCellStepV(WaveTileExecuteOptions o)
    {
        if (o.LayoutMode == "Brick (Sole)" && o.TileShape == "Rectangle") { return o.TileHeightFeet + o.JointVerticalFeet; }
        switch (o.TileShape)
        {
            case "Hexagon":   return o.TileWidthFeet * Math.Sqrt(3.0) / 2.0 + o.JointVerticalFeet;
            case "Triangle":  return 0.75 * o.TileWidthFeet + 1.5 * o.JointVerticalFeet;
            default:          return o.TileHeightFeet + o.JointVerticalFeet;
        }
    }

    /// <summary>
    /// Builds the in-plane frame (axisV from the reference direction turned by the rotation, axisU
    /// = axisV × normal), the face's bounds in that frame, and a clipping solid around the face.
    /// </summary>
    private static void BuildPlanarContext(
        PlanarFace face,
        WaveTileExecuteOptions options,
        out XYZ origin,
        out XYZ axisU,
        out XYZ axisV,
        out XYZ normal,
        out double uMin,
        out double uMax,
        out double vMin,
        out double vMax,
        out Solid? clippingSolid)
    {
        origin = face.Origin;
        normal = face.FaceNormal.Normalize();
        XYZ refV = face.YVector.Normalize();
        XYZ worldUp = XYZ.BasisZ;

        // The face's Y vector is the default reference; the other choices replace it when they can
        // be formed.
        switch (options.ReferenceDirection)
        {
            case "Face U":
                refV = face.XVector.Normalize();
                break;
            case "World Horizontal":
                // normal × Z lies in the face and is horizontal; on a horizontal face it is near
                // zero and the face Y is kept.
                XYZ horiz = normal.CrossProduct(worldUp);
                if (horiz.GetLength() > 1e-6)
                    refV = horiz.Normalize();
                break;
            case "World Vertical":
                // World Z projected onto the face plane; on a horizontal face it vanishes and the
                // face Y is kept.
                XYZ vert = worldUp - normal.DotProduct(worldUp) * normal;
                if (vert.GetLength() > 1e-6)
                    refV = vert.Normalize();
                break;
            default:
                break;
        }

        // Rotate the reference direction about the face normal
        var rotT = Transform.CreateRotationAtPoint(normal, options.RotationRadians, origin);
        axisV = rotT.OfVector(refV).Normalize();
        // axisV × normal completes a frame in the face plane.
        axisU = axisV.CrossProduct(normal).Normalize();

        // Tessellate face boundary loops once to calculate rectangular bounds
        var pts = new List<XYZ>();
        foreach (var loop in face.GetEdgesAsCurveLoops())
            foreach (var c in loop)
                pts.AddRange(c.Tessellate());

        if (pts.Count > 0)
        {
            var o = origin; var au = axisU; var av = axisV;
            // Bounds are projections of tessellated edge points onto the axes, measured from the
            // face origin.
            uMin = pts.Min(p => (p - o).DotProduct(au));
            uMax = pts.Max(p => (p - o).DotProduct(au));
            vMin = pts.Min(p => (p - o).DotProduct(av));
            vMax = pts.Max(p => (p - o).DotProduct(av));
        }
        else
        {
            // Without edge points, the face's UV box stands in for the bounds.
            var bb = face.GetBoundingBox();
            uMin = bb.Min.U;
            uMax = bb.Max.U;
            vMin = bb.Min.V;
            vMax = bb.Max.V;
        }

        // Construct extrusion boundary intersect volume clipper
        clippingSolid = null;
        try
        {
            const double depthMargin = 2.0;
            // Height of the clipping prism: base 0.1 and amplitude 0.2 give (0.1 + 0.2 + 2) × 2 =
            // 4.6 ft.
            double cutHalf = (options.BaseDepthFeet + options.AmplitudeFeet + depthMargin) * 2.0;
            XYZ extrusionDir = options.FlipNormal ? -normal : normal;
            // Shifting back by half the height centres the prism on the face, reaching 2.3 ft to
            // either side in the example above.
            var shift = Transform.CreateTranslation(-extrusionDir * cutHalf * 0.5);
            // Loops are oriented first so the extrusion treats the largest as outer and the rest
            // as holes.
            var outer = NormalizeLoops(face.GetEdgesAsCurveLoops(), origin, axisU, axisV, extrusionDir)
                .Select(l => CurveLoop.CreateViaTransform(l, shift))
                .ToList();
            clippingSolid = GeometryCreationUtilities.CreateExtrusionGeometry(outer, extrusionDir, cutHalf);
        }
        catch (Exception ex)
        {
            // On failure clippingSolid stays null, and callers then skip boundary clipping.
            AQLogger.ErrorSilent("WaveTile: clippingSolid failed", ex);
        }
    }

    /// <summary>
    /// Places one solid as a tagged Generic Model DirectShape; empty solids count as skipped and
    /// failures as errors, without stopping generation.
    /// </summary>
    private static void CommitTile(
        Document doc,
        Solid solid,
        WaveTileExecuteOptions options,
        WaveTileResult result)
    {
        // Solids under 1e-6 cubic feet are not placed.
        if (solid == null || solid.Volume < 0.000001)
        {
            result.SkippedCount++;
            return;
        }

        DirectShape? ds = null;
        try
        {
            // Solids are built in face-local coordinates; this brings them back into the model.
            if (options.FaceTransform != null && !options.FaceTransform.IsIdentity)
                solid = SolidUtils.CreateTransformed(solid, options.FaceTransform);

            ds = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
            ds.ApplicationId = AppId;
            // The face tag is written both as ApplicationDataId (used by GetExistingIds) and into
            // the shared parameter below.
            ds.ApplicationDataId = FaceTag(options.StableReference);
            ds.SetShape(new List<GeometryObject> { solid });

            // The parameter is filled only if it is bound; a missing binding is not an error.
            var p = ds.LookupParameter(SpParamName);
            if (p != null) p.Set(FaceTag(options.StableReference));

            result.SuccessCount++;
        }
        catch (Exception ex)
        {
            result.ErrorCount++;
            result.Errors.Add(ex.Message);
            AQLogger.ErrorSilent("WaveTile: commit failed", ex);

            // Removes a partly set-up shape so a failure leaves no empty element behind.
            if (ds != null)
            {
                try { doc.Delete(ds.Id); } catch { }
            }
        }
    }

    /// <summary>
    /// Tag shared by CommitTile and GetExistingIds; an empty reference gives an empty tag.
    /// </summary>
    private static string FaceTag(string stableRef)
    {
        return string.IsNullOrEmpty(stableRef) ? string.Empty : ("AQB_WT_FACE_" + stableRef);
    }

    /// <summary>
    /// For spline mode only, pairs each spline with its chord and the largest distance of the
    /// spline from that chord.
    /// </summary>
    private static List<(Curve original, Line linear, double maxSag)> BuildSplineProfiles(List<Curve> splines, string mode)
    {
        var list = new List<(Curve original, Line linear, double maxSag)>();
        if (mode != "Custom Profile (Spline)") return list;

        foreach (var s in splines)
        {
            if (s == null) continue;
            var line = Line.CreateBound(s.GetEndPoint(0), s.GetEndPoint(1));
            // Starts at 0.0001, so a straight spline still gets a non-zero sag.
            double sag = 0.0001;
            for (int i = 0; i <= 10; i++)
            {
                // Eleven samples at normalized parameters 0, 0.1, …, 1.
                double t = i / 10.0;
                double dist = line.Distance(s.Evaluate(t, true));
                if (dist > sag) sag = dist;
            }
            list.Add((s, line, sag));
        }
        return list;
    }

    /// <summary>
    /// Result of ClassifyTileFootprint: whether the tile touches the face and whether it needs
    /// boundary treatment.
    /// </summary>
    private readonly struct TileFootprintState {
        public bool IntersectsFace { get; init; }
        public bool IsBoundary { get; init; }
    }

    /// <summary>
    /// Samples the centre, the outline points and the edge midpoints against the face to decide
    /// whether a tile is inside, on the edge or off the face.
    /// </summary>
    private static TileFootprintState ClassifyTileFootprint(
        Face face,
        XYZ origin,
        XYZ axisU,
        XYZ axisV,
        double cellU,
        double cellV,
        string shapeKey,
        double tileWidthFeet,
        double tileHeightFeet)
    {
        try
        {
            XYZ center = origin + (axisU * cellU) + (axisV * cellV);
            var worldPoints = AQTileProfileBuilder.GetWorldOutlinePoints(
                shapeKey, center, axisU, axisV, tileWidthFeet, tileHeightFeet);

            // With no outline, the tile is kept and treated as boundary, so it is clipped rather
            // than dropped.
            if (worldPoints == null || worldPoints.Count == 0)
                return new TileFootprintState { IntersectsFace = true, IsBoundary = true };
            bool centerInside = IsPointInsideFace(face, center);
            int insideCount = 0;
            foreach (var pt in worldPoints)
            {
                if (IsPointInsideFace(face, pt))
                    insideCount++;
            }
            // Only a tile whose centre and every outline point are on the face is interior.
            if (centerInside && insideCount == worldPoints.Count)
                return new TileFootprintState { IntersectsFace = true, IsBoundary = false };
            if (centerInside || insideCount > 0)
                return new TileFootprintState { IntersectsFace = true, IsBoundary = true };
            // Edge midpoints catch tiles whose corners and centre miss the face but whose edges
            // cross it.
            for (int i = 0; i < worldPoints.Count; i++)
            {
                var p1 = worldPoints[i];
                var p2 = worldPoints[(i + 1) % worldPoints.Count];
                XYZ midPoint = (p1 + p2) * 0.5;
                if (IsPointInsideFace(face, midPoint))
                    return new TileFootprintState { IntersectsFace = true, IsBoundary = true };
            }
            return new TileFootprintState { IntersectsFace = false, IsBoundary = true };
        }
        catch
        {
            // Any failure keeps the tile as boundary, so clipping decides its shape.
            return new TileFootprintState { IntersectsFace = true, IsBoundary = true };
        }
    }

    // True when the point projects inside the face, or lies within tolerance of it.
    private static bool IsPointInsideFace(Face face, XYZ point)
    {
        try
        {
            var projection = face.Project(point);
            if (projection == null) return false;
            // The UV test alone ignores how far the point is from the face; the distance test
            // admits points just outside the UV region.
            return face.IsInside(projection.UVPoint) || projection.Distance <= BoundaryTolerance;
        }
        catch
        {
            return false;
        }
    }

    private static void GetCellHalfExtents(string shapeKey, double tileWidthFeet, double tileHeightFeet, out double halfW, out double halfH)
    {
        const double sqrt3 = 1.7320508075688772;
        // Chevron keys take their angle from the fourth underscore-separated part when it parses
        // as a number, else 45°.
        if (shapeKey.StartsWith("Rectangle_Chevron_45") || shapeKey.StartsWith("Rectangle_Chevron_M45"))
        {
            double angleDeg = 45.0;
            string[] parts = shapeKey.Split('_');
            if (parts.Length >= 4 && double.TryParse(parts[3], out double parsedAngle))
                angleDeg = parsedAngle;

            double radAngle = angleDeg * Math.PI / 180.0;
            double cos = Math.Cos(radAngle);
            double sin = Math.Sin(radAngle);
            double w = tileWidthFeet * cos;
            // Box of a tilted piece: width 1, height 0.5 at 45° gives w = 0.707 and h = 0.707 +
            // 0.5 / 0.707 ≈ 1.414.
            double h = tileWidthFeet * sin + tileHeightFeet / cos;
            halfW = w * 0.5;
            halfH = h * 0.5;
            return;
        }

        switch (shapeKey)
        {
            case "Hexagon":
                halfW = tileWidthFeet * 0.5;
                halfH = tileWidthFeet * sqrt3 * 0.25;
                return;
            case "Triangle_Up":
            case "Triangle_Down":
            case "Triangle":
                halfW = tileWidthFeet * sqrt3 * 0.25;
                halfH = tileWidthFeet * 0.5;
                return;
            case "Rectangle_45":
            case "Rectangle_M45":
                // A generous box for diagonal tiles: width 1, height 0.5 gives half-extents of
                // about 1.06.
                double diagSide = (tileWidthFeet + tileHeightFeet) * 0.7071;
                halfW = diagSide;
                halfH = diagSide;
                return;
            default:
                halfW = tileWidthFeet * 0.5;
                halfH = tileHeightFeet * 0.5;
                return;
        }
    }

    /// <summary>
    /// Picks the loft section count: height 3 ft and amplitude 1 ft give 3 + 3 + 2 = 8, kept within
    /// 5..20.
    /// </summary>
    private static int GetAdaptiveProfileSampleCount(double tileHeightFeet, double amplitudeFeet)
    {
        int heightBasedSteps = Math.Max(1, (int)Math.Ceiling(tileHeightFeet / 1.2));
        int amplitudeBasedSteps = Math.Max(1, (int)Math.Ceiling(Math.Abs(amplitudeFeet) / 0.5));
        return Math.Max(5, Math.Min(20, 3 + heightBasedSteps + amplitudeBasedSteps));
    }

    // Orders loops by area: the largest (outer) loop is made counter-clockwise about the
    // extrusion direction, the others clockwise.
    private static List<CurveLoop> NormalizeLoops(
        IEnumerable<CurveLoop> loops,
        XYZ origin,
        XYZ axisU,
        XYZ axisV,
        XYZ extrusionDir)
    {
        var loopsList = loops
            .Select(l => (Loop: l, Area: SignedArea(l, origin, axisU, axisV)))
            .OrderByDescending(x => Math.Abs(x.Area))
            .ToList();
        var result = new List<CurveLoop>();
        for (int i = 0; i < loopsList.Count; i++)
        {
            var loop = loopsList[i].Loop;
            bool isOuterLoop = (i == 0);
            bool isCcwCheck = loop.IsCounterclockwise(extrusionDir);
            // A loop is reversed when its orientation disagrees with its role: the outer should be
            // counter-clockwise, the rest clockwise.
            bool shouldReverse = isOuterLoop != isCcwCheck;
            result.Add(shouldReverse ? Reverse(loop) : loop);
        }
        return result;
    }

    /// <summary>
    /// Shoelace area of the tessellated loop in the face's (U, V) frame; loops with fewer than 3
    /// points give 0.
    /// </summary>
    private static double SignedArea(CurveLoop loop, XYZ origin, XYZ axisU, XYZ axisV)
    {
        var pts = new List<XYZ>();
        foreach (var c in loop)
            pts.AddRange(c.Tessellate());
        if (pts.Count < 3) return 0.0;
        double a = 0.0;
        for (int i = 0; i < pts.Count; i++)
        {
            var p1 = pts[i];
            var p2 = pts[(i + 1) % pts.Count];
            double u1 = (p1 - origin).DotProduct(axisU);
            double v1 = (p1 - origin).DotProduct(axisV);
            double u2 = (p2 - origin).DotProduct(axisU);
            double v2 = (p2 - origin).DotProduct(axisV);
            a += (u1 * v2) - (u2 * v1);
        }
        return a * 0.5;
    }

    /// <summary>
    /// Reverses each curve and their order, so the loop runs the other way while staying closed.
    /// </summary>
    private static CurveLoop Reverse(CurveLoop loop)
    {
        var curves = loop.Select(c => c.CreateReversed()).Reverse().ToList();
        var result = new CurveLoop();
        foreach (var c in curves)
            result.Append(c);
        return result;
    }

    /// <summary>
    /// Maps developed (arc-length) coordinates to 3-D frames on a face and back; both generators
    /// and the spiral lookup depend on it.
    /// </summary>
    private interface IBrickFrameMapper
    {
        double DevWidth  { get; }
        double DevHeight { get; }

        bool TryGetFrame(double devU, double devV, out XYZ center, out XYZ tU, out XYZ tV, out XYZ normal);

        bool TryDevelopPoint(XYZ p, out double devU, out double devV);
    }

    /// <summary>
    /// Developed coordinates on a plane are offsets along the axes from the (uMin, vMin) corner.
    /// </summary>
    private sealed class PlanarFrameMapper : IBrickFrameMapper
    {
        private readonly XYZ _corner, _axisU, _axisV, _normal;

        public double DevWidth  { get; }
        public double DevHeight { get; }

        public PlanarFrameMapper(XYZ origin, XYZ axisU, XYZ axisV, XYZ normal,
            double uMin, double uMax, double vMin, double vMax)
        {
            _axisU = axisU; _axisV = axisV; _normal = normal;
            _corner = origin + axisU * uMin + axisV * vMin;
            DevWidth  = uMax - uMin;
            DevHeight = vMax - vMin;
        }

        /// <summary>
        /// Every developed point maps onto the plane, so this never fails and gives the same frame
        /// everywhere.
        /// </summary>
        public bool TryGetFrame(double devU, double devV,
            out XYZ center, out XYZ tU, out XYZ tV, out XYZ normal)
        {
            center = _corner + _axisU * devU + _axisV * devV;
            tU = _axisU; tV = _axisV; normal = _normal;
            return true;
        }

        public bool TryDevelopPoint(XYZ p, out double devU, out double devV)
        {
            var d = p - _corner;
            devU = d.DotProduct(_axisU);
            devV = d.DotProduct(_axisV);
            return true;
        }
    }

    /// <summary>
    /// Develops a curved face by arc-length tables along the mid-lines of its UV box, so one
    /// horizontal and one vertical table serve every row and column.
    /// </summary>
    private sealed class SurfaceFrameMapper : IBrickFrameMapper
    {
        private readonly Face _face;
        /// <summary>
        /// True when the face's U parameter runs horizontally; the tables and UV points swap roles
        /// otherwise.
        /// </summary>
        private readonly bool _horizIsParamU;
        private readonly double _vertMinParam, _vertMaxParam;
        /// <summary>
        /// Parameter and accumulated arc-length tables, horizontal and vertical, each with 257
        /// samples.
        /// </summary>
        private readonly double[] _hParam, _hArc, _vParam, _vArc;

        public double DevWidth  { get; }
        public double DevHeight { get; }

        private SurfaceFrameMapper(Face face, bool horizIsParamU, double vertMinParam, double vertMaxParam,
            double[] hParam, double[] hArc, double[] vParam, double[] vArc)
        {
            _face = face;
            _horizIsParamU = horizIsParamU;
            _vertMinParam = vertMinParam;
            _vertMaxParam = vertMaxParam;
            _hParam = hParam; _hArc = hArc;
            _vParam = vParam; _vArc = vArc;
            DevWidth  = hArc[hArc.Length - 1];
            DevHeight = vArc[vArc.Length - 1];
        }

        /// <summary>
        /// Builds the tables from the face's UV box; returns null if the box is degenerate or
        /// sampling fails.
        /// </summary>
        public static SurfaceFrameMapper? Build(Face face)
        {
            if (face == null) return null;
            BoundingBoxUV bb;
            try { bb = face.GetBoundingBox(); } catch { return null; }
            if (bb == null) return null;

            double minU = bb.Min.U, maxU = bb.Max.U;
            double minV = bb.Min.V, maxV = bb.Max.V;
            if (maxU - minU < 1e-9 || maxV - minV < 1e-9) return null;

            double midU = (minU + maxU) * 0.5;
            double midV = (minV + maxV) * 0.5;

            bool horizIsParamU;
            try
            {
                var d = face.ComputeDerivatives(new UV(midU, midV));
                XYZ dU = d.BasisX, dV = d.BasisY;
                double uVert = dU.IsZeroLength() ? 0.0 : Math.Abs(dU.Normalize().DotProduct(XYZ.BasisZ));
                double vVert = dV.IsZeroLength() ? 0.0 : Math.Abs(dV.Normalize().DotProduct(XYZ.BasisZ));
                // The parameter whose derivative is less vertical becomes horizontal; on a wall
                // with dU level and dV vertical, U is horizontal.
                horizIsParamU = uVert <= vVert;
            }
            catch { return null; }

            double[] hP, hA, vP, vA;
            // Horizontal arc length is sampled along the mid-V line and vertical along the mid-U
            // line.
            if (horizIsParamU)
            {
                (hP, hA) = SampleArc(face, minU, maxU, midV, alongU: true, n: 256);
                (vP, vA) = SampleArc(face, minV, maxV, midU, alongU: false, n: 256);
            }
            else
            {
                (hP, hA) = SampleArc(face, minV, maxV, midU, alongU: false, n: 256);
                (vP, vA) = SampleArc(face, minU, maxU, midV, alongU: true, n: 256);
            }

            // A zero total arc length in either direction also rejects the face.
            if (hP == null || vP == null) return null;
            if (hA[hA.Length - 1] < 1e-9 || vA[vA.Length - 1] < 1e-9) return null;

            double vertMinParam = horizIsParamU ? minV : minU;
            double vertMaxParam = horizIsParamU ? maxV : maxU;
            return new SurfaceFrameMapper(face, horizIsParamU, vertMinParam, vertMaxParam, hP, hA, vP, vA);
        }

        /// <summary>
        /// Walks n + 1 evenly spaced parameters and sums chord lengths into a running arc length.
        /// </summary>
        private static (double[]? Params, double[]? Arc) SampleArc(
            Face face, double pMin, double pMax, double fixedParam, bool alongU, int n)
        {
            var P = new double[n + 1];
            var A = new double[n + 1];
            double h = (pMax - pMin) / n;

            XYZ? prev = null;
            double arc = 0.0;
            for (int i = 0; i <= n; i++)
            {
                // The last sample is set to pMax exactly so the table ends on the bound.
                double pr = (i == n) ? pMax : pMin + h * i;
                var uv = alongU ? new UV(pr, fixedParam) : new UV(fixedParam, pr);
                XYZ pt;
                try { pt = face.Evaluate(uv); } catch { return (null, null); }
                if (pt == null) return (null, null);

                if (prev != null) arc += prev.DistanceTo(pt);
                P[i] = pr;
                A[i] = arc;
                prev = pt;
            }
            return (P, A);
        }

        /// <summary>
        /// Arc length to parameter by binary search and linear interpolation: arc [0, 1, 3], par
        /// [0, 0.5, 1] and dev 2 give 0.75.
        /// </summary>
        private static double Invert(double[] arc, double[] par, double dev)
        {
            int last = arc.Length - 1;
            // Values outside the table clamp to its ends.
            if (dev <= arc[0]) return par[0];
            if (dev >= arc[last]) return par[last];

            int lo = 0, hi = last;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (arc[mid] <= dev) lo = mid; else hi = mid;
            }

            double span = arc[hi] - arc[lo];
            double frac = span > 1e-12 ? (dev - arc[lo]) / span : 0.0;
            return par[lo] + frac * (par[hi] - par[lo]);
        }

        /// <summary>
        /// Turns developed coordinates into a point, an arc-direction tangent tU, an upward tangent
        /// tV and a unit normal; fails off the face or on degenerate derivatives.
        /// </summary>
        public bool TryGetFrame(double devU, double devV,
            out XYZ center, out XYZ tU, out XYZ tV, out XYZ normal)
        {
            center = tU = tV = null!;
            normal = null!;

            double pH = Invert(_hArc, _hParam, devU);
            double pV = Invert(_vArc, _vParam, devV);

            // Keeps both parameters inside the UV box before evaluating.
            pH = Math.Max(_hParam[0], Math.Min(_hParam[_hParam.Length - 1], pH));
            pV = Math.Max(_vertMinParam, Math.Min(_vertMaxParam, pV));

            var uv = _horizIsParamU ? new UV(pH, pV) : new UV(pV, pH);

            try
            {
                // Points outside the trimmed face, including holes, report failure so callers skip
                // them.
                if (!_face.IsInside(uv)) return false;

                center = _face.Evaluate(uv);
                XYZ n0 = _face.ComputeNormal(uv);
                if (n0 == null || n0.IsZeroLength()) return false;
                n0 = n0.Normalize();

                var dobj = _face.ComputeDerivatives(uv);
                XYZ alongArc = _horizIsParamU ? dobj.BasisX : dobj.BasisY;

                // The arc derivative is projected onto the tangent plane and normalized to give
                // tU.
                XYZ proj = alongArc - alongArc.DotProduct(n0) * n0;
                if (proj.IsZeroLength()) return false;
                proj = proj.Normalize();

                XYZ dTv = n0.CrossProduct(proj).Normalize();
                // tV is turned upward (non-negative Z); tU flips with it so n × tU = tV still
                // holds.
                if (dTv.DotProduct(XYZ.BasisZ) < 0.0)
                {
                    dTv = -dTv;
                    proj = -proj;
                }

                normal = n0;
                tU = proj;
                tV = dTv;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Projects a 3-D point onto the face and develops its UV; fails if the projection throws
        /// or returns null.
        /// </summary>
        public bool TryDevelopPoint(XYZ p, out double devU, out double devV)
        {
            devU = devV = 0;
            IntersectionResult ir;
            try { ir = _face.Project(p); } catch { return false; }
            if (ir == null) return false;

            var d = ToDeveloped(ir.UVPoint);
            devU = d.U;
            devV = d.V;
            return true;
        }

        /// <summary>
        /// Parameter to arc length for each direction, using the same mid-line tables as
        /// TryGetFrame.
        /// </summary>
        public UV ToDeveloped(UV uv)
        {
            double pH = _horizIsParamU ? uv.U : uv.V;
            double pV = _horizIsParamU ? uv.V : uv.U;
            return new UV(InterpArc(_hParam, _hArc, pH), InterpArc(_vParam, _vArc, pV));
        }

        /// <summary>
        /// Inverse of Invert: parameter to arc length by binary search and linear interpolation,
        /// clamped at both ends.
        /// </summary>
        private static double InterpArc(double[] par, double[] arc, double p)
        {
            int n = par.Length;
            if (n == 0) return 0.0;
            if (p <= par[0]) return arc[0];
            if (p >= par[n - 1]) return arc[n - 1];

            int lo = 0, hi = n - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (par[mid] <= p) lo = mid; else hi = mid;
            }

            double span = par[hi] - par[lo];
            double frac = span > 1e-12 ? (p - par[lo]) / span : 0.0;
            return arc[lo] + frac * (arc[hi] - arc[lo]);
        }
    }
}

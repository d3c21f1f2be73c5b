/*
 * Generates wave-shaped louver fins as tagged DirectShape solids on one Revit face. Execute
 * validates the input, moves attractors and splines into the face's local frame, and in one
 * transaction provisions the shared parameter, optionally deletes shapes already tagged for the
 * same face, then calls GenerateLouvers. GenerateLouvers lays parallel strips across the face,
 * using either a rotated planar frame or a CurvedSurfaceFrame arc-length grid, and finds the
 * inside ranges of each strip. For each range it builds a loft through rectangular sections or a
 * stepped extrusion whose depth comes from ComputeWaveFactor, and CommitDirectShape clips the
 * solid, moves it back to world space and stores it. Randomness comes only from Hash2D on strip or
 * step indices and RandomSeed, not from a random generator.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    /// <summary>
    /// Holds no static state besides constants; per-run data such as templates, frames and counters
    /// lives in locals of Execute and GenerateLouvers and is passed down explicitly.
    /// </summary>
    internal static class WaveLouverEngine
    {
        /// <summary>
        /// Written into the ApplicationId of every created shape; GetExistingLouverIds and
        /// GetAllLouverIds find this engine's shapes only by matching it, so shapes made under
        /// another value would no longer be found.
        /// </summary>
        private const string DirectShapeAppId = "FenbeVel.WaveLouver";
        /// <summary>
        /// Lower clamp, in feet, for every computed fin depth, so a section never collapses to zero
        /// height and the loft or extrusion keeps volume; also the floor of the curved gap
        /// threshold in GetValidRanges.
        /// </summary>
        private const double MIN_PROTRUSION_FEET = 0.003;

        // ─── Shared Parameter ────────────────────────────────────────────
        private const string SpGroupName = "00.AQ_TOOLS_PARA";
        /// <summary>
        /// CommitDirectShape looks this name up on each created shape and fills it with the same
        /// face tag as ApplicationDataId, so the value can be used to filter shapes per face.
        /// </summary>
        private const string SpParamName = "AQB_WaveLouver";
        // ────────────────────────────────────────────────────────────────

        private sealed class SteppedProfileTemplate
        {
            /// <summary>
            /// Segment positions are stored as fractions of the source range, 0 at its start and 1
            /// at its end, with absolute depth in feet, so a shape taken from one strip can be
            /// stretched onto a range of any length.
            /// </summary>
            public List<(double RelativeStart, double RelativeEnd, double Depth)> Segments { get; } =
                new List<(double RelativeStart, double RelativeEnd, double Depth)>();
        }

        /// <summary>
        /// Counts only the shapes tagged for this face reference; a null document or empty
        /// reference gives 0 through GetExistingLouverIds.
        /// </summary>
        public static int CountExistingLouvers(Document doc, string stableReference)
        {
            return GetExistingLouverIds(doc, stableReference).Count;
        }

        /// <summary>
        /// Matches both ApplicationId and the face tag built by GetFaceDataId, so shapes from other
        /// faces are left out. Execute deletes this set during Smart Sync before regenerating.
        /// </summary>
        public static List<ElementId> GetExistingLouverIds(Document doc, string stableReference)
        {
            // An empty reference would yield an empty tag, so the method returns nothing rather
            // than matching shapes created with an empty reference, which carry that empty tag.
            if (doc == null || string.IsNullOrEmpty(stableReference)) return new List<ElementId>();
            string tag = GetFaceDataId(stableReference);
            return new FilteredElementCollector(doc)
                .OfClass(typeof(DirectShape))
                .Cast<DirectShape>()
                .Where(ds => ds.ApplicationId == DirectShapeAppId && ds.ApplicationDataId == tag)
                .Select(ds => ds.Id)
                .ToList();
        }

        /// <summary>
        /// Ignores the face tag and returns every shape this engine has created in the document,
        /// across all faces.
        /// </summary>
        public static List<ElementId> GetAllLouverIds(Document doc)
        {
            if (doc == null) return new List<ElementId>();
            return new FilteredElementCollector(doc)
                .OfClass(typeof(DirectShape))
                .Cast<DirectShape>()
                .Where(ds => ds.ApplicationId == DirectShapeAppId)
                .Select(ds => ds.Id)
                .ToList();
        }

        /// <summary>Ensures AQB_WaveLouver exists as a project parameter on Generic Models.</summary>
        public static AQSharedParameterProvisionResult EnsureWaveLouverParameter(Document doc)
        {
            // Execute calls this inside its transaction before any shape is created, so the
            // parameter binding is in place before CommitDirectShape looks the parameter up on new
            // shapes.
            return AQSharedParameterProvisioner.EnsureDefinitionAndBinding(
                doc,
                SpGroupName,
                SpParamName,
                new[] { BuiltInCategory.OST_GenericModel },
                SpecTypeId.String.Text,
                true,
                GroupTypeId.Data,
                "FenbeVel: Wave louver source face reference. Used for project filtering and management.",
                true,
                false);
        }

        /// <summary>
        /// Turns element ids into their geometry curves and skips null or invalid ids, missing
        /// elements and elements that are not curve elements, so the result can be shorter than the
        /// input or empty.
        /// </summary>
        public static List<Curve> ResolveSplines(Document doc, IEnumerable<ElementId> splineElementIds)
        {
            var result = new List<Curve>();
            if (doc == null || splineElementIds == null) return result;

            foreach (ElementId id in splineElementIds)
            {
                if (id == null || id == ElementId.InvalidElementId) continue;
                Element element = doc.GetElement(id);
                if (element is CurveElement curveElement && curveElement.GeometryCurve != null)
                {
                    result.Add(curveElement.GeometryCurve);
                }
            }
            return result;
        }

        /// <summary>
        /// Runs one full generation and returns counts plus elapsed time. Validation throws before
        /// a transaction opens. CommitDirectShape and the stepped fallbacks record their own
        /// failures on the result instead of throwing. reportProgress receives a percentage from 0
        /// to 100 and a message.
        /// </summary>
        public static WaveLouverResult Execute(Document doc, WaveLouverExecuteOptions options, Action<double, string> reportProgress = null)
        {
            // The permission check runs first, so a refused call throws before any input is read
            // or the model is touched.
            if (!AObveTix.IsAllowed("WaveLouver"))
                throw new InvalidOperationException("Không có quyền Wave Louver; chưa thay đổi model.");
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (options == null) throw new ArgumentNullException(nameof(options));
            // FACE_LOST and SPLINE_LOST travel as exception messages rather than as distinct
            // exception types.
            if (options.Face == null) throw new InvalidOperationException("FACE_LOST");

            Stopwatch stopwatch = Stopwatch.StartNew();
            var result = new WaveLouverResult();

            Face workingFace = options.Face;
            // Reading Area forces an access to the face geometry; any exception there is reported
            // as FACE_LOST before the transaction starts, rather than surfacing midway through
            // generation.
            try { _ = workingFace.Area; } catch { throw new InvalidOperationException("FACE_LOST"); }

            // Copies the option list, so the later world-to-local replacement never alters the
            // caller's list. In spline mode the copy is replaced by curves read fresh from the
            // element ids, and the run fails with SPLINE_LOST if none resolve.
            List<Curve> splines = new List<Curve>(options.Splines);
            if (options.IsSplineMode)
            {
                splines = ResolveSplines(doc, options.SplineElementIds);
                if (!splines.Any())
                    throw new InvalidOperationException("SPLINE_LOST");
            }

            // Copied for the same reason; ComputeWaveFactor only uses attractors through distances
            // to sampled points, so they must be in the same space as those points.
            var attractors = new List<XYZ>(options.Attractors);

            // ── Normalise geometry into face-local space ─────────────────────────
            // When the face carries a host transform, attractor and spline input
            // is brought into the face's local frame with the inverse transform so
            // every operation runs in the same space as the face geometry.
            Transform faceTransform = options.FaceTransform ?? Transform.Identity;
            // A null FaceTransform becomes identity and skips this block. The inverse applied here
            // pairs with CommitDirectShape, which applies FaceTransform to every finished solid to
            // return it to world space.
            if (!faceTransform.IsIdentity)
            {
                Transform inv = faceTransform.Inverse;

                // Transform attractors: world -> local
                var localAttractors = new List<XYZ>();
                foreach (XYZ a in attractors) localAttractors.Add(inv.OfPoint(a));
                attractors = localAttractors;

                // Transform splines: world -> local
                if (splines.Any())
                {
                    var localSplines = new List<Curve>();
                    foreach (Curve curve in splines)
                        localSplines.Add(curve.CreateTransformed(inv));
                    splines = localSplines;
                }
            }

            // Suppress Revit warnings about deleting DirectShape family geometry
            // BELVIVEL DirectShapes are independent elements; deleting them does not affect host families
            using var tx = new Transaction(doc, "FenbeVel: Wave Louver Sync");
            // The preprocessor is attached before Start, so it covers the Smart Sync deletions and
            // the deletion of empty shapes in CommitDirectShape within this transaction.
            var failureOptions = tx.GetFailureHandlingOptions();
            failureOptions.SetFailuresPreprocessor(new DCQDeleteWarningSuppressor());
            tx.SetFailureHandlingOptions(failureOptions);
            tx.Start();
            try
            {
                EnsureWaveLouverParameter(doc);
                doc.Regenerate();

                // Smart Sync: clean up existing louvers before regeneration
                if (options.IsSmartSync && !string.IsNullOrEmpty(options.StableReference))
                {
                    // Old fins are deleted inside the same transaction that creates the new ones,
                    // so an exception before Commit leaves neither the deletion nor the creation
                    // committed. The removed count is recorded before any new shape exists.
                    List<ElementId> existingToDelete = GetExistingLouverIds(doc, options.StableReference);
                    result.ExistingRemovedCount = existingToDelete.Count;
                    if (existingToDelete.Count > 0)
                    {
                        doc.Delete(existingToDelete);
                    }
                }

                GenerateLouvers(doc, workingFace, splines, attractors, options, result, reportProgress);

                // Commit happens only after every strip has been processed, and the stopwatch
                // stops afterwards, so Elapsed includes commit time.
                tx.Commit();

                stopwatch.Stop();
                result.Elapsed = stopwatch.Elapsed;

                return result;
            }
            catch
            {
                throw;
            }
        }

        private static string GetFaceDataId(string stableRef)
        {
            // Builds the per-face tag stored both in ApplicationDataId and in the shared
            // parameter; for example, reference "12" becomes "AQB_WL_FACE_12", while a null or
            // empty reference yields an empty string.
            return !string.IsNullOrEmpty(stableRef) ? "AQB_WL_FACE_" + stableRef : string.Empty;
        }

        /// <summary>
        /// Sets up the strip frame once per face, then steps currentU across the strip extent and
        /// hands each position to ProcessSingleStrip. Planar faces get a rotated orthonormal frame,
        /// a clip solid and edge loops for hit tests. Curved faces get a CurvedSurfaceFrame whose
        /// layout extents replace the rotated bounds. ProcessedCount is written at the end.
        /// </summary>
        private static void GenerateLouvers(
            Document doc, Face face, List<Curve> splines, List<XYZ> attractors,
            WaveLouverExecuteOptions options, WaveLouverResult result, Action<double, string> reportProgress)
        {
            // The UV box only seeds the rotated bounds. For planar faces BuildPlanarContext
            // overwrites them from tessellated edge points when any exist; for curved faces they
            // are replaced by the frame's layout extents.
            BoundingBoxUV bbox = face.GetBoundingBox();
            double minU = bbox.Min.U;
            double maxU = bbox.Max.U;
            double minV = bbox.Min.V;
            double maxV = bbox.Max.V;

            bool isPlanar = face is PlanarFace;

            // Planar State Setup
            XYZ rotatedOrigin = XYZ.Zero;
            XYZ rotatedU = XYZ.Zero;
            XYZ rotatedV = XYZ.Zero;
            XYZ faceNormal = XYZ.Zero;
            double rotatedUMin = minU, rotatedUMax = maxU, rotatedVMin = minV, rotatedVMax = maxV;
            Solid clippingSolid = null;
            PlanarFace planarFace = face as PlanarFace;
            // The clip solid depends only on the face and rotation, never on
            // currentU, so it is computed once per face.
            double clipDepth = (Math.Max(options.EndBaseDepthFeet, options.BaseDepthFeet)
                + options.AmplitudeFeet + 2.0) * 2.0;

            // clipDepth example: base depth 0.5, end base 0.2 and amplitude 1 give (0.5 + 1 + 2) ·
            // 2 = 7 ft. The clip prism therefore reaches 3.5 ft to each side of the face, more
            // than base depth plus amplitude.
            if (isPlanar)
            {
                BuildPlanarContext(planarFace, options.ReferenceDirection, options.RotationRadians, options.FlipNormal,
                    clipDepth, ref rotatedOrigin, ref rotatedU, ref rotatedV, ref faceNormal,
                    ref rotatedUMin, ref rotatedUMax, ref rotatedVMin, ref rotatedVMax, ref clippingSolid);
            }

            // The edge loops of the planar face are reused by CollectPlanarHits for every strip;
            // curved faces test inclusion through IsInsideLayout instead, so the list stays empty
            // for them.
            List<CurveLoop> edgeLoops = isPlanar ? planarFace.GetEdgesAsCurveLoops().ToList() : new List<CurveLoop>();

            // Pre-computed wave invariants, shared by every strip and profile.
            double waveFreq = 1.0 / Math.Max(0.1, options.FrequencyFeet);
            double noiseFactor = options.NoiseAmount / 100.0;
            double phaseOffset = options.Phase * 2.0 * Math.PI;

            // Memo of segment shapes for Stepped Profile, filled from successful
            // strips and used as a fallback when a strip's extrusion fails.
            var steppedTemplates = new List<SteppedProfileTemplate>();

            // Curved state frame. arc-length parameterized UV mesh built once
            // per face so each strip/profile -> UV becomes an O(log N) lookup.
            // Closed-domain faces with Finish Rotation = 0 become a seamless
            // tile grid instead of a doubled strip pattern.
            CurvedSurfaceFrame curvedFrame = null;
            // Planar faces keep SpacingFeet unchanged; only seamless closed curved faces stretch
            // it below.
            double spacingEffective = options.SpacingFeet;

            if (!isPlanar)
            {
                curvedFrame = CurvedSurfaceFrame.Build(face, options.RotationRadians);
                // A null frame means degenerate bounds, a failed evaluation or zero arc length; no
                // strips are generated for the face and one error message is added to the result.
                if (curvedFrame == null)
                {
                    result.Errors.Add("WaveLouver: unsupported curved face (cannot build arc-length frame).");
                    return;
                }
                // Layout coordinates start at 0, so strips run over [0, StripExtent] and fins over
                // [0, FinExtent], both measured in feet of surface length.
                rotatedUMin = 0; rotatedUMax = curvedFrame.StripExtent;
                rotatedVMin = 0; rotatedVMax = curvedFrame.FinExtent;

                if (curvedFrame.HorizClosed && !curvedFrame.HasRotation)
                {
                    // The spacing is rounded so that a whole number of strips fits the closed
                    // circumference. Example: DevWidth 31.4 ft with spacing 1 ft gives 31 tiles
                    // and an effective spacing of about 1.013 ft, so the last strip does not crowd
                    // the first across the seam.
                    int tileCount = Math.Max(1, (int)Math.Round(
                        curvedFrame.DevWidth / Math.Max(0.01, options.SpacingFeet)));
                    spacingEffective = curvedFrame.DevWidth / tileCount;
                }
            }

            // spanU is passed down as approxLength; the 0.001 floor keeps later divisions by it
            // finite.
            double spanU = Math.Max(0.001, rotatedUMax - rotatedUMin);
            double spacing = Math.Max(0.0001, spacingEffective);
            // Caps the strip count at 10000 by widening the spacing. Example: a 50 ft span at
            // 0.001 ft spacing would need 50000 strips, so spacing becomes 0.005 ft.
            int estimatedTotal = (int)Math.Ceiling((rotatedUMax - rotatedUMin) / spacing);
            if (estimatedTotal > 10000) { estimatedTotal = 10000; spacing = (rotatedUMax - rotatedUMin) / 10000.0; }
            // The count is at least 1, so the progress percentages in ProcessSingleStrip never
            // divide by zero, even for a zero-width span.
            estimatedTotal = Math.Max(1, estimatedTotal);

            // Reports 0% with the estimated strip count before any geometry is built.
            reportProgress?.Invoke(0, $"Preparing {estimatedTotal} louver path(s)...");

            // Pairs each custom-profile spline with the chord between its endpoints and its
            // largest sampled distance from that chord; ComputeWaveFactor divides by this
            // deviation to scale the profile into 0..1.
            var splineProfiles = new List<(Curve Spline, Line ProfileLine, double MaxDeviation)>();
            if (options.Mode == "Custom Profile (Spline)")
            {
                foreach (Curve spline in splines)
                {
                    if (spline == null) continue;
                    XYZ p0 = spline.GetEndPoint(0);
                    XYZ p1 = spline.GetEndPoint(1);
                    // Splines whose ends lie closer than 0.005 ft have no usable chord and are
                    // ignored, so a closed spline never contributes a profile.
                    if (p0.DistanceTo(p1) < 0.005) continue;

                    Line pLine = Line.CreateBound(p0, p1);
                    // Eleven samples at normalised parameters 0, 0.1 … 1.0 estimate the peak
                    // deviation; the 0.0001 starting value keeps a straight spline from giving a
                    // zero divisor.
                    double maxDev = 0.0001;
                    for (int i = 0; i <= 10; i++)
                    {
                        double dev = pLine.Distance(spline.Evaluate(i / 10.0, true));
                        if (dev > maxDev) maxDev = dev;
                    }
                    splineProfiles.Add((spline, pLine, maxDev));
                }
            }

            int processed = 0;

            // Loop on rotated U span (planar) or per arc-length strip (curved).
            // For closed horizontal axes (cylinder / sphere) with Finish
            // Rotation = 0, subtract half a strip spacing from the upper bound
            // so the seam does not double-stamp the first strip at the
            // U-closure line.
            double effectiveMaxU = (!isPlanar && curvedFrame.HorizClosed && !curvedFrame.HasRotation)
                ? rotatedUMax - (spacing * 0.5)
                : rotatedUMax + spacing * 0.1;
            // An open extent gets a tenth of a spacing past its end, so accumulated floating error
            // does not drop a strip landing exactly on rotatedUMax. In the 31-tile seam example
            // the bound is 31.4 − 0.51 ≈ 30.89, so the last strip is index 30. The short-circuit
            // on isPlanar keeps curvedFrame from being read when it is null.
            for (double currentU = rotatedUMin; currentU <= effectiveMaxU; currentU += spacing)
            {
                ProcessSingleStrip(doc, face, splines, splineProfiles, attractors, options, result, reportProgress, edgeLoops,
                    planarFace, isPlanar, curvedFrame, clippingSolid, rotatedOrigin, rotatedU, rotatedV, faceNormal,
                    rotatedUMin, rotatedUMax, rotatedVMin, rotatedVMax, currentU, estimatedTotal, spanU,
                    waveFreq, noiseFactor, phaseOffset, steppedTemplates,
                    ref processed);
            }

            // processed counts every visited strip, including strips that found no inside range;
            // the number of created shapes is SuccessCount.
            result.ProcessedCount = processed;
        }

        /// <summary>
        /// Picks a base axis from referenceDirection, rotates it about the face normal, measures
        /// the face's extent in the rotated frame and builds the clip prism, returning all of this
        /// through ref arguments. clippingSolid stays null if the extrusion throws, which makes
        /// ProcessSingleStrip build each inside range separately.
        /// </summary>
        private static void BuildPlanarContext(PlanarFace planarFace, string referenceDirection, double rotationRadians, bool flipNormal,
            double clipDepth, ref XYZ rotatedOrigin, ref XYZ rotatedU, ref XYZ rotatedV, ref XYZ faceNormal,
            ref double rotatedUMin, ref double rotatedUMax, ref double rotatedVMin, ref double rotatedVMax, ref Solid clippingSolid)
        {
            rotatedOrigin = planarFace.Origin;

            faceNormal = planarFace.FaceNormal.Normalize();
            // The default base axis is the face YVector; an unrecognised referenceDirection keeps
            // it.
            XYZ origU_axis = planarFace.YVector.Normalize();
            XYZ origV_axis = XYZ.BasisZ;

            switch (referenceDirection)
            {
                case "Face U":
                    origU_axis = planarFace.XVector.Normalize();
                    break;
                case "World Horizontal":
                    // normal × Z is a horizontal direction lying in the face; on a horizontal face
                    // it is near zero and the default axis is kept.
                    XYZ horiz = faceNormal.CrossProduct(origV_axis);
                    if (horiz.GetLength() > 0.000001) origU_axis = horiz.Normalize();
                    break;
                case "World Vertical":
                    // World Z projected into the face plane; on a vertical face this is Z itself,
                    // while a horizontal face gives zero and keeps the default.
                    XYZ currV = origV_axis - (faceNormal.DotProduct(origV_axis) * faceNormal);
                    if (currV.GetLength() > 0.000001) origU_axis = currV.Normalize();
                    break;
            }

            // The rotated base axis becomes the fin direction V, and U = V × normal is the
            // strip-stepping direction, so U, V and the normal form an orthonormal frame. OfVector
            // ignores the rotation point, so only the angle matters here.
            Transform rotT = Transform.CreateRotationAtPoint(faceNormal, rotationRadians, rotatedOrigin);
            rotatedV = rotT.OfVector(origU_axis).Normalize();
            rotatedU = rotatedV.CrossProduct(faceNormal).Normalize();

            var loops = planarFace.GetEdgesAsCurveLoops();
            var points = new List<XYZ>();
            foreach (CurveLoop cl in loops)
            {
                // Tessellated edge points give the face's extent in the rotated frame, measured
                // from the face origin; these bounds drive the strip loop and the Global Reference
                // depth range.
                foreach (Curve c in cl) points.AddRange(c.Tessellate());
            }

            if (points.Count > 0)
            {
                XYZ origin = rotatedOrigin;
                XYZ axisU = rotatedU;
                XYZ axisV = rotatedV;
                rotatedUMin = points.Min(p => (p - origin).DotProduct(axisU));
                rotatedUMax = points.Max(p => (p - origin).DotProduct(axisU));
                rotatedVMin = points.Min(p => (p - origin).DotProduct(axisV));
                rotatedVMax = points.Max(p => (p - origin).DotProduct(axisV));
            }

            try
            {
                // Shifting back by half the depth and extruding forward by the full depth makes
                // the prism span −clipDepth/2 to +clipDepth/2 about the face plane, so it encloses
                // fins on either side whichever way FlipNormal points.
                XYZ extrudeDir = flipNormal ? -faceNormal : faceNormal;
                Transform clipShift = Transform.CreateTranslation(-extrudeDir * (clipDepth * 0.5));
                // After reordering and rewinding, the largest loop is the outer boundary and the
                // others are openings, so the later intersect trims fins to the face outline and
                // cuts them away over its holes.
                var localLoops = NormalizePlanarFaceLoops(loops, rotatedOrigin, rotatedU, rotatedV, extrudeDir);
                var shiftedLoops = localLoops.Select(loop => CurveLoop.CreateViaTransform(loop, clipShift)).ToList();
                clippingSolid = GeometryCreationUtilities.CreateExtrusionGeometry(
                    shiftedLoops,
                    extrudeDir,
                    clipDepth);
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("WaveLouver: Failed to build clipping solid", ex);
            }
        }

        /// <summary>
        /// Handles one strip at currentU: finds where the strip line lies inside the face, merges
        /// the crossings into ranges, builds geometry per range and reports progress. processed is
        /// incremented exactly once per call whether or not geometry was built, so it doubles as
        /// the strip index used for hashing.
        /// </summary>
        private static void ProcessSingleStrip(Document doc, Face face, List<Curve> splines, List<(Curve Spline, Line ProfileLine, double MaxDeviation)> splineProfiles, List<XYZ> attractors,
            WaveLouverExecuteOptions options, WaveLouverResult result, Action<double, string> reportProgress, List<CurveLoop> edgeLoops,
            PlanarFace planarFace, bool isPlanar, CurvedSurfaceFrame curvedFrame, Solid clippingSolid, XYZ rotatedOrigin, XYZ rotatedU, XYZ rotatedV, XYZ faceNormal,
            double rotatedUMin, double rotatedUMax, double rotatedVMin, double rotatedVMax, double currentU, int totalExpected, double approxLength,
            double waveFreq, double noiseFactor, double phaseOffset, List<SteppedProfileTemplate> steppedTemplates,
            ref int processed)
        {
            // Captured before the increment, so the first strip has index 0; BuildSteppedSolid and
            // the default mode's random phase hash it.
            int stripIndex = processed;
            List<double> hits = new List<double>();
            double sampleStep = 0.0;

            if (isPlanar)
            {
                hits = CollectPlanarHits(edgeLoops, rotatedOrigin, rotatedU, rotatedV, currentU);
                // A strip through a vertex or along an edge can report fewer than two crossings.
                // It then probes just either side and borrows the side with more crossings,
                // preferring the minus side on a tie, while geometry still uses the strip's own
                // currentU.
                if (hits.Count < 2)
                {
                    // Realign tiny gaps/endpoints by probing near the strip, but never output a line at the wall boundary.
                    double nudge = Math.Max(0.00001, Math.Min(options.SpacingFeet, options.ThicknessFeet) * 0.05);
                    // Nudge example: spacing 0.5 ft and thickness 0.1 ft give 0.1 · 0.05 = 0.005
                    // ft.
                    List<double> probeMinus = CollectPlanarHits(edgeLoops, rotatedOrigin, rotatedU, rotatedV, currentU - nudge);
                    List<double> probePlus = CollectPlanarHits(edgeLoops, rotatedOrigin, rotatedU, rotatedV, currentU + nudge);
                    if (probeMinus.Count >= 2 || probePlus.Count >= 2)
                    {
                        hits = probeMinus.Count >= probePlus.Count ? probeMinus : probePlus;
                    }
                }
            }
            else
            {
                // Curved strips have no edge intersection here, so V is sampled on a grid and each
                // inside sample becomes a hit. The step is 1% of the V extent clamped to 0.01..0.1
                // ft; a 5 ft extent gives 0.05 ft (101 samples) and a 20 ft extent gives 0.1 ft.
                sampleStep = Math.Min(0.1, (rotatedVMax - rotatedVMin) / 100.0);
                if (sampleStep < 0.01) sampleStep = 0.01;
                for (double currentV = rotatedVMin; currentV <= rotatedVMax + (sampleStep * 0.1); currentV += sampleStep)
                {
                    // The last sample is pulled back onto rotatedVMax and the loop then stops, so
                    // the far boundary is always tested exactly once.
                    if (currentV > rotatedVMax) currentV = rotatedVMax;
                    if (curvedFrame.IsInsideLayout(face, currentU, currentV))
                    {
                        hits.Add(currentV);
                    }
                    if (currentV >= rotatedVMax) break;
                }
            }

            // Fewer than two hits means no span; the strip still counts as processed, but no
            // progress is reported for it.
            if (hits.Count < 2)
            {
                processed++;
                return;
            }

            // Sort the crossings and merge near-duplicates.
            List<double> mergedHits = MergeCloseValues(hits, tolerance: 0.001);

            // Planar strips pair consecutive crossings into spans that are checked at their
            // midpoints; curved strips group the inside samples into runs, using sampleStep as the
            // expected gap. mergedHits cannot be empty here, because at least two hits went into
            // the merge.
            List<(double Start, double End)> validRanges = GetValidRanges(face, isPlanar, rotatedOrigin, rotatedU, rotatedV, currentU, mergedHits, sampleStep);

            // For planar host faces, preserve the continuous wall profile across planar holes.
            // Build one continuous signed profile for the absolute host limits and let the
            // boolean clipping remove the overlap precisely afterward.
            List<(double Start, double End)> rangesToProcess = validRanges;
            // Example: crossings at 0, 2, 3 and 6 ft around a window give the single span 0..6 ft,
            // so the fin's depth taper runs across the window instead of restarting on each side.
            // Without a clip solid each inside range is built separately.
            if (isPlanar && clippingSolid != null)
            {
                rangesToProcess = new List<(double Start, double End)>
                {
                    (mergedHits.First(), mergedHits.Last())
                };
            }

            foreach (var range in rangesToProcess)
            {
                double rangeStart = range.Start;
                double rangeEnd = range.End;

                BuildRangeGeometry(doc, face, splines, splineProfiles, attractors, options, result, isPlanar, curvedFrame, clippingSolid,
                    rotatedOrigin, rotatedU, rotatedV, faceNormal, rotatedUMin, rotatedUMax, rotatedVMin, rotatedVMax,
                    currentU, rangeStart, rangeEnd, approxLength, waveFreq, noiseFactor, phaseOffset, steppedTemplates,
                    stripIndex);
            }

            processed++;
            // Progress fires about every 5% of the estimate; for example, 200 strips report every
            // 10. The loop can visit one more strip than estimated (a 10 ft span at 1 ft spacing
            // estimates 10 and visits 11), so the count and percent are capped.
            int reportInterval = Math.Max(1, totalExpected / 20);
            if (processed % reportInterval == 0 || processed >= totalExpected)
            {
                int pCount = Math.Min(processed, totalExpected);
                double percent = Math.Min(100, (pCount * 100.0) / totalExpected);
                reportProgress?.Invoke(percent, $"Generating louver {pCount}/{totalExpected}...");
            }
        }

        /// <summary>
        /// Casts an unbound line through the strip position along V and records every intersection
        /// with every edge curve as a V coordinate relative to the face origin. The list is
        /// unsorted and may repeat shared vertices; the caller sorts and merges it.
        /// </summary>
        private static List<double> CollectPlanarHits(List<CurveLoop> edgeLoops, XYZ rotatedOrigin, XYZ rotatedU, XYZ rotatedV, double currentU)
        {
            List<double> hits = new List<double>();
            Line probeLine = Line.CreateUnbound(rotatedOrigin + (rotatedU * currentU), rotatedV);

            foreach (CurveLoop loop in edgeLoops)
            {
                foreach (Curve c in loop)
                {
                    IList<XYZ> intersections = AQRevitCompat.IntersectPoints(probeLine, c);
                    foreach (XYZ xyz in intersections)
                    {
                        hits.Add((xyz - rotatedOrigin).DotProduct(rotatedV));
                    }
                }
            }
            return hits;
        }

        /// <summary>
        /// Planar case: each consecutive pair of crossings longer than 0.01 ft is kept only if its
        /// midpoint projects inside the face, which also excludes holes. Curved case: samples are
        /// split wherever two neighbours are further apart than the gap threshold, and runs of 0.01
        /// ft or less are dropped.
        /// </summary>
        private static List<(double Start, double End)> GetValidRanges(Face face, bool isPlanar, XYZ rotatedOrigin, XYZ rotatedU, XYZ rotatedV, double currentU, List<double> mergedHits, double sampleStep)
        {
            var validRanges = new List<(double, double)>();
            if (isPlanar)
            {
                for (int i = 0; i < mergedHits.Count - 1; i++)
                {
                    double vS = mergedHits[i];
                    double vE = mergedHits[i + 1];
                    if (vE - vS > 0.01 && IsPlanarSegmentInside(face, rotatedOrigin, rotatedU, rotatedV, currentU, vS, vE))
                    {
                        validRanges.Add((vS, vE));
                    }
                }
            }
            else
            {
                // Example: sampleStep 0.05 gives a threshold of 0.075 ft, so neighbouring samples
                // stay in one run, while a single rejected sample (a 0.1 ft jump) starts a new
                // run.
                double gapThreshold = Math.Max(MIN_PROTRUSION_FEET, sampleStep * 1.5);
                double startV = mergedHits[0];
                double endV = mergedHits[0];

                for (int i = 1; i < mergedHits.Count; i++)
                {
                    if (mergedHits[i] - endV > gapThreshold)
                    {
                        if (endV - startV > 0.01)
                            validRanges.Add((startV, endV));
                        startV = mergedHits[i];
                    }
                    endV = mergedHits[i];
                }
                if (endV - startV > 0.01)
                    validRanges.Add((startV, endV));
            }
            return validRanges;
        }

        /// <summary>
        /// Turns one V range into at most one shape. Stepped mode extrudes a staircase solid on
        /// planar faces only; the other modes sample section loops for a loft. CommitDirectShape
        /// creates the element only when there is something to commit.
        /// </summary>
        private static void BuildRangeGeometry(Document doc, Face face, List<Curve> splines, List<(Curve Spline, Line ProfileLine, double MaxDeviation)> splineProfiles, List<XYZ> attractors,
            WaveLouverExecuteOptions options, WaveLouverResult result, bool isPlanar, CurvedSurfaceFrame curvedFrame, Solid clippingSolid, XYZ rotatedOrigin, XYZ rotatedU, XYZ rotatedV, XYZ faceNormal,
            double rotatedUMin, double rotatedUMax, double rotatedVMin, double rotatedVMax, double currentU,
            double rangeStart, double rangeEnd, double approxLength,
            double waveFreq, double noiseFactor, double phaseOffset, List<SteppedProfileTemplate> steppedTemplates,
            int stripIndex)
        {
            bool isGlobalReference = options.DepthMode == "Global Reference";

            double geomVStart = rangeStart;
            double geomVEnd = rangeEnd;

            if (isPlanar)
            {
                // Expand planar ranges slightly to handle planar steps and non-planar segments out of plane!
                double expand = Math.Max(0.15, options.ThicknessFeet * 1.5);
                // Example: thickness 0.05 ft gives an expansion of 0.15 ft at each end, so the fin
                // overruns the face edge and the clip intersect trims it back to the exact
                // outline. Curved ranges are neither expanded nor clipped.
                geomVStart -= expand;
                geomVEnd += expand;
            }

            List<CurveLoop> profiles = new List<CurveLoop>();
            Solid steppedSolid = null;

            if (options.IsSteppedProfile)
            {
                if (!isPlanar)
                {
                    // Stepped outlines are straight planar extrusions, so curved ranges are
                    // counted as skipped and produce nothing.
                    result.SkippedCount++;
                    return;
                }

                steppedSolid = BuildSteppedSolid(currentU, geomVStart, geomVEnd, rotatedOrigin, rotatedU, rotatedV, faceNormal,
                    rotatedUMin, rotatedUMax, rotatedVMin, rotatedVMax, approxLength,
                    waveFreq, options, splines, splineProfiles, attractors, noiseFactor, phaseOffset,
                    steppedTemplates, stripIndex, result);
                // Null means no segments were produced or every extrusion attempt failed;
                // BuildSteppedSolid has already recorded any failure.
                if (steppedSolid == null)
                    return;
            }
            else
            {
                profiles = BuildProfiles(face, splines, splineProfiles, attractors, options, isPlanar, curvedFrame, rotatedOrigin, rotatedU, rotatedV, faceNormal,
                    rotatedUMin, rotatedUMax, rotatedVMin, rotatedVMax, currentU, geomVStart, geomVEnd, approxLength,
                    waveFreq, noiseFactor, phaseOffset, isGlobalReference, stripIndex);
            }

            // A loft needs at least two sections, so a range that yielded zero or one loop is
            // dropped without an error.
            bool shouldCommit = (options.IsSteppedProfile && steppedSolid != null)
                || (!options.IsSteppedProfile && profiles.Count > 1);

            if (shouldCommit)
            {
                CommitDirectShape(doc, options, result, isPlanar, clippingSolid, profiles, steppedSolid);
            }
        }

        /// <summary>
        /// Walks the range in segments of randomised length and gives each segment a constant depth
        /// from the wave sampled at its centre. The resulting staircase outline is extruded
        /// ThicknessFeet along U. A successful outline is cached as a template; if extrusion
        /// throws, a cached template stretched over this range is tried, then a plain rectangle.
        /// </summary>
        private static Solid BuildSteppedSolid(double currentU, double rangeStart, double rangeEnd, XYZ rotatedOrigin, XYZ rotatedU, XYZ rotatedV, XYZ faceNormal,
            double rotatedUMin, double rotatedUMax, double rotatedVMin, double rotatedVMax, double approxLength,
            double waveFreq, WaveLouverExecuteOptions options, List<Curve> splines, List<(Curve Spline, Line ProfileLine, double MaxDeviation)> splineProfiles, List<XYZ> attractors,
            double noiseFactor, double phaseOffset, List<SteppedProfileTemplate> steppedTemplates, int stripIndex, WaveLouverResult result)
        {
            // Segment lengths centre on the wavelength, floored at 0.05 ft.
            double targetLength = Math.Max(0.050, options.FrequencyFeet);
            double cursor = rangeStart;
            int stepIndex = 0;
            int guard = 0;
            var segments = new List<(double Start, double End, double Depth)>();

            double profileMin = options.DepthMode == "Global Reference" ? rotatedVMin : rangeStart;
            double profileMax = options.DepthMode == "Global Reference" ? rotatedVMax : rangeEnd;

            // guard caps the walk at 2000 segments; a range that needs more stops early, and
            // BuildSteppedProfilePoints then stretches the last depth to rangeEnd.
            while (cursor < rangeEnd - 0.0001 && guard < 2000)
            {
                guard++;
                // The hash of strip and step indices gives a repeatable value in [0,1]; offsetting
                // the seed gives this stream values that differ from other Hash2D uses with the
                // same indices and seed.
                double segmentRand = Hash2D(stripIndex, stepIndex, options.RandomSeed + 7919);
                double variance = 0.25 + (0.55 * noiseFactor);
                // The length factor is 1 ± variance, where variance grows from 0.25 to 0.8 as
                // noise goes from 0 to 100%, floored at 0.35. Example: target 1 ft, noise 0, hash
                // 0.9 gives 1 + 0.8 · 0.25 = 1.2 ft; noise 100 with hash 0 would give 0.2, raised
                // to 0.35 ft.
                double segmentLength = 1.0 + (segmentRand * 2.0 - 1.0) * variance;
                segmentLength = targetLength * Math.Max(0.35, segmentLength);

                double segmentStart = cursor;
                // The final segment is cut at rangeEnd, and the loop breaks once a segment reaches
                // it.
                double segmentEnd = Math.Min(rangeEnd, segmentStart + segmentLength);
                double segmentCenter = (segmentStart + segmentEnd) * 0.5;
                // Global Reference measures position across the whole face V extent; otherwise it
                // measures across this range, so each fin tapers on its own.
                double normalizedCenter = (segmentCenter - profileMin) / Math.Max(0.001, profileMax - profileMin);

                double waveFactor = ComputeWaveFactor(rotatedOrigin + (rotatedU * currentU) + (rotatedV * segmentCenter), currentU, segmentCenter, attractors, splines, splineProfiles, options, waveFreq, noiseFactor, phaseOffset, normalizedCenter, true,
                    rotatedUMin, rotatedUMax, approxLength, stripIndex);

                // Depth blends from EndBaseDepthFeet at the ends to BaseDepthFeet plus
                // amplitude·wave at the middle, weighted by sin(π·position). Example: end 0.1,
                // base 0.3, amplitude 0.5 and wave 0.6 at the centre give 0.1 + 0.2 + 0.3 = 0.6
                // ft, while position 0 gives 0.1 ft.
                double edgeFalloff = Math.Sin(normalizedCenter * Math.PI);
                double depth = options.EndBaseDepthFeet +
                    ((options.BaseDepthFeet - options.EndBaseDepthFeet) * edgeFalloff) +
                    (options.AmplitudeFeet * waveFactor * edgeFalloff);
                depth = Math.Max(MIN_PROTRUSION_FEET, depth);

                segments.Add((segmentStart, segmentEnd, depth));
                if (segmentEnd >= rangeEnd) break;

                cursor = segmentEnd;
                stepIndex++;
            }

            if (!segments.Any()) return null;

            try
            {
                XYZ normal = options.FlipNormal ? -faceNormal : faceNormal;
                // The origin is moved back half the thickness along U and the outline is extruded
                // the full thickness along U, so the fin is centred on the strip line.
                XYZ profileOrigin = rotatedOrigin + (rotatedU * (currentU - options.ThicknessFeet / 2.0));

                var points = BuildSteppedProfilePoints(profileOrigin, rotatedV, normal, rangeStart, rangeEnd, segments);

                CurveLoop baseLoop = CreateClosedLoop(points);
                Solid normalSolid = GeometryCreationUtilities.CreateExtrusionGeometry(
                    new List<CurveLoop> { baseLoop },
                    rotatedU,
                    options.ThicknessFeet,
                    new SolidOptions(options.MaterialId, ElementId.InvalidElementId));

                // Only outlines that extruded successfully are cached.
                CacheSteppedTemplate(steppedTemplates, segments, rangeStart, rangeEnd);
                return normalSolid;
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("WaveLouver: stepped profile extrusion failed", ex);
                try
                {
                    // First fallback: reuse a hashed choice of an earlier strip's shape, its
                    // fractional segments stretched over this range.
                    var templateSegments = BuildTemplateSegments(steppedTemplates, rangeStart, rangeEnd, stripIndex, options.RandomSeed);
                    if (templateSegments.Any())
                    {
                        XYZ normalFallback = options.FlipNormal ? -faceNormal : faceNormal;
                        XYZ profileFallbackOrigin = rotatedOrigin + (rotatedU * (currentU - options.ThicknessFeet / 2.0));
                        var fallbackProfile = CreateClosedLoop(
                            BuildSteppedProfilePoints(
                                profileFallbackOrigin,
                                rotatedV,
                                normalFallback,
                                rangeStart,
                                rangeEnd,
                                templateSegments));

                        return GeometryCreationUtilities.CreateExtrusionGeometry(
                            new List<CurveLoop> { fallbackProfile },
                            rotatedU,
                            options.ThicknessFeet,
                            new SolidOptions(options.MaterialId, ElementId.InvalidElementId));
                    }

                    // Second fallback: a plain rectangle spanning the range at the largest segment
                    // depth, so the strip still gets a fin of the right extent.
                    XYZ n = options.FlipNormal ? -faceNormal : faceNormal;
                    XYZ profileOrigin = rotatedOrigin + (rotatedU * (currentU - options.ThicknessFeet / 2.0));
                    double r = Math.Max(MIN_PROTRUSION_FEET, segments.Max(x => x.Depth));
                    var loops = new List<CurveLoop>
                    {
                        CreateClosedLoop(new List<XYZ>
                        {
                            profileOrigin + (rotatedV * rangeStart),
                            profileOrigin + (rotatedV * rangeStart) + n * r,
                            profileOrigin + (rotatedV * rangeEnd) + n * r,
                            profileOrigin + (rotatedV * rangeEnd),
                        })
                    };
                    return GeometryCreationUtilities.CreateExtrusionGeometry(
                        loops,
                        rotatedU,
                        options.ThicknessFeet,
                        new SolidOptions(options.MaterialId, ElementId.InvalidElementId));
                }
                catch (Exception exFallback)
                {
                    AQLogger.ErrorSilent("WaveLouver: stepped profile fallback extrusion failed", exFallback);
                    // The strip counts as an error only when both fallbacks fail; the first
                    // extrusion failure is only logged.
                    result.ErrorCount++;
                    result.Errors.Add(exFallback.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// Samples the range at vStep intervals and builds, at each sample, a rectangular section
        /// ThicknessFeet wide along the local strip direction and depth tall along the normal.
        /// CommitDirectShape lofts these loops in list order, so their count, order and orientation
        /// define the fin.
        /// </summary>
        private static List<CurveLoop> BuildProfiles(Face face, List<Curve> splines, List<(Curve Spline, Line ProfileLine, double MaxDeviation)> splineProfiles, List<XYZ> attractors,
            WaveLouverExecuteOptions options, bool isPlanar, CurvedSurfaceFrame curvedFrame, XYZ rotatedOrigin, XYZ rotatedU, XYZ rotatedV, XYZ faceNormal,
            double rotatedUMin, double rotatedUMax, double rotatedVMin, double rotatedVMax, double currentU,
            double rangeStart, double rangeEnd, double approxLength,
            double waveFreq, double noiseFactor, double phaseOffset, bool isGlobalReference, int stripIndex)
        {
            // The step is 1/30 of the range, kept between 0.05 and 0.25 ft. Modes whose name
            // contains Attractor, including the spline attractor modes, also limit it to a twelfth
            // of the wavelength, floored at 0.02 ft. Example: a 3 ft range gives 0.1 ft, about
            // 0.083 ft in an attractor mode with a 1 ft wavelength, and a 12 ft range is capped at
            // 0.25 ft.
            double vStep = Math.Max(0.05, (rangeEnd - rangeStart) / 30.0);
            if (options.Mode.Contains("Attractor"))
            {
                // Adaptive step for attractors to smooth out bumps
                double attractorStep = Math.Max(0.020, options.FrequencyFeet / 12.0);
                vStep = Math.Min(vStep, attractorStep);
            }
            if (vStep > 0.25) vStep = 0.25;

            var profiles = new List<CurveLoop>();
            int loopCounter = 0;

            // Inclusive range to close the profile boundary
            for (double currentV = rangeStart; currentV <= rangeEnd; currentV += vStep)
            {
                loopCounter++;
                // At the 0.02 ft minimum step, the 5000-sample limit covers about 100 ft of range.
                if (loopCounter > 5000) break;

                XYZ pt;
                XYZ normalAtPoint;
                XYZ rotatedUAtPoint;

                if (isPlanar)
                {
                    // On a planar face every section shares the same normal and thickness
                    // direction; only the point moves.
                    pt = rotatedOrigin + (rotatedU * currentU) + (rotatedV * currentV);
                    normalAtPoint = faceNormal;
                    rotatedUAtPoint = rotatedU;
                }
                else
                {
                    // Curved-surface profile sampling. The arc-length frame gives
                    // a UV point, then ComputeDerivatives provides an exact
                    // surface normal at that point.
                    UV uv = curvedFrame.UVAt(currentU, currentV);
                    // ComputeDerivatives supplies the surface point as Origin, the parameter
                    // tangents as BasisX and BasisY, and the normal as BasisZ. Samples with a zero
                    // normal or tangent are skipped rather than producing a collapsed loop.
                    Transform deriv = face.ComputeDerivatives(uv);
                    pt = deriv.Origin;

                    XYZ nRaw = deriv.BasisZ;
                    if (nRaw == null || nRaw.IsZeroLength()) continue;
                    normalAtPoint = nRaw.Normalize();

                    // Horizontal axis tangent = whichever of BasisX/BasisY
                    // lies along the horizontal axis, projected against the
                    // normal and rotated by the Finish Rotation angle.
                    XYZ hTangentRaw = curvedFrame.HorizIsParamU ? deriv.BasisX : deriv.BasisY;
                    if (hTangentRaw == null || hTangentRaw.IsZeroLength()) continue;
                    // Removing the normal component makes the thickness direction tangent to the
                    // surface, so the section rectangle stands square on it.
                    XYZ hProj = hTangentRaw - hTangentRaw.DotProduct(normalAtPoint) * normalAtPoint;
                    if (hProj.IsZeroLength()) continue;
                    XYZ hDir = hProj.Normalize();

                    if (curvedFrame.HasRotation)
                    {
                        // The perpendicular tangent (orthogonal to hDir, in plane)
                        // is the other of BasisX/BasisY projected the same way.
                        XYZ vTangentRaw = curvedFrame.HorizIsParamU ? deriv.BasisY : deriv.BasisX;
                        if (vTangentRaw == null || vTangentRaw.IsZeroLength()) continue;
                        XYZ vProj = vTangentRaw - vTangentRaw.DotProduct(normalAtPoint) * normalAtPoint;
                        if (vProj.IsZeroLength()) continue;
                        // vDir completes the tangent frame for the rotation below; for example, θ
                        // = 90° gives cos 0 and sin 1, so the thickness direction becomes −vDir.
                        XYZ vDir = vProj.Normalize();
                        // Rotate hDir around normalAtPoint by theta.
                        rotatedUAtPoint = hDir * curvedFrame.CosT - vDir * curvedFrame.SinT;
                        if (rotatedUAtPoint.IsZeroLength()) continue;
                        rotatedUAtPoint = rotatedUAtPoint.Normalize();
                    }
                    else
                    {
                        rotatedUAtPoint = hDir;
                    }
                }

                // Flipping the normal makes both the sections and the loft grow into the opposite
                // side of the face.
                if (options.FlipNormal) normalAtPoint = -normalAtPoint;

                // normPos is 0 at the start of the depth reference and 1 at its end: the whole
                // face V extent in Global Reference mode, otherwise this range, which is expanded
                // on planar faces.
                double refMin = isGlobalReference ? rotatedVMin : rangeStart;
                double refMax = isGlobalReference ? rotatedVMax : rangeEnd;
                double normPos = (currentV - refMin) / Math.Max(0.001, refMax - refMin);

                double waveFactor = ComputeWaveFactor(pt, currentU, currentV, attractors, splines, splineProfiles, options, waveFreq, noiseFactor, phaseOffset, normPos, isPlanar,
                    rotatedUMin, rotatedUMax, approxLength, stripIndex);

                // Blends an extra deterministic sine pattern into modes that lack their own noise,
                // weighted by NoiseAmount/100. Example: NoiseAmount 30 gives 0.7·wave + 0.3·noise;
                // both lie in 0..1, so the blend does too.
                if (options.NoiseAmount > 0.001 && options.Mode != "Random (Noise)" && options.Mode != "Custom Profile (Spline)")
                {
                    double noiseVal = (Math.Sin(currentU * 150.0 + currentV * 250.0 + options.RandomSeed) + 1.0) / 2.0;
                    waveFactor = waveFactor * (1.0 - (options.NoiseAmount / 100.0)) + noiseVal * (options.NoiseAmount / 100.0);
                }

                // Same depth formula and minimum clamp as the stepped segments, evaluated per
                // section instead of per segment.
                double edgeFalloff = Math.Sin(normPos * Math.PI);
                double currentDepth = options.EndBaseDepthFeet + ((options.BaseDepthFeet - options.EndBaseDepthFeet) * edgeFalloff)
                    + (options.AmplitudeFeet * waveFactor * edgeFalloff);
                currentDepth = Math.Max(MIN_PROTRUSION_FEET, currentDepth);

                // Build individual profile loop rectangle
                // Thickness along the U direction
                XYZ p1 = pt - (rotatedUAtPoint * (options.ThicknessFeet / 2.0));
                XYZ p2 = pt + (rotatedUAtPoint * (options.ThicknessFeet / 2.0));
                XYZ p3 = p2 + (normalAtPoint * currentDepth);
                XYZ p4 = p1 + (normalAtPoint * currentDepth);

                // Every section uses the same corner order p1→p2→p3→p4, which keeps the loft
                // sections consistently oriented.
                var lineLoop = new CurveLoop();
                lineLoop.Append(Line.CreateBound(p1, p2));
                lineLoop.Append(Line.CreateBound(p2, p3));
                lineLoop.Append(Line.CreateBound(p3, p4));
                lineLoop.Append(Line.CreateBound(p4, p1));

                profiles.Add(lineLoop);
                // Stops after the sample that reaches rangeEnd; when the steps overshoot it
                // instead, the last section can lie up to one step short of rangeEnd.
                if (currentV >= rangeEnd) break;
            }

            return profiles;
        }

        /// <summary>
        /// Creates one Generic Model DirectShape and tags it, then builds the solid: the given
        /// stepped solid, or a loft through the sections. Planar solids are clipped to the face,
        /// and the result is moved to world space and stored. A shape left without volume is
        /// deleted again; exceptions are counted on the result and the partly made shape is
        /// deleted.
        /// </summary>
        private static void CommitDirectShape(Document doc, WaveLouverExecuteOptions options, WaveLouverResult result,
            bool isPlanar, Solid clippingSolid, List<CurveLoop> profiles, Solid steppedSolid)
        {
            DirectShape ds = null;
            try
            {
                ds = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
                ds.ApplicationId = DirectShapeAppId;
                // This tag is what GetExistingLouverIds matches on the next Smart Sync run.
                ds.ApplicationDataId = GetFaceDataId(options.StableReference);

                Solid solid = options.IsSteppedProfile
                    ? steppedSolid
                    : GeometryCreationUtilities.CreateLoftGeometry(
                        profiles,
                        new SolidOptions(options.MaterialId, ElementId.InvalidElementId));

                // Example: a fin lying entirely over a window intersects the clip to nothing or
                // near nothing, so solid becomes null and the empty shape is deleted below instead
                // of being stored.
                if (solid != null && clippingSolid != null && isPlanar)
                {
                    // The clip solid and the loft are both in the face-local frame,
                    // so they are intersected directly.
                    try
                    {
                        Solid intersect = BooleanOperationsUtils.ExecuteBooleanOperation(solid, clippingSolid, BooleanOperationsType.Intersect);
                        if (intersect != null)
                        {
                            // Validate volume was actually preserved to catch silent topology failures
                            solid = (intersect.Volume > 0.000001) ? intersect : null;
                        }
                    }
                    catch (Exception ex)
                    {
                        AQLogger.ErrorSilent("WaveLouver: Boolean intersect failed", ex);
                        solid = null;
                    }
                }

                if (solid != null && solid.Volume > 0.000001)
                {
                    // Face-local -> world transform when the face carries one.
                    Transform faceTransform = options.FaceTransform ?? Transform.Identity;
                    // Clipping and the volume test run before this step, in the same local frame
                    // as the face loops; only the finished solid is moved to world space.
                    if (!faceTransform.IsIdentity)
                        solid = SolidUtils.CreateTransformed(solid, faceTransform);

                    ds.SetShape(new List<GeometryObject> { solid });

                    // Set parameter for filtering + management
                    Parameter p = ds.LookupParameter(SpParamName);
                    // The parameter is filled only when LookupParameter finds it; a missing
                    // parameter does not stop the shape from counting as a success.
                    p?.Set(GetFaceDataId(options.StableReference));

                    result.SuccessCount++;
                }
                else if (ds != null)
                {
                    // A shape deleted for lacking volume counts neither as a success nor as an
                    // error.
                    try { doc.Delete(ds.Id); } catch (Exception exDelete) { AQLogger.ErrorSilent("WaveLouver: directShape cleanup failed", exDelete); }
                }
            }
            catch (Exception ex)
            {
                result.ErrorCount++;
                result.Errors.Add(ex.Message);
                AQLogger.ErrorSilent("WaveLouver: element generation failed", ex);
                if (ds != null) { try { doc.Delete(ds.Id); } catch { } }
            }
        }

        // ==================================================================
        //  WAVE MATH ENGINE
        // ==================================================================

        internal static double ComputeWaveFactor(
            XYZ origin, double currentU, double currentV, List<XYZ> attractors, List<Curve> splines,
            List<(Curve Spline, Line ProfileLine, double MaxDeviation)> splineProfiles,
            WaveLouverExecuteOptions options, double waveFreq, double noiseFactor, double phaseOffset,
            double normalizedV, bool isPlanar, double rotatedUMin, double rotatedUMax, double approxLength, int resultSeed)
        {
            // ── Attractor (Sin): multi-attractor wave ────────────────────
            if (options.Mode == "Attractor (Sin)")
            {
                // Attractor (Sin): each attractor contributes (cos(2π·d·f) + 1)/2, which is 1 at
                // the attractor and at every whole wavelength from it and 0 halfway between.
                // Contributions are averaged, and no attractors gives 0. Example: wavelength 2 ft
                // at d = 1 ft gives cos(π) = −1, so 0. Every mode returns a factor in 0..1 that
                // scales AmplitudeFeet.
                double combinedFactor = 0.0;
                foreach (XYZ attractor in attractors)
                {
                    double distAttr = origin.DistanceTo(attractor);
                    // wave curve: traveling wave shape
                    double wave = (Math.Cos(distAttr * waveFreq * Math.PI * 2.0) + 1.0) / 2.0;
                    // magnitude = 1.0 normally; with falloff: wavelength-scaled dome
                    double magnitude = options.UseFalloff
                        ? ComputeCleanFalloff(distAttr, options.FrequencyFeet, options.FalloffWaves)
                        : 1.0;
                    wave *= magnitude;
                    combinedFactor += wave;
                }
                return Math.Min(1.0, combinedFactor / Math.Max(1, attractors.Count));
            }
            // Example: wavelength 4 ft with attractors at 1 ft and 0.5 ft gives arches 0.75 and 1
            // − 4·0.125² = 0.9375, so the point takes 0.9375.
            if (options.Mode == "Attractor (Parabol)")
            {
                // UNION (max) of arch domes — more than one dome is allowed and
                // they may overlap; each point takes the highest dome.
                double best = 0.0;
                foreach (XYZ attractor in attractors)
                {
                    double distAttr = origin.DistanceTo(attractor);
                    double arch = ComputeParabolaArch(distAttr, options.FrequencyFeet);
                    if (options.UseFalloff)
                        arch *= ComputeCleanFalloff(distAttr, options.FrequencyFeet, options.FalloffWaves);
                    if (arch > best) best = arch;
                }
                return Math.Max(0.0, Math.Min(1.0, best));
            }

            // ── Random (Noise): 2D pseudorandom coherent noise ───────────
            if (options.Mode == "Random (Noise)")
            {
                // Calculate arc-length coordinate on the face so noise scale matches visually in Feet
                double arcLength = isPlanar
                    ? currentU
                    : (currentU - rotatedUMin) * (approxLength / Math.Max(0.001, rotatedUMax - rotatedUMin));

                // Add phase offset/shift along U direction
                double noiseV = currentV + (arcLength * (options.Phase * 2.0));

                // arcLength is currentU for planar faces; for curved faces, approxLength arrives
                // as spanU, so the rescaling reduces to currentU − rotatedUMin. Phase shears the
                // pattern: each foot along U shifts V by 2·Phase feet.
                double noiseVal = GetValueNoise(arcLength, noiseV, options.RandomSeed, waveFreq);

                if (options.NoiseAmount > 0.1)
                {
                    // A second layer at 7.1× the coordinates and 5× the frequency, seeded one
                    // higher, adds fine detail weighted by 0.4·noiseFactor; NoiseAmount 50 mixes
                    // in 20%.
                    double noiseHigh = GetValueNoise(arcLength * 7.1, noiseV * 7.1, options.RandomSeed + 1, waveFreq * 5.0);
                    noiseVal = noiseVal * (1.0 - noiseFactor * 0.4) + noiseHigh * (noiseFactor * 0.4);
                }
                return Math.Min(1.0, Math.Max(0.0, noiseVal));
            }

            // normalizedV is used directly as the spline's normalised parameter, so the spline
            // from start to end maps onto the depth reference from start to end. The factor is the
            // point's distance from the chord divided by the peak deviation, and no spline gives
            // 0.
            if (options.Mode == "Custom Profile (Spline)")
            {
                // UNION (max), never additive overlap: two curves crossing each
                // other are still ONE raised surface, and the factor stays <= 1.
                double best = 0.0;
                foreach (var sp in splineProfiles)
                {
                    var spline = sp.Spline;
                    var pLine = sp.ProfileLine;

                    // Calculate deviation from spline at current V normalized position
                    XYZ ptOnSpline = spline.Evaluate(normalizedV, true);
                    // Distance to the straight chord between the spline ends
                    double distToSpline = pLine.Distance(ptOnSpline);

                    double wave = Math.Min(1.0, distToSpline / sp.MaxDeviation);
                    if (wave > best) best = wave;
                }
                return best;
            }

            // Distances are measured in the face-local frame to the point found by projecting the
            // sample onto each spline; a null projection skips that spline.
            if (options.Mode == "Spline Attractor (Sin)" || options.Mode == "Spline Attractor (Parabol)")
            {
                bool isParabol = options.Mode == "Spline Attractor (Parabol)";

                // UNION (max) of every spline-attractor wave — never additive.
                // Each attractor is its own factor in [0..1]; taking the max keeps
                // overlapping or crossing splines from stacking above 1.
                double combined = 0.0;
                foreach (Curve spline in splines)
                {
                    IntersectionResult res = spline.Project(origin);
                    if (res != null)
                    {
                        double distSpline = res.XYZPoint.DistanceTo(origin);
                        double wave = isParabol
                            ? ComputeParabolaArch(distSpline, options.FrequencyFeet)
                            : (Math.Cos(distSpline * waveFreq * Math.PI * 2.0) + 1.0) / 2.0;
                        // magnitude = 1.0 normally; with falloff: wavelength-scaled dome
                        double magnitude = options.UseFalloff
                            ? ComputeCleanFalloff(distSpline, options.FrequencyFeet, options.FalloffWaves)
                            : 1.0;
                        wave *= magnitude;

                        // The fade multiplies by sin(π·t), where t is the projected parameter's
                        // position along the spline, so the wave falls to 0 at both spline ends
                        // and is untouched at the middle parameter.
                        if (options.UseSplineFade)
                        {
                            double startP = spline.GetEndParameter(0);
                            double endP = spline.GetEndParameter(1);
                            double paramNorm = (res.Parameter - startP) / Math.Max(0.0001, endP - startP);
                            paramNorm = Math.Max(0.0, Math.Min(1.0, paramNorm));
                            wave *= Math.Sin(paramNorm * Math.PI);
                        }
                        wave = Math.Max(0.0, Math.Min(1.0, wave));
                        if (wave > combined) combined = wave;
                    }
                }
                return combined;
            }

            // Default mode (U-axis container/panel sin)
            double phase = options.IsPhaseRandom
                ? Hash2D(resultSeed, 0, options.RandomSeed) * 2.0 * Math.PI
                : currentU * waveFreq * phaseOffset;

            // Default mode is a sine along V with wavelength 1/waveFreq. Random phase gives one
            // hashed angle per strip; otherwise the phase grows with currentU, sliding successive
            // strips. Example: wavelength 2 ft, phase 0 and V = 0.5 ft give sin(π/2), so factor 1.
            // With random phase or noise, RandomSeed % 100 adds a radian offset shared by every
            // strip.
            double waveResult = currentV * waveFreq * 2.0 * Math.PI + phase;

            if (options.IsPhaseRandom || options.NoiseAmount > 0.001)
            {
                double noiseShift = options.RandomSeed % 100;
                waveResult += noiseShift;
            }

            return (Math.Sin(waveResult) + 1.0) / 2.0;
        }

        /// <summary>
        /// Merges consecutive face-boundary crossings that fall within the
        /// tolerance. A circular seam or an edge that grazes a scan line can
        /// report the same boundary twice, and treating that double-count as
        /// an extra hit corrupts which segments count as "inside".
        /// </summary>
        internal static List<double> MergeCloseValues(IEnumerable<double> values, double tolerance)
        {
            // Works on a sorted copy, averaging each value within tolerance of the last kept value
            // into it, so the kept value drifts and a run can absorb several values. Example with
            // tolerance 0.001: 0, 0.0008, 0.0016 → 0.0004, then 0.0016 is 0.0012 away and kept,
            // giving [0.0004, 0.0016]. Empty input gives an empty list.
            var sorted = values.OrderBy(v => v).ToList();
            var merged = new List<double>();
            foreach (double v in sorted)
            {
                if (merged.Count == 0) { merged.Add(v); continue; }
                if (Math.Abs(v - merged[merged.Count - 1]) <= tolerance)
                {
                    merged[merged.Count - 1] = (merged[merged.Count - 1] + v) * 0.5;
                }
                else
                {
                    merged.Add(v);
                }
            }
            return merged;
        }

        private static bool IsPlanarSegmentInside(Face face, XYZ origin, XYZ dirU, XYZ dirV, double currentU, double vStart, double vEnd)
        {
            // Only the span's midpoint is tested: it is projected onto the face and its UV checked
            // with IsInside, and a null projection counts as outside.
            double vMid = (vStart + vEnd) / 2.0;
            XYZ ptMid = origin + (dirU * currentU) + (dirV * vMid);
            IntersectionResult resMid = face.Project(ptMid);
            return resMid != null && face.IsInside(resMid.UVPoint);
        }

        /// <summary>
        /// Smooth falloff dome centred on the attractor.
        ///   radius = wavelength * (max(1, falloffWaves) - 0.5)
        ///   u = distance / radius, shape = 1 - u*u*(3 - 2u)
        ///   - 1.0 at d=0, zero at d>=radius
        /// </summary>
        internal static double ComputeCleanFalloff(double distance, double wavelengthFeet, double falloffWaves)
        {
            // Example: wavelength 2 ft and falloffWaves 3 give a radius of 5 ft; at 2.5 ft, u =
            // 0.5 and the value is 1 − 0.25·2 = 0.5. falloffWaves below 1 is treated as 1, giving
            // a radius of half a wavelength.
            double radius = Math.Max(0.001, wavelengthFeet * (Math.Max(1.0, falloffWaves) - 0.5));
            if (distance >= radius) return 0.0;

            double u = Math.Max(0.0, Math.Min(1.0, distance / radius));
            return 1.0 - (u * u * (3.0 - 2.0 * u));
        }

        /// <summary>
        /// Single-period parable:
        ///   - peak =  1 at centre (fully extruded),
        ///   - zero at distance = ±wavelength/2.
        /// Negative values are clamped to zero — parable without fade.
        /// </summary>
        internal static double ComputeParabolaArch(double distance, double wavelengthFeet)
        {
            // The arch repeats every wavelength. With wavelength 4 ft, distances 0 and 4 ft give
            // 1, 1 ft gives 1 − 4·0.0625 = 0.75, and 2 ft gives 0. Math.Round rounds halves to
            // even, but at exactly half a cycle either neighbouring apex gives |d| = 0.5 and the
            // same 0.
            double cycles = distance / Math.Max(0.0001, wavelengthFeet);
            double d = cycles - Math.Round(cycles); // signed distance to nearest apex in cycles (-0.5..0.5]
            double raw = 1.0 - (4.0 * d * d);       // 1 at apex, 0 at ±0.5 cycles
            if (raw <= 0.0) return 0.0;
            return raw;
        }

        /// <summary>
        /// Orders planar face loops (largest first) without touching Revit's
        /// native loop topology. Face curves are already ordered; only winding
        /// is corrected here.
        /// </summary>
        private static List<CurveLoop> NormalizePlanarFaceLoops(
            IEnumerable<CurveLoop> loops,
            XYZ origin,
            XYZ axisU,
            XYZ axisV,
            XYZ extrusionDir)
        {
            // Loops are ranked by absolute signed area in the face's rotated frame;
            // OrderByDescending is stable, so equal areas keep their input order.
            var rawLoops = loops.Select(loop => new
            {
                Loop = loop,
                // Signed area is needed only for robust outer-vs-hole selection.
                SignedArea = ComputeSignedArea(loop, origin, axisU, axisV)
            }).ToList();

            var ordered = rawLoops.OrderByDescending(x => Math.Abs(x.SignedArea)).ToList();

            var normalized = new List<CurveLoop>();
            for (int i = 0; i < ordered.Count; i++)
            {
                CurveLoop loop = ordered[i].Loop;
                bool isOuter = i == 0;
                // IsCounterclockwise is judged against the extrusion direction, so afterwards the
                // outer loop runs counterclockwise and every inner loop clockwise about it,
                // whichever way FlipNormal set that direction.
                bool isCcwForExtrusion = loop.IsCounterclockwise(extrusionDir);

                // The largest loop must become the outer boundary. Inner loops
                // must have the opposite winding, or Revit will fill them instead
                // of modelling the part of the wall face that remains.
                if (isOuter) { normalized.Add(isCcwForExtrusion ? loop : ReverseLoop(loop)); }
                else { normalized.Add(isCcwForExtrusion ? ReverseLoop(loop) : loop); }
            }
            return normalized;
        }

        /// <summary>
        /// Shoelace signed area measured from the face origin.
        /// A positive value is anticlockwise, negative is clockwise.
        /// </summary>
        private static double ComputeSignedArea(CurveLoop loop, XYZ origin, XYZ axisU, XYZ axisV)
        {
            // Tessellated curves are chained, dropping each later curve's first point because it
            // repeats the previous curve's end; the modulo index supplies the closing edge.
            // Example: (0,0), (1,0), (1,1), (0,1) in (U,V) sums 0 + 1 + 1 + 0 = 2, giving area 1.
            // Fewer than three points gives 0.
            List<XYZ> pts = new List<XYZ>();
            foreach (Curve curve in loop)
            {
                IList<XYZ> tess = curve.Tessellate();
                if (tess == null || tess.Count == 0) continue;
                if (pts.Count == 0) pts.AddRange(tess);
                else pts.AddRange(tess.Skip(1)); // avoid duplicating shared joints
            }
            if (pts.Count < 3) return 0.0;

            double area = 0.0;
            for (int i = 0; i < pts.Count; i++)
            {
                XYZ a = pts[i];
                XYZ b = pts[(i + 1) % pts.Count];
                double au = (a - origin).DotProduct(axisU);
                double av = (a - origin).DotProduct(axisV);
                double bu = (b - origin).DotProduct(axisU);
                double bv = (b - origin).DotProduct(axisV);
                area += au * bv - bu * av;
            }
            return area * 0.5;
        }

        /// <summary>
        /// Reversing every curve and also their order keeps the loop connected end to start while
        /// flipping its direction.
        /// </summary>
        private static CurveLoop ReverseLoop(CurveLoop loop)
        {
            var reversed = loop.Select(curve => curve.CreateReversed()).Reverse().ToList();
            var result = new CurveLoop();
            foreach (Curve curve in reversed) result.Append(curve);
            return result;
        }

        /// <summary>
        /// Builds a closed loop of lines through the given points, dropping
        /// near-duplicate points and degenerate segments.
        /// </summary>
        private static CurveLoop CreateClosedLoop(List<XYZ> points)
        {
            // Consecutive points within 0.0005 ft are collapsed first, then a last point repeating
            // the first is dropped, and finally each point is joined to the next with the last
            // wrapping to the first. BuildSteppedProfilePoints usually emits the top point at
            // rangeEnd twice; the first pass removes the copy.
            const double pointTol = 0.0005;
            const double segmentTol = 0.0005;

            var cleaned = new List<XYZ>();
            foreach (XYZ point in points)
            {
                if (cleaned.Count == 0 || cleaned[cleaned.Count - 1].DistanceTo(point) > pointTol)
                    cleaned.Add(point);
            }

            // Remove accidental repeated endpoint. CurveLoop.Append refuses a line
            // whose start and end are the same point, which can happen when the scan
            // finds the face entry/exit at the same tiny parameter after noise.
            if (cleaned.Count > 1 && cleaned[0].DistanceTo(cleaned[cleaned.Count - 1]) <= pointTol)
                cleaned.RemoveAt(cleaned.Count - 1);

            var loop = new CurveLoop();
            for (int i = 0; i < cleaned.Count; i++)
            {
                XYZ a = cleaned[i];
                XYZ b = cleaned[(i + 1) % cleaned.Count];
                if (a.DistanceTo(b) > segmentTol)
                    loop.Append(Line.CreateBound(a, b));
            }
            return loop;
        }

        private static List<XYZ> BuildSteppedProfilePoints(
            XYZ profileOrigin,
            XYZ rotatedV,
            XYZ normal,
            double rangeStart,
            double rangeEnd,
            List<(double Start, double End, double Depth)> segments)
        {
            // Traces a staircase outline in the plane of V and the normal. It rises from the base
            // at rangeStart, runs along each segment at its depth with a riser where the next
            // depth differs by more than 0.0015 ft, then drops to the base at rangeEnd. Example:
            // (0,1,0.2) and (1,2,0.5) give (0,0), (0,0.2), (1,0.2), (1,0.5), (2,0.5), (2,0.5),
            // (2,0). Both callers pass at least one segment.
            var points = new List<XYZ>
            {
                profileOrigin + (rotatedV * rangeStart),
                profileOrigin + (rotatedV * rangeStart) + (normal * (segments.Count > 0 ? segments[0].Depth : MIN_PROTRUSION_FEET))
            };

            for (int i = 0; i < segments.Count; i++)
            {
                var segment = segments[i];
                points.Add(profileOrigin + (rotatedV * segment.End) + (normal * segment.Depth));

                if (i < segments.Count - 1)
                {
                    double nextDepth = segments[i + 1].Depth;
                    if (Math.Abs(segment.Depth - nextDepth) > 0.0015)
                    {
                        points.Add(profileOrigin + (rotatedV * segment.End) + (normal * nextDepth));
                    }
                }
            }

            points.Add(profileOrigin + (rotatedV * rangeEnd) + (normal * segments[segments.Count - 1].Depth));
            points.Add(profileOrigin + (rotatedV * rangeEnd));

            return points;
        }

        private static void CacheSteppedTemplate(List<SteppedProfileTemplate> steppedTemplates, List<(double Start, double End, double Depth)> segments, double rangeStart, double rangeEnd)
        {
            // Example: range 2..6 ft with a segment at 2..3 ft stores 0..0.25.
            double rangeLength = Math.Max(0.0001, rangeEnd - rangeStart);
            var template = new SteppedProfileTemplate();
            foreach (var seg in segments)
            {
                double relStart = (seg.Start - rangeStart) / rangeLength;
                double relEnd = (seg.End - rangeStart) / rangeLength;
                template.Segments.Add((relStart, relEnd, seg.Depth));
            }
            steppedTemplates.Add(template);
            // At most 20 templates are kept; adding a 21st drops the oldest.
            if (steppedTemplates.Count > 20) steppedTemplates.RemoveAt(0);
        }

        private static List<(double Start, double End, double Depth)> BuildTemplateSegments(
            List<SteppedProfileTemplate> steppedTemplates,
            double rangeStart,
            double rangeEnd,
            int stripIndex,
            int randomSeed)
        {
            // An empty cache gives an empty list, which sends BuildSteppedSolid on to the
            // rectangle fallback.
            if (steppedTemplates == null || steppedTemplates.Count == 0)
                return new List<(double Start, double End, double Depth)>();

            SteppedProfileTemplate sourceTemplate;
            if (steppedTemplates.Count == 1)
            {
                sourceTemplate = steppedTemplates[0];
            }
            else
            {
                // Hash in [0,1] times the count picks a template; a hash of exactly 1 would index
                // one past the end, which the Min below prevents. The chosen fractions are then
                // stretched, so 0..0.25 on a 10..14 ft range becomes 10..11 ft.
                int tIdx = (int)(Hash2D(stripIndex, steppedTemplates.Count, randomSeed) * steppedTemplates.Count);
                sourceTemplate = steppedTemplates[Math.Min(steppedTemplates.Count - 1, tIdx)];
            }

            double rangeLength = Math.Max(0.0001, rangeEnd - rangeStart);

            return sourceTemplate.Segments
                .Select(x => (Start: rangeStart + x.RelativeStart * rangeLength, End: rangeStart + x.RelativeEnd * rangeLength, Depth: x.Depth))
                .Where(x => x.End - x.Start > 0.00001)
                .Select(x => (x.Start, x.End, x.Depth))
                .ToList();
        }

        /// <summary>
        /// Bilinear Value Noise based on (u,v) with smooth interpolation
        /// </summary>
        internal static double GetValueNoise(double u, double v, int seed, double spatialFreq)
        {
            // Scales (u, v) by the frequency, finds the lattice cell, hashes its four corners to
            // 0..1 and blends them with smoothstep weights, so the result is continuous, lies in
            // 0..1 and equals the corner value at lattice points. Example: u = 1.25 at frequency 1
            // gives x0 = 1, tx = 0.25 and sx = 0.0625·2.5 = 0.156.
            double coordX = u * spatialFreq;
            double coordY = v * spatialFreq;

            int x0 = (int)Math.Floor(coordX);
            int y0 = (int)Math.Floor(coordY);
            int x1 = x0 + 1;
            int y1 = y0 + 1;

            double tx = coordX - x0;
            double ty = coordY - y0;

            double sx = tx * tx * (3.0 - 2.0 * tx);
            double sy = ty * ty * (3.0 - 2.0 * ty);

            double n00 = Hash2D(x0, y0, seed);
            double n10 = Hash2D(x1, y0, seed);
            double n01 = Hash2D(x0, y1, seed);
            double n11 = Hash2D(x1, y1, seed);

            double ix0 = n00 * (1.0 - sx) + n10 * sx;
            double ix1 = n01 * (1.0 - sx) + n11 * sx;

            return ix0 * (1.0 - sy) + ix1 * sy;
        }

        /// <summary>
        /// Fast deterministic integer hash map to range [0.0 - 1.0]
        /// </summary>
        internal static double Hash2D(int x, int y, int seed)
        {
            // Mixes the three integers with multiplies and xor-shifts in 32-bit int arithmetic,
            // then clears the sign bit and divides by int.MaxValue, giving a value in [0,1] that
            // depends only on the inputs.
            int n = seed ^ (x * 12345678) ^ (y * 87654321);
            n = (n ^ (n >> 16)) * unchecked((int)0x85ebca6b);
            n = (n ^ (n >> 13)) * unchecked((int)0xc2b2ae35);
            n = (n ^ (n >> 16));
            return (n & 0x7FFFFFFF) / (double)0x7FFFFFFF;
        }

        /// <summary>
        /// Curved-surface state pre-computed once per <see cref="Execute"/> call.
        /// Uses an arc-length parameterization: every (s0, t0) layout coordinate
        /// maps into a developed rectangle <c>[0, devWidth] x [0, devHeight]</c>,
        /// whose inverse is a monotone lookup over two 257-sample cumulative
        /// arc-length tables built once.
        ///
        /// Why arc-length, not raw UV:
        ///   - Cylindrical face: UV domain is angular, so a wavelength in feet
        ///     does not match raw parameter distance.
        ///   - With arc-length the wave travels one F ft per pattern cell along
        ///     the actual surface, matching the user's mental model in feet.
        ///
        /// Rotation handling:
        ///   A non-zero Finish Rotation is applied on the developed rectangle,
        ///   around its centre; the layout ranges cover the rotated rectangle's
        ///   bounding box.
        /// </summary>
        internal sealed class CurvedSurfaceFrame
        {
            /// <summary>
            /// True when face parameter U runs along the horizontal layout axis; UVAt and
            /// BuildProfiles use it to map layout axes back onto face U and V.
            /// </summary>
            private readonly bool _horizIsParamU;
            private readonly double[] _hParam;   // H-axis: parameter values sorted by accumulated surface length
            private readonly double[] _hArc;     // H-axis: cumulative surface length (ft)
            private readonly double[] _vParam;   // V-axis: same structure
            private readonly double[] _vArc;
            private readonly double _cosT;       // pre-computed cos(rotationRadians), 1.0 if no rotation
            private readonly double _sinT;       // pre-computed sin(rotationRadians), 0.0 if no rotation
            private readonly double _pivH;       // developed-rect pivot for rotation (= devWidth / 2)
            private readonly double _pivV;       // developed-rect pivot for rotation (= devHeight / 2)
            private readonly double _sMin;       // minimum of rotated developed-rect corners around pivot (H)
            private readonly double _tMin;       // minimum of rotated developed-rect corners around pivot (V)

            public double DevWidth { get; }      // surface arc length along H-axis (ft)
            public double DevHeight { get; }     // surface arc length along V-axis (ft)
            public double StripExtent { get; }   // s0 range needed in rotated frame
            public double FinExtent { get; }     // t0 range needed in rotated frame
            public bool HorizIsParamU => _horizIsParamU;
            public bool HorizClosed { get; }     // H-axis closes on itself? (cylinder, sphere)
            public bool HasRotation { get; }
            public double CosT => _cosT;
            public double SinT => _sinT;

            private CurvedSurfaceFrame(bool horizIsParamU,
                double[] hParam, double[] hArc,
                double[] vParam, double[] vArc,
                bool horizClosed, double rotationRadians)
            {
                _horizIsParamU = horizIsParamU;
                _hParam = hParam;
                _hArc = hArc;
                _vParam = vParam;
                _vArc = vArc;
                // The last cumulative value of each table is the total surface length along that
                // axis, measured on the mid-line of the other parameter.
                DevWidth = hArc[hArc.Length - 1];
                DevHeight = vArc[vArc.Length - 1];
                HorizClosed = horizClosed;
                // Rotations within 1e-9 radians count as none; only that case enables the
                // closed-face tiling and seam bound in GenerateLouvers.
                HasRotation = Math.Abs(rotationRadians) > 1e-9;
                _cosT = Math.Cos(rotationRadians);
                _sinT = Math.Sin(rotationRadians);
                _pivH = DevWidth * 0.5;
                _pivV = DevHeight * 0.5;

                if (!HasRotation)
                {
                    // With no rotation these minima cancel the pivot, so LayoutToDev maps (s0, t0)
                    // straight to (s0, t0).
                    _sMin = -_pivH;
                    _tMin = -_pivV;
                    StripExtent = DevWidth;
                    FinExtent = DevHeight;
                }
                else
                {
                    // Rotate the corners of the developed rectangle around its
                    // center and record their bounding box. The driver loops use
                    // these as new strip and fin ranges; the extra area outside
                    // the rotated rect is rejected by IsInsideLayout.
                    double minX = double.MaxValue, maxX = double.MinValue;
                    double minY = double.MaxValue, maxY = double.MinValue;
                    double[,] corners = new[,]
                    {
                        { 0.0, 0.0 },
                        { DevWidth, 0.0 },
                        { DevWidth, DevHeight },
                        { 0.0, DevHeight },
                    };
                    // Example: a 4 × 2 ft rectangle rotated 90° has corners (±2, ±1) about the
                    // pivot, which map to (∓1, ±2); StripExtent becomes 2, FinExtent 4, _sMin −1
                    // and _tMin −2.
                    for (int ci = 0; ci < 4; ci++)
                    {
                        double px = corners[ci, 0] - _pivH;
                        double py = corners[ci, 1] - _pivV;
                        double nx = px * _cosT - py * _sinT;
                        double ny = px * _sinT + py * _cosT;
                        if (nx < minX) minX = nx;
                        if (nx > maxX) maxX = nx;
                        if (ny < minY) minY = ny;
                        if (ny > maxY) maxY = ny;
                    }
                    _sMin = minX;
                    _tMin = minY;
                    StripExtent = maxX - minX;
                    FinExtent = maxY - minY;
                }
            }

            /// <summary>
            /// Returns null for a null face, a failing or null bounding box, a UV extent under
            /// 1e-9, a failed derivative evaluation, a failed sample or an axis with zero arc
            /// length. GenerateLouvers reports null as an unsupported curved face.
            /// </summary>
            public static CurvedSurfaceFrame Build(Face face, double rotationRadians)
            {
                if (face == null) return null;
                BoundingBoxUV bbox;
                try { bbox = face.GetBoundingBox(); }
                catch { return null; }
                if (bbox == null) return null;

                double uMin = bbox.Min.U, uMax = bbox.Max.U;
                double vMin = bbox.Min.V, vMax = bbox.Max.V;
                if (uMax - uMin < 1e-9 || vMax - vMin < 1e-9) return null;

                // Pick which UV axis is horizontal by sampling the derivatives at
                // the bbox mid-point: the axis whose basis lies more in the
                // horizontal plane is the horizontal one.

                bool horizIsParamU;
                try
                {
                    Transform d = face.ComputeDerivatives(new UV((uMin + uMax) * 0.5, (vMin + vMax) * 0.5));
                    XYZ bx = d.BasisX, by = d.BasisY;
                    double horizDotX = bx.IsZeroLength() ? 0.0 : Math.Abs(bx.Normalize().DotProduct(XYZ.BasisZ));
                    double horizDotY = by.IsZeroLength() ? 0.0 : Math.Abs(by.Normalize().DotProduct(XYZ.BasisZ));
                    // The parameter whose tangent has the smaller vertical component is taken as
                    // horizontal, with U winning a tie. On a vertical cylinder, for example, the
                    // circumferential tangent has dot 0 with Z and the axial tangent dot 1.
                    horizIsParamU = horizDotX <= horizDotY;
                }
                catch { return null; }

                double midU = (uMin + uMax) * 0.5;
                double midV = (vMin + vMax) * 0.5;

                double[] hP, hA, vP, vA;
                if (horizIsParamU)
                {
                    // Each axis is sampled at 257 parameter values along the middle of the other
                    // parameter, so the arc-length tables describe that mid-line only.
                    var hs = SampleArc(face, uMin, uMax, midV, /*alongU*/ true,  256);
                    hP = hs.Item1; hA = hs.Item2;
                    var vs = SampleArc(face, vMin, vMax, midU, /*alongU*/ false, 256);
                    vP = vs.Item1; vA = vs.Item2;
                }
                else
                {
                    var hs = SampleArc(face, vMin, vMax, midU, /*alongU*/ false, 256);
                    hP = hs.Item1; hA = hs.Item2;
                    var vs = SampleArc(face, uMin, uMax, midV, /*alongU*/ true,  256);
                    vP = vs.Item1; vA = vs.Item2;
                }

                if (hP == null || vP == null) return null;
                if (hA[hA.Length - 1] < 1e-9 || vA[vA.Length - 1] < 1e-9) return null;

                // Closed-axis detection: the horizontal axis is closed when its
                // start and end evaluate to the same point (e.g. a full cylinder).
                bool horizClosed = false;
                try
                {
                    double probeV = (vP[0] + vP[vP.Length - 1]) * 0.5;
                    UV probeStart = horizIsParamU ? new UV(hP[0], probeV) : new UV(probeV, hP[0]);
                    UV probeEnd   = horizIsParamU ? new UV(hP[hP.Length - 1], probeV)
                                                  : new UV(probeV, hP[hP.Length - 1]);
                    XYZ ps = face.Evaluate(probeStart);
                    XYZ pe = face.Evaluate(probeEnd);
                    if (ps != null && pe != null)
                    {
                        // The closure tolerance is at least 0.001 ft or 1/10000 of the horizontal
                        // length; a 31.4 ft circumference gives 0.00314 ft.
                        horizClosed = ps.DistanceTo(pe) < Math.Max(1e-3, hA[hA.Length - 1] * 1e-4);
                    }
                }
                catch { /* keep horizClosed = false on any degenerate evaluation */ }

                return new CurvedSurfaceFrame(horizIsParamU, hP, hA, vP, vA, horizClosed, rotationRadians);
            }

            /// <summary>
            /// Converts a layout coordinate (s0, t0) into a UV point on the face,
            /// going through arc-length parameterization so frequency and shape
            /// stay consistent in feet on every curved face geometry.
            /// </summary>
            public UV UVAt(double s0, double t0)
            {
                // Rotates the layout point into the developed rectangle, then inverts each
                // arc-length table separately to get face parameters; developed coordinates beyond
                // a table clamp to its end parameter.
                var (rx, ry) = LayoutToDev(s0, t0);

                double hParam = Invert(_hArc, _hParam, rx);
                double vParam = Invert(_vArc, _vParam, ry);

                return _horizIsParamU ? new UV(hParam, vParam) : new UV(vParam, hParam);
            }

            /// <summary>
            /// Combined boolean test: developed-rect bounds plus a UV.IsInside
            /// evaluation. The bounds reject runs first because it is far cheaper
            /// than <c>IsInside</c> on a complex face.
            /// </summary>
            public bool IsInsideLayout(Face face, double s0, double t0)
            {
                // Points more than 1e-6 ft outside the developed rectangle are rejected without
                // touching the face, and any exception from IsInside counts as outside.
                var (rx, ry) = LayoutToDev(s0, t0);
                if (rx < -1e-6 || rx > DevWidth + 1e-6
                    || ry < -1e-6 || ry > DevHeight + 1e-6)
                {
                    return false;
                }
                try { return face.IsInside(UVAt(s0, t0)); }
                catch { return false; }
            }

            // ──────────────────── helpers ────────────────────

            /// <summary>
            /// Maps a layout coordinate to the developed rectangle, rotating
            /// around the rectangle's pivot (identity when there is no rotation).
            /// </summary>
            private (double, double) LayoutToDev(double s0, double t0)
            {
                // Inverse of the constructor's corner rotation: layout coordinates are offset by
                // the rotated minima, then turned by −θ about the pivot. With θ = 0, hAbs = s0 −
                // DevWidth/2, so the result is (s0, t0).
                double hAbs = _sMin + s0;
                double vAbs = _tMin + t0;
                return (_pivH + hAbs * _cosT + vAbs * _sinT, _pivV - hAbs * _sinT + vAbs * _cosT);
            }

            /// <summary>
            /// Cumulative chord length between n+1 evenly spaced samples approximates arc length,
            /// and the last parameter is set to pMax exactly so rounding cannot shorten the range.
            /// Any failed or null evaluation makes both arrays null, which Build treats as failure.
            /// </summary>
            private static Tuple<double[], double[]> SampleArc(Face face, double pMin, double pMax,
                double fixedParam, bool alongU, int n)
            {
                double[] surfParam = new double[n + 1];
                double[] surfArc = new double[n + 1];
                double step = (pMax - pMin) / n;
                XYZ prevPt = null;
                double cumLen = 0.0;
                for (int i = 0; i <= n; i++)
                {
                    double p = (i == n) ? pMax : pMin + step * i;
                    UV uvP = alongU ? new UV(p, fixedParam) : new UV(fixedParam, p);
                    XYZ pt;
                    try { pt = face.Evaluate(uvP); }
                    catch { return new Tuple<double[], double[]>(null, null); }
                    if (pt == null) return new Tuple<double[], double[]>(null, null);
                    if (prevPt != null) cumLen += prevPt.DistanceTo(pt);
                    surfParam[i] = p;
                    surfArc[i] = cumLen;
                    prevPt = pt;
                }
                return new Tuple<double[], double[]>(surfParam, surfArc);
            }

            /// <summary>
            /// Monotone inverse: maps a developed-rect coordinate back to the
            /// surface parameter by interpolating between the two nearest
            /// pre-computed sample points in the arc grid. ~8 compares for N=256.
            /// </summary>
            private static double Invert(double[] arc, double[] par, double dev)
            {
                // The binary search relies on arc never decreasing, which holds because it is a
                // running sum of distances. Example: arc [0, 1, 3], par [0, 0.5, 1], dev 2 → lo 1,
                // hi 2, t 0.5, result 0.75. Values outside the table clamp to the end parameters.
                int last = arc.Length - 1;
                if (dev <= arc[0]) return par[0];
                if (dev >= arc[last]) return par[last];
                int lo = 0, hi = last;
                while (hi - lo > 1)
                {
                    int mid = (lo + hi) >> 1;
                    if (arc[mid] <= dev) lo = mid; else hi = mid;
                }
                double span = arc[hi] - arc[lo];
                double t = span > 1e-12 ? (dev - arc[lo]) / span : 0.0;
                return par[lo] + t * (par[hi] - par[lo]);
            }
        }
    }
}

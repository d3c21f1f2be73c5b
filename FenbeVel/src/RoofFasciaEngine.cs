/*
 * Creates Revit fascia and gutter elements along the outer edges of one or more roofs, and tags
 * each one so a later run can find and replace it. ExecuteBatch copies the shared request for each
 * distinct roof id, calls Execute, and adds up the per-roof counts and messages. Execute reads the
 * roof's upward-facing planar faces and drops the edges those faces share. It sorts the remaining
 * edges into lower eaves and other edges, using the footprint's slope-defining lines or edge
 * elevation for roofs tagged as canopies and face normals for all other roofs. It also chains the
 * edges into closed loops for the perimeter totals. In Basic mode the eaves get gutters and the
 * other edges get fascia, with each run ordered end to end so one element can span several edges
 * through AddSegment.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace FenbeVel
{
    public static class RoofFasciaEngine
    {
        private const string DirectShapeAppId = "FenbeVel.32.RoofFascia";
        /// <summary>
        /// Prefix of the Mark value written onto each created fascia and gutter.
        /// GetManagedNativeTag appends the roof id, and DeleteManagedNativeElements matches that
        /// exact string when it removes earlier output.
        /// </summary>
        private const string ManagedFasciaTagPrefix = "FenbeVel.32.RoofFascia.Native";
        /// <summary>
        /// TryGetCanopyOpening accepts either of these Comments prefixes when an element id follows
        /// it, and treats the roof as a canopy.
        /// </summary>
        private const string CanopyTagPrefix = "FenbeVel.32.RoofFascia.Canopy.Opening-";
        private const string LegacyCanopyTagPrefix = "FenbeVel.35.DoorCanopy.Opening-";
        /// <summary>
        /// 2 mm is about 0.00656 ft. Two edge endpoints count as joined within this distance, and
        /// it is also the grid cell size for the endpoint keys used to find a hosted sweep's start
        /// edge.
        /// </summary>
        private static readonly double EdgeToleranceFeet = DCQUnitUtils.MmToFeet(2.0);
        /// <summary>
        /// 1 mm is about 0.00328 ft. It is the grid cell size for curve signatures, so the
        /// tessellated points of two copies of the same edge round to identical keys.
        /// </summary>
        private static readonly double SignatureToleranceFeet = DCQUnitUtils.MmToFeet(1.0);
        private const BuiltInCategory LoadedProfileCategory = BuiltInCategory.OST_ProfileFamilies;

        /// <summary>
        /// Keeps each edge together with the planar face it came from, because eave classification
        /// needs that face's normal. Curve caches the result of Edge.AsCurve.
        /// </summary>
        private sealed class RoofBoundaryEdgeCandidate
        {
            public PlanarFace Face { get; init; }
            public Edge Edge { get; init; }
            public Curve Curve { get; init; }
        }

        private sealed class PerimeterData
        {
            public List<PerimeterLoopData> Loops { get; set; } = new List<PerimeterLoopData>();
        }

        /// <summary>
        /// Curves holds a separate copy of the curves in CurveLoop. Execute sums their lengths to
        /// get the perimeter total.
        /// </summary>
        private sealed class PerimeterLoopData
        {
            public CurveLoop CurveLoop { get; set; }
            public double OrientationSign { get; set; }
            public List<Curve> Curves { get; set; } = new List<Curve>();
        }

        /// <summary>
        /// Throws on a null doc or request. A null roof id list is treated as empty, which returns
        /// a successful result with zero roofs.
        /// </summary>
        public static RoofFasciaResult ExecuteBatch(Document doc, IReadOnlyList<ElementId> roofIds, RoofFasciaRequest templateRequest)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (templateRequest == null) throw new ArgumentNullException(nameof(templateRequest));

            // Drops null and invalid ids and removes duplicates, so no roof is processed twice in
            // one batch.
            var uniqueRoofIds = (roofIds ?? Array.Empty<ElementId>())
                .Where(id => id != null && id != ElementId.InvalidElementId)
                .Distinct()
                .ToList();

            var batchResult = new RoofFasciaResult
            {
                ModeName = templateRequest.Mode.ToString(),
                RoofCount = uniqueRoofIds.Count,
            };
            var roofStopwatch = Stopwatch.StartNew();

            foreach (var roofId in uniqueRoofIds)
            {
                // Each roof gets its own copy of the template request with RoofId replaced. The
                // template itself is never changed.
                var roofRequest = CloneRequestForRoof(templateRequest, roofId);
                var roofResult = Execute(doc, roofRequest);

                batchResult.PerimeterLoopCount += roofResult.PerimeterLoopCount;
                batchResult.SegmentCount += roofResult.SegmentCount;
                batchResult.CreatedFasciaCount += roofResult.CreatedFasciaCount;
                batchResult.CreatedGutterCount += roofResult.CreatedGutterCount;
                batchResult.CreatedDirectShapeCount += roofResult.CreatedDirectShapeCount;
                batchResult.TotalPerimeterFeet += roofResult.TotalPerimeterFeet;
                batchResult.ErrorCount += roofResult.ErrorCount;

                if (roofResult.Success)
                    batchResult.SuccessRoofCount++;
                else
                    batchResult.FailedRoofCount++;

                // Falls back to "Roof <id>" when the element is not a roof or its Name is null.
                // Execute reports non-roof elements as an error.
                var roofName = doc.GetElement(roofId) is RoofBase roofElement
                    ? roofElement.Name ?? $"Roof {roofId.Value}"
                    : $"Roof {roofId.Value}";
                var resultText = roofResult.Success ? "OK" : "FAIL";
                batchResult.Messages.Add($"[{resultText}] {roofName} (Id {roofId.Value})");

                // Each roof's own messages are indented two spaces under its "[OK]" or "[FAIL]"
                // header line, for example "[OK] Main Roof (Id 12345)".
                foreach (var message in roofResult.Messages)
                    batchResult.Messages.Add("  " + message);
            }

            // Batch success depends only on the summed error count, so one failed roof makes the
            // whole batch unsuccessful.
            batchResult.Success = batchResult.ErrorCount == 0;
            batchResult.Elapsed = roofStopwatch.Elapsed;
            return batchResult;
        }

        /// <summary>
        /// Expects a non-null doc and request; ExecuteBatch checks both before calling. Errors are
        /// recorded in the result rather than thrown, and Success is true only when ErrorCount
        /// stays zero.
        /// </summary>
        public static RoofFasciaResult Execute(Document doc, RoofFasciaRequest request)
        {
            var sw = Stopwatch.StartNew();
            var result = new RoofFasciaResult
            {
                ModeName = request.Mode.ToString(),
                RoofCount = 1
            };

            if (doc.GetElement(request.RoofId) is not RoofBase roof)
            {
                result.ErrorCount++;
                result.Messages.Add("The current selection is not a valid roof.");
                return result;
            }

            // Edge extraction fails only when the roof has no usable solid or no boundary edges.
            // If loop building fails, the perimeter is empty but the edge lists are still
            // returned.
            if (!TryExtractBoundaryEdges(roof, request, out var perimeter, out var upperEdges, out var extractedLowerEdges, out var reason))
            {
                result.ErrorCount++;
                result.Messages.Add(reason);
                return result;
            }

            // These totals come from the closed loops only. If loop building failed they are zero,
            // even though Basic mode still works from the edge lists.
            result.PerimeterLoopCount = perimeter.Loops.Count;
            result.SegmentCount = perimeter.Loops.Sum(x => x.Curves.Count);
            result.TotalPerimeterFeet = perimeter.Loops.Sum(x => x.Curves.Sum(c => c?.Length ?? 0.0));

            // Basic mode works from the classified upper and lower edge lists. The other two modes
            // receive the perimeter loops.
            switch (request.Mode)
            {
                case RoofFasciaCreationMode.Basic:
                    CreateNativeFasciaGutter(doc, roof, request, upperEdges, extractedLowerEdges, result);
                    break;

                case RoofFasciaCreationMode.UseLoadedProfile:
                    CreateLoadedProfileShape(doc, request, perimeter, result);
                    break;

                case RoofFasciaCreationMode.UseDetailLineProfile:
                    CreateDetailLineProfileShape(doc, request, perimeter, result);
                    break;

                // An unrecognized mode counts as one error and adds no message.
                default:
                    result.ErrorCount++;
                    break;
            }

            result.Success = result.ErrorCount == 0;
            return result;
        }

        private static void CreateNativeFasciaGutter(Document doc, RoofBase roof, RoofFasciaRequest request, List<Edge> upperEdges, List<Edge> lowerEdges, RoofFasciaResult result)
        {
            // Deleting old elements and creating new ones all happen inside this one callback
            // passed to AQTransactionUtils.RunSuppressWarnings.
            AQTransactionUtils.RunSuppressWarnings(doc, "32.RoofFascia - Create Native Elements", () =>
            {
                // Deletion must come before creation, because new elements get the same Mark tag
                // and would otherwise be deleted along with the old ones.
                if (request.ReplaceExistingGeneratedShape)
                {
                    DeleteManagedNativeElements(doc, request.RoofId);
                }

                // Fascia is created only when it is requested, a type is chosen and at least one
                // upper edge exists. The gutter branch below follows the same three conditions for
                // lower edges.
                if (request.CreateUpperFascia && request.FasciaTypeId != ElementId.InvalidElementId && upperEdges.Count > 0)
                {
                    var fc = CreateContinuousHostedSweep(doc, roof, request, request.FasciaTypeId, upperEdges, request.RestartFasciaPerEdge, isFascia: true);
                    result.CreatedFasciaCount += fc;
                    result.Messages.Add($"Created {fc} Fascia element(s) on upper edges.");
                }

                if (request.CreateLowerGutter && request.GutterTypeId != ElementId.InvalidElementId && lowerEdges.Count > 0)
                {
                    var gc = CreateContinuousHostedSweep(doc, roof, request, request.GutterTypeId, lowerEdges, request.RestartFasciaPerEdge, isFascia: false);
                    result.CreatedGutterCount += gc;
                    result.Messages.Add($"Created {gc} Gutter element(s) on lower eaves.");
                }
            });
        }

        /// <summary>
        /// Returns the number of elements created, not the number of edges covered. For example,
        /// four edges with AddSegment throwing on the third give two elements: one spanning edges
        /// one, two and four, and a separate element for edge three.
        /// </summary>
        private static int CreateContinuousHostedSweep(Document doc, RoofBase roof, RoofFasciaRequest request, ElementId typeId, List<Edge> edges, bool restartPerEdge, bool isFascia)
        {
            int createdCount = 0;
            if (edges.Count == 0 || typeId == ElementId.InvalidElementId) return 0;

            // Ordering the edges end to end first lets AddSegment extend one element along a
            // connected run.
            var orderedEdges = OrderEdgesForHostedSweep(edges);

            // In per-edge mode each edge that has a reference gets its own element. Edges without
            // a reference are skipped, because hosted sweeps are placed from references.
            if (restartPerEdge)
            {
                foreach (var edge in orderedEdges)
                {
                    if (edge.Reference == null) continue;
                    var res = CreateSingleHostedSweep(doc, request, typeId, edge.Reference, isFascia, roof.Id);
                    if (res != null) createdCount++;
                }
            }
            else
            {
                // Edges with a null reference are dropped before chaining, so the first reference
                // may not belong to the first ordered edge.
                var edgeRefs = orderedEdges.Where(e => e.Reference != null).ToList();
                var references = edgeRefs.Select(e => e.Reference).ToList();

                if (references.Count > 0)
                {
                    var firstRef = references[0];
                    var sweep = CreateSingleHostedSweep(doc, request, typeId, firstRef, isFascia, roof.Id);
                    
                    if (sweep != null)
                    {
                        createdCount++;

                        // The remaining references are appended to the first element. The type
                        // check matches the isFascia flag, so fascia segments go only to Fascia
                        // and gutter segments only to Gutter.
                        for (int i = 1; i < references.Count; i++)
                        {
                            try
                            {
                                if (isFascia)
                                {
                                    if (sweep is Autodesk.Revit.DB.Architecture.Fascia f) f.AddSegment(references[i]);
                                }
                                else
                                {
                                    if (sweep is Autodesk.Revit.DB.Architecture.Gutter g) g.AddSegment(references[i]);
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failing segment is logged and then placed as its own element,
                                // so one bad edge does not stop the rest of the run.
                                AQLogger.ErrorSilent("RoofFascia.AddSegment", ex);
                                // Fallback if AddSegment fails for this reference
                                var fallback = CreateSingleHostedSweep(doc, request, typeId, references[i], isFascia, roof.Id);
                                if (fallback != null) createdCount++;
                            }
                        }
                    }
                    else
                    {
                        // Fallback if even the first one fails, revert to individual
                        foreach (var edge in orderedEdges)
                        {
                            if (edge.Reference == null) continue;
                            var res = CreateSingleHostedSweep(doc, request, typeId, edge.Reference, isFascia, roof.Id);
                            if (res != null) createdCount++;
                        }
                    }
                }
            }

            return createdCount;
        }

        /// <summary>
        /// Builds a greedy chain: it starts at a dangling end when one exists, then repeatedly
        /// appends the first remaining edge that touches the chain's current end. Null edges are
        /// removed, and a list of one or zero edges is returned unchanged.
        /// </summary>
        private static List<Edge> OrderEdgesForHostedSweep(List<Edge> edges)
        {
            var remaining = (edges ?? new List<Edge>())
                .Where(e => e != null)
                .ToList();

            if (remaining.Count <= 1)
            {
                return remaining;
            }

            var startEdge = FindBestStartEdgeForHostedSweep(remaining);
            var ordered = new List<Edge> { startEdge };
            remaining.Remove(startEdge);

            while (remaining.Count > 0)
            {
                // The search point is the parameter-1 end of the last appended edge's curve. A
                // candidate matches when either of its endpoints is within 2 mm of that point.
                var currentEdge = ordered[^1];
                var curve = currentEdge.AsCurve();
                var endPoint = curve.GetEndPoint(1);

                int bestIndex = -1;
                for (int i = 0; i < remaining.Count; i++)
                {
                    var nextCurve = remaining[i].AsCurve();
                    var nextStart = nextCurve.GetEndPoint(0);
                    var nextEnd = nextCurve.GetEndPoint(1);
                    if (endPoint.DistanceTo(nextStart) <= EdgeToleranceFeet || endPoint.DistanceTo(nextEnd) <= EdgeToleranceFeet)
                    {
                        bestIndex = i;
                        break;
                    }
                }

                if (bestIndex >= 0)
                {
                    ordered.Add(remaining[bestIndex]);
                    remaining.RemoveAt(bestIndex);
                }
                else if (remaining.Count > 0)
                {
                    // When nothing touches the current end, the next edge in list order starts a
                    // new run. Disconnected groups are therefore concatenated, and no edge is ever
                    // lost.
                    ordered.Add(remaining[0]);
                    remaining.RemoveAt(0);
                }
            }

            return ordered;
        }

        /// <summary>
        /// Picks an edge that has an endpoint no other edge shares, so an open run is walked from
        /// one end. For edges A-B, B-C and C-D the key counts are A:1, B:2, C:2 and D:1, so A-B is
        /// returned.
        /// </summary>
        private static Edge FindBestStartEdgeForHostedSweep(List<Edge> edges)
        {
            if (edges == null || edges.Count == 0) return null;
            if (edges.Count == 1) return edges[0];

            // Counts how many edge endpoints fall on each snapped grid key. A key counted once is
            // a free end of the edge network.
            var endpointDegrees = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var edge in edges)
            {
                var curve = edge.AsCurve();
                RegisterSweepEndpoint(endpointDegrees, curve.GetEndPoint(0));
                RegisterSweepEndpoint(endpointDegrees, curve.GetEndPoint(1));
            }

            foreach (var edge in edges)
            {
                var curve = edge.AsCurve();
                var p0 = ToSweepEndpointKey(curve.GetEndPoint(0));
                var p1 = ToSweepEndpointKey(curve.GetEndPoint(1));

                bool p0Leaf = endpointDegrees.TryGetValue(p0, out var d0) && d0 == 1;
                bool p1Leaf = endpointDegrees.TryGetValue(p1, out var d1) && d1 == 1;
                if (p0Leaf || p1Leaf)
                {
                    return edge;
                }
            }

            // In a closed loop every endpoint key is counted twice, so no edge qualifies and the
            // first edge in the list is used.
            return edges[0];
        }

        private static void RegisterSweepEndpoint(Dictionary<string, int> endpointDegrees, XYZ point)
        {
            var key = ToSweepEndpointKey(point);
            // Adds one to the count for this point's key, starting at 1 the first time the key
            // appears.
            endpointDegrees[key] = endpointDegrees.TryGetValue(key, out var count) ? count + 1 : 1;
        }

        private static string ToSweepEndpointKey(XYZ point)
        {
            // Coordinates are divided by the 2 mm tolerance and rounded, so points only match when
            // they round to the same cell. For example, X = 1.0 ft gives 152.4, which becomes 152.
            long qx = (long)Math.Round(point.X / EdgeToleranceFeet, MidpointRounding.AwayFromZero);
            long qy = (long)Math.Round(point.Y / EdgeToleranceFeet, MidpointRounding.AwayFromZero);
            long qz = (long)Math.Round(point.Z / EdgeToleranceFeet, MidpointRounding.AwayFromZero);
            return string.Create(CultureInfo.InvariantCulture, $"{qx},{qy},{qz}");
        }

        /// <summary>
        /// Returns null instead of throwing when creation fails, and logs the exception. Callers
        /// count only non-null results.
        /// </summary>
        private static Element CreateSingleHostedSweep(Document doc, RoofFasciaRequest request, ElementId typeId, Reference reference, bool isFascia, ElementId roofId)
        {
            try
            {
                Element hostedElement = null;
                if (isFascia)
                {
                    // The `as` cast gives null when typeId does not refer to an element of the
                    // matching fascia or gutter type.
                    var type = doc.GetElement(typeId) as Autodesk.Revit.DB.Architecture.FasciaType;
                    hostedElement = doc.Create.NewFascia(type, reference);
                }
                else
                {
                    var type = doc.GetElement(typeId) as Autodesk.Revit.DB.Architecture.GutterType;
                    hostedElement = doc.Create.NewGutter(type, reference);
                }

                // The Mark tag includes the roof id, which is how DeleteManagedNativeElements
                // tells this roof's output apart from other elements. Rotation and offsets are
                // applied to every element created here, including fallback elements.
                if (hostedElement != null)
                {
                    // Tag for identification
                    TrySetStringParameter(hostedElement, GetManagedNativeTag(roofId), BuiltInParameter.ALL_MODEL_MARK);

                    // Apply Rotation and Offsets
                    SetSweepOffsetAndRotation(hostedElement, request);
                }

                return hostedElement;
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("RoofFascia.CreateSingleHostedSweep", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns false only when no solid or no boundary edge is found. upperEdges, lowerEdges
        /// and perimeter are always assigned, with empty lists on failure, so callers never see
        /// null lists.
        /// </summary>
        private static bool TryExtractBoundaryEdges(RoofBase roof, RoofFasciaRequest request, out PerimeterData perimeter, out List<Edge> upperEdges, out List<Edge> lowerEdges, out string reason)
        {
            perimeter = null;
            upperEdges = new List<Edge>();
            lowerEdges = new List<Edge>();
            reason = null;

            // The solids are read with ComputeReferences on. Without edge references,
            // CreateContinuousHostedSweep would skip every edge.
            var solids = GetSolids(roof);
            if (solids.Count == 0)
            {
                reason = "Could not extract a valid roof solid.";
                return false;
            }

            // 理由: 只取朝上的平面 (FaceNormal.Z > 0.1)，
            // 並把每條邊和它所屬的平面一起保留下來，
            // 之後再依規則判定哪些邊才是 lower eave。
            var outerPairs = solids
                .SelectMany(s => s.Faces.Cast<Face>())
                .OfType<PlanarFace>()
                .Where(pf => pf.FaceNormal.Z > 0.1)
                .SelectMany(pf => pf.EdgeLoops
                    .Cast<EdgeArray>()
                    .SelectMany(ea => ea.Cast<Edge>())
                    .Select(e => new RoofBoundaryEdgeCandidate
                    {
                        Face = pf,
                        Edge = e,
                        Curve = e.AsCurve()
                    }))
                .ToList();

            // 理由: 幾何 signature 出現不只一次的邊，是相鄰朝上平面共用的內部邊，
            // 不屬於屋頂外框，這裡把這些邊全部移除。
            var duplicateSignatures = outerPairs
                .Select(x => (Signature: GetCurveSignature(x.Curve), Candidate: x))
                .GroupBy(x => x.Signature)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToHashSet(StringComparer.Ordinal);

            // Inner loops of a face, such as an opening through a single slope, are kept because
            // their edges appear only once. An edge listed three times is removed like one listed
            // twice.
            var deduplicatedPairs = outerPairs
                .Where(x => !duplicateSignatures.Contains(GetCurveSignature(x.Curve)))
                .ToList();

            var outerEdges = deduplicatedPairs.Select(x => x.Edge).ToList();

            var roofOtherEdges = new List<Edge>();
            var roofLowerEaves = new List<Edge>();

            // Only a roof whose Comments tag resolves to a family instance uses canopy
            // classification. Every other roof uses the face-normal test.
            if (TryGetCanopyOpening(roof) != null)
            {
                ClassifyCanopyBoundaryEdges(roof, request, deduplicatedPairs, roofOtherEdges, roofLowerEaves);
            }
            else
            {
                ClassifyGenericBoundaryEdges(request, deduplicatedPairs, roofOtherEdges, roofLowerEaves);
            }

            // With FasciaIncludesLowerEaves set, eave edges go into both lists and receive a
            // fascia as well as a gutter. Otherwise each edge goes into exactly one list.
            lowerEdges.AddRange(roofLowerEaves);
            if (request.FasciaIncludesLowerEaves)
            {
                upperEdges.AddRange(roofOtherEdges);
                upperEdges.AddRange(roofLowerEaves);
            }
            else
            {
                upperEdges.AddRange(roofOtherEdges);
            }

            // Loop building uses every deduplicated edge, regardless of how it was classified.
            var allCurves = outerEdges.Select(e => e.AsCurve().Clone()).ToList();

            if (TryBuildClosedCurveLoops(allCurves, out var curveLoops, out var errorReason))
            {
                perimeter = new PerimeterData
                {
                    Loops = curveLoops.Select(loop => new PerimeterLoopData
                    {
                        CurveLoop = loop,
                        Curves = loop.Select(c => c.Clone()).ToList(),
                        OrientationSign = 1.0
                    }).ToList()
                };
            }
            else
            {
                // When no closed loop forms, the perimeter is left empty instead of failing the
                // roof.
                perimeter = new PerimeterData();
            }

            // This check comes after loop building, so a roof whose top faces leave no edges is
            // reported as having no boundary, not as failing loop construction.
            if (allCurves.Count == 0)
            {
                reason = "Could not find roof boundary edges.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Horizontal straight edges take their eave status from the canopy map. Any other edge
        /// falls back to the generic test, which returns false for anything that is not a
        /// horizontal line.
        /// </summary>
        private static void ClassifyCanopyBoundaryEdges(RoofBase roof, RoofFasciaRequest request, List<RoofBoundaryEdgeCandidate> outerPairs, List<Edge> roofOtherEdges, List<Edge> roofLowerEaves)
        {
            var boundaryCentroidXY = CalculateBoundaryCentroidXY(outerPairs);
            // A line counts as horizontal when the Z component of its unit direction is at most
            // 1e-6.
            var horizontalMap = BuildCanopyHorizontalEdgeMap(roof, outerPairs
                .Where(pair => pair.Curve is Line line && Math.Abs(line.Direction.Z) <= 1e-6)
                .Select(pair => pair.Curve)
                .ToList(), request.FlipGutterEdge);

            foreach (var pair in outerPairs)
            {
                bool isRoofLower = false;
                // The map already includes the FlipGutterEdge inversion for the edges it covers.
                if (horizontalMap.TryGetValue(GetCurveSignature(pair.Curve), out bool cachedIsLower))
                {
                    isRoofLower = cachedIsLower;
                }
                else
                {
                    isRoofLower = IsGenericLowerEave(pair, boundaryCentroidXY);
                    if (request.FlipGutterEdge)
                    {
                        if (pair.Curve is Line llHoriz && Math.Abs(llHoriz.Direction.Z) <= 1e-6)
                        {
                            isRoofLower = !isRoofLower;
                        }
                    }
                }

                if (isRoofLower)
                    roofLowerEaves.Add(pair.Edge);
                else
                    roofOtherEdges.Add(pair.Edge);
            }
        }

        /// <summary>
        /// Each edge gets the face-normal test. FlipGutterEdge then inverts the result for
        /// horizontal lines only, so sloped edges never become eaves.
        /// </summary>
        private static void ClassifyGenericBoundaryEdges(RoofFasciaRequest request, List<RoofBoundaryEdgeCandidate> outerPairs, List<Edge> roofOtherEdges, List<Edge> roofLowerEaves)
        {
            var boundaryCentroidXY = CalculateBoundaryCentroidXY(outerPairs);

            foreach (var pair in outerPairs)
            {
                bool isRoofLower = IsGenericLowerEave(pair, boundaryCentroidXY);

                if (request.FlipGutterEdge)
                {
                    if (pair.Curve is Line l && Math.Abs(l.Direction.Z) <= 1e-6)
                    {
                        isRoofLower = !isRoofLower;
                    }
                }

                if (isRoofLower)
                    roofLowerEaves.Add(pair.Edge);
                else
                    roofOtherEdges.Add(pair.Edge);
            }
        }

        // 理由: lower eave 的判定條件：
        // 1. 邊線必須是水平直線。
        // 2. 所屬平面法向量的水平分量，需與「外框中心指向邊線中點」的方向一致。
        // 平面法向量沒有水平分量 (平屋頂) 時，水平邊一律視為 lower eave。
        private static bool IsGenericLowerEave(RoofBoundaryEdgeCandidate pair, XYZ boundaryCentroidXY)
        {
            // Arcs and sloped lines are never eaves, so they always end up in the upper list
            // unless flipping applies.
            if (pair?.Curve is not Line line || Math.Abs(line.Direction.Z) > 1e-6)
                return false;

            var faceNormal = pair.Face.FaceNormal;
            var horizOut = new XYZ(faceNormal.X, faceNormal.Y, 0);
            // A face whose normal points almost straight up has no downhill direction, so every
            // horizontal edge on it counts as an eave.
            if (horizOut.GetLength() <= 1e-6) return true;
            horizOut = horizOut.Normalize();

            // Evaluate with normalized parameter 0.5 gives the midpoint of the line.
            var midPt = line.Evaluate(0.5, true);
            var edgeDir = new XYZ(midPt.X - boundaryCentroidXY.X, midPt.Y - boundaryCentroidXY.Y, 0);
            // An edge whose midpoint sits on the centroid has no outward direction and is never
            // treated as an eave.
            if (edgeDir.GetLength() <= 1e-6) return false;
            edgeDir = edgeDir.Normalize();

            // For example, with the centroid at (0,0) and a face sloping toward -Y (horizontal
            // normal (0,-1)), an edge midpoint at (5,-10) normalizes to (0.447,-0.894). The dot
            // product is 0.894, above 0.1, so the edge is an eave. The mirrored edge at (5,10)
            // scores -0.894.
            return horizOut.DotProduct(edgeDir) > 0.1;
        }

        /// <summary>
        /// Averages the XY midpoints of the boundary edges, which is not the area centroid. For a
        /// 10 by 10 square with edge midpoints (5,0), (10,5), (5,10) and (0,5), the result is
        /// (5,5). An empty or all-null list gives the origin.
        /// </summary>
        private static XYZ CalculateBoundaryCentroidXY(List<RoofBoundaryEdgeCandidate> outerPairs)
        {
            if (outerPairs == null || outerPairs.Count == 0)
            {
                return XYZ.Zero;
            }

            double sumX = 0;
            double sumY = 0;
            int count = 0;

            foreach (var pair in outerPairs)
            {
                var curve = pair?.Curve;
                if (curve == null)
                {
                    continue;
                }

                var midPt = curve.Evaluate(0.5, true);
                sumX += midPt.X;
                sumY += midPt.Y;
                count++;
            }

            return count > 0 ? new XYZ(sumX / count, sumY / count, 0) : XYZ.Zero;
        }

        /// <summary>
        /// Keys the map by full 3D signature, because ClassifyCanopyBoundaryEdges looks each
        /// boundary edge up by that value. The flip is already applied to each stored value.
        /// </summary>
        private static Dictionary<string, bool> BuildCanopyHorizontalEdgeMap(RoofBase roof, List<Curve> horizontalCurves, bool flipGutterEdge)
        {
            var map = new Dictionary<string, bool>(StringComparer.Ordinal);
            if (horizontalCurves == null || horizontalCurves.Count == 0)
            {
                return map;
            }

            // Footprint slope lines take precedence. The elevation fallback below is used only
            // when the roof has none, for example when it is not a footprint roof.
            var slopeSignatures = GetCanopySlopeEdgeSignatures(roof);
            if (slopeSignatures.Count > 0)
            {
                foreach (var line in horizontalCurves.OfType<Line>())
                {
                    // Edges are compared in plan. A horizontal edge is an eave when its projected
                    // endpoints match a slope-defining footprint line within the 1 mm grid,
                    // whatever its height.
                    bool isLower = slopeSignatures.Contains(GetCurveSignatureXY(line));
                    map[GetCurveSignature(line)] = flipGutterEdge ? !isLower : isLower;
                }
                return map;
            }

            // Fallback: edges are sorted by midpoint height and only the lowest is an eave.
            // OrderBy keeps input order for equal heights, so with heights 3.0, 3.0 and 5.2 only
            // the first 3.0 edge is marked lower.
            var sorted = horizontalCurves.OfType<Line>()
                .Select(line => new
                {
                    Signature = GetCurveSignature(line),
                    Elevation = line.Evaluate(0.5, true).Z
                })
                .OrderBy(x => x.Elevation)
                .ToList();

            if (sorted.Count == 0)
            {
                return map;
            }

            for (int i = 0; i < sorted.Count; i++)
            {
                bool isLower = (i == 0);
                map[sorted[i].Signature] = flipGutterEdge ? !isLower : isLower;
            }

            return map;
        }

        /// <summary>
        /// Collects the plan signatures of the footprint sketch lines marked as defining slope.
        /// Arcs are skipped, and any API exception is logged and produces a partial or empty set.
        /// </summary>
        private static HashSet<string> GetCanopySlopeEdgeSignatures(RoofBase roof)
        {
            var signatures = new HashSet<string>(StringComparer.Ordinal);
            if (roof is not FootPrintRoof footPrintRoof)
            {
                return signatures;
            }

            try
            {
                var profiles = footPrintRoof.GetProfiles();
                if (profiles == null)
                {
                    return signatures;
                }

                foreach (ModelCurveArray curveArray in profiles)
                {
                    foreach (ModelCurve modelCurve in curveArray)
                    {
                        if (modelCurve?.GeometryCurve is not Line line)
                        {
                            continue;
                        }

                        // get_DefinesSlope reports the per-line slope flag set in the roof's
                        // footprint sketch.
                        if (footPrintRoof.get_DefinesSlope(modelCurve))
                        {
                            signatures.Add(GetCurveSignatureXY(line));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("RoofFascia.GetCanopySlopeEdgeSignatures", ex);
            }

            return signatures;
        }

        /// <summary>
        /// A roof counts as a canopy only when its Comments (where DoorCanopyEngine writes the tag)
        /// is one of the two prefixes followed by a whole-number element id that resolves to a
        /// FamilyInstance. Any other value, a blank one, or a stale id returns null, and the generic
        /// classification is used.
        /// </summary>
        private static FamilyInstance TryGetCanopyOpening(RoofBase roof)
        {
            if (roof?.Document == null)
            {
                return null;
            }

            var mark = roof.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString();
            if (string.IsNullOrWhiteSpace(mark))
            {
                return null;
            }

            string suffix = null;
            if (mark.StartsWith(CanopyTagPrefix, StringComparison.Ordinal))
            {
                suffix = mark.Substring(CanopyTagPrefix.Length);
            }
            else if (mark.StartsWith(LegacyCanopyTagPrefix, StringComparison.Ordinal))
            {
                suffix = mark.Substring(LegacyCanopyTagPrefix.Length);
            }

            // TryParse fails for a null suffix, so a Comments value without either prefix returns
            // null here. For example, "FenbeVel.32.RoofFascia.Canopy.Opening-12345" yields element
            // id 12345.
            if (!long.TryParse(suffix, NumberStyles.Integer, CultureInfo.InvariantCulture, out var openingIdValue))
            {
                return null;
            }

            return roof.Document.GetElement(new ElementId(openingIdValue)) as FamilyInstance;
        }

        /// <summary>
        /// Returns solids with positive volume and at least one face, including solids nested in
        /// geometry instances.
        /// </summary>
        private static List<Solid> GetSolids(Element element)
        {
            var solids = new List<Solid>();
            if (element == null)
            {
                return solids;
            }

            // Fine detail and non-visible objects make all roof solids available. References are
            // needed later to host fascia and gutters on the edges.
            var opts = new Options
            {
                ComputeReferences = true,
                DetailLevel = ViewDetailLevel.Fine,
                IncludeNonVisibleObjects = true
            };
            var geometry = element.get_Geometry(opts);
            if (geometry != null)
            {
                CollectSolids(geometry, solids);
            }

            // This filter repeats the volume check done while collecting and also drops solids
            // with no faces.
            return solids.Where(s => s != null && s.Volume > 1e-9 && s.Faces.Size > 0).ToList();
        }

        /// <summary>
        /// Recurses into instance geometry, which is already in model coordinates. Curves, meshes
        /// and near-zero-volume solids are ignored.
        /// </summary>
        private static void CollectSolids(GeometryElement geometry, List<Solid> solids)
        {
            foreach (var obj in geometry)
            {
                if (obj is Solid solid && solid.Volume > 1e-9)
                {
                    solids.Add(solid);
                }
                else if (obj is GeometryInstance instance)
                {
                    CollectSolids(instance.GetInstanceGeometry(), solids);
                }
            }
        }

        /// <summary>
        /// Builds a direction-independent key from the tessellated points snapped to 1 mm. It
        /// compares the forward and reversed point strings and keeps the ordinally smaller one, so
        /// edge A→B and edge B→A give the same key. A null curve or one with no points gives an
        /// empty string.
        /// </summary>
        private static string GetCurveSignature(Curve curve)
        {
            var pts = curve?.Tessellate();
            if (pts == null || pts.Count == 0)
            {
                return string.Empty;
            }

            string forward = string.Join("|", pts.Select(ToSignaturePoint));
            string reverse = string.Join("|", pts.Reverse().Select(ToSignaturePoint));
            return string.CompareOrdinal(forward, reverse) <= 0 ? forward : reverse;
        }

        /// <summary>
        /// Same as GetCurveSignature but drops Z. It is used to match roof edges to footprint
        /// sketch lines drawn at a different height.
        /// </summary>
        private static string GetCurveSignatureXY(Curve curve)
        {
            var pts = curve?.Tessellate();
            if (pts == null || pts.Count == 0)
            {
                return string.Empty;
            }

            string forward = string.Join("|", pts.Select(ToSignaturePointXY));
            string reverse = string.Join("|", pts.Reverse().Select(ToSignaturePointXY));
            return string.CompareOrdinal(forward, reverse) <= 0 ? forward : reverse;
        }

        /// <summary>
        /// Each coordinate is divided by the 1 mm tolerance and rounded away from zero. X = 1.0 ft
        /// gives 304.8, which becomes 305.
        /// </summary>
        private static string ToSignaturePoint(XYZ point)
        {
            long qx = (long)Math.Round(point.X / SignatureToleranceFeet, MidpointRounding.AwayFromZero);
            long qy = (long)Math.Round(point.Y / SignatureToleranceFeet, MidpointRounding.AwayFromZero);
            long qz = (long)Math.Round(point.Z / SignatureToleranceFeet, MidpointRounding.AwayFromZero);
            return string.Create(CultureInfo.InvariantCulture, $"{qx},{qy},{qz}");
        }

        private static string ToSignaturePointXY(XYZ point)
        {
            long qx = (long)Math.Round(point.X / SignatureToleranceFeet, MidpointRounding.AwayFromZero);
            long qy = (long)Math.Round(point.Y / SignatureToleranceFeet, MidpointRounding.AwayFromZero);
            return string.Create(CultureInfo.InvariantCulture, $"{qx},{qy}");
        }

        /// <summary>
        /// Keeps taking closed loops from the bound curves until one attempt fails. Curves left at
        /// that point are dropped, and loops rejected by CurveLoop.Create are logged and skipped.
        /// Returns true when at least one loop was built.
        /// </summary>
        private static bool TryBuildClosedCurveLoops(IReadOnlyList<Curve> curves, out List<CurveLoop> loops, out string reason)
        {
            loops = new List<CurveLoop>();
            reason = null;

            var remaining = curves?
                .Where(c => c != null && c.IsBound)
                .Select(c => c.Clone())
                .ToList() ?? new List<Curve>();

            // Fewer than three curves cannot close a loop under the rule in
            // TryTakeClosedCurveLoop.
            if (remaining.Count < 3)
            {
                return false;
            }

            while (remaining.Count > 0)
            {
                // A failed attempt has already removed the curves it used, so it stops the whole
                // search instead of being retried.
                if (!TryTakeClosedCurveLoop(remaining, out var ordered))
                {
                    break;
                }

                try
                {
                    loops.Add(CurveLoop.Create(ordered));
                }
                catch (Exception ex)
                {
                    AQLogger.ErrorSilent("RoofFascia.TryBuildClosedCurveLoops", ex);
                }
            }

            return loops.Count > 0;
        }

        /// <summary>
        /// Starts from the first remaining curve and keeps attaching the first remaining curve that
        /// touches the current end, reversing it when needed. It succeeds when the chain returns to
        /// its start within 2 mm with at least three curves.
        /// </summary>
        private static bool TryTakeClosedCurveLoop(List<Curve> remaining, out List<Curve> ordered)
        {
            ordered = new List<Curve>();
            if (remaining.Count == 0)
            {
                return false;
            }

            var current = remaining[0];
            remaining.RemoveAt(0);
            ordered.Add(current);

            var currentEnd = current.GetEndPoint(1);
            var startPoint = current.GetEndPoint(0);

            while (true)
            {
                // Closing is checked before each search, so a chain of one or two curves that
                // already closes still returns false.
                if (currentEnd.DistanceTo(startPoint) <= EdgeToleranceFeet)
                {
                    return ordered.Count >= 3;
                }

                int bestIndex = -1;
                Curve bestCurve = null;

                for (int i = 0; i < remaining.Count; i++)
                {
                    var candidate = remaining[i];
                    var candidateStart = candidate.GetEndPoint(0);
                    var candidateEnd = candidate.GetEndPoint(1);

                    // A candidate whose start touches the current end is used as it is.
                    if (currentEnd.DistanceTo(candidateStart) <= EdgeToleranceFeet)
                    {
                        bestIndex = i;
                        bestCurve = candidate;
                        break;
                    }

                    // A candidate touching by its end is reversed, so the ordered curves always
                    // run end to start as CurveLoop.Create needs.
                    if (currentEnd.DistanceTo(candidateEnd) <= EdgeToleranceFeet)
                    {
                        bestIndex = i;
                        bestCurve = candidate.CreateReversed();
                        break;
                    }
                }

                // A dead end fails the attempt, and the curves already taken are not returned to
                // the remaining list.
                if (bestIndex < 0 || bestCurve == null)
                {
                    return false;
                }

                ordered.Add(bestCurve);
                currentEnd = bestCurve.GetEndPoint(1);
                remaining.RemoveAt(bestIndex);
            }
        }

        private static void CreateLoadedProfileShape(Document doc, RoofFasciaRequest request, PerimeterData perimeter, RoofFasciaResult result)
        {
            result.Messages.Add("Feature Loaded Profile for Roof is WIP. (Require sweep logic)");
        }

        private static void CreateDetailLineProfileShape(Document doc, RoofFasciaRequest request, PerimeterData perimeter, RoofFasciaResult result)
        {
            result.Messages.Add("Feature DetailLine Profile for Roof is WIP. (Require sweep logic)");
        }

        /// <summary>
        /// Roof id 12345 gives "FenbeVel.32.RoofFascia.Native.Roof-12345".
        /// </summary>
        private static string GetManagedNativeTag(ElementId roofId)
        {
            return $"{ManagedFasciaTagPrefix}.Roof-{roofId.Value}";
        }

        private static string GetGeneratedShapeTag(RoofFasciaCreationMode mode, ElementId roofId)
        {
            var prefix = mode == RoofFasciaCreationMode.UseLoadedProfile ? "LoadedProfile" : "DetailProfile";
            return $"Roof-{roofId.Value}-{prefix}";
        }

        private static DirectShape FindExistingDirectShape(Document doc, string dataId)
        {
            if (doc == null || string.IsNullOrWhiteSpace(dataId))
            {
                return null;
            }

            return new FilteredElementCollector(doc)
                .OfClass(typeof(DirectShape))
                .Cast<DirectShape>()
                .FirstOrDefault(ds =>
                    ds.ApplicationId == DirectShapeAppId &&
                    ds.ApplicationDataId == dataId);
        }

        /// <summary>
        /// Removes only fascia and gutter instances whose Mark exactly equals this roof's tag. An
        /// element whose Mark was edited by hand is no longer found.
        /// </summary>
        private static void DeleteManagedNativeElements(Document doc, ElementId roofId)
        {
            var tag = GetManagedNativeTag(roofId);
            var ids = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .WherePasses(new LogicalOrFilter(
                    new ElementCategoryFilter(BuiltInCategory.OST_Fascia),
                    new ElementCategoryFilter(BuiltInCategory.OST_Gutter)))
                .Where(e => string.Equals(e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString(), tag, StringComparison.Ordinal))
                .Select(e => e.Id)
                .ToList();

            if (ids.Count > 0)
            {
                doc.Delete(ids);
            }
        }

        /// <summary>
        /// Tries the candidate parameters in order and writes only the first one that exists, is
        /// writable and stores a string. An exception on one candidate is logged and the next one
        /// is tried.
        /// </summary>
        private static void TrySetStringParameter(Element element, string value, params BuiltInParameter[] candidates)
        {
            foreach (var candidate in candidates)
            {
                try
                {
                    var p = element.get_Parameter(candidate);
                    if (p is not null && !p.IsReadOnly && p.StorageType == StorageType.String)
                    {
                        p.Set(value);
                        break;
                    }
                }
                catch (Exception ex)
                {
                    AQLogger.ErrorSilent("RoofFascia.TrySetStringParameter", ex);
                }
            }
        }

        private static void TrySetDoubleParameter(Element element, double value, params BuiltInParameter[] candidates)
        {
            foreach (var candidate in candidates)
            {
                try
                {
                    var p = element.get_Parameter(candidate);
                    if (p is not null && !p.IsReadOnly && p.StorageType == StorageType.Double)
                    {
                        p.Set(value);
                        break;
                    }
                }
                catch (Exception ex)
                {
                    AQLogger.ErrorSilent("RoofFascia.TrySetDoubleParameter", ex);
                }
            }
        }

        /// <summary>
        /// Looks the parameter up by name and writes only a writable double. A missing or
        /// differently typed parameter is left unchanged without any message.
        /// </summary>
        private static void SetParameterByName(Element element, string name, double value)
        {
            try
            {
                var p = element.LookupParameter(name);
                if (p is not null && !p.IsReadOnly && p.StorageType == StorageType.Double)
                {
                    p.Set(value);
                }
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("RoofFascia.SetParameterByName", ex);
            }
        }

        /// <summary>
        /// Values go in Revit internal units, radians and feet. For example, 90 degrees becomes
        /// about 1.5708 and 100 mm becomes about 0.328 ft.
        /// </summary>
        private static void SetSweepOffsetAndRotation(Element element, RoofFasciaRequest request)
        {
            if (element == null) return;

            // Degree to Radian for Angle
            double angleRad = request.ProfileRotationAngle * Math.PI / 180.0;
            
            // mm to feet
            double hOffsetFt = DCQUnitUtils.MmToFeet(request.ProfileHorizontalOffsetMm);
            double vOffsetFt = DCQUnitUtils.MmToFeet(request.ProfileVerticalOffsetMm);

            SetParameterByName(element, "Angle", angleRad);
            SetParameterByName(element, "Horizontal Profile Offset", hOffsetFt);
            SetParameterByName(element, "Vertical Profile Offset", vOffsetFt);
        }

        private static RoofFasciaRequest CloneRequestForRoof(RoofFasciaRequest src, ElementId roofId)
        {
            // DetailProfileCurveIds is copied into a new list, so roofs in one batch do not share
            // the template's list.
            return new RoofFasciaRequest
            {
                RoofId = roofId,
                Mode = src.Mode,
                LoadedProfileSymbolId = src.LoadedProfileSymbolId,
                DetailProfileCurveIds = src.DetailProfileCurveIds?.ToList(),
                FasciaTypeId = src.FasciaTypeId,
                GutterTypeId = src.GutterTypeId,
                LevelId = src.LevelId,
                LevelOffsetFeet = src.LevelOffsetFeet,
                ProfileAnchor = src.ProfileAnchor,
                ArcApproxSegmentCount = src.ArcApproxSegmentCount,
                CreateUpperFascia = src.CreateUpperFascia,
                CreateLowerGutter = src.CreateLowerGutter,
                FasciaIncludesLowerEaves = src.FasciaIncludesLowerEaves,
                FlipGutterEdge = src.FlipGutterEdge,
                RestartFasciaPerEdge = src.RestartFasciaPerEdge,
                ProfileRotationAngle = src.ProfileRotationAngle,
                ProfileHorizontalOffsetMm = src.ProfileHorizontalOffsetMm,
                ProfileVerticalOffsetMm = src.ProfileVerticalOffsetMm,
                ReplaceExistingGeneratedShape = src.ReplaceExistingGeneratedShape,
            };
        }
    }
}

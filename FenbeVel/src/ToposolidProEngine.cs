/*
 * Adds or adjusts shape points on a floor or toposolid so its top surface follows other elements
 * placed on or through it. Execute takes plan points from each target's footprint where it meets
 * the slab's plan extent. It finds a height for each point by casting a vertical line through the
 * targets' solids. It then adds the points that fall inside the slab's top faces and are not
 * already near an existing vertex. AlignExistingPointsToObjectTop instead moves the slab's
 * existing vertices to the top of the targets under them. Both entry points share the same
 * validation, solid extraction and target preparation, and make their model edits in one
 * transaction delegate after the geometry work is done.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace FenbeVel
{
    public static class ToposolidProEngine
    {
        /// <summary>
        /// Two points closer than this count as one. It drives plan and 3D deduplication, the grid
        /// size of PlanPointKey, the top-vertex band for mesh-only targets and the smallest
        /// sampling spacing that is used.
        /// </summary>
        private static readonly double PointToleranceFeet = DCQUnitUtils.MmToFeet(2);
        /// <summary>
        /// Margin added on every side of slab and target bounding boxes, so a target that just
        /// touches the slab still passes the overlap test and plan points near a target's edge
        /// still pass the elevation prefilter.
        /// </summary>
        private static readonly double BoundingBoxExpandFeet = DCQUnitUtils.MmToFeet(50);
        /// <summary>
        /// During alignment, a vertex whose needed height change is within this value is left as it
        /// is and counted as skipped.
        /// </summary>
        private static readonly double AlignToleranceFeet = DCQUnitUtils.MmToFeet(1);
        /// <summary>
        /// Minimum Z of a unit face normal for a slab face to count as top; 0.98 accepts faces
        /// tilted up to about 11.5 degrees from horizontal.
        /// </summary>
        private const double HorizontalFaceTolerance = 0.98;

        /// <summary>
        /// Runs the add-points pipeline. Each early failure adds to ErrorCount and Messages, sets
        /// Elapsed and returns before any transaction opens, so the model is touched only once
        /// targets and points are known.
        /// </summary>
        public static ToposolidProResult Execute(Document doc, ToposolidProRequest request)
        {
            // The permission check comes before the argument checks, so a refused call throws
            // InvalidOperationException even when the arguments are null.
            if (!AObveTix.IsAllowed("ToposolidPro"))
                throw new InvalidOperationException("Không có quyền Toposolid Pro; chưa thay đổi model.");
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (request == null) throw new ArgumentNullException(nameof(request));

            var maExecuteStopwatch = Stopwatch.StartNew();
            // RequestedTargetCount records the raw request size, including ids later dropped as
            // null, equal to the slab or out of range; a null TargetIds counts as zero.
            var result = new ToposolidProResult { RequestedTargetCount = request.TargetIds?.Count ?? 0 };

            // A failed validation has already recorded its error and message, so only Elapsed is
            // filled in before returning.
            Element slab = ValidateAndGetSlabElement(doc, request.SlabId, result);
            if (slab == null)
            {
                result.Elapsed = maExecuteStopwatch.Elapsed;
                return result;
            }

            // 1. Collect top faces of slab
            List<Solid> slabSolids = GetSolids(slab);
            // The top faces are used only at the end, to keep points whose plan position lies on
            // the slab; a slab with no near-horizontal planar face is rejected here.
            if (!TryGetSlabTopFaces(slabSolids, out var slabTopFaces))
            {
                result.ErrorCount++;
                result.Messages.Add("Không lấy được top face của slab.");
                result.Elapsed = maExecuteStopwatch.Elapsed;
                return result;
            }

            // 2. Collect target solids
            BoundingBoxXYZ slabBox = ExpandBoundingBox(slab.get_BoundingBox(null), BoundingBoxExpandFeet);
            List<TargetSolidInfo> targetInfos = BuildTargetInfos(doc, request, slabBox, slabSolids, result);
            if (targetInfos.Count == 0)
            {
                result.ErrorCount++;
                result.Messages.Add("Không có target intersection solid hợp lệ để xử lý.");
                result.Elapsed = maExecuteStopwatch.Elapsed;
                return result;
            }

            // 3. For each target solid, compute boundary intersection points with the slab
            var planPoints = new List<XYZ>();
            foreach (var info in targetInfos)
            {
                // Each target returns its own points already deduplicated in plan; duplicates
                // between different targets are removed after this loop.
                planPoints.AddRange(CollectIntersectionPlanPointsWithBoolean(doc, info, slabSolids, request));
            }

            // GeneratedPointCount is the raw sum over targets, taken before cross-target
            // deduplication and elevation lookup.
            result.ProcessedTargetCount = targetInfos.Count;
            result.GeneratedPointCount = planPoints.Count;

            // The first point in each 2 mm plan neighbourhood wins, so target order in the request
            // decides which of two near-coincident points is kept.
            var uniquePlanPoints = DistinctPlanPoints(planPoints, PointToleranceFeet);

            // 4. Resolve elevation for all final unique planPoints
            var finalPoints = new List<XYZ>();
            foreach (var p in uniquePlanPoints)
            {
                // Only X and Y of p are read here; whatever Z a corner or sampled point carried is
                // replaced by the resolved height plus the request's offset. Points with no hit
                // and no nearby top vertex are dropped and counted as skipped.
                if (TryResolveElevationAtPoint(p, targetInfos, request.ElevationMode, out var elevationZ))
                {
                    finalPoints.Add(new XYZ(p.X, p.Y, elevationZ + request.ElevationOffsetFeet));
                }
                else
                {
                    result.SkippedPointCount++;
                }
            }
            finalPoints = DistinctPoints(finalPoints, PointToleranceFeet);

            // CandidatePointCount is taken before the inside-slab and existing-vertex filters, so
            // it can exceed AddedPointCount.
            result.CandidatePointCount = finalPoints.Count;

            using (AQLogger.BeginScope("ToposolidPro.RunSlab"))
            {
                AQTransactionUtils.RunSuppressWarnings(doc, "Slab Pro - Add Shape Points", () =>
                {
                    // Enabling shape editing changes the element, so it happens inside the
                    // transaction and is followed by Regenerate before the vertices are read.
                    SlabShapeEditor editor = GetEditorFromElement(slab);
                    if (!editor.IsEnabled)
                    {
                        editor.Enable();
                        doc.Regenerate();
                    }

                    // Existing vertices are captured once before adding. The new points are not
                    // compared with each other here because finalPoints was already deduplicated.
                    var existingPoints = editor.SlabShapeVertices
                        .Cast<SlabShapeVertex>()
                        .Where(v => v?.Position != null)
                        .Select(v => v.Position)
                        .ToList();

                    // A point is kept when its XY lies inside some top face and it is more than 2
                    // mm in 3D from every existing vertex. A candidate directly above an existing
                    // vertex but at another height is still added.
                    var pointsToAdd = finalPoints
                        .Where(p => IsInsideSlabWithBuffer(p, slabTopFaces))
                        .Where(p => existingPoints.All(e => e.DistanceTo(p) > PointToleranceFeet))
                        .ToList();

                    result.AddedPointCount += TryAddPoints(editor, pointsToAdd, result);
                });
            }

            // Success depends only on ErrorCount; skipped targets and skipped points do not make
            // the run fail.
            result.Success = result.ErrorCount == 0;
            result.Messages.Add("Boundary source: slab-target solid intersection");
            result.Messages.Add($"Elevation mode: {request.ElevationMode}");
            result.Messages.Add($"Processed targets: {result.ProcessedTargetCount}");
            result.Messages.Add($"Skipped targets: {result.SkippedTargetCount}");
            result.Messages.Add($"Raw candidate XY points: {result.GeneratedPointCount}");
            result.Messages.Add($"Resolved final points: {result.CandidatePointCount}");
            result.Messages.Add($"Added points: {result.AddedPointCount}");
            result.Messages.Add($"Skipped points: {result.SkippedPointCount}");
            result.Elapsed = maExecuteStopwatch.Elapsed;
            return result;
        }

        /// <summary>
        /// Moves the slab's existing shape vertices onto the top of the targets. It ignores
        /// request.ElevationMode and the point-generation options, shares validation and target
        /// preparation with Execute, and adds no points.
        /// </summary>
        public static ToposolidProResult AlignExistingPointsToObjectTop(Document doc, ToposolidProRequest request)
        {
            if (!AObveTix.IsAllowed("ToposolidPro"))
                throw new InvalidOperationException("Không có quyền Toposolid Pro; chưa thay đổi model.");
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (request == null) throw new ArgumentNullException(nameof(request));

            var maAlignStopwatch = Stopwatch.StartNew();
            var result = new ToposolidProResult { RequestedTargetCount = request.TargetIds?.Count ?? 0 };

            Element slab = ValidateAndGetSlabElement(doc, request.SlabId, result);
            if (slab == null)
            {
                result.Elapsed = maAlignStopwatch.Elapsed;
                return result;
            }

            List<Solid> slabSolids = GetSolids(slab);
            if (!TryGetSlabTopFaces(slabSolids, out var slabTopFaces))
            {
                result.ErrorCount++;
                result.Messages.Add("Không lấy được top face của slab.");
                result.Elapsed = maAlignStopwatch.Elapsed;
                return result;
            }

            BoundingBoxXYZ slabBox = ExpandBoundingBox(slab.get_BoundingBox(null), BoundingBoxExpandFeet);
            List<TargetSolidInfo> targetInfos = BuildTargetInfos(doc, request, slabBox, slabSolids, result);
            if (targetInfos.Count == 0)
            {
                result.ErrorCount++;
                result.Messages.Add("Không có target intersection solid hợp lệ để align.");
                result.Elapsed = maAlignStopwatch.Elapsed;
                return result;
            }

            // Base height used to turn absolute Z values into the relative heights passed to
            // ModifySubElement; a missing level or parameter contributes 0.
            double slabBaseElevation = GetBaseElevation(doc, slab);

            using (AQLogger.BeginScope("ToposolidPro.AlignSlab"))
            {
                AQTransactionUtils.RunSuppressWarnings(doc, "Slab Pro - Align Shape Points", () =>
                {
                    SlabShapeEditor editor = GetEditorFromElement(slab);
                    if (!editor.IsEnabled)
                    {
                        editor.Enable();
                        doc.Regenerate();
                    }

                    // Each vertex is handled on its own, so a failure on one vertex does not stop
                    // the others.
                    foreach (SlabShapeVertex vertex in editor.SlabShapeVertices)
                    {
                        if (vertex?.Position == null)
                            continue;

                        XYZ p = vertex.Position;
                        // Vertices whose position does not fall inside a top face are left as they
                        // are and are not counted.
                        if (!IsInsideAnyFacePlan(p, slabTopFaces))
                            continue;

                        // Vertices with no upward target face in line with them and no top vertex
                        // within 100 mm in plan are left untouched and not counted as skipped.
                        if (!TryResolveElevationAtPoint(p, targetInfos, PointElevationMode.Top, out double targetZ))
                            continue;

                        // Example: level at 10 ft, offset 0.5 ft, target top at 12 ft and
                        // ElevationOffsetFeet 0.1 give targetRelativeZ 1.6. A vertex at Z 11 has
                        // currentRelativeZ 0.5, so the 1.1 ft gap exceeds the tolerance and the
                        // vertex is moved.
                        double targetAbsZ = targetZ + request.ElevationOffsetFeet;
                        double targetRelativeZ = targetAbsZ - slabBaseElevation;
                        double currentRelativeZ = p.Z - slabBaseElevation;

                        // Within 1 mm the vertex already matches and is counted as skipped rather
                        // than adjusted.
                        if (Math.Abs(targetRelativeZ - currentRelativeZ) <= AlignToleranceFeet)
                        {
                            result.SkippedPointCount++;
                            continue;
                        }

                        try
                        {
                            editor.ModifySubElement(vertex, targetRelativeZ);
                            result.AdjustedPointCount++;
                        }
                        catch (Exception ex)
                        {
                            // A failing vertex is logged without raising an error, so it does not
                            // affect Success.
                            AQLogger.ErrorSilent("ToposolidPro.AlignSlab.ModifySubElement", ex);
                            result.SkippedPointCount++;
                        }
                    }
                });
            }

            // Unlike Execute, ProcessedTargetCount is set here after the edits; it counts the
            // targets kept by BuildTargetInfos.
            result.ProcessedTargetCount = targetInfos.Count;
            result.Success = result.ErrorCount == 0;
            result.Messages.Add("Boundary source: slab-target solid intersection");
            result.Messages.Add($"Processed targets: {result.ProcessedTargetCount}");
            result.Messages.Add($"Skipped targets: {result.SkippedTargetCount}");
            result.Messages.Add($"Adjusted points: {result.AdjustedPointCount}");
            result.Messages.Add($"Skipped points: {result.SkippedPointCount}");
            result.Elapsed = maAlignStopwatch.Elapsed;
            return result;
        }

        /// <summary>
        /// Returns the Floor or Toposolid for slabId, or null after recording one error and one
        /// message. A null from GetElement also fails the type test and is reported the same way.
        /// </summary>
        private static Element ValidateAndGetSlabElement(Document doc, ElementId slabId, ToposolidProResult result)
        {
            if (slabId == null || slabId == ElementId.InvalidElementId)
            {
                result.ErrorCount++;
                result.Messages.Add("Slab chưa được chọn.");
                return null;
            }

            Element slab = doc.GetElement(slabId);
            if (!(slab is Floor) && !(slab is Toposolid))
            {
                result.ErrorCount++;
                result.Messages.Add("Element được chọn không phải Floor/Slab hoặc Toposolid.");
                return null;
            }

            return slab;
        }

        /// <summary>
        /// Returns null for any other element type; callers only pass elements that
        /// ValidateAndGetSlabElement accepted.
        /// </summary>
        private static SlabShapeEditor GetEditorFromElement(Element element)
        {
            if (element is Floor floor)
                return floor.GetSlabShapeEditor();
            if (element is Toposolid toposolid)
                return toposolid.GetSlabShapeEditor();
            return null;
        }

        /// <summary>
        /// Adds the element's level elevation to its FLOOR_HEIGHTABOVELEVEL_PARAM value; each part
        /// is 0 when the level or parameter is absent.
        /// </summary>
        private static double GetBaseElevation(Document doc, Element element)
        {
            Level level = doc.GetElement(element.LevelId) as Level;
            double levelElevation = level?.Elevation ?? 0;
            double offset = element.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.AsDouble() ?? 0;
            return levelElevation + offset;
        }

        /// <summary>
        /// Turns the requested ids into geometry records for targets near the slab. Null elements
        /// and the slab itself are dropped without counting. Targets outside the expanded slab box,
        /// or with no usable geometry, increase SkippedTargetCount.
        /// </summary>
        private static List<TargetSolidInfo> BuildTargetInfos(
            Document doc,
            ToposolidProRequest request,
            BoundingBoxXYZ slabBox,
            IReadOnlyList<Solid> slabSolids,
            ToposolidProResult result)
        {
            var infos = new List<TargetSolidInfo>();
            // A null TargetIds is treated as empty, which leads to the no-target error in both
            // callers.
            foreach (ElementId targetId in request.TargetIds ?? Array.Empty<ElementId>())
            {
                Element target = doc.GetElement(targetId);
                if (target == null || target.Id == request.SlabId)
                    continue;

                if (!IntersectsBoundingBox(target, slabBox))
                {
                    result.SkippedTargetCount++;
                    continue;
                }

                // allVertices collects the mesh vertices in the target's geometry and is only read
                // when the solids yield no top vertices.
                List<Solid> solids = GetSolids(target, out var allVertices);
                var info = new TargetSolidInfo
                {
                    ElementId = target.Id,
                    BoundingBox = ExpandBoundingBox(target.get_BoundingBox(null), BoundingBoxExpandFeet),
                    Solids = solids,
                    TopVertices = ExtractTopVertices(solids),
                };

                // A target with meshes but no solid top vertices falls back to the mesh vertices
                // within 2 mm of the highest mesh Z.
                if (info.TopVertices.Count == 0 && allVertices.Count > 0)
                {
                    var sortedZ = allVertices.OrderByDescending(v => v.Z).ToList();
                    if (sortedZ.Count > 0)
                    {
                        double maxZ = sortedZ[0].Z;
                        info.TopVertices = sortedZ.Where(v => v.Z >= maxZ - PointToleranceFeet).ToList();
                    }
                }

                // A target with top vertices but no solids is still kept, because the fallback
                // paths can read TopVertices.
                if (info.TopVertices.Count > 0 || info.Solids.Count > 0)
                {
                    infos.Add(info);
                }
                else
                {
                    result.SkippedTargetCount++;
                }
            }
            return infos;
        }

        /// <summary>
        /// Produces the plan points for one target. TrenchEnds mode reads the target's own solids
        /// and returns the rectangle points directly. Otherwise the target's upward faces are
        /// extruded into an envelope and intersected with a box around the slab, and the edges of
        /// the result's upward faces give corner and sampled points. If that yields nothing, the
        /// target's top vertices and samples along its upward face edges are used.
        /// </summary>
        private static List<XYZ> CollectIntersectionPlanPointsWithBoolean(
            Document doc,
            TargetSolidInfo targetInfo,
            List<Solid> slabSolids,
            ToposolidProRequest request)
        {
            var points = new List<XYZ>();
            // Fewer than 3 top vertices and no solids cannot describe an outline, so this target
            // contributes no points.
            if (targetInfo.TopVertices.Count < 3 && targetInfo.Solids.Count == 0)
                return points;

            if (request.BoundaryMode == BoundaryMode.TrenchEnds)
            {
                // In TrenchEnds mode no slab box clips the solids, so rectangle points can extend
                // past the slab; in Execute the inside-slab filter removes them later.
                return CollectTrenchEndPoints(targetInfo.Solids, request);
            }

            Solid envelopeSolid = CreateEnvelopeSolid(targetInfo);

            // The clipping box is the slab's bounding box grown by 1000 mm on every side, so a
            // target reaching just past the slab edge keeps that part of its outline until the
            // inside-slab filter trims it.
            BoundingBoxXYZ bbox = ExpandBoundingBox(doc.GetElement(request.SlabId)?.get_BoundingBox(null), DCQUnitUtils.MmToFeet(1000));
            // No box solid is built when the envelope could not be made, which sends the method
            // straight to the fallback.
            Solid slabFull = bbox != null && envelopeSolid != null ? CreateSolidFromBBox(bbox) : null;

            if (slabFull != null)
            {
                try
                {
                    // The intersection limits the envelope to the box's plan extent and height
                    // range. Only the XY of the resulting edges matters, because heights are
                    // resolved later.
                    Solid intersectedSolid = BooleanOperationsUtils.ExecuteBooleanOperation(slabFull, envelopeSolid, BooleanOperationsType.Intersect);
                    if (intersectedSolid != null && intersectedSolid.Volume > 1e-9)
                    {
                        if (request.BoundaryMode == BoundaryMode.TrenchEnds)
                        {
                            points.AddRange(CollectTrenchEndPoints(new List<Solid>{ intersectedSolid }, request));
                        }
                        else
                        {
                            foreach (Face face in intersectedSolid.Faces)
                            {
                                // A normal Z above 0.2 also admits sloped upward faces, so the
                                // whole top outline of the clipped envelope is read.
                                if (face is PlanarFace pf && pf.FaceNormal.Z > 0.2)
                                {
                                    foreach (EdgeArray loop in face.EdgeLoops)
                                    {
                                        foreach (Edge edge in loop)
                                        {
                                            Curve curve = edge.AsCurve();
                                            // Endpoints shared by adjacent edges are added twice
                                            // here and are merged by the plan deduplication at the
                                            // end.
                                            if (request.AddCornerPoints)
                                            {
                                                points.Add(curve.GetEndPoint(0));
                                                points.Add(curve.GetEndPoint(1));
                                            }
                                            if (request.AddIntermediatePoints && request.IntermediateSpacingFeet > PointToleranceFeet)
                                            {
                                                points.AddRange(SampleCurvePlanPoints(curve, request.IntermediateSpacingFeet));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Boolean failures are logged without raising, leaving points empty, which
                    // triggers the fallback below.
                    AQLogger.ErrorSilent("ToposolidPro.BooleanIntersect", ex);
                }
            }

            // Fallback if boolean produced no points
            if (points.Count == 0)
            {
                // Every top vertex is added whatever AddCornerPoints says; only the intermediate
                // samples depend on the request settings.
                foreach (XYZ v in targetInfo.TopVertices)
                {
                    points.Add(v);
                }
                foreach (Solid solid in targetInfo.Solids)
                {
                    foreach (Face face in solid.Faces)
                    {
                        // This fallback uses a stricter 0.5 normal threshold than the boolean
                        // path's 0.2.
                        if (face is PlanarFace pf && pf.FaceNormal.Z > 0.5)
                        {
                            foreach (EdgeArray loop in face.EdgeLoops)
                            {
                                foreach (Edge edge in loop)
                                {
                                    Curve curve = edge.AsCurve();
                                    if (request.AddIntermediatePoints && request.IntermediateSpacingFeet > PointToleranceFeet)
                                    {
                                        points.AddRange(SampleCurvePlanPoints(curve, request.IntermediateSpacingFeet));
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Deduplicating per target keeps repeats within one target out of GeneratedPointCount.
            return DistinctPlanPoints(points, PointToleranceFeet);
        }

        /// <summary>
        /// Reduces the largest upward face to its smallest enclosing rectangle in plan, then
        /// returns the rectangle's four corners and samples along its two long sides. Corners get Z
        /// 0 because the centroid and axes lie in the XY plane; only their XY is used later.
        /// </summary>
        internal static List<XYZ> CollectTrenchEndPoints(IEnumerable<Solid> solids, ToposolidProRequest request)
        {
            var points = new List<XYZ>();
            if (solids == null)
                return points;

            double maxArea = 0;
            PlanarFace bestPlanarFace = null;

            // Find the largest upward-facing planar face
            foreach (Solid solid in solids)
            {
                if (solid == null)
                    continue;

                foreach (Face face in solid.Faces)
                {
                    if (face is PlanarFace pf && pf.FaceNormal.Z > 0.2)
                    {
                        // A face's area is that of its largest loop in absolute value, which is
                        // the outer boundary when the face has holes. Edges that fail to convert
                        // are skipped, so a loop may be open and its area approximate.
                        double area = 0;
                        foreach (EdgeArray loop in face.EdgeLoops)
                        {
                            var curveLoop = new CurveLoop();
                            foreach (Edge e in loop)
                            {
                                try { curveLoop.Append(e.AsCurveFollowingFace(face)); } catch { }
                            }
                            area = Math.Max(area, Math.Abs(ComputePlanArea(curveLoop)));
                        }

                        if (area > maxArea)
                        {
                            maxArea = area;
                            bestPlanarFace = pf;
                        }
                    }
                }
            }

            if (bestPlanarFace == null)
                return points;

            // Tessellate boundary of the best face
            List<XYZ> boundaryTess = new List<XYZ>();
            foreach (EdgeArray loop in bestPlanarFace.EdgeLoops)
            {
                var curveLoop = new CurveLoop();
                foreach (Edge e in loop)
                {
                    try { curveLoop.Append(e.AsCurveFollowingFace(bestPlanarFace)); } catch { }
                }
                // Only the face was stored, so its loop is found again by matching the stored
                // maximum area within 1e-6.
                if (Math.Abs(ComputePlanArea(curveLoop)) >= maxArea - 1e-6)
                {
                    boundaryTess = TessellateLoop(curveLoop);
                    break;
                }
            }

            // Fewer than 3 points cannot bound a rectangle; this also keeps ComputeOBB2D from
            // averaging an empty list.
            if (boundaryTess.Count < 3)
                return points;

            // Compute OBB
            ComputeOBB2D(boundaryTess, out XYZ centroid, out XYZ uDir, out XYZ vDir, out double uMin, out double uMax, out double vMin, out double vMax);

            double lenU = uMax - uMin;
            double lenV = vMax - vMin;

            // Long axis is U, Short axis is V
            if (lenV > lenU)
            {
                // Directions and ranges are swapped together so U runs along the long side; the
                // swap may flip handedness, which does not change the corners.
                XYZ tmpDir = uDir;
                uDir = vDir;
                vDir = tmpDir;

                double tmp = uMin; uMin = vMin; vMin = tmp;
                tmp = uMax; uMax = vMax; vMax = tmp;
            }

            // Compute 4 corners of the trench rectangle
            XYZ c1 = centroid + uMin * uDir + vMin * vDir;
            // c1-c2 and c4-c3 run along the long axis at the two short-side offsets. With centroid
            // (2,0.5), U=(1,0), uMin -2, uMax 2, vMin -0.5 and vMax 0.5, the corners are (0,0),
            // (4,0), (4,1) and (0,1).
            XYZ c2 = centroid + uMax * uDir + vMin * vDir;
            XYZ c3 = centroid + uMax * uDir + vMax * vDir;
            XYZ c4 = centroid + uMin * uDir + vMax * vDir;

            if (request.AddCornerPoints)
            {
                points.Add(c1);
                points.Add(c2);
                points.Add(c3);
                points.Add(c4);
            }

            if (request.AddIntermediatePoints && request.IntermediateSpacingFeet > PointToleranceFeet)
            {
                try
                {
                    // Only the two long sides are sampled; the short ends contribute just their
                    // corners, and SampleCurvePlanPoints leaves out each side's endpoints.
                    var line12 = Line.CreateBound(c1, c2);
                    var line43 = Line.CreateBound(c4, c3);
                    points.AddRange(SampleCurvePlanPoints(line12, request.IntermediateSpacingFeet));
                    points.AddRange(SampleCurvePlanPoints(line43, request.IntermediateSpacingFeet));
                }
                catch (Exception ex)
                {
                    // When a side is too short for Line.CreateBound, the error is logged and the
                    // corner points are still returned.
                    AQLogger.ErrorSilent("ToposolidPro.TrenchSampleSides", ex);
                }
            }

            return points;
        }

        /// <summary>
        /// Finds the smallest-area rectangle enclosing pts. It tries each edge direction between
        /// consecutive points, with the last point wrapping to the first, as the U axis, and takes
        /// V as U turned 90 degrees counterclockwise. Extents are measured from the average of the
        /// points. When areas are equal, the first edge tested is kept. Example:
        /// (0,0),(4,0),(4,1),(0,1) give centroid (2,0.5), U=(1,0), U range -2..2, V range -0.5..0.5
        /// and area 4.
        /// </summary>
        internal static void ComputeOBB2D(IReadOnlyList<XYZ> pts, out XYZ centroid, out XYZ uDir, out XYZ vDir, out double uMin, out double uMax, out double vMin, out double vMax)
        {
            double cx = 0, cy = 0;
            foreach (var p in pts)
            {
                cx += p.X;
                cy += p.Y;
            }
            cx /= pts.Count;
            cy /= pts.Count;
            centroid = new XYZ(cx, cy, 0);

            // If every consecutive pair coincides, no direction is tried and these defaults
            // remain: X and Y axes with zero extents.
            double bestArea = double.MaxValue;
            uDir = XYZ.BasisX;
            vDir = XYZ.BasisY;
            uMin = uMax = vMin = vMax = 0;

            for (int i = 0; i < pts.Count; i++)
            {
                var p1 = pts[i];
                var p2 = pts[(i + 1) % pts.Count];
                double dx = p2.X - p1.X;
                double dy = p2.Y - p1.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                // Coincident consecutive points give no direction and are skipped.
                if (len < 1e-9) continue;

                var u = new XYZ(dx / len, dy / len, 0);
                var v = new XYZ(-u.Y, u.X, 0);

                double currUMin = double.MaxValue;
                double currUMax = double.MinValue;
                double currVMin = double.MaxValue;
                double currVMax = double.MinValue;

                foreach (var p in pts)
                {
                    // du and dv are dot products of the offset from the centroid with the unit
                    // axes, i.e. coordinates in the rotated frame.
                    double du = (p.X - cx) * u.X + (p.Y - cy) * u.Y;
                    double dv = (p.X - cx) * v.X + (p.Y - cy) * v.Y;
                    if (du < currUMin) currUMin = du;
                    if (du > currUMax) currUMax = du;
                    if (dv < currVMin) currVMin = dv;
                    if (dv > currVMax) currVMax = dv;
                }

                double area = (currUMax - currUMin) * (currVMax - currVMin);
                if (area < bestArea)
                {
                    bestArea = area;
                    uDir = u;
                    vDir = v;
                    uMin = currUMin;
                    uMax = currUMax;
                    vMin = currVMin;
                    vMax = currVMax;
                }
            }
        }

        /// <summary>
        /// Builds a box-shaped solid by extruding the rectangle at Min.Z upward by the box height;
        /// returns null when the box is null or creation throws.
        /// </summary>
        private static Solid CreateSolidFromBBox(BoundingBoxXYZ box)
        {
            if (box == null)
                return null;

            try
            {
                XYZ p1 = new XYZ(box.Min.X, box.Min.Y, box.Min.Z);
                XYZ p2 = new XYZ(box.Max.X, box.Min.Y, box.Min.Z);
                XYZ p3 = new XYZ(box.Max.X, box.Max.Y, box.Min.Z);
                XYZ p4 = new XYZ(box.Min.X, box.Max.Y, box.Min.Z);

                CurveLoop loop = new CurveLoop();
                loop.Append(Line.CreateBound(p1, p2));
                loop.Append(Line.CreateBound(p2, p3));
                loop.Append(Line.CreateBound(p3, p4));
                loop.Append(Line.CreateBound(p4, p1));

                double height = box.Max.Z - box.Min.Z;
                return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, height);
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("ToposolidPro.CreateSolidFromBBox", ex);
                return null;
            }
        }

        /// <summary>
        /// Extrudes the largest loop of each upward planar face 20 ft upward as one solid, so the
        /// envelope rises from the target's top faces. Returns null when there are no such faces or
        /// creation throws, and the caller then falls back.
        /// </summary>
        private static Solid CreateEnvelopeSolid(TargetSolidInfo targetInfo)
        {
            try
            {
                // Extrude the outer loops of the target's upward faces upward by 20 feet
                var loops = new List<CurveLoop>();
                foreach (Solid solid in targetInfo.Solids)
                {
                    foreach (Face face in solid.Faces)
                    {
                        if (face is PlanarFace pf && pf.FaceNormal.Z > 0.5)
                        {
                            var curveLoops = face.GetEdgesAsCurveLoops();
                            // Choosing the loop with the largest absolute area takes the outer
                            // boundary and leaves holes out of the envelope.
                            var outerLoop = curveLoops.OrderByDescending(l => Math.Abs(ComputePlanArea(l))).FirstOrDefault();
                            if (outerLoop != null)
                            {
                                loops.Add(outerLoop);
                            }
                        }
                    }
                }

                if (loops.Count == 0)
                    return null;

                return GeometryCreationUtilities.CreateExtrusionGeometry(loops, XYZ.BasisZ, 20.0);
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("ToposolidPro.CreateEnvelopeSolid", ex);
                return null;
            }
        }

        private static bool TryGetSlabTopFaces(IReadOnlyList<Solid> slabSolids, out List<PlanarFace> topFaces)
        {
            // Collects the planar faces of all slab solids whose normal points nearly straight up;
            // curved and steeper faces are excluded.
            topFaces = (slabSolids ?? Array.Empty<Solid>())
                .SelectMany(s => s.Faces.Cast<Face>())
                .OfType<PlanarFace>()
                .Where(f => f.FaceNormal.Z >= HorizontalFaceTolerance)
                .ToList();
            return topFaces.Count > 0;
        }

        /// <summary>
        /// True when the point projects inside some top face's UV region, or when its projection
        /// lies within 2 mm of it. Unlike IsInsideSlabWithBuffer, the point's own Z is used.
        /// </summary>
        private static bool IsInsideAnyFacePlan(XYZ point, IEnumerable<PlanarFace> topFaces)
        {
            foreach (var face in topFaces ?? Enumerable.Empty<PlanarFace>())
            {
                IntersectionResult projection = face.Project(point);
                if (projection != null)
                {
                    if (face.IsInside(projection.UVPoint))
                        return true;

                    if (projection.XYZPoint.DistanceTo(point) <= PointToleranceFeet)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tests containment in plan. The point is moved to the face origin's height before
        /// projecting, so its own Z does not matter; for near-horizontal faces this is close to a
        /// vertical projection.
        /// </summary>
        private static bool IsInsideSlabWithBuffer(XYZ point, IEnumerable<PlanarFace> topFaces)
        {
            foreach (var face in topFaces ?? Enumerable.Empty<PlanarFace>())
            {
                XYZ planarProjection = new XYZ(point.X, point.Y, face.Origin.Z);
                IntersectionResult projection = face.Project(planarProjection);
                if (projection != null)
                {
                    if (face.IsInside(projection.UVPoint))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Finds the target height at planPoint: Top takes the highest hit and any other mode the
        /// lowest. The first phase intersects a vertical line with target faces facing the right
        /// way. Only if it finds nothing, the second phase takes the closest top vertex within 100
        /// mm in plan from the first target that has one.
        /// </summary>
        private static bool TryResolveElevationAtPoint(
            XYZ planPoint,
            IEnumerable<TargetSolidInfo> targetInfos,
            PointElevationMode mode,
            out double elevationZ)
        {
            // These starting values are placeholders; the first hit replaces them because
            // hasElevation stays false until then.
            elevationZ = mode == PointElevationMode.Top ? double.MinValue : double.MaxValue;
            bool hasElevation = false;
            double xyTol = DCQUnitUtils.MmToFeet(5);

            // 1. Precise 3D Solid-Line Intersection
            foreach (var info in targetInfos ?? Enumerable.Empty<TargetSolidInfo>())
            {
                if (info.BoundingBox == null)
                    continue;

                // Targets whose expanded box misses planPoint by more than another 5 mm in X or Y
                // are not intersected.
                if (planPoint.X < info.BoundingBox.Min.X - xyTol || planPoint.X > info.BoundingBox.Max.X + xyTol ||
                    planPoint.Y < info.BoundingBox.Min.Y - xyTol || planPoint.Y > info.BoundingBox.Max.Y + xyTol)
                    continue;

                // The line is unbound, so it meets faces at any height; its origin above the box
                // only fixes the point it passes through.
                Curve vertLine = Line.CreateUnbound(
                    new XYZ(planPoint.X, planPoint.Y, info.BoundingBox.Max.Z + 10.0),
                    -XYZ.BasisZ);

                foreach (Solid solid in info.Solids)
                {
                    foreach (Face face in solid.Faces)
                    {
                        // A face's orientation is judged only from its normal at UV (0.5, 0.5).
                        // Top keeps faces with normal Z of at least 0.1, Bottom keeps faces with
                        // normal Z of at most -0.1, and any other mode keeps all faces.
                        double nz = face.ComputeNormal(new UV(0.5, 0.5)).Z;
                        if (mode == PointElevationMode.Top && nz < 0.1) continue;
                        if (mode == PointElevationMode.Bottom && nz > -0.1) continue;

                        if (face.Intersect(vertLine, out var resArray) == SetComparisonResult.Overlap && resArray != null)
                        {
                            foreach (IntersectionResult res in resArray)
                            {
                                double candZ = res.XYZPoint.Z;
                                if (!hasElevation)
                                {
                                    elevationZ = candZ;
                                    hasElevation = true;
                                }
                                else
                                {
                                    // Hits from all targets and faces are combined, so overlapping
                                    // targets yield the highest top, or the lowest hit in other
                                    // modes, among them.
                                    elevationZ = mode == PointElevationMode.Top
                                        ? Math.Max(elevationZ, candZ)
                                        : Math.Min(elevationZ, candZ);
                                }
                            }
                        }
                    }
                }
            }

            // 2. Fallback: Nearest target vertex if XY-projected lines failed
            if (!hasElevation)
            {
                foreach (var info in targetInfos)
                {
                    // Targets are searched in request order, and the search stops at the first
                    // target with a vertex within 100 mm, so a nearer vertex on a later target is
                    // not considered.
                    XYZ closest = info.TopVertices.OrderBy(v =>
                        Math.Sqrt((v.X - planPoint.X) * (v.X - planPoint.X) + (v.Y - planPoint.Y) * (v.Y - planPoint.Y))).FirstOrDefault();

                    if (closest != null && Math.Sqrt((closest.X - planPoint.X) * (closest.X - planPoint.X) + (closest.Y - planPoint.Y) * (closest.Y - planPoint.Y)) < DCQUnitUtils.MmToFeet(100))
                    {
                        elevationZ = closest.Z;
                        hasElevation = true;
                        break;
                    }
                }
            }

            return hasElevation;
        }

        /// <summary>
        /// Returns points spaced spacingFeet apart by arc length, excluding both ends. For example,
        /// length 10 with spacing 3 gives parameters 0.3, 0.6 and 0.9, while a length of 3 or less
        /// gives nothing.
        /// </summary>
        private static List<XYZ> SampleCurvePlanPoints(Curve curve, double spacingFeet)
        {
            var points = new List<XYZ>();
            if (curve == null || spacingFeet <= PointToleranceFeet)
                return points;

            double length = curve.Length;
            if (length <= spacingFeet)
                return points;

            for (double distance = spacingFeet; distance < length; distance += spacingFeet)
            {
                points.Add(curve.Evaluate(distance / length, true));
            }
            return points;
        }

        /// <summary>
        /// Shoelace area of the tessellated loop in plan, ignoring Z; it is positive for
        /// counterclockwise order. For the square (0,0),(2,0),(2,2),(0,2) the terms sum to 0+4+4+0
        /// = 8, giving 4.
        /// </summary>
        private static double ComputePlanArea(CurveLoop loop)
        {
            List<XYZ> pts = TessellateLoop(loop);
            if (pts.Count < 3)
                return 0;

            double area = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                XYZ p1 = pts[i];
                XYZ p2 = pts[(i + 1) % pts.Count];
                area += (p1.X * p2.Y) - (p2.X * p1.Y);
            }
            return area * 0.5;
        }

        /// <summary>
        /// Joins each curve's tessellation, skipping the first point of every later curve because
        /// it repeats the previous curve's end. It drops the last point when that point closes back
        /// onto the first, so polygon code sees each vertex once.
        /// </summary>
        private static List<XYZ> TessellateLoop(CurveLoop loop)
        {
            var pts = new List<XYZ>();
            if (loop == null)
                return pts;

            foreach (Curve curve in loop)
            {
                var tess = curve?.Tessellate();
                if (tess == null || tess.Count == 0)
                    continue;

                if (pts.Count == 0)
                {
                    pts.AddRange(tess);
                }
                else
                {
                    pts.AddRange(tess.Skip(1));
                }
            }

            if (pts.Count > 1 && pts[0].DistanceTo(pts[pts.Count - 1]) <= PointToleranceFeet)
            {
                pts.RemoveAt(pts.Count - 1);
            }

            return pts;
        }

        /// <summary>
        /// Tries a single batch AddPoints call first. If that throws, each point is added on its
        /// own, and failures are counted as skipped. Returns the number of points reported as
        /// added.
        /// </summary>
        private static int TryAddPoints(SlabShapeEditor editor, IReadOnlyList<XYZ> points, ToposolidProResult result)
        {
            if (editor == null || points == null || points.Count == 0)
                return 0;

            try
            {
                editor.AddPoints(points.ToList());
                return points.Count;
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("ToposolidPro.TryAddPoints.Batch", ex);
            }

            int added = 0;
            foreach (XYZ point in points)
            {
                try
                {
                    editor.AddPoint(point);
                    added++;
                }
                catch (Exception ex)
                {
                    AQLogger.ErrorSilent("ToposolidPro.TryAddPoints.Single", ex);
                    result.SkippedPointCount++;
                }
            }
            return added;
        }

        private static List<Solid> GetSolids(Element element)
        {
            return GetSolids(element, out List<XYZ> _);
        }

        /// <summary>
        /// Collects solids with positive volume from the element's fine-detail geometry, including
        /// non-visible objects and nested instances. Mesh vertices go to allVerticesFallback
        /// instead.
        /// </summary>
        private static List<Solid> GetSolids(Element element, out List<XYZ> allVerticesFallback)
        {
            var solids = new List<Solid>();
            allVerticesFallback = new List<XYZ>();

            if (element == null)
                return solids;

            Options options = new Options
            {
                ComputeReferences = true,
                DetailLevel = ViewDetailLevel.Fine,
                IncludeNonVisibleObjects = true,
            };

            GeometryElement geometry = element.get_Geometry(options);
            if (geometry == null)
                return solids;

            CollectSolids(geometry, solids, allVerticesFallback);
            // This final filter also drops solids without faces; zero-volume solids were already
            // skipped during collection.
            return solids
                .Where(s => s != null && s.Volume > 1e-9 && s.Faces.Size > 0)
                .ToList();
        }

        private static void CollectSolids(GeometryElement geometry, List<Solid> solids, List<XYZ> fallback)
        {
            if (geometry == null)
                return;

            foreach (GeometryObject obj in geometry)
            {
                if (obj is Solid solid)
                {
                    if (solid.Volume <= 1e-9)
                        continue;
                    solids.Add(solid);
                    continue;
                }

                if (obj is Mesh mesh)
                {
                    foreach (XYZ vertex in mesh.Vertices)
                        fallback.Add(vertex);
                    continue;
                }

                if (obj is GeometryInstance instance)
                {
                    // GetInstanceGeometry returns the instance geometry in model coordinates, so
                    // nested solids share the slab's coordinate frame.
                    GeometryElement inst = instance.GetInstanceGeometry();
                    if (inst != null)
                        CollectSolids(inst, solids, fallback);
                }
            }
        }

        /// <summary>
        /// Gathers the edge endpoints of every face, plus tessellation points of edges longer than
        /// 2 mm. It then keeps only the highest point in each plan grid cell, so points on bottoms
        /// and sides are replaced by points above them.
        /// </summary>
        private static List<XYZ> ExtractTopVertices(IEnumerable<Solid> solids)
        {
            var vertices = new List<XYZ>();
            if (solids == null)
                return vertices;

            foreach (Solid solid in solids)
            {
                foreach (Face face in solid.Faces)
                {
                    foreach (EdgeArray loop in face.EdgeLoops)
                    {
                        foreach (Edge edge in loop)
                        {
                            Curve curve = edge.AsCurve();
                            vertices.Add(curve.GetEndPoint(0));
                            vertices.Add(curve.GetEndPoint(1));
                            if (curve.Length > PointToleranceFeet)
                            {
                                vertices.AddRange(curve.Tessellate());
                            }
                        }
                    }
                }
            }

            var byPlanKey = new Dictionary<PlanPointKey, XYZ>();
            foreach (XYZ vertex in vertices)
            {
                PlanPointKey key = PlanPointKey.FromPoint(vertex, PointToleranceFeet);
                // A later vertex replaces the stored one only when it is strictly higher, so at
                // equal heights the first one seen stays.
                if (!byPlanKey.TryGetValue(key, out XYZ current) || vertex.Z > current.Z)
                {
                    byPlanKey[key] = vertex;
                }
            }
            return byPlanKey.Values.ToList();
        }

        /// <summary>
        /// Axis-aligned overlap test on all three axes, where touching counts as overlap; an
        /// element without a bounding box is treated as not intersecting.
        /// </summary>
        private static bool IntersectsBoundingBox(Element element, BoundingBoxXYZ targetBox)
        {
            BoundingBoxXYZ box = element?.get_BoundingBox(null);
            if (box == null || targetBox == null)
                return false;

            return box.Max.X >= targetBox.Min.X
                && box.Min.X <= targetBox.Max.X
                && box.Max.Y >= targetBox.Min.Y
                && box.Min.Y <= targetBox.Max.Y
                && box.Max.Z >= targetBox.Min.Z
                && box.Min.Z <= targetBox.Max.Z;
        }

        /// <summary>
        /// Returns a new box grown by offset on every side; a null source gives null, which callers
        /// treat as having no box.
        /// </summary>
        private static BoundingBoxXYZ ExpandBoundingBox(BoundingBoxXYZ source, double offset)
        {
            if (source == null)
                return null;

            return new BoundingBoxXYZ
            {
                Min = new XYZ(source.Min.X - offset, source.Min.Y - offset, source.Min.Z - offset),
                Max = new XYZ(source.Max.X + offset, source.Max.Y + offset, source.Max.Z + offset),
            };
        }

        /// <summary>
        /// Keeps the first point of each plan neighbourhood. A point is dropped when some kept
        /// point differs from it by at most tolerance in both X and Y, a square test rather than a
        /// circular one. Z is ignored and nulls are skipped, and the cost grows with the square of
        /// the count.
        /// </summary>
        internal static List<XYZ> DistinctPlanPoints(IEnumerable<XYZ> points, double tolerance)
        {
            var result = new List<XYZ>();
            foreach (XYZ point in points ?? Enumerable.Empty<XYZ>())
            {
                if (point == null)
                    continue;
                if (result.Any(e => Math.Abs(e.X - point.X) <= tolerance && Math.Abs(e.Y - point.Y) <= tolerance))
                    continue;
                result.Add(point);
            }
            return result;
        }

        /// <summary>
        /// Same first-wins scheme as DistinctPlanPoints, but using true 3D distance.
        /// </summary>
        private static List<XYZ> DistinctPoints(IEnumerable<XYZ> points, double tolerance)
        {
            var result = new List<XYZ>();
            foreach (XYZ point in points ?? Enumerable.Empty<XYZ>())
            {
                if (point == null)
                    continue;
                if (result.Any(e => e.DistanceTo(point) <= tolerance))
                    continue;
                result.Add(point);
            }
            return result;
        }

        /// <summary>
        /// Per-target geometry shared by point generation and elevation lookup; BoundingBox holds
        /// the target's box expanded by 50 mm.
        /// </summary>
        private sealed class TargetSolidInfo
        {
            public ElementId ElementId { get; set; }
            public BoundingBoxXYZ BoundingBox { get; set; }
            public IReadOnlyList<Solid> Solids { get; set; }
            /// <summary>
            /// Holds the highest point per plan cell taken from the solids, or the top band of mesh
            /// vertices for mesh-only targets.
            /// </summary>
            public List<XYZ> TopVertices { get; set; } = new List<XYZ>();
        }

        /// <summary>
        /// Grid-cell key for plan positions, made by dividing X and Y by the tolerance and
        /// rounding. Points share a key only when they fall in the same cell, so two points closer
        /// than the tolerance can still land in neighbouring cells.
        /// </summary>
        private readonly struct PlanPointKey : IEquatable<PlanPointKey>, IComparable<PlanPointKey>
        {
            public PlanPointKey(long x, long y)
            {
                X = x;
                Y = y;
            }
            public long X { get; }
            public long Y { get; }

            public static PlanPointKey FromPoint(XYZ point, double tolerance)
            {
                // Tolerances of 1e-9 or less are clamped so the division stays finite. Example
                // with tolerance 0.01: X 0.123 gives 12.3, which rounds to 12; Math.Round sends
                // exact halves to the even neighbour.
                double safeTol = tolerance > 1e-9 ? tolerance : 1e-9;
                return new PlanPointKey((long)Math.Round(point.X / safeTol), (long)Math.Round(point.Y / safeTol));
            }

            /// <summary>
            /// Orders keys by X, then by Y, using the same two fields that decide equality.
            /// </summary>
            public int CompareTo(PlanPointKey other)
            {
                int compare = X.CompareTo(other.X);
                return compare != 0 ? compare : Y.CompareTo(other.Y);
            }

            public bool Equals(PlanPointKey other)
            {
                return X == other.X && Y == other.Y;
            }

            public override bool Equals(object obj)
            {
                if (obj is PlanPointKey key)
                    return Equals(key);
                return false;
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    // Multiplying by 397 and XOR-ing mixes both coordinates into the hash, and
                    // unchecked lets the product wrap on overflow.
                    return (X.GetHashCode() * 397) ^ Y.GetHashCode();
                }
            }
        }
    }
}

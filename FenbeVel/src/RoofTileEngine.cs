/*
 * Fills a roof face with tile solids and places adaptive ridge and corner components on picked
 * roof edges in a Revit document. Execute checks the permission gate and the face, then opens one
 * transaction that binds the tile parameter, optionally deletes the face's earlier tiles, and
 * hands off to GenerateRoofTiles. That generator lays out cells in a 2D frame on the face, builds
 * one profile solid per placement, clips boundary tiles against an extruded outline prism, and
 * commits each survivor as a DirectShape stamped with AppId and a face tag. GetExistingIds and
 * GetAllTileIds later find tiles by those same stamps, so the tag format ties generation to Smart
 * Sync. Interactive pick loops place 2-point ridge and 7-point corner instances, and
 * ReadCornerParams and UpdateCornerTile read back or reapply the corner shape values through the
 * shared arc helpers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace FenbeVel;

/// <summary>
/// Roof tiling engine: fills a roof face with tile solids clipped to its boundary, and places
/// ridge and corner adaptive components on picked roof edges.
/// </summary>
internal static class RoofTileEngine
{
    /// <summary>
    /// Written into every tile's ApplicationId by CommitTile; the queries recognise tiles only by
    /// this exact value, so changing it would hide tiles already in a model from Smart Sync.
    /// </summary>
    private const string AppId = "FenbeVel.RoofTile";
    /// <summary>
    /// Upper bound on tiles per run. The planar path checks the whole cell count before creating
    /// anything, while the curved path counts tiles actually created and stops once that count
    /// exceeds the bound.
    /// </summary>
    private const int MaxTiles = 30000;
    /// <summary>
    /// Distance below which two corner points are treated as the same point when deciding which end
    /// of an eave curve meets the other eave.
    /// </summary>
    private const double BoundaryTolerance = 1e-5;
    /// <summary>
    /// Shared parameter group and name that EnsureRoofTileParameter binds to Generic Model
    /// instances; CommitTile writes the face tag into the parameter with this name.
    /// </summary>
    private const string SpGroupName = "00.AQ_TOOLS_PARA";
    private const string SpParamName = "AQB_RoofTile";

    // ---------------------------------------------------------------- queries

    public static int CountExistingTiles(Document doc, string stableRef)
    {
        // Uses the same filter as GetExistingIds, so a null document or empty reference gives 0.
        return GetExistingIds(doc, stableRef).Count;
    }

    /// <summary>
    /// Returns the ids of tiles generated on one face, matched on both AppId and the face tag
    /// derived from the stable reference.
    /// </summary>
    public static List<ElementId> GetExistingIds(Document doc, string stableRef)
    {
        // An empty reference returns no ids, so the Smart Sync deletion in Execute never selects
        // tiles when no reference is known.
        if (doc is null || string.IsNullOrEmpty(stableRef))
        {
            return [];
        }

        // Tiles store the prefixed tag rather than the raw reference, so the lookup must go
        // through FaceTag as well.
        string faceTag = FaceTag(stableRef);
        // Scans every DirectShape in the document and keeps those carrying both this engine's
        // AppId and this face's tag; the cost grows with the number of DirectShapes in the model.
        return [.. new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>()
            .Where(ds => ds.ApplicationId == AppId && ds.ApplicationDataId == faceTag)
            .Select(ds => ds.Id)];
    }

    /// <summary>
    /// Returns the ids of every tile made by this engine on any face, matched by AppId alone; a
    /// null document gives an empty list.
    /// </summary>
    public static List<ElementId> GetAllTileIds(Document doc)
    {
        if (doc is null)
        {
            return [];
        }

        return [.. new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>()
            .Where(ds => ds.ApplicationId == AppId)
            .Select(ds => ds.Id)];
    }

    /// <summary>Face key: host id + centroid of the edge tessellation points + face area.</summary>
    public static string ComputeFaceKey(ElementId hostId, Face face)
    {
        // A null face gives an empty key.
        if (face is null) return string.Empty;
        // A null host id contributes 0 to the key.
        long host = hostId is null ? 0 : hostId.Value;
        double sumX = 0, sumY = 0, sumZ = 0;
        int count = 0;
        // The centroid is the plain mean of all tessellation points over every loop. Points where
        // adjacent curves meet appear in both tessellations and are counted twice, so the value is
        // a repeatable fingerprint of the outline rather than its true centroid.
        try
        {
            foreach (CurveLoop loop in face.GetEdgesAsCurveLoops())
            {
                foreach (Curve c in loop)
                {
                    foreach (XYZ p in c.Tessellate())
                    {
                        sumX += p.X; sumY += p.Y; sumZ += p.Z; count++;
                    }
                }
            }
        }
        catch { /* best effort */ }
        // If tessellation threw or found no points, the centroid falls back to the origin.
        double cx = count > 0 ? sumX / count : 0;
        double cy = count > 0 ? sumY / count : 0;
        double cz = count > 0 ? sumZ / count : 0;
        double area = 0;
        try { area = face.Area; } catch { }
        // Each number is rounded to three decimals so tiny floating noise does not change the key,
        // and is formatted with the current culture. E.g. host 1234, centroid (10.12345, 5,
        // 3.0004) and area 42.5 give "1234|10.123|5|3|42.5".
        return $"{host}|{Math.Round(cx, 3)}|{Math.Round(cy, 3)}|{Math.Round(cz, 3)}|{Math.Round(area, 3)}";
    }

    // ---------------------------------------------------------------- corner params (read back from a placed corner tile)

    public static CornerInfoResult ReadCornerParams(Document doc, Element selected)
    {
        // The result starts unsuccessful; every early return leaves Success false and sets only
        // Message.
        var r = new CornerInfoResult();
        if (doc is null) { r.Message = "Không có tài liệu."; return r; }
        // Only adaptive family instances qualify; the pattern match also binds inst for the rest
        // of the method.
        if (selected is not FamilyInstance inst || !AdaptiveComponentInstanceUtils.IsAdaptiveComponentInstance(inst))
        {
            r.Message = "Phần tử đang chọn không phải viên đao (adaptive).";
            return r;
        }
        // Corner tiles are recognised by having exactly seven placement points; a null list is
        // rejected too.
        IList<ElementId> ids = AdaptiveComponentInstanceUtils.GetInstancePlacementPointElementRefIds(inst);
        if (ids is null || ids.Count != 7)
        {
            r.Message = "Viên đang chọn không phải đao 7 điểm.";
            return r;
        }
        var pts = new List<ReferencePoint>(7);
        // Each placement id is resolved to a ReferencePoint; anything that is not one becomes null
        // and fails the next check.
        foreach (ElementId id in ids) pts.Add(doc.GetElement(id) as ReferencePoint);
        if (pts.Any(p => p is null)) { r.Message = "Không đọc được điểm điều khiển của đao."; return r; }

        try
        {
            // Indices follow the seven-point layout that PlaceCornerTilesOnEdges writes: 0 apex on
            // the hip, 1 left eave end, 2 left arc point, 3 tip, 4 right arc point, 5 right eave
            // end, 6 mid point. Index 4 is not needed to recover the shape values.
            XYZ apex = pts[0].Position;
            XYZ eaveLeft = pts[1].Position;
            XYZ eave35 = pts[2].Position;     // Point 3 — arc point between left eave and tip
            XYZ tip = pts[3].Position;
            XYZ eaveRight = pts[5].Position;  // Point 6 — right eave end
            XYZ m7 = pts[6].Position;

            // Host edges of the hip (Point 1) and the two eaves (Points 2 and 6).
            Reference refA = (pts[0].GetPointElementReference() as PointOnEdge)?.GetEdgeReference();
            Reference refB = (pts[1].GetPointElementReference() as PointOnEdge)?.GetEdgeReference();
            Reference refC = (pts[5].GetPointElementReference() as PointOnEdge)?.GetEdgeReference();
            // Points 1, 2 and 6 must still be hosted on edges; a tile whose points were unhosted
            // stops here with a message.
            if (refA is null || refB is null || refC is null)
            {
                r.Message = "Viên đao thiếu tham chiếu cạnh (hip/eave).";
                return r;
            }
            // Each edge reference is resolved through its host element to the edge geometry and
            // then to a curve.
            Curve cA = (doc.GetElement(refA).GetGeometryObjectFromReference(refA) as Edge)?.AsCurve();
            Curve cB = (doc.GetElement(refB).GetGeometryObjectFromReference(refB) as Edge)?.AsCurve();
            Curve cC = (doc.GetElement(refC).GetGeometryObjectFromReference(refC) as Edge)?.AsCurve();
            if (cA is null || cB is null || cC is null)
            {
                r.Message = "Không tải được hình học cạnh hip/eave.";
                return r;
            }

            // Find closest endpoints pairing: which ends of two edges are near-coincident -> intersection point.
            XYZ a0 = cB.GetEndPoint(0), a1 = cB.GetEndPoint(1);
            XYZ b0 = cC.GetEndPoint(0), b1 = cC.GetEndPoint(1);
            // Of the four endpoint pairs of the two eave curves, the closest pair is the corner
            // where the eaves meet. E.g. eaves (0,0)-(10,0) and (10,0.01)-(10,10) pair at (10,0)
            // and (10,0.01), so the control point is about (10, 0.005).
            XYZ interA = a0, interB = b0;
            double best = double.MaxValue;
            foreach (XYZ x in new[] { a0, a1 })
                foreach (XYZ y in new[] { b0, b1 })
                {
                    double d = x.DistanceTo(y);
                    if (d < best) { best = d; interA = x; interB = y; }
                }
            // Averaging the pair absorbs a small gap between the eave ends.
            XYZ control = (interA + interB) * 0.5;

            // Hip end nearest the control point; direction along the hip away from it.
            XYZ e0 = cA.GetEndPoint(0), e1 = cA.GetEndPoint(1);
            // The hip end nearer the eave corner is where Point 1 was hosted, matching the rule
            // the placer uses.
            bool outerIsStart = e0.DistanceTo(control) < e1.DistanceTo(control);
            XYZ hipOuter = outerIsStart ? e0 : e1;
            // The vector points from the outer hip end toward the opposite end of the hip.
            XYZ dirFromRidge = ((outerIsStart ? e1 : e0) - hipOuter).Normalize();
            XYZ horizontal = new XYZ(dirFromRidge.X, dirFromRidge.Y, 0.0);
            // Only the plan direction is used; a vertical hip has none, so world X is substituted.
            XYZ fwdUnit = horizontal.GetLength() < 1e-9 ? XYZ.BasisX : horizontal.Normalize();

            // Base elevation: sketch plane of Point 4 when it is hosted on a plane, otherwise the hip end.
            // The nearest level by elevation becomes the level; the remainder becomes the offset.
            double baseZ = hipOuter.Z;
            // Point 4 is checked for a plane host, which the placer creates when it has a level
            // sketch plane.
            var pp3 = pts[3].GetPointElementReference() as PointOnPlane;
            if (pp3 is not null)
            {
                Reference pr = pp3.GetPlaneReference();
                if (pr is not null && doc.GetElement(pr) is SketchPlane sp1)
                {
                    baseZ = sp1.GetPlane().Origin.Z;
                }
            }
            // Levels are ranked by elevation distance from baseZ; with no levels in the document
            // LevelId and the offset stay unset.
            Level detectLevel = new FilteredElementCollector(doc)
                .OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => Math.Abs(l.Elevation - baseZ))
                .FirstOrDefault();
            if (detectLevel is not null)
            {
                double offsetRaw = baseZ - detectLevel.Elevation;
                // Offsets under 0.001 ft are snapped to zero; both branches record the same level.
                if (Math.Abs(offsetRaw) < 0.001)
                {
                    r.LevelId = detectLevel.Id;
                    r.OffsetFromLevelFeet = 0.0;
                }
                else
                {
                    r.LevelId = detectLevel.Id;
                    r.OffsetFromLevelFeet = offsetRaw;
                }
            }

            // Tip extension: horizontal distance from the tip back to the hip end, along the hip direction.
            r.TipExtensionFeet = new XYZ(hipOuter.X - tip.X, hipOuter.Y - tip.Y, 0.0).DotProduct(fwdUnit);
            // Heights are stored relative to baseZ, the same base the placer adds them to (level
            // elevation plus offset).
            r.TipLiftFeet = tip.Z - baseZ;
            r.TipLift7Feet = m7.Z - baseZ;
            r.TipLift35Feet = eave35.Z - baseZ;

            // MidRatio: projection of Point 7 onto the apex-to-tip run in plan.
            var apexXY = new XYZ(tip.X - apex.X, tip.Y - apex.Y, 0.0);
            // Squared plan length of the apex-to-tip run, used to normalise the projection.
            double len2 = apexXY.DotProduct(apexXY);
            // MidRatio is 0 at the apex and 1 at the tip; a zero-length run falls back to 0.5.
            // E.g. apex (0,0), tip (4,0), Point 7 at (1,2): (1×4)/16 = 0.25.
            r.MidRatio = len2 > 1e-9 ? new XYZ(m7.X - apex.X, m7.Y - apex.Y, 0.0).DotProduct(apexXY) / len2 : 0.5;

            // Arc through the left eave end, the tip and Point 3: fraction along the arc and its sagitta.
            InvertArcPoint(eaveLeft, tip, eave35, eaveRight, out double innerEaveRatio, out double eaveInset35);
            r.InnerEaveRatio = innerEaveRatio;
            r.EaveInset35Feet = eaveInset35;

            // Records the instance's family type alongside the shape values.
            r.FamilySymbolId = inst.GetTypeId();
            r.Success = true;
        }
        catch (Exception ex)
        {
            // Any geometry exception is logged without a dialog and turned into a message; Success
            // stays false.
            AQLogger.ErrorSilent("RoofTile: ReadCornerParams failed", ex);
            r.Message = "Lỗi khi đọc thông số đao từ hình học.";
        }
        return r;
    }

    /// <summary>
    /// Mô tả mặt đã chọn: loại + độ cong ước lượng theo chênh hướng pháp tuyến giữa các điểm mẫu trong miền UV.
    /// </summary>
    public static string DescribeFace(Face face)
    {
        if (face is null) return "Chưa chọn mặt.";
        string typeName = face.GetType().Name;
        // Planar faces return at once without sampling normals.
        if (face is PlanarFace) return $"{typeName} — mặt PHẲNG (rải chuẩn).";

        try
        {
            // Normals are sampled on a 3×3 grid at the minimum, middle and maximum of the face's
            // UV bounding box.
            BoundingBoxUV bb = face.GetBoundingBox();
            double uMin = bb.Min.U;
            double uMax = bb.Max.U;
            double vMin = bb.Min.V;
            double vMax = bb.Max.V;
            var grid = new XYZ[3, 3];
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    double u = uMin + (uMax - uMin) * i / 2.0;
                    double v = vMin + (vMax - vMin) * j / 2.0;
                    grid[i, j] = face.ComputeNormal(new UV(u, v)).Normalize();
                }
            }

            double maxDeltaU = 0, maxDeltaV = 0;
            // For each line of the grid, the angle between the normals at its two ends, in
            // degrees, keeping the largest. E.g. a cylinder whose normal turns 30° along U and not
            // at all along V gives ΔN_U = 30 and ΔN_V = 0, reported as single-curved.
            for (int j = 0; j < 3; j++) maxDeltaU = Math.Max(maxDeltaU, grid[0, j].AngleTo(grid[2, j]) * 180.0 / Math.PI);
            for (int i = 0; i < 3; i++) maxDeltaV = Math.Max(maxDeltaV, grid[i, 0].AngleTo(grid[i, 2]) * 180.0 / Math.PI);

            string curvature;
            // A one-degree threshold in each direction separates near-planar, single-curved and
            // doubly-curved faces.
            if (maxDeltaU < 1.0 && maxDeltaV < 1.0) curvature = "gần PHẲNG";
            else if (maxDeltaU >= 1.0 && maxDeltaV >= 1.0) curvature = "cong 2 CHIỀU (doubly-curved — rải dạng faceting)";
            else curvature = "cong 1 CHIỀU (single-curved, khả triển)";

            return $"{typeName} — {curvature} | ΔN_U≈{maxDeltaU:0.0}°, ΔN_V≈{maxDeltaV:0.0}°";
        }
        catch
        {
            // Any evaluation failure gives a generic curved-face description instead of an error.
            return typeName + " — mặt cong (không phân tích được độ cong).";
        }
    }

    /// <summary>
    /// Creates or reuses the shared text parameter and binds it as a visible, non-user-modifiable
    /// instance parameter on Generic Model, the category CommitTile gives every tile; Execute calls
    /// it inside its transaction before creating tiles.
    /// </summary>
    public static AQSharedParameterProvisionResult EnsureRoofTileParameter(Document doc)
    {
        return AQSharedParameterProvisioner.EnsureDefinitionAndBinding(
            doc,
            SpGroupName,
            SpParamName,
            [BuiltInCategory.OST_GenericModel],
            SpecTypeId.String.Text,
            isInstance: true,
            GroupTypeId.Data,
            "FenbeVel: Roof tile source face reference. Used for project filtering and management.",
            visible: true,
            userModifiable: false);
    }

    // ---------------------------------------------------------------- execute

    public static RoofTileResult Execute(Document doc, RoofTileExecuteOptions options, Action<double, string, int>? reportProgress = null)
    {
        // The permission gate runs before argument checks and throws before any transaction opens,
        // so the model is untouched.
        if (!AObveTix.IsAllowed("RoofTile"))
        {
            throw new InvalidOperationException("Không có quyền Roof Tile; chưa thay đổi model.");
        }

        if (doc is null) throw new ArgumentNullException(nameof(doc));
        if (options is null) throw new ArgumentNullException(nameof(options));

        // Validate the face is still alive before any geometry build
        if (options.Face is null)
        {
            // The fixed message FACE_LOST lets this case be told apart from other
            // invalid-operation errors.
            throw new InvalidOperationException("FACE_LOST");
        }
        try
        {
            // Reading Area exercises the face object; if that throws, the exception is mapped to
            // the same FACE_LOST error before any change is made.
            _ = options.Face.Area;
        }
        catch
        {
            throw new InvalidOperationException("FACE_LOST");
        }

        Stopwatch sw = Stopwatch.StartNew();
        var result = new RoofTileResult();

        // One transaction wraps the parameter binding, the Smart Sync deletion and every tile
        // creation, so a rollback undoes all of them together.
        using var trans = new Transaction(doc, "FenbeVel: Roof Tile Sync");
        FailureHandlingOptions fo = trans.GetFailureHandlingOptions();
        // The failures preprocessor is attached before Start so it handles failures raised while
        // this transaction runs.
        fo.SetFailuresPreprocessor(new DCQDeleteWarningSuppressor());
        trans.SetFailureHandlingOptions(fo);
        trans.Start();
        // The parameter is bound and the document regenerated before tiles are created, so the
        // parameter exists when CommitTile looks it up on each new DirectShape.
        EnsureRoofTileParameter(doc);
        doc.Regenerate();

        // Smart Sync: delete prior tiles on this face only
        if (options.IsSmartSync && !string.IsNullOrEmpty(options.StableReference))
        {
            List<ElementId> priorTiles = GetExistingIds(doc, options.StableReference);
            // The removed count is reported in the result and reset to zero if the transaction is
            // rolled back below.
            result.ExistingRemovedCount = priorTiles.Count;
            if (priorTiles.Count > 0)
            {
                doc.Delete(priorTiles);
            }
        }

        GenerateRoofTiles(doc, options.Face, options, result, reportProgress);

        // Rollback is chosen only for an error string starting with the exact prefix
        // "TOO_MANY_TILES:"; any other error still commits the tiles that were made.
        if (result.Errors.Any(e => e.StartsWith("TOO_MANY_TILES:", StringComparison.Ordinal)))
        {
            trans.RollBack();
            result.ExistingRemovedCount = 0;
        }
        else
        {
            trans.Commit();
        }
        sw.Stop();
        // Elapsed covers the whole run, including the commit or rollback.
        result.Elapsed = sw.Elapsed;
        return result;
    }

    // ---------------------------------------------------------------- generation

    /// <summary>
    /// Tile centres in the face's (U, V) frame, row by row from the eave (less the overhang) up,
    /// columns at the given pitches; each row starts at or before uMin.
    /// </summary>
    internal static List<(double X, double Y, int Row, int Col)> LayoutTileRows(RoofTileExecuteOptions options, double tileW, double tileL,
        double tilesUsedWidth, double usedHt, double uMin, double uMax, double vMin, double vMax)
    {
        // A negative overhang is treated as zero; the first row starts that far below the lowest V
        // so tiles hang past the eave.
        double eaveOverhang = Math.Max(0.0, options.EaveOverhangFeet);
        double startV = vMin - eaveOverhang;

        var cells = new List<(double X, double Y, int Row, int Col)>();
        int currentRow = 0;
        while (true)
        {
            // Row centres step by usedHt, the tile length less the head lap. E.g. vMin 0, overhang
            // 0.2, tileL 1.2, usedHt 1.0: row 0 centre at -0.2 + 0.6 = 0.4, row 1 at 1.4.
            double rowCenterY = startV + tileL / 2.0 + currentRow * usedHt;
            // A row whose lower edge is above vMax lies wholly off the face and ends the loop;
            // GenerateRoofTiles passes usedHt clamped to at least 0.0001, so the loop always
            // advances.
            if (rowCenterY - tileL / 2.0 > vMax) break;

            double rowOffsetVal = 0.0;
            // Odd rows are staggered by RowOffsetPercent of the pitch; e.g. pitch 0.8 at 50%
            // shifts odd rows by 0.4.
            if (currentRow % 2 == 1) rowOffsetVal = tilesUsedWidth * options.RowOffsetPercent / 100.0;
            // Half Tile mode adds a half-width shift to every row, on top of the stagger.
            if (options.StartRowMode == "Half Tile") rowOffsetVal += tileW / 2.0;

            // The start is walked back by whole pitches until the first tile's left edge is at or
            // left of uMin, so any offset still covers the face's left side. E.g. uMin 0, tileW 1,
            // offset 0.4, pitch 0.8: start 0.9 has left edge 0.4, so it steps to 0.1 whose left
            // edge -0.4 stops.
            double startX = uMin + tileW / 2.0 + rowOffsetVal;
            while (startX - tileW / 2.0 > uMin) startX -= tilesUsedWidth;

            int currentCol = 0;
            // Columns continue while a tile's left edge is below uMax, so the last column may
            // overhang the right side; clipping trims it afterwards.
            for (double cX = startX; cX - tileW / 2.0 < uMax; cX += tilesUsedWidth)
            {
                cells.Add((cX, rowCenterY, currentRow, currentCol));
                currentCol++;
            }

            currentRow++;
        }

        return cells;
    }

    /// <summary>
    /// Planar tiling pipeline: build the face frame and clip prisms, lay out cells, reject
    /// oversized jobs, then for each cell build one or more profile solids, clip the ones on the
    /// boundary, tilt them by the lap angle, map them through FaceTransform and commit each as its
    /// own DirectShape. Counters in result track success, skipped and error counts.
    /// </summary>
    private static void GenerateRoofTiles(Document doc, Face face, RoofTileExecuteOptions options, RoofTileResult result, Action<double, string, int>? reportProgress)
    {
        // Non-planar faces take the curved path.
        if (face is not PlanarFace planarFace)
        {
            // Non-planar faces use a separate average-plane frame and projection-based placement;
            // nothing below applies to them.
            GenerateRoofTilesCurved(doc, face, options, result, reportProgress);
            return;
        }

        double tileW = options.TileWidthFeet;
        double tileL = options.TileLengthFeet;
        double halfW = tileW / 2.0;
        // BuildPlanarContext supplies the frame (origin, across-slope U, up-slope V, normal), the
        // outline in that frame with its bounds, and the exact and eave-expanded clip prisms.
        BuildPlanarContext(planarFace, options, halfW,
            out XYZ origin, out XYZ axisU, out XYZ axisV, out XYZ faceNormal,
            out double uMin, out double uMax, out double vMin, out double vMax,
            out Solid clippingSolid, out Solid expandedClippingSolid, out List<List<UV>> boundaryPolygons);
        // The true eave V is saved before a custom origin can move vMin; it decides below which
        // clip prism a boundary tile uses.
        double eaveV = vMin;

        // Horizontal pitch is width less side lap plus side joint, vertical pitch is length less
        // head lap, each clamped to at least 0.0001 ft so the layout loops always advance. E.g.
        // width 1.0, lap 0.15, joint 0.01 gives 0.86.
        double tilesUsedWidth = Math.Max(0.0001, tileW - options.SideLapFeet + options.SideJointFeet);
        double usedHt = Math.Max(0.0001, tileL - options.HeadLapFeet);

        if (options.HasCustomOrigin && options.CustomOriginPoint is not null)
        {
            // A custom origin snaps the grid: the picked point is projected onto the face and its
            // frame coordinates become the anchor for uMin and vMin.
            IntersectionResult customOriginProjection = face.Project(options.CustomOriginPoint);
            if (customOriginProjection is not null)
            {
                XYZ originPoint = face.Evaluate(customOriginProjection.UVPoint);
                double coU = (originPoint - origin).DotProduct(axisU);
                double coV = (originPoint - origin).DotProduct(axisV);

                // Moves each bound down to the nearest grid line at or below it that is a whole
                // number of pitches from the anchor. E.g. coU 2.3, uMin 0, pitch 0.86:
                // ceil(2.3/0.86) = 3, so uMin = 2.3 − 2.58 = −0.28, and before offsets a tile's
                // left edge falls exactly on 2.3.
                uMin = coU - Math.Ceiling((coU - uMin) / tilesUsedWidth) * tilesUsedWidth;
                vMin = coV - Math.Ceiling((coV - vMin) / usedHt) * usedHt;
            }
        }

        var cells = LayoutTileRows(options, tileW, tileL, tilesUsedWidth, usedHt, uMin, uMax, vMin, vMax);

        int estimatedCount = cells.Count;
        // The full cell list is checked against the limit before any element is made, so an
        // oversized job makes no tile and the caller rolls back the Smart Sync delete.
        if (estimatedCount > MaxTiles)
        {
            // Execute looks for this exact prefix to roll the transaction back.
            result.Errors.Add($"TOO_MANY_TILES: {estimatedCount} > {MaxTiles}. Increase tile size or decrease overlap.");
            result.ErrorCount++;
            return;
        }

        // Progress arguments are percent, message and processed cell count.
        reportProgress?.Invoke(0, $"Preparing {estimatedCount} tile(s)...", 0);

        double halfL = tileL / 2.0;
        // Small step used to probe just above the eave line: 10% of the exposure, kept between
        // 0.0001 and 0.02 ft. E.g. exposure 1.0 gives 0.02.
        double nudgeAmount = Math.Max(0.0001, Math.Min(0.02, usedHt * 0.1));
        // The ratio is capped at 0.99 so Asin stays defined when the thickness approaches or
        // exceeds the exposure. E.g. thickness 0.05 over exposure 1.0 gives a tilt of about 2.87°;
        // the sign follows FlipNormal.
        double cosRatio = Math.Min(0.99, options.ThicknessFeet / usedHt);
        double xAngle = (options.FlipNormal ? 1.0 : -1.0) * Math.Asin(cosRatio);

        // Checked once so an identity transform skips a geometry copy for every tile.
        bool faceTransformIsIdentity = options.FaceTransform.IsIdentity;
        string faceTag = FaceTag(options.StableReference);
        // Progress is reported about a hundred times per run whatever the cell count.
        int progressStride = Math.Max(1, estimatedCount / 100);
        int processed = 0;

        foreach (var (cX, cY, rIdx, cIdx) in cells)
        {
            // Every cell yields a main tile; the Yin Yang profile adds cover tiles over the
            // joints.
            var placements = new List<(double X, double Y, double Width, string Variant)>
            {
                (cX, cY, tileW, "main")
            };
            if (options.ProfileType == "Yin Yang (Âm Dương)")
            {
                // Cover width is YangWidthFeet when positive, else the larger of half a tile and
                // 62% of the pitch.
                double yangWidth = Math.Max(0.0001, options.YangWidthFeet > 0 ? options.YangWidthFeet : Math.Max(tileW * 0.5, tilesUsedWidth * 0.62));
                // A cover sits half a pitch left of every main tile, over the joint with the
                // previous column.
                placements.Add((cX - tilesUsedWidth / 2.0, cY, yangWidth, "yang"));
                // The last column, whose next neighbour would start at or past uMax, also gets a
                // cover on its right so the outer joint is covered.
                if (cX + tilesUsedWidth - tileW / 2.0 >= uMax)
                {
                    placements.Add((cX + tilesUsedWidth / 2.0, cY, yangWidth, "yang"));
                }
            }

            foreach (var placement in placements)
            {
                double placementX = placement.X;
                double placementY = placement.Y;
                double effectivePlacementWidth = placement.Width;
                string placementVariant = placement.Variant;
                double placementHalfW = effectivePlacementWidth / 2.0;
                // Pieces smaller than MinKeptTilePercent of this placement's full volume are
                // dropped after clipping; the percentage is floored at 0.1%. E.g. 1.0 × 1.2 × 0.05
                // at 20% keeps pieces of at least 0.012 ft³.
                double minKeptVol = effectivePlacementWidth * tileL * options.ThicknessFeet *
                                    Math.Max(0.001, options.MinKeptTilePercent / 100.0);
                // The footprint is tested at its centre and four corners against the face outline
                // to decide whether clipping is needed.
                TileState tileState = ClassifyTileFootprint(boundaryPolygons, placementX, placementY, placementHalfW, halfL);

                if (!tileState.IntersectsFace)
                {
                    result.SkippedCount++;
                    continue;
                }

                // rawCenter is the midpoint of the tile's lower (eave-side) edge; BuildTileSolid
                // builds from there up along axisV.
                XYZ rawCenter = origin + axisU * placementX + axisV * (placementY - halfL);

                Solid tileSolid = null;
                try
                {
                    // An unknown profile throws here and is counted as an error for this placement
                    // rather than stopping the run.
                    tileSolid = BuildTileSolid(options, rawCenter, axisU, axisV, faceNormal, placementVariant, effectivePlacementWidth);
                }
                catch (Exception ex)
                {
                    AQLogger.ErrorSilent($"RoofTile: solid build failed ({options.ProfileType}/{placementVariant})", ex);
                    result.ErrorCount++;
                    continue;
                }

                // Only tiles not fully inside the outline go through the boolean intersection;
                // interior tiles are kept whole.
                if (tileState.IsBoundary && tileSolid is not null)
                {
                    // When the outline covers a point just above the eave in this tile's column,
                    // the tile gets the eave-expanded prism so its overhang below the eave
                    // survives; elsewhere the exact outline prism is used.
                    Solid selectedClip = IsPointInsidePolygons(boundaryPolygons, placementX, eaveV + nudgeAmount)
                        ? expandedClippingSolid
                        : clippingSolid;
                    // Falls back to the exact prism when the expanded one could not be built.
                    selectedClip ??= clippingSolid;
                    Solid clipSolid = selectedClip;
                    if (clipSolid is not null)
                    {
                        try
                        {
                            Solid booleanResult = BooleanOperationsUtils.ExecuteBooleanOperation(
                                tileSolid, clipSolid, BooleanOperationsType.Intersect);
                            // A null or too-small intersection drops the tile as skipped.
                            if (booleanResult is null || booleanResult.Volume < minKeptVol)
                            {
                                result.SkippedCount++;
                                continue;
                            }
                            tileSolid = booleanResult;
                        }
                        catch
                        {
                            // A failed boolean is retried with the tile shifted by a few
                            // thousandths of a foot in three different directions to move
                            // coincident faces apart; the first retry that does not throw decides
                            // the outcome, and a kept result is moved back by the inverse shift.
                            var nudgeAttempts = new[]
                            {
                                Transform.CreateTranslation(axisU * 0.0023 + axisV * 0.0031),
                                Transform.CreateTranslation(axisU * -0.0017 + axisV * 0.0029),
                                Transform.CreateTranslation(axisU * 0.0035 + axisV * -0.0021),
                            };
                            bool nudgeSucceeded = false;
                            foreach (Transform nudgeTr in nudgeAttempts)
                            {
                                try
                                {
                                    Solid nudgedTile = SolidUtils.CreateTransformed(tileSolid, nudgeTr);
                                    Solid clippedRetry = BooleanOperationsUtils.ExecuteBooleanOperation(
                                        nudgedTile, clipSolid, BooleanOperationsType.Intersect);
                                    if (clippedRetry is not null && clippedRetry.Volume >= minKeptVol)
                                    {
                                        tileSolid = SolidUtils.CreateTransformed(clippedRetry, nudgeTr.Inverse);
                                    }
                                    else
                                    {
                                        // A retry that runs but leaves too little volume drops the
                                        // tile instead of trying the next shift.
                                        tileSolid = null;
                                    }
                                    nudgeSucceeded = true;
                                    break;
                                }
                                catch { }
                            }
                            if (!nudgeSucceeded || tileSolid is null)
                            {
                                result.SkippedCount++;
                                continue;
                            }
                        }
                    }
                }

                // Tilt the tile about its upper edge by the thickness-over-exposure angle.
                var xTransform = Transform.CreateRotationAtPoint(axisU, xAngle, rawCenter + axisV * tileL);
                tileSolid = SolidUtils.CreateTransformed(tileSolid, xTransform);

                // A tile that vanished or fell under the minimum volume after rotation is dropped
                // without being counted as skipped.
                if (tileSolid is null || tileSolid.Volume < minKeptVol)
                {
                    continue;
                }

                // Tiles are built in the face's coordinates and moved by FaceTransform as the last
                // step.
                Solid finalSolid = faceTransformIsIdentity ? tileSolid : SolidUtils.CreateTransformed(tileSolid, options.FaceTransform);
                // Each tile becomes its own DirectShape element.
                if (CommitTile(doc, [finalSolid], faceTag))
                {
                    result.SuccessCount++;
                }
                else
                {
                    result.ErrorCount++;
                }
            }

            // processed counts cells, not placements, so Yin Yang covers do not change progress.
            processed++;
            if (processed % progressStride == 0 || processed >= estimatedCount)
            {
                // Percent is capped at 100.
                reportProgress?.Invoke(Math.Min(100, processed * 100.0 / estimatedCount), $"Generating tiles... {processed}/{estimatedCount}", processed);
            }
        }
    }

    /// <summary>
    /// Curved tiling: fits an average plane to the face, lays out rows in that plane's 2D frame,
    /// projects each cell centre back onto the real face and builds the tile in the local tangent
    /// frame there. Rows are spaced by the exposure scaled by the mean normal cosine, partial tiles
    /// are clipped against a single prism extruded from the average plane, and a failure on one
    /// tile is logged and counted without stopping the rest.
    /// </summary>
    private static void GenerateRoofTilesCurved(Document doc, Face face, RoofTileExecuteOptions options, RoofTileResult result, Action<double, string, int>? reportProgress)
    {
        BoundingBoxUV bb;
        // A face without a readable UV box cannot be sampled; the run ends with an error entry.
        try { bb = face.GetBoundingBox(); }
        catch
        {
            result.Errors.Add("Không đọc được miền UV của mặt cong.");
            result.ErrorCount++;
            return;
        }

        double uMin = bb.Min.U, uMax = bb.Max.U, vMin = bb.Min.V, vMax = bb.Max.V;

        var avgOrigin = XYZ.Zero;
        var avgNormal = XYZ.Zero;
        int samples = 0;
        // A 5×5 grid over the UV box gives the average normal and average point; samples that
        // throw are skipped.
        for (int i = 0; i <= 4; i++)
        {
            for (int j = 0; j <= 4; j++)
            {
                double u = uMin + (uMax - uMin) * i / 4.0;
                double v = vMin + (vMax - vMin) * j / 4.0;
                try
                {
                    avgNormal += face.ComputeNormal(new UV(u, v)).Normalize();
                    avgOrigin += face.Evaluate(new UV(u, v));
                    samples++;
                }
                catch { }
            }
        }
        // Normals that cancel out, such as on a surface that turns all the way round, leave no
        // usable average plane.
        if (samples == 0 || avgNormal.GetLength() < 1e-9)
        {
            result.Errors.Add("Không phân tích được mặt cong.");
            result.ErrorCount++;
            return;
        }
        avgNormal = avgNormal.Normalize();
        avgOrigin /= samples;

        double maxDeviation = 0;
        double totalCos = 0;
        int curvatureSamples = 0;
        for (int i = 0; i <= 4; i++)
        {
            for (int j = 0; j <= 4; j++)
            {
                try
                {
                    var uv = new UV(uMin + (uMax - uMin) * i / 4.0, vMin + (vMax - vMin) * j / 4.0);
                    // maxDeviation is the farthest sampled distance from the average plane; it
                    // sizes the clip prism below.
                    maxDeviation = Math.Max(maxDeviation, Math.Abs((face.Evaluate(uv) - avgOrigin).DotProduct(avgNormal)));
                    totalCos += Math.Abs(face.ComputeNormal(uv).Normalize().DotProduct(avgNormal));
                    curvatureSamples++;
                }
                catch { }
            }
        }
        // Mean |cos| between local and average normals, floored at 0.35, shrinks the row pitch
        // because rows are spaced in the flat average plane while tiles lie on the steeper local
        // surface. E.g. mean 0.9 with exposure 1.0 spaces rows 0.9 apart.
        double normalCos = curvatureSamples > 0 ? Math.Max(0.35, totalCos / curvatureSamples) : 1.0;

        // Reference frame from face evaluate partial derivatives
        XYZ sampleO = face.Evaluate(new UV((uMin + uMax) / 2, (vMin + vMax) / 2));
        // du and dv are finite differences over 0.1% of the UV range from the box centre,
        // approximating the surface's U and V tangents there.
        XYZ du = face.Evaluate(new UV((uMin + uMax) / 2 + (uMax - uMin) * 0.001, (vMin + vMax) / 2)) - sampleO;
        XYZ dv = face.Evaluate(new UV((uMin + uMax) / 2, (vMin + vMax) / 2 + (vMax - vMin) * 0.001)) - sampleO;
        XYZ axisU;
        XYZ axisV;
        // World modes take X or Y rotated about Z by RotationRadians and project it into the
        // average plane; V is normal × U, and both are negated if needed so V never points
        // downward.
        if (options.ReferenceDirection == "World Horizontal" || options.ReferenceDirection == "World Vertical")
        {
            XYZ worldDir = options.ReferenceDirection == "World Vertical" ? XYZ.BasisY : XYZ.BasisX;
            worldDir = Transform.CreateRotation(XYZ.BasisZ, options.RotationRadians).OfVector(worldDir);
            XYZ proj = worldDir - worldDir.DotProduct(avgNormal) * avgNormal;
            // If the world direction is parallel to the normal, a world axis that cannot also be
            // parallel is substituted.
            if (proj.GetLength() < 1e-9) proj = Math.Abs(avgNormal.Z) < 0.9 ? XYZ.BasisX : XYZ.BasisY;
            axisU = proj.Normalize();
            axisV = avgNormal.CrossProduct(axisU).Normalize();
            if (axisV.Z < 0) { axisV = axisV.Negate(); axisU = axisU.Negate(); }
        }
        else
        {
            // Face U/V modes take the sampled tangent flattened into the average plane, turn it to
            // point upward, rotate it about the normal by RotationRadians and use it as V; U is V
            // × normal.
            XYZ axisRef = options.ReferenceDirection == "Face U" ? du : dv;
            axisRef = axisRef - axisRef.DotProduct(avgNormal) * avgNormal;
            // A degenerate tangent falls back to world Z when the plane is not near horizontal,
            // else world X.
            if (axisRef.GetLength() < 1e-9) axisRef = Math.Abs(avgNormal.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX;
            axisRef = axisRef.Normalize();
            if (axisRef.Z < -0.000001) axisRef = axisRef.Negate();
            axisV = Transform.CreateRotationAtPoint(avgNormal, options.RotationRadians, avgOrigin).OfVector(axisRef).Normalize();
            axisU = axisV.CrossProduct(avgNormal).Normalize();
        }

        // UV bounds from face outline
        var boundary = new List<List<UV>>();
        double fuMin = double.MaxValue, fuMax = double.MinValue, fvMin = double.MaxValue, fvMax = double.MinValue;
        // The face outline is tessellated and expressed in the average-plane frame; each curve's
        // last tessellation point is skipped because the next curve starts there.
        foreach (CurveLoop loop in face.GetEdgesAsCurveLoops())
        {
            var poly = new List<UV>();
            foreach (Curve c in loop)
            {
                IList<XYZ> tess = c.Tessellate();
                for (int i = 0; i < tess.Count - 1; i++)
                {
                    double coU = (tess[i] - avgOrigin).DotProduct(axisU);
                    double coV = (tess[i] - avgOrigin).DotProduct(axisV);
                    poly.Add(new UV(coU, coV));
                    fuMin = Math.Min(fuMin, coU); fuMax = Math.Max(fuMax, coU);
                    fvMin = Math.Min(fvMin, coV); fvMax = Math.Max(fvMax, coV);
                }
            }
            // Loops with fewer than three points cannot form polygons and are dropped.
            if (poly.Count >= 3) boundary.Add(poly);
        }
        if (boundary.Count == 0)
        {
            result.Errors.Add("Không dựng được biên mặt cong.");
            result.ErrorCount++;
            return;
        }

        double tileW = options.TileWidthFeet, tileL = options.TileLengthFeet;
        double halfW = tileW / 2.0, halfL = tileL / 2.0;
        double eaveOverhang = Math.Max(0.0, options.EaveOverhangFeet);
        double tilesUsedWidth = Math.Max(0.0001, tileW - options.SideLapFeet + options.SideJointFeet);
        // Rows advance by the cosine-scaled exposure, while the tilt angle uses the unscaled
        // exposure so tiles tilt as they would on a plane.
        double usedHtFull = Math.Max(0.0001, (tileL - options.HeadLapFeet) * normalCos);
        double usedHtRaw = Math.Max(0.0001, tileL - options.HeadLapFeet);
        double cosRatio = Math.Min(0.99, options.ThicknessFeet / usedHtRaw);
        double xAngle = (options.FlipNormal ? 1.0 : -1.0) * Math.Asin(cosRatio);

        string faceTag = FaceTag(options.StableReference);
        bool faceTransformIsIdentity = options.FaceTransform.IsIdentity;
        // The minimum kept volume uses the full tile width for every tile on this path.
        double minKeptVol = tileW * tileL * options.ThicknessFeet * Math.Max(0.001, options.MinKeptTilePercent / 100.0);

        // Clip prism is tall enough to cover the face's deviation from its mean plane on both sides.
        double overHeight = 2.0 * maxDeviation + 2.0;
        // The outline loops are moved half the prism height against the normal so the extrusion
        // straddles the plane equally. E.g. a deviation of 0.5 ft gives a 3 ft prism spanning −1.5
        // to +1.5.
        Transform shift = Transform.CreateTranslation(-avgNormal * overHeight * 0.5);

        // Clip footprint: face outline with its eave-side vertices pushed out by the eave overhang.
        List<List<UV>> clipFootprint = MorphFootprintEaveOut(boundary, eaveOverhang, 0.15);
        Solid clipSolid = null;
        try
        {
            try
            {
                // RebuildPlanarLoops turns the morphed outline into line loops in the plane, and
                // NormalizeLoops orients outer and hole loops for extrusion along the normal.
                var rolled = NormalizeLoops(RebuildPlanarLoops(clipFootprint, avgOrigin, axisU, axisV), avgOrigin, axisU, axisV, avgNormal)
                    .Select(l => CurveLoop.CreateViaTransform(l, shift)).ToList();
                clipSolid = GeometryCreationUtilities.CreateExtrusionGeometry(rolled, avgNormal, overHeight);
            }
            catch
            {
                // If the morphed outline cannot be extruded, the unmorphed outline is used
                // instead.
                var rolled = NormalizeLoops(RebuildPlanarLoops(boundary, avgOrigin, axisU, axisV), avgOrigin, axisU, axisV, avgNormal)
                    .Select(l => CurveLoop.CreateViaTransform(l, shift)).ToList();
                clipSolid = GeometryCreationUtilities.CreateExtrusionGeometry(rolled, avgNormal, overHeight);
            }
        }
        catch (Exception ex)
        {
            // With no prism, partial tiles are kept unclipped rather than dropped.
            AQLogger.ErrorSilent("RoofTile: curved clip prism failed", ex);
        }

        int successCount = 0;
        int rowIndex = 0;
        // Rows start an overhang below the lowest outline V with the centre half a tile up, and
        // continue until a centre passes the top by more than half a tile.
        double curV = fvMin - eaveOverhang + halfL;
        while (curV <= fvMax + halfL)
        {
            double rowOffsetVal = (rowIndex % 2 == 1) ? tilesUsedWidth * options.RowOffsetPercent / 100.0 : 0;
            if (options.StartRowMode == "Half Tile") rowOffsetVal += tileW / 2.0;

            // Same stagger and walk-back rule as LayoutTileRows, in average-plane coordinates.
            double startCU = fuMin + halfW + rowOffsetVal;
            while (startCU - halfW > fuMin) startCU -= tilesUsedWidth;

            for (double curU = startCU; curU - halfW < fuMax; curU += tilesUsedWidth)
            {
                // Hits are counted against the eave-morphed footprint, so cells in the overhang
                // strip still count as on the face.
                int hit = 0;
                if (IsPointInsidePolygons(clipFootprint, curU, curV)) hit++;
                if (IsPointInsidePolygons(clipFootprint, curU - halfW, curV - halfL)) hit++;
                if (IsPointInsidePolygons(clipFootprint, curU + halfW, curV - halfL)) hit++;
                if (IsPointInsidePolygons(clipFootprint, curU - halfW, curV + halfL)) hit++;
                if (IsPointInsidePolygons(clipFootprint, curU + halfW, curV + halfL)) hit++;

                if (hit == 0)
                {
                    result.SkippedCount++;
                    continue;
                }

                // Any missed probe point marks the tile partial, which triggers clipping.
                bool partial = hit < 5;
                try
                {
                    // The cell centre in the average plane is projected to the nearest point on
                    // the real face; a null projection skips the cell.
                    XYZ predicted = avgOrigin + axisU * curU + axisV * curV;
                    IntersectionResult proj = face.Project(predicted);
                    if (proj is null)
                    {
                        result.SkippedCount++;
                        continue;
                    }
                    XYZ rawCenter = proj.XYZPoint;
                    UV pickedUV = proj.UVPoint;
                    XYZ nUnit = face.ComputeNormal(pickedUV).Normalize();
                    // Local V is the average frame's V flattened into the tangent plane at the
                    // projected point, so tiles follow the surface while sharing one up-slope
                    // direction; local U is local V crossed with the normal.
                    XYZ localV = axisV - axisV.DotProduct(nUnit) * nUnit;
                    if (localV.GetLength() < 1e-9)
                    {
                        result.SkippedCount++;
                        continue;
                    }
                    localV = localV.Normalize();
                    XYZ localU = localV.CrossProduct(nUnit).Normalize();
                    // The projected point is the tile centre; stepping back half a length gives
                    // the eave-edge midpoint BuildTileSolid expects.
                    XYZ tileBase = rawCenter - localV * halfL;

                    // Curved faces always use the main variant at full width, so no Yin Yang
                    // covers are placed here.
                    Solid tileSolid = BuildTileSolid(options, tileBase, localU, localV, nUnit, "main", tileW);
                    if (tileSolid is null || tileSolid.Volume <= 1e-12)
                    {
                        result.SkippedCount++;
                        continue;
                    }

                    if (partial && clipSolid is not null)
                    {
                        try
                        {
                            // Partial tiles are intersected with the prism and dropped if too
                            // little remains.
                            Solid clipped = BooleanOperationsUtils.ExecuteBooleanOperation(tileSolid, clipSolid, BooleanOperationsType.Intersect);
                            if (clipped is null || clipped.Volume < minKeptVol)
                            {
                                result.SkippedCount++;
                                continue;
                            }
                            tileSolid = clipped;
                        }
                        catch
                        {
                            // A failed boolean is not retried on this path; the tile is skipped.
                            result.SkippedCount++;
                            continue;
                        }
                    }

                    // The tilt pivots about the tile's local upper edge, as on the planar path.
                    Transform xt = Transform.CreateRotationAtPoint(localU, xAngle, tileBase + localV * tileL);
                    tileSolid = SolidUtils.CreateTransformed(tileSolid, xt);

                    Solid finalSolid = faceTransformIsIdentity ? tileSolid : SolidUtils.CreateTransformed(tileSolid, options.FaceTransform);
                    if (CommitTile(doc, [finalSolid], faceTag))
                    {
                        result.SuccessCount++;
                        successCount++;
                    }
                    else
                    {
                        result.ErrorCount++;
                    }
                }
                catch (Exception ex)
                {
                    AQLogger.ErrorSilent("RoofTile: curved tile failed", ex);
                    result.ErrorCount++;
                }

                // The limit is checked after each cell against tiles actually created, so it trips
                // at MaxTiles + 1 tiles, and the tiles made so far remain in the open transaction.
                if (successCount > MaxTiles)
                {
                    result.Errors.Add($"TOO_MANY_TILES (curved): > {MaxTiles}. Increase tile size or decrease overlap.");
                    result.ErrorCount++;
                    return;
                }
            }

            // Progress is reported every fifth row at a fixed 50%, since the total is not known in
            // advance.
            if (rowIndex % 5 == 0)
            {
                reportProgress?.Invoke(50, $"Generating curved tiles... {successCount}", successCount);
            }
            curV += usedHtFull;
            rowIndex++;
        }

        reportProgress?.Invoke(100, $"Done. {successCount} curved tile(s).", successCount);
    }

    // ---------------------------------------------------------------- geometry helpers

    /// <summary>
    /// Moves polygon vertices whose averaged outward edge normal points downhill
    /// (normal.V &lt; -downThreshold) outward by offsetDist; all other vertices keep their positions.
    /// </summary>
    private static List<List<UV>> MorphFootprintEaveOut(List<List<UV>> footprint, double offsetDist, double downThreshold)
    {
        // Returns the same list object when there is nothing to offset; a zero or negative
        // overhang leaves the footprint as it is.
        if (footprint is null || offsetDist <= 1e-9) return footprint;
        // The sign of downThreshold is ignored.
        double threshold = Math.Abs(downThreshold);
        var result = new List<List<UV>>(footprint.Count);
        foreach (List<UV> poly in footprint)
        {
            int n = poly.Count;
            // Polygons with fewer than three points are copied unchanged.
            if (n < 3) { result.Add(new List<UV>(poly)); continue; }

            // Signed area: positive = CCW, negative = CW. Outward normal is the right-hand side for CCW
            // and the left-hand side for CW.
            double signedArea = 0.0;
            // Shoelace sum, twice the area; e.g. the square (0,0),(1,0),(1,1),(0,1) gives +2, so
            // it is counter-clockwise.
            for (int i = 0; i < n; i++)
            {
                UV a = poly[i], b = poly[(i + 1) % n];
                signedArea += a.U * b.V - b.U * a.V;
            }
            bool ccw = signedArea > 0.0;

            var edgeNormal = new UV[n];
            for (int i = 0; i < n; i++)
            {
                UV a = poly[i], b = poly[(i + 1) % n];
                double eU = b.U - a.U, eV = b.V - a.V;
                double len = Math.Sqrt(eU * eU + eV * eV);
                // Zero-length edges get a zero normal so they do not pull the vertex average.
                if (len < 1e-12) { edgeNormal[i] = new UV(0.0, 0.0); continue; }
                eU /= len; eV /= len;
                // Left normal = (-eV, eU); right normal = (eV, -eU)
                edgeNormal[i] = ccw ? new UV(eV, -eU) : new UV(-eV, eU);
            }

            var morphed = new List<UV>(n);
            for (int i = 0; i < n; i++)
            {
                UV prevN = edgeNormal[(i - 1 + n) % n];
                UV currN = edgeNormal[i];
                // Each vertex uses the normalised sum of its two edge normals, the bisector
                // direction; if they cancel, the current edge's normal is used.
                double vx = prevN.U + currN.U, vy = prevN.V + currN.V;
                double vLen = Math.Sqrt(vx * vx + vy * vy);
                UV avg = vLen < 1e-12 ? currN : new UV(vx / vLen, vy / vLen);

                // Only vertices touching downhill-facing edges move. E.g. a CCW unit square with
                // its bottom on V = 0: the bottom corners average (0,−1) with a side normal (±1,0)
                // to (±0.707, −0.707) and move diagonally out by offsetDist, while the top corners
                // stay.
                if (avg.V < -threshold)
                {
                    morphed.Add(new UV(poly[i].U + avg.U * offsetDist, poly[i].V + avg.V * offsetDist));
                }
                else
                {
                    morphed.Add(poly[i]);
                }
            }
            result.Add(morphed);
        }
        return result;
    }

    /// <summary>
    /// Builds one tile solid from tileBase, the midpoint of the tile's eave edge, with axisU across
    /// the tile, axisV up the slope and the face normal outward (reversed when FlipNormal is set).
    /// Flat profiles are drawn in the face plane and extruded by the thickness along the normal;
    /// curved profiles are drawn as a cross-section and extruded up the slope by the tile length.
    /// Profile names are matched exactly and any other name throws.
    /// </summary>
    private static Solid BuildTileSolid(RoofTileExecuteOptions opts, XYZ tileBase, XYZ axisU, XYZ axisV, XYZ faceNormal, string variant = "main", double? customWidth = null)
    {
        double w = customWidth ?? opts.TileWidthFeet;
        double l = opts.TileLengthFeet;
        double t = opts.ThicknessFeet;
        XYZ norm = opts.FlipNormal ? -faceNormal : faceNormal;

        if (opts.ProfileType == "Scale")
        {
            // Scale: the lower end is an arc through tileBase rising to the sides at cutH. E.g.
            // width 1, length 1.2 gives cutH 0.5, so the rounded end occupies the lower 0.5 of the
            // tile.
            double cutH = Math.Min(w / 2.0, l * 0.5);
            XYZ v1 = tileBase + axisU * (-w / 2.0) + axisV * l;
            XYZ v2 = tileBase + axisU * (-w / 2.0) + axisV * cutH;
            XYZ v3 = tileBase + axisU * (w / 2.0) + axisV * cutH;
            XYZ v4 = tileBase + axisU * (w / 2.0) + axisV * l;
            XYZ midArc = tileBase;

            var loopS = new CurveLoop();
            loopS.Append(Line.CreateBound(v1, v2));
            loopS.Append(Arc.Create(v2, v3, midArc));
            loopS.Append(Line.CreateBound(v3, v4));
            loopS.Append(Line.CreateBound(v4, v1));

            // The loop is reversed whenever the extrusion direction is reversed.
            if (opts.FlipNormal) loopS = Reverse(loopS);

            // MaterialId is applied to the solid; no graphics style is set.
            return GeometryCreationUtilities.CreateExtrusionGeometry(
                [loopS], norm, t,
                new SolidOptions(opts.MaterialId, ElementId.InvalidElementId));
        }
        else if (opts.ProfileType == "Rectangle")
        {
            XYZ v1S = tileBase + axisU * (-w / 2.0) + axisV * l;
            XYZ v2S = tileBase + axisU * (-w / 2.0) + axisV * 0.0;
            XYZ v3S = tileBase + axisU * (w / 2.0) + axisV * 0.0;
            XYZ v4S = tileBase + axisU * (w / 2.0) + axisV * l;

            var loopR = new CurveLoop();
            loopR.Append(Line.CreateBound(v1S, v2S));
            loopR.Append(Line.CreateBound(v2S, v3S));
            loopR.Append(Line.CreateBound(v3S, v4S));
            loopR.Append(Line.CreateBound(v4S, v1S));

            if (opts.FlipNormal) loopR = Reverse(loopR);

            return GeometryCreationUtilities.CreateExtrusionGeometry(
                [loopR], norm, t,
                new SolidOptions(opts.MaterialId, ElementId.InvalidElementId));
        }
        else if (opts.ProfileType == "Japanese")
        {
            // Lip width is the larger of 35% of thickness and the rise, capped at 22% of width;
            // the crown is two lips wide and the rest splits into two gaps of at least 5% of
            // width. E.g. width 1, thickness 0.05, rise 0.1: lip 0.1, crown 0.2, gaps (1 − 0.2 −
            // 0.2)/2 = 0.3.
            double rise = Math.Max(0.0, opts.CurveRiseFeet);
            double lipW = Math.Min(Math.Max(t * 0.35, rise), w * 0.22);
            double cornerW = lipW * 2.0;
            double curveBandW = lipW;
            double gap = Math.Max(w * 0.05, (w - cornerW - 2.0 * curveBandW) / 2.0);

            // Stations across the width are side band, gap, crown, gap, side band; with the
            // example values they fall at −0.5, −0.4, −0.1, 0.1, 0.4 and 0.5.
            double x0 = -w / 2.0;
            double x1 = x0 + curveBandW;
            double x2 = x1 + gap;
            double x3 = x2 + cornerW;
            double x4 = x3 + gap;
            double x5 = w / 2.0;

            XYZ p0 = tileBase + axisU * x0;
            XYZ p1 = tileBase + axisU * x1;
            XYZ p2 = tileBase + axisU * x2;
            XYZ p3 = tileBase + axisU * x3;
            XYZ p4 = tileBase + axisU * x4;
            XYZ p5 = tileBase + axisU * x5;

            // The t points lie on top of the base slab at each station.
            XYZ t0 = p0 + norm * t;
            XYZ t5 = p5 + norm * t;
            XYZ t4 = p4 + norm * t;
            XYZ t3 = p3 + norm * t;
            XYZ t2 = p2 + norm * t;
            XYZ t1 = p1 + norm * t;

            XYZ lip0 = t0 + norm * lipW;
            XYZ lip5 = t5 + norm * lipW;
            // The crown arc peaks one lip above the slab, midway across the crown band.
            XYZ crown = tileBase + axisU * ((x2 + x3) * 0.5) + norm * (t + lipW);
            // The side arcs pass through points set in diagonally, at 45°, from the raised outer
            // edges.
            XYZ a0 = t0 + axisU * (curveBandW / Math.Sqrt(2.0)) + norm * (curveBandW / Math.Sqrt(2.0));
            XYZ a1 = t5 + axisU * (-curveBandW / Math.Sqrt(2.0)) + norm * (curveBandW / Math.Sqrt(2.0));

            var loopJ = new CurveLoop();
            // Loop order: bottom line, right side up to the lip, arc down to the right gap, flat
            // gap, crown arc, flat gap, arc up to the left lip, down to the slab and back to the
            // start.
            loopJ.Append(Line.CreateBound(p0, p5));
            loopJ.Append(Line.CreateBound(p5, t5));
            loopJ.Append(Line.CreateBound(t5, lip5));
            loopJ.Append(Arc.Create(lip5, t4, a1));
            loopJ.Append(Line.CreateBound(t4, t3));
            loopJ.Append(Arc.Create(t3, t2, crown));
            loopJ.Append(Line.CreateBound(t2, t1));
            loopJ.Append(Arc.Create(t1, lip0, a0));
            loopJ.Append(Line.CreateBound(lip0, t0));
            loopJ.Append(Line.CreateBound(t0, p0));

            if (opts.FlipNormal) loopJ = Reverse(loopJ);

            // Extruded up the slope by the tile length, unlike the flat profiles.
            return GeometryCreationUtilities.CreateExtrusionGeometry(
                [loopJ], axisV, l,
                new SolidOptions(opts.MaterialId, ElementId.InvalidElementId));
        }
        else if (opts.ProfileType == "Yin Yang (Âm Dương)")
        {
            // The trough sag is the requested rise clamped between 15% of thickness and 45% of
            // width.
            double rise = GetAmDuongYinSag(w, t, opts.CurveRiseFeet);
            double halfWidthForThisTile = w / 2.0;
            (XYZ center, double concaveRadius) = CreateConcaveArcCenter(tileBase, norm, halfWidthForThisTile, rise);

            // The upper surface radius is the lower one less the thickness, but never under 20% of
            // it.
            double innerR = Math.Max(concaveRadius - t, concaveRadius * 0.2);

            // The lower surface is the arc from edge to edge at height rise dipping through
            // tileBase; the upper surface is the same three points pulled toward the centre onto
            // the smaller radius, forming a trough shell.
            XYZ startExt = tileBase + axisU * (-halfWidthForThisTile) + norm * rise;
            XYZ endExt = tileBase + axisU * (halfWidthForThisTile) + norm * rise;
            XYZ midExt = tileBase;

            XYZ startInt = OffsetPointFromCenter(center, startExt, innerR);
            XYZ endInt = OffsetPointFromCenter(center, endExt, innerR);
            XYZ midInt = OffsetPointFromCenter(center, midExt, innerR);

            // The yang variant builds a convex cover instead of a trough.
            if (variant == "yang")
            {
                // Convex cover tile seated on the edges of the two neighbouring yin tiles.
                double yinPitch = Math.Max(0.0001, opts.TileWidthFeet - opts.SideLapFeet + opts.SideJointFeet);
                double yinSag = GetAmDuongYinSag(opts.TileWidthFeet, t, opts.CurveRiseFeet);
                double yinHalf = opts.TileWidthFeet / 2.0;
                // Yin circle radius from half-chord h and sag s: r = (h² + s²)/(2s). E.g. width 1
                // and sag 0.1 give (0.25 + 0.01)/0.2 = 1.3.
                double yinRadius = (yinHalf * yinHalf + yinSag * yinSag) / (2.0 * yinSag);
                double yangHalf = w / 2.0;
                // edgeOffset is how far the cover's edge sits from the neighbouring yin tile's
                // centre line; the yin surface height there plus 1.1 × thickness is the seat
                // height. E.g. pitch 0.86, cover half-width 0.31, r 1.3, thickness 0.05: offset
                // 0.12, seat ≈ 0.0055 + 0.055 ≈ 0.061.
                double edgeOffset = Math.Abs(yinPitch / 2.0 - yangHalf);
                edgeOffset = Math.Min(edgeOffset, yinHalf);
                double seatHeight = yinRadius - Math.Sqrt(Math.Max(0.0, yinRadius * yinRadius - edgeOffset * edgeOffset)) + t * 1.1;
                // The cover's rise is at least 35% of the thickness.
                double yangRise = Math.Max(t * 0.35, opts.YangCurveRiseFeet);
                (XYZ yangCenter, double yangRadius) = CreateSymmetricArcCenter(tileBase, norm, seatHeight, yangHalf, yangRise);

                // The cover's inner arc spans its width at seatHeight and peaks yangRise higher;
                // the outer arc is the same points pushed out by the thickness from the shared
                // centre, giving a convex shell.
                XYZ yangStart = tileBase + axisU * (-yangHalf) + norm * seatHeight;
                XYZ yangEnd = tileBase + axisU * yangHalf + norm * seatHeight;
                XYZ yangMid = tileBase + norm * (seatHeight + yangRise);

                XYZ yangStartOut = OffsetPointFromCenter(yangCenter, yangStart, yangRadius + t);
                XYZ yangEndOut = OffsetPointFromCenter(yangCenter, yangEnd, yangRadius + t);
                XYZ yangMidOut = OffsetPointFromCenter(yangCenter, yangMid, yangRadius + t);

                var loopYang = new CurveLoop();
                loopYang.Append(Line.CreateBound(yangStartOut, yangStart));
                loopYang.Append(Arc.Create(yangStart, yangEnd, yangMid));
                loopYang.Append(Line.CreateBound(yangEnd, yangEndOut));
                loopYang.Append(Arc.Create(yangEndOut, yangStartOut, yangMidOut));

                if (opts.FlipNormal) loopYang = Reverse(loopYang);

                return GeometryCreationUtilities.CreateExtrusionGeometry(
                    [loopYang], axisV, l,
                    new SolidOptions(opts.MaterialId, ElementId.InvalidElementId));
            }

            // Trough loop: edge from upper to lower at the start side, lower arc, edge back up,
            // upper arc back to the start.
            var loopAD = new CurveLoop();
            loopAD.Append(Line.CreateBound(startInt, startExt));
            loopAD.Append(Arc.Create(startExt, endExt, midExt));
            loopAD.Append(Line.CreateBound(endExt, endInt));
            loopAD.Append(Arc.Create(endInt, startInt, midInt));

            if (opts.FlipNormal) loopAD = Reverse(loopAD);

            return GeometryCreationUtilities.CreateExtrusionGeometry(
                [loopAD], axisV, l,
                new SolidOptions(opts.MaterialId, ElementId.InvalidElementId));
        }

        // Any other profile name, including a different capitalisation, throws.
        throw new ArgumentException("Unknown ProfileType: " + opts.ProfileType);
    }

    /// <summary>
    /// Trough sag: the requested rise clamped between 15% of thickness and 45% of width. E.g. width
    /// 1, thickness 0.05: rise 0 gives 0.0075 and rise 0.6 gives 0.45.
    /// </summary>
    private static double GetAmDuongYinSag(double width, double thickness, double curveRise)
    {
        return Math.Min(Math.Max(thickness * 0.15, curveRise), width * 0.45);
    }

    /// <summary>
    /// Centre and radius of the circle through two points at endHeight, halfSpan either side of
    /// origin, peaking rise above them. E.g. halfSpan 0.3, rise 0.1: r = (0.09 + 0.01)/0.2 = 0.5
    /// and the centre sits 0.4 below endHeight along the normal.
    /// </summary>
    private static (XYZ Center, double Radius) CreateSymmetricArcCenter(XYZ origin, XYZ normal, double endHeight, double halfSpan, double rise)
    {
        // Rise is floored at 1e-6 to avoid dividing by zero.
        double h = Math.Max(1e-6, rise);
        double delta = (halfSpan * halfSpan + h * h) / (2.0 * h);
        return (origin + normal * (endHeight + h - delta), delta);
    }

    /// <summary>
    /// Circle whose lowest point is origin and which reaches sag height at ±halfSpan, with the
    /// centre one radius along the normal. E.g. halfSpan 0.5 and sag 0.1 give radius 1.3.
    /// </summary>
    private static (XYZ Center, double Radius) CreateConcaveArcCenter(XYZ origin, XYZ normal, double halfSpan, double sag)
    {
        double h = Math.Max(1e-6, sag);
        double delta = (halfSpan * halfSpan + h * h) / (2.0 * h);
        return (origin + normal * delta, delta);
    }

    /// <summary>
    /// Slides point along its radial line so it lies targetRadius from center; a point at the
    /// centre is returned unchanged.
    /// </summary>
    private static XYZ OffsetPointFromCenter(XYZ center, XYZ point, double targetRadius)
    {
        XYZ rel = point - center;
        double length = rel.GetLength();
        return length < 1e-9 ? point : center + rel * (targetRadius / length);
    }

    /// <summary>
    /// Turns 2D polygons back into closed line loops in the plane given by origin, axisU and axisV,
    /// cleaning them so they can be extruded.
    /// </summary>
    private static List<CurveLoop> RebuildPlanarLoops(List<List<UV>> polygons, XYZ origin, XYZ axisU, XYZ axisV)
    {
        var loops = new List<CurveLoop>();
        foreach (List<UV> poly in polygons)
        {
            var pts = new List<XYZ>();
            foreach (UV uv in poly)
            {
                XYZ pt = origin + axisU * uv.U + axisV * uv.V;
                // Points within 0.005 ft of the previous kept point are dropped, and a closing
                // point near the first is removed.
                if (pts.Count == 0 || pts.Last().DistanceTo(pt) > 0.005) pts.Add(pt);
            }
            if (pts.Count > 0 && pts.Last().DistanceTo(pts.First()) <= 0.005) pts.RemoveAt(pts.Count - 1);
            if (pts.Count < 3) continue;

            // Vertices whose incoming and outgoing directions are equal or opposite within 0.0001
            // are removed one at a time and the scan restarts, which clears both collinear points
            // and zero-width spikes.
            bool changed = true;
            while (changed && pts.Count >= 3)
            {
                changed = false;
                for (int i = 0; i < pts.Count; i++)
                {
                    int prevIndex = (i - 1 + pts.Count) % pts.Count;
                    int nextIndex = (i + 1) % pts.Count;
                    XYZ d1 = (pts[i] - pts[prevIndex]).Normalize();
                    XYZ d2 = (pts[nextIndex] - pts[i]).Normalize();
                    if (d1.DistanceTo(d2) < 0.0001 || d1.DistanceTo(-d2) < 0.0001)
                    {
                        pts.RemoveAt(i);
                        changed = true;
                        break;
                    }
                }
            }
            if (pts.Count < 3) continue;

            // The last point is joined back to the first to close the loop.
            var loop = new CurveLoop();
            for (int i = 0; i < pts.Count; i++)
            {
                XYZ p1 = pts[i];
                XYZ p2 = pts[(i + 1) % pts.Count];
                loop.Append(Line.CreateBound(p1, p2));
            }
            loops.Add(loop);
        }
        return loops;
    }

    /// <summary>
    /// Computes everything the planar generator needs from the face: a frame (origin, U across, V
    /// up-slope, normal), the outline in that frame with its bounds, an exact clip prism and an
    /// eave-expanded clip prism. A prism whose construction fails is left null and the failure is
    /// only logged.
    /// </summary>
    private static void BuildPlanarContext(PlanarFace face, RoofTileExecuteOptions options, double halfW,
        out XYZ origin, out XYZ axisU, out XYZ axisV, out XYZ normal,
        out double uMin, out double uMax, out double vMin, out double vMax, out Solid clippingSolid, out Solid expandedClippingSolid, out List<List<UV>> boundaryPolygons)
    {
        origin = face.Origin;
        normal = face.FaceNormal.Normalize();
        // World modes project a rotated world X or Y into the face plane and negate the pair if
        // needed so V never points downward.
        if (options.ReferenceDirection == "World Horizontal" || options.ReferenceDirection == "World Vertical")
        {
            XYZ worldDir = options.ReferenceDirection == "World Vertical" ? XYZ.BasisY : XYZ.BasisX;
            worldDir = Transform.CreateRotation(XYZ.BasisZ, options.RotationRadians).OfVector(worldDir);
            XYZ proj = worldDir - worldDir.DotProduct(normal) * normal;
            if (proj.GetLength() < 1e-9) proj = Math.Abs(normal.Z) < 0.9 ? XYZ.BasisX : XYZ.BasisY;
            axisU = proj.Normalize();
            axisV = normal.CrossProduct(axisU).Normalize();
            if (axisV.Z < 0) { axisV = axisV.Negate(); axisU = axisU.Negate(); }
        }
        else
        {
            // Face modes take the face's own X or Y vector, rotated about the normal, as V; V is
            // not forced upward here.
            XYZ axisRef = options.ReferenceDirection == "Face U" ? face.XVector.Normalize() : face.YVector.Normalize();
            var transform = Transform.CreateRotationAtPoint(normal, options.RotationRadians, origin);
            axisV = transform.OfVector(axisRef).Normalize();
            axisU = axisV.CrossProduct(normal).Normalize();
        }

        // UV bounds from face outline
        var pts = new List<XYZ>();
        foreach (CurveLoop loop in face.GetEdgesAsCurveLoops())
        {
            foreach (Curve c in loop) pts.AddRange(c.Tessellate());
        }

        // Bounds come from tessellated edge points projected onto the frame; the face's UV box is
        // used only when no points were found.
        if (pts.Count > 0)
        {
            // Locals are copied for the lambdas, since C# lambdas cannot capture out parameters.
            XYZ o = origin;
            XYZ u = axisU;
            XYZ v = axisV;
            uMin = pts.Min(p => (p - o).DotProduct(u));
            uMax = pts.Max(p => (p - o).DotProduct(u));
            vMin = pts.Min(p => (p - o).DotProduct(v));
            vMax = pts.Max(p => (p - o).DotProduct(v));
        }
        else
        {
            BoundingBoxUV bb = face.GetBoundingBox();
            uMin = bb.Min.U;
            uMax = bb.Max.U;
            vMin = bb.Min.V;
            vMax = bb.Max.V;
        }

        boundaryPolygons = [];
        foreach (CurveLoop loop in face.GetEdgesAsCurveLoops())
        {
            var poly = new List<UV>();
            foreach (Curve c in loop)
            {
                IList<XYZ> pts2 = c.Tessellate();
                // The last point of each curve's tessellation is skipped because the next curve
                // starts there.
                for (int i = 0; i < pts2.Count - 1; i++)
                {
                    double u = (pts2[i] - origin).DotProduct(axisU);
                    double v = (pts2[i] - origin).DotProduct(axisV);
                    poly.Add(new UV(u, v));
                }
            }
            boundaryPolygons.Add(poly);
        }

        clippingSolid = null;
        expandedClippingSolid = null;
        try
        {
            // Prism height is twice (thickness + curve rise + 2 ft), centred on the face plane by
            // the half-height shift. E.g. thickness 0.05 and rise 0.1 give 4.3 ft, spanning −2.15
            // to +2.15.
            double ht = options.ThicknessFeet + options.CurveRiseFeet + 2.0;
            double overHeight = ht * 2.0;
            // The prism extrudes toward the same side the tiles extrude to.
            XYZ extrDir = options.FlipNormal ? -normal : normal;
            var shift = Transform.CreateTranslation(-extrDir * overHeight * 0.5);

            var originalLoops = face.GetEdgesAsCurveLoops().ToList();
            try
            {
                // The exact edge loops are tried first; if orienting or extruding them throws, the
                // rebuilt line polygons are used.
                var normalizedOriginal = NormalizeLoops(originalLoops, origin, axisU, axisV, extrDir)
                    .Select(l => CurveLoop.CreateViaTransform(l, shift)).ToList();
                clippingSolid = GeometryCreationUtilities.CreateExtrusionGeometry(normalizedOriginal, extrDir, overHeight);
            }
            catch
            {
                var fallback = NormalizeLoops(RebuildPlanarLoops(boundaryPolygons, origin, axisU, axisV), origin, axisU, axisV, extrDir)
                    .Select(l => CurveLoop.CreateViaTransform(l, shift)).ToList();
                clippingSolid = GeometryCreationUtilities.CreateExtrusionGeometry(fallback, extrDir, overHeight);
            }

            // Expanded clipping solid: the face footprint united with a strip along the eave side,
            // so tiles hanging past the eave keep their overhang.
            expandedClippingSolid = null;
            try
            {
                // The strip reaches half a tile plus the overhang below the eave.
                double margin = halfW + options.EaveOverhangFeet;
                // The strip spans the face U range widened by half a tile, from the eave overhang
                // up to a thin margin above the lowest V.
                double uStart = uMin - halfW;
                double uEnd = uMax + halfW;
                double vEaveOverflow = margin;
                double vPeakMargin = halfW * 0.1;
                // Strip rectangle corners. E.g. halfW 0.5 and overhang 0.3 give V from vMin − 0.8
                // up to vMin + 0.05, across uMin − 0.5 to uMax + 0.5.
                XYZ expandLoopOrigin = origin + axisU * uStart + axisV * (vMin - vEaveOverflow);
                XYZ expandLoopU = origin + axisU * uEnd + axisV * (vMin - vEaveOverflow);
                XYZ expandLoopUV = origin + axisU * uEnd + axisV * (vMin + vPeakMargin);
                XYZ expandLoopV = origin + axisU * uStart + axisV * (vMin + vPeakMargin);
                var expandBoundaryCurve = new CurveLoop();
                expandBoundaryCurve.Append(Line.CreateBound(expandLoopOrigin, expandLoopU));
                expandBoundaryCurve.Append(Line.CreateBound(expandLoopU, expandLoopUV));
                expandBoundaryCurve.Append(Line.CreateBound(expandLoopUV, expandLoopV));
                expandBoundaryCurve.Append(Line.CreateBound(expandLoopV, expandLoopOrigin));

                var expandLoop = CurveLoop.CreateViaTransform(expandBoundaryCurve, shift);
                Solid expandSolid = GeometryCreationUtilities.CreateExtrusionGeometry(
                    [expandLoop], extrDir, overHeight);
                // Union of the exact prism and the strip; if it fails, the field stays null and
                // GenerateRoofTiles uses the exact prism.
                expandedClippingSolid = BooleanOperationsUtils.ExecuteBooleanOperation(
                    clippingSolid, expandSolid, BooleanOperationsType.Union);
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("RoofTile: expandedClippingSolid build failed", ex);
            }
        }
        catch (Exception ex)
        {
            AQLogger.ErrorSilent("RoofTile: clippingSolid build failed", ex);
        }
    }

    /// <summary>
    /// Creates one Generic Model DirectShape with the tile geometry, stamps AppId and the face tag
    /// that GetExistingIds matches, and writes the tag into the shared parameter. Any exception is
    /// logged and reported as false.
    /// </summary>
    private static bool CommitTile(Document doc, List<GeometryObject> geoms, string faceTag)
    {
        if (geoms is null || geoms.Count == 0) return false;
        try
        {
            var ds = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
            ds.ApplicationId = AppId;
            ds.ApplicationDataId = faceTag;
            ds.SetShape(geoms);
            // Parameter for Smart Sync lookup
            Autodesk.Revit.DB.Parameter p = ds.LookupParameter(SpParamName);
            // A missing parameter is skipped; the tile is still created and tagged.
            p?.Set(faceTag);
            return true;
        }
        catch (Exception ex)
        {
            AQLogger.ErrorSilent("RoofTile: commit tile failed", ex);
            return false;
        }
    }

    /// <summary>
    /// Even-odd ray cast toward +U across all polygons together, so a point inside a hole loop
    /// counts as outside. Points exactly on an edge may land either way.
    /// </summary>
    private static bool IsPointInsidePolygons(List<List<UV>> polygons, double u, double v)
    {
        bool inside = false;
        foreach (List<UV> poly in polygons)
        {
            int j = poly.Count - 1;
            for (int i = 0; i < poly.Count; i++)
            {
                // An edge counts when it straddles the horizontal line through v and crosses it to
                // the right of u; the straddle test also keeps the division from being by zero.
                if ((poly[i].V > v) != (poly[j].V > v) &&
                    u < (poly[j].U - poly[i].U) * (v - poly[i].V) / (poly[j].V - poly[i].V) + poly[i].U)
                {
                    inside = !inside;
                }
                j = i;
            }
        }
        return inside;
    }

    /// <summary>
    /// Result of the footprint test: whether to attempt the tile and whether it must be clipped.
    /// </summary>
    private readonly struct TileState
    {
        public bool IntersectsFace { get; init; }
        public bool IsBoundary { get; init; }
    }

    /// <summary>
    /// Tests the footprint's centre and four corners; all five inside marks an interior tile, while
    /// any miss or a thrown exception marks it as a boundary tile to clip.
    /// </summary>
    private static TileState ClassifyTileFootprint(List<List<UV>> polygons, double cellU, double cellV, double halfW, double halfL)
    {
        try
        {
            int hit = 0;
            if (IsPointInsidePolygons(polygons, cellU, cellV)) hit++;
            if (IsPointInsidePolygons(polygons, cellU - halfW, cellV - halfL)) hit++;
            if (IsPointInsidePolygons(polygons, cellU + halfW, cellV - halfL)) hit++;
            if (IsPointInsidePolygons(polygons, cellU - halfW, cellV + halfL)) hit++;
            if (IsPointInsidePolygons(polygons, cellU + halfW, cellV + halfL)) hit++;

            return hit == 5
                ? new TileState { IntersectsFace = true, IsBoundary = false }
                : new TileState { IntersectsFace = true, IsBoundary = true };
        }
        catch
        {
            return new TileState { IntersectsFace = true, IsBoundary = true };
        }
    }

    /// <summary>
    /// Prefixes the stable reference to form the tile tag; a null or empty reference gives an empty
    /// tag.
    /// </summary>
    private static string FaceTag(string stableRef)
    {
        if (!string.IsNullOrEmpty(stableRef))
        {
            return "AQB_RT_FACE_" + stableRef;
        }

        return string.Empty;
    }

    /// <summary>
    /// Orients loops for extrusion: the loop with the largest absolute area is the outer boundary
    /// and all others are holes, and each is reversed as needed so outer and holes wind opposite
    /// ways relative to the extrusion direction.
    /// </summary>
    private static List<CurveLoop> NormalizeLoops(IEnumerable<CurveLoop> loops, XYZ origin, XYZ axisU, XYZ axisV, XYZ extrusionDir)
    {
        List<(CurveLoop Loop, double Area)> ordered = [.. loops
            .Select(l => (Loop: l, Area: SignedArea(l, origin, axisU, axisV)))
            .OrderByDescending(x => Math.Abs(x.Area))];

        var extracted = new List<CurveLoop>();
        // True when the extrusion follows U × V; then the outer loop ends counter-clockwise in (U,
        // V) and holes clockwise, otherwise the reverse.
        bool isFlipped = extrusionDir.DotProduct(axisU.CrossProduct(axisV)) > 0.0;

        for (int i = 0; i < ordered.Count; i++)
        {
            CurveLoop loop = ordered[i].Loop;
            double areaSigned = ordered[i].Area;

            var isOuter = i == 0;
            var isCc = areaSigned > 0.0;
            bool desiredDetails = isFlipped ? isCc : !isCc;
            // A loop is kept when its winding already suits its role, else reversed. E.g.
            // extrusion along U × V with an outer loop of area −5 (clockwise): desired is false,
            // isOuter is true, so it is reversed.
            bool currAreIt = isOuter == desiredDetails;

            extracted.Add(currAreIt ? loop : Reverse(loop));
        }

        return extracted;
    }

    /// <summary>
    /// Shoelace area in the (U, V) frame over tessellated points, positive for counter-clockwise;
    /// repeated points at curve joins add nothing.
    /// </summary>
    private static double SignedArea(CurveLoop loop, XYZ origin, XYZ axisU, XYZ axisV)
    {
        var points = new List<XYZ>();
        foreach (Curve c in loop) points.AddRange(c.Tessellate());
        if (points.Count < 3) return 0.0;

        double area = 0.0;
        for (int i = 0; i < points.Count; i++)
        {
            XYZ p1 = points[i];
            XYZ p2 = points[(i + 1) % points.Count];
            double x1 = (p1 - origin).DotProduct(axisU);
            double y1 = (p1 - origin).DotProduct(axisV);
            double x2 = (p2 - origin).DotProduct(axisU);
            double y2 = (p2 - origin).DotProduct(axisV);
            area += x1 * y2 - x2 * y1;
        }
        return area * 0.5;
    }

    /// <summary>
    /// Reverses each curve and their order, so the result stays closed and continuous with the
    /// opposite winding.
    /// </summary>
    private static CurveLoop Reverse(CurveLoop loop)
    {
        List<Curve> reversed = [.. loop.Select(c => c.CreateReversed()).Reverse()];
        var newLoop = new CurveLoop();
        foreach (Curve c in reversed) newLoop.Append(c);
        return newLoop;
    }

    // ---------------------------------------------------------------- ridge placer

    public static void PlaceRidgeTilesOnEdges(UIDocument uidoc, ElementId symbolId, bool flipPoints, double rotationOffsetDegrees)
    {
        // The permission gate runs before anything, including symbol activation.
        if (!AObveTix.IsAllowed("RoofTile"))
        {
            throw new InvalidOperationException("Không có quyền Roof Tile; chưa thay đổi model.");
        }

        Document doc = uidoc.Document;
        var symbol = doc.GetElement(symbolId) as FamilySymbol;
        if (symbol is null)
        {
            throw new InvalidOperationException("Không tìm thấy Family Symbol ngói úp nóc đã chọn.");
        }

        // An inactive symbol is activated in its own committed transaction before any instance is
        // created from it.
        if (!symbol.IsActive)
        {
            using var activeTran = new Transaction(doc, "Activate Symbol");
            activeTran.Start();
            symbol.Activate();
            activeTran.Commit();
        }

        // One edge is picked per placement until the user cancels; each placement commits its own
        // transaction, so earlier tiles remain if a later one fails.
        while (true)
        {
            Reference edgeRef = null;
            try
            {
                edgeRef = uidoc.Selection.PickObject(ObjectType.Edge, "Select a roof edge for ridge/hip tiles (Press ESC to stop).");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                break;
            }

            Element host = doc.GetElement(edgeRef);
            // Picks that do not resolve to an edge curve are ignored and the user picks again.
            if (host is null) continue;

            Edge edge = host.GetGeometryObjectFromReference(edgeRef) as Edge;
            if (edge is null) continue;

            Curve curve = edge.AsCurve();
            if (curve is null) continue;

            XYZ pt1 = curve.GetEndPoint(0);
            XYZ pt2 = curve.GetEndPoint(1);

            double dz = pt2.Z - pt1.Z;
            // By default Point 1 goes on the lower end of a sloped edge, or the smaller-X end of a
            // level edge; flipPoints swaps the ends. E.g. start Z 10, end Z 8: dz −2, startExt
            // true, so Point 1 sits on the end point.
            bool defaultStartExt = Math.Abs(dz) > 0.0001 ? dz < 0 : pt1.X > pt2.X;
            bool startExt = defaultStartExt ^ flipPoints;

            double param1 = startExt ? 1.0 : 0.0;
            double param2 = startExt ? 0.0 : 1.0;

            // extremity is where Point 1 sits and control where Point 2 sits.
            XYZ extremity = startExt ? pt2 : pt1;
            XYZ control = startExt ? pt1 : pt2;

            XYZ padFaceNormal = null;
            PlanarFace planarFace0 = null;
            PlanarFace planarFace1 = null;
            // Either adjacent face may be unavailable or non-planar; lookup failures are ignored.
            try
            {
                planarFace0 = edge.GetFace(0) as PlanarFace;
            }
            catch { }
            try
            {
                planarFace1 = edge.GetFace(1) as PlanarFace;
            }
            catch { }

            // With two planar faces the normal is their average, bisecting a ridge or hip; if the
            // normals cancel, the first face's normal is used.
            if (planarFace0 is not null && planarFace1 is not null)
            {
                XYZ avgNormal = planarFace0.FaceNormal + planarFace1.FaceNormal;
                padFaceNormal = avgNormal.GetLength() < 1e-9 ? planarFace0.FaceNormal : avgNormal.Normalize();
            }
            else if (planarFace0 is not null)
            {
                padFaceNormal = planarFace0.FaceNormal;
            }
            else if (planarFace1 is not null)
            {
                padFaceNormal = planarFace1.FaceNormal;
            }

            using var trans = new Transaction(doc, "Place Ridge Tile");
            trans.Start();

            // The instance is created inside the transaction before its point count is known.
            FamilyInstance instance = AdaptiveComponentInstanceUtils.CreateAdaptiveComponentInstance(doc, symbol);
            IList<ElementId> pointsIds = AdaptiveComponentInstanceUtils.GetInstancePlacementPointElementRefIds(instance);

            // A family without two points throws, and leaving the using block rolls this placement
            // back.
            if (pointsIds.Count != 2)
            {
                throw new InvalidOperationException("Family được chọn không phải là Adaptive Family 2-point. Vui lòng chọn đúng loại.");
            }

            var p1 = doc.GetElement(pointsIds[0]) as ReferencePoint;
            var p2 = doc.GetElement(pointsIds[1]) as ReferencePoint;

            if (p1 is null || p2 is null) continue;

            // Normalized parameters 0 and 1 host the points on the edge ends, so they follow the
            // edge when the roof changes.
            var loc1 = new PointLocationOnCurve(PointOnCurveMeasurementType.NormalizedCurveParameter, param1, PointOnCurveMeasureFrom.Beginning);
            var loc2 = new PointLocationOnCurve(PointOnCurveMeasurementType.NormalizedCurveParameter, param2, PointOnCurveMeasureFrom.Beginning);

            PointOnEdge pointOnEdge1 = doc.Application.Create.NewPointOnEdge(edgeRef, loc1);
            PointOnEdge pointOnEdge2 = doc.Application.Create.NewPointOnEdge(edgeRef, loc2);

            p1.SetPointElementReference(pointOnEdge1);
            p2.SetPointElementReference(pointOnEdge2);

            double rotationRad = 0.0;
            if (padFaceNormal is not null)
            {
                // The rotation is the angle about the edge direction from the vertical, projected
                // off the edge, to the face normal projected the same way, so the component's up
                // axis follows the roof; a near-vertical edge uses world X as the reference.
                XYZ dirForward = (control - extremity).Normalize();
                XYZ globalUp = XYZ.BasisZ;
                if (Math.Abs(dirForward.Z) > 0.999) globalUp = XYZ.BasisX;

                XYZ refHoriz = (globalUp - dirForward * globalUp.DotProduct(dirForward)).Normalize();
                XYZ padHorizNormal = (padFaceNormal - dirForward * padFaceNormal.DotProduct(dirForward)).Normalize();

                rotationRad = refHoriz.AngleTo(padHorizNormal);
                // The sign follows whether the turn is counter-clockwise about dirForward.
                if (refHoriz.CrossProduct(padHorizNormal).DotProduct(dirForward) < 0.0)
                {
                    rotationRad = -rotationRad;
                }
            }

            // The user offset is added in radians. E.g. a symmetric ridge whose averaged normal is
            // vertical gives 0, so a 90° offset yields π/2.
            double totalRotationRad = rotationRad + (rotationOffsetDegrees * (Math.PI / 180.0));

            // Both points receive the same rotation through the built-in rotation parameter or,
            // failing that, one named Angle.
            Autodesk.Revit.DB.Parameter anglePar1 = p1.get_Parameter(BuiltInParameter.REFERENCE_POINT_DIMENSION_ROTATION) ?? p1.LookupParameter("Angle");
            Autodesk.Revit.DB.Parameter anglePar2 = p2.get_Parameter(BuiltInParameter.REFERENCE_POINT_DIMENSION_ROTATION) ?? p2.LookupParameter("Angle");

            if (anglePar1 is not null && !anglePar1.IsReadOnly) anglePar1.Set(totalRotationRad);
            if (anglePar2 is not null && !anglePar2.IsReadOnly) anglePar2.Set(totalRotationRad);

            Autodesk.Revit.DB.Parameter angRotatePar = null;
            // A family parameter named AngleRotate in any letter case also receives the rotation:
            // radians when its type is Angle, degrees otherwise.
            foreach (Autodesk.Revit.DB.Parameter par in instance.Parameters)
            {
                if (par.Definition.Name.Equals("AngleRotate", StringComparison.OrdinalIgnoreCase))
                {
                    angRotatePar = par;
                    break;
                }
            }

            if (angRotatePar is not null && !angRotatePar.IsReadOnly)
            {
                if (angRotatePar.Definition.GetDataType().Equals(SpecTypeId.Angle))
                {
                    angRotatePar.Set(totalRotationRad);
                }
                else
                {
                    double totalRotationDeg = totalRotationRad * 180.0 / Math.PI;
                    angRotatePar.Set(totalRotationDeg);
                }
            }

            trans.Commit();
        }
    }

    public static void PlaceCornerTilesOnEdges(UIDocument uidoc, ElementId symbolId, RoofCornerPlacementOptions opts)
    {
        if (!AObveTix.IsAllowed("RoofTile"))
        {
            throw new InvalidOperationException("Không có quyền Roof Tile; chưa thay đổi model.");
        }

        Document doc = uidoc.Document;
        var symbol = doc.GetElement(symbolId) as FamilySymbol;
        if (symbol is null)
        {
            throw new InvalidOperationException("Không tìm thấy Family Symbol mái đao đã chọn.");
        }

        if (!symbol.IsActive)
        {
            using var activeTran = new Transaction(doc, "Activate Symbol");
            activeTran.Start();
            symbol.Activate();
            activeTran.Commit();
        }

        // Each round takes three picks in order: hip, left eave, right eave. Cancelling the first
        // pick ends the loop; cancelling a later one restarts the round.
        while (true)
        {
            Reference hipRef = null;
            try
            {
                hipRef = uidoc.Selection.PickObject(ObjectType.Edge, "Click 1/3: Chọn CẠNH SƯỜN MÁI (Hip Edge) tại vị trí đặt Điểm APEX (Điểm 1) — ESC để dừng.");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                break;
            }

            if (hipRef is null) continue;

            Reference eaveA = null;
            try
            {
                eaveA = uidoc.Selection.PickObject(ObjectType.Edge, "Click 2/3: Chọn CẠNH HIÊN TRÁI (Left Eave) tại vị trí đặt Điểm ngoài trái (Điểm 2) — ESC để hủy.");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                continue;
            }

            if (eaveA is null) continue;

            Reference eaveB = null;
            try
            {
                eaveB = uidoc.Selection.PickObject(ObjectType.Edge, "Click 3/3: Chọn CẠNH HIÊN PHẢI (Right Eave) tại vị trí đặt Điểm ngoài phải (Điểm 6) — ESC để hủy.");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                continue;
            }

            if (eaveB is null) continue;

            Element hostHip = doc.GetElement(hipRef);
            Element hostEaveA = doc.GetElement(eaveA);
            Element hostEaveB = doc.GetElement(eaveB);

            if (hostHip is null || hostEaveA is null || hostEaveB is null) continue;

            var edgeHip = hostHip.GetGeometryObjectFromReference(hipRef) as Edge;
            var edgeEaveA = hostEaveA.GetGeometryObjectFromReference(eaveA) as Edge;
            var edgeEaveB = hostEaveB.GetGeometryObjectFromReference(eaveB) as Edge;

            // Unresolvable edges throw and end the loop rather than re-prompting.
            if (edgeHip is null || edgeEaveA is null || edgeEaveB is null)
            {
                throw new InvalidOperationException("Không thể tìm thấy đối tượng cạnh từ các tham chiếu đã chọn.");
            }

            Curve cEaveA = edgeEaveA.AsCurve();
            Curve cEaveB = edgeEaveB.AsCurve();

            XYZ a0 = cEaveA.GetEndPoint(0), a1 = cEaveA.GetEndPoint(1);
            XYZ b0 = cEaveB.GetEndPoint(0), b1 = cEaveB.GetEndPoint(1);

            // As in ReadCornerParams, the closest endpoint pair of the two eaves is where they
            // meet.
            XYZ endpointA = a0;
            XYZ endpointB = b0;
            double minDist = double.MaxValue;
            foreach (XYZ ptA in new[] { a0, a1 })
            {
                foreach (XYZ ptB in new[] { b0, b1 })
                {
                    double d = ptA.DistanceTo(ptB);
                    if (d < minDist)
                    {
                        minDist = d;
                        endpointA = ptA;
                        endpointB = ptB;
                    }
                }
            }

            XYZ ridgeControlPoint = (endpointA + endpointB) * 0.5;

            // insetParam is 1 when the meeting end is the curve's start, else 0, and the eave end
            // used is the opposite, outer end. E.g. left eave from (10,0) to (0,0) meeting the
            // right eave at (10,0): insetParamA is 1, so eaveLeftEnd is (0,0).
            double insetParamA = endpointA.DistanceTo(a0) < BoundaryTolerance ? 1.0 : 0.0;
            double insetParamB = endpointB.DistanceTo(b0) < BoundaryTolerance ? 1.0 : 0.0;

            XYZ eaveLeftEnd = insetParamA < 0.5 ? a0 : a1;
            XYZ eaveRightEnd = insetParamB < 0.5 ? b0 : b1;

            Curve selectedHipCurve = edgeHip.AsCurve();
            XYZ hipEnd0 = selectedHipCurve.GetEndPoint(0);
            XYZ hipEnd1 = selectedHipCurve.GetEndPoint(1);
            // The hip end nearer the eave meeting point is the outer end, where Point 1 goes.
            bool hipControlAtStart = hipEnd0.DistanceTo(ridgeControlPoint) < hipEnd1.DistanceTo(ridgeControlPoint);

            XYZ hipOuterEnd = hipControlAtStart ? hipEnd0 : hipEnd1;
            XYZ directionFromRidge = ((hipControlAtStart ? hipEnd1 : hipEnd0) - hipOuterEnd).Normalize();

            XYZ horizontalDir = new(directionFromRidge.X, directionFromRidge.Y, 0.0);
            XYZ forwardUnit = horizontalDir.GetLength() < 1e-9 ? XYZ.BasisX : horizontalDir.Normalize();

            using var trans = new Transaction(doc, "Place Corner Tile");
            FailureHandlingOptions fo = trans.GetFailureHandlingOptions();
            fo.SetFailuresPreprocessor(new DCQDeleteWarningSuppressor());
            trans.SetFailureHandlingOptions(fo);
            trans.Start();

            Level level = null;
            SketchPlane sketchPlane = null;

            double curveBaseZ = hipOuterEnd.Z;

            // With AutoLevelFromRoof, the level comes from the left eave's host, then the hip's
            // host, then the level nearest the hip's outer end in elevation.
            if (opts.AutoLevelFromRoof)
            {
                ElementId hostLevelId = GetHostBaseLevelId(hostEaveA);
                if (hostLevelId == ElementId.InvalidElementId)
                {
                    // Second preference: the hip edge host
                    hostLevelId = GetHostBaseLevelId(hostHip);
                }

                if (hostLevelId != ElementId.InvalidElementId)
                {
                    level = doc.GetElement(hostLevelId) as Level;
                }

                if (level == null)
                {
                    // Third preference: nearest level by elevation
                    double minData = double.MaxValue;
                    foreach (Level lvl in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>())
                    {
                        double diff = Math.Abs(lvl.Elevation - curveBaseZ);
                        if (diff < minData)
                        {
                            minData = diff;
                            level = lvl;
                        }
                    }
                }
            }
            else if (opts.LevelId is not null && opts.LevelId != ElementId.InvalidElementId)
            {
                // Otherwise an explicitly chosen level is used when it resolves to a Level.
                level = doc.GetElement(opts.LevelId) as Level;
            }

            // Default fallback
            if (level == null)
            {
                // Fallbacks in order: a level at the active view's sketch plane elevation, reusing
                // that plane; the view's associated level; the level nearest the eave meeting
                // point. A view without a sketch plane skips the first step.
                SketchPlane svElev = doc.ActiveView.SketchPlane;
                if (svElev is not null)
                {
                    double activeElev = svElev.GetPlane().Origin.Z;
                    level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                        .FirstOrDefault(lvl => Math.Abs(lvl.Elevation - activeElev) < 0.0001);
                    if (level is not null) sketchPlane = svElev;
                }
                if (level is null && doc.ActiveView.GenLevel is not null)
                {
                    level = doc.ActiveView.GenLevel;
                }
                if (level == null)
                {
                    double minData = double.MaxValue;
                    foreach (Level lvl in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList())
                    {
                        double diff = Math.Abs(lvl.Elevation - ridgeControlPoint.Z);
                        if (diff < minData)
                        {
                            minData = diff;
                            level = lvl;
                        }
                    }
                }
            }

            // A horizontal sketch plane named after the level is reused if a test point can be
            // hosted on it; the test runs in a sub-transaction that is rolled back, leaving
            // nothing behind. Without one, a new sketch plane is created on the level.
            if (level != null && sketchPlane == null)
            {
                var sketchPlanes = new FilteredElementCollector(doc).OfClass(typeof(SketchPlane)).Cast<SketchPlane>()
                    .Where(sp => sp.Name == level.Name).ToList();

                foreach (SketchPlane sp in sketchPlanes)
                {
                    try
                    {
                        if (sp.GetPlane().Normal.Z < 0.99) continue;
                        Reference planeRef = sp.GetPlaneReference();
                        using var subTrans = new SubTransaction(doc);
                        subTrans.Start();
                        doc.Application.Create.NewPointOnPlane(
                            planeRef, new UV(0.0, 0.0), new UV(1.0, 0.0), 0.0);
                        subTrans.RollBack();

                        sketchPlane = sp;
                        break;
                    }
                    catch { }
                }

                if (sketchPlane == null)
                {
                    sketchPlane = SketchPlane.Create(doc, level.Id);
                }
            }

            // Base elevation is the level plus the user offset; with no level the hip's outer end
            // height is used.
            double baseLevelElev = level != null ? level.Elevation + opts.OffsetFromLevelFeet : hipOuterEnd.Z;
            double ratio = opts.InnerEaveRatio;
            double tMidRunFraction = opts.MidRatio;

            // The tip is placed TipExtensionFeet out from the hip end, opposite forwardUnit, at
            // the base plus TipLiftFeet. E.g. hip end (0,0,20), forward (1,0,0), extension 3, base
            // 18, lift 2.5: tip (−3, 0, 20.5).
            XYZ tip = hipOuterEnd - forwardUnit * opts.TipExtensionFeet;
            tip = new XYZ(tip.X, tip.Y, baseLevelElev + opts.TipLiftFeet);

            // Point 7 lies MidRatio of the way from the hip end to the tip in plan; its height is
            // replaced below.
            XYZ mid = hipOuterEnd + (tip - hipOuterEnd) * tMidRunFraction;

            // Point 3 is on the arc from the left eave end to the tip, bulging toward the right
            // eave end by EaveInset35Feet at InnerEaveRatio along it; Point 5 is built the same
            // way from the right eave end.
            XYZ p35 = ArcPointFromChord(eaveLeftEnd, tip, eaveRightEnd, opts.EaveInset35Feet, ratio);
            XYZ eavePtA = new(p35.X, p35.Y, baseLevelElev + opts.TipLift35Feet);

            XYZ p35B = ArcPointFromChord(eaveRightEnd, tip, eaveLeftEnd, opts.EaveInset35Feet, ratio);
            XYZ eavePtB = new(p35B.X, p35B.Y, baseLevelElev + opts.TipLift35Feet);

            XYZ ptC = new(mid.X, mid.Y, baseLevelElev + opts.TipLift7Feet);

            FamilyInstance instance = AdaptiveComponentInstanceUtils.CreateAdaptiveComponentInstance(doc, symbol);
            IList<ElementId> pointsIds = AdaptiveComponentInstanceUtils.GetInstancePlacementPointElementRefIds(instance);

            // A family without seven points throws, and the transaction is rolled back on leaving
            // the using block.
            if (pointsIds.Count != 7)
            {
                throw new InvalidOperationException("Family được chọn không phải là Adaptive Family 7-point góc mái đao.");
            }

            var pComp0 = doc.GetElement(pointsIds[0]) as ReferencePoint; // Point 1: Apex (hip)
            var pComp1 = doc.GetElement(pointsIds[1]) as ReferencePoint; // Point 2: Left eave end
            var pComp2 = doc.GetElement(pointsIds[2]) as ReferencePoint; // Point 3: Left arc point
            var pComp3 = doc.GetElement(pointsIds[3]) as ReferencePoint; // Point 4: Tip
            var pComp4 = doc.GetElement(pointsIds[4]) as ReferencePoint; // Point 5: Right arc point
            var pComp5 = doc.GetElement(pointsIds[5]) as ReferencePoint; // Point 6: Right eave end
            var pComp6 = doc.GetElement(pointsIds[6]) as ReferencePoint; // Point 7: Mid

            // All seven positions are set and regenerated before any point is hosted, so the
            // hosting calls below start from the intended shape.
            pComp0.Position = hipOuterEnd;
            pComp1.Position = eaveLeftEnd;
            pComp2.Position = eavePtA;
            pComp3.Position = tip;
            pComp4.Position = eavePtB;
            pComp5.Position = eaveRightEnd;
            pComp6.Position = ptC;

            doc.Regenerate();

            // Point 1 is hosted at parameter 0 measured from the outer hip end, so it sits exactly
            // on that end.
            double hipNormParam = 0.0;
            PointOnCurveMeasureFrom hipMeasureFrom = hipControlAtStart ? PointOnCurveMeasureFrom.Beginning : PointOnCurveMeasureFrom.End;
            var locHip = new PointLocationOnCurve(PointOnCurveMeasurementType.NormalizedCurveParameter, hipNormParam, hipMeasureFrom);
            PointOnEdge pointHip = doc.Application.Create.NewPointOnEdge(hipRef, locHip);
            pComp0.SetPointElementReference(pointHip);

            // Point 2 is hosted at the outer end of the left eave: parameter 0 from the curve's
            // end when the meeting point was its start, else from its beginning.
            PointOnCurveMeasureFrom eaveAMeasureFrom = Math.Abs(insetParamA - 1.0) < BoundaryTolerance ? PointOnCurveMeasureFrom.End : PointOnCurveMeasureFrom.Beginning;
            var locEaveA = new PointLocationOnCurve(PointOnCurveMeasurementType.NormalizedCurveParameter, 0.0, eaveAMeasureFrom);
            PointOnEdge pointEaveA = doc.Application.Create.NewPointOnEdge(eaveA, locEaveA);
            pComp1.SetPointElementReference(pointEaveA);

            // Point 6 uses parameter 1 with the opposite measure-from choice, which also lands on
            // the outer end of the right eave.
            PointOnCurveMeasureFrom eaveBMeasureFrom = Math.Abs(insetParamB - 1.0) < BoundaryTolerance ? PointOnCurveMeasureFrom.Beginning : PointOnCurveMeasureFrom.End;
            var locEaveB = new PointLocationOnCurve(PointOnCurveMeasurementType.NormalizedCurveParameter, 1.0, eaveBMeasureFrom);
            PointOnEdge pointEaveB = doc.Application.Create.NewPointOnEdge(eaveB, locEaveB);
            pComp5.SetPointElementReference(pointEaveB);

            // Points 3, 4, 5 and 7 are hosted on the level's sketch plane at their plan
            // coordinates, with the plane offset carrying lift plus level offset, so they follow
            // the level.
            if (level != null && sketchPlane is not null)
            {
                Reference planeRef = sketchPlane.GetPlaneReference();
                Plane planeObj = sketchPlane.GetPlane();
                XYZ plOrigin = planeObj.Origin;
                XYZ plX = planeObj.XVec.Normalize();
                XYZ plY = planeObj.YVec.Normalize();

                // Plan coordinates come from projecting onto the plane's unit X and Y vectors from
                // its origin.
                XYZ diff35A = eavePtA - plOrigin;
                PointOnPlane pop35A = doc.Application.Create.NewPointOnPlane(planeRef,
                    new UV(diff35A.DotProduct(plX), diff35A.DotProduct(plY)), new UV(1.0, 0.0),
                    opts.TipLift35Feet + opts.OffsetFromLevelFeet);
                pComp2.SetPointElementReference(pop35A);

                XYZ diffMid = tip - plOrigin;
                PointOnPlane popMid = doc.Application.Create.NewPointOnPlane(planeRef,
                    new UV(diffMid.DotProduct(plX), diffMid.DotProduct(plY)), new UV(1.0, 0.0),
                    opts.TipLiftFeet + opts.OffsetFromLevelFeet);
                pComp3.SetPointElementReference(popMid);

                XYZ diff35B = eavePtB - plOrigin;
                PointOnPlane pop35B = doc.Application.Create.NewPointOnPlane(planeRef,
                    new UV(diff35B.DotProduct(plX), diff35B.DotProduct(plY)), new UV(1.0, 0.0),
                    opts.TipLift35Feet + opts.OffsetFromLevelFeet);
                pComp4.SetPointElementReference(pop35B);

                XYZ diffC = ptC - plOrigin;
                PointOnPlane popC = doc.Application.Create.NewPointOnPlane(planeRef,
                    new UV(diffC.DotProduct(plX), diffC.DotProduct(plY)), new UV(1.0, 0.0),
                    opts.TipLift7Feet + opts.OffsetFromLevelFeet);
                pComp6.SetPointElementReference(popC);
            }
            else
            {
                // Without a plane, the four points stay free at their computed positions.
                pComp2.Position = eavePtA;
                pComp3.Position = tip;
                pComp4.Position = eavePtB;
                pComp6.Position = ptC;
            }

            trans.Commit();
        }
    }

    /// <summary>
    /// Searches roofs, floors and generic models visible in the view for the solid edge whose curve
    /// lies closest to pt by projection distance; returns nulls when no edge projects.
    /// </summary>
    private static (Edge edge, Reference reference) FindNearestEdge(Document doc, View activeView, XYZ pt)
    {
        var catFilter = new ElementMulticategoryFilter(new List<BuiltInCategory>
        {
            BuiltInCategory.OST_Roofs,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_GenericModel
        });

        IList<Element> elements = new FilteredElementCollector(doc, activeView.Id)
            .WherePasses(catFilter)
            .WhereElementIsNotElementType()
            .ToElements();

        Edge nearestEdge = null;
        Reference nearestRef = null;
        double minDistance = double.MaxValue;

        // Edge references are only filled when ComputeReferences is set.
        var geomOptions = new Options { ComputeReferences = true, DetailLevel = ViewDetailLevel.Fine, View = activeView };

        foreach (Element el in elements)
        {
            GeometryElement geomElement = el.get_Geometry(geomOptions);
            if (geomElement is null) continue;

            var solids = new List<Solid>();
            CollectSolids(geomElement, solids);

            foreach (Solid solid in solids)
            {
                foreach (Edge edge in solid.Edges)
                {
                    Reference edgeRef = edge.Reference;
                    if (edgeRef is null) continue;

                    Curve c = edge.AsCurve();
                    if (c is null) continue;

                    IntersectionResult proj = c.Project(pt);
                    if (proj is not null)
                    {
                        double dist = proj.Distance;
                        if (dist < minDistance)
                        {
                            minDistance = dist;
                            nearestEdge = edge;
                            nearestRef = edgeRef;
                        }
                    }
                }
            }
        }

        return (nearestEdge, nearestRef);
    }

    /// <summary>
    /// Recursively gathers solids with positive volume, descending into instance geometry; other
    /// geometry objects are ignored.
    /// </summary>
    private static void CollectSolids(GeometryElement geometry, List<Solid> solids)
    {
        foreach (GeometryObject o in geometry)
        {
            if (o is Solid s && s.Volume > 1e-9)
            {
                solids.Add(s);
            }
            else if (o is GeometryInstance gi)
            {
                CollectSolids(gi.GetInstanceGeometry(), solids);
            }
        }
    }

    public static void UpdateCornerTile(UIDocument uidoc, RoofCornerPlacementOptions opts)
    {
        if (!AObveTix.IsAllowed("RoofTile"))
        {
            throw new InvalidOperationException("Không có quyền Roof Tile; chưa thay đổi model.");
        }

        Document doc = uidoc.Document;
        var selectedIds = uidoc.Selection.GetElementIds();
        if (selectedIds.Count == 0)
        {
            throw new InvalidOperationException("Vui lòng chọn một hoặc nhiều Family mái đao đã rải trên mô hình để cập nhật.");
        }

        // Only selected 7-point adaptive instances are updated; other selected elements are
        // silently ignored.
        var instances = new List<FamilyInstance>();
        foreach (ElementId id in selectedIds)
        {
            if (doc.GetElement(id) is FamilyInstance fi && AdaptiveComponentInstanceUtils.IsAdaptiveComponentInstance(fi))
            {
                IList<ElementId> pts = AdaptiveComponentInstanceUtils.GetInstancePlacementPointElementRefIds(fi);
                if (pts.Count == 7)
                {
                    instances.Add(fi);
                }
            }
        }

        if (instances.Count == 0)
        {
            throw new InvalidOperationException("Không có đối tượng nào được chọn là Adaptive Family 7-point góc mái đao.");
        }

        int successCount = 0;
        // Each instance is updated in its own transaction; a failure is logged and the rest
        // continue, and the method throws only when none succeed.
        foreach (var inst in instances)
        {
            try
            {
                UpdateOneCornerTile(doc, inst, opts);
                successCount++;
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("RoofTile.UpdateOneCornerTile", ex);
            }
        }

        if (successCount == 0)
        {
            throw new InvalidOperationException("Không cập nhật được viên mái đao nào (cạnh hiên/sườn có thể đã thay đổi).");
        }
    }

    /// <summary>
    /// Recomputes one corner tile's shape points from its still-hosted hip and eave edges and the
    /// given options, leaving Points 1, 2 and 6 where they are. Throws when a point or edge
    /// reference is missing, which UpdateCornerTile counts as a failure.
    /// </summary>
    private static void UpdateOneCornerTile(Document doc, FamilyInstance instance, RoofCornerPlacementOptions opts)
    {
        IList<ElementId> pids = AdaptiveComponentInstanceUtils.GetInstancePlacementPointElementRefIds(instance);
        var pComp0 = doc.GetElement(pids[0]) as ReferencePoint;
        var pComp1 = doc.GetElement(pids[1]) as ReferencePoint;
        var pComp2 = doc.GetElement(pids[2]) as ReferencePoint;
        var pComp3 = doc.GetElement(pids[3]) as ReferencePoint;
        var pComp4 = doc.GetElement(pids[4]) as ReferencePoint;
        var pComp5 = doc.GetElement(pids[5]) as ReferencePoint;
        var pComp6 = doc.GetElement(pids[6]) as ReferencePoint;

        if (pComp0 is null || pComp1 is null || pComp2 is null || pComp3 is null || pComp4 is null || pComp5 is null || pComp6 is null)
        {
            throw new InvalidOperationException("Không thể tìm thấy các điểm kiểm soát của mái đao.");
        }

        // The current positions of Points 1, 2 and 6 act as apex and eave ends; their edge hosting
        // is left untouched.
        XYZ pt1 = pComp0.Position;
        XYZ pt2 = pComp1.Position;
        XYZ fivePoint = pComp5.Position;

        Reference hipRef = null;
        var p1Geom = pComp0.GetPointElementReference() as PointOnEdge;
        if (p1Geom != null) hipRef = p1Geom.GetEdgeReference();
        if (hipRef is null) throw new InvalidOperationException("Không thể tìm thấy tham chiếu cạnh mái chứa điểm 1.");

        Element hostHip = doc.GetElement(hipRef);
        Edge edgeHip = hostHip.GetGeometryObjectFromReference(hipRef) as Edge;
        if (edgeHip is null) throw new InvalidOperationException("Không thể tải hình học cạnh sườn mái.");

        Curve curveHip = edgeHip.AsCurve();

        Reference eaveARef = null;
        var p2Geom = pComp1.GetPointElementReference() as PointOnEdge;
        if (p2Geom != null) eaveARef = p2Geom.GetEdgeReference();

        Reference eaveBRef = null;
        var p5Geom = pComp5.GetPointElementReference() as PointOnEdge;
        if (p5Geom != null) eaveBRef = p5Geom.GetEdgeReference();

        if (eaveARef is null || eaveBRef is null)
        {
            throw new InvalidOperationException("Không thể tìm thấy tham chiếu cạnh hiên từ các điểm kiểm soát.");
        }

        Element hostEaveA = doc.GetElement(eaveARef);
        Element hostEaveB = doc.GetElement(eaveBRef);

        Edge edgeEaveA = hostEaveA.GetGeometryObjectFromReference(eaveARef) as Edge;
        Edge edgeEaveB = hostEaveB.GetGeometryObjectFromReference(eaveBRef) as Edge;

        if (edgeEaveA is null || edgeEaveB is null)
        {
            throw new InvalidOperationException("Không thể tải hình học cạnh hiên.");
        }

        Curve curveEaveA = edgeEaveA.AsCurve();
        Curve curveEaveB = edgeEaveB.AsCurve();

        XYZ a0 = curveEaveA.GetEndPoint(0), a1 = curveEaveA.GetEndPoint(1);
        XYZ b0 = curveEaveB.GetEndPoint(0), b1 = curveEaveB.GetEndPoint(1);

        XYZ endpointA = a0;
        XYZ endpointB = b0;
        double minDist = double.MaxValue;
        foreach (XYZ ptA in new[] { a0, a1 })
        {
            foreach (XYZ ptB in new[] { b0, b1 })
            {
                double d = ptA.DistanceTo(ptB);
                if (d < minDist)
                {
                    minDist = d;
                    endpointA = ptA;
                    endpointB = ptB;
                }
            }
        }

        XYZ ridgeControlPoint = (endpointA + endpointB) * 0.5;

        // Same outer-end rule as placement: the hip end nearer the eave meeting point.
        XYZ hipOuterEnd = curveHip.GetEndPoint(0);
        bool hipControlAtStart = curveHip.GetEndPoint(0).DistanceTo(ridgeControlPoint) < curveHip.GetEndPoint(1).DistanceTo(ridgeControlPoint);
        if (!hipControlAtStart)
        {
            hipOuterEnd = curveHip.GetEndPoint(1);
        }
        XYZ directionFromRidge = ((hipControlAtStart ? curveHip.GetEndPoint(1) : curveHip.GetEndPoint(0)) - hipOuterEnd).Normalize();

        XYZ horizontalDir = new(directionFromRidge.X, directionFromRidge.Y, 0.0);
        XYZ forwardUnit = horizontalDir.GetLength() < 1e-9 ? XYZ.BasisX : horizontalDir.Normalize();

        using (var trans = new Transaction(doc, "Update Corner Tile"))
        {
            FailureHandlingOptions fo = trans.GetFailureHandlingOptions();
            fo.SetFailuresPreprocessor(new DCQDeleteWarningSuppressor());
            trans.SetFailureHandlingOptions(fo);
            trans.Start();

            Level level = null;
            SketchPlane sketchPlane = null;

            double curveBaseZ = hipOuterEnd.Z;

            // Level and sketch plane selection follows the same rules as PlaceCornerTilesOnEdges.
            if (opts.AutoLevelFromRoof)
            {
                ElementId hostLevelId = GetHostBaseLevelId(hostEaveA);
                if (hostLevelId == ElementId.InvalidElementId)
                {
                    hostLevelId = GetHostBaseLevelId(hostHip);
                }

                if (hostLevelId != ElementId.InvalidElementId)
                {
                    level = doc.GetElement(hostLevelId) as Level;
                }

                if (level == null)
                {
                    double minData = double.MaxValue;
                    foreach (Level lvl in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>())
                    {
                        double diff = Math.Abs(lvl.Elevation - curveBaseZ);
                        if (diff < minData)
                        {
                            minData = diff;
                            level = lvl;
                        }
                    }
                }
            }
            else if (opts.LevelId is not null && opts.LevelId != ElementId.InvalidElementId)
            {
                level = doc.GetElement(opts.LevelId) as Level;
            }

            if (level == null)
            {
                SketchPlane svElev = doc.ActiveView.SketchPlane;
                if (svElev is not null)
                {
                    double activeElev = svElev.GetPlane().Origin.Z;
                    level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                        .FirstOrDefault(lvl => Math.Abs(lvl.Elevation - activeElev) < 0.0001);
                    if (level is not null) sketchPlane = svElev;
                }
                if (level is null && doc.ActiveView.GenLevel is not null)
                {
                    level = doc.ActiveView.GenLevel;
                }
                if (level == null)
                {
                    double minData = double.MaxValue;
                    foreach (Level lvl in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList())
                    {
                        double diff = Math.Abs(lvl.Elevation - ridgeControlPoint.Z);
                        if (diff < minData)
                        {
                            minData = diff;
                            level = lvl;
                        }
                    }
                }
            }

            if (level != null && sketchPlane == null)
            {
                var sketchPlanes = new FilteredElementCollector(doc).OfClass(typeof(SketchPlane)).Cast<SketchPlane>()
                    .Where(sp => sp.Name == level.Name).ToList();

                foreach (SketchPlane sp in sketchPlanes)
                {
                    try
                    {
                        if (sp.GetPlane().Normal.Z < 0.99) continue;
                        Reference planeRef = sp.GetPlaneReference();
                        using var subTrans = new SubTransaction(doc);
                        subTrans.Start();
                        doc.Application.Create.NewPointOnPlane(
                            planeRef, new UV(0.0, 0.0), new UV(1.0, 0.0), 0.0);
                        subTrans.RollBack();

                        sketchPlane = sp;
                        break;
                    }
                    catch { }
                }

                if (sketchPlane == null)
                {
                    sketchPlane = SketchPlane.Create(doc, level.Id);
                }
            }

            double baseLevelElev = level != null ? level.Elevation + opts.OffsetFromLevelFeet : hipOuterEnd.Z;
            double ratio = opts.InnerEaveRatio;
            double tMidRunFraction = opts.MidRatio;

            XYZ spline = hipOuterEnd - forwardUnit * opts.TipExtensionFeet;
            spline = new XYZ(spline.X, spline.Y, baseLevelElev + opts.TipLiftFeet);

            // Point 7 is measured from Point 1's current position rather than from the hip curve
            // end.
            XYZ mid = pt1 + (spline - pt1) * tMidRunFraction;

            XYZ p35A = ArcPointFromChord(pt2, spline, fivePoint, opts.EaveInset35Feet, ratio);
            XYZ eavePtA_35 = new(p35A.X, p35A.Y, baseLevelElev + opts.TipLift35Feet);

            XYZ p35B = ArcPointFromChord(fivePoint, spline, pt2, opts.EaveInset35Feet, ratio);
            XYZ eavePtB_35 = new(p35B.X, p35B.Y, baseLevelElev + opts.TipLift35Feet);

            XYZ ptC_35 = new(mid.X, mid.Y, baseLevelElev + opts.TipLift7Feet);

            // Positions are set and regenerated first, then replaced by plane hosting where a
            // plane exists.
            pComp2.Position = eavePtA_35;
            pComp3.Position = spline;
            pComp4.Position = eavePtB_35;
            pComp6.Position = ptC_35;

            doc.Regenerate();

            if (level != null && sketchPlane is not null)
            {
                Reference planeRef = sketchPlane.GetPlaneReference();
                Plane planeObj = sketchPlane.GetPlane();
                XYZ plOrigin = planeObj.Origin;
                XYZ plX = planeObj.XVec.Normalize();
                XYZ plY = planeObj.YVec.Normalize();

                XYZ diff35A = eavePtA_35 - plOrigin;
                PointOnPlane pop35A = doc.Application.Create.NewPointOnPlane(planeRef,
                    new UV(diff35A.DotProduct(plX), diff35A.DotProduct(plY)), new UV(1.0, 0.0),
                    opts.TipLift35Feet + opts.OffsetFromLevelFeet);
                pComp2.SetPointElementReference(pop35A);

                XYZ diffMid = spline - plOrigin;
                PointOnPlane popMid = doc.Application.Create.NewPointOnPlane(planeRef,
                    new UV(diffMid.DotProduct(plX), diffMid.DotProduct(plY)), new UV(1.0, 0.0),
                    opts.TipLiftFeet + opts.OffsetFromLevelFeet);
                pComp3.SetPointElementReference(popMid);

                XYZ diff35B = eavePtB_35 - plOrigin;
                PointOnPlane pop35B = doc.Application.Create.NewPointOnPlane(planeRef,
                    new UV(diff35B.DotProduct(plX), diff35B.DotProduct(plY)), new UV(1.0, 0.0),
                    opts.TipLift35Feet + opts.OffsetFromLevelFeet);
                pComp4.SetPointElementReference(pop35B);

                XYZ diffC = ptC_35 - plOrigin;
                PointOnPlane popC = doc.Application.Create.NewPointOnPlane(planeRef,
                    new UV(diffC.DotProduct(plX), diffC.DotProduct(plY)), new UV(1.0, 0.0),
                    opts.TipLift7Feet + opts.OffsetFromLevelFeet);
                pComp6.SetPointElementReference(popC);
            }
            else
            {
                pComp2.Position = eavePtA_35;
                pComp3.Position = spline;
                pComp4.Position = eavePtB_35;
                pComp6.Position = ptC_35;
            }

            trans.Commit();
        }
    }

    /// <summary>
    /// Level of an element: its LevelId, else the wall base constraint or roof base level parameter
    /// when either holds an element id; InvalidElementId when none applies.
    /// </summary>
    private static ElementId GetHostBaseLevelId(Element el)
    {
        if (el is null)
        {
            return ElementId.InvalidElementId;
        }

        ElementId levelId = el.LevelId;
        if (levelId is not null && levelId != ElementId.InvalidElementId)
        {
            return levelId;
        }

        BuiltInParameter[] bips = [
            BuiltInParameter.WALL_BASE_CONSTRAINT,
            BuiltInParameter.ROOF_BASE_LEVEL_PARAM
        ];
        foreach (BuiltInParameter bip in bips)
        {
            Autodesk.Revit.DB.Parameter p = el.get_Parameter(bip);
            if (p is not null && p.StorageType == StorageType.ElementId)
            {
                ElementId lid = p.AsElementId();
                if (lid is not null && lid != ElementId.InvalidElementId)
                {
                    return lid;
                }
            }
        }

        return ElementId.InvalidElementId;
    }

    /// <summary>
    /// Fits the circle through endA, endB and pt in plan and returns pt's fraction t along the arc
    /// from endA to endB, plus the arc's sagitta over the chord measured toward towardPt.
    /// </summary>
    private static void InvertArcPoint(XYZ endA, XYZ endB, XYZ pt, XYZ towardPt, out double t, out double sagitta)
    {
        // Heights are dropped; all work is done in plan.
        XYZ a = new(endA.X, endA.Y, 0.0);
        XYZ b = new(endB.X, endB.Y, 0.0);
        XYZ c = new(pt.X, pt.Y, 0.0);
        XYZ chordVec = b - a;
        double chordLen = chordVec.GetLength();
        // Coincident ends give t 0 and zero sagitta.
        if (chordLen < 1e-9)
        {
            t = 0.0; sagitta = 0.0;
            return;
        }

        XYZ uDir = chordVec / chordLen;
        XYZ mid = (a + b) * 0.5;
        XYZ nU = new(-uDir.Y, uDir.X, 0.0);
        XYZ toward = new(towardPt.X - mid.X, towardPt.Y - mid.Y, 0.0);
        // nU is the chord normal turned toward towardPt; the sagitta is measured along it.
        if (nU.DotProduct(toward) < 0) nU = nU.Negate();

        double ax = a.X, ay = a.Y, bx = b.X, by = b.Y, cx = c.X, cy = c.Y;
        double disc = 2.0 * (ax * (by - cy) + bx * (cy - ay) + cx * (ay - by));
        // Collinear points mean a straight chord: zero sagitta and t as the projection fraction
        // along it. E.g. a (0,0), b (4,0), c (1,0) gives t 0.25.
        if (Math.Abs(disc) < 1e-9)
        {
            sagitta = 0.0;
            t = chordVec.DotProduct(c - a) / (chordLen * chordLen);
            return;
        }
        double a2 = ax * ax + ay * ay;
        double b2 = bx * bx + by * by;
        double c2 = cx * cx + cy * cy;
        // Circumcentre of the three plan points.
        double clcx = (a2 * (by - cy) + b2 * (cy - ay) + c2 * (ay - by)) / disc;
        double clcy = (a2 * (cx - bx) + b2 * (ax - cx) + c2 * (bx - ax)) / disc;
        XYZ center = new(clcx, clcy, 0.0);

        double r = center.DistanceTo(a);
        // Radius plus the centre's signed offset from the chord midpoint along nU, positive when
        // the arc bulges toward towardPt. E.g. a (−1,0), b (1,0), c (0,1), towardPt (0,5): centre
        // (0,0), radius 1, sagitta 1.
        sagitta = r + (center - mid).DotProduct(nU);

        double u0 = Math.Atan2(ay - clcy, ax - clcx);
        // Angles are measured from a around the centre and wrapped to (−π, π], taking the shorter
        // way. E.g. centre (0,0), a (1,0), b (0,1), c (0.707, 0.707): sweep π/2, c at π/4, so t =
        // 0.5.
        double u1 = Math.Atan2(by - clcy, bx - clcx) - u0;
        while (u1 <= -Math.PI) u1 += 2 * Math.PI;
        while (u1 > Math.PI) u1 -= 2 * Math.PI;
        double ut = Math.Atan2(cy - clcy, cx - clcx) - u0;
        while (ut <= -Math.PI) ut += 2 * Math.PI;
        while (ut > Math.PI) ut -= 2 * Math.PI;
        // A zero sweep falls back to 0.5.
        t = Math.Abs(u1) > 1e-9 ? ut / u1 : 0.5;
    }

    /// <summary>
    /// Point in plan on the circular arc from endA to endB with the given sagitta, bulging toward
    /// towardPt, at fraction t of the arc angle (straight chord when the sagitta is zero).
    /// </summary>
    private static XYZ ArcPointFromChord(XYZ endA, XYZ endB, XYZ towardPt, double sagittaFeet, double t)
    {
        XYZ a = new(endA.X, endA.Y, 0.0);
        XYZ b = new(endB.X, endB.Y, 0.0);
        XYZ chordVec = b - a;
        double chordLen = chordVec.GetLength();
        // Coincident ends return endA in plan.
        if (chordLen < 1e-9) return a;

        XYZ uDir = chordVec / chordLen;
        XYZ mid = (a + b) * 0.5;
        XYZ nU = new(-uDir.Y, uDir.X, 0.0);
        XYZ toward = new(towardPt.X - mid.X, towardPt.Y - mid.Y, 0.0);
        if (nU.DotProduct(toward) < 0) nU = nU.Negate();

        double k = sagittaFeet;
        // Zero sagitta gives the point at fraction t along the straight chord.
        if (Math.Abs(k) < 1e-9) return a + (uDir * (chordLen * t));

        // Radius from half-chord c and sagitta k is (c² + k²)/(2k), and the centre lies r − k
        // behind the midpoint, away from the bulge. E.g. chord 4 and sagitta 1 give r 2.5 with the
        // centre 1.5 behind the midpoint.
        double r = (chordLen * 0.5 * (chordLen * 0.5) + k * k) / (2.0 * k);
        XYZ center = mid + nU * (k - r);
        XYZ relA = a - center;
        XYZ relB = b - center;
        double u0 = Math.Atan2(relA.Y, relA.X);
        // The sweep is wrapped to (−π, π] the same way as in InvertArcPoint, so the shorter arc is
        // used.
        double u1 = Math.Atan2(relB.Y, relB.X) - u0;
        while (u1 <= -Math.PI) u1 += 2 * Math.PI;
        while (u1 > Math.PI) u1 -= 2 * Math.PI;
        double ut = u0 + u1 * t;
        // The result has Z 0; callers assign the height.
        return new XYZ(center.X + r * Math.Cos(ut), center.Y + r * Math.Sin(ut), 0.0);
    }

    /// <summary>
    /// Projects point onto curve and returns its parameter rescaled to 0–1 between the end
    /// parameters and clamped; 0 when projection fails or the curve has no parameter span. E.g.
    /// range 2–6 with projected parameter 5 gives 0.75.
    /// </summary>
    private static double GetNormalizedParameter(Curve curve, XYZ point)
    {
        IntersectionResult proj = curve.Project(point);
        if (proj is null) return 0.0;
        double param = proj.Parameter;
        double t0 = curve.GetEndParameter(0);
        double t1 = curve.GetEndParameter(1);
        double dt = t1 - t0;
        if (Math.Abs(dt) < 1e-9) return 0.0;
        double normalizedPos = (param - t0) / dt;
        return Math.Max(0.0, Math.Min(1.0, normalizedPos));
    }
}

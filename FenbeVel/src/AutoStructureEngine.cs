/*
 * Turns selected Revit grids and levels into structural elements. Grid curves become a planar
 * graph through AQGridGraph: nodes with two or more edges get columns and foundations, a selected
 * subset of edges gets beams, and enclosed faces get floors. Execute validates the request,
 * resolves levels sorted by elevation, and builds the graph. It then either returns counts worked
 * out purely from the graph (preview) or resolves family types and places everything in one
 * transaction. Each placement loop catches exceptions per element, records them and continues. All
 * counts and warnings accumulate in one shared AutoStructureResult.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenbeVel
{
    /// <summary>
    /// Hình học đồ thị lưới nằm ở AQGridGraph —
    /// file này chỉ làm dây nối giữa hình học Revit và cạnh/mặt của đồ thị.
    /// </summary>
    public static class AutoStructureEngine
    {
        /// <summary>
        /// Revit lengths are in feet, while request offsets arrive in millimetres and are divided
        /// by this. For example, 500 mm / 304.8 ≈ 1.64 ft.
        /// </summary>
        private const double MmPerFoot = 304.8;

        public static AutoStructureResult Execute(Document doc, AutoStructureRequest request)
        {
            AutoStructureResult result = new AutoStructureResult();
            // Every early return leaves Success false and puts the reason in Message.
            if (doc == null || request == null)
            {
                result.Message = "Thiếu document hoặc request.";
                return result;
            }
            if (!request.CreateColumns && !request.CreateBeams && !request.CreateSlabs
                && !request.CreateFoundations)
            {
                result.Message = "Chưa chọn cấu kiện nào để tạo.";
                return result;
            }

            // Levels come back sorted by elevation, so levels[0] is the lowest selected level.
            // That level later receives the foundations and the column base offset.
            List<Level> levels = ResolveLevels(doc, request.LevelIdValues);
            if (levels.Count == 0) { result.Message = "Chưa chọn level nào."; return result; }
            result.LevelCount = levels.Count;

            List<Grid> grids = ResolveGrids(doc, request.GridIdValues);
            result.GridCount = grids.Count;
            // This counts resolved grids before their curves are converted, so grids skipped below
            // as unreadable still count toward the two required here.
            if (grids.Count < 2) { result.Message = "Cần ít nhất 2 lưới cắt nhau."; return result; }

            // ---- 1) Lưới -> đồ thị ----
            List<AQGridGraph.InputCurve> curves = new List<AQGridGraph.InputCurve>();
            foreach (Grid grid in grids)
            {
                AQGridGraph.InputCurve curve = ToInputCurve(grid);
                // A grid whose curve is missing, or is neither a Line nor an Arc, is counted as
                // skipped instead of aborting the run.
                if (curve == null) { result.SkippedGrids++; continue; }
                curves.Add(curve);
            }
            AQGridGraph.GraphResult graph = AQGridGraph.Build(curves, 0.0001);
            // Beams go only on the edges this selection returns, driven by IncludeGridEndBeams, so
            // BeamEdgeCount can differ from EdgeCount.
            List<AQGridGraph.Edge> beamEdges = AQAutoStructureBeamPlan.SelectEdges(
                graph, request.IncludeGridEndBeams);
            result.BeamEdgeCount = beamEdges.Count;
            // The graph's own rejected curves are added to the grids already skipped during
            // conversion, giving one combined skip count for the warning below.
            result.SkippedGrids += graph.SkippedCurves;
            result.NodeCount = graph.Nodes.Count;
            result.EdgeCount = graph.Edges.Count;
            result.FaceCount = graph.Faces.Count;
            result.DanglingEdges = graph.DanglingEdges;
            result.Warnings.AddRange(graph.Warnings);
            if (result.SkippedGrids > 0)
                result.Warnings.Add($"{result.SkippedGrids} lưới không đọc được hình học — đã bỏ qua.");

            // ---- 2) Cột ----
            // Cột/móng chỉ đặt tại GIAO ĐIỂM (nút có ≥2 cạnh); nút chỉ có 1 cạnh
            // là đầu mút của lưới — bỏ qua.
            List<Tuple<Level, Level>> columnSpans = BuildColumnSpans(doc, levels, request.ColumnSpan);
            // Degree is the number of graph edges touching a node. It is computed once and shared
            // by the intersection count, column placement and foundation placement.
            int[] nodeDegree = NodeDegrees(graph);
            int intersections = CountIntersections(nodeDegree);
            // Every node of degree 0 or 1 counts as an axis end. For example, 12 nodes of which 9
            // are intersections give 3 axis ends.
            int axisEnds = graph.Nodes.Count - intersections;
            if (axisEnds > 0)
                result.Warnings.Add($"{axisEnds} đầu mút lưới — không đặt cột/móng (chỉ giao điểm).");

            // Preview không bắt buộc có FamilyType đã chọn — số liệu tính thuần từ đồ thị.
            if (request.PreviewOnly)
            {
                // Preview multiplies graph counts by span or level counts without touching the
                // model. For example, 9 intersections and 3 column spans report 27 columns.
                // Foundations are not multiplied because they go on one level only.
                if (request.CreateColumns) result.ColumnsCreated = intersections * columnSpans.Count;
                if (request.CreateBeams) result.BeamsCreated = beamEdges.Count * levels.Count;
                if (request.CreateSlabs) result.SlabsCreated = graph.Faces.Count * levels.Count;
                if (request.CreateFoundations) result.FoundationsCreated = intersections;
                result.Success = true;
                result.Message = "Preview — chưa ghi gì vào model.";
                return result;
            }

            // Each call returns null for a category that was not requested, and writes Message
            // when a requested type is not found. If several are missing, the last one's message
            // is the one kept.
            FamilySymbol columnSymbol = ResolveSymbol(doc, request.ColumnTypeIdValue,
                request.CreateColumns, "Column", result);
            FamilySymbol beamSymbol = ResolveSymbol(doc, request.BeamTypeIdValue,
                request.CreateBeams, "Beam", result);
            FamilySymbol footSymbol = ResolveSymbol(doc, request.FoundationTypeIdValue,
                request.CreateFoundations, "Foundation", result);
            // The slab type is checked separately because it is a FloorType, not a FamilySymbol;
            // when it is missing the method returns immediately.
            FloorType floorType = request.CreateSlabs
                ? doc.GetElement(new ElementId(request.SlabTypeIdValue)) as FloorType : null;
            if (request.CreateSlabs && floorType == null)
            {
                result.Message = "Chưa chọn Slab type hợp lệ.";
                return result;
            }
            // A non-empty Message at this point can only have been written by ResolveSymbol,
            // meaning a requested family type did not resolve.
            if (!string.IsNullOrEmpty(result.Message)) return result;

            double beamOffset = request.BeamOffsetMm / MmPerFoot;
            double beamStart = request.BeamStartOffsetMm / MmPerFoot;
            double beamEnd = request.BeamEndOffsetMm / MmPerFoot;
            double footOffset = request.FoundationOffsetMm / MmPerFoot;
            double baseOffset = request.ColumnBaseOffsetMm / MmPerFoot;
            // nodeAngles stays null when rotation is off, and Rotate treats null as no rotation.
            double[] nodeAngles = request.RotateToGridDirection ? NodeAngles(graph) : null;

            // All placements share one transaction and are committed together. Exceptions for
            // single elements are caught inside the Place methods, so they do not reach this
            // block.
            using (Transaction t = new Transaction(doc, "AQ Auto Structure"))
            {
                t.Start();
                // A family symbol must be active before instances of it are created. Activate
                // ignores null, so categories that were not requested pass through harmlessly.
                Activate(columnSymbol); Activate(beamSymbol); Activate(footSymbol);
                // The column base offset is applied only to spans starting at the lowest selected
                // level; spans starting at higher levels get a base offset of 0.
                if (request.CreateColumns)
                    foreach (Tuple<Level, Level> span in columnSpans)
                        PlaceColumns(doc, graph, columnSymbol, span.Item1, span.Item2,
                            nodeAngles, nodeDegree,
                            span.Item1.Id == levels[0].Id ? baseOffset : 0, result);
                if (request.CreateBeams)
                    foreach (Level level in levels)
                        PlaceBeams(doc, graph, beamEdges, beamSymbol, level,
                            beamOffset, beamStart, beamEnd, result);
                if (request.CreateSlabs)
                    foreach (Level level in levels)
                        PlaceSlabs(doc, graph, floorType, level, result);
                // Foundations are placed once, on the lowest selected level, at the same
                // intersection nodes used for columns.
                if (request.CreateFoundations)
                    PlaceFoundations(doc, graph, footSymbol, levels[0], nodeAngles,
                        nodeDegree, footOffset, result);
                t.Commit();
            }

            // Success needs at least one created element. Failures only raise FailedCount and add
            // warnings, so a partly failed run still counts as a success.
            result.Success = result.TotalCreated > 0;
            result.Message = result.Success
                ? $"Đã tạo {result.TotalCreated} cấu kiện trên {levels.Count} level."
                : "Không tạo được cấu kiện nào — xem cảnh báo.";
            return result;
        }

        #region Input resolution

        /// <summary>
        /// Ids that do not resolve to a Level are dropped without a warning, and a null list yields
        /// an empty result, which Execute reports as no level chosen.
        /// </summary>
        private static List<Level> ResolveLevels(Document doc, List<long> idValues)
        {
            List<Level> result = new List<Level>();
            if (idValues == null) return result;
            foreach (long value in idValues)
            {
                Level level = doc.GetElement(new ElementId(value)) as Level;
                if (level != null) result.Add(level);
            }
            return result.OrderBy(l => l.ProjectElevation).ToList();
        }

        /// <summary>Lưới đã chọn; rỗng => mọi Grid trong document.</summary>
        private static List<Grid> ResolveGrids(Document doc, List<long> idValues)
        {
            // Explicit ids that do not resolve to a Grid are dropped silently, so GridCount can be
            // lower than the number of ids sent.
            if (idValues != null && idValues.Count > 0)
            {
                List<Grid> result = new List<Grid>();
                foreach (long value in idValues)
                {
                    Grid grid = doc.GetElement(new ElementId(value)) as Grid;
                    if (grid != null) result.Add(grid);
                }
                return result;
            }
            return new FilteredElementCollector(doc).OfClass(typeof(Grid))
                .WhereElementIsNotElementType().Cast<Grid>().ToList();
        }

        /// <summary>
        /// Chuyển đường của lưới (Line hoặc Arc) thành đường đầu vào của đồ thị.
        /// </summary>
        private static AQGridGraph.InputCurve ToInputCurve(Grid grid)
        {
            Curve curve = grid.Curve;
            if (curve == null) return null;
            long id = grid.Id.Value;

            if (curve is Line line)
            {
                // Only X and Y are passed on, because the graph is planar; each grid's elevation
                // is discarded here and restored later from each level.
                XYZ p0 = line.GetEndPoint(0), p1 = line.GetEndPoint(1);
                return AQGridGraph.InputCurve.Line(id, p0.X, p0.Y, p1.X, p1.Y);
            }
            if (curve is Arc arc)
            {
                XYZ center = arc.Center;
                // Evaluate with the normalized parameter 0.5 gives the point halfway along the
                // arc. That point is used only to tell which way the arc runs.
                XYZ p0 = arc.GetEndPoint(0), p1 = arc.GetEndPoint(1), mid = arc.Evaluate(0.5, true);
                double angle0 = Math.Atan2(p0.Y - center.Y, p0.X - center.X);
                // The sweep is the counter-clockwise angle from the start point to the end point,
                // wrapped into [0, 2π).
                double sweep = Positive(Math.Atan2(p1.Y - center.Y, p1.X - center.X) - angle0);
                // Điểm giữa nằm ngoài góc quét dương => cung đi theo chiều âm.
                double midOffset = Positive(Math.Atan2(mid.Y - center.Y, mid.X - center.X) - angle0);
                // Example: start at 0 and end at π/2 gives a sweep of π/2. If the midpoint lies at
                // 7π/4, then 7π/4 > π/2, so the arc runs clockwise and the sweep becomes π/2 − 2π
                // = −3π/2.
                if (midOffset > sweep) sweep -= 2 * Math.PI;
                return AQGridGraph.InputCurve.Arc(id, center.X, center.Y,
                    arc.Radius, angle0, angle0 + sweep);
            }
            return null; // Ellipse / Spline — bỏ qua
        }

        /// <summary>
        /// Wraps an angle into [0, 2π) by adding or subtracting whole turns. For example, −π/2
        /// becomes 3π/2, and 2π becomes 0.
        /// </summary>
        private static double Positive(double angle)
        {
            while (angle < 0) angle += 2 * Math.PI;
            while (angle >= 2 * Math.PI) angle -= 2 * Math.PI;
            return angle;
        }

        /// <summary>Các khoảng cột: mặc định từ level chọn đến level kế tiếp trong document; NextCheckedLevel chỉ giữa level chọn và level chọn kế tiếp.</summary>
        private static List<Tuple<Level, Level>> BuildColumnSpans(Document doc,
            List<Level> checkedLevels, AutoStructureColumnSpan mode)
        {
            List<Tuple<Level, Level>> result = new List<Tuple<Level, Level>>();
            List<Level> all = new FilteredElementCollector(doc).OfClass(typeof(Level))
                .Cast<Level>().OrderBy(l => l.ProjectElevation).ToList();
            // By default the pool holds every level in the document, so a column rises to the next
            // level even if that level was not checked. In NextCheckedLevel mode it rises to the
            // next checked level instead. Both pools are sorted by elevation, so FirstOrDefault
            // finds the nearest level above.
            List<Level> pool = mode == AutoStructureColumnSpan.NextCheckedLevel ? checkedLevels : all;
            foreach (Level level in checkedLevels)
            {
                // The 1e-6 margin skips levels at the same elevation. A checked level with nothing
                // above it gets no span. Example: with L1, L2 and L3 and only L1 and L3 checked,
                // the default mode gives the span L1–L2, while NextCheckedLevel gives L1–L3.
                Level up = pool.FirstOrDefault(l => l.ProjectElevation > level.ProjectElevation + 1e-6);
                if (up != null) result.Add(Tuple.Create(level, up));
            }
            return result;
        }
        #endregion
        #region Placement

        /// <summary>
        /// When the category is not requested this returns null without writing Message, so that
        /// category cannot block creation.
        /// </summary>
        private static FamilySymbol ResolveSymbol(Document doc, long idValue, bool required,
            string what, AutoStructureResult result)
        {
            if (!required) return null;
            FamilySymbol symbol = doc.GetElement(new ElementId(idValue)) as FamilySymbol;
            if (symbol == null) result.Message = "Chưa chọn " + what + " type hợp lệ.";
            return symbol;
        }

        private static void Activate(FamilySymbol symbol)
        {
            if (symbol != null && !symbol.IsActive) symbol.Activate();
        }

        /// <summary>Góc quay của từng nút = hướng cạnh đầu tiên đi ra khỏi nó.</summary>
        private static double[] NodeAngles(AQGridGraph.GraphResult graph)
        {
            // Each node takes the direction of the first edge, in graph order, that touches it.
            // The same A-to-B angle is used at both ends of that edge, so the result is a line
            // direction rather than one pointing away from the node. Arc edges use their chord,
            // not their tangent. Nodes with no edges keep 0, which Rotate skips.
            double[] result = new double[graph.Nodes.Count];
            bool[] done = new bool[graph.Nodes.Count];
            foreach (AQGridGraph.Edge edge in graph.Edges)
            {
                AQGridGraph.Pt a = graph.Nodes[edge.A], b = graph.Nodes[edge.B];
                double angle = Math.Atan2(b.Y - a.Y, b.X - a.X);
                if (!done[edge.A]) { result[edge.A] = angle; done[edge.A] = true; }
                if (!done[edge.B]) { result[edge.B] = angle; done[edge.B] = true; }
            }
            return result;
        }

        private static int[] NodeDegrees(AQGridGraph.GraphResult graph)
        {
            // Each edge adds one to both of its end nodes. For example, two edges meeting at node
            // 3 give nodeDegree[3] = 2, which qualifies node 3 as an intersection.
            int[] result = new int[graph.Nodes.Count];
            foreach (AQGridGraph.Edge edge in graph.Edges)
            {
                result[edge.A]++;
                result[edge.B]++;
            }
            return result;
        }

        /// <summary>Số nút có ≥2 cạnh nối tại (giao điểm thực), không tính đầu mút.</summary>
        private static int CountIntersections(int[] degree)
        {
            int count = 0;
            for (int i = 0; i < degree.Length; i++) if (degree[i] >= 2) count++;
            return count;
        }

        private static void PlaceColumns(Document doc, AQGridGraph.GraphResult graph,
            FamilySymbol symbol, Level baseLevel, Level topLevel, double[] nodeAngles,
            int[] nodeDegree, double baseOffsetFeet, AutoStructureResult result)
        {
            // The loop walks every node, but only nodes of degree two or more get a column. This
            // matches the count used by the preview.
            for (int node = 0; node < graph.Nodes.Count; node++)
            {
                if (nodeDegree[node] < 2) continue; // đầu mút của 1 cạnh, không phải giao điểm
                AQGridGraph.Pt pt = graph.Nodes[node];
                // The column is inserted at the base level's elevation. Its base and top levels
                // are then set explicitly and its top offset is reset to 0, so the column runs
                // from the base level plus baseOffsetFeet up to the top level.
                XYZ location = new XYZ(pt.X, pt.Y, baseLevel.ProjectElevation);
                try
                {
                    FamilyInstance column = doc.Create.NewFamilyInstance(location,
                        symbol, baseLevel, StructuralType.Column);
                    // The null-conditional calls skip any parameter the family does not expose,
                    // without raising an error.
                    column.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM)
                        ?.Set(baseLevel.Id);
                    column.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)
                        ?.Set(topLevel.Id);
                    column.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM)
                        ?.Set(baseOffsetFeet);
                    column.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)
                        ?.Set(0.0);
                    // Rotation happens after the parameters are set and turns the column in place
                    // about its insertion point.
                    Rotate(doc, column, location, nodeAngles, node);
                    result.ColumnsCreated++;
                    result.CreatedIdValues.Add(column.Id.Value);
                }
                catch (Exception e)
                {
                    // The message carries coordinates and the level name, because a failed element
                    // has no id to report.
                    Fail(result, $"Cột tại ({pt.X:F2}, {pt.Y:F2}) level "
                        + $"{baseLevel.Name}: {e.Message}");
                }
            }
        }

        private static void PlaceBeams(Document doc, AQGridGraph.GraphResult graph,
            List<AQGridGraph.Edge> beamEdges, FamilySymbol symbol, Level level,
            double offsetFeet, double startOffsetFeet, double endOffsetFeet,
            AutoStructureResult result)
        {
            foreach (AQGridGraph.Edge edge in beamEdges)
            {
                try
                {
                    // Beams follow the edge from node A to node B at the level's elevation. An
                    // edge too short to form a line is skipped without counting as a failure.
                    Curve curve = ToRevitCurve(graph, edge, false, level.ProjectElevation);
                    if (curve == null) continue;
                    FamilyInstance beam = doc.Create.NewFamilyInstance(curve, symbol,
                        level, StructuralType.Beam);
                    // Offset đầu/cuối = offset chung + offset riêng; chỉ ghi khi khác 0.
                    double start = offsetFeet + startOffsetFeet, end = offsetFeet + endOffsetFeet;
                    if (Math.Abs(start) > 1e-9)
                        beam.get_Parameter(BuiltInParameter.STRUCTURAL_BEAM_END0_ELEVATION)?.Set(start);
                    if (Math.Abs(end) > 1e-9)
                        beam.get_Parameter(BuiltInParameter.STRUCTURAL_BEAM_END1_ELEVATION)?.Set(end);
                    result.BeamsCreated++;
                    result.CreatedIdValues.Add(beam.Id.Value);
                }
                catch (Exception e)
                {
                    Fail(result, $"Dầm trên lưới {edge.SourceId} level "
                        + $"{level.Name}: {e.Message}");
                }
            }
        }

        private static void PlaceSlabs(Document doc, AQGridGraph.GraphResult graph,
            FloorType floorType, Level level, AutoStructureResult result)
        {
            foreach (AQGridGraph.Face face in graph.Faces)
            {
                try
                {
                    // Each face becomes one closed loop. face.Reversed orients each edge so that
                    // consecutive curves join head to tail. A too-short edge throws, so the whole
                    // face is recorded as a failure instead of producing a broken loop.
                    CurveLoop loop = new CurveLoop();
                    for (int i = 0; i < face.Edges.Count; i++)
                    {
                        Curve curve = ToRevitCurve(graph, graph.Edges[face.Edges[i]],
                            face.Reversed[i], level.ProjectElevation);
                        if (curve == null) throw new InvalidOperationException("cạnh ô sàn quá ngắn");
                        loop.Append(curve);
                    }
                    // One outer loop per face means each created floor has no openings.
                    Floor floor = Floor.Create(doc, new List<CurveLoop> { loop },
                        floorType.Id, level.Id);
                    result.SlabsCreated++;
                    result.CreatedIdValues.Add(floor.Id.Value);
                }
                catch (Exception e)
                {
                    Fail(result, $"Sàn ô diện tích {face.Area:F2} level "
                        + $"{level.Name}: {e.Message}");
                }
            }
        }

        private static void PlaceFoundations(Document doc, AQGridGraph.GraphResult graph,
            FamilySymbol symbol, Level level, double[] nodeAngles, int[] nodeDegree,
            double offsetFeet, AutoStructureResult result)
        {
            for (int node = 0; node < graph.Nodes.Count; node++)
            {
                // These are the same degree-two-or-more nodes used for columns, so each column
                // position also gets a foundation unless one of the two placements fails.
                if (nodeDegree[node] < 2) continue;
                AQGridGraph.Pt pt = graph.Nodes[node];
                XYZ location = new XYZ(pt.X, pt.Y, level.ProjectElevation);
                try
                {
                    FamilyInstance foundation = doc.Create.NewFamilyInstance(location,
                        symbol, level, StructuralType.Footing);
                    // Độ lệch móng so với level — chỉ ghi khi khác 0.
                    if (Math.Abs(offsetFeet) > 1e-9)
                        foundation.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)
                            ?.Set(offsetFeet);
                    // Rotation uses the same node angle as the column at this node, so columns and
                    // foundations line up.
                    Rotate(doc, foundation, location, nodeAngles, node);
                    result.FoundationsCreated++;
                    result.CreatedIdValues.Add(foundation.Id.Value);
                }
                catch (Exception e)
                {
                    Fail(result, $"Móng tại ({pt.X:F2}, {pt.Y:F2}): {e.Message}");
                }
            }
        }

        /// <summary>Xoay quanh trục Z tại chính nút.</summary>
        private static void Rotate(Document doc, FamilyInstance instance, XYZ point,
            double[] nodeAngles, int node)
        {
            // A null array (rotation off) or a near-zero angle skips the rotation call entirely.
            if (nodeAngles == null || Math.Abs(nodeAngles[node]) < 1e-9) return;
            // The rotation axis is a vertical unit line through the insertion point, so the
            // element turns in place.
            Line axis = Line.CreateBound(point, point + XYZ.BasisZ);
            ElementTransformUtils.RotateElement(doc, instance.Id, axis, nodeAngles[node]);
        }

        /// <summary>Cạnh đồ thị -> Line, hoặc Arc.Create 3 điểm (đầu, cuối, điểm giữa) tại cao độ z.</summary>
        private static Curve ToRevitCurve(AQGridGraph.GraphResult graph,
            AQGridGraph.Edge edge, bool reversed, double z)
        {
            // Reversed swaps which node starts the curve, so a face can walk a shared edge in the
            // opposite direction to the neighbouring face.
            AQGridGraph.Pt start = graph.Nodes[reversed ? edge.B : edge.A];
            AQGridGraph.Pt end = graph.Nodes[reversed ? edge.A : edge.B];
            XYZ p0 = new XYZ(start.X, start.Y, z), p1 = new XYZ(end.X, end.Y, z);
            // A zero-length straight edge returns null, and callers treat that as too short. Arc
            // edges skip this check.
            if (p0.DistanceTo(p1) < 1e-6 && !edge.IsArc) return null;
            if (!edge.IsArc) return Line.CreateBound(p0, p1);
            // The middle point uses the mean of the edge's two angles, so angles 0 and π/2 give a
            // point at π/4, which fixes the side of the circle the arc follows. Reversing the ends
            // leaves this point unchanged.
            double mid = (edge.AngleA + edge.AngleB) / 2;
            XYZ pm = new XYZ(edge.CenterX + edge.Radius * Math.Cos(mid),
                edge.CenterY + edge.Radius * Math.Sin(mid), z);
            return Arc.Create(p0, p1, pm);
        }

        private static void Fail(AutoStructureResult result, string message)
        {
            result.FailedCount++;
            // The cap of 50 counts every entry in the list, including graph warnings added
            // earlier. FailedCount keeps counting every failure past that cap.
            if (result.Warnings.Count < 50) result.Warnings.Add(message);
        }
        #endregion
    }
}

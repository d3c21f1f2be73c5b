using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    // Logic tách khỏi lớp command của QuickDimLine: engine gọi API Revit,
    // lớp command chỉ xử lý tương tác người dùng.
    internal static class QuickDimLineEngine
    {
        /// <summary>
        /// Shared length threshold in Revit internal units (feet); shorter directions or projected
        /// spans are treated as degenerate.
        /// </summary>
        private const double Tol = 1e-06;

        public static bool IsViewSupported(View view)
        {
            // Mặt bằng (Plan), mặt cắt/mặt đứng (Section) và bản vẽ chi tiết
            // (Drafting) — ba loại View vẽ kích thước được.
            return view is ViewPlan || view is ViewSection || view is ViewDrafting;
        }

        // Xác định 2 bên của đối tượng vừa được chọn, trả về cùng các Reference
        // bám vào 2 đầu đó.
        //
        // Kích thước (Dimension) trong Revit bắt buộc phải neo vào Reference,
        // không nhận điểm tự do. Vì vậy mỗi loại đối tượng được bám vào đúng
        // chiến lược nó hỗ trợ:
        //   - Đường vẽ (curve, cạnh)
        //     → bám 2 đầu mút.
        //   - Mặt được chọn có cạnh thẳng
        //     → bám 2 cạnh biên ở hai đầu mặt.
        //   - Cấu kiện thẳng có thể tích (tường, dầm, cột)
        //     → bám cặp mặt phẳng đầu-cuối của thể tích.
        //   - Sàn, mái và mọi thứ không thẳng
        //     → không neo được vào đâu đáng tin. Tool KHÔNG đoán — thà dừng
        //       lại có lý do còn hơn vẽ ra cái không phải kích thước.
        //
        // Trả fail kèm reason để UI hiện lý do cụ thể cho người dùng.
        public static QuickDimEndPoints Resolve(Document doc, Reference pickedRef)
        {
            // A null element means nothing to anchor to, so the call fails early before any
            // geometry lookup.
            Element element = doc.GetElement(pickedRef);
            if (element == null)
            {
                return QuickDimEndPoints.Fail("Không đọc được đối tượng vừa chọn.");
            }

            // The picked curve comes first; the geometry fallback, face edges and end faces are
            // tried only while one of the two end references is still missing.
            Autodesk.Revit.DB.Curve curve = GetCurve(element, pickedRef);
            Reference startRef = curve?.GetEndPointReference(0);
            Reference endRef = curve?.GetEndPointReference(1);

            if (startRef == null || endRef == null)
            {
                Autodesk.Revit.DB.Curve fallback = GetCurveFromGeometry(element);
                if (fallback != null)
                {
                    Reference fallbackStartRef = fallback.GetEndPointReference(0);
                    Reference fallbackEndRef = fallback.GetEndPointReference(1);
                    if (fallbackStartRef != null && fallbackEndRef != null)
                    {
                        curve = fallback;
                        startRef = fallbackStartRef;
                        endRef = fallbackEndRef;
                    }
                }
            }

            if (startRef == null || endRef == null)
            {
                // A face result is returned whole with its own points, so the curve-based points
                // below are not used for it.
                QuickDimEndPoints faceResolved = ResolveByFaceEdges(element, pickedRef);
                if (faceResolved != null)
                {
                    return faceResolved;
                }
            }

            if (startRef == null || endRef == null)
            {
                QuickDimEndPoints endFaceResolved = ResolveByEndFaces(element);
                if (endFaceResolved != null)
                {
                    return endFaceResolved;
                }
            }

            if (startRef == null || endRef == null)
            {
                // Reached only when every strategy fails; the category name, or the type name when
                // there is no category, tells the user which element was rejected.
                return QuickDimEndPoints.Fail(
                    "Không bám được vào đối tượng này (" + (element.Category?.Name ?? element.GetType().Name) + "). " +
                    "Dimension bắt buộc phải bám vào Reference: đường vẽ thì bám 2 đầu mút, " +
                    "cấu kiện thẳng thì bám 2 mặt đầu. Đối tượng này không có cả hai — " +
                    "sàn, mái hay tường cong nằm trong nhóm này.");
            }

            return new QuickDimEndPoints
            {
                StartRef = startRef,
                EndRef = endRef,
                StartPoint = curve.GetEndPoint(0),
                EndPoint = curve.GetEndPoint(1)
            };
        }

        // Dựng đường kích thước: CÙNG phương với đoạn đối tượng vừa chọn, đi qua
        // vị trí bấm. Không cho kích thước "đổ nghiêng" dù người dùng di chuột
        // đi đâu.
        //
        // Trả null khi độ dài suy biến thay vì để Revit ném exception.
        public static Line BuildDimensionLine(XYZ start, XYZ end, XYZ through)
        {
            XYZ direction = end - start;
            if (direction.GetLength() < Tol)
            {
                return null;
            }

            XYZ unit = direction.Normalize();
            // Projects each end onto the line through the click point, parallel to the element.
            // Example: start (0,0), end (10,0), click (3,5) gives (0,5) to (10,5).
            XYZ projectedStart = through + unit * (start - through).DotProduct(unit);
            XYZ projectedEnd = through + unit * (end - through).DotProduct(unit);

            // An element seen end-on collapses both projections to one point, and Line.CreateBound
            // rejects a zero-length line.
            if (projectedStart.DistanceTo(projectedEnd) < Tol)
            {
                return null;
            }

            return Line.CreateBound(projectedStart, projectedEnd);
        }

        // Bám vào 2 cạnh biên ở hai đầu của mặt được chọn. Trả null khi mặt
        // không có cặp cạnh vuông góc với cạnh dài nhất ở hai đầu khác nhau.
        private static QuickDimEndPoints ResolveByFaceEdges(Element element, Reference pickedRef)
        {
            Face face = null;
            // GetGeometryObjectFromReference can throw on a reference that no longer matches the
            // geometry; that case counts as having no face.
            try { face = element.GetGeometryObjectFromReference(pickedRef) as Face; }
            catch { /* Reference có thể cũ sau khi tái tạo */ }
            if (face == null)
            {
                return null;
            }

            // Gom mọi cạnh dạng đường thẳng của mặt. Cạnh cong thì bỏ qua.
            var edges = new List<Line>();
            var refs = new List<Reference>();
            foreach (EdgeArray loop in face.EdgeLoops)
            {
                foreach (Edge edge in loop)
                {
                    // Only straight edges that carry a reference qualify, since the dimension must
                    // anchor to the edge itself.
                    if (edge.AsCurve() is Line line && edge.Reference != null)
                    {
                        edges.Add(line);
                        refs.Add(edge.Reference);
                    }
                }
            }
            if (edges.Count < 2)
            {
                return null;
            }

            // Cạnh đo chuẩn là CẠNH DÀI NHẤT của mặt.
            int anchor = 0;
            // Ties keep the first longest edge, so the measuring direction depends on the
            // edge-loop order.
            for (int i = 1; i < edges.Count; i++)
            {
                if (edges[i].Length > edges[anchor].Length)
                {
                    anchor = i;
                }
            }
            XYZ along = edges[anchor].Direction;

            // Hai cạnh biên: vuông góc với cạnh đo, và ở HAI ĐẦU của mặt
            // (trung điểm chiếu lên phương cạnh đo nhỏ nhất / lớn nhất).
            int begin = -1;
            int end = -1;
            double tBegin = double.MaxValue;   // min
            double tEnd = double.MinValue;     // max

            for (int i = 0; i < edges.Count; i++)
            {
                // The 0.01 dot tolerance is roughly 0.6 degrees away from perpendicular; edges
                // beyond it cannot be end edges.
                if (Math.Abs(edges[i].Direction.DotProduct(along)) > 0.01)
                {
                    continue;   // không vuông góc với cạnh đo: bỏ qua
                }
                // Each edge is ranked by its midpoint's position along the measuring direction;
                // the smallest and largest give the two ends.
                double t = edges[i].Evaluate(0.5, true).DotProduct(along);
                if (t < tBegin) { tBegin = t; begin = i; }
                if (t > tEnd) { tEnd = t; end = i; }
            }

            // begin == end happens when only one perpendicular edge exists, which has no second
            // end to pair with.
            if (begin < 0 || end < 0 || begin == end)
            {
                return null;
            }

            // Điểm đầu là trung điểm cạnh đầu; điểm cuối chiếu theo phương cạnh đo.
            XYZ startPoint = edges[begin].Evaluate(0.5, true);
            // The end point is shifted along the measuring direction only, so the measured span
            // stays parallel to the longest edge.
            XYZ endPoint = startPoint + along * (edges[end].Evaluate(0.5, true) - startPoint).DotProduct(along);

            return new QuickDimEndPoints
            {
                StartRef = refs[begin],
                EndRef = refs[end],
                StartPoint = startPoint,
                EndPoint = endPoint
            };
        }

        // Bám vào 2 MẶT PHẲNG đầu cuối của phần tử. Trả null khi không xác
        // định được cặp mặt phẳng vuông góc với đường cấu kiện.
        private static QuickDimEndPoints ResolveByEndFaces(Element element)
        {
            // Only straight location lines qualify, which rules out curved walls as well as
            // elements without a location curve.
            if (!(element.Location is LocationCurve locationCurve) || !(locationCurve.Curve is Line locationLine))
            {
                return null;
            }

            XYZ direction = locationLine.Direction;

            // ComputeReferences is required or the faces come back without references to dimension
            // to.
            var options = new Options
            {
                ComputeReferences = true,
                DetailLevel = ViewDetailLevel.Fine
            };
            GeometryElement geometry = element.get_Geometry(options);
            if (geometry == null)
            {
                return null;
            }

            // Duyệt toàn bộ solid (một phần tử có thể gồm nhiều khối hình học).
            PlanarFace startFace = null;
            PlanarFace endFace = null;
            double minOrder = double.MaxValue;
            double maxOrder = double.MinValue;

            foreach (GeometryObject obj in geometry)
            {
                if (!(obj is Solid solid))
                {
                    continue;
                }

                foreach (Face gf in solid.Faces)
                {
                    if (!(gf is PlanarFace pf) || pf.Reference == null)
                    {
                        continue;
                    }

                    // Mặt có pháp tuyến không cùng phương với đường cấu kiện
                    // thì bỏ: đó là mặt bên hoặc mặt trên/dưới.
                    if (Math.Abs(pf.FaceNormal.DotProduct(direction)) < 0.99)
                    {
                        continue;
                    }

                    // Each face origin is ranked along the element line; the extreme values give
                    // the start and end faces.
                    double order = pf.Origin.DotProduct(direction);
                    if (order < minOrder) { minOrder = order; startFace = pf; }
                    if (order > maxOrder) { maxOrder = order; endFace = pf; }
                }
            }

            if (startFace == null || endFace == null || startFace == endFace)
            {
                return null;
            }

            XYZ start = startFace.Origin;
            // The end point is projected onto the element direction so the measured length
            // excludes any sideways offset between the face origins.
            XYZ end = start + direction * (endFace.Origin - start).DotProduct(direction);

            return new QuickDimEndPoints
            {
                StartRef = startFace.Reference,
                EndRef = endFace.Reference,
                StartPoint = start,
                EndPoint = end
            };
        }

        // Lấy curve dùng cho dimension. Chỉ làm đúng một việc: tìm được thì
        // trả về, không thì null.
        private static Autodesk.Revit.DB.Curve GetCurve(Element element, Reference pickedRef)
        {
            GeometryObject geoObj = null;
            try { geoObj = element.GetGeometryObjectFromReference(pickedRef); }
            catch { /* một số reference cũ — bỏ qua */ }

            // A picked edge is turned into its curve so its end-point references can be read.
            if (geoObj is Edge edge)
            {
                return edge.AsCurve();
            }

            if (geoObj is Autodesk.Revit.DB.Curve curve)
            {
                return curve;
            }

            // Đường vẽ (CurveElement) thì lấy thẳng GeometryCurve.
            if (element is CurveElement curveElement)
            {
                return curveElement.GeometryCurve;
            }

            return null;
        }

        private static Autodesk.Revit.DB.Curve GetCurveFromGeometry(Element element)
        {
            // IncludeNonVisibleObjects lets the search also reach curves that are hidden in the
            // view.
            var options = new Options
            {
                ComputeReferences = true,
                IncludeNonVisibleObjects = true,
                DetailLevel = ViewDetailLevel.Fine
            };

            var geometry = element.get_Geometry(options);
            if (geometry == null)
            {
                return null;
            }

            // Only the first top-level curve is returned; curves nested inside geometry instances
            // are not searched.
            foreach (GeometryObject geoObj in geometry)
            {
                if (geoObj is Autodesk.Revit.DB.Curve curve)
                {
                    return curve;
                }
            }

            return null;
        }
    }
}

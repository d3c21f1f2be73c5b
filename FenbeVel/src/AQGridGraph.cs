using System;
using System.Collections.Generic;

namespace FenbeVel
{
    /// <summary>
    /// Pure geometry — no Revit, no JS, no backend. Takes a flat list of 2D
    /// grid curves (lines and arcs) and returns the planar graph they form:
    ///
    ///   1. split every curve at its mutual intersections,
    ///   2. snap near-equal intersection points into one node,
    ///   3. trace half-edges to recover the closed cells (faces).
    ///
    /// Each wall is described once, independently, by its centreline, and every
    /// closed cell falls out of the topology instead of accumulating offsets.
    /// </summary>
    public static class AQGridGraph
    {
        /// <summary>Default endpoint/intersection coincidence tolerance, in model units (feet).</summary>
        public const double DefaultTolerance = 1e-4;

        /// <summary>2π — arc angles are normalised into the sweep before comparison.</summary>
        private const double TwoPi = 2.0 * Math.PI;

        // ------------------------------------------------------------------
        // Input / output model (plain C#, no Revit types)
        // ------------------------------------------------------------------

        /// <summary>A single grid curve (line or arc).</summary>
        public sealed class InputCurve
        {
            /// <summary>Host wall id / ElementId value. Carried through onto every edge.</summary>
            public long SourceId;
            /// <summary>
            /// Angles are in radians. Sweep direction is EndAngle minus StartAngle, so EndAngle
            /// &lt; StartAngle gives a clockwise arc.
            /// </summary>
            public bool IsArc;
            // Line endpoints (IsArc == false)
            public double X0, Y0, X1, Y1;
            // Arc (IsArc == true)
            public double CenterX, CenterY, Radius;
            public double StartAngle, EndAngle;

            /// <summary>
            /// A line whose endpoints coincide within the tolerance is counted in SkippedCurves and
            /// never becomes an edge.
            /// </summary>
            public static InputCurve Line(long sourceId, double x0, double y0, double x1, double y1)
                => new InputCurve { SourceId = sourceId, X0 = x0, Y0 = y0, X1 = x1, Y1 = y1 };

            public static InputCurve Arc(long sourceId, double cx, double cy, double radius,
                                         double startAngle, double endAngle)
                => new InputCurve { SourceId = sourceId, IsArc = true,
                                    CenterX = cx, CenterY = cy, Radius = radius,
                                    StartAngle = startAngle, EndAngle = endAngle };
        }

        /// <summary>A 2D point in model units.</summary>
        public struct Pt
        {
            public double X, Y;
            public Pt(double x, double y) { X = x; Y = y; }
        }

        /// <summary>
        /// A span between two nodes. For a line it is the segment A→B; for an arc
        /// it is the sub-arc from angle A to angle B (swept going from A to B).
        /// </summary>
        public sealed class Edge
        {
            public int A, B;                  // node indices
            public long SourceId;
            public bool IsArc;
            // Arc geometry (valid when IsArc), angles in radians, A→B swept from AngleA to AngleB
            public double CenterX, CenterY, Radius, AngleA, AngleB;
            /// <summary>True if this edge was pruned as a cul-de-sac (dead end).</summary>
            public bool IsDangling;
            public double Length;
        }

        /// <summary>
        /// A closed cell of the grid. Edges are walked in order; Reversed[i] says
        /// the i-th edge is traversed from its B node to its A node.
        /// Sign of Area encodes winding: positive = counter-clockwise.
        /// </summary>
        public sealed class Face
        {
            public List<int> Edges = new List<int>();
            public List<bool> Reversed = new List<bool>();
            public double Area;               // signed, CCW positive
        }

        public sealed class GraphResult
        {
            public List<Pt> Nodes = new List<Pt>();
            public List<Edge> Edges = new List<Edge>();
            public List<Face> Faces = new List<Face>();
            public int SkippedCurves;         // zero-length / degenerate inputs
            public int DanglingEdges;
            public List<string> Warnings = new List<string>();
        }

        // ------------------------------------------------------------------
        // Public entry point
        // ------------------------------------------------------------------

        /// <summary>Build the planar grid graph. <paramref name="tolerance"/> is in model units (feet).</summary>
        public static GraphResult Build(List<InputCurve> curves, double tolerance = DefaultTolerance)
        {
            // Null or empty input returns an empty result, with no nodes, no faces and no
            // warnings.
            GraphResult result = new GraphResult();
            if (curves == null || curves.Count == 0) return result;

            List<InputCurve> kept = new List<InputCurve>();
            foreach (var c in curves)
            {
                // Zero-length curves are dropped here because every later tolerance is divided by
                // the curve length.
                if (CurveLength(c) <= tolerance) { result.SkippedCurves++; continue; }
                kept.Add(c);
            }
            if (kept.Count == 0) return result;

            // ---- Phase 1: mutual intersections ---------------------------------
            //
            // One parameter list per curve. 0 and 1 are always present so every
            // curve is offered up as geometry at its original extent.
            //
            // curveParams[i] collects intersection parameters found for curve i.
            List<List<double>> curveParams = new List<List<double>>();
            // With 0 and 1 always present, a curve that meets nothing still yields one edge
            // covering its full extent.
            for (int i = 0; i < kept.Count; i++)
                curveParams.Add(new List<double> { 0.0, 1.0 });

            int coincidentPairs = 0;

            for (int i = 0; i < kept.Count; i++)
            {
                // Each unordered pair is tested once. Every hit adds a parameter to both curves,
                // so both split at the same point.
                for (int j = i + 1; j < kept.Count; j++)
                {
                    bool collinear;
                    var hits = Intersect(kept[i], kept[j], tolerance, out collinear);
                    foreach (var hit in hits)
                    {
                        curveParams[i].Add(hit.Item1);
                        curveParams[j].Add(hit.Item2);
                    }
                    if (collinear) coincidentPairs++;
                }
            }

            if (coincidentPairs > 0)
                result.Warnings.Add(
                    $"{coincidentPairs} cặp lưới trùng phương và chồng lên nhau — đã bỏ qua giao điểm giữa chúng.");

            // ---- Phase 2: split into edges, then snap nodes --------------------
            for (int i = 0; i < kept.Count; i++)
            {
                // t ∈ [0,1] maps linearly to length along the curve, so the world
                // tolerance divided by the curve length is the matching parameter width.
                double lenI = CurveLength(kept[i]);
                // Example: a 0.0001 ft tolerance on a 10 ft wall gives tolParam = 0.00001.
                double tolParam = tolerance / lenI;      // parameter width of the snap tolerance

                List<double> ts = curveParams[i];
                // collapse clusters within tolerance into one node parameter
                List<double> sorted = SortedDistinct(ts, tolParam);

                // Consecutive distinct parameters bound one edge. N distinct parameters give at
                // most N - 1 edges.
                for (int k = 0; k + 1 < sorted.Count; k++)
                {
                    double t0 = sorted[k], t1 = sorted[k + 1];
                    Pt p0 = Evaluate(kept[i], t0);
                    Pt p1 = Evaluate(kept[i], t1);

                    // Nodes are matched by world distance rather than by parameter, so wall ends
                    // that stop just short of each other still merge into one node.
                    int n0 = NodeIndex(result.Nodes, p0, tolerance);
                    int n1 = NodeIndex(result.Nodes, p1, tolerance);
                    if (n0 == n1) continue;              // degenerate zero-length piece

                    Edge e = new Edge
                    {
                        A = n0, B = n1,
                        SourceId = kept[i].SourceId,
                        IsArc = kept[i].IsArc,
                        Length = CurveLength(kept[i]) * (t1 - t0)
                    };
                    if (kept[i].IsArc)
                    {
                        double sweep = kept[i].EndAngle - kept[i].StartAngle;
                        e.CenterX = kept[i].CenterX;
                        e.CenterY = kept[i].CenterY;
                        e.Radius = kept[i].Radius;
                        // The edge angles are taken on the curve's own sweep, so AngleA → AngleB
                        // keeps the arc's direction.
                        e.AngleA = kept[i].StartAngle + t0 * sweep;
                        e.AngleB = kept[i].StartAngle + t1 * sweep;
                    }
                    result.Edges.Add(e);
                }
            }

            // ---- Phase 3: prune dead ends, then trace faces --------------------
            PruneDanglingEdges(result);
            // Faces are traced only after pruning. Dangling edges are left out of the rotation
            // lists, so every walk stays on closed loops.
            TraceFaces(result);

            if (result.DanglingEdges > 0)
                result.Warnings.Add(
                    $"{result.DanglingEdges} đoạn lưới không khép kín thành ô — có dầm nhưng không có sàn ở đó.");

            return result;
        }

        // ------------------------------------------------------------------
        // Curve evaluation
        // ------------------------------------------------------------------

        private static double CurveLength(InputCurve c)
        {
            // A negative sweep still gives a positive length.
            if (c.IsArc)
                return Math.Abs(c.Radius * (c.EndAngle - c.StartAngle));
            return Math.Sqrt((c.X1 - c.X0) * (c.X1 - c.X0) + (c.Y1 - c.Y0) * (c.Y1 - c.Y0));
        }

        private static Pt Evaluate(InputCurve c, double t)
        {
            if (!c.IsArc)
                return new Pt(c.X0 + t * (c.X1 - c.X0), c.Y0 + t * (c.Y1 - c.Y0));
            double a = c.StartAngle + t * (c.EndAngle - c.StartAngle);
            return new Pt(c.CenterX + c.Radius * Math.Cos(a),
                          c.CenterY + c.Radius * Math.Sin(a));
        }

        /// <summary>
        /// Parameter of an angle on an arc, measured so that 0 = StartAngle and
        /// 1 = EndAngle going in the arc's own sweep direction. Returns a value
        /// that may fall outside [0,1] when the angle is off this particular arc.
        /// </summary>
        private static double ArcParameter(InputCurve c, double angle)
        {
            double sweep = c.EndAngle - c.StartAngle;
            // bring the angle onto the same side of StartAngle as the sweep goes
            double a = angle - c.StartAngle;
            // Example: with StartAngle = 350° and a +20° sweep, an angle of 5° wraps to a = 15°
            // and t = 0.75.
            if (sweep > 0)
            {
                while (a < 0) a += TwoPi;
                while (a >= TwoPi) a -= TwoPi;
                // Off the arc, the nearer end wins: a hair before StartAngle stays just below 0.
                if (a > sweep && TwoPi - a < a - sweep) a -= TwoPi;
            }
            else
            {
                while (a > 0) a -= TwoPi;
                while (a <= -TwoPi) a += TwoPi;
                if (a < sweep && TwoPi + a < sweep - a) a += TwoPi;
            }
            // Angles past the end of the sweep give t > 1 and angles before its start t < 0.
            // InRange then rejects them unless they fall within tolerance.
            return a / sweep;
        }

        // ------------------------------------------------------------------
        // Intersection — returns (tA, tB) pairs, plus whether the pair is collinear
        // ------------------------------------------------------------------

        private static List<Tuple<double, double>> Intersect(InputCurve a, InputCurve b,
                                                             double tolerance, out bool collinear)
        {
            collinear = false;
            var hits = new List<Tuple<double, double>>();
            // These are parameter-space tolerances, so a hit slightly beyond an endpoint still
            // counts and is clamped to 0 or 1.
            double tolA = tolerance / CurveLength(a);
            double tolB = tolerance / CurveLength(b);

            if (!a.IsArc && !b.IsArc)
            {
                LineLine(a, b, tolA, tolB, hits, ref collinear);
            }
            else if (!a.IsArc)
            {
                LineArc(a, b, tolA, tolB, hits, swapped: false);
            }
            else if (!b.IsArc)
            {
                LineArc(b, a, tolB, tolA, hits, swapped: true);
            }
            else
            {
                ArcArc(a, b, tolA, tolB, hits, tolerance);
            }
            return hits;
        }

        private static void LineLine(InputCurve a, InputCurve b, double tolA, double tolB,
                                     List<Tuple<double, double>> hits, ref bool collinear)
        {
            double dx = a.X1 - a.X0, dy = a.Y1 - a.Y0;
            double ex = b.X1 - b.X0, ey = b.Y1 - b.Y0;
            double denom = dx * ey - dy * ex;
            double fx = b.X0 - a.X0, fy = b.Y0 - a.Y0;

            // The denominator is the cross product of the two directions. Near zero means the
            // lines are parallel.
            if (Math.Abs(denom) < 1e-12)
            {
                // Parallel. Collinear overlap is NOT an intersection — it is two
                // ranges sharing space. It is counted for a warning, never snapped.
                if (Math.Abs(fx * dy - fy * dx) < 1e-9) collinear = true;
                return;
            }

            // Cramer's rule for A0 + tA·dA = B0 + tB·dB.
            double tA = (fx * ey - fy * ex) / denom;
            double tB = (fx * dy - fy * dx) / denom;

            if (InRange(tA, tolA) && InRange(tB, tolB))
                hits.Add(Tuple.Create(Clamp01(tA), Clamp01(tB)));
        }

        private static void LineArc(InputCurve line, InputCurve arc, double tolLine, double tolArc,
                                    List<Tuple<double, double>> hits, bool swapped)
        {
            double dx = line.X1 - line.X0, dy = line.Y1 - line.Y0;
            double fx = line.X0 - arc.CenterX, fy = line.Y0 - arc.CenterY;

            double a = dx * dx + dy * dy;
            double b = 2.0 * (fx * dx + fy * dy);
            double c = fx * fx + fy * fy - arc.Radius * arc.Radius;
            double disc = b * b - 4.0 * a * c;
            // A negative discriminant means the infinite line misses the circle.
            if (disc < 0) return;

            double sq = Math.Sqrt(disc);
            // The roots are ordered by tLine. On a tangent both roots are equal, which can add the
            // same point twice; SortedDistinct later collapses it.
            double[] ts = { (-b - sq) / (2 * a), (-b + sq) / (2 * a) };
            foreach (double tLine in ts)
            {
                if (!InRange(tLine, tolLine)) continue;
                Pt p = Evaluate(line, tLine);
                double ang = Math.Atan2(p.Y - arc.CenterY, p.X - arc.CenterX);
                double tArc = ArcParameter(arc, ang);
                if (!InRange(tArc, tolArc)) continue;

                // Tuples are always (param on first curve passed to Intersect, param on second),
                // so a swapped call flips the order back.
                hits.Add(swapped
                    ? Tuple.Create(Clamp01(tArc), Clamp01(tLine))
                    : Tuple.Create(Clamp01(tLine), Clamp01(tArc)));
            }
        }

        private static void ArcArc(InputCurve a, InputCurve b, double tolA, double tolB,
                                   List<Tuple<double, double>> hits, double tolerance)
        {
            double dx = b.CenterX - a.CenterX, dy = b.CenterY - a.CenterY;
            double d = Math.Sqrt(dx * dx + dy * dy);

            // Concentric circles: either identical or disjoint, never cross.
            if (d < tolerance) return;
            if (d > a.Radius + b.Radius + tolerance) return;
            if (d < Math.Abs(a.Radius - b.Radius) - tolerance) return;

            double ex = dx / d, ey = dy / d;            // unit vector A→B
            // na is the distance from centre A along A→B to the chord of the two circles; h is
            // half the chord length.
            double na = (a.Radius * a.Radius - b.Radius * b.Radius + d * d) / (2.0 * d);
            double hsq = a.Radius * a.Radius - na * na;
            // A slightly negative hsq comes from rounding on near-tangent circles and is treated
            // as a tangent.
            double h = hsq > 0 ? Math.Sqrt(hsq) : 0.0;
            double px = a.CenterX + na * ex, py = a.CenterY + na * ey;

            int[] signs = { 1, -1 };
            for (int i = 0; i < (h > 0 ? 2 : 1); i++)
            {
                double ox = -ey, oy = ex;
                double x = px + signs[i] * h * ox, y = py + signs[i] * h * oy;

                double angA = Math.Atan2(y - a.CenterY, x - a.CenterX);
                double angB = Math.Atan2(y - b.CenterY, x - b.CenterX);
                double tA = ArcParameter(a, angA);
                double tB = ArcParameter(b, angB);
                if (!InRange(tA, tolA) || !InRange(tB, tolB)) continue;

                hits.Add(Tuple.Create(Clamp01(tA), Clamp01(tB)));

                if (h == 0) break;  // tangent — same point, count it once
            }
        }

        private static bool InRange(double t, double tol)
            => t >= -tol && t <= 1.0 + tol;

        private static double Clamp01(double t)
            => t < 0.0 ? 0.0 : (t > 1.0 ? 1.0 : t);

        // ------------------------------------------------------------------
        // Splitting + node snapping
        // ------------------------------------------------------------------

        /// <summary>Sort parameters and drop any already represented within tolerance.</summary>
        private static List<double> SortedDistinct(List<double> values, double tolerance)
        {
            // This sorts the caller's list in place.
            values.Sort();
            var result = new List<double>();
            foreach (double v in values)
            {
                // Each value is compared with the last kept value, so a chain of points each
                // within tolerance of the next collapses to its first member.
                if (result.Count == 0 || v - result[result.Count - 1] > tolerance)
                    result.Add(v);
            }
            return result;
        }

        /// <summary>Reuse an existing node within tolerance, else create one.</summary>
        private static int NodeIndex(List<Pt> nodes, Pt p, double tolerance)
        {
            // This is a linear scan, so building all nodes is quadratic in the node count. The
            // first node within tolerance wins.
            for (int i = 0; i < nodes.Count; i++)
            {
                double dx = nodes[i].X - p.X, dy = nodes[i].Y - p.Y;
                if (dx * dx + dy * dy <= tolerance * tolerance)
                    return i;
            }
            nodes.Add(p);
            return nodes.Count - 1;
        }

        // ------------------------------------------------------------------
        // Phase 3: dangling-edge pruning
        // ------------------------------------------------------------------

        /// <summary>
        /// Remove every edge that leads into a cul-de-sac. Iterates until no new
        /// dangling node appears — removing a stub can expose the next one down.
        /// Marks the edge rather than deleting it.
        /// </summary>
        private static void PruneDanglingEdges(GraphResult result)
        {
            int[] degree = new int[result.Nodes.Count];
            // The degree counts both ends of every edge. A node with degree 1 is the end of a
            // stub.
            foreach (var e in result.Edges) { degree[e.A]++; degree[e.B]++; }

            bool changed = true;
            while (changed)
            {
                changed = false;
                foreach (var e in result.Edges)
                {
                    if (e.IsDangling) continue;
                    // An isolated edge (both ends degree 1) is marked in one step. Decrementing
                    // can drive a node to 0, which then stops matching.
                    if (degree[e.A] == 1 || degree[e.B] == 1)
                    {
                        e.IsDangling = true;
                        degree[e.A]--; degree[e.B]--;
                        result.DanglingEdges++;
                        changed = true;
                    }
                }
            }
        }

        // ------------------------------------------------------------------
        // Phase 3: face tracing (half-edge walk)
        // ------------------------------------------------------------------

        /// <summary>
        /// The angle, at the node a half-edge departs FROM, of the direction the
        /// half-edge leaves that node. For a line this is constant; for an arc it
        /// depends on which end the traversal is at.
        ///
        /// half-edge id = edgeIndex*2 + (0: A→B, 1: B→A)
        /// </summary>
        private static double DepartureAngle(GraphResult result, int halfEdge)
        {
            Edge e = result.Edges[halfEdge >> 1];
            bool fromB = (halfEdge & 1) == 1;

            if (!e.IsArc)
            {
                Pt from = result.Nodes[fromB ? e.B : e.A];
                Pt to = result.Nodes[fromB ? e.A : e.B];
                return Normalize(Math.Atan2(to.Y - from.Y, to.X - from.X));
            }

            // Arc: the sweep runs AngleA→AngleB. Departing forward means leaving
            // tangentially in the sweep direction; departing backward means the
            // reverse of that. The tangent is perpendicular to the radius.
            bool sweepCCW = e.AngleB > e.AngleA;
            // The sign of AngleB − AngleA decides CCW versus CW. Edge angles are not normalised,
            // so that sign keeps the arc's direction.
            double node = fromB ? e.AngleB : e.AngleA;
            bool forward = !fromB;                      // departing along the sweep
            // Example: a CCW arc leaving from A departs at AngleA + π/2; leaving from B it departs
            // at AngleB − π/2.
            double tangent = (sweepCCW == forward) ? Math.PI / 2.0 : -Math.PI / 2.0;
            return Normalize(node + tangent);
        }

        private static double Normalize(double angle)
        {
            while (angle < 0) angle += TwoPi;
            while (angle >= TwoPi) angle -= TwoPi;
            return angle;
        }

        private static void TraceFaces(GraphResult result)
        {
            int edgeCount = result.Edges.Count;

            // Outgoing half-edges per node, sorted counter-clockwise by departure angle.
            List<int>[] outgoing = new List<int>[result.Nodes.Count];
            for (int i = 0; i < outgoing.Length; i++) outgoing[i] = new List<int>();

            for (int ei = 0; ei < edgeCount; ei++)
            {
                if (result.Edges[ei].IsDangling) continue;
                // Half-edge ids are edge*2 (A→B) and edge*2+1 (B→A), so cur ^ 1 is always the
                // opposite direction.
                outgoing[result.Edges[ei].A].Add(ei * 2 + 0);   // leaves via A
                outgoing[result.Edges[ei].B].Add(ei * 2 + 1);   // leaves via B
            }
            foreach (var list in outgoing)
                list.Sort((x, y) => DepartureAngle(result, x).CompareTo(DepartureAngle(result, y)));

            // Index of a half-edge within its origin node's sorted list — needed to
            // find "the edge clockwise from the reverse" when walking.
            Dictionary<int, int> indexInNode = new Dictionary<int, int>();
            for (int n = 0; n < outgoing.Length; n++)
                for (int i = 0; i < outgoing[n].Count; i++)
                    indexInNode[outgoing[n][i]] = i;

            // Every half-edge belongs to exactly one face loop, so marking it visited guarantees
            // each loop is traced once.
            bool[] visited = new bool[edgeCount * 2];

            for (int start = 0; start < edgeCount * 2; start++)
            {
                if (visited[start]) continue;
                Edge e0 = result.Edges[start >> 1];
                if (e0.IsDangling) continue;

                Face face = new Face();
                double signedArea = 0;
                int cur = start;

                while (!visited[cur])
                {
                    visited[cur] = true;
                    face.Edges.Add(cur >> 1);
                    face.Reversed.Add((cur & 1) == 1);

                    signedArea += SweptArea(result, cur);

                    // At the far node, take the edge IMMEDIATELY CLOCKWISE of the
                    // reverse of cur (i.e. the previous entry in the CCW-sorted
                    // list). This gives bounded cells a CCW winding and the outer
                    // shell a CW one.
                    int rev = cur ^ 1;
                    // The far node of cur is the origin of its reverse: A for an even id, B for an
                    // odd one.
                    int farNode = result.Edges[rev >> 1].A;
                    if ((rev & 1) == 1) farNode = result.Edges[rev >> 1].B;

                    List<int> list = outgoing[farNode];
                    int revPos = indexInNode[rev];
                    // The step back wraps around, so index 0 is followed by the last entry in the
                    // list.
                    int next = list[(revPos - 1 + list.Count) % list.Count];
                    cur = next;
                }

                // |area| identical CW or CCW; sign tells us which. Positive = CCW.
                face.Area = signedArea * 0.5;
                // Faces with zero area are also dropped, along with the negative outer shells.
                if (face.Area > 0)          // keep CCW cells, drop the outer shell
                    result.Faces.Add(face);
            }
        }

        /// <summary>
        /// Signed area contribution of one half-edge for the shoelace formula.
        /// Straight lines: cross product of endpoints. Arcs: the same x·dy − y·dx
        /// integral taken along the arc.
        /// </summary>
        private static double SweptArea(GraphResult result, int halfEdge)
        {
            Edge e = result.Edges[halfEdge >> 1];
            bool fromB = (halfEdge & 1) == 1;

            if (!e.IsArc)
            {
                Pt p0 = result.Nodes[fromB ? e.B : e.A];
                Pt p1 = result.Nodes[fromB ? e.A : e.B];
                return p0.X * p1.Y - p1.X * p0.Y;
            }

            double t0 = fromB ? e.AngleB : e.AngleA;
            double t1 = fromB ? e.AngleA : e.AngleB;
            // For an arc, the integral of x·dy − y·dx with x = cx + r·cosθ, y = cy + r·sinθ gives
            // cx·r·Δsin − cy·r·Δcos + r²·Δθ.
            return e.CenterX * e.Radius * (Math.Sin(t1) - Math.Sin(t0))
                 - e.CenterY * e.Radius * (Math.Cos(t1) - Math.Cos(t0))
                 + e.Radius * e.Radius * (t1 - t0);
        }
    }
}

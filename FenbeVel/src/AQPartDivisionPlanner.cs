/*
 * Computes division cut segments over a planar outline with optional holes. Plan validates the
 * request and rotates every loop by -RotationDeg about the offset point, so grid lines become
 * axis-aligned. It then builds either a named tile pattern (RunningBond, Herringbone, Hexagon,
 * Chevron) or straight U/V grid lines. ClipVertical, ClipHorizontal and EmitClippedSegment cut
 * that geometry against all loops, keeping only pieces the even-odd Inside test places in the
 * material, and Plan rotates the pieces back. ExtendForDivision and ExtendBoundaryEnd are separate
 * helpers that return a lengthened copy of a cut.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenbeVel
{
/// <summary>
/// 부재 면분할 배치도 계산기.
/// 평면 기반 격자·반복 배열을 loop-clipping 으로 계산한다.
/// </summary>
    public static class AQPartDivisionPlanner
{
/// <summary>
/// Shared tolerance: drops intervals no longer than this, keeps grid lines off the bounding edges,
/// and is the lower limit that Positive accepts.
/// </summary>
const double Tol = .001;
public static AQPartDivisionPlan Plan(AQPartDivisionPlanRequest request)
{
// Any failed check returns a plan holding only Status "Invalid", with no cuts.
if (request?.Outer == null || request.Outer.Length < 3 || !Finite(request.Outer) || !double.IsFinite(request.RotationDeg)) return new AQPartDivisionPlan { Status = "Invalid" };
// A null or unrecognised pattern fails both comparisons and is rejected here, so every later
// branch sees a known pattern.
if (!double.IsFinite(request.OffsetUmm) || !double.IsFinite(request.OffsetVmm) || (!string.Equals(request.Pattern, "Grid", StringComparison.OrdinalIgnoreCase) && !IsNamedPattern(request.Pattern))) return new AQPartDivisionPlan { Status = "Invalid" };
// The offset point (pu, pv) is both the rotation pivot and the grid origin, so the offsets shift
// the pattern and set the point it turns about.
double theta = request.RotationDeg * Math.PI / 180, co = Math.Cos(theta), si = Math.Sin(theta), pu = request.OffsetUmm, pv = request.OffsetVmm;
AQPartPoint2[] outer = ToGrid(request.Outer, co, si, pu, pv);
var loops = new List<AQPartPoint2[]> { outer };
if (request.Holes != null) foreach (var hole in request.Holes)
{
// A single malformed hole invalidates the whole request. A null Holes collection just means no
// holes.
if (hole == null || hole.Length < 3 || !Finite(hole)) return new AQPartDivisionPlan { Status = "Invalid" };
loops.Add(ToGrid(hole, co, si, pu, pv));
}
// Bounds come from the outer loop only and drive every line and tile range below.
Bounds(outer, out double uMin, out double uMax, out double vMin, out double vMax);
var cuts = new List<AQPartDivisionCut>();
if (string.Equals(request.Pattern, "RunningBond", StringComparison.OrdinalIgnoreCase))
{
if (!Positive(request.TileLengthMm) || !Positive(request.TileHeightMm) || !double.IsFinite(request.BondOffsetMm)) return new AQPartDivisionPlan { Status = "Invalid" };
cuts.AddRange(RunningBondCuts(request, loops, uMin, uMax, vMin, vMax));
}
else if (string.Equals(request.Pattern, "Herringbone", StringComparison.OrdinalIgnoreCase))
{
if (!Positive(request.TileLengthMm) || !Positive(request.TileHeightMm)) return new AQPartDivisionPlan { Status = "Invalid" };
cuts.AddRange(HerringboneCuts(request, loops, uMin, uMax, vMin, vMax));
}
else if (string.Equals(request.Pattern, "Hexagon", StringComparison.OrdinalIgnoreCase))
{
if (!Positive(request.TileLengthMm)) return new AQPartDivisionPlan { Status = "Invalid" };
cuts.AddRange(HexagonCuts(request, loops, uMin, uMax, vMin, vMax));
}
else if (string.Equals(request.Pattern, "Chevron", StringComparison.OrdinalIgnoreCase))
{
if (!Positive(request.TileLengthMm) || !Positive(request.TileHeightMm) || !double.IsFinite(request.AngleDeg)) return new AQPartDivisionPlan { Status = "Invalid" };
// An angle within Tol of zero is treated as 45 degrees; ChevronCuts applies the same default.
double angle = Math.Abs(request.AngleDeg) <= Tol ? 45 : request.AngleDeg;
// The result must lie in 5..85, so negative angles are rejected.
if (angle < 5 || angle > 85) return new AQPartDivisionPlan { Status = "Invalid" };
cuts.AddRange(ChevronCuts(request, loops, uMin, uMax, vMin, vMax));
}
else
{
// EqualDivisions with Columns n places n-1 interior lines; for u from 0 to 300 with Columns 3,
// lines fall at 100 and 200. The distribution strings are compared case-sensitively.
if (request.EnableU && request.DistributionU == "EqualDivisions" && request.Columns > 1)
for (int i = 1; i < request.Columns; i++) cuts.AddRange(ClipVertical(loops, uMin + (uMax - uMin) * i / request.Columns));
else if (request.EnableU && request.DistributionU == "FixedSpacing" && request.SpacingUmm > 0 && double.IsFinite(request.SpacingUmm))
{
// The start index is the first multiple of the spacing past uMin. With uMin 95, offset 10 and
// spacing 30: floor(85/30)+1 = 3, so the first line is at u = 100.
int i = (int)Math.Floor((uMin - request.OffsetUmm) / request.SpacingUmm) + 1;
while (true)
{
double u = request.OffsetUmm + i * request.SpacingUmm;
if (u >= uMax - Tol) break;
// Guards against rounding putting a line on or just inside the left bounding edge, where it would
// clip to nothing useful.
if (u > uMin + Tol) cuts.AddRange(ClipVertical(loops, u));
i++;
}
}
}
// Horizontal grid lines are generated only for the Grid pattern; named patterns produce their own
// horizontal edges.
if (!IsNamedPattern(request.Pattern) && request.EnableV && request.DistributionV == "EqualDivisions" && request.Rows > 1)
for (int i = 1; i < request.Rows; i++) cuts.AddRange(ClipHorizontal(loops, vMin + (vMax - vMin) * i / request.Rows));
else if (!IsNamedPattern(request.Pattern) && request.EnableV && request.DistributionV == "FixedSpacing" && request.SpacingVmm > 0 && double.IsFinite(request.SpacingVmm))
{
int i = (int)Math.Floor((vMin - request.OffsetVmm) / request.SpacingVmm) + 1;
while (true)
{
double v = request.OffsetVmm + i * request.SpacingVmm;
if (v >= vMax - Tol) break;
if (v > vMin + Tol) cuts.AddRange(ClipHorizontal(loops, v));
i++;
}
}
// Applies the inverse of ToGrid, rotating by +theta about the same pivot.
foreach (var cut in cuts)
{
// Rotate grid-local segments back into the AQPart local frame.
double s = pu + (cut.StartU - pu) * co - (cut.StartV - pv) * si, t = pv + (cut.StartU - pu) * si + (cut.StartV - pv) * co, e = pu + (cut.EndU - pu) * co - (cut.EndV - pv) * si, f = pv + (cut.EndU - pu) * si + (cut.EndV - pv) * co;
cut.StartU = s; cut.StartV = t; cut.EndU = e; cut.EndV = f;
// Normalises direction so the start has the smaller U, or the smaller V when U is equal within
// Tol, giving every cut a predictable orientation.
if (cut.EndU < cut.StartU - Tol || (Math.Abs(cut.EndU - cut.StartU) <= Tol && cut.EndV < cut.StartV)) { double a = cut.StartU, b = cut.StartV; cut.StartU = cut.EndU; cut.StartV = cut.EndV; cut.EndU = a; cut.EndV = b; }
}
// Boundary is the caller's unrotated outline, not the grid-frame copy.
return new AQPartDivisionPlan { Status = "Ready", Cuts = cuts.ToArray(), Boundary = request.Outer };
}
/// <summary>
/// Scanline clip along the line U = u. It gathers the V where the line crosses each loop edge and
/// pairs the sorted crossings. An interval is kept when its midpoint is inside. For a 0..100 square
/// with a 40..60 hole at u = 50, crossings 0, 40, 60 and 100 give two cuts, 0-40 and 60-100.
/// </summary>
static List<AQPartDivisionCut> ClipVertical(List<AQPartPoint2[]> loops, double u)
{
var hits = new List<double>();
foreach (var loop in loops) for (int i = 0; i < loop.Length; i++)
{
var a = loop[i]; var b = loop[(i + 1) % loop.Length];
// Edges parallel to the line are skipped; their neighbouring edges supply the crossings.
if (Math.Abs(a.U - b.U) <= Tol) continue;
// The half-open test counts a vertex shared by two edges only once, which keeps the crossings
// paired.
if ((a.U <= u && u < b.U) || (b.U <= u && u < a.U)) hits.Add(a.V + (u - a.U) * (b.V - a.V) / (b.U - a.U));
}
hits.Sort();
var cuts = new List<AQPartDivisionCut>();
for (int i = 0; i + 1 < hits.Count; i++)
{
double v0 = hits[i], v1 = hits[i + 1];
// Drops zero-length intervals such as those from a line grazing a vertex.
if (v1 - v0 <= Tol) continue;
double vm = (v0 + v1) * .5;
if (Inside(loops, u, vm)) cuts.Add(new AQPartDivisionCut { Axis = "U", StartU = u, StartV = v0, EndU = u, EndV = v1 });
}
return cuts;
}

/// <summary>
/// Brick layout: each row gets one long horizontal joint along its upper edge plus short vertical
/// joints. The vertical joints are clipped to the shape, then trimmed to the row's V span.
/// </summary>
static List<AQPartDivisionCut> RunningBondCuts(AQPartDivisionPlanRequest request, List<AQPartPoint2[]> loops, double uMin, double uMax, double vMin, double vMax)
{
var cuts = new List<AQPartDivisionCut>();
double ou = request.OffsetUmm, ov = request.OffsetVmm, len = request.TileLengthMm, height = request.TileHeightMm, bond = request.BondOffsetMm;
// The floor/ceil range covers every row overlapping vMin..vMax, including partial ones.
for (int row = (int)Math.Floor((vMin - ov) / height), last = (int)Math.Ceiling((vMax - ov) / height); row < last; row++)
{
double top = ov + row * height, bottom = top + height;
// Only the row's upper line is drawn, so each shared joint appears once; lines on the bounding
// edges are omitted.
if (bottom > vMin + Tol && bottom < vMax - Tol)
{
var horizontal = ClipHorizontal(loops, bottom);
foreach (var cut in horizontal) cut.Finite = true;
cuts.AddRange(horizontal);
}
// Double modulo keeps the shift in [0, len) for negative rows. With len 200 and bond 100, row -1
// gives (-100 % 200 + 200) % 200 = 100.
double shift = ((row * bond % len) + len) % len;
// The column range is padded by one on each side so shifted joints near the edges are not missed.
for (int i = (int)Math.Floor((uMin - ou - shift) / len) - 1, lastColumn = (int)Math.Ceiling((uMax - ou - shift) / len) + 1; i <= lastColumn; i++)
{
double u = ou + shift + i * len;
if (u <= uMin + Tol || u >= uMax - Tol) continue;
foreach (var cut in ClipVertical(loops, u))
{
double a = Math.Max(cut.StartV, top), b = Math.Min(cut.EndV, bottom);
if (b - a > Tol) cuts.Add(new AQPartDivisionCut { Axis = "U", Finite = true, StartU = u, StartV = a, EndU = u, EndV = b });
}
}
}
return cuts;
}
static bool IsNamedPattern(string pattern) => string.Equals(pattern, "RunningBond", StringComparison.OrdinalIgnoreCase) || string.Equals(pattern, "Herringbone", StringComparison.OrdinalIgnoreCase) || string.Equals(pattern, "Hexagon", StringComparison.OrdinalIgnoreCase) || string.Equals(pattern, "Chevron", StringComparison.OrdinalIgnoreCase);
static List<AQPartDivisionCut> HerringboneCuts(AQPartDivisionPlanRequest request, List<AQPartPoint2[]> loops, double uMin, double uMax, double vMin, double vMax)
{
double length = request.TileLengthMm, height = request.TileHeightMm, ou = request.OffsetUmm, ov = request.OffsetVmm;
double a0 = (uMin - length - height - ou + vMin - length - ov) / (2 * length), a1 = (uMax - ou + vMax - ov) / (2 * length);
double b0 = (uMin - length - height - ou - (vMax - ov)) / (2 * height), b1 = (uMax - ou - (vMin - length - ov)) / (2 * height);
int ia = (int)Math.Floor(Math.Min(a0, a1)) - 2, ib = (int)Math.Ceiling(Math.Max(a0, a1)) + 2, ja = (int)Math.Floor(Math.Min(b0, b1)) - 2, jb = (int)Math.Ceiling(Math.Max(b0, b1)) + 2;
var cuts = new List<AQPartDivisionCut>();
// Beyond 400000 lattice points no herringbone cuts are produced, although the plan is still
// reported Ready.
if ((long)(ib - ia + 1) * (jb - ja + 1) > 400000) return cuts;
// aa and ab hold vertical tile edges seen from the left and right, ba and bb horizontal edges seen
// from below and above. All are keyed by the line coordinate rounded to 0.001, and lines keeps one
// exact coordinate per key for both orientations.
var aa = new Dictionary<long, List<double[]>>(); var ab = new Dictionary<long, List<double[]>>(); var ba = new Dictionary<long, List<double[]>>(); var bb = new Dictionary<long, List<double[]>>(); var lines = new Dictionary<long, double>();
for (int i = ia; i <= ib; i++) for (int j = ja; j <= jb; j++)
{
double x = ou + i * length + j * height, y = ov + i * length - j * height;
// Each lattice point places a horizontal tile and a rotated tile whose long side runs along V,
// which together form the zigzag.
AddTileEdges(x, y, length, height, aa, ab, ba, bb, lines); AddTileEdges(x + length, y, height, length, aa, ab, ba, bb, lines);
}
// Only edge portions that have a tile on both sides become joints, so pattern outlines not shared
// by two tiles are not emitted.
EmitShared(cuts, loops, true, aa, ab, lines); EmitShared(cuts, loops, false, ba, bb, lines);
return cuts;
}
/// <summary>
/// Hexagons have vertices at multiples of 60 degrees, giving horizontal top and bottom edges.
/// Columns are 1.5*side apart and rows sqrt(3)*side apart.
/// </summary>
static List<AQPartDivisionCut> HexagonCuts(AQPartDivisionPlanRequest request, List<AQPartPoint2[]> loops, double uMin, double uMax, double vMin, double vMax)
{
double side = request.TileLengthMm, rw = 1.5 * side, rh = Math.Sqrt(3) * side, ou = request.OffsetUmm, ov = request.OffsetVmm;
int ia = (int)Math.Floor((uMin - ou - 2 * side) / rw) - 1, ib = (int)Math.Ceiling((uMax - ou + 2 * side) / rw) + 1, ja = (int)Math.Floor((vMin - ov - 2 * side) / rh) - 1, jb = (int)Math.Ceiling((vMax - ov + 2 * side) / rh) + 1;
// Applies the same 400000-cell cap as herringbone. The seen set removes edges shared by
// neighbouring hexagons.
var cuts = new List<AQPartDivisionCut>(); if ((long)(ib - ia + 1) * (jb - ja + 1) > 400000) return cuts; var seen = new HashSet<string>();
for (int i = ia; i <= ib; i++)
{
// Odd columns shift half a row; Math.Abs is needed because C# gives -1 for negative odd i % 2.
double off = Math.Abs(i) % 2 == 1 ? rh * .5 : 0;
for (int j = ja; j <= jb; j++)
{
double cx = ou + i * rw, cy = ov + j * rh + off;
for (int k = 0; k < 6; k++)
{
double a0 = k * Math.PI / 3, a1 = (k + 1) * Math.PI / 3;
double x0 = cx + side * Math.Cos(a0), y0 = cy + side * Math.Sin(a0), x1 = cx + side * Math.Cos(a1), y1 = cy + side * Math.Sin(a1);
if (!seen.Add(EdgeKey(x0, y0, x1, y1))) continue;
EmitClippedSegment(cuts, loops, x0, y0, x1, y1);
}
}
}
return cuts;
}
static List<AQPartDivisionCut> ChevronCuts(AQPartDivisionPlanRequest request, List<AQPartPoint2[]> loops, double uMin, double uMax, double vMin, double vMax)
{
// height is the vertical extent of a strip whose perpendicular width is TileHeightMm. co and si
// are the tile length's U and V components; at 45 degrees with length 100 both are about 70.71.
double angle = (Math.Abs(request.AngleDeg) <= Tol ? 45 : request.AngleDeg) * Math.PI / 180, length = request.TileLengthMm, height = request.TileHeightMm / Math.Cos(angle), co = length * Math.Cos(angle), si = length * Math.Sin(angle), ou = request.OffsetUmm, ov = request.OffsetVmm;
double kx = 2 * co;
// Columns repeat every 2*co, and the V range is padded by a full strip plus its rise.
int ia = (int)Math.Floor((uMin - ou - kx) / kx) - 1, ib = (int)Math.Ceiling((uMax - ou + kx) / kx) + 1, ja = (int)Math.Floor((vMin - ov - height - si) / height) - 1, jb = (int)Math.Ceiling((vMax - ov + height + si) / height) + 1;
var cuts = new List<AQPartDivisionCut>(); if ((long)(ib - ia + 1) * (jb - ja + 1) > 400000) return cuts; var seen = new HashSet<string>();
for (int i = ia; i <= ib; i++) for (int j = ja; j <= jb; j++)
{
double bx = ou + i * kx, by = ov + j * height;
// Two parallelograms share the vertical edge at bx and mirror each other, rising to the right and
// to the left, forming one V of the chevron.
EmitPolygon(cuts, loops, seen, new[] { bx, by, bx, by + height, bx + co, by + height + si, bx + co, by + si });
EmitPolygon(cuts, loops, seen, new[] { bx, by, bx, by + height, bx - co, by + height + si, bx - co, by + si });
}
return cuts;
}
/// <summary>
/// xy is a flat u,v list; the wrap from the last vertex to the first closes the polygon. Edges
/// already in seen are skipped.
/// </summary>
static void EmitPolygon(List<AQPartDivisionCut> cuts, List<AQPartPoint2[]> loops, HashSet<string> seen, double[] xy)
{
int n = xy.Length / 2;
for (int i = 0; i < n; i++)
{
int j = (i + 1) % n; double u0 = xy[i * 2], v0 = xy[i * 2 + 1], u1 = xy[j * 2], v1 = xy[j * 2 + 1];
if (!seen.Add(EdgeKey(u0, v0, u1, v1))) continue;
EmitClippedSegment(cuts, loops, u0, v0, u1, v1);
}
}
/// <summary>
/// Rounds to thousandths and orders the endpoints, so an edge and its reverse map to the same key.
/// (1,2)-(0,5) becomes "0:5000:1000:2000".
/// </summary>
static string EdgeKey(double u0, double v0, double u1, double v1)
{
long a = (long)Math.Round(u0 * 1000), b = (long)Math.Round(v0 * 1000), c = (long)Math.Round(u1 * 1000), d = (long)Math.Round(v1 * 1000);
return a < c || (a == c && b <= d) ? a + ":" + b + ":" + c + ":" + d : c + ":" + d + ":" + a + ":" + b;
}
/// <summary>
/// Splits a free segment at every crossing with any loop edge, expressed as parameters 0..1. Each
/// piece whose midpoint is inside is emitted as a finite Axis "S" cut.
/// </summary>
static void EmitClippedSegment(List<AQPartDivisionCut> cuts, List<AQPartPoint2[]> loops, double u0, double v0, double u1, double v1)
{
var ts = new List<double> { 0, 1 };
foreach (var loop in loops) for (int i = 0; i < loop.Length; i++)
{
var a = loop[i]; var b = loop[(i + 1) % loop.Length];
// Crossings are clamped because SegmentHits accepts t slightly outside 0..1.
if (SegmentHits(u0, v0, u1, v1, a.U, a.V, b.U, b.V, out double t)) ts.Add(Math.Max(0, Math.Min(1, t)));
}
ts.Sort();
for (int i = 0; i + 1 < ts.Count; i++)
{
// Coincident parameters, such as a crossing at a segment end, would make empty pieces.
if (ts[i + 1] - ts[i] <= 1e-9) continue;
double tm = (ts[i] + ts[i + 1]) * .5, u = u0 + (u1 - u0) * tm, v = v0 + (v1 - v0) * tm;
if (!Inside(loops, u, v)) continue;
double a = u0 + (u1 - u0) * ts[i], b = v0 + (v1 - v0) * ts[i], c = u0 + (u1 - u0) * ts[i + 1], d = v0 + (v1 - v0) * ts[i + 1];
if (Math.Sqrt((c - a) * (c - a) + (d - b) * (d - b)) > Tol) cuts.Add(new AQPartDivisionCut { Axis = "S", Finite = true, StartU = a, StartV = b, EndU = c, EndV = d });
}
}
/// <summary>
/// Solves A + t(B-A) = C + u(D-C) with 2D cross products and returns t along the first segment.
/// Parallel or collinear pairs report no hit.
/// </summary>
static bool SegmentHits(double ax, double ay, double bx, double by, double cx, double cy, double dx, double dy, out double t)
{
t = 0; double r0 = bx - ax, r1 = by - ay, s0 = dx - cx, s1 = dy - cy, den = r0 * s1 - r1 * s0;
if (Math.Abs(den) <= 1e-8) return false;
double qpx = cx - ax, qpy = cy - ay; t = (qpx * s1 - qpy * s0) / den; double u = (qpx * r1 - qpy * r0) / den;
return t >= -1e-8 && t <= 1 + 1e-8 && u >= -1e-8 && u <= 1 + 1e-8;
}
/// <summary>
/// A tile's left edge goes into the right-hand map and its right edge into the left-hand map,
/// because the tile lies right of the former line and left of the latter. The bottom and top edges
/// are handled the same way.
/// </summary>
static void AddTileEdges(double x, double y, double w, double h, Dictionary<long, List<double[]>> left, Dictionary<long, List<double[]>> right, Dictionary<long, List<double[]>> below, Dictionary<long, List<double[]>> above, Dictionary<long, double> line)
{
AddSpan(right, line, x, y, y + h); AddSpan(left, line, x + w, y, y + h);
AddSpan(above, line, y, x, x + w); AddSpan(below, line, y + h, x, x + w);
}
/// <summary>
/// Rounding to thousandths merges edges from different tiles onto one line. Each span is stored
/// with its ends ordered.
/// </summary>
static void AddSpan(Dictionary<long, List<double[]>> map, Dictionary<long, double> line, double at, double a, double b)
{
long key = (long)Math.Round(at * 1000); if (!line.ContainsKey(key)) line[key] = at;
if (!map.TryGetValue(key, out var list)) map[key] = list = new List<double[]>();
list.Add(a <= b ? new[] { a, b } : new[] { b, a });
}
/// <summary>
/// For each line present on both sides, it sorts all span endpoints and tests each elementary
/// interval's midpoint. Runs covered by both sides are merged and emitted. Left [0,200] and right
/// [100,300] yield a single joint, 100..200.
/// </summary>
static void EmitShared(List<AQPartDivisionCut> cuts, List<AQPartPoint2[]> loops, bool vertical, Dictionary<long, List<double[]>> sideA, Dictionary<long, List<double[]>> sideB, Dictionary<long, double> line)
{
foreach (var left in sideA)
{
if (!sideB.TryGetValue(left.Key, out var right)) continue;
var coords = new List<double>(); foreach (var span in left.Value) { coords.Add(span[0]); coords.Add(span[1]); } foreach (var span in right) { coords.Add(span[0]); coords.Add(span[1]); }
// NaN in start marks that no run is open. Intervals shorter than Tol are skipped without closing
// the run.
coords.Sort(); double start = double.NaN, end = 0;
for (int i = 0; i + 1 < coords.Count; i++)
{
double a = coords[i], b = coords[i + 1]; if (b - a <= Tol) continue; double mid = (a + b) * .5;
if (SpanCovers(left.Value, mid) && SpanCovers(right, mid)) { if (double.IsNaN(start)) start = a; end = b; }
else if (!double.IsNaN(start)) { EmitAxisCut(cuts, loops, vertical, line[left.Key], start, end); start = double.NaN; }
}
if (!double.IsNaN(start)) EmitAxisCut(cuts, loops, vertical, line[left.Key], start, end);
}
}
/// <summary>
/// The interior test is strict by Tol, so spans that merely touch at an endpoint do not count as
/// covering.
/// </summary>
static bool SpanCovers(List<double[]> spans, double mid) { foreach (var span in spans) if (mid > span[0] + Tol && mid < span[1] - Tol) return true; return false; }
/// <summary>
/// Clips the whole line against the shape, then intersects each inside interval with the shared run
/// a..b.
/// </summary>
static void EmitAxisCut(List<AQPartDivisionCut> cuts, List<AQPartPoint2[]> loops, bool vertical, double at, double a, double b)
{
if (vertical) foreach (var cut in ClipVertical(loops, at)) { double p = Math.Max(cut.StartV, a), q = Math.Min(cut.EndV, b); if (q - p > Tol) cuts.Add(new AQPartDivisionCut { Axis = "U", Finite = true, StartU = at, StartV = p, EndU = at, EndV = q }); }
else foreach (var cut in ClipHorizontal(loops, at)) { double p = Math.Max(cut.StartU, a), q = Math.Min(cut.EndU, b); if (q - p > Tol) cuts.Add(new AQPartDivisionCut { Axis = "V", Finite = true, StartU = p, StartV = at, EndU = q, EndV = at }); }
}
static bool Positive(double value) => double.IsFinite(value) && value > Tol;
/// <summary>
/// Mirrors ClipVertical along V = v, using the same half-open vertex rule and midpoint test.
/// </summary>
static List<AQPartDivisionCut> ClipHorizontal(List<AQPartPoint2[]> loops, double v)
{
var hits = new List<double>();
foreach (var loop in loops) for (int i = 0; i < loop.Length; i++)
{
var a = loop[i]; var b = loop[(i + 1) % loop.Length];
if (Math.Abs(a.V - b.V) <= Tol) continue;
if ((a.V <= v && v < b.V) || (b.V <= v && v < a.V)) hits.Add(a.U + (v - a.V) * (b.U - a.U) / (b.V - a.V));
}
hits.Sort();
var cuts = new List<AQPartDivisionCut>();
for (int i = 0; i + 1 < hits.Count; i++)
{
double u0 = hits[i], u1 = hits[i + 1];
if (u1 - u0 <= Tol) continue;
double um = (u0 + u1) * .5;
if (Inside(loops, um, v)) cuts.Add(new AQPartDivisionCut { Axis = "V", StartU = u0, StartV = v, EndU = u1, EndV = v });
}
return cuts;
}
/// <summary>
/// Even-odd ray cast toward +U across all loops together, so a point inside a hole crosses an even
/// number of edges and counts as outside. Near-horizontal edges are ignored.
/// </summary>
static bool Inside(List<AQPartPoint2[]> loops, double u, double v)
{
int n = 0;
foreach (var loop in loops) for (int i = 0; i < loop.Length; i++)
{
var a = loop[i]; var b = loop[(i + 1) % loop.Length];
if ((a.V > v) != (b.V > v) && Math.Abs(a.V - b.V) > Tol && a.U + (v - a.V) * (b.U - a.U) / (b.V - a.V) > u) n++;
}
return n % 2 == 1;
}
static void Bounds(AQPartPoint2[] loop, out double uMin, out double uMax, out double vMin, out double vMax)
{
// Plan ensures the loop has at least three points before this index.
uMin = uMax = loop[0].U; vMin = vMax = loop[0].V;
foreach (var p in loop) { uMin = Math.Min(uMin, p.U); uMax = Math.Max(uMax, p.U); vMin = Math.Min(vMin, p.V); vMax = Math.Max(vMax, p.V); }
}
static AQPartPoint2[] ToGrid(AQPartPoint2[] loop, double c, double s, double pivotU, double pivotV)
{
var result = new AQPartPoint2[loop.Length];
for (int i = 0; i < loop.Length; i++)
{
double u = loop[i].U - pivotU, v = loop[i].V - pivotV;
result[i] = new AQPartPoint2(pivotU + u * c + v * s, pivotV - u * s + v * c);
}
return result;
}
static bool Finite(AQPartPoint2[] loop) { foreach (var p in loop) if (!double.IsFinite(p.U) || !double.IsFinite(p.V)) return false; return true; }

/// <summary>보조선을 양끝으로 marginMm 만큼 연장한 새 선분을 반환한다.</summary>
public static AQPartDivisionCut ExtendForDivision(AQPartDivisionCut cut, double marginMm)
{
// A null cut yields a zero-length copy with a null Axis. The input is never modified.
var source = new AQPartDivisionCut { Axis = cut?.Axis, StartU = cut?.StartU ?? 0, StartV = cut?.StartV ?? 0, EndU = cut?.EndU ?? 0, EndV = cut?.EndV ?? 0 };
if (cut == null || !double.IsFinite(marginMm) || marginMm <= 0) return source;
double du = source.EndU - source.StartU, dv = source.EndV - source.StartV, length = Math.Sqrt(du * du + dv * dv);
if (length <= Tol) return source;
// Each end moves marginMm along the line. A 200-long cut with a margin of 10 gets scale 0.05 and
// ends 220 long.
double scale = marginMm / length;
source.StartU -= du * scale; source.StartV -= dv * scale;
source.EndU += du * scale; source.EndV += dv * scale;
return source;
}

/// <summary>외곽 경계 위에 있는 끝점만 marginMm 만큼 선 방향으로 연장한 새 선분을 반환한다.</summary>
public static AQPartDivisionCut ExtendBoundaryEnd(AQPartDivisionCut cut, AQPartPoint2[] outer, double marginMm)
{
// Unlike ExtendForDivision, this copy also carries Finite.
var source = new AQPartDivisionCut { Axis = cut?.Axis, Finite = cut?.Finite ?? false, StartU = cut?.StartU ?? 0, StartV = cut?.StartV ?? 0, EndU = cut?.EndU ?? 0, EndV = cut?.EndV ?? 0 };
if (cut == null || outer == null || outer.Length < 2 || !double.IsFinite(marginMm) || marginMm <= 0) return source;
double du = source.EndU - source.StartU, dv = source.EndV - source.StartV, length = Math.Sqrt(du * du + dv * dv);
if (length <= Tol) return source;
double scale = marginMm / length;
// Only ends lying on the outer loop are pushed outward; ends on holes or inside the shape stay
// where they are.
if (OnBoundary(outer, source.StartU, source.StartV)) { source.StartU -= du * scale; source.StartV -= dv * scale; }
if (OnBoundary(outer, source.EndU, source.EndV)) { source.EndU += du * scale; source.EndV += dv * scale; }
return source;
}

static bool OnBoundary(AQPartPoint2[] outer, double u, double v)
{
for (int i = 0; i < outer.Length; i++)
{
var a = outer[i]; var b = outer[(i + 1) % outer.Length];
// An end counts as on the boundary within 0.05 of any outer edge, including the closing edge.
if (DistanceToSegment(u, v, a.U, a.V, b.U, b.V) <= .05) return true;
}
return false;
}

static double DistanceToSegment(double u, double v, double ax, double ay, double bx, double by)
{
double du = bx - ax, dv = by - ay, length2 = du * du + dv * dv;
// A zero-length edge falls back to point distance, avoiding division by zero.
if (length2 <= 1e-12) return Math.Sqrt((u - ax) * (u - ax) + (v - ay) * (v - ay));
double t = ((u - ax) * du + (v - ay) * dv) / length2;
// Clamping t measures to the nearest endpoint when the projection falls beyond the edge.
if (t < 0) t = 0; else if (t > 1) t = 1;
double px = ax + t * du, py = ay + t * dv;
return Math.Sqrt((u - px) * (u - px) + (v - py) * (v - py));
}
    }
}

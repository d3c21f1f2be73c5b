/*
 * Static helpers for Revit geometry: bounding boxes and their centers, point-to-curve and
 * point-to-line distances, direction tests, the largest-volume solid in an element's geometry, 2D
 * intersection of unbounded lines, and cross-section profiles built as CurveLoop lists. The
 * methods share no state. Many of them turn null input or a caught exception into a sentinel
 * (null, false or double.MaxValue) instead of throwing. GetCenter builds on GetBoundingBox,
 * DistanceToLine on ProjectToLine, and GetLargestSolid walks nested instance geometry through
 * CollectLargestSolid. The Tube profile delegates its circles to CreateCircularCurveLoop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    /// <summary>
    /// AQGeometry 基础几何计算工具类
    /// </summary>
    public static class AQGeometryUtils
    {
        /// <summary>
        /// Returns the element's bounding box, either for the given view or the model box when view
        /// is null; null element or any exception from Revit yields null, so callers must
        /// null-check rather than catch.
        /// </summary>
        public static BoundingBoxXYZ GetBoundingBox(Element element, View view = null)
        {
            if (element == null) return null;

            try
            {
                return view != null ? element.get_BoundingBox(view) : element.get_BoundingBox(null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Center is the midpoint of Min and Max, e.g. Min (0,0,0) and Max (2,4,6) give (1,2,3);
        /// returns null whenever no bounding box could be obtained.
        /// </summary>
        public static XYZ GetCenter(Element element, View view = null)
        {
            var bb = GetBoundingBox(element, view);
            if (bb == null) return null;
            return (bb.Min + bb.Max) * 0.5;
        }

        public static XYZ GetCenter(BoundingBoxXYZ bb)
        {
            if (bb == null) return null;
            return (bb.Min + bb.Max) * 0.5;
        }

        /// <summary>
        /// Distance from the point to the nearest point of the curve as found by Curve.Project;
        /// double.MaxValue stands for "could not measure", so a failed case compares as farther
        /// than any real distance in a minimum search.
        /// </summary>
        public static double DistanceToCurve(XYZ point, Curve curve)
        {
            if (point == null || curve == null) return double.MaxValue;

            try
            {
                var result = curve.Project(point);
                // A null projection result also maps to double.MaxValue rather than zero, so it
                // can never be mistaken for a point lying on the curve.
                return result?.Distance ?? double.MaxValue;
            }
            catch
            {
                return double.MaxValue;
            }
        }

        /// <summary>
        /// Null on either side gives double.MaxValue, matching the sentinel used by the other
        /// distance helpers.
        /// </summary>
        public static double DistanceTo(XYZ from, XYZ to)
        {
            if (from == null || to == null) return double.MaxValue;
            return from.DistanceTo(to);
        }

        /// <summary>
        /// A point counts as on the curve when its projected distance is within tolerance; null
        /// input or a failed projection answers false.
        /// </summary>
        public static bool IsPointOnCurve(XYZ point, Curve curve, double tolerance = 1e-6)
        {
            if (point == null || curve == null) return false;

            try
            {
                var result = curve.Project(point);
                return result != null && result.Distance <= tolerance;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only Line instances are compared; any other curve type (arc, spline) returns false even
        /// if it is straight-looking.
        /// </summary>
        public static bool AreParallel(Curve c1, Curve c2, double tolerance = 1e-6)
        {
            if (!(c1 is Line l1) || !(c2 is Line l2)) return false;

            var dir1 = l1.Direction.Normalize();
            var dir2 = l2.Direction.Normalize();
            // The absolute dot product of unit directions is 1 for both same and opposite
            // directions, so lines (1,0,0) and (-1,0,0) give |-1| = 1 and count as parallel.
            return Math.Abs(dir1.DotProduct(dir2)) >= 1 - tolerance;
        }

        public static bool ArePerpendicular(Curve c1, Curve c2, double tolerance = 1e-6)
        {
            if (!(c1 is Line l1) || !(c2 is Line l2)) return false;

            var dir1 = l1.Direction.Normalize();
            var dir2 = l2.Direction.Normalize();
            // Perpendicular when the unit directions' dot product is near zero, e.g.
            // (1,0,0)·(0,1,0) = 0.
            return Math.Abs(dir1.DotProduct(dir2)) <= tolerance;
        }

        public static bool IsHorizontal(XYZ direction, double tolerance = 1e-6)
        {
            if (direction == null) return false;
            // Only the Z component is tested, so the sense depends on the vector's length; for the
            // unit vector (0.6, 0, 0.8) Z is 0.8, which is neither horizontal here nor vertical
            // below.
            return Math.Abs(direction.Z) <= tolerance;
        }

        public static bool IsVertical(XYZ direction, double tolerance = 1e-6)
        {
            if (direction == null) return false;
            // Vertical when |Z| is within tolerance of 1, so both upward and downward unit vectors
            // qualify.
            return Math.Abs(direction.Z) >= 1 - tolerance;
        }

        /// <summary>
        /// Reads the element's geometry at Fine detail and keeps the single solid with the greatest
        /// volume, searching into family instance geometry; returns null when nothing qualifies or
        /// Revit throws.
        /// </summary>
        public static Solid GetLargestSolid(Element element)
        {
            if (element == null) return null;

            try
            {
                using (var opt = new Options { DetailLevel = ViewDetailLevel.Fine })
                {
                    var geomElem = element.get_Geometry(opt);
                    if (geomElem == null) return null;

                    Solid largest = null;
                    // Starting at zero means solids with zero volume are never chosen, and when
                    // none has positive volume the result stays null.
                    double maxVol = 0;
                    CollectLargestSolid(geomElem, ref largest, ref maxVol);

                    return largest;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Recursive walk shared through ref parameters: largest and maxVol carry the best
        /// candidate across every nesting level, so a solid inside an instance competes with
        /// top-level solids.
        /// </summary>
        private static void CollectLargestSolid(GeometryElement geomElem, ref Solid largest, ref double maxVol)
        {
            foreach (GeometryObject obj in geomElem)
            {
                if (obj is Solid solid)
                {
                    // Faceless solids are skipped, and the strict greater-than keeps the first of
                    // two solids with equal volume.
                    if (solid.Faces.Size > 0 && solid.Volume > maxVol)
                    {
                        largest = solid;
                        maxVol = solid.Volume;
                    }
                }
                else if (obj is GeometryInstance gi)
                {
                    // GetInstanceGeometry returns the instance's geometry placed in model
                    // coordinates, so the chosen solid is positioned like top-level geometry.
                    var instGeom = gi.GetInstanceGeometry();
                    if (instGeom != null)
                    {
                        CollectLargestSolid(instGeom, ref largest, ref maxVol);
                    }
                }
            }
        }

        /// <summary>
        /// Intersects the two lines as if unbounded, using only X and Y; the endpoints just define
        /// direction, so the hit may lie outside either segment.
        /// </summary>
        public static XYZ IntersectInfiniteLines2D(Line l1, Line l2)
        {
            if (l1 == null || l2 == null) return null;

            var p1 = l1.GetEndPoint(0);
            var p2 = l1.GetEndPoint(1);
            var p3 = l2.GetEndPoint(0);
            var p4 = l2.GetEndPoint(1);

            double d1x = p2.X - p1.X, d1y = p2.Y - p1.Y;
            double d2x = p4.X - p3.X, d2y = p4.Y - p3.Y;

            // det is the 2D cross product of the two directions; it is zero when the lines are
            // parallel or collinear.
            double det = d1x * d2y - d1y * d2x;
            // Near-parallel lines return null instead of a point far away from a tiny determinant.
            if (Math.Abs(det) < 1e-9) return null;

            // t is the parameter along l1 where l2 is met: for l1 (0,0)-(2,0) and l2 (1,-1)-(1,1),
            // d1 = (2,0), d2 = (0,2), det = 4, t = (1·2 - (-1)·0)/4 = 0.5.
            double t = ((p3.X - p1.X) * d2y - (p3.Y - p1.Y) * d2x) / det;
            // The example yields (1, 0, z) where z is taken from l1's start point, since the Z of
            // l2 plays no part.
            return new XYZ(p1.X + t * d1x, p1.Y + t * d1y, p1.Z);
        }

        /// <summary>
        /// Perpendicular foot of the point on the line through the endpoints, treated as unbounded,
        /// so the result can lie beyond either end.
        /// </summary>
        public static XYZ ProjectToLine(XYZ point, Line line)
        {
            if (point == null || line == null) return null;

            var lp0 = line.GetEndPoint(0);
            var lp1 = line.GetEndPoint(1);
            var dir = (lp1 - lp0).Normalize();
            var v = point - lp0;
            // t is the signed distance from the start point along the unit direction and is not
            // clamped: for line (0,0,0)-(1,0,0) and point (3,2,0), t = 3 and the foot is (3,0,0).
            double t = v.DotProduct(dir);
            return lp0 + t * dir;
        }

        /// <summary>
        /// Distance to the unbounded line, e.g. 2 for the example above; null input falls through
        /// to double.MaxValue.
        /// </summary>
        public static double DistanceToLine(XYZ point, Line line)
        {
            var proj = ProjectToLine(point, line);
            return proj == null ? double.MaxValue : point.DistanceTo(proj);
        }

        /// <summary>
        /// 创建各类截面类型的 CurveLoop 轮廓
        /// </summary>
        public static List<CurveLoop> CreateProfileCurveLoops(string profileType, XYZ basePt, XYZ axisU, XYZ normal, double W, double H, double T, double Tf, double Tw, double fillet = 0)
        {
            // Unknown profileType strings match no branch and return this empty list.
            var loops = new List<CurveLoop>();
            // Flange thickness falls back to T when Tf is not positive, and web thickness then
            // falls back to the flange value, so a single T can drive every shape.
            double tFlange = Tf > 0 ? Tf : T;
            double tWeb = Tw > 0 ? Tw : tFlange;

            // Each shape is centered on basePt, with axisU spanning width W and normal spanning
            // height H; these two directions define the section plane.
            if (profileType == "Solid Rect" || profileType == "Rectangle")
            {
                var loop = new CurveLoop();
                double halfW = W / 2, halfH = H / 2;
                XYZ p1 = basePt - axisU * halfW - normal * halfH;
                XYZ p2 = basePt + axisU * halfW - normal * halfH;
                XYZ p3 = basePt + axisU * halfW + normal * halfH;
                XYZ p4 = basePt - axisU * halfW + normal * halfH;
                loop.Append(Line.CreateBound(p1, p2));
                loop.Append(Line.CreateBound(p2, p3));
                loop.Append(Line.CreateBound(p3, p4));
                loop.Append(Line.CreateBound(p4, p1));
                loops.Add(loop);
            }
            else if (profileType == "Hollow Rect")
            {
                var outerLoop = new CurveLoop();
                double halfW = W / 2, halfH = H / 2;
                XYZ pO1 = basePt - axisU * halfW - normal * halfH;
                XYZ pO2 = basePt + axisU * halfW - normal * halfH;
                XYZ pO3 = basePt + axisU * halfW + normal * halfH;
                XYZ pO4 = basePt - axisU * halfW + normal * halfH;
                outerLoop.Append(Line.CreateBound(pO1, pO2));
                outerLoop.Append(Line.CreateBound(pO2, pO3));
                outerLoop.Append(Line.CreateBound(pO3, pO4));
                outerLoop.Append(Line.CreateBound(pO4, pO1));
                loops.Add(outerLoop);

                // The hole is the outer rectangle inset by wall thickness T on every side: W =
                // 0.5, H = 0.3, T = 0.02 gives a 0.46 by 0.26 opening.
                double innerW = W - 2 * T, innerH = H - 2 * T;
                // When twice the wall reaches the width or height, no inner loop is added and the
                // section becomes a plain rectangle.
                if (innerW > 0.0001 && innerH > 0.0001)
                {
                    var innerLoop = new CurveLoop();
                    double ihW = innerW / 2, ihH = innerH / 2;
                    // The inner corners are visited in the opposite rotational order to the outer
                    // loop, giving the hole the reverse winding.
                    XYZ pI1 = basePt - axisU * ihW - normal * ihH;
                    XYZ pI2 = basePt - axisU * ihW + normal * ihH;
                    XYZ pI3 = basePt + axisU * ihW + normal * ihH;
                    XYZ pI4 = basePt + axisU * ihW - normal * ihH;
                    innerLoop.Append(Line.CreateBound(pI1, pI2));
                    innerLoop.Append(Line.CreateBound(pI2, pI3));
                    innerLoop.Append(Line.CreateBound(pI3, pI4));
                    innerLoop.Append(Line.CreateBound(pI4, pI1));
                    loops.Add(innerLoop);
                }
            }
            else if (profileType == "H-Shape")
            {
                // One loop traces an I-section: full-width flanges of depth tFlange at top and
                // bottom joined by a web of width tWeb centered on basePt.
                var loop = new CurveLoop();
                double halfW = W / 2, halfH = H / 2, halfTw = tWeb / 2;
                XYZ p1 = basePt - axisU * halfW - normal * halfH;
                XYZ p2 = basePt + axisU * halfW - normal * halfH;
                XYZ p3 = basePt + axisU * halfW - normal * (halfH - tFlange);
                // With W = 0.3, H = 0.4, tFlange = 0.02, tWeb = 0.01 the flange inner faces sit at
                // ±0.18 along normal and the web faces at ±0.005 along axisU.
                XYZ p4 = basePt + axisU * halfTw - normal * (halfH - tFlange);
                XYZ p5 = basePt + axisU * halfTw + normal * (halfH - tFlange);
                XYZ p6 = basePt + axisU * halfW + normal * (halfH - tFlange);
                XYZ p7 = basePt + axisU * halfW + normal * halfH;
                XYZ p8 = basePt - axisU * halfW + normal * halfH;
                XYZ p9 = basePt - axisU * halfW + normal * (halfH - tFlange);
                XYZ p10 = basePt - axisU * halfTw + normal * (halfH - tFlange);
                XYZ p11 = basePt - axisU * halfTw - normal * (halfH - tFlange);
                XYZ p12 = basePt - axisU * halfW - normal * (halfH - tFlange);
                loop.Append(Line.CreateBound(p1, p2));
                loop.Append(Line.CreateBound(p2, p3));
                loop.Append(Line.CreateBound(p3, p4));
                loop.Append(Line.CreateBound(p4, p5));
                loop.Append(Line.CreateBound(p5, p6));
                loop.Append(Line.CreateBound(p6, p7));
                loop.Append(Line.CreateBound(p7, p8));
                loop.Append(Line.CreateBound(p8, p9));
                loop.Append(Line.CreateBound(p9, p10));
                loop.Append(Line.CreateBound(p10, p11));
                loop.Append(Line.CreateBound(p11, p12));
                loop.Append(Line.CreateBound(p12, p1));
                loops.Add(loop);
            }
            else if (profileType == "C-Channel")
            {
                // Eight-point channel whose web lies along the -axisU edge and whose flanges open
                // toward +axisU.
                var loop = new CurveLoop();
                double halfW = W / 2, halfH = H / 2;
                XYZ p1 = basePt - axisU * halfW - normal * halfH;
                XYZ p2 = basePt + axisU * halfW - normal * halfH;
                XYZ p3 = basePt + axisU * halfW - normal * (halfH - tFlange);
                // The web's inner face is tWeb in from the -axisU edge, and both flange inner
                // faces are tFlange in from top and bottom.
                XYZ p4 = basePt - axisU * (halfW - tWeb) - normal * (halfH - tFlange);
                XYZ p5 = basePt - axisU * (halfW - tWeb) + normal * (halfH - tFlange);
                XYZ p6 = basePt + axisU * halfW + normal * (halfH - tFlange);
                XYZ p7 = basePt + axisU * halfW + normal * halfH;
                XYZ p8 = basePt - axisU * halfW + normal * halfH;
                loop.Append(Line.CreateBound(p1, p2));
                loop.Append(Line.CreateBound(p2, p3));
                loop.Append(Line.CreateBound(p3, p4));
                loop.Append(Line.CreateBound(p4, p5));
                loop.Append(Line.CreateBound(p5, p6));
                loop.Append(Line.CreateBound(p6, p7));
                loop.Append(Line.CreateBound(p7, p8));
                loop.Append(Line.CreateBound(p8, p1));
                loops.Add(loop);
            }
            else if (profileType == "L-Angle")
            {
                // Six-point angle with one leg along the bottom (-normal) edge at depth tFlange
                // and the other along the -axisU edge at width tWeb.
                var loop = new CurveLoop();
                double halfW = W / 2, halfH = H / 2;
                XYZ p1 = basePt - axisU * halfW - normal * halfH;
                XYZ p2 = basePt + axisU * halfW - normal * halfH;
                XYZ p3 = basePt + axisU * halfW - normal * (halfH - tFlange);
                XYZ p4 = basePt - axisU * (halfW - tWeb) - normal * (halfH - tFlange);
                XYZ p5 = basePt - axisU * (halfW - tWeb) + normal * halfH;
                XYZ p6 = basePt - axisU * halfW + normal * halfH;
                loop.Append(Line.CreateBound(p1, p2));
                loop.Append(Line.CreateBound(p2, p3));
                loop.Append(Line.CreateBound(p3, p4));
                loop.Append(Line.CreateBound(p4, p5));
                loop.Append(Line.CreateBound(p5, p6));
                loop.Append(Line.CreateBound(p6, p1));
                loops.Add(loop);
            }
            else if (profileType == "Z-Shape")
            {
                // Traces a Z-section: a centered web of width tWeb, a top flange reaching toward
                // -axisU and a bottom flange toward +axisU, each ending in a lip turned toward the
                // section's middle.
                var loop = new CurveLoop();
                double halfW = W / 2, halfH = H / 2, halfTw = tWeb / 2;
                // Lip length is the smaller of this fixed value and a fifth of the height; for H =
                // 0.2, 0.2·H = 0.04 is smaller, so the lip is 0.04 long.
                double flangeLen = Math.Min(0.049212598425196846, 0.2 * H);
                // The loop starts at the top edge on the web's +axisU face; the lip thickness
                // along axisU reuses tFlange.
                XYZ q1 = basePt + axisU * halfTw + normal * halfH;
                XYZ q2 = basePt - axisU * halfW + normal * halfH;
                XYZ q3 = basePt - axisU * halfW + normal * (halfH - flangeLen);
                XYZ q4 = basePt - axisU * (halfW - tFlange) + normal * (halfH - flangeLen);
                XYZ q5 = basePt - axisU * (halfW - tFlange) + normal * (halfH - tFlange);
                XYZ q6 = basePt - axisU * halfTw + normal * (halfH - tFlange);
                XYZ q7 = basePt - axisU * halfTw - normal * halfH;
                XYZ q8 = basePt + axisU * halfW - normal * halfH;
                XYZ q9 = basePt + axisU * halfW - normal * (halfH - flangeLen);
                XYZ q10 = basePt + axisU * (halfW - tFlange) - normal * (halfH - flangeLen);
                XYZ q11 = basePt + axisU * (halfW - tFlange) - normal * (halfH - tFlange);
                XYZ q12 = basePt + axisU * halfTw - normal * (halfH - tFlange);
                loop.Append(Line.CreateBound(q1, q2));
                loop.Append(Line.CreateBound(q2, q3));
                loop.Append(Line.CreateBound(q3, q4));
                loop.Append(Line.CreateBound(q4, q5));
                loop.Append(Line.CreateBound(q5, q6));
                loop.Append(Line.CreateBound(q6, q7));
                loop.Append(Line.CreateBound(q7, q8));
                loop.Append(Line.CreateBound(q8, q9));
                loop.Append(Line.CreateBound(q9, q10));
                loop.Append(Line.CreateBound(q10, q11));
                loop.Append(Line.CreateBound(q11, q12));
                loop.Append(Line.CreateBound(q12, q1));
                loops.Add(loop);
            }
            else if (profileType == "Tube")
            {
                // 圆管截面：循环圆弧创建 CurveLoop
                double R = W / 2; // 外圆半径
                // Only W sets the tube's size; H is not used for this shape.
                double r = R - T;   // 内圆半径

                // The outer circle is always added; the wall thickness decides whether there is a
                // hole.
                var outerLoop = CreateCircularCurveLoop(basePt, axisU, normal, R);
                loops.Add(outerLoop);

                // A wall of at least the radius leaves no inner circle and produces a solid round
                // section.
                if (r > 0.0001)
                {
                    // The inner circle is built with the reverse flag set, which changes the start
                    // point and arc order used for it.
                    var innerLoop = CreateCircularCurveLoop(basePt, axisU, normal, r, true);
                    loops.Add(innerLoop);
                }
            }

            return loops;
        }

        /// <summary>
        /// 创建整圆的 CurveLoop（内部用于管材截面）
        /// </summary>
        private static CurveLoop CreateCircularCurveLoop(XYZ center, XYZ axisU, XYZ normal, double radius, bool reverse = false)
        {
            // Builds a full circle from two half-arcs joined at the points center ± axisU·radius,
            // since a single closed arc is not built here.
            var loop = new CurveLoop();

            // p1 and p2 are diametrically opposite on the axisU direction; the arcs' midpoints lie
            // on the normal direction.
            XYZ p1 = center - axisU * radius;
            XYZ p2 = center + axisU * radius;
            // This in-plane perpendicular to axisU supplies the arc midpoints. It assumes that
            // normal is perpendicular to axisU, as in the other profile shapes.
            XYZ tangent = normal.Normalize();

            // With reverse set the loop starts at p2 and passes through the -normal side first;
            // otherwise it starts at p1 and passes through the +normal side first.
            if (reverse)
            {
                // Arc.Create takes the two ends and a third point on the arc, so each half-circle
                // bulges toward the given midpoint.
                var arc1 = Arc.Create(p2, p1, center - tangent * radius);
                var arc2 = Arc.Create(p1, p2, center + tangent * radius);
                loop.Append(arc1);
                loop.Append(arc2);
            }
            else
            {
                // The second arc ends where the first began, closing the loop as CurveLoop.Append
                // requires each curve to start at the previous end.
                var arc1 = Arc.Create(p1, p2, center + tangent * radius);
                var arc2 = Arc.Create(p2, p1, center - tangent * radius);
                loop.Append(arc1);
                loop.Append(arc2);
            }

            // Returns the two-arc loop; with zero radius p1 and p2 coincide and Arc.Create cannot
            // build it, which is why the caller only passes positive radii for the inner circle.
            return loop;
        }
    }
}

/*
 * Builds swept solids from picked model edges and stores enough data on each result to rebuild it.
 * CreateSweeps resolves stable edge references to curves, optionally flattens them to one
 * elevation, and joins them end to end into chains. It sweeps one profile per chain into a
 * generic-model DirectShape tagged with AppId and a serialized copy of the request. RegenMaterial
 * reads that copy back with TryDeserialize, replaces the material id, and repeats the resolve,
 * flatten, chain and sweep steps on the existing shape. FindToolDirectShapes recognises these
 * shapes by AppId alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using FenbeVel.Lib;

namespace FenbeVel
{
    /// <summary>
    /// Swept-solid engine. Sweeps a closed profile along an ordered
    /// chain of model edges. The sweep profile moves with the path, so unequal
    /// X/Y offsets yield a rake/batter automatically. Output DirectShapes carry
    /// the AQ regeneration data.
    /// </summary>
    public static class SweepAlongPathEngine
    {
        /// <summary>
        /// Tag written on every shape this engine creates. RegenMaterial and FindToolDirectShapes
        /// accept only shapes carrying it.
        /// </summary>
        public const string AppId = "FenbeVel.47.GeneralModelTools.Sweep";
        /// <summary>
        /// In Revit internal units (feet). It is the minimum for the tangent length, the edge
        /// length, and the profile width and height.
        /// </summary>
        private const double Tol = 1e-6;

        /// <summary>
        /// Pairs a resolved curve with the stable reference it came from. ChainEdges may swap Curve
        /// for its reversed copy while Ref stays the same.
        /// </summary>
        private sealed class EdgeCurve
        {
            public string Ref;
            public Curve Curve;
        }

        public static SweepSolidResult CreateSweeps(Document doc, SweepSolidRequest req)
        {
            var res = new SweepSolidResult();
            // Null input counts as one error and adds no message.
            if (doc == null || req == null) { res.Errors++; return res; }

            var edges = ResolveEdges(doc, req.EdgeStableRefs);
            // When no edge resolves, the result has zero created and zero errors, with only this
            // message.
            if (edges.Count == 0)
            {
                res.Messages.Add("No valid edge resolved from selection.");
                return res;
            }

            // Flat-on-Level mode: pin the path to a single horizontal plane.
            if (req.Mode == SweepPathMode.SketchOnLevel)
            {
                foreach (var ec in edges)
                    ec.Curve = FlattenToZ(ec.Curve, req.FlattenElevationFeet);
            }

            // Each chain becomes its own DirectShape, so two disconnected groups of edges give two
            // separate solids.
            var chains = ChainEdges(edges);
            var matId = new ElementId(req.MaterialIdValue);
            foreach (var chain in chains)
            {
                try
                {
                    var solid = BuildSweptSolid(
                        chain.Select(c => c.Curve).ToList(), req, matId);
                    // A null solid or a near-zero volume counts as an error without a message. A
                    // null solid comes from a degenerate tangent, a width or height below Tol, or
                    // an empty profile.
                    if (solid == null || solid.Volume <= 1e-9)
                    {
                        res.Errors++;
                        continue;
                    }
                    var ds = DirectShape.CreateElement(doc,
                        new ElementId(BuiltInCategory.OST_GenericModel));
                    ds.ApplicationId = AppId;
                    // Only this chain's refs are stored, so the regen data rebuilds just this
                    // solid.
                    ds.ApplicationDataId = Serialize(req, chain.Select(c => c.Ref).ToList());
                    ds.SetShape(new List<GeometryObject> { solid });
                    ds.Name = "AQ Sweep Solid";
                    res.Created++;
                }
                catch (Exception ex)
                {
                    res.Errors++;
                    res.Messages.Add(ex.Message);
                    AQLogger.ErrorSilent("SweepAlongPathEngine.CreateSweeps", ex);
                }
            }
            return res;
        }

        /// <summary>
        /// Rebuilds each tagged shape from its own stored request, replacing only the material. Ids
        /// that aren't such shapes, or whose data fails to parse, each add one error.
        /// </summary>
        public static SweepSolidResult RegenMaterial(Document doc, IList<ElementId> directShapeIds, long newMaterialIdValue)
        {
            var res = new SweepSolidResult();
            if (doc == null || directShapeIds == null) { res.Errors++; return res; }
            var matId = new ElementId(newMaterialIdValue);
            foreach (var id in directShapeIds)
            {
                var ds = doc.GetElement(id) as DirectShape;
                if (ds == null || ds.ApplicationId != AppId) { res.Errors++; continue; }
                if (!TryDeserialize(ds.ApplicationDataId, out var req)) { res.Errors++; res.Messages.Add($"{id.Value}: cannot parse regen data."); continue; }
                // The new material is set on the request before both the sweep and Serialize, so
                // the stored MAT value is updated as well.
                req.MaterialIdValue = newMaterialIdValue;
                try
                {
                    var edges = ResolveEdges(doc, req.EdgeStableRefs);
                    if (edges.Count == 0) { res.Errors++; continue; }
                    if (req.Mode == SweepPathMode.SketchOnLevel)
                    {
                        foreach (var ec in edges)
                            ec.Curve = FlattenToZ(ec.Curve, req.FlattenElevationFeet);
                    }
                    var chains = ChainEdges(edges);
                    var solid = BuildSweptSolid(
                        chains.SelectMany(c => c).Select(c => c.Curve).ToList(), req, matId);
                    if (solid == null || solid.Volume <= 1e-9) { res.Errors++; continue; }
                    // SetShape replaces the geometry on the existing element, so its id stays the
                    // same.
                    ds.SetShape(new List<GeometryObject> { solid });
                    // Stored refs are written back unchanged and only MAT differs; every other field
                    // round-trips.
                    ds.ApplicationDataId = Serialize(req, req.EdgeStableRefs);
                    res.Created++;
                }
                catch (Exception ex)
                {
                    res.Errors++;
                    AQLogger.ErrorSilent("SweepAlongPathEngine.RegenMaterial", ex);
                }
            }
            return res;
        }

        public static List<ElementId> FindToolDirectShapes(Document doc, IEnumerable<ElementId> candidateIds)
        {
            // Keeps input order. Ids that don't resolve to a DirectShape carrying AppId are
            // dropped without counting an error.
            var list = new List<ElementId>();
            if (doc == null || candidateIds == null) return list;
            foreach (var id in candidateIds)
            {
                if (doc.GetElement(id) is DirectShape ds && ds.ApplicationId == AppId) list.Add(id);
            }
            return list;
        }

        // ── Solid construction ────────────────────────────────────────────
        // Sweeps the closed profile along an edge path. The profile moves with
        // the path, so unequal X/Y offsets produce a rake/batter automatically.

        private static Solid BuildSweptSolid(List<Curve> orderedCurves, SweepSolidRequest req, ElementId materialId)
        {
            if (orderedCurves == null || orderedCurves.Count == 0) return null;

            // CurveLoop.Create takes the curves in chain order, so each must start where the
            // previous one ends. ChainEdges reverses curves to make this hold.
            var path = CurveLoop.Create(orderedCurves);
            var firstCurve = orderedCurves[0];
            double pStart = firstCurve.GetEndParameter(0);
            var pathPoint = firstCurve.GetEndPoint(0);

            // BasisX of the derivatives is the first derivative, the path tangent at its start. A
            // near-zero result falls back to the chord from the first curve's start point to its
            // end point.
            var tangent = firstCurve.ComputeDerivatives(pStart, false).BasisX;
            if (tangent == null || tangent.GetLength() <= Tol)
                tangent = firstCurve.GetEndPoint(1) - firstCurve.GetEndPoint(0);
            if (tangent == null || tangent.GetLength() <= Tol) return null;
            tangent = tangent.Normalize();

            // Section frame: frameX lies across the path (width W), frameY lies in
            // the vertical plane (height H). Horizontal path → frameX is world XY.
            XYZ world = XYZ.BasisZ;
            XYZ frameX, frameY;
            // For a near-vertical path (|cos| > 0.99, within about 8° of Z), crossing with Z would
            // be unstable, so world X becomes the width axis.
            if (Math.Abs(tangent.DotProduct(XYZ.BasisZ)) > 0.99)
                frameX = XYZ.BasisX;
            else
                frameX = tangent.CrossProduct(XYZ.BasisZ).Normalize();
            // Both axes are perpendicular to the tangent, so the profile lies in the plane normal
            // to the path at its start. For example, tangent (1,0,0) gives frameX (0,-1,0) and
            // frameY (0,0,-1), and the check below flips them to (0,1,0) and (0,0,1).
            frameY = tangent.CrossProduct(frameX).Normalize();
            // Negating both axes together keeps their orientation relative to the tangent while
            // making height point upward.
            if (frameY.DotProduct(world) < 0) { frameY = frameY.Negate(); frameX = frameX.Negate(); }

            // Millimetre inputs become feet; for example, 200 mm gives about 0.656 ft.
            double w = DCQUnitUtils.MmToFeet(req.WidthMm);
            double h = DCQUnitUtils.MmToFeet(req.HeightMm);
            double t = DCQUnitUtils.MmToFeet(req.ThicknessMm);
            double tf = DCQUnitUtils.MmToFeet(req.FlangeThicknessMm);
            double tw = DCQUnitUtils.MmToFeet(req.WebThicknessMm);
            double r = DCQUnitUtils.MmToFeet(req.FilletRadiusMm);
            double ox = DCQUnitUtils.MmToFeet(req.OffsetXMm);
            double oy = DCQUnitUtils.MmToFeet(req.OffsetYMm);
            if (w <= Tol || h <= Tol) return null;

            // ox moves the profile across the path and oy moves it up, both within the section
            // plane at the path start. The sweep carries that offset along the whole path.
            var profileOrigin = pathPoint + frameX.Multiply(ox) + frameY.Multiply(oy);

            var profile = AQGeometryUtils.CreateProfileCurveLoops(
                req.ProfileType, profileOrigin, frameX, frameY, w, h, t, tf, tw, r);
            if (profile == null || profile.Count == 0) return null;

            // Curve index 0 and pStart fix where the profile sits on the path. SolidOptions
            // applies the chosen material to the solid.
            return GeometryCreationUtilities.CreateSweptGeometry(
                path, 0, pStart, profile, new SolidOptions(materialId, ElementId.InvalidElementId));
        }

        // ── Edge resolution + chaining ────────────────────────────────────────

        /// <summary>Pin a curve's endpoints to a horizontal plane (constant Z); lines and arcs keep their shape, other curves become lines.</summary>
        private static Curve FlattenToZ(Curve c, double z)
        {
            // If any curve creation throws, for example a vertical line whose endpoints coincide
            // once flattened, the original unflattened curve is returned.
            try
            {
                if (c is Line ln)
                    return Line.CreateBound(Flat(ln.GetEndPoint(0), z), Flat(ln.GetEndPoint(1), z));
                if (c is Arc arc)
                {
                    var p0 = arc.GetEndPoint(0);
                    var p1 = arc.GetEndPoint(1);
                    // Evaluate at 0.5 with normalized set to true gives the arc's midpoint. The
                    // arc is then rebuilt through the three flattened points.
                    var mid = arc.Evaluate(0.5, true);
                    return Arc.Create(Flat(p0, z), Flat(p1, z), Flat(mid, z));
                }
                // Curves other than lines and arcs become a straight line between their flattened
                // endpoints.
                return Line.CreateBound(Flat(c.GetEndPoint(0), z), Flat(c.GetEndPoint(1), z));
            }
            catch { return c; }
        }

        private static XYZ Flat(XYZ p, double z) => new XYZ(p.X, p.Y, z);

        private static List<EdgeCurve> ResolveEdges(Document doc, List<string> stableRefs)
        {
            var list = new List<EdgeCurve>();
            if (stableRefs == null) return list;
            // Skips blank strings, refs that resolve to something other than an Edge, and edges
            // shorter than Tol. Parse failures are logged rather than rethrown, so the remaining
            // refs are still tried.
            foreach (var s in stableRefs)
            {
                if (string.IsNullOrWhiteSpace(s)) continue;
                try
                {
                    var r = Reference.ParseFromStableRepresentation(doc, s);
                    if (doc.GetElement(r)?.GetGeometryObjectFromReference(r) is Edge e)
                    {
                        var c = e.AsCurve();
                        if (c != null && c.Length > Tol)
                            list.Add(new EdgeCurve { Ref = s, Curve = c });
                    }
                }
                catch (Exception ex)
                {
                    AQLogger.ErrorSilent("SweepAlongPathEngine.ResolveEdges", ex);
                }
            }
            return list;
        }

        private static List<List<EdgeCurve>> ChainEdges(List<EdgeCurve> edges)
        {
            var chains = new List<List<EdgeCurve>>();
            var remaining = new List<EdgeCurve>(edges);
            while (remaining.Count > 0)
            {
                var chain = new List<EdgeCurve> { remaining[0] };
                remaining.RemoveAt(0);
                bool extended = true;
                while (extended)
                {
                    extended = false;
                    // Head and tail are read again on each pass because every attachment moves one
                    // end of the chain.
                    var head = chain[0].Curve.GetEndPoint(0);
                    var tail = chain[chain.Count - 1].Curve.GetEndPoint(1);
                    for (int i = 0; i < remaining.Count; i++)
                    {
                        var c = remaining[i];
                        var p0 = c.Curve.GetEndPoint(0);
                        var p1 = c.Curve.GetEndPoint(1);
                        if (Near(tail, p0)) { chain.Add(c); }
                        else if (Near(tail, p1)) { c.Curve = c.Curve.CreateReversed(); chain.Add(c); }
                        else if (Near(head, p1)) { chain.Insert(0, c); }
                        else if (Near(head, p0)) { c.Curve = c.Curve.CreateReversed(); chain.Insert(0, c); }
                        else continue;
                        remaining.RemoveAt(i);
                        extended = true;
                        // Removing at i shifts the later indices, so the scan restarts from the
                        // new head and tail.
                        break;
                    }
                }
                chains.Add(chain);
            }
            return chains;
        }

        /// <summary>
        /// Endpoints within 1e-4 ft (about 0.03 mm) count as joined.
        /// </summary>
        private static bool Near(XYZ a, XYZ b) => a.DistanceTo(b) <= 1e-4;

        // ── Regen serialization ───────────────────────────────────────────

        internal static string Serialize(SweepSolidRequest req, List<string> refs)
        {
            // Doubles use the round-trip format with the invariant culture, so they parse back to
            // the same values in any locale. Defaults give
            // v2|MODE=Pick|W=200|H=300|OX=0|OY=0|Z=0|MAT=-1|PT=Solid Rect|T=4|TF=8|TW=5|R=8|REFS=
            // followed by the refs joined with '~'.
            string Inv(double d) => d.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            string mode = req.Mode == SweepPathMode.SketchOnLevel ? "Flat" : "Pick";
            var parts = new List<string>
            {
                "v2",
                "MODE=" + mode,
                "W=" + Inv(req.WidthMm),
                "H=" + Inv(req.HeightMm),
                "OX=" + Inv(req.OffsetXMm),
                "OY=" + Inv(req.OffsetYMm),
                "Z=" + Inv(req.FlattenElevationFeet),
                "MAT=" + req.MaterialIdValue.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "PT=" + req.ProfileType,
                "T=" + Inv(req.ThicknessMm),
                "TF=" + Inv(req.FlangeThicknessMm),
                "TW=" + Inv(req.WebThicknessMm),
                "R=" + Inv(req.FilletRadiusMm),
                "REFS=" + string.Join("~", refs ?? new List<string>())
            };
            // TryDeserialize splits on the same two separators: '|' between fields and '~' between
            // refs.
            return string.Join("|", parts);
        }

        internal static bool TryDeserialize(string data, out SweepSolidRequest req)
        {
            double Inv(string s) => double.Parse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
            req = new SweepSolidRequest();
            // v2 data carries the profile fields; v1 data, written before them, keeps their defaults.
            if (string.IsNullOrWhiteSpace(data) || !(data.StartsWith("v1") || data.StartsWith("v2"))) return false;
            try
            {
                // Each '|' part is read as key=value. A key that appears twice keeps its last
                // value.
                foreach (var kv in data.Split('|'))
                {
                    int eq = kv.IndexOf('=');
                    // Parts without "=", such as the "v2" tag, are ignored, as are unknown keys.
                    if (eq < 0) continue;
                    // The split is at the first '=', so a value may itself contain '='.
                    string k = kv.Substring(0, eq), val = kv.Substring(eq + 1);
                    switch (k)
                    {
                        case "MODE": req.Mode = val == "Flat" ? SweepPathMode.SketchOnLevel : SweepPathMode.PickPath; break;
                        case "W": req.WidthMm = Inv(val); break;
                        case "H": req.HeightMm = Inv(val); break;
                        case "OX": req.OffsetXMm = Inv(val); break;
                        case "OY": req.OffsetYMm = Inv(val); break;
                        case "Z": req.FlattenElevationFeet = Inv(val); break;
                        case "MAT": req.MaterialIdValue = long.Parse(val, System.Globalization.CultureInfo.InvariantCulture); break;
                        case "PT": req.ProfileType = val; break;
                        case "T": req.ThicknessMm = Inv(val); break;
                        case "TF": req.FlangeThicknessMm = Inv(val); break;
                        case "TW": req.WebThicknessMm = Inv(val); break;
                        case "R": req.FilletRadiusMm = Inv(val); break;
                        // Empty pieces from doubled or trailing '~' separators are dropped.
                        case "REFS": req.EdgeStableRefs = string.IsNullOrEmpty(val) ? new List<string>() : val.Split('~').Where(s => !string.IsNullOrEmpty(s)).ToList(); break;
                    }
                }
                // Data without any refs counts as unparseable, because no path could be rebuilt
                // from it.
                return req.EdgeStableRefs.Count > 0;
            }
            catch (Exception ex)
            {
                // A single number that fails to parse makes the whole record fail.
                AQLogger.ErrorSilent("SweepAlongPathEngine.TryDeserialize", ex);
                return false;
            }
        }
    }
}

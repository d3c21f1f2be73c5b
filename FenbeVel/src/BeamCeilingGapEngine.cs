/*
 * Measures, for each structural framing element in a chosen scope, the vertical gap from its
 * underside to a ceiling or to the top of the room below. It stores that length in a shared
 * instance parameter, and writes a large sentinel when nothing is found. MeasureAndWrite collects
 * the beams first. Then, in one transaction, it provisions the parameter; in ceiling mode it also
 * builds a ray intersector on a dedicated 3D view and a list of ceiling solids with world bounds,
 * both reused for every beam. For each beam, sample points come from its downward-facing faces:
 * ceiling mode tries solid intersection first and falls back to vertical rays, while room mode
 * probes for a room below and reads its top. CreateFilters turns millimetre ranges into coloured
 * view filters on the same parameter that exclude the sentinel, FilterRulesPresentInView repeats
 * those comparisons in memory, and RemoveFiltersFromView removes filters by name prefix.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using GapFilterRuleDef = FenbeVel.ElevationRangeRuleDef;

namespace FenbeVel
{
    /// <summary>
    /// Ghi khoảng hở giữa đáy dầm và mặt dưới trần (Ceiling) hoặc đỉnh Room phía dưới
    /// vào shared parameter AQ_Beam_Ceiling_Gap (Length, instance, group Data).
    /// Dầm không tìm thấy trần/Room được ghi 999000 mm làm no-value sentinel,
    /// để nằm ngoài mọi range filter.
    ///
    /// Hai chế độ dò:
    ///  - Ceiling: ưu tiên giao hình học dầm với solid Ceiling (host + Revit Link),
    ///    fallback dò tia trong view 3D riêng (Ceiling, Floor, Link).
    ///  - Room: tìm Room phía dưới đáy dầm và lấy cao độ đỉnh Room.
    /// </summary>
    public static class BeamCeilingGapEngine
    {
        /// <summary>
        /// Looked up by name on every beam and in FilterRulesPresentInView, so it must match the
        /// definition that EnsureGapParameter provisions.
        /// </summary>
        public const string SpParamName = "AQ_Beam_Ceiling_Gap";
        /// <summary>
        /// Every filter this class creates starts with this prefix, including the fixed no-ceiling
        /// filter, which lets RemoveFiltersFromView find all of them.
        /// </summary>
        public const string FilterPrefix = "AQ_BeamGap_";

        private const string SpGroupName = "00.AQ_TOOLS_PARA";
        /// <summary>
        /// Stored in feet after conversion. Filters and the presence check treat any value at or
        /// above 998999 mm as "no value", so a real gap that large would be classed the same way.
        /// </summary>
        public const double NoValueSentinelMm = 999000d;
        private const string GapViewName = "AQ_BeamGap_3D";
        /// <summary>
        /// Offsets in internal units (feet) subtracted from a sample's Z, tried in ascending order,
        /// so a room found 0.3 ft below the beam wins over one found deeper.
        /// </summary>
        private static readonly double[] RoomProbeDepths = { 0.3, 1.0, 3.0, 6.0, 10.0 };

        /// <summary>Đảm bảo shared parameter tồn tại, instance, group Data, gán cho Structural Framing.</summary>
        public static AQSharedParameterProvisionResult EnsureGapParameter(Document doc)
        {
            var desc = "FenbeVel: Khoang ho day dam - mat duoi tran/Room. Dung cho bo loc mau kiem soat khoang tran ky thuat.";
            var modelCategory = BuiltInCategory.OST_StructuralFraming;
            // Called at the start of both the measure and the filter transactions, so neither
            // entry point depends on the parameter having been set up beforehand.
            return AQSharedParameterProvisioner.EnsureDefinitionAndBinding(
                doc,
                SpGroupName,
                SpParamName,
                new[] { modelCategory },
                SpecTypeId.Length,
                true,
                GroupTypeId.Data,
                desc,
                true,
                false);
        }

        /// <summary>Đo khoảng hở cho các dầm trong phạm vi và ghi vào parameter trong một Transaction riêng.</summary>
        public static BeamGapResult MeasureAndWrite(UIDocument uidoc, BeamGapOptions options, Action<int, int>? reportProgress = null)
        {
            var doc = uidoc.Document;
            var result = new BeamGapResult();
            // Beams are gathered before any transaction opens; an empty scope returns here without
            // setting Success and without touching the model.
            var beams = CollectBeams(uidoc, options.Scope);
            result.BeamCount = beams.Count;
            if (beams.Count == 0)
            {
                result.Message = "Không tìm thấy dầm (Structural Framing) nào trong phạm vi đã chọn.";
                return result;
            }

            // Provisioning and view-setup failures are thrown inside this body rather than counted
            // as per-beam errors; per-beam problems are caught inside the loop.
            AQTransactionUtils.Run(doc, "AQ Beam Ceiling Gap - Write Parameter", () =>
            {
                var provisionResult = EnsureGapParameter(doc);
                if (!provisionResult.Success)
                    throw new InvalidOperationException(provisionResult.Message);

                // Both stay null in room mode; the null-forgiving uses in the loop are only
                // reached in ceiling mode, where both are assigned.
                ReferenceIntersector? intersector = null;
                List<CeilingSolidItem>? ceilings = null;
                if (options.Mode == GapReferenceMode.Ceiling)
                {
                    var view = GetOrCreateGapView(doc);
                    if (view == null)
                        throw new InvalidOperationException("Không tìm/tạo được view 3D để dò tia (ReferenceIntersector).");

                    // Floors are ray targets so that a downward ray meeting a floor before any
                    // ceiling can end the search with no ceiling for that sample.
                    ElementFilter filter = new ElementMulticategoryFilter(new List<BuiltInCategory>
                    {
                        BuiltInCategory.OST_Ceilings,
                        BuiltInCategory.OST_Floors
                    });
                    // When links are included, link instances are ORed into the filter, and
                    // FindReferencesInRevitLinks makes hits on elements inside those links be
                    // reported.
                    if (options.IncludeLinks)
                        filter = new LogicalOrFilter(filter, new ElementClassFilter(typeof(RevitLinkInstance)));

                    intersector = new ReferenceIntersector(
                        filter,
                        FindReferenceTarget.Element,
                        view)
                    {
                        FindReferencesInRevitLinks = options.IncludeLinks
                    };
                    // Built once per run and shared across all beams, so ceiling geometry is not
                    // re-extracted and transformed for every beam.
                    ceilings = CollectCeilingSolids(doc, options.IncludeLinks);
                }

                int processed = 0;
                foreach (var beam in beams)
                {
                    processed++;
                    // Progress fires only on multiples of 10; with 25 beams the callback receives
                    // (10, 25) and (20, 25).
                    if (processed % 10 == 0)
                        reportProgress?.Invoke(processed, beams.Count);

                    try
                    {
                        var param = beam.LookupParameter(SpParamName);
                        // A missing or read-only parameter counts as an error and the beam keeps
                        // its previous value.
                        if (param == null || param.IsReadOnly)
                        {
                            result.ErrorCount++;
                            continue;
                        }

                        var solids = GetBeamSolids(beam);
                        var bottoms = GetBottomSamplePoints(beam, solids);
                        // Empty only when no bottom face was found and the beam has no bounding
                        // box either.
                        if (bottoms.Count == 0)
                        {
                            result.ErrorCount++;
                            continue;
                        }
                        // World bounding box (null view). It bounds the clash culling, and its
                        // Min.Z serves as the beam bottom in FindClashGap. When it is null, the
                        // clash test is skipped, and the top Z falls back to the first sample's Z,
                        // which limits the upward search to 100 mm.
                        var bb = beam.get_BoundingBox(null);
                        double beamTopZ = bb?.Max.Z ?? bottoms[0].Z; // đáy dầm + chiều cao dầm

                        double? gap;
                        if (options.Mode == GapReferenceMode.Ceiling)
                        {
                            double? clash = bb != null ? FindClashGap(doc, beam, solids, bb.Min, bb.Max, ceilings!) : null;
                            // A clash result takes precedence even if the ray method would have
                            // found a smaller gap.
                            gap = clash ?? ComputeGapToCeiling(doc, intersector!, bottoms, beamTopZ, options.MaxSearchMm); // ưu tiên clash, fallback ray
                        }
                        else
                        {
                            // Room mode ignores MaxSearchMm and IncludeLinks and uses only rooms
                            // in the host document.
                            gap = ComputeGapToRoomTop(doc, bottoms);
                        }

                        if (gap.HasValue)
                        {
                            // The gap is already in internal feet, matching the Length spec of the
                            // parameter.
                            param.Set(gap.Value);
                            result.WrittenCount++;
                        }
                        else
                        {
                            // No target is recorded as the sentinel and counted separately from
                            // errors, so such beams fall into the no-value filter rather than
                            // keeping stale data.
                            ClearParameter(param);
                            result.NoTargetCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions are logged and counted per beam, so one failing element does
                        // not abort the transaction or the remaining beams.
                        result.ErrorCount++;
                        AQLogger.ErrorSilent("BeamCeilingGap.Measure", ex);
                    }
                }
            });

            // Reached only if the transaction body returned normally; Success is set true
            // regardless of how many beams were counted as errors.
            result.Success = true;
            result.Message = $"Đã xử lý {result.BeamCount} dầm: ghi {result.WrittenCount}, " +
                             $"không thấy {(options.Mode == GapReferenceMode.Ceiling ? "trần" : "room")} {result.NoTargetCount}, lỗi {result.ErrorCount}.";
            return result;
        }

        private static void ClearParameter(Parameter p)
        {
            // Converted from millimetres, so the stored length displays as 999000 mm in project
            // units based on millimetres.
            p.Set(DCQUnitUtils.MmToFeet(NoValueSentinelMm));
        }

        private static List<Element> CollectBeams(UIDocument uidoc, GapScope scope)
        {
            var doc = uidoc.Document;
            switch (scope)
            {
                case GapScope.ActiveView:
                    {
                        // Collecting with a view id returns only framing visible in that view; the
                        // active graphical view is preferred, falling back to the document's
                        // active view.
                        var view = uidoc.ActiveGraphicalView ?? doc.ActiveView;
                        return new FilteredElementCollector(doc, view.Id)
                            .OfCategory(BuiltInCategory.OST_StructuralFraming)
                            .WhereElementIsNotElementType()
                            .ToList();
                    }
                case GapScope.Selection:
                    // Selected elements that are not framing instances, or that resolve to null,
                    // are dropped silently by IsBeam.
                    return uidoc.Selection.GetElementIds()
                        .Select(doc.GetElement)
                        .Where(e => IsBeam(e))
                        .ToList();
                case GapScope.EntireModel:
                // Any unrecognised scope value falls through to the whole model.
                default:
                    return new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_StructuralFraming)
                        .WhereElementIsNotElementType()
                        .ToList();
            }
        }

        private static bool IsBeam(Element? e)
        {
            // Built-in categories are identified by comparing the category id value with the
            // enum's integer; type elements are excluded.
            return e?.Category != null &&
                   e.Category.Id.Value == (long)BuiltInCategory.OST_StructuralFraming &&
                   e is not ElementType;
        }

        /// <summary>Toàn bộ solid hình học của dầm (kể cả khi nằm trong GeometryInstance).</summary>
        private static List<Solid> GetBeamSolids(Element beam)
        {
            // Fine detail gives the full beam solid; references are not needed because only
            // geometry is sampled.
            var opt = new Options { DetailLevel = ViewDetailLevel.Fine, ComputeReferences = false };
            var geo = beam.get_Geometry(opt);
            return geo == null ? new List<Solid>() : EnumerateSolids(geo).ToList();
        }

        /// <summary>
        /// Điểm lấy mẫu trên mặt đáy dầm (mặt có normal hướng xuống).
        /// Mẫu: lưới 3x3 trên ô UV (tối đa 15 điểm); fallback tâm đáy bbox nếu không tìm được mặt đáy.
        /// </summary>
        private static List<XYZ> GetBottomSamplePoints(Element beam, List<Solid> solids)
        {
            var points = new List<XYZ>();
            foreach (var solid in solids)
            {
                foreach (Face face in solid.Faces)
                {
                    // The normal at the centre of the face's UV box decides the orientation of the
                    // whole face, so a curved face is kept or skipped as one unit.
                    var uvE = face.GetBoundingBox();
                    var uv = (uvE.Min + uvE.Max) * 0.5;
                    XYZ n;
                    try
                    {
                        n = face.ComputeNormal(uv);
                    }
                    catch
                    {
                        continue;
                    }

                    // A normal Z of -0.7 or lower means the face points within roughly 45 degrees
                    // of straight down, so the underside of a sloped beam still qualifies.
                    if (n.Z > -0.7) continue; // mặt đáy: normal thiên hướng xuống

                    foreach (var sample in SampleUVs(uvE))
                    {
                        // The UV box can extend beyond the face's real boundary, for example on
                        // non-rectangular faces; samples outside it are rejected.
                        if (!face.IsInside(sample)) continue;
                        try
                        {
                            points.Add(face.Evaluate(sample));
                        }
                        catch
                        {
                            // điểm mẫu không tính được — bỏ qua
                        }
                        // The cap counts points across all faces and solids, and returns even in
                        // the middle of a face, so faces met earlier supply the samples.
                        if (points.Count >= 15) return points;
                    }
                }
            }

            // The fallback is the centre of the bounding box's bottom, which may lie below a
            // sloped beam's actual underside.
            if (points.Count == 0)
            {
                var bb = beam.get_BoundingBox(null);
                if (bb != null)
                    points.Add(new XYZ((bb.Min.X + bb.Max.X) / 2, (bb.Min.Y + bb.Max.Y) / 2, bb.Min.Z));
            }
            return points;
        }

        private static IEnumerable<Solid> EnumerateSolids(GeometryElement geo)
        {
            foreach (GeometryObject obj in geo)
            {
                // Solids with effectively zero volume are skipped, so faceless or degenerate
                // solids never reach face or Boolean processing.
                if (obj is Solid s && s.Volume > 0.000000001) yield return s;
                else if (obj is GeometryInstance gi)
                {
                    // Instance geometry comes back already placed by the instance transform, so
                    // nested solids are in the same coordinates as top-level ones.
                    foreach (var inner in EnumerateSolids(gi.GetInstanceGeometry()))
                        yield return inner;
                }
            }
        }

        /// <summary>9 mẫu UV theo lưới 3x3 (tâm và các điểm 10%/90%, tránh sát đúng mép ô).</summary>
        private static IEnumerable<UV> SampleUVs(BoundingBoxUV bb)
        {
            // The centre fraction comes first in both loops, so the first sample is the UV centre
            // (0.5, 0.5), then (0.5, 0.1), (0.5, 0.9), and so on.
            double[] fracs = { 0.5, 0.1, 0.9 };
            foreach (var fu in fracs)
                foreach (var fv in fracs)
                    yield return new UV(bb.Min.U + (bb.Max.U - bb.Min.U) * fu, bb.Min.V + (bb.Max.V - bb.Min.V) * fv);
        }

        /// <summary>
        /// Holds one ceiling solid with its world axis-aligned bounds. HostId is valid only for
        /// ceilings in the host document, because only those can be checked for joins with a beam.
        /// </summary>
        private sealed class CeilingSolidItem
        {
            public Solid Solid = null!;
            public XYZ Min = null!;
            public XYZ Max = null!;
            public ElementId HostId = ElementId.InvalidElementId;
        }

        /// <summary>Solid của mọi Ceiling trong model + mọi link, kèm AABB world để cull nhanh.</summary>
        private static List<CeilingSolidItem> CollectCeilingSolids(Document doc, bool includeLinks)
        {
            var items = new List<CeilingSolidItem>();
            var opt = new Options { DetailLevel = ViewDetailLevel.Fine, ComputeReferences = false };
            // Adds every ceiling solid of document d, moved into host coordinates by tf when a
            // link transform is given.
            void add(Document d, Transform? tf)
            {
                foreach (var ceiling in new FilteredElementCollector(d)
                             .OfCategory(BuiltInCategory.OST_Ceilings)
                             .WhereElementIsNotElementType())
                {
                    var geo = ceiling.get_Geometry(opt);
                    if (geo == null) continue;
                    foreach (var rawSolid in EnumerateSolids(geo))
                    {
                        Solid s = rawSolid;
                        // A solid that fails to transform is skipped rather than kept in link
                        // coordinates.
                        if (tf != null && !tf.IsIdentity)
                        {
                            try { s = SolidUtils.CreateTransformed(rawSolid, tf); }
                            catch { continue; }
                        }
                        // A solid's bounding box is defined in its own Transform; mapping all
                        // eight corners and taking their min and max gives a world box that
                        // encloses it, even when it is rotated.
                        var bb = s.GetBoundingBox();
                        var corners = new List<XYZ>();
                        foreach (var du in new[] { bb.Min.X, bb.Max.X })
                            foreach (var dv in new[] { bb.Min.Y, bb.Max.Y })
                                foreach (var dz in new[] { bb.Min.Z, bb.Max.Z })
                                    corners.Add(bb.Transform.OfPoint(new XYZ(du, dv, dz)));
                        var item = new CeilingSolidItem
                        {
                            Solid = s,
                            Min = new XYZ(corners.Min(c => c.X), corners.Min(c => c.Y), corners.Min(c => c.Z)),
                            Max = new XYZ(corners.Max(c => c.X), corners.Max(c => c.Y), corners.Max(c => c.Z)),
                            HostId = tf == null ? ceiling.Id : ElementId.InvalidElementId
                        };
                        items.Add(item);
                    }
                }
            }

            add(doc, null);
            if (includeLinks)
            {
                foreach (RevitLinkInstance link in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                {
                    var ld = link.GetLinkDocument();
                    if (ld == null) continue;
                    // The total transform maps link coordinates into the host. A failing link is
                    // logged and skipped, and the other links are still processed.
                    try { add(ld, link.GetTotalTransform()); }
                    catch (Exception ex) { AQLogger.ErrorSilent("BeamCeilingGap.CollectLinkCeilings", ex); }
                }
            }
            return items;
        }

        /// <summary>
        /// Giao hình học dầm với solid Ceiling:
        /// - Ceiling joined với dầm được coi là giao;
        /// - còn lại dùng Boolean Intersect giữa solid dầm và solid trần;
        /// trả về khoảng hở nhỏ nhất (đáy dầm − đáy trần) hoặc null nếu không giao trần nào.
        /// </summary>
        private static double? FindClashGap(Document doc, Element beam, List<Solid> beamSolids, XYZ beamMin, XYZ beamMax, List<CeilingSolidItem> ceilings)
        {
            if (beamSolids == null || beamSolids.Count == 0 || ceilings == null || ceilings.Count == 0) return null;
            // A 1 mm slack on the bounds test, so boxes that just touch still go on to the exact
            // checks.
            double tol = DCQUnitUtils.MmToFeet(1.0);
            double? best = null;
            foreach (var c in ceilings)
            {
                // Cheap box overlap culling: a ceiling whose box is separated from the beam's on
                // any axis by more than the slack cannot intersect it.
                if (c.Max.X < beamMin.X - tol || c.Min.X > beamMax.X + tol ||
                    c.Max.Y < beamMin.Y - tol || c.Min.Y > beamMax.Y + tol ||
                    c.Max.Z < beamMin.Z - tol || c.Min.Z > beamMax.Z + tol)
                    continue;

                // trần được join với dầm coi như giao
                bool joined = false;
                // Join checks run only for host ceilings; linked ones rely on the Boolean test
                // alone.
                if (c.HostId != ElementId.InvalidElementId)
                {
                    try
                    {
                        var host = doc.GetElement(c.HostId);
                        if (host != null && JoinGeometryUtils.AreElementsJoined(doc, beam, host)) joined = true;
                    }
                    catch { /* ignore - coi là không joined */ }
                }

                bool intersects = joined;
                if (!intersects)
                {
                    foreach (var bs in beamSolids)
                    {
                        Solid? inter = null;
                        // Each beam solid is intersected with the ceiling solid; the first result
                        // above 1e-6 cubic feet is enough, and a Boolean failure counts as no
                        // intersection for that pair.
                        try { inter = BooleanOperationsUtils.ExecuteBooleanOperation(bs, c.Solid, BooleanOperationsType.Intersect); }
                        catch { /* invalid solid pair => không tính giao */ }
                        if (inter != null && inter.Volume > 0.000001)
                        {
                            intersects = true;
                            break;
                        }
                    }
                }
                if (!intersects) continue;

                // khoảng hở = Z đáy dầm − Z đáy trần; âm khi đáy trần nằm trên đáy dầm.
                double gap = beamMin.Z - c.Min.Z;
                // The smallest gap over all intersecting ceilings is kept.
                if (best == null || gap < best.Value) best = gap;
            }
            return best;
        }

        /// <summary>
        /// Dò tia từ các điểm đáy dầm: xuống dưới tìm mặt dưới trần; nếu không có thì dò lên
        /// trong phạm vi chiều cao dầm + 100 mm (trần xuyên dầm => khoảng hở âm). Lấy giá trị nhỏ nhất.
        /// </summary>
        private static double? ComputeGapToCeiling(Document doc, ReferenceIntersector intersector, List<XYZ> samples, double beamTopZ, double? maxSearchMm)
        {
            // A null limit means the downward search is unlimited.
            double? maxSearchFeet = maxSearchMm.HasValue ? DCQUnitUtils.MmToFeet(maxSearchMm.Value) : null;
            double? best = null;
            foreach (var pt in samples)
            {
                // The upward search runs only when the downward one finds nothing for that sample;
                // the smallest result over all samples is returned, so any penetration (negative
                // value) dominates.
                var gap = FindUndersideBelow(doc, intersector, pt, maxSearchFeet) ?? FindUndersideAbove(doc, intersector, pt, beamTopZ);
                if (gap.HasValue && (best == null || gap.Value < best.Value)) best = gap;
            }
            return best;
        }

        /// <summary>
        /// Tia hướng xuống: gặp sàn trước thì không có trần; gặp trần thì lấy khoảng tới mặt xa nhất
        /// của chính trần đó (mặt dưới trần), trong giới hạn dò nếu có.
        /// </summary>
        private static double? FindUndersideBelow(Document doc, ReferenceIntersector intersector, XYZ pt, double? maxSearchFeet)
        {
            // Returns every hit along the downward ray with its distance from pt.
            var hits = intersector.Find(pt, XYZ.BasisZ.Negate());
            if (hits == null) return null;

            // Hits at essentially zero distance are dropped so a surface touching the sample point
            // is not counted.
            var ordered = hits
                .Where(h => h.Proximity > 0.000000001)
                .OrderBy(h => h.Proximity)
                .ToList();

            foreach (var hit in ordered)
            {
                // Hits are sorted by distance, so once one exceeds the limit all later ones do
                // too.
                if (maxSearchFeet.HasValue && hit.Proximity > maxSearchFeet.Value) break;

                var reference = hit.GetReference();
                long categoryId = ResolveCategoryId(doc, reference);
                // A floor nearer than any ceiling ends this direction with null, which lets the
                // caller try the upward search.
                if (categoryId == (long)BuiltInCategory.OST_Floors) return null;
                if (categoryId == (long)BuiltInCategory.OST_Ceilings)
                {
                    // The downward ray enters a ceiling at its top face and leaves at its
                    // underside, so the farthest hit on the same element is the underside; hits at
                    // 0.50 and 0.55 ft give 0.55.
                    double underside = ordered
                        .Where(h => SameElement(h.GetReference(), reference))
                        .Max(h => h.Proximity);
                    // The underside itself must also lie within the limit, not just the first face
                    // of the ceiling.
                    if (maxSearchFeet.HasValue && underside > maxSearchFeet.Value) return null;
                    return underside;
                }
            }
            return null;
        }

        /// <summary>Tia hướng lên: trần gần nhất trong phạm vi chiều cao dầm + 100 mm, trả về khoảng hở âm.</summary>
        private static double? FindUndersideAbove(Document doc, ReferenceIntersector intersector, XYZ pt, double beamTopZ)
        {
            // Allows a search up through the beam's height plus 100 mm; a sample at Z 10.0 ft with
            // top 11.5 ft gives 1.5 + 0.328 = 1.828 ft.
            double maxUp = beamTopZ - pt.Z + DCQUnitUtils.MmToFeet(100.0);
            // Zero or negative when the sample is at or above the beam top, in which case no
            // upward search is made.
            if (maxUp <= 0) return null;

            var hits = intersector.Find(pt, XYZ.BasisZ);
            if (hits == null) return null;

            var hit = hits
                .Where(h => h.Proximity > 0.000000001 && h.Proximity <= maxUp)
                .Where(h => IsCeilingReference(doc, h.GetReference()))
                .OrderBy(h => h.Proximity)
                .FirstOrDefault();
            if (hit == null) return null;
            // Negated so a ceiling found above the beam bottom yields a negative gap, matching the
            // sign convention of the clash method.
            return -hit.Proximity;
        }

        private static bool SameElement(Reference a, Reference b)
        {
            // For host elements both LinkedElementIds are invalid, so the comparison reduces to
            // the ElementId.
            return a.ElementId == b.ElementId && a.LinkedElementId == b.LinkedElementId;
        }

        private static bool IsCeilingReference(Document doc, Reference reference)
        {
            return ResolveCategoryId(doc, reference) == (long)BuiltInCategory.OST_Ceilings;
        }

        private static long ResolveCategoryId(Document doc, Reference reference)
        {
            try
            {
                Element? element;
                // A linked hit carries the link instance in ElementId and the element inside the
                // link in LinkedElementId, resolved through the link's document.
                if (reference.LinkedElementId != ElementId.InvalidElementId)
                    element = (doc.GetElement(reference.ElementId) as RevitLinkInstance)?.GetLinkDocument()?.GetElement(reference.LinkedElementId);
                else
                    element = doc.GetElement(reference.ElementId);
                // 0 is returned for anything unresolved; built-in category ids are negative, so 0
                // never matches a ceiling or floor.
                return element?.Category?.Id.Value ?? 0L;
            }
            catch
            {
                return 0L;
            }
        }

        /// <summary>Khoảng hở từ đáy dầm tới đỉnh Room phía dưới; null nếu không có Room nào tại các điểm mẫu.</summary>
        private static double? ComputeGapToRoomTop(Document doc, List<XYZ> samples)
        {
            double? best = null;
            foreach (var pt in samples)
            {
                var room = FindRoomBelow(doc, pt);
                if (room == null) continue;
                var topZ = GetRoomTopZ(room, pt);
                if (topZ == null) continue;
                // Sample Z 12.0 ft over a room top at 10.0 ft gives 2.0 ft; a room top above the
                // beam bottom gives a negative gap. The smallest over all samples is kept.
                double gap = pt.Z - topZ.Value;
                if (best == null || gap < best.Value) best = gap;
            }
            return best;
        }

        private static Room? FindRoomBelow(Document doc, XYZ pt)
        {
            foreach (var depth in RoomProbeDepths)
            {
                var probe = new XYZ(pt.X, pt.Y, pt.Z - depth);
                // Probe points step downward through RoomProbeDepths until one lies inside a room.
                var room = doc.GetRoomAtPoint(probe);
                if (room != null) return room;
            }
            return null;
        }

        private static double? GetRoomTopZ(Room room, XYZ ptBelow)
        {
            // Lấy Z từ projection lên mặt trên của ClosedShell tại XY điểm mẫu.
            try
            {
                // The room's closed shell is searched for upward-facing faces whose projection of
                // the sample stays close to it in plan.
                var gv = room.ClosedShell;
                double? best = null;
                if (gv != null)
                {
                    foreach (var s in EnumerateSolids(gv))
                    {
                        foreach (Face face in s.Faces)
                        {
                            var uvE = face.GetBoundingBox();
                            var uv = (uvE.Min + uvE.Max) * 0.5;
                            XYZ n;
                            try { n = face.ComputeNormal(uv); }
                            catch { continue; }
                            // Only faces whose centre normal points within about 45 degrees of
                            // straight up count as room tops.
                            if (n.Z < 0.7) continue; // chỉ mặt hướng lên (đỉnh Room)

                            var project = face.Project(new XYZ(ptBelow.X, ptBelow.Y, ptBelow.Z));
                            if (project == null) continue;
                            // Projection returns the nearest point on the face. If that point lies
                            // more than 1 ft away from the sample in X or Y, the face is not above
                            // the sample and is ignored.
                            if (Math.Abs(project.XYZPoint.X - ptBelow.X) > 1.0 || Math.Abs(project.XYZPoint.Y - ptBelow.Y) > 1.0) continue;
                            double z = project.XYZPoint.Z;
                            // The highest qualifying face is taken as the room top at this sample.
                            if (best == null || z > best.Value) best = z;
                        }
                    }
                }
                // Falls through to the parameter-based height when the shell gives nothing or
                // throws.
                if (best != null) return best;
            }
            catch
            {
            }

            // Fallback: Level Elevation + Base Offset + Height.
            try
            {
                var level = room.Level;
                // A missing level counts as elevation 0. For example, level 10 ft + offset 0 +
                // height 9 ft gives a top at 19 ft.
                double levelZ = level?.Elevation ?? 0.0;
                double baseOffset = room.get_Parameter(BuiltInParameter.ROOM_LOWER_OFFSET)?.AsDouble() ?? 0.0;
                double height = room.get_Parameter(BuiltInParameter.ROOM_HEIGHT)?.AsDouble() ?? 0.0;
                // A non-positive height yields null, so this sample contributes nothing.
                if (height <= 0) return null;
                return levelZ + baseOffset + height;
            }
            catch { return null; }
        }

        /// <summary>
        /// Tạo/cập nhật filter "FilterPrefix + tên range" trên view theo các range khoảng hở,
        /// tùy chọn thêm filter cho dầm không có trần (sentinel).
        /// </summary>
        public static string CreateFilters(Document doc, View view, IList<GapFilterRuleDef> rules, bool includeNoValueFilter)
        {
            // Rejected before any transaction is opened when the view cannot take filters.
            if (view == null || !view.AreGraphicsOverridesAllowed())
                return "View hiện tại không hỗ trợ Graphic Overrides/Filters.";

            string? message = null;
            AQTransactionUtils.Run(doc, "AQ Beam Ceiling Gap - Create Filters", () =>
            {
                var provision = EnsureGapParameter(doc);
                if (!provision.Success)
                    throw new InvalidOperationException(provision.Message);

                // Filter rules reference the SharedParameterElement's id, which is found through
                // the definition's GUID.
                var sharedGuid = provision.DefinitionResult!.Definition.GUID;
                var sharedParam = (Element?)SharedParameterElement.Lookup(doc, sharedGuid);
                if (sharedParam == null)
                    throw new InvalidOperationException($"Không tìm thấy shared parameter '{SpParamName}' trong project.");
                var paramId = sharedParam.Id;

                // The first solid fill pattern found is used. If there is none, only colours are
                // overridden and no pattern is set.
                var solidFillId = new FilteredElementCollector(doc)
                    .OfClass(typeof(FillPatternElement))
                    .Cast<FillPatternElement>()
                    .FirstOrDefault(fp => fp.GetFillPattern()?.IsSolidFill == true)?.Id ?? ElementId.InvalidElementId;

                var categories = new List<ElementId>
                {
                    new ElementId(BuiltInCategory.OST_StructuralFraming)
                };
                int created = 0;
                int updated = 0;

                // A null rule list is treated as empty, so only the optional no-value filter may
                // be created.
                foreach (var def in rules ?? new List<GapFilterRuleDef>())
                {
                    var rulesList = new List<FilterRule>();
                    // Each range is [Min, Max) converted to feet with a 1e-6 ft epsilon; Min 100
                    // and Max 300 become >= 0.328 ft and < 0.984 ft.
                    if (def.MinMm.HasValue)
                        rulesList.Add(ParameterFilterRuleFactory.CreateGreaterOrEqualRule(paramId, DCQUnitUtils.MmToFeet(def.MinMm.Value), 0.000001d));
                    if (def.MaxMm.HasValue)
                        rulesList.Add(ParameterFilterRuleFactory.CreateLessRule(paramId, DCQUnitUtils.MmToFeet(def.MaxMm.Value), 0.000001d));
                    // A definition with neither bound produces no filter at all.
                    if (rulesList.Count == 0)
                        continue;
                    // This extra upper bound keeps sentinel beams out of every range; without it a
                    // Min-only range such as >= 500 mm would also match 999000 mm.
                    rulesList.Add(ParameterFilterRuleFactory.CreateLessRule(paramId, DCQUnitUtils.MmToFeet(NoValueSentinelMm - 1d), 0.000001d));

                    // Filter names are compared ignoring case, so rules whose sanitised names
                    // match map to one filter, and the later rule's settings are the ones left.
                    var filterName = FilterPrefix + SanitizeName(def.Name);
                    var filter = new ElementParameterFilter(rulesList);
                    var isNew = ApplyFilterToView(doc, view, filterName, categories, filter, new Color(def.R, def.G, def.B), solidFillId);
                    if (isNew) created++; else updated++;
                }

                if (includeNoValueFilter)
                {
                    var rulesList = new List<FilterRule>
                    {
                        ParameterFilterRuleFactory.CreateGreaterOrEqualRule(paramId, DCQUnitUtils.MmToFeet(NoValueSentinelMm - 1d), 0.000001d)
                    };
                    var filter = new ElementParameterFilter(rulesList);
                    // Fixed name under the common prefix, so RemoveFiltersFromView also removes
                    // it; beams with no target are shown in grey.
                    var isNew = ApplyFilterToView(doc, view, "AQ_BeamGap_No_Ceiling", categories, filter, new Color(128, 128, 128), solidFillId);
                    if (isNew) created++; else updated++;
                }

                message = $"Đã tạo {created} filter mới, cập nhật {updated} filter trên view '{view.Name}'.";
            });

            // The message is assigned only inside the transaction body, so it is set whenever that
            // body completed.
            return message!;
        }

        /// <summary>
        /// Trả về các rule có ít nhất một dầm trong view mang giá trị thuộc range,
        /// và cờ có dầm no-value (999000) trong view hay không.
        /// </summary>
        public static (List<GapFilterRuleDef> PresentRules, bool PresentNoValue) FilterRulesPresentInView(
            Document doc, View view, IList<GapFilterRuleDef> rules)
        {
            // One flag per rule index, so the output keeps the input order of the rules.
            var present = new bool[rules.Count];
            bool presentNo = false;

            foreach (var element in new FilteredElementCollector(doc, view.Id)
                         .OfCategory(BuiltInCategory.OST_StructuralFraming)
                         .WhereElementIsNotElementType())
            {
                var p = element.LookupParameter(SpParamName);
                // Beams without the parameter or without a value are ignored.
                if (p == null || !p.HasValue) continue;
                double valMm = DCQUnitUtils.FeetToMm(p.AsDouble());
                // Same sentinel threshold as the filters, so sentinel beams never count toward any
                // range.
                if (valMm >= NoValueSentinelMm - 1d)
                {
                    presentNo = true;
                    continue;
                }
                for (int i = 0; i < rules.Count; i++)
                {
                    // A rule already matched by an earlier beam is not tested again.
                    if (present[i]) continue;
                    var def = rules[i];
                    // Mirrors the filter ranges: Min is inclusive and Max exclusive, so a value of
                    // exactly 300 mm is not counted under Max 300.
                    bool minOk = !def.MinMm.HasValue || valMm >= def.MinMm.Value - 0.000001d;
                    bool maxOk = !def.MaxMm.HasValue || valMm < def.MaxMm.Value - 0.000000001d;
                    if (minOk && maxOk)
                        present[i] = true;
                }
            }

            var presentRules = new List<GapFilterRuleDef>();
            for (int i = 0; i < rules.Count; i++)
                if (present[i]) presentRules.Add(rules[i]);
            return (presentRules, presentNo);
        }

        /// <summary>
        /// Tìm View3D AQ_BeamGap_3D có sẵn hoặc tạo iso 3D mới; bỏ template, section box, crop,
        /// đặt discipline Coordination, detail Fine và bật hiển thị trần, sàn.
        /// </summary>
        private static View3D? GetOrCreateGapView(Document doc)
        {
            // An existing non-template 3D view with this name is reused, which keeps runs from
            // creating a new view each time.
            var gapView = new FilteredElementCollector(doc)
                .OfClass(typeof(View3D))
                .Cast<View3D>()
                .FirstOrDefault(v => !v.IsTemplate && v.Name == GapViewName);
            if (gapView == null)
            {
                // The first 3D view family type is used; if none exists, null makes the caller
                // abort.
                var viewType = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>()
                    .FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional);
                if (viewType == null) return null;

                gapView = View3D.CreateIsometric(doc, viewType.Id);
                // If renaming throws, the new view keeps its generated name and is still used for
                // this run.
                try { gapView.Name = GapViewName; }
                catch { /* ignore, fallback tên auto-generated */ }
            }

            // Each setting is guarded separately so one failure does not stop the rest. Removing
            // the template, section box and crop keeps any part of the model from being excluded
            // from the rays, because the intersector only sees what the view shows.
            try { gapView.ViewTemplateId = ElementId.InvalidElementId; } catch { }
            try { gapView.IsSectionBoxActive = false; } catch { }
            try { gapView.CropBoxActive = false; } catch { }
            try { gapView.Discipline = ViewDiscipline.Coordination; } catch { }
            try { gapView.DetailLevel = ViewDetailLevel.Fine; } catch { }
            try { gapView.SetCategoryHidden(new ElementId(BuiltInCategory.OST_Ceilings), false); } catch { }
            try { gapView.SetCategoryHidden(new ElementId(BuiltInCategory.OST_Floors), false); } catch { }
            try { gapView.SetCategoryHidden(new ElementId(-2001352L), false); } catch { }

            // Regenerates so the changed view state applies before the intersector casts rays.
            doc.Regenerate();
            return gapView;
        }

        /// <summary>Gỡ mọi filter "AQ_BeamGap_*" khỏi view.</summary>
        public static string RemoveFiltersFromView(Document doc, View view)
        {
            if (view == null) return "Không có view hợp lệ.";
            int removed = 0;
            AQTransactionUtils.Run(doc, "AQ Beam Ceiling Gap - Remove Filters", () =>
            {
                // The filter ids are copied to a list before any are removed from the view.
                var fids = view.GetFilters().ToList();
                foreach (var fid in fids)
                {
                    var f = doc.GetElement(fid) as ParameterFilterElement;
                    if (f == null) continue;
                    // Only the view's use of the filter is removed; the filter element itself
                    // stays in the document.
                    if (!f.Name.StartsWith(FilterPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                    view.RemoveFilter(fid);
                    removed++;
                }
            });
            return $"Đã gỡ {removed} filter khỏi view '{view.Name}'.";
        }

        private static bool ApplyFilterToView(
            Document doc,
            View view,
            string name,
            IList<ElementId> categories,
            ElementFilter elementFilter,
            Color color,
            ElementId solidFillId)
        {
            // Looked up document-wide by name, ignoring case. An existing filter is updated in
            // place, so any other view that uses it sees the new rules too.
            var existing = new FilteredElementCollector(doc)
                .OfClass(typeof(ParameterFilterElement))
                .Cast<ParameterFilterElement>()
                .FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));

            bool isNew = existing == null;
            if (existing == null)
            {
                existing = ParameterFilterElement.Create(doc, name, categories, elementFilter);
            }
            else
            {
                existing.SetCategories(categories);
                existing.SetElementFilter(elementFilter);
            }

            // Added only when the view does not already have it, so re-running does not add the
            // filter twice.
            if (!view.GetFilters().Contains(existing.Id))
                view.AddFilter(existing.Id);

            var ogs = new OverrideGraphicSettings();
            if (solidFillId != ElementId.InvalidElementId)
            {
                ogs.SetSurfaceForegroundPatternId(solidFillId);
                ogs.SetCutForegroundPatternId(solidFillId);
            }
            // Colours are always applied to the surface pattern, the cut pattern and the
            // projection lines, whether or not a solid fill was found.
            ogs.SetSurfaceForegroundPatternColor(color);
            ogs.SetCutForegroundPatternColor(color);
            ogs.SetProjectionLineColor(color);
            view.SetFilterOverrides(existing.Id, ogs);
            // Makes the filter visible in case it was hidden in this view before.
            view.SetFilterVisibility(existing.Id, true);
            return isNew;
        }

        private static string SanitizeName(string? raw)
        {
            // Blank names become "Range", so several unnamed rules all update the single filter
            // AQ_BeamGap_Range.
            if (string.IsNullOrWhiteSpace(raw)) return "Range";
            var chars = new[] { '\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~', '\n', '\r', '\t' };
            var s = raw.Trim();
            // Each listed character, including line breaks and tabs, is replaced with an
            // underscore after trimming.
            foreach (var c in chars) s = s.Replace(c, '_');
            return s;
        }
    }
}
